// The start: plays the CAD host's part for the plug-in. It loads PlmAutoCadPlugin as the host's
// loader does, shows the menu and toolbar it was given, opens the drawing named on the command
// line and then runs commands, one a line, from standard input and from what the plug-in queued.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using GcadVbaLib;
using GrxCAD.ApplicationServices;
using GrxCAD.Runtime;

public static class Program
{
    /// <summary>
    /// Exits with 2 after printing the usage line unless exactly one argument, the drawing path, is
    /// given; returns 0 once the command queue is finished.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: GcadHost.exe DRAWING");
            return 2;
        }
        var plugin = new PlmAutoCadPlugin();
        ((IExtensionApplication)plugin).Initialize();
        plugin.LoadMenu();
        plugin.LoadToolBar();
        // Prints the menus and toolbars the plug-in just registered; the application object must
        // be a GcadApplication or the cast throws.
        Show((GcadApplication)Application.AcadApplication);

        // Opening sets MdiActiveDocument, which Run reads for every command, so it has to come
        // before the command loop.
        Application.DocumentManager.Open(args[0]);
        // Maps each public plug-in method marked with CommandMethodAttribute to its global name,
        // ignoring case; two names equal but for case make ToDictionary throw.
        var commands = typeof(PlmAutoCadPlugin).GetMethods()
            .Select(m => new { Method = m, Attribute = m.GetCustomAttribute<CommandMethodAttribute>() })
            .Where(c => c.Attribute != null)
            .ToDictionary(c => c.Attribute.GlobalName, c => c.Method, StringComparer.OrdinalIgnoreCase);

        var line = Application.DocumentManager.CommandLine;
        // Feeds each standard-input line into the same queue that SendStringToExecute fills, and
        // closes the queue at end of input; as a background thread it does not keep the process
        // alive.
        new Thread(() =>
        {
            string text;
            while ((text = Console.ReadLine()) != null)
                line.Add(text);
            line.CompleteAdding();
        }) { IsBackground = true }.Start();

        Console.Write("命令: ");
        // Blocks until a line arrives and ends only once the queue is closed and drained, so text
        // a command queues is run after the lines already waiting.
        foreach (var text in line.GetConsumingEnumerable())
        {
            // A line of two words separated by spaces or tabs runs two commands in turn; repeated
            // separators give no empty words.
            foreach (var word in text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                Run(plugin, commands, word);
            Console.Write("命令: ");
        }
        Console.WriteLine();
        return 0;
    }

    private static void Run(PlmAutoCadPlugin plugin, System.Collections.Generic.Dictionary<string, MethodInfo> commands, string word)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        try
        {
            // The host handles saving itself, writing the active drawing back to the full path it
            // was opened under.
            if (word.Equals("_qsave", StringComparison.OrdinalIgnoreCase))
            {
                doc.Database.SaveAs(doc.Name);
                Console.WriteLine("已保存 " + doc.Name);
            }
            else if (commands.TryGetValue(word, out var method))
                method.Invoke(plugin, null);
            else
                Console.WriteLine("未知命令\"" + word + "\"。");
        }
        catch (TargetInvocationException ex)
        {
            // Invoke wraps what a command throws, so the inner exception is printed; any failure
            // is reported and the loop goes on.
            Console.WriteLine(ex.InnerException);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    private static void Show(GcadApplication app)
    {
        foreach (var menu in app.MenuBar.Menus)
            ShowMenu(menu, "");
        foreach (var toolbar in app.MenuGroups.Item(0).Toolbars.Items)
        {
            Console.WriteLine("工具栏 " + toolbar.Name + " (" + toolbar.DockStatus + (toolbar.Visible ? ", visible" : "") + ")");
            foreach (var item in toolbar.Items)
                Console.WriteLine("  [" + item.Name + "] \"" + item.Macro + "\" " + item.SmallIconName);
        }
    }

    private static void ShowMenu(GcadPopupMenu menu, string indent)
    {
        Console.WriteLine(indent + "菜单 " + menu.Name);
        foreach (var item in menu.Items)
        {
            // Submenus print recursively two spaces deeper; an item with no label prints as ----.
            if (item.SubMenu != null)
                ShowMenu(item.SubMenu, indent + "  ");
            else
                Console.WriteLine(indent + "  " + (item.Label == null ? "----" : item.Label + " \"" + item.Macro + "\""));
        }
    }
}
