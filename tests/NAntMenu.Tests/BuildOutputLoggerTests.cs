/*
 * Drives BuildOutputLogger with the logger calls in the order a build tool makes them, and records
 * each event it raises as one string, so a test can compare the whole sequence. The logger is
 * built without its constructor, and one instance can serve more than one build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using NAnt.Core;
using NAntMenu.Logger;
using Xunit;

namespace NAntMenu.Tests
{
    public class BuildOutputLoggerTests
    {
        readonly List<string> raised = new List<string>();
        readonly BuildOutputLogger logger;
        readonly Project project = new Project { IndentationSize = 12 };
        readonly Task echo = new Task { Name = "echo" };

        public BuildOutputLoggerTests()
        {
            // The constructor opens the WPF window, which cannot run here.
            logger = (BuildOutputLogger)FormatterServices.GetUninitializedObject(typeof(BuildOutputLogger));
            // GetUninitializedObject leaves every field null, so the private _buildReports field
            // is given an empty Stack here before any logger call.
            typeof(BuildOutputLogger).GetField("_buildReports", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(logger, new Stack());
            logger.Threshold = Level.Info;
            logger.BuildStart += () => raised.Add("BuildStart");
            logger.Info += message => raised.Add("Info " + message);
            logger.Warning += message => raised.Add("Warning " + message);
            logger.Error += message => raised.Add("Error " + message);
            logger.BuildFinish += (error, errors, warnings) => raised.Add(string.Format("BuildFinish {0} {1} {2}", error == null ? "-" : error.Message, errors, warnings));
        }

        void Log(Level level, string message)
        {
            logger.MessageLogged(null, new BuildEventArgs { Project = project, Task = echo, Message = message, MessageLevel = level });
        }

        [Fact]
        public void FailedBuildCountsAndReportsMessages()
        {
            logger.BuildStarted(null, new BuildEventArgs { Project = project });
            logger.TargetStarted(null, new BuildEventArgs { Project = project, Target = new Target { Name = "build" } });
            // The expected lines put the task label "[echo] ", with its trailing space, at the
            // right of 12 columns, the project's IndentationSize: five spaces, the seven label
            // characters, then the message.
            Log(Level.Warning, "careful");
            Log(Level.Error, "broken");
            // Verbose is below the Info threshold, so this message adds nothing to the list.
            Log(Level.Verbose, "hidden");
            var failure = new BuildException("failed", new Exception("inner"));
            logger.BuildFinished(null, new BuildEventArgs { Project = project, Exception = failure });

            // After the summary, which counts the one error and one warning logged above, the
            // failure's message and then its inner exception's message each come out as an error
            // line.
            Assert.Equal(new[] {
                "BuildStart",
                "Info build:",
                "Warning      [echo] careful",
                "Error      [echo] broken",
                "Error BUILD FAILED - 1 non-fatal error(s), 1 warning(s)",
                "Error failed",
                "Error inner",
            }, raised.GetRange(0, 7));
            // Only the start is checked because the time taken differs from run to run.
            Assert.StartsWith("Info Total time: ", raised[7]);
            Assert.Equal("BuildFinish failed 1 1", raised[8]);
            Assert.Equal(9, raised.Count);
        }

        [Fact]
        public void SucceededBuildSplitsLinesAndShowsOtherExceptionsInFull()
        {
            logger.BuildStarted(null, new BuildEventArgs { Project = project });
            // The "\r\n" splits the message into two lines, each with its own label, and the tab
            // becomes a space.
            Log(Level.Info, "one\r\ntwo\tthree");
            logger.BuildFinished(null, new BuildEventArgs { Project = project });
            Assert.Equal(new[] { "BuildStart", "Info      [echo] one", "Info      [echo] two three", "Info BUILD SUCCEEDED" }, raised.GetRange(0, 4));

            logger.BuildStarted(null, new BuildEventArgs { Project = project });
            // On the second build, an exception that is not a BuildException is reported as
            // INTERNAL ERROR followed by the whole exception text, whose start names its type.
            logger.BuildFinished(null, new BuildEventArgs { Project = project, Exception = new InvalidOperationException("crash") });
            Assert.Contains(raised, line => line.StartsWith("Error INTERNAL ERROR: System.InvalidOperationException: crash"));
        }
    }
}
