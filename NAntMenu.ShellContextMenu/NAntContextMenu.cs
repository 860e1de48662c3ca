/*
 * Adds a NAnt submenu to the shell context menu for build files. On COM registration it maps each
 * listed extension to a ProgId and registers the class under that ProgId. When one file with a
 * known extension is right-clicked, QueryContextMenuCore parses it and adds one item per target,
 * followed by command prompt, help and about items. The handlers run later with the same file
 * names, and OnTarget maps the invoked verb back to a target by position, so item order must match
 * target order. Bitmaps belong to each instance, while ApplicationPath is static, set by the
 * constructor and read by the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Reflection;

using System.Runtime.InteropServices;
using MiniShellFramework;
using MiniShellFramework.ComTypes;
using Menu = MiniShellFramework.Menu;
using NAntMenu.Core;
using System.Diagnostics;

namespace NAntMenu.ShellContextMenu
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("2A57BF13-CB2B-4769-B18C-4133153F8D28")]
    public sealed class NAntContextMenu : ContextMenuBase, IDisposable
    {
        #region Constants

        public const string ProgId = "NAntContextMenu";
        public const string Description = "NAnt Menu";

        #endregion

        #region Static Fields

        /// <summary>
        /// Makes repeated Register or Unregister calls within one process do nothing.
        /// </summary>
        private static bool registered = false;
        
        #endregion

        #region Fields

        private readonly Bitmap bitmapMenuIcon;
        private readonly Bitmap bitmapHelpIcon;
        private readonly Bitmap bitmapAboutIcon;
        private readonly Bitmap bitmapShellIcon;

        #endregion

        #region Static Properties

        /// <summary>
        /// Static handlers read this, so an instance must have been constructed before they run.
        /// </summary>
        static string ApplicationPath { get; set; }

        #endregion

        #region Constructors

        public NAntContextMenu()
        {
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            ApplicationPath = Path.GetDirectoryName(assemblyLocation);

            // The inner Icon loads the embedded resource scoped to this type's namespace, and the
            // outer one picks the image closest to 16x16.
            Icon iconMenu = new Icon(new Icon(typeof(NAntContextMenu), "images.nant.ico"), new Size(16, 16));
            bitmapMenuIcon = iconMenu.ToBitmap();
            // White pixels become transparent so the icon blends with the menu background.
            bitmapMenuIcon.MakeTransparent(Color.White);

            Icon iconHelp = new Icon(new Icon(typeof(NAntContextMenu), "images.Help.ico"), new Size(16, 16));
            bitmapHelpIcon = iconHelp.ToBitmap();
            bitmapHelpIcon.MakeTransparent(Color.White);

            Icon iconAbout = new Icon(new Icon(typeof(NAntContextMenu), "images.About.ico"), new Size(16, 16));
            bitmapAboutIcon = iconAbout.ToBitmap();
            bitmapAboutIcon.MakeTransparent(Color.White);

            Icon iconShell = new Icon(new Icon(typeof(NAntContextMenu), "images.shell.ico"), new Size(16, 16));
            bitmapShellIcon = iconShell.ToBitmap();
            bitmapShellIcon.MakeTransparent(Color.White);

            // This runs for every instance, so FileExtensions must be complete before the shell
            // creates one.
            foreach (string fileExtension in FileExtensions)
                RegisterExtension(fileExtension);
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Shared by all instances and overwritten on each query.
        /// </summary>
        static MiniShellFramework.Menu contextMenu;

        public static List<string> FileExtensions = new List<string>() { ".build" };

        public static void Register()
        {
            if (registered) return;

            string registeredProgId;
            foreach (string fileExtension in FileExtensions)
            {
                registeredProgId = null;
                // An extension is only given this class's ProgId when it has no association yet,
                // so an existing file type keeps its ProgId.
                if (!RootKey.TryGetProgIdForFileExension(fileExtension, out registeredProgId))
                    RootKey.Register(fileExtension, ProgId);
            }

            registered = true;
        }

        public static void Unregister()
        {
            if (!registered) return;

            foreach (string fileExtension in FileExtensions)
                RootKey.Unregister(fileExtension, null);

            registered = false;
        }

        [ComRegisterFunction]
        public static void ComRegisterFunction(Type type)
        {
            Register();

            // Each extension that already has a ProgId gets the class registered under that
            // ProgId. For example, if the extension belongs to "X", ComRegister receives "X". Only
            // when no extension has one is the class's own ProgId used.
            bool found = false;
            string registeredProgId;
            foreach (string fileExtension in FileExtensions)
            {
                if (RootKey.TryGetProgIdForFileExension(fileExtension, out registeredProgId))
                {
                    found = true;
                    ComRegister(type, Description, registeredProgId);
                }
            }

            if (!found)
                ComRegister(type, Description, ProgId);
        }

        /// <summary>
        /// Nothing is removed when COM unregisters the class.
        /// </summary>
        [ComUnregisterFunction]
        public static void ComUnregisterFunction(Type type)
        {
        }

        protected override void QueryContextMenuCore(MiniShellFramework.Menu menu, IList<string> filenames)
        {
            // With a multi-file selection or an unknown extension, no menu is added.
            if (filenames.Count != 1 || ContainsUnknownExtension(filenames)) return;

            contextMenu = menu.AddSubMenu("NAnt", new BitmapCustomMenuHandler("NAnt", bitmapMenuIcon));
            NAntBuildFile buildFile = new NAntBuildFile(filenames[0]);

            // Targets are added in file order, which OnTarget depends on when mapping a verb back
            // to its target.
            foreach (NAntBuildFileTarget target in buildFile.Targets)
                contextMenu.AddItem(target.Name, target.Description, OnTarget);

            contextMenu.AddItem(new BitmapCustomMenuHandler("&Command Prompt Here", bitmapShellIcon),
              "Launch a command prompt here",
              OnCommandPrompt);

            contextMenu.AddItem(new BitmapCustomMenuHandler("&Help", bitmapHelpIcon),
              "View the help documentation for NAnt Menu",
              OnHelp);

            contextMenu.AddItem(new BitmapCustomMenuHandler("&About NAnt Menu", bitmapAboutIcon),
              "Show information about NAnt Menu",
              OnAboutNAntMenu);
        }

        static void OnTarget(ref InvokeCommandInfo invokeCommandInfo, IList<string> fileNames)
        {
            NAntBuildFile buildFile = new NAntBuildFile(fileNames[0]);
            // The verb carries a numeric command id, and int.Parse throws if it is not numeric.
            // For example, the verb "1" gives ElementAt(0), the first target.
            int commandIndex = int.Parse(invokeCommandInfo.lpVerb.ToString());
            NAntBuildFileTarget target = buildFile.Targets.ElementAt(commandIndex - 1);

            // The NAnt executable is resolved relative to this assembly's directory.
            NAntBuildRunner buildRunner = new NAntBuildRunner(Path.GetFullPath(Path.Combine(ApplicationPath, @"nant-0.91-alpha2\bin\NAnt.exe")), fileNames[0]);
            buildRunner.Run(target.Name);
        }

        static void OnCommandPrompt(ref InvokeCommandInfo invokeCommandInfo, IList<string> fileNames)
        {
            Process process = new Process();
            // /K keeps the window open after the doskey commands, which define both nant and
            // nant.exe as macros that run the bundled executable by its full, quoted path.
            process.StartInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
              string.Format(@"/K doskey nant=""{0}"" && doskey nant.exe=""{0}""",
              Path.GetFullPath(Path.Combine(ApplicationPath, @"nant-0.91-alpha2\bin\NAnt.exe"))));
            // The prompt opens in the build file's folder.
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(fileNames[0]);
            process.Start();
        }

        static void OnAboutNAntMenu(ref InvokeCommandInfo invokeCommandInfo, IList<string> fileNames)
        {
            AboutDialog aboutDialog = new AboutDialog();
            // ShowDialog blocks this handler until the window closes.
            aboutDialog.ShowDialog();
        }

        static void OnHelp(ref InvokeCommandInfo invokeCommandInfo, IList<string> fileNames)
        {
          Process.Start(Path.Combine(ApplicationPath, "NAntMenu.chm"));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Releases the four bitmaps created in the constructor.
        /// </summary>
        public void Dispose()
        {
            bitmapMenuIcon.Dispose();
            bitmapHelpIcon.Dispose();
            bitmapAboutIcon.Dispose();
            bitmapShellIcon.Dispose();
        }

        #endregion
    }
}
