/*
 * Runs NAnt on a build file for one target by starting the NAnt executable on a background worker
 * thread. Run blocks only until the process start has been attempted. A failed start is rethrown
 * to the caller, while a successful build runs and is awaited off the caller's thread. The working
 * directory is the build file's folder, and output goes through a named NAnt logger.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace NAntMenu.Core
{
    internal class NAntBuildRunnerArguments
    {
		public string NAntExeFilePath { get; set; }

		public string BuildFilePath { get; set; }

		public string TargetName { get; set; }

		public bool ShowPrompt { get; set; }

		/// <summary>
		/// The worker sets this once the start attempt ends, successful or not, and Run blocks on
		/// it.
		/// </summary>
		public ManualResetEventSlim Started { get; } = new ManualResetEventSlim();

		/// <summary>
		/// The exception from Process.Start, kept so Run can rethrow it on the caller's thread;
		/// null when the start succeeded.
		/// </summary>
		public Exception StartError { get; set; }

        public NAntBuildRunnerArguments(string nantExeFilePath, string buildFilePath, string targetName)
        {
            this.NAntExeFilePath = nantExeFilePath;
            this.BuildFilePath = buildFilePath;
            this.TargetName = targetName;
        }
    }

    public class NAntBuildRunner
    {
        private BackgroundWorker backgroundWorker;

        private string NAntExeFilePath { get; set; }

        private string BuildFilePath { get; set; }

        public NAntBuildRunner(string nantExeFilePath, string buildFilePath)
        {
            this.NAntExeFilePath = nantExeFilePath;
            this.BuildFilePath = buildFilePath;
        }

		public void Run(string targetName)
		{
            this.backgroundWorker = new BackgroundWorker();
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.WorkerSupportsCancellation = true;
            this.backgroundWorker.DoWork += new DoWorkEventHandler(this.BackgroundWorkerDoWork);
            // Frees the worker once the build process exits or the start fails.
            this.backgroundWorker.RunWorkerCompleted += (sender, e) => ((BackgroundWorker)sender).Dispose();
            var arguments = new NAntBuildRunnerArguments(this.NAntExeFilePath, this.BuildFilePath, targetName);
            this.backgroundWorker.RunWorkerAsync(arguments);
            // Waits only until the build tool has started, so that a failed start reaches the caller.
            arguments.Started.Wait();
            // Capture keeps the original stack trace when the start error is rethrown here.
            if (arguments.StartError != null)
                ExceptionDispatchInfo.Capture(arguments.StartError).Throw();
		}

        private void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            var arguments = (NAntBuildRunnerArguments)e.Argument;

            var process = new Process
            {
                StartInfo =
                {
                    FileName = arguments.NAntExeFilePath,
                    WorkingDirectory = Path.GetDirectoryName(arguments.BuildFilePath),
                    Arguments = string.Format(
                        CultureInfo.InvariantCulture, "-buildfile:\"{0}\" {1} -logger:NAntMenu.Logger.BuildOutputLogger", 
                        arguments.BuildFilePath, 
                        QuoteArgument(arguments.TargetName))
                }
            };

            using (process)
            {
                try
                {
                    process.Start();
                }
                catch (Exception exception)
                {
                    arguments.StartError = exception;
                    // Rethrowing also ends the worker with the error, after which the completion
                    // handler disposes it.
                    throw;
                }
                finally
                {
                    // This is in finally so Run is released even when Start throws; without it,
                    // Run would wait forever.
                    arguments.Started.Set();
                }

                // The wait happens on the worker thread, so the caller is not blocked while the
                // build runs.
                process.WaitForExit();
            }
        }

        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Dropping quotes and trailing backslashes stops the value from ending or escaping the
            // quotes, e.g. a"b\ becomes "ab". Null or empty is returned unchanged and adds no
            // target argument.
            return "\"" + value.Replace("\"", string.Empty).TrimEnd('\\') + "\"";
        }
    }
}
