/*
 * Builds drawings for the tests as JSON files, opens them as the active document and reads back
 * references, attributes and the xrecord. Blocks defines CAD_TITLE, CAD_BOM and CAD_INFO. Ref and
 * its helpers place references with tag–text pairs, and Model puts them in model space. Write
 * serializes both with BomDictionary into a fresh temp folder. Open first drains the command-line
 * queue so a command left by an earlier test is not taken by the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using Newtonsoft.Json;
using Xunit;

// The tests share the host's static state (documents, command line, CommBase's replies) and
// bind the loopback ports, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drawings for the tests, written in the stand-in's drawing-file form and opened as the
/// active document, and reads of what the plug-in left in them.
/// </summary>
internal static class TestDrawing
{
    /// <summary>
    /// Order matters: Info's texts map onto these tags by position, and CAD_INFO's definitions sit
    /// 5 apart in y in this order.
    /// </summary>
    public static readonly string[] InfoTags = { "BOMHEIGHT", "BOMSECONDLINE", "BOMSTARTPOS2", "BOMTHIRDLINE", "BOMSTARTPOS3", "DESC" };

    /// <summary>
    /// Every attribute is 3.5 high, the height the width-factor test relies on.
    /// </summary>
    private static object Def(string tag, double x, double y) => new { Tag = tag, Position = new[] { x, y }, Height = 3.5 };

    /// <summary>
    /// CAD_BOM is a row 8 high, split by vertical lines at x 0, 15, 55 and 75 into NO, 名称 and 数量
    /// columns, so the name column is 40 wide.
    /// </summary>
    public static Dictionary<string, object> Blocks(string title = "CAD_TITLE", string bom = "CAD_BOM") => new Dictionary<string, object>
    {
        [title] = new { Lines = new[] { new double[] { 0, 0, 180, 0 } }, Attributes = new[] { Def("图号", 10, 5), Def("名称", 60, 5) } },
        [bom] = new
        {
            Lines = new[] { new double[] { 0, 0, 75, 0 }, new double[] { 0, 8, 75, 8 }, new double[] { 0, 0, 0, 8 }, new double[] { 15, 0, 15, 8 }, new double[] { 55, 0, 55, 8 }, new double[] { 75, 0, 75, 8 } },
            Attributes = new[] { Def("NO", 5, 2), Def("名称", 20, 2), Def("数量", 60, 2) }
        },
        ["CAD_INFO"] = new { Attributes = InfoTags.Select((t, i) => Def(t, 0, i * 5)) }
    };

    /// <summary>
    /// tagsAndTexts alternates tag and text; integer halving ignores an odd last item.
    /// </summary>
    public static object Ref(string block, double x, double y, params string[] tagsAndTexts) => ScaledRef(block, x, y, 1, tagsAndTexts);

    public static object ScaledRef(string block, double x, double y, double scale, params string[] tagsAndTexts) => new
    {
        Block = block,
        Position = new[] { x, y },
        Scale = scale,
        Attributes = Enumerable.Range(0, tagsAndTexts.Length / 2).Select(i => new { Tag = tagsAndTexts[2 * i], Text = tagsAndTexts[2 * i + 1] })
    };

    public static object Title(string title = "CAD_TITLE") => Ref(title, 200, 0, "图号", "HC-001", "名称", "支架");

    /// <summary>
    /// Row n sits at y 52 + 8n above the header at 52: row 1 at 60, row 3 at 76.
    /// </summary>
    public static object Row(int no, string name, string qty, string bom = "CAD_BOM") => Ref(bom, 200, 52 + 8 * no, "NO", no.ToString(), "名称", name, "数量", qty);

    /// <summary>The standard parts list's header row, which IsBomHeader knows by NO = 序号.</summary>
    public static object Header() => Ref("CAD_BOM", 200, 52, "NO", "序号", "名称", "名称", "数量", "数量");

    /// <summary>
    /// Zip stops at the shorter list, so only the first texts.Length tags get texts.
    /// </summary>
    public static object Info(params string[] texts) => Ref("CAD_INFO", 0, 0, InfoTags.Zip(texts, (t, v) => new[] { t, v }).SelectMany(p => p).ToArray());

    /// <summary>
    /// Seeds xrecord 1 with xdata pairs, 1001 for the application name and 1000 for strings, ending
    /// in 轴.
    /// </summary>
    public static readonly object BomDictionary = new { HC_BOM_DIC = new Dictionary<string, object[][]> { ["1"] = new[] { new object[] { 1001, "HC_BOMRECORDER" }, new object[] { 1000, "名称" }, new object[] { 1000, "" }, new object[] { 1000, "轴" } } } };

    /// <summary>Title, header and rows 轴, 螺栓, 垫圈 in model space, CAD_INFO with the given texts.</summary>
    public static Document OpenStandard(params string[] info) =>
        Open(Blocks(), Model(Title(), Header(), Row(1, "轴", "2"), Row(2, "螺栓", "4"), Row(3, "垫圈", "4"), Info(info)));

    public static Dictionary<string, object> Model(params object[] refs) => new Dictionary<string, object> { [BlockTableRecord.ModelSpace] = refs };

    public static string Folder()
    {
        // A fresh folder per drawing keeps names like drawing.dwg from clashing between tests.
        string folder = Path.Combine(Path.GetTempPath(), "plmtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Write(object blocks, object spaces, string name = "drawing.dwg", string folder = null)
    {
        string json = JsonConvert.SerializeObject(new { Blocks = blocks, Spaces = spaces, Dictionaries = BomDictionary });
        string path = Path.Combine(folder ?? Folder(), name);
        File.WriteAllText(path, json);
        return path;
    }

    public static Document Open(object blocks, object spaces)
    {
        // Drops commands left queued so NextCommand sees only this test's.
        while (Application.DocumentManager.CommandLine.TryTake(out _)) { }
        return Application.DocumentManager.Open(Write(blocks, spaces));
    }

    public static List<BlockReference> Refs(Document doc, string block, string space = BlockTableRecord.ModelSpace)
    {
        var table = (BlockTable)doc.Database.BlockTableId.GetObject(OpenMode.ForRead);
        var record = (BlockTableRecord)table[space].GetObject(OpenMode.ForRead);
        // Keeps references with the given name in the record's order; the tests index them on that
        // basis, header first.
        return record.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<BlockReference>().Where(br => br.Name == block).ToList();
    }

    /// <summary>Each reference's 名称 text and position.</summary>
    public static IEnumerable<(string, double, double)> Placed(Document doc, string block, string space = BlockTableRecord.ModelSpace) =>
        Refs(doc, block, space).Select(br => (Text(br, "名称"), br.Position.X, br.Position.Y));

    /// <summary>
    /// ToDictionary throws on a duplicate tag.
    /// </summary>
    public static Dictionary<string, AttributeReference> Atts(BlockReference br) =>
        br.AttributeCollection.Select(id => (AttributeReference)id.GetObject(OpenMode.ForRead)).ToDictionary(a => a.Tag);

    public static string Text(BlockReference br, string tag) => Atts(br)[tag].TextString;

    public static ResultBuffer Xrecord(Document doc, string key)
    {
        var named = (DBDictionary)doc.Database.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
        var dic = (DBDictionary)named.GetAt("HC_BOM_DIC").GetObject(OpenMode.ForRead);
        // The pairs BomDictionary seeded are read back from the entry's XData.
        return dic.GetAt(key).GetObject(OpenMode.ForRead).XData;
    }

    /// <summary>What the plug-in wrote on the host's command line while the action ran.</summary>
    public static string CommandLineOutput(Action action)
    {
        // Console output is swapped for a writer and restored in finally, even if the action
        // throws.
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }
        return writer.ToString();
    }
}
