// Stand-in for the CAD host's COM API (GcadVbaLib): menus and toolbars held in memory so the
// host stand-in can show them, and SendCommand onto the host's command line.
using System;
using System.Collections.Generic;
using GrxCAD.ApplicationServices;

namespace GcadVbaLib
{
    public enum GcToolbarDockStatus { gcAcToolbarDockTop, gcAcToolbarDockBottom, gcAcToolbarDockLeft, gcAcToolbarDockRight, gcAcToolbarFloating }

    public class GcadApplication
    {
        public GcadApplication()
        {
            MenuGroups = new GcadMenuGroups(MenuBar);
        }

        public GcadMenuBar MenuBar { get; } = new GcadMenuBar();
        public GcadMenuGroups MenuGroups { get; }
        public GcadDocument ActiveDocument { get; } = new GcadDocument();
    }

    public class GcadDocument
    {
        /// <summary>
        /// Only appends the command text to the document manager's CommandLine list and runs
        /// nothing, whereas the COM SendCommand has the host execute the command.
        /// </summary>
        public void SendCommand(string command) => Application.DocumentManager.CommandLine.Add(command);
    }

    public class GcadMenuBar
    {
        public List<GcadPopupMenu> Menus { get; } = new List<GcadPopupMenu>();
        public int Count => Menus.Count;
    }

    public class GcadMenuGroups
    {
        private readonly List<GcadMenuGroup> groups = new List<GcadMenuGroup>();

        internal GcadMenuGroups(GcadMenuBar menuBar)
        {
            groups.Add(new GcadMenuGroup(menuBar));
        }

        public GcadMenuGroup Item(int index) => groups[index];
    }

    public class GcadMenuGroup
    {
        internal GcadMenuGroup(GcadMenuBar menuBar)
        {
            Menus = new GcadPopupMenus(menuBar);
        }

        public GcadPopupMenus Menus { get; }
        public GcadToolbars Toolbars { get; } = new GcadToolbars();
    }

    public class GcadPopupMenus
    {
        private readonly GcadMenuBar menuBar;

        internal GcadPopupMenus(GcadMenuBar menuBar)
        {
            this.menuBar = menuBar;
        }

        public List<GcadPopupMenu> Items { get; } = new List<GcadPopupMenu>();

        public GcadPopupMenu Add(string menuName)
        {
            var menu = new GcadPopupMenu(menuName, menuBar);
            Items.Add(menu);
            return menu;
        }
    }

    /// <summary>A menu entry; a separator has no label.</summary>
    public class GcadPopupMenuItem
    {
        public string Label { get; internal set; }
        public string Macro { get; internal set; }
        public GcadPopupMenu SubMenu { get; internal set; }
    }

    public class GcadPopupMenu
    {
        private readonly GcadMenuBar menuBar;

        internal GcadPopupMenu(string name, GcadMenuBar menuBar)
        {
            Name = name;
            this.menuBar = menuBar;
        }

        public string Name { get; }
        public List<GcadPopupMenuItem> Items { get; } = new List<GcadPopupMenuItem>();
        public int Count => Items.Count;

        /// <summary>Index is zero-based; one past the end, or more, appends.</summary>
        private GcadPopupMenuItem Insert(int index, GcadPopupMenuItem item)
        {
            Items.Insert(Math.Min(index, Items.Count), item);
            return item;
        }

        public GcadPopupMenuItem AddMenuItem(int index, string label, string macro) =>
            Insert(index, new GcadPopupMenuItem { Label = label, Macro = macro });

        public GcadPopupMenuItem AddSeparator(int index) => Insert(index, new GcadPopupMenuItem());

        public GcadPopupMenu AddSubMenu(int index, string label)
        {
            var menu = new GcadPopupMenu(label, menuBar);
            Insert(index, new GcadPopupMenuItem { Label = label, SubMenu = menu });
            return menu;
        }

        public void InsertInMenuBar(int index) => menuBar.Menus.Insert(Math.Min(index, menuBar.Count), this);
    }

    public class GcadToolbars
    {
        public List<GcadToolbar> Items { get; } = new List<GcadToolbar>();

        public GcadToolbar Add(string toolbarName)
        {
            var toolbar = new GcadToolbar(toolbarName);
            Items.Add(toolbar);
            return toolbar;
        }
    }

    public class GcadToolbar
    {
        internal GcadToolbar(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public List<GcadToolbarItem> Items { get; } = new List<GcadToolbarItem>();
        public int Count => Items.Count;
        public bool Visible { get; set; }
        public GcToolbarDockStatus DockStatus { get; private set; } = GcToolbarDockStatus.gcAcToolbarFloating;

        public GcadToolbarItem AddToolbarButton(int index, string name, string helpString, string macro)
        {
            var item = new GcadToolbarItem { Name = name, HelpString = helpString, Macro = macro };
            Items.Insert(Math.Min(index, Items.Count), item);
            return item;
        }

        public void Dock(GcToolbarDockStatus side) => DockStatus = side;
    }

    public class GcadToolbarItem
    {
        public string Name { get; internal set; }
        public string HelpString { get; internal set; }
        public string Macro { get; internal set; }
        public string SmallIconName { get; private set; }
        public string LargeIconName { get; private set; }

        public void SetBitmaps(string smallIconName, string largeIconName)
        {
            SmallIconName = smallIconName;
            LargeIconName = largeIconName;
        }
    }
}
