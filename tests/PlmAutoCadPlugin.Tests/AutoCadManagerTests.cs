/*
 * Runs AutoCadManager against small drawings that TestDrawing builds and opens, covering title and
 * parts-list reading, batch reading of drawing files and rewriting of parts-list rows. Each test
 * opens its own document, calls one or two manager methods, then compares attribute texts,
 * reference positions or captured command-line output with fixed values. The settings test
 * overwrites CadConfig.ini beside the plug-in assembly and writes the earlier text back in a
 * finally block, so tests run after it still see the given settings.
 */
using System;
using System.IO;
using System.Linq;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using Kingdee.K3.PLM.Common.Cad.EntityClass;
using Kingdee.K3.PLM.Integration.AutoCAD.Common;
using Xunit;

public class AutoCadManagerTests
{
    [Fact]
    public void GetTitleDataAndGetBomData_ReadTheTitleAndTheRowsAfterTheHeaderRow()
    {
        var doc = TestDrawing.OpenStandard();
        var manager = new AutoCadManager();

        var title = manager.GetTitleData(doc.Database, doc.Name);
        var rows = manager.GetBomData(doc.Database);

        Assert.Equal("HC-001", title.DicPropertyInfos["图号"]);
        Assert.Equal("支架", title.DicPropertyInfos["名称"]);
        // The title carries the file name without its folder and has IsRoot set; its FileHash is
        // checked only for form, as 40 uppercase hexadecimal digits.
        Assert.Equal("drawing.dwg", title.FileName);
        Assert.True(title.IsRoot);
        Assert.Matches("^[0-9A-F]{40}$", title.FileHash);
        // GetBomData keeps the header reference as its first entry, whose NO and 名称 attributes
        // hold the captions 序号 and 名称, then the three rows in order.
        Assert.Equal(new[] { "序号", "1", "2", "3" }, rows.Select(r => r.DicPropertyInfos["NO"]));
        Assert.Equal(new[] { "名称", "轴", "螺栓", "垫圈" }, rows.Select(r => r.DicPropertyInfos["名称"]));
    }

    [Fact]
    public void GetTitleData_WithoutATitleBlockThrowsTheCodesMessage()
    {
        var doc = TestDrawing.Open(TestDrawing.Blocks(title: "OTHER"), TestDrawing.Model(TestDrawing.Row(1, "轴", "2")));

        // With the title block named OTHER there is no CAD_TITLE reference, and GetTitleData
        // throws a plain Exception saying the information cannot be read and CAD_TITLE may be
        // missing.
        var ex = Assert.Throws<Exception>(() => new AutoCadManager().GetTitleData(doc.Database, doc.Name));

        Assert.Equal("无法获取信息！可能不存在CAD_TITLE块！", ex.Message);
    }

    [Fact]
    public void ReadDwgFiles_ReadsEachDrawingWithoutOpeningIt_AndStopsAtAnUnreadableOne()
    {
        string folder = TestDrawing.Folder();
        // a.dwg is written as a drawing with a title, a header and two rows, b.dwg holds plain
        // text, and missing.dwg is never written.
        TestDrawing.Write(TestDrawing.Blocks(), TestDrawing.Model(TestDrawing.Title(), TestDrawing.Header(), TestDrawing.Row(1, "轴", "2"), TestDrawing.Row(2, "螺栓", "4")), "a.dwg", folder);
        File.WriteAllText(Path.Combine(folder, "b.dwg"), "not a drawing");
        var active = TestDrawing.OpenStandard();
        var manager = new AutoCadManager();
        var files = new[] { "a.dwg", "missing.dwg" }.Select(f => new CadDataStruct(Path.Combine(folder, f))).ToList();

        // missing.dwg neither fails this call nor adds records, and a.dwg's header row is left
        // out, so the results are its title and its two rows.
        var read = manager.ReadDwgFiles(files);
        // Adding b.dwg makes the call fail with a message naming b.dwg, yet the three records
        // already read from a.dwg stay in ResultData.
        var failed = manager.ReadDwgFiles(files.Append(new CadDataStruct(Path.Combine(folder, "b.dwg"))).ToList());

        Assert.True(read.IsSuccess);
        Assert.Equal(new[] { "HC-001", "1", "2" }, read.ResultData.Select(d => d.DicPropertyInfos.ContainsKey("图号") ? d.DicPropertyInfos["图号"] : d.DicPropertyInfos["NO"]));
        // The title's Child list links the rows in order: Seq runs 1, 2, and each ChildId is the
        // Id of the matching row record.
        Assert.Equal(new[] { 1, 2 }, read.ResultData[0].Child.Select(c => c.Seq));
        Assert.Equal(read.ResultData.Skip(1).Select(r => r.Id), read.ResultData[0].Child.Select(c => c.ChildId));
        // Reading the files leaves the document opened before them active.
        Assert.Same(active, Application.DocumentManager.MdiActiveDocument);
        Assert.False(failed.IsSuccess);
        Assert.Equal("'b.dwg':不能读取文件属性,请检查！", failed.Message);
        Assert.Equal(3, failed.ResultData.Count);
    }

    [Fact]
    public void SaveBomData_KeepsTheHeaderAndRebuildsTheRowsOverTheColumnsThatCadInfoSets()
    {
        // Header at (200,52), row height 8; column 2 from row 3 at (300,60); column 3 from row 4 at (400,60).
        var doc = TestDrawing.OpenStandard("", "2", "300,60", "3", "400,60", "0");
        var rows = Enumerable.Range(1, 5).Select(i => new CadDataStruct { DicPropertyInfos = { ["NO"] = i.ToString(), ["名称"] = "件" + i } }).ToList();

        new AutoCadManager().SaveBomData(doc, rows);

        // Trace: the header stays at (200,52), and 件1 and 件2 follow at 60 and 68. Column 2 gets a
        // header copy at (300,60) with 件3 at 68, and column 3 gets a header copy at (400,60) with
        // 件4 at 68 and 件5 at 76.
        Assert.Equal(new[] { ("名称", 200.0, 52.0), ("件1", 200.0, 60.0), ("件2", 200.0, 68.0), ("名称", 300.0, 60.0), ("件3", 300.0, 68.0), ("名称", 400.0, 60.0), ("件4", 400.0, 68.0), ("件5", 400.0, 76.0) }, TestDrawing.Placed(doc, "CAD_BOM"));
    }

