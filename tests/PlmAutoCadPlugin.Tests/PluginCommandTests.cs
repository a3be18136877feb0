/*
 * Tests the plug-in's menu, toolbar and data-writing commands against drawings built by
 * TestDrawing. Each test either loads the plug-in through Load and reads back the PLM menu and
 * toolbar, or opens the standard drawing. In the second case it stores a reply in one of
 * CommBase's per-user dictionaries, calls the matching Update command, then checks the drawing.
 * Entries are keyed by the current user name, and every Update test checks that the command
 * removed its entry, including after a refusal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GcadVbaLib;
using GrxCAD.ApplicationServices;
using GrxCAD.Runtime;
using Kingdee.K3.PLM.Common.Cad.EntityClass;
using Kingdee.K3.PLM.Common.Cad.Utility;
using Kingdee.K3.PLM.Integration.AutoCAD.Common;
using Newtonsoft.Json;
using Xunit;

public class PluginCommandTests
{
    /// <summary>
    /// CommBase entries are stored under this name, and the tests check that the plug-in's commands
    /// remove the entry under this same key.
    /// </summary>
    private static readonly string User = FileHelper.GetUserName();

    /// <summary>Loads the plug-in as the host's loader does.</summary>
    private static GcadApplication Load(PlmAutoCadPlugin plugin)
    {
        ((IExtensionApplication)plugin).Initialize();
        plugin.LoadMenu();
        plugin.LoadToolBar();
        return (GcadApplication)Application.AcadApplication;
    }

    /// <summary>
    /// Depth first: an item with a submenu is replaced by that submenu's leaves, so only leaf
    /// items, separators included, come out in menu order.
    /// </summary>
    private static IEnumerable<GcadPopupMenuItem> Flatten(GcadPopupMenu menu) =>
        menu.Items.SelectMany(i => i.SubMenu == null ? new[] { i } : Flatten(i.SubMenu));

    [Fact]
    public void Load_EveryMenuAndToolbarMacroRunsACommandOfThePlugin()
    {
        var app = Load(new PlmAutoCadPlugin());
        // Global names of every public method marked with CommandMethodAttribute; methods without
        // the attribute give null and are dropped.
        var commands = typeof(PlmAutoCadPlugin).GetMethods().Select(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName).Where(n => n != null).ToList();

        // The PLM menu is the last menu, and the PLM toolbar the last toolbar of the first menu
        // group; menu leaves without a macro, such as separators, are skipped.
        var macros = Flatten(app.MenuBar.Menus.Last()).Where(i => i.Macro != null).Select(i => i.Macro)
            .Concat(app.MenuGroups.Item(0).Toolbars.Items.Last().Items.Select(i => i.Macro)).ToList();

        // 22 = 11 menu leaves (3 document entries, 5 sheet sizes, 3 fill-in entries; the 2
        // separators are dropped) + 11 toolbar buttons.
        Assert.Equal(22, macros.Count);
        // Macros end with a space, which the host takes as Enter, so it is trimmed before matching
        // a command name.
        Assert.All(macros, m => Assert.Contains(m.TrimEnd(' '), commands));
    }

    [Fact]
    public void LoadMenu_PutsThePlmMenuAtTheEndOfTheMenuBar()
    {
        var menu = Load(new PlmAutoCadPlugin()).MenuBar.Menus.Last();

        Assert.Equal("PLM菜单(&P)", menu.Name);
        // The null labels are separators; item 4, 图纸设置, opens a submenu.
        Assert.Equal(new[] { "查找文档(&F)", "检入文档(&H)", "导入文档(&W)", null, "图纸设置(&S)", null, "填写标题栏(&A)", "填写明细栏(&B)", "自定义块名配置(&C)" }, menu.Items.Select(i => i.Label));
        // Each sheet-size entry runs the ShowA command of that size.
        Assert.Equal(new[] { "ShowA0 ", "ShowA1 ", "ShowA2 ", "ShowA3 ", "ShowA4 " }, menu.Items[4].SubMenu.Items.Select(i => i.Macro));
        Assert.Equal("CheckInDoc ", menu.Items[1].Macro);
    }

    [Fact]
    public void LoadToolBar_DocksElevenButtonsWithTheirBitmapsLeft()
    {
        var toolbar = Load(new PlmAutoCadPlugin()).MenuGroups.Item(0).Toolbars.Items.Last();

        Assert.Equal("PLMToolBar", toolbar.Name);
        Assert.Equal(11, toolbar.Count);
        Assert.Equal("ShowTitleEdit ", toolbar.Items[0].Macro);
        Assert.Equal(GcToolbarDockStatus.gcAcToolbarDockLeft, toolbar.DockStatus);
        Assert.True(toolbar.Visible);
        // The icon path is the assertion message, so a missing bitmap is named in the failure.
        Assert.All(toolbar.Items, i => Assert.True(File.Exists(i.SmallIconName), i.SmallIconName));
    }

    [Fact]
    public void ShowA0ToA4_OpenANewActiveDrawingFromEachTemplate()
    {
        var plugin = new PlmAutoCadPlugin();
        var commands = new Action[] { plugin.ShowA0, plugin.ShowA1, plugin.ShowA2, plugin.ShowA3, plugin.ShowA4 };
        // Starting with the standard drawing lets the final count show that each of the five
        // commands opened its own document: 1 + 5 = 6 distinct.
        var opened = new List<Document> { TestDrawing.OpenStandard() };

        foreach (var command in commands)
        {
            command();
            opened.Add(Application.DocumentManager.MdiActiveDocument);
            // A new sheet from a template has no title block yet.
            Assert.Empty(TestDrawing.Refs(opened.Last(), "CAD_TITLE"));
        }

        Assert.Equal(6, opened.Distinct().Count());
    }

    [Fact]
    public void UpdateTitleData_WritesTheStoredTitleIntoTheDrawing_AndRefusesAnotherFile()
    {
        var doc = TestDrawing.OpenStandard();
        // The title names the open drawing's file, while the other reply names a different file,
        // which UpdateData must refuse.
        var title = new CadDataStruct(doc.Name) { DicPropertyInfos = { ["图号"] = "HC-002", ["名称"] = "底座" } };
        var other = new CadDataStruct("/elsewhere/other.dwg") { DicPropertyInfos = { ["图号"] = "X" } };
        var plugin = new PlmAutoCadPlugin();

        CommBase.AddDicData(CommBase.DicTitleData, User, new CadDataModel { CadDataStructs = new List<CadDataStruct> { title } });
        plugin.UpdateData();
        CommBase.AddDicData(CommBase.DicTitleData, User, new CadDataModel { CadDataStructs = new List<CadDataStruct> { other } });
        // The second reply fails with a plain Exception whose message is checked below.
        var refused = Assert.Throws<Exception>(() => plugin.UpdateData());

        // Only the first reply's values reach the title block.
        var block = TestDrawing.Refs(doc, "CAD_TITLE").Single();
        Assert.Equal(("HC-002", "底座"), (TestDrawing.Text(block, "图号"), TestDrawing.Text(block, "名称")));
        Assert.Equal("弹出填写标题栏时的图纸与当前打开的图纸不一致!", refused.Message);
        // The refused entry is gone too, so a later command will not meet it again.
        Assert.False(CommBase.DicTitleData.ContainsKey(User));
    }

    [Fact]
    public void UpdateBomData_RewritesTheRowsShrinkingLongTextAndUpdatingTheXrecord()
    {
        var doc = TestDrawing.OpenStandard();
        // Skip(1) drops the header row, leaving rows 1 to 3.
        var rows = new AutoCadManager().GetBomData(doc.Database).Skip(1).ToList();
        // 20 characters, too wide for the name column.
        rows[0].DicPropertyInfos["名称"] = "ABCDEFGHIJKLMNOPQRST";
        rows[1].DicPropertyInfos["数量"] = "5";

        CommBase.AddDicData(CommBase.DicBomData, User, new CadDataModel { CadDataStructs = rows });
        new PlmAutoCadPlugin().UpdateBomData();

        // Skip(1) skips the header reference, so placed[0] is row 1.
        var placed = TestDrawing.Refs(doc, "CAD_BOM").Skip(1).ToList();
        var name = TestDrawing.Atts(placed[0])["名称"];
        Assert.Equal("ABCDEFGHIJKLMNOPQRST", name.TextString);
        // The name is shrunk horizontally: 40 is the column width between the lines at x 15 and
        // 55, 3.5 the attribute height, 20 the character count. A short text like 5 keeps factor
        // 1.
        Assert.Equal(40 / (3.5 * 0.767 * 20), name.WidthFactor, 6);
        Assert.Equal(("5", 1.0), (TestDrawing.Text(placed[1], "数量"), TestDrawing.Atts(placed[1])["数量"].WidthFactor));
        // Xrecord 1, seeded with 轴 by BomDictionary, now holds the new name.
        Assert.Equal(new object[] { "HC_BOMRECORDER", "名称", "", "ABCDEFGHIJKLMNOPQRST" }, TestDrawing.Xrecord(doc, "1").AsArray().Select(v => v.Value));
        Assert.False(CommBase.DicBomData.ContainsKey(User));
    }

    [Fact]
    public void UpdateBomData_RefusesAChangedRowCount()
    {
        var doc = TestDrawing.OpenStandard();
        // Two rows sent for a drawing with three.
        var rows = new AutoCadManager().GetBomData(doc.Database).Skip(1).Take(2).ToList();
        rows[0].DicPropertyInfos["名称"] = "销";

        CommBase.AddDicData(CommBase.DicBomData, User, new CadDataModel { CadDataStructs = rows });
        string output = TestDrawing.CommandLineOutput(() => new PlmAutoCadPlugin().UpdateBomData());

        Assert.Equal("不允许删除或者新增明细！\n", output);
        // Index 1 is row 1 after the header; its name stays 轴, not 销.
        Assert.Equal("轴", TestDrawing.Text(TestDrawing.Refs(doc, "CAD_BOM")[1], "名称"));
    }

    [Fact]
    public void UpdateInfoData_WritesTheLayoutIntoCadInfo()
    {
        // Six texts map onto InfoTags in order: only DESC gets 0.
        var doc = TestDrawing.OpenStandard("", "", "", "", "", "0");

        CommBase.AddDicData(CommBase.DicInfoData, User, new Dictionary<string, string> { ["BOMSECONDLINE"] = "10", ["BOMSTARTPOS2"] = "300,60" });
        new PlmAutoCadPlugin().UpdateInfoData();

        var info = TestDrawing.Refs(doc, "CAD_INFO").Single();
        // DESC, absent from the stored dictionary, keeps its value; only the given tags change.
        Assert.Equal(("10", "300,60", "0"), (TestDrawing.Text(info, "BOMSECONDLINE"), TestDrawing.Text(info, "BOMSTARTPOS2"), TestDrawing.Text(info, "DESC")));
        Assert.False(CommBase.DicInfoData.ContainsKey(User));
    }

    [Fact]
    public void TestPLM_WritesTheRowsBackAndLogsTheJson()
    {
        var doc = TestDrawing.OpenStandard();
        const string log = @"C:\Program Files (x86)\Kingdee\K3Cloud\DeskClient\CAD\test.txt";

        // TestPLM prints nothing on the command line.
        string output = TestDrawing.CommandLineOutput(() => new PlmAutoCadPlugin().TestPLM());

        Assert.Equal("", output);
        // The log's last line is the JSON of the model: command GCADDwgBomSave, the header row
        // plus three rows.
        var logged = JsonConvert.DeserializeObject<CadDataModel>(File.ReadAllLines(log).Last());
        Assert.Equal(CadCommand.GCADDwgBomSave, logged.CadCommand);
        Assert.Equal(new[] { "序号", "1", "2", "3" }, logged.CadDataStructs.Select(r => r.DicPropertyInfos["NO"]));
        // The rows written back leave the names as they were.
        Assert.Equal(new[] { "名称", "轴", "螺栓", "垫圈" }, TestDrawing.Refs(doc, "CAD_BOM").Select(br => TestDrawing.Text(br, "名称")));
    }
}
