// Stand-in for NAnt.Core, the library of the NAnt build tool: only the part of its API that
// NAntMenu.Logger and the stubs/NAnt build tool use. NAnt is served by no package registry here.
using System;

namespace NAnt.Core
{
    /// <summary>Message levels, ordered from least to most important; None is above them all.</summary>
    public enum Level
    {
        Debug,
        Verbose,
        Info,
        Warning,
        Error,
        None
    }

    /// <summary>The calls a build tool makes on its logger.</summary>
    public interface IBuildLogger
    {
        Level Threshold { get; set; }

        void BuildStarted(object sender, BuildEventArgs e);

        void BuildFinished(object sender, BuildEventArgs e);

        void TargetStarted(object sender, BuildEventArgs e);

        void TargetFinished(object sender, BuildEventArgs e);

        void MessageLogged(object sender, BuildEventArgs e);
    }

    public class BuildEventArgs : EventArgs
    {
        public Project Project { get; set; }

        public Target Target { get; set; }

        public Task Task { get; set; }

        public string Message { get; set; }

        public Level MessageLevel { get; set; }

        public Exception Exception { get; set; }
    }

    public class Project
    {
        public int IndentationLevel { get; set; }

        public int IndentationSize { get; set; }
    }

    public class Target
    {
        public string Name { get; set; }
    }

    public class Task
    {
        public string Name { get; set; }
    }

    public class BuildException : Exception
    {
        public BuildException(string message) : base(message)
        {
        }

        public BuildException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The error and warning counts of one build, and when it started.</summary>
    public class BuildReport
    {
        public int Errors { get; set; }

        public int Warnings { get; set; }

        public DateTime StartTime { get; private set; }

        public BuildReport(DateTime startTime)
        {
            StartTime = startTime;
        }
    }
}

namespace NAnt.Core.Util
{
    public static class StringUtils
    {
        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
