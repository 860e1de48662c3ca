using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows;

using NAnt.Core;
using NAnt.Core.Util;

using NAntMenu.Logger;

namespace NAntMenu.Logger {

    /// <summary>
    /// Build Output Logger
    /// </summary>
    public class BuildOutputLogger : IBuildLogger {
        #region Private Instance Fields

        private Level _threshold = Level.Info;
        private TextWriter _outputWriter;
        private bool _emacsMode = false;
        private readonly Stack _buildReports = new Stack();
        /// <summary>
        /// Starts at 0 with a maximum of 1, so WaitOne in the constructor blocks until the dialog
        /// releases it once.
        /// </summary>
        public Semaphore pool;

        #endregion Private Instance Fields

        #region Constructor
        /// <summary>
        /// Opens the output window on its own thread and returns only after the window has
        /// subscribed to every event, so no message raised after construction finds the events
        /// still null.
        /// </summary>
        public BuildOutputLogger() {
            pool = new Semaphore(0, 1);

            // ShowDialog runs this thread's message loop for as long as the window stays open, so
            // the window's handlers run here and not on the build thread.
            Thread thd = new Thread(() => {
                BuildOutputDialog wnd = new BuildOutputDialog(this);
                wnd.ShowDialog();
            });

            // WPF windows require an STA thread, and the apartment state can only be set before
            // Start.
            thd.SetApartmentState(ApartmentState.STA);
            thd.Start();
            // Released at the end of the BuildOutputDialog constructor, after it has attached its
            // handlers.
            pool.WaitOne();
        }

        #endregion Constructor

        #region Public Instance Properties

        public virtual Level Threshold {
            get { return _threshold;  }
            set { _threshold = value; }
        }

        public virtual bool EmacsMode {
            get { return _emacsMode;  }
            set { _emacsMode = value; }
        }

        public virtual TextWriter OutputWriter {
            get { return _outputWriter;  }
            set { _outputWriter = value; }
        }


        #endregion Public Instance Properties

        #region Public Instance Methods

        public virtual void Flush() {
            if (OutputWriter != null) {
                OutputWriter.Flush();
            }
        }

        #endregion Public Instance Methods

        #region Implementation of IBuildListener

        /// <summary>
        /// Delegate for the start of build
        /// </summary>
        public delegate void BuildStartEventHandler();
        public event BuildStartEventHandler BuildStart;

        public virtual void BuildStarted(object sender, BuildEventArgs e) {
            // Kept as a stack so nested builds each count their own errors and warnings;
            // BuildFinished pops the report of the build that is ending.
            _buildReports.Push(new BuildReport(DateTime.Now));

            if (BuildStart != null) {
                this.BuildStart();
            }
        }

        /// <summary>
        /// Delegate for the end of build
        /// </summary>
        public delegate void BuildFinishEventHandler(Exception error, int errors, int warnings);
        public event BuildFinishEventHandler BuildFinish;

        public virtual void BuildFinished(object sender, BuildEventArgs e) {
            // retrieve exception that caused build to fail
            Exception buildException = e.Exception;

            // Needs a matching BuildStarted, because Pop on an empty Stack throws
            // InvalidOperationException.
            BuildReport report = (BuildReport) _buildReports.Pop();

            if (buildException == null) {
                if (Info != null) {
                    // indicate build of project file successfully completed
                    if (report.Errors == 0 && report.Warnings == 0) {
                        Info("BUILD SUCCEEDED");
                    } else {
                        Info(string.Format(CultureInfo.InvariantCulture,
                            "BUILD SUCCEEDED - {0} non-fatal error(s), {1} warning(s)", 
                            report.Errors, report.Warnings)); 
                    }
                }
            } else {
                if (Error != null) {
                    // indicate reason of build failure
                    if (report.Errors == 0 && report.Warnings == 0) {
                        Error("BUILD FAILED");
                    } else {
                        Error(string.Format(CultureInfo.InvariantCulture,
                            "BUILD FAILED - {0} non-fatal error(s), {1} warning(s)",                
                            report.Errors, report.Warnings));
                    }

                    // if verbose or greater, print out full stacktrace
                    // of exception that caused build to fail, else print
                    // only exception message(s)
                    if (buildException is BuildException) {
                        // Levels order Debug < Verbose < Info < Warning < Error, so at the default
                        // Info threshold only the messages are shown; at Verbose or below the full
                        // stack trace is shown.
                        if (Threshold > Level.Verbose) {
                            if (buildException.Message != null) {
                                Error(buildException.Message);
                            }

                            Exception currentException = buildException.InnerException;
                            
                            // Stops at the first inner exception whose message is null or empty,
                            // even when deeper ones carry a message.
                            while (currentException != null && !StringUtils.IsNullOrEmpty(currentException.Message)) {
                                Error(currentException.Message);
                                currentException = currentException.InnerException;
                            }
                        } 
                        else {
                            this.Error(buildException.ToString());
                        }
                    }
                    else {
                        // Any exception other than BuildException is shown in full with its stack
                        // trace, whatever the threshold.
                        this.Error(string.Format("INTERNAL ERROR: {0}", buildException.ToString()));
                    }
                }
            }

            // compute exeuction time
            TimeSpan buildDuration = DateTime.Now - report.StartTime;

            // Duration is rounded to one decimal with banker's rounding, e.g. 12.34 s prints as
            // 12.3 and 12.25 s as 12.2; the trailing NewLine leaves a blank line after the build.
            if (Info != null) {
                // display time that build finished
                Info(string.Format(CultureInfo.InvariantCulture,
                                   "Total time: {0} seconds." + Environment.NewLine, 
                                   Math.Round(buildDuration.TotalSeconds, 1)));
            }

            // BuildFinish is raised after the final summary lines, so subscribers get the counts
            // only once all output has been sent.
            Flush();
            if (BuildFinish != null) {
                BuildFinish(buildException, report.Errors, report.Warnings);
            }
        }

