using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NAntMenu.Tests
{
    /// <summary>A shell script that records the folder it was started in and its arguments.</summary>
    static class Script
    {
        public static void Write(string path, string recordPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n{ pwd; for a; do printf '%s\\n' \"$a\"; done; } > '" + recordPath + ".tmp' && mv '" + recordPath + ".tmp' '" + recordPath + "'\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        /// <summary>Waits for the script's record: the folder first, then one argument a line.</summary>
        public static string[] Record(string recordPath)
        {
            for (int i = 0; i < 200 && !File.Exists(recordPath); i++)
                Thread.Sleep(100);
            return File.ReadAllLines(recordPath);
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
