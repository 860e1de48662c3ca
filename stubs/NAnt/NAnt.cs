// Stand-in for NAnt.exe, the NAnt build tool, which no package registry serves here: runs one
// target of a build file through the logger named by -logger:. Of NAnt's tasks it knows echo and
// fail alone.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using NAnt.Core;

namespace NAnt
{
    /// <summary>
    /// Unlike NAnt, which looks for a .build file in the current folder when -buildfile: is
    /// missing, falls back to its default logger without -logger:, runs every target named and
    /// fails on an unknown task, this program needs both options, runs only the last bare argument
    /// as the target, skips unknown elements, ignores other options and reads echo text only from
    /// the message attribute.
    /// </summary>
    static class Program
    {
        // Started through a path with backslashes, Mono takes the folder above for the program's
        // own; the folder of this file is the one that holds NAnt.Core and the loggers.
        static readonly string ProgramFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/'));

        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string file = Path.Combine(ProgramFolder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            return Run(args);
        }

        static int Run(string[] args)
        {
            string buildFile = null, loggerName = null, targetName = null;
            foreach (string arg in args)
            {
                if (arg.StartsWith("-buildfile:"))
                    buildFile = arg.Substring("-buildfile:".Length);
                else if (arg.StartsWith("-logger:"))
                    loggerName = arg.Substring("-logger:".Length);
                else
                    targetName = arg;
            }

            var document = new XmlDocument();
            document.Load(buildFile);
            if (string.IsNullOrEmpty(targetName))
                targetName = document.DocumentElement.GetAttribute("default");
            Console.WriteLine("Buildfile: " + buildFile);
            Console.WriteLine("Target(s) specified: " + targetName);

            IBuildLogger logger = CreateLogger(loggerName);
            logger.Threshold = Level.Info;
            var project = new Project { IndentationSize = 12, IndentationLevel = 0 };
            var target = new Target { Name = targetName };
            var echo = new Task { Name = "echo" };
            BuildException failure = null;

            logger.BuildStarted(null, new BuildEventArgs { Project = project });
            logger.TargetStarted(null, new BuildEventArgs { Project = project, Target = target });
            XmlElement targetElement = document.SelectNodes("/project/target").Cast<XmlElement>()
                .FirstOrDefault(element => element.GetAttribute("name") == targetName);
            if (targetElement == null)
                failure = new BuildException("Target '" + targetName + "' does not exist in this project.");
            foreach (XmlElement task in targetElement == null ? Enumerable.Empty<XmlElement>() : targetElement.ChildNodes.OfType<XmlElement>())
            {
                if (task.Name == "echo")
                {
                    Level level = task.HasAttribute("level") ? (Level)Enum.Parse(typeof(Level), task.GetAttribute("level"), true) : Level.Info;
                    logger.MessageLogged(null, new BuildEventArgs { Project = project, Target = target, Task = echo, Message = task.GetAttribute("message"), MessageLevel = level });
                }
                else if (task.Name == "fail")
                {
                    failure = new BuildException(task.GetAttribute("message"));
                    break;
                }
            }
            logger.TargetFinished(null, new BuildEventArgs { Project = project, Target = target });
            logger.BuildFinished(null, new BuildEventArgs { Project = project, Exception = failure });
            return failure == null ? 0 : 1;
        }

        /// <summary>Finds the logger type among the assemblies in this program's folder.</summary>
        static IBuildLogger CreateLogger(string typeName)
        {
            foreach (string file in Directory.GetFiles(ProgramFolder, "*.dll"))
            {
                Type type = Assembly.LoadFrom(file).GetType(typeName);
                if (type != null)
                    return (IBuildLogger)Activator.CreateInstance(type);
            }

            throw new TypeLoadException("Logger '" + typeName + "' not found.");
        }
    }
}
