/*
 * Shows NAnt build output in a WPF window driven by a BuildOutputLogger. The constructor
 * subscribes to the logger's start, finish and per-level message events, then releases the
 * logger's semaphore so the thread waiting in the logger's constructor can continue. Message
 * events are queued onto this window's dispatcher, appended to a shared model and re-filtered into
 * the grid by the three level toggle buttons. Build start and finish only update the status bar
 * text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Globalization;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using NAnt.Core;

using NAntMenu.Logger;

namespace NAntMenu.Logger {
    /// <summary>
    /// Interaction logic for BuildOutputDialog.xaml
    /// </summary>
    public partial class BuildOutputDialog : Window {
        public BuildOutputDialog(BuildOutputLogger logger) {
            InitializeComponent();

            // The handlers run on whichever thread raises the logger events, which is why
            // AddMessage and SetStatusText go through the dispatcher.
            logger.BuildStart += new BuildOutputLogger.BuildStartEventHandler(logger_BuildStart);
            logger.BuildFinish += new BuildOutputLogger.BuildFinishEventHandler(logger_BuildFinish);
            logger.Info += new BuildOutputLogger.InfoEventHandler(logger_Info);
            logger.Warning += new BuildOutputLogger.WarningEventHandler(logger_Warning);
            logger.Error += new BuildOutputLogger.ErrorEventHandler(logger_Error);

            // Errors start as the only visible level, so the first binding shows error rows alone.
            btnErrors.IsChecked = true;
            BindData();
            // This must come after every event is subscribed, because the logger's constructor
            // blocks on this semaphore and returns once it is released.
            logger.pool.Release();
        }

        private void BindData() {
            // ItemsSource is replaced with a new lazy query on each call, so every row is filtered
            // again against the current toggle states.
            dgOutputMessages.ItemsSource = OutputMessages.Messages
                .Where(x => {
                    if (btnMessages.IsChecked.Value && x.Level == Level.Info) return true;
                    if (btnWarnings.IsChecked.Value && x.Level == Level.Warning) return true;
                    return (btnErrors.IsChecked.Value && x.Level == Level.Error);
                });
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the list exists when the
        /// constructor calls BindData.
        /// </summary>
        BuildOutputModel OutputMessages = new BuildOutputModel();

        private void dgOutputMessages_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
            // Marking the request handled stops it from propagating, so elements inside the grid
            // do not trigger automatic scrolling.
            e.Handled = true;
        }

        private void logger_BuildStart() {
            SetStatusText("Building...");
        }

        private void logger_BuildFinish(Exception error, int errors, int warnings) {
            if (error == null) {
                if (errors == 0 && warnings == 0) {
                    SetStatusText("BUILD SUCCEEDED");
                } else {
                    // For example, no exception with 2 errors and 1 warning shows "BUILD SUCCEEDED
                    // - 2 non-fatal error(s), 1 warning(s)".
                    SetStatusText(string.Format(CultureInfo.InvariantCulture,
                        "BUILD SUCCEEDED - {0} non-fatal error(s), {1} warning(s)",
                        errors, warnings));
                }
            } else {
                // Any non-null exception counts as a failure, whatever the error and warning
                // counts are.
                if (errors == 0 && warnings == 0) {
                    SetStatusText("BUILD FAILED");
                } else {
                    SetStatusText(string.Format(CultureInfo.InvariantCulture,
                        "BUILD FAILED - {0} non-fatal error(s), {1} warning(s)",
                        errors, warnings));
                }
            }
        }

        private void logger_Error(string message) {
            AddMessage(Level.Error, message);
        }

        private void logger_Warning(string message) {
            AddMessage(Level.Warning, message);
        }

        private void logger_Info(string message) {
            AddMessage(Level.Info, message);
        }

        private void AddMessage(Level level, string message) {
            // BeginInvoke queues the work on the window's thread without blocking the build
            // thread, and messages run in the order they were queued.
            this.Dispatcher.BeginInvoke(new Action(() => {
                OutputMessages.Messages.Add(new OutputMessage(level, message));
                BindData();
                if (dgOutputMessages.Items.Count > 0) {
                    // The grid's first visual child is expected to be a Decorator that wraps its
                    // ScrollViewer. If that layout is not present, the null checks skip scrolling.
                    Decorator d = VisualTreeHelper.GetChild(dgOutputMessages, 0) as Decorator;
                    if (d != null) {
                        ScrollViewer scrollViewer = d.Child as ScrollViewer;
                        if (scrollViewer != null) {
                            scrollViewer.ScrollToEnd();
                        }
                    }
                }
            }));
        }


        private void SetStatusText(string message) {
            this.Dispatcher.BeginInvoke(new Action(() => {
                tbStatusBar.Text = message;
            }));
        }

        /// <summary>
        /// Each level toggle only rebuilds the filtered view, because all messages stay in the
        /// model.
        /// </summary>
        private void btnErrors_Checked(object sender, RoutedEventArgs e) {
            BindData();
        }

        private void btnWarnings_Checked(object sender, RoutedEventArgs e) {
            BindData();
        }

        private void btnMessages_Checked(object sender, RoutedEventArgs e) {
            BindData();
        }


    }
}