        /// <summary>
        /// Invokes target started event.
        /// 
        /// Prints the name of the target.
        /// </summary>
        public virtual void TargetStarted(object sender, BuildEventArgs e) {
            if (e.Target != null) {
                if (Info != null) {
                    // indicate start of target
                    Info(string.Format(CultureInfo.InvariantCulture, "{0}:", e.Target.Name));
                }
            }
        }

        /// <summary>
        /// NO-OP.
        /// </summary>
        public virtual void TargetFinished(object sender, BuildEventArgs e) {
        }

        /// <summary>
        /// NO-OP.
        /// </summary>
        public virtual void TaskStarted(object sender, BuildEventArgs e) {
        }
        /// <summary>
        /// NO-OP.
        /// </summary>
        public virtual void TaskFinished(object sender, BuildEventArgs e) {
        }

        /// <summary>
        /// Invokes message logged event.
        /// 
        /// Prints message contents, prefixed with indentation of task name, if 
        /// message priority was higher than or equal to threshold priority.
        /// </summary>
        public virtual void MessageLogged(object sender, BuildEventArgs e) {
            // if no build reports are available, messages arrived from outwith
            // target or task context, and should probably be ignored
            if (_buildReports.Count > 0) {
                // Errors and warnings are counted on the innermost build, even when the threshold
                // keeps the message from being shown.
                if (e.MessageLevel == Level.Error) {
                    // increment number of errors outputted within current build context
                    BuildReport thisReport = (BuildReport) _buildReports.Peek();
                    thisReport.Errors++;
                } else if (e.MessageLevel == Level.Warning) {
                    // increment number of warnings outputted within current build context
                    BuildReport thisReport = (BuildReport) _buildReports.Peek();
                    thisReport.Warnings++;
                }
            }

            // Messages are still shown when no build is running; they are only left out of the
            // counts.
            this.OutputMessage(e);
        }

        /// <summary>
        /// Hook for subclasses, called once for each output line after the matching level event has
        /// been raised.
        /// </summary>
        protected virtual void Log(string message) {
        }

        #endregion Implementation of IBuildListener

        #region Private Instance Methods

        private void OutputMessage(BuildEventArgs e) {
            int indentationLength = 0;

            if (e.Project != null) {
                indentationLength = e.Project.IndentationLevel * e.Project.IndentationSize;
            }

            this.OutputMessage(e, indentationLength);
        }

        private void OutputMessage(BuildEventArgs e, int indentationLength) {
            // Messages below Threshold are dropped without being shown or passed to Log.
            if (e.MessageLevel >= Threshold) {
                string message = e.Message;

                // strip tabs, as these can interfere with indentation in Visual Studio
                message = message.Replace("\t", " ");

                // remove carriage return characters from message
                message = message.Replace("\r", string.Empty);

                // break output into seperate logger calls for each individual line
                string[] lines = message.Split('\n');

                string loggerMessage = string.Empty;

                // e.Project must be non-null whenever e.Task is, because its IndentationSize is
                // read here.
                if (e.Task != null && !EmacsMode) {
                    // PadLeft only pads and never truncates: "[echo] " (7 chars) with size 12 gets
                    // 5 leading spaces, and a name longer than the size is left as is.
                    loggerMessage = "[" + e.Task.Name + "] ";

                    // right-align messages with task name
                    loggerMessage = loggerMessage.PadLeft(e.Project.IndentationSize);
                }

                // IndentationLevel * IndentationSize spaces go in front of the task prefix, e.g.
                // level 2 with size 12 gives 24 spaces.
                if (indentationLength > 0) {
                    loggerMessage = new string(' ', indentationLength) + loggerMessage;
                }

                foreach (string line in lines) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(loggerMessage);
                    sb.Append(line);

                    string output = sb.ToString();

                    // Verbose, Debug and None are raised as Info, so the window shows them as Info
                    // rows; any other level raises no event but is still passed to Log.
                    switch (e.MessageLevel) {
                        case Level.Warning: {
                            if (Warning != null) {
                                Warning(output);
                            }
                        }
                        break;
                        case Level.Error: {
                            if (Error != null) {
                                Error(output);
                            }
                        }
                        break;
                        case Level.Info: 
                        case Level.Verbose: 
                        case Level.Debug: 
                        case Level.None: {
                            if (Info != null) {
                                Info(output);
                            }
                        }
                        break;
                    }

                    Log(output);
                    
                }
            }
        }

        #endregion Private Instance Methods

        #region delegate

        /// <summary>
        /// Delegate for the error level message
        /// </summary>
        public delegate void ErrorEventHandler(string message);
        /// <summary>
        /// Error, Warning and Info are raised on the build thread, so handlers must marshal to
        /// their own thread before touching UI.
        /// </summary>
        public event ErrorEventHandler Error;

        /// <summary>
        /// Delegate for the warning level message
        /// </summary>
        public delegate void WarningEventHandler(string message);
        public event WarningEventHandler Warning;

        /// <summary>
        /// Delegate for the info level message
        /// </summary>
        public delegate void InfoEventHandler(string message);
        public event InfoEventHandler Info;

        #endregion delegate
    }
}
