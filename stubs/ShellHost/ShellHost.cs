// Stand-in for the shell extension's hosts, regasm and Windows Explorer, which do not run here:
// registers the extension as "regasm /codebase" does, then, as Explorer does, finds the context
// menu handlers of the files named on the command line through HKEY_CLASSES_ROOT and prints their
// menus. Given a command id after the files, it invokes that command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MiniShellFramework;
using NAntMenu.ShellContextMenu;

namespace ShellHost
{
    /// <summary>
    /// Unlike regasm, which also writes the default value, assembly name, runtime version and
    /// threading model, and registers public classes without a Guid attribute too, registration
    /// here writes only Class and CodeBase for public types marked with a Guid; unlike Explorer,
    /// which also reads handler keys such as * and AllFilesystemObjects, handlers are sought only
    /// under the first file's ProgId.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            RegisterAssembly(typeof(NAntContextMenu).Assembly);

            int commandId = -1;
            bool invoke = args.Length > 1 && int.TryParse(args[args.Length - 1], out commandId);
            string[] fileNames = args.Take(invoke ? args.Length - 1 : args.Length).Select(Path.GetFullPath).ToArray();

            foreach (ContextMenuBase handler in CreateHandlers(Path.GetExtension(fileNames[0])))
            {
                Print(handler.QueryContextMenu(fileNames), string.Empty);
                if (invoke)
                {
                    handler.InvokeCommand(commandId);
                    Console.WriteLine("Press Enter to close.");
                    Console.ReadLine();
                }
            }
        }

        static void RegisterAssembly(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that need WPF, which Mono does not have, cannot be loaded here.
                types = e.Types.Where(type => type != null).ToArray();
            }

            foreach (Type type in types.Where(type => type.IsPublic && type.IsDefined(typeof(GuidAttribute), false)))
            {
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + type.GUID.ToString("B") + @"\InprocServer32"))
                {
                    key.SetValue("Class", type.FullName);
                    key.SetValue("CodeBase", assembly.CodeBase);
                }

                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (method.IsDefined(typeof(ComRegisterFunctionAttribute), false))
                        method.Invoke(null, new object[] { type });
                }
            }
        }

        static IEnumerable<ContextMenuBase> CreateHandlers(string extension)
        {
            string progId;
            if (!RootKey.TryGetProgIdForFileExension(extension, out progId))
                yield break;

            using (RegistryKey handlers = Registry.ClassesRoot.OpenSubKey(progId + @"\shellex\ContextMenuHandlers"))
            {
                foreach (string name in handlers == null ? new string[0] : handlers.GetSubKeyNames())
                {
                    using (RegistryKey handler = handlers.OpenSubKey(name))
                    using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + handler.GetValue(null) + @"\InprocServer32"))
                        yield return (ContextMenuBase)Assembly.LoadFrom((string)server.GetValue("CodeBase")).CreateInstance((string)server.GetValue("Class"));
                }
            }
        }

        static void Print(Menu menu, string indent)
        {
            foreach (MenuItem item in menu.Items)
            {
                Console.WriteLine("{0}{1} {2}{3}", indent, item.CommandId, item.Text, item.HelpText == null ? string.Empty : " - " + item.HelpText);
                if (item.SubMenu != null)
                    Print(item.SubMenu, indent + "    ");
            }
        }
    }
}
