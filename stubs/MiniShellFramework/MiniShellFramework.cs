// Stand-in for MiniShellFramework, the framework that shell context menu extensions derive from:
// only what NAntContextMenu calls, plus QueryContextMenu and InvokeCommand, the calls the shell
// makes. The framework is served by no package registry here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MiniShellFramework.ComTypes;

namespace MiniShellFramework.ComTypes
{
    /// <summary>What the shell passes with a chosen command; lpVerb carries the command id.</summary>
    public struct InvokeCommandInfo
    {
        public IntPtr lpVerb;
    }
}

namespace MiniShellFramework
{
    public delegate void ContextCommand(ref InvokeCommandInfo invokeCommandInfo, IList<string> fileNames);

    /// <summary>A menu item drawn with a bitmap beside its text; only the text is shown here.</summary>
    public class BitmapCustomMenuHandler
    {
        public BitmapCustomMenuHandler(string text, Bitmap bitmap)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class MenuItem
    {
        public int CommandId { get; set; }

        public string Text { get; set; }

        public string HelpText { get; set; }

        public ContextCommand Command { get; set; }

        public Menu SubMenu { get; set; }
    }

    /// <summary>
    /// Command ids are given in the order items are added, from 0 for the top menu's first item,
    /// counting on through its submenus.
    /// </summary>
    public class Menu
    {
        private readonly List<MenuItem> items = new List<MenuItem>();
        private readonly int[] nextCommandId;

        public Menu() : this(new int[1])
        {
        }

        private Menu(int[] nextCommandId)
        {
            this.nextCommandId = nextCommandId;
        }

        public IList<MenuItem> Items
        {
            get { return items; }
        }

        public Menu AddSubMenu(string text, BitmapCustomMenuHandler handler)
        {
            var subMenu = new Menu(nextCommandId);
            Add(text, null, null, subMenu);
            return subMenu;
        }

        public void AddItem(string text, string helpText, ContextCommand command)
        {
            Add(text, helpText, command, null);
        }

        public void AddItem(BitmapCustomMenuHandler handler, string helpText, ContextCommand command)
        {
            Add(handler.Text, helpText, command, null);
        }

        private void Add(string text, string helpText, ContextCommand command, Menu subMenu)
        {
            items.Add(new MenuItem { CommandId = nextCommandId[0]++, Text = text, HelpText = helpText, Command = command, SubMenu = subMenu });
        }

        internal MenuItem Find(int commandId)
        {
            foreach (MenuItem item in items)
            {
                MenuItem found = item.CommandId == commandId ? item : item.SubMenu?.Find(commandId);
                if (found != null)
                    return found;
            }

            return null;
        }
    }

    public abstract class ContextMenuBase
    {
        private readonly List<string> extensions = new List<string>();
        private IList<string> fileNames;
        private Menu menu;

        protected void RegisterExtension(string extension)
        {
            extensions.Add(extension);
        }

        protected bool ContainsUnknownExtension(IList<string> fileNames)
        {
            return fileNames.Any(fileName => !extensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>Registers the handler's class id under the ProgId, as the shell looks it up.</summary>
        protected static void ComRegister(Type type, string description, string progId)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(progId + @"\shellex\ContextMenuHandlers\" + description))
                key.SetValue(null, type.GUID.ToString("B"));
        }

        protected abstract void QueryContextMenuCore(Menu menu, IList<string> fileNames);

        /// <summary>Called by the shell for the selected files; returns the menu to show.</summary>
        public Menu QueryContextMenu(IList<string> fileNames)
        {
            this.fileNames = fileNames;
            menu = new Menu();
            QueryContextMenuCore(menu, fileNames);
            return menu;
        }

        /// <summary>Called by the shell when an item of the last menu is chosen.</summary>
        public void InvokeCommand(int commandId)
        {
            var invokeCommandInfo = new InvokeCommandInfo { lpVerb = new IntPtr(commandId) };
            menu.Find(commandId).Command(ref invokeCommandInfo, fileNames);
        }
    }

    /// <summary>File associations under HKEY_CLASSES_ROOT.</summary>
    public static class RootKey
    {
        public static bool TryGetProgIdForFileExension(string extension, out string progId)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(extension))
                progId = key == null ? null : key.GetValue(null) as string;
            return !string.IsNullOrEmpty(progId);
        }

        public static void Register(string extension, string progId)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(extension))
                key.SetValue(null, progId);
        }

        public static void Unregister(string extension, string progId)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(extension, false);
        }
    }
}
