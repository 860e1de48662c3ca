/*
 * Exercises NAntContextMenu as the shell would: each test asks for the menu of a build file
 * written to a fresh temporary folder, invokes a command by id and checks what was started through
 * a recording script placed where the handler looks for a program or file. The second class
 * registers the handler in HKEY_CLASSES_ROOT and checks which ProgId it lands under. Tests that
 * change files beside the assembly or PATH put them back in finally blocks.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MiniShellFramework;
using NAntMenu.ShellContextMenu;
using Xunit;

namespace NAntMenu.Tests
{
    public class NAntContextMenuTests
    {
        /// <summary>
        /// The handler's files are looked for in this folder: the bundled NAnt, the help file and
        /// the license.
        /// </summary>
        static readonly string ApplicationPath = Path.GetDirectoryName(typeof(NAntContextMenu).Assembly.Location);
        readonly string folder = Script.TempFolder();
        readonly string buildFile;

        public NAntContextMenuTests()
        {
            buildFile = Path.Combine(folder, "test.build");
            File.WriteAllText(buildFile, "<project><target name=\"build\" description=\"Builds it\"/><target name=\"clean\"/></project>");
        }

        [Fact]
        public void MenuListsTargetsForOneBuildFileOnly()
        {
            var handler = new NAntContextMenu();
            // Ids count in the order items are added, across submenus, so the one top item is 0
            // and its five entries 1 to 5: the targets in file order, then three fixed commands.
            MenuItem nant = handler.QueryContextMenu(new[] { buildFile }).Items.Single();
            Assert.Equal(0, nant.CommandId);
            Assert.Equal("NAnt", nant.Text);
            Assert.Equal(new[] {
                "1 build Builds it",
                "2 clean Execute Target \"clean\" on the file with NAnt",
                "3 &Command Prompt Here Launch a command prompt here",
                "4 &Help View the help documentation for NAnt Menu",
                "5 &About NAnt Menu Show information about NAnt Menu",
            }, nant.SubMenu.Items.Select(item => item.CommandId + " " + item.Text + " " + item.HelpText));

            string textFile = Path.Combine(folder, "test.txt");
            // Two files give no menu even when both are the same build file, and a file of another
            // extension gives none either.
            Assert.Empty(handler.QueryContextMenu(new[] { buildFile, buildFile }).Items);
            Assert.Empty(handler.QueryContextMenu(new[] { textFile }).Items);
        }

        [Fact]
        public void TargetRunsBundledNAntInBuildFileFolder()
        {
            var handler = new NAntContextMenu();
            handler.QueryContextMenu(new[] { buildFile });
            // A failed start of the bundled NAnt reaches the shell, not only the worker.
            Assert.Throws<Win32Exception>(() => handler.InvokeCommand(2));

            // Id 2 is the clean target; the script goes where the handler seeks the bundled NAnt,
            // below the assembly folder.
            string nant = Path.Combine(ApplicationPath, "nant-0.91-alpha2", "bin", "NAnt.exe");
            Script.Write(nant, Path.Combine(folder, "nant"));
            try
            {
                handler.InvokeCommand(2);
                // The first recorded line is the working folder, the build file's own; the logger
                // argument comes last.
                Assert.Equal(new[] { folder, "-buildfile:" + buildFile, "clean", "-logger:NAntMenu.Logger.BuildOutputLogger" }, Script.Record(Path.Combine(folder, "nant")));
            }
            finally
            {
                // The whole folder goes, so a later run again starts with no bundled NAnt and the
                // throw above still holds.
                Directory.Delete(Path.Combine(ApplicationPath, "nant-0.91-alpha2"), true);
            }
        }

        [Fact]
        public void CommandPromptOpensInBuildFileFolderWithNAntMacros()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            Script.Write(Path.Combine(folder, "bin", "cmd.exe"), Path.Combine(folder, "cmd"));
            // Putting the script's folder first on PATH makes this cmd.exe the one started.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "bin") + Path.PathSeparator + path);
            try
            {
                var handler = new NAntContextMenu();
                handler.QueryContextMenu(new[] { buildFile });
                handler.InvokeCommand(3);
                string nant = Path.Combine(ApplicationPath, @"nant-0.91-alpha2\bin\NAnt.exe");
                // The script records each word on its own line, so "&&" and each doskey show up as
                // arguments; both macros point at the bundled NAnt. The literal's backslashes stay
                // in the expected path, since Path.Combine leaves them as they are.
                Assert.Equal(new[] { folder, "/K", "doskey", "nant=" + nant, "&&", "doskey", "nant.exe=" + nant }, Script.Record(Path.Combine(folder, "cmd")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void HelpOpensHelpFileBesideAssembly()
        {
            // Mono opens a file by running it (its fallback to a viewer fails), so a script stands in
            // for the help file.
            string helpFile = Path.Combine(ApplicationPath, "NAntMenu.chm");
            File.Move(helpFile, helpFile + ".bak");
            try
            {
                Script.Write(helpFile, Path.Combine(folder, "help"));
                var handler = new NAntContextMenu();
                handler.QueryContextMenu(new[] { buildFile });
                handler.InvokeCommand(4);
                // The record's only line is the folder, so Single means the file was started with
                // no arguments.
                Assert.Single(Script.Record(Path.Combine(folder, "help")));
            }
            finally
            {
                File.Delete(helpFile);
                File.Move(helpFile + ".bak", helpFile);
            }
        }

        [Fact]
        public void AboutFindsItsIconAndFiles()
        {
            // The icon is read from the assembly's resources at 128 by 128 pixels.
            using (Stream stream = typeof(NAntContextMenu).Assembly.GetManifestResourceStream("NAntMenu.ShellContextMenu.images.nant.ico"))
            using (var icon = new Icon(stream, new Size(128, 128)))
                Assert.Equal(128, icon.Width);
            Assert.True(File.Exists(Path.Combine(ApplicationPath, "License.rtf")));
            Assert.True(File.Exists(Path.Combine(ApplicationPath, "NAntMenu.chm")));
        }
    }

    public class NAntContextMenuRegistrationTests
    {
        const string HandlerKey = @"\shellex\ContextMenuHandlers\NAnt Menu";
        /// <summary>
        /// The "B" format puts the id in braces, as the registry values hold it.
        /// </summary>
        static readonly string ClassId = typeof(NAntContextMenu).GUID.ToString("B");

        static string DefaultValue(string key)
        {
            using (RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey(key))
                return registryKey == null ? null : (string)registryKey.GetValue(null);
        }

        [Fact]
        public void ClaimsUnmappedExtensionAndUnregisters()
        {
            // Removing .build first leaves the extension with no ProgId.
            Registry.ClassesRoot.DeleteSubKeyTree(".build", false);
            try
            {
                NAntContextMenu.ComRegisterFunction(typeof(NAntContextMenu));
                // With no ProgId before, registration maps .build to its own ProgId and puts the
                // handler's class id under it.
                Assert.Equal("NAntContextMenu", DefaultValue(".build"));
                Assert.Equal(ClassId, DefaultValue("NAntContextMenu" + HandlerKey));

                NAntContextMenu.Unregister();
                // Unregister leaves no .build key behind.
                Assert.Null(Registry.ClassesRoot.OpenSubKey(".build"));
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree("NAntContextMenu", false);
            }
        }

        [Fact]
        public void KeepsAnotherProgIdAndRegistersUnderIt()
        {
            RootKey.Register(".build", "OtherBuildFile");
            try
            {
                NAntContextMenu.ComRegisterFunction(typeof(NAntContextMenu));
                // An existing mapping is kept, and the handler is registered under that ProgId
                // instead.
                Assert.Equal("OtherBuildFile", DefaultValue(".build"));
                Assert.Equal(ClassId, DefaultValue("OtherBuildFile" + HandlerKey));
            }
            finally
            {
                NAntContextMenu.Unregister();
                Registry.ClassesRoot.DeleteSubKeyTree("OtherBuildFile", false);
            }
        }
    }
}