    [Fact]
    public void SaveBomData_WithDescSetRunsTheRowsDownwardByTheScaledRowHeight()
    {
        // A parts list inserted at scale 2: its rows are 16 high.
        var header = TestDrawing.ScaledRef("CAD_BOM", 200, 52, 2, "NO", "序号", "名称", "名称");
        var doc = TestDrawing.Open(TestDrawing.Blocks(), TestDrawing.Model(TestDrawing.Title(), header, TestDrawing.ScaledRef("CAD_BOM", 200, 68, 2, "NO", "1"), TestDrawing.Info("", "2", "300,60", "", "", "1")));
        var rows = Enumerable.Range(1, 3).Select(i => new CadDataStruct { DicPropertyInfos = { ["名称"] = "件" + i } }).ToList();

        new AutoCadManager().SaveBomData(doc, rows);

        // Trace: rows step down 16 from the header at 52, so 件1 is at 36 and 件2 at 20, and 件3
        // opens column 2 under a header copy at (300,60), at 44. The old row at y 68 is gone, and
        // each 名称 attribute sits 4 above its reference.
        var placed = TestDrawing.Refs(doc, "CAD_BOM").Select(br => (TestDrawing.Text(br, "名称"), br.Position.X, br.Position.Y, TestDrawing.Atts(br)["名称"].Position.Y));
        Assert.Equal(new[] { ("名称", 200.0, 52.0, 56.0), ("件1", 200.0, 36.0, 40.0), ("件2", 200.0, 20.0, 24.0), ("名称", 300.0, 60.0, 64.0), ("件3", 300.0, 44.0, 48.0) }, placed);
    }

    [Fact]
    public void SaveBomData_WithoutPartsListRowsOnlyReportsIt()
    {
        var doc = TestDrawing.Open(TestDrawing.Blocks(), TestDrawing.Model(TestDrawing.Title()));

        // With only a title in model space there is no CAD_BOM reference. SaveBomData then writes
        // one line saying the parts-list information cannot be read and CAD_BOM may be missing,
        // and places nothing.
        string output = TestDrawing.CommandLineOutput(() => new AutoCadManager().SaveBomData(doc, new[] { new CadDataStruct() }.ToList()));

        Assert.Equal("无法获取明细表信息！可能不存在CAD_BOM块！\n", output);
        Assert.Empty(TestDrawing.Refs(doc, "CAD_BOM"));
    }

    [Fact]
    public void Settings_NameCustomBlocksAndReadTheLayoutThatHoldsTheTitle()
    {
        // CadConfig.ini is read from the plug-in assembly's folder; its text is kept in given so
        // that the finally block can restore it.
        string ini = Path.Combine(Path.GetDirectoryName(typeof(AutoCadManager).Assembly.Location), "CadConfig.ini");
        string given = File.ReadAllText(ini);
        var doc = TestDrawing.Open(TestDrawing.Blocks("MY_TITLE", "MY_BOM"), new System.Collections.Generic.Dictionary<string, object>
        {
            [BlockTableRecord.ModelSpace] = new[] { TestDrawing.Ref("MY_TITLE", 0, 0, "图号", "MODEL"), TestDrawing.Row(1, "模型", "1", "MY_BOM") },
            ["*Paper_Space1"] = new[] { TestDrawing.Ref("MY_TITLE", 0, 0, "图号", "LAYOUT"), TestDrawing.Row(1, "布局", "1", "MY_BOM") }
        });
        try
        {
            // These settings switch to the custom block names MY_TITLE and MY_BOM and turn on
            // reading from a layout.
            File.WriteAllText(ini, "[AutoCAD]\nIsCustomBlock=1\nBOMBlockName=MY_BOM\nTitleBlockName=MY_TITLE\nIsReadLayoutSpace=1\n");
            var manager = new AutoCadManager();
            string space = null;

            // With layout reading on, *Paper_Space1 is chosen, so the title (LAYOUT) and the parts
            // list below come from it rather than from model space.
            manager.GetSpaceNameAndObjectId(doc.Database, ref space);

            Assert.Equal("*Paper_Space1", space);
            Assert.Equal("LAYOUT", manager.GetTitleData(doc.Database, doc.Name).DicPropertyInfos["图号"]);
            Assert.Equal("布局", manager.GetBomData(doc.Database)[1].DicPropertyInfos["名称"]);

            // A custom parts list has no header row: its first row is kept and takes the first data row.
            manager.SaveBomData(doc, new[] { "甲", "乙" }.Select(n => new CadDataStruct { DicPropertyInfos = { ["名称"] = n } }).ToList());

            // 甲 replaces the existing layout row at (200,60) and 乙 follows 8 higher, while the
            // model-space row keeps its text and position.
            Assert.Equal(new[] { ("甲", 200.0, 60.0), ("乙", 200.0, 68.0) }, TestDrawing.Placed(doc, "MY_BOM", "*Paper_Space1"));
            Assert.Equal(new[] { ("模型", 200.0, 60.0) }, TestDrawing.Placed(doc, "MY_BOM"));
        }
        finally
        {
            File.WriteAllText(ini, given);
        }
    }
}
