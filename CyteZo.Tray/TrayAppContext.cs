/*
 * Runs a Windows tray icon whose menu drives a background service through the runtime object:
 * open, restart, stop, quit, launch at login, log reports and an about box. Menu clicks and timer
 * ticks hand service calls to thread-pool workers through RunBackground, and the results come back
 * to the UI thread through the hidden invoker control. Every lifecycle call into the runtime is
 * made under one shared lock. Volatile flags for yielding to the installer, quitting and
 * suppressed auto-start decide whether queued work, status updates and automatic daemon starts
 * still go ahead. Two cross-process wait handles and a one-minute refresh timer feed into the same
 * paths.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace CyteZo.Tray
{
    /// <summary>
    /// Application context that owns the tray icon for the life of the message loop; ending the
    /// loop through ExitThread is how the tray shuts down.
    /// </summary>
    internal sealed class TrayAppContext : ApplicationContext
    {
        private readonly CyteZoRuntime runtime;
        private readonly Localizer localizer;
        private readonly NotifyIcon notifyIcon;
        /// <summary>
        /// Hidden control created on the constructing thread. InvokeRequired and BeginInvoke on it
        /// are how worker threads reach that thread to touch the menu, timer, icon and dialogs.
        /// </summary>
        private readonly Control uiInvoker;
        private readonly Timer refreshTimer;
        private readonly bool openOnStartup;
        private readonly RegisteredWaitHandle openRequestWait;
        private readonly RegisteredWaitHandle installerRequestWait;
        /// <summary>
        /// Held around each runtime lifecycle call. The installer-yield callback takes it and
        /// releases it at once, which makes it wait for any call already in progress.
        /// </summary>
        private readonly object daemonLifecycleLock = new object();
        /// <summary>
        /// Set to true only by the installer callback and never cleared. Once set, queued work,
        /// status changes, balloons and lifecycle calls all return early.
        /// </summary>
        private volatile bool yieldingToInstaller;
        private volatile bool disposed;
        private volatile bool isQuitting;
        /// <summary>
        /// Stop, quit and the installer yield set this; open, restart, the launch-at-login toggle,
        /// log reports and a cancelled quit clear it. While it is set, RefreshSnapshot(true) does
        /// not start the daemon.
        /// </summary>
        private volatile bool daemonAutoStartSuppressed;
        /// <summary>
        /// Written under the lifecycle lock by worker threads and read on the UI thread when the
        /// menu and about box are built.
        /// </summary>
        private RuntimeSnapshot snapshot;
        private string statusText;
        private ToolStripMenuItem launchAtLoginMenuItem;
        /// <summary>
        /// Last known launch-at-login value, kept so that each rebuilt menu item starts with the
        /// right check mark before a new query returns.
        /// </summary>
        private bool launchAtLoginMenuState;
        /// <summary>
        /// These two flags allow only one launch-at-login query to run at a time and record whether
        /// another query was asked for while it ran.
        /// </summary>
        private bool launchAtLoginMenuQueryInProgress;
        private bool launchAtLoginMenuRefreshPending;
        /// <summary>
        /// True when a rebuild was skipped because the menu was open; the menu's Closed handler
        /// then posts the rebuild.
        /// </summary>
        private bool menuRebuildPending;

        public TrayAppContext(
            CyteZoRuntime runtime,
            Localizer localizer,
            bool openOnStartup,
            TrayProcessCoordination coordination)
        {
            this.runtime = runtime;
            this.localizer = localizer;
            this.openOnStartup = openOnStartup;
            // Placeholder status until the first snapshot or bootstrap step sets a real one.
            statusText = localizer.T("status.starting");
            // The steps up to GetSnapshot run synchronously on the constructing thread, so the
            // first menu already shows a version from the snapshot.
            runtime.PersistDesktopInstallMetadata();
            runtime.EnsureDefaultLaunchAtLogin();
            snapshot = runtime.GetSnapshot();
            // CreateControl forces the window handle to exist on this thread. BeginInvoke needs
            // that handle, and a handle of zero is only logged.
            uiInvoker = new Control();
            uiInvoker.CreateControl();
            if (uiInvoker.Handle == IntPtr.Zero)
            {
                runtime.AppendLog("failed to create tray UI marshal handle");
            }

            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = runtime.LoadIcon();
            notifyIcon.Text = localizer.T("tooltip");
            RebuildMenu();
            // A left click rebuilds and shows the menu at the cursor. A right click falls through
            // to the NotifyIcon's own ContextMenuStrip.
            notifyIcon.MouseClick += (sender, args) =>
            {
                if (args.Button == MouseButtons.Left)
                {
                    ShowTrayMenu();
                }
            };
            notifyIcon.MouseDoubleClick += (sender, args) =>
            {
                if (args.Button == MouseButtons.Left)
                {
                    // A double-click opens the service on a worker, so the UI thread never blocks
                    // on the runtime call.
                    RunBackground(OpenCyteZo);
                }
            };
            notifyIcon.Visible = true;

            refreshTimer = new Timer();
            // 60000 ms is one minute. Each tick queues a snapshot refresh that may also start the
            // daemon.
            refreshTimer.Interval = 60000;
            refreshTimer.Tick += (_, __) => RefreshSnapshotInBackground();
            refreshTimer.Start();
            // With an infinite timeout and executeOnlyOnce set to false, the callback runs on a
            // pool thread every time another process signals an open request.
            openRequestWait = ThreadPool.RegisterWaitForSingleObject(
                coordination.OpenRequested,
                delegate(object state, bool timedOut)
                {
                    try
                    {
                        lock (daemonLifecycleLock)
                        {
                            // WaitOne(0) checks the installer event without blocking. If Setup has
                            // asked for control, the open is handed back to the coordination
                            // object instead of being run. OpenCyteZo takes the same lock again,
                            // which Monitor allows on the same thread.
                            if (coordination.InstallerRequested.WaitOne(0) || yieldingToInstaller) coordination.DeferOpen();
                            else if (!isQuitting) OpenCyteZo();
                        }
                    }
                    catch (Exception exception)
                    {
                        runtime.AppendLog("forwarded open failed: " + exception.Message);
                    }
                },
                null,
                Timeout.Infinite,
                false);
            // The installer request is handled only once, because executeOnlyOnce is true.
            installerRequestWait = ThreadPool.RegisterWaitForSingleObject(
                coordination.InstallerRequested,
                delegate(object state, bool timedOut)
                {
                    try
                    {
                        // The flags are set before the empty lock. Any lifecycle step that
                        // acquires the lock afterwards sees the yield and returns, and the empty
                        // lock waits out a step that is already running before the exit is posted.
                        yieldingToInstaller = true;
                        isQuitting = true;
                        daemonAutoStartSuppressed = true;
                        lock (daemonLifecycleLock) { }
                        runtime.AppendLog("resident tray yielding lifecycle ownership to Setup");
                        ExitApplication();
                    }
                    catch (Exception exception)
                    {
                        runtime.AppendLog("installer yield failed: " + exception.Message);
                    }
                },
                null,
                Timeout.Infinite,
                true);

            // Startup work runs on a worker under the lifecycle lock, so a forwarded open or a
            // timer refresh cannot run a lifecycle call alongside the bootstrap.
            RunBackground(delegate
            {
                lock (daemonLifecycleLock)
                {
                    if (yieldingToInstaller) return;
                    bool bootstrapAttempted = false;
                    bool bootstrapSucceeded = true;
                    // The first-launch marker is written only on exit code 0. The handoff exit
                    // code returns after a plain refresh with no auto-start, and any other nonzero
                    // code is reported through the conflict path or a balloon.
                    if (runtime.ShouldRunFirstLaunchBootstrap())
                    {
                        bootstrapAttempted = true;
                        SetStatus(localizer.T("status.installing"));
                        // Checked again after the status change, because the installer may have
                        // asked for control while this worker was waiting for the lock.
                        if (yieldingToInstaller) return;
                        int exitCode = runtime.RunBootstrapper();
                        if (exitCode == 0) runtime.WriteFirstLaunchMarker();
                        if (exitCode == CyteZoRuntime.BootstrapDeferredForHandoffExitCode)
                        {
                            runtime.AppendLog("bootstrap deferred: restart handoff owns startup");
                            RefreshSnapshot();
                            return;
                        }
                        if (exitCode != 0)
                        {
                            bootstrapSucceeded = false;
                            runtime.AppendLog("bootstrapper failed with exit code " + exitCode);
                            // A positive conflict port means the failure is a port clash. The
                            // conflict message becomes the status, and a dialog appears only when
                            // the app was started to open the service.
                            if (runtime.StartupConflictPort > 0)
                            {
                                SetStatus(runtime.StartupConflictMessage);
                                if (openOnStartup) ShowStartupConflict();
                            }
                            else ShowBalloon(localizer.T(runtime.InstallerRepairRequired ? "error.installerRepair" : "error.bootstrap"));
                        }
                    }

                    // The service is opened unless a bootstrap ran and succeeded. For example,
                    // with openOnStartup true and bootstrap exit 0, the else branch refreshes with
                    // auto-start; with exit 1, OpenCyteZo tries again. With no bootstrap and
                    // openOnStartup false, it also refreshes with auto-start.
                    if (openOnStartup && !(bootstrapAttempted && bootstrapSucceeded))
                    {
                        OpenCyteZo();
                    }
                    else
                    {
                        RefreshSnapshot(true);
                    }
                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            // The disposed flag makes cleanup run at most once. It is also read by the menu and
            // query callbacks so they stop touching disposed objects.
            if (disposing && !disposed)
            {
                disposed = true;
                // The waits are unregistered and drained first, so no open or installer callback
                // is still running when the timer, icon and invoker are disposed.
                UnregisterAndDrain(openRequestWait);
                UnregisterAndDrain(installerRequestWait);
                refreshTimer.Stop();
                refreshTimer.Dispose();
                // The icon is hidden before it is disposed so that it leaves the notification
                // area.
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                uiInvoker.Dispose();
            }
            base.Dispose(disposing);
        }

        private static void UnregisterAndDrain(RegisteredWaitHandle wait)
        {
            using (var drained = new ManualResetEvent(false))
            {
                // Unregister signals the event once any callback that is running has finished. The
                // wait happens only when Unregister returns true, so a failed unregister does not
                // block forever.
                if (wait.Unregister(drained)) drained.WaitOne();
            }
        }

        private void RebuildMenu()
        {
            // A menu the user has open stays as it is; it is rebuilt once it closes.
            var open = notifyIcon.ContextMenuStrip;
            menuRebuildPending = open != null && open.Visible;
            if (menuRebuildPending) return;
            // Each rebuild creates a fresh menu, so labels always show the current status text,
            // snapshot version and cached launch-at-login state.
            var menu = TrayMenuStyle.Create();

            var status = TrayMenuStyle.Apply(new ToolStripMenuItem(string.Format(localizer.T("template.status"), statusText)));
            // The status and version rows are disabled so they act as read-only labels.
            status.Enabled = false;
            menu.Items.Add(status);

            var version = TrayMenuStyle.Apply(new ToolStripMenuItem(string.Format(localizer.T("template.version"), snapshot.Version)));
            version.Enabled = false;
            menu.Items.Add(version);

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("menu.open", delegate { RunBackground(OpenCyteZo); }));

            menu.Items.Add(new ToolStripSeparator());
            // Restart asks for confirmation based on current activity, which may skip the dialog;
            // stop always shows a plain warning dialog.
            menu.Items.Add(Item("menu.restart", delegate { ConfirmServiceInterruptionAndRun("dialog.restart.title", "dialog.restart.body", RestartService); }));
            menu.Items.Add(Item("menu.stop", delegate { ConfirmAndRun("dialog.stop.title", "dialog.stop.body", StopService); }));

            menu.Items.Add(new ToolStripSeparator());
            var launchAtLogin = Item("menu.launchAtLogin", delegate(object sender, EventArgs args)
            {
                // The new preference is the inverse of the current check mark. The write runs on a
                // worker under the lock and is skipped if the tray is yielding. Afterwards the
                // menu is rebuilt and the real state is queried again on the UI thread.
                bool enabled = !((ToolStripMenuItem)sender).Checked;
                RunBackground(delegate
                {
                    bool result;
                    lock (daemonLifecycleLock)
                    {
                        daemonAutoStartSuppressed = false;
                        if (yieldingToInstaller) return;
                        result = runtime.UpdateLaunchAtLoginPreference(enabled);
                    }
                    if (!result)
                    {
                        ShowBalloon(localizer.T("error.launchAtLogin"));
                    }

                    if (uiInvoker.InvokeRequired)
                    {
                        uiInvoker.BeginInvoke((MethodInvoker)delegate
                        {
                            RebuildMenu();
                            RefreshLaunchAtLoginMenuStatus();
                        });
                    }
                    else
                    {
                        RebuildMenu();
                        RefreshLaunchAtLoginMenuStatus();
                    }
                });
            });
            launchAtLoginMenuItem = launchAtLogin;
            // The new item starts with the cached value. Opening the menu starts a fresh query
            // that corrects the check mark if the system setting has changed.
            launchAtLogin.Checked = launchAtLoginMenuState;
            menu.Opening += delegate { RefreshLaunchAtLoginMenuStatus(); };
            // This is where a rebuild that was deferred while the menu was visible gets done. It
            // is posted rather than run directly so it happens after the close has finished.
            menu.Closed += delegate { if (menuRebuildPending && !disposed) uiInvoker.BeginInvoke((MethodInvoker)RebuildMenu); };
            menu.Items.Add(launchAtLogin);
            menu.Items.Add(Item("menu.reportLogs", delegate { RunBackground(ReportLogs); }));
            menu.Items.Add(Item("menu.about", delegate { ShowAbout(); }));

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("menu.quit", delegate { ConfirmQuitAndRun(); }));
            TrayMenuStyle.ApplyGroupSpacing(menu);

            // The new menu is attached before the old one is disposed, so the icon never points at
            // a disposed strip.
            var old = notifyIcon.ContextMenuStrip;
            notifyIcon.ContextMenuStrip = menu;
            if (old != null)
            {
                old.Dispose();
            }
        }

        private void ShowTrayMenu()
        {
            // If the menu is already visible, the rebuild is skipped and the existing strip is
            // shown again.
            RebuildMenu();
            if (notifyIcon.ContextMenuStrip != null)
            {
                notifyIcon.ContextMenuStrip.Show(Cursor.Position);
            }
        }

        private void RefreshLaunchAtLoginMenuStatus()
        {
            if (disposed || yieldingToInstaller) return;
            // Calls that arrive while a query is running are merged into one follow-up query, run
            // when the current one finishes.
            if (launchAtLoginMenuQueryInProgress)
            {
                launchAtLoginMenuRefreshPending = true;
                return;
            }

            launchAtLoginMenuQueryInProgress = true;
            RunBackground(delegate
            {
                bool? state = null;
                try
                {
                    // If the query throws, the state stays null and the check mark and cached
                    // value are left unchanged.
                    state = runtime.LaunchAtLoginEnabled();
                }
                catch (Exception exception)
                {
                    runtime.AppendLog("launch-at-login menu query failed: " + exception.Message);
                }

                try
                {
                    // The result is applied on the UI thread. The item may belong to a menu that a
                    // rebuild has already disposed, so IsDisposed is checked before setting
                    // Checked.
                    uiInvoker.BeginInvoke((MethodInvoker)delegate
                    {
                        if (disposed || yieldingToInstaller) return;
                        launchAtLoginMenuQueryInProgress = false;
                        if (state.HasValue)
                        {
                            launchAtLoginMenuState = state.Value;
                            if (launchAtLoginMenuItem != null && !launchAtLoginMenuItem.IsDisposed) launchAtLoginMenuItem.Checked = state.Value;
                        }
                        if (launchAtLoginMenuRefreshPending)
                        {
                            launchAtLoginMenuRefreshPending = false;
                            RefreshLaunchAtLoginMenuStatus();
                        }
                    });
                }
                catch (InvalidOperationException)
                {
                    // BeginInvoke throws InvalidOperationException once the invoker's handle is
                    // gone. After dispose this is ignored; at any other time it is thrown again
                    // into RunBackground's handler.
                    if (!disposed) throw;
                }
            });
        }

        private ToolStripMenuItem Item(string key, EventHandler handler)
        {
            return TrayMenuStyle.Apply(new ToolStripMenuItem(localizer.T(key), null, handler));
        }

        private void RefreshSnapshotInBackground()
        {
            // Used by the timer tick, so periodic refreshes run off the UI thread and may start
            // the daemon.
            RunBackground(() => RefreshSnapshot(true));
        }

        private void RefreshSnapshot()
        {
            // The plain refresh never auto-starts the daemon. Lifecycle actions use it after doing
            // their own start or stop.
            RefreshSnapshot(false);
        }

        private void RefreshSnapshot(bool autoStartDaemon)
        {
            RuntimeSnapshot nextSnapshot;
            lock (daemonLifecycleLock)
            {
                if (yieldingToInstaller) return;
                // The daemon is started only when the caller asks for it and the user has neither
                // quit nor stopped the service. The callback switches the status to starting while
                // a start is in progress.
                if (autoStartDaemon && !isQuitting && !daemonAutoStartSuppressed) runtime.EnsureDaemonRunningIfReady(() => SetStatus(localizer.T("status.starting")));
                nextSnapshot = runtime.GetSnapshot();
                snapshot = nextSnapshot;
                SetStatus(nextSnapshot.StatusText);
            }
        }

        private void SetStatus(string text)
        {
            // Once the tray is yielding to the installer, status changes are dropped and the menu
            // is no longer rebuilt.
            if (yieldingToInstaller) return;
            if (uiInvoker.InvokeRequired)
            {
                // From a worker, both the status field and the rebuild are posted, so statusText
                // is only written on the UI thread.
                uiInvoker.BeginInvoke((MethodInvoker)delegate
                {
                    statusText = text;
                    RebuildMenu();
                });
                return;
            }

            statusText = text;
            RebuildMenu();
        }

        private void OpenCyteZo()
        {
            SetStatus(localizer.T("status.starting"));
            // Clearing suppression here lets later timer ticks restart the daemon after an
            // explicit open.
            daemonAutoStartSuppressed = false;
            bool ok;
            lock (daemonLifecycleLock)
            {
                if (yieldingToInstaller) return;
                ok = runtime.OpenCyteZo();
            }
            if (!ok)
            {
                SetStatus(localizer.T("status.error"));
                // A failed open shows a port conflict if there is one, otherwise a balloon keyed
                // by whether the installer needs repair. Success refreshes without auto-start.
                if (runtime.StartupConflictPort > 0)
                {
                    ShowStartupConflict();
                }
                else ShowBalloon(localizer.T(runtime.InstallerRepairRequired ? "error.installerRepair" : "error.bootstrap"));
            }
            else RefreshSnapshot();
        }

        private void RestartService()
        {
            SetStatus(localizer.T("status.starting"));
            daemonAutoStartSuppressed = false;
            lock (daemonLifecycleLock)
            {
                if (yieldingToInstaller) return;
                runtime.RestartService();
            }
            // A port conflict is checked before LastRestartError, so a clash shows its dialog even
            // when an error text is also set.
            if (runtime.StartupConflictPort > 0)
            {
                ShowStartupConflict();
                return;
            }
            if (!String.IsNullOrWhiteSpace(runtime.LastRestartError))
            {
                SetStatus(localizer.T("status.error"));
                ShowBalloon(runtime.LastRestartError);
                return;
            }

            RefreshSnapshot();
        }

        private void ShowStartupConflict()
        {
            SetStatus(runtime.StartupConflictMessage);
            // The message box is posted to the UI thread, because this is often called from a
            // worker.
            uiInvoker.BeginInvoke((MethodInvoker)delegate
            {
                MessageBox.Show(runtime.StartupConflictMessage, runtime.ProductDisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            });
        }

        private void StopService()
        {
            SetStatus(localizer.T("status.stopping"));
            // Suppression is set before the stop, so a timer tick cannot start the daemon again
            // right after it stops.
            daemonAutoStartSuppressed = true;
            lock (daemonLifecycleLock)
            {
                if (yieldingToInstaller) return;
                runtime.StopService();
            }
            RefreshSnapshot();
        }

        private void QuitCyteZo()
        {
            // Repeated quit requests return at once while a quit is already in progress.
            if (isQuitting)
            {
                return;
            }

            isQuitting = true;
            daemonAutoStartSuppressed = true;
            // The timer is stopped and auto-start suppressed before the service stops, so a
            // refresh cannot start it up again while the tray is quitting.
            SetRefreshTimerEnabled(false);
            SetStatus(localizer.T("status.stopping"));

            try
            {
                CommandResult result;
                try
                {
                    lock (daemonLifecycleLock)
                    {
                        if (yieldingToInstaller) return;
                        result = runtime.StopService();
                    }
                }
                catch (Exception stopException)
                {
                    runtime.AppendLog("quit stop threw: " + stopException.Message);
                    // A thrown stop error is turned into a failed result with exit code 1 and the
                    // exception message as output, so it follows the same confirm-or-restore path.
                    result = new CommandResult(1, stopException.Message, 0);
                }

                if (result.ExitCode != 0)
                {
                    runtime.AppendLog("quit stop failed: exitCode=" + result.ExitCode + " output=" + result.Output.Trim());
                    // If the stop fails, the user can still quit with OK; Cancel puts the tray
                    // back into its running state.
                    bool confirmed = ConfirmStopFailureQuit(result);
                    if (!confirmed)
                    {
                        RestoreAfterCancelledQuit(result.Output);
                        return;
                    }
                }

                ExitApplication();
            }
            catch (Exception exception)
            {
                // Any other failure while quitting also restores the running state rather than
                // leaving the quit flag set.
                runtime.AppendLog("quit flow failed: " + exception.Message);
                RestoreAfterCancelledQuit(exception.Message);
            }
        }

        private bool ConfirmStopFailureQuit(CommandResult result)
        {
            if (uiInvoker.InvokeRequired)
            {
                bool confirmed = false;
                // Invoke is used here, not BeginInvoke, because the worker needs the user's
                // answer. The method calls itself on the UI thread and returns the captured
                // result.
                uiInvoker.Invoke((MethodInvoker)delegate
                {
                    confirmed = ConfirmStopFailureQuit(result);
                });
                return confirmed;
            }

            var detail = result.Output.Trim();
            var message = localizer.T("dialog.quitStopFailed.body");
            // The trimmed command output, when it is not empty, is added after a blank line. For
            // example, "failed" produces body + "\n\n" + "failed".
            if (detail.Length > 0)
            {
                message += "\n\n" + detail;
            }

            var confirmation = MessageBox.Show(message, localizer.T("dialog.quitStopFailed.title"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            return confirmation == DialogResult.OK;
        }

        private void RestoreAfterCancelledQuit(string detail)
        {
            // This reverses each step QuitCyteZo took before stopping: the quit flag, suppression
            // and the timer.
            isQuitting = false;
            daemonAutoStartSuppressed = false;
            SetRefreshTimerEnabled(true);
            SetStatus(localizer.T("status.error"));
            var message = localizer.T("error.stopService");
            if (!string.IsNullOrWhiteSpace(detail))
            {
                message += "\n" + detail.Trim();
            }
            ShowBalloon(message);
        }

        private void SetRefreshTimerEnabled(bool enabled)
        {
            // A Windows Forms timer is started and stopped on its own thread, so calls from
            // workers are posted there.
            if (uiInvoker.InvokeRequired)
            {
                uiInvoker.BeginInvoke((MethodInvoker)delegate { SetRefreshTimerEnabled(enabled); });
            }
            else if (enabled)
            {
                refreshTimer.Start();
            }
            else
            {
                refreshTimer.Stop();
            }
        }

        private void ExitApplication()
        {
            if (uiInvoker.InvokeRequired)
            {
                uiInvoker.BeginInvoke((MethodInvoker)delegate
                {
                    ExitApplication();
                });
            }
            else
            {
                // ExitThread ends the message loop of this context. Calls from pool threads are
                // first posted to the UI thread.
                ExitThread();
            }
        }

        private void ReportLogs()
        {
            FeedbackMetadata metadata;
            daemonAutoStartSuppressed = false;
            lock (daemonLifecycleLock)
            {
                if (yieldingToInstaller) return;
                // Before the metadata is read, the watchdog recovery is reset and the daemon is
                // started if it is ready. This is done under the lock like other lifecycle calls,
                // with no status callback.
                runtime.ResetDaemonWatchdogRecovery();
                runtime.EnsureDaemonRunningIfReady(null);
                metadata = runtime.GetFeedbackMetadata();
            }

            if (uiInvoker.InvokeRequired)
            {
                uiInvoker.BeginInvoke((MethodInvoker)delegate { HandleReportLogs(metadata); });
            }
            else HandleReportLogs(metadata);
        }

        private void HandleReportLogs(FeedbackMetadata metadata)
        {
            // Three outcomes: a login prompt when the metadata says login is required, an error
            // balloon when the user is not logged in, and otherwise the report dialog prefilled
            // with the account email.
            if (metadata.RequiresLogin)
            {
                PromptFeedbackLogin();
                return;
            }

            if (!metadata.IsLoggedIn)
            {
                ShowBalloon(localizer.T("error.feedbackMeta"));
                return;
            }

            ShowReportLogsDialog(metadata.Email);
        }

        private void PromptFeedbackLogin()
        {
            // If the dialog returns false, it was declined and nothing else happens; otherwise the
            // login runs on a worker.
            if (!LoginRequiredDialog.Show(
                localizer.T("feedback.login.title"),
                localizer.T("feedback.login.body"),
                localizer.T("feedback.login"),
                localizer.T("button.cancel")))
            {
                return;
            }

            RunBackground(LoginForFeedback);
        }

        private void LoginForFeedback()
        {
            var result = runtime.Login();
            if (result.ExitCode != 0)
            {
                runtime.AppendLog("feedback login failed: exitCode=" + result.ExitCode + " output=" + result.Output.Trim());
                ShowBalloon(localizer.T("error.feedbackLogin") + "\n" + result.Output.Trim());
                return;
            }

            // After a successful login, the metadata fetch and report flow start again from the
            // beginning.
            ReportLogs();
        }

        private void ShowReportLogsDialog(string email)
        {
            var input = FeedbackDialog.Show(
                localizer.T("menu.reportLogs"),
                localizer.T("feedback.prompt"),
                localizer.T("feedback.defaultMessage"),
                email,
                localizer.T("feedback.email"),
                localizer.T("feedback.emailRequired"),
                localizer.T("button.ok"),
                localizer.T("button.cancel"));
            // A null result means the dialog was cancelled.
            if (input == null)
            {
                return;
            }

            RunBackground(delegate
            {
                SubmitReportLogs(input);
            });
        }

        private void SubmitReportLogs(FeedbackDialogResult input)
        {
            // Runs on a worker. Success shows the trimmed command output in a balloon. Output that
            // the runtime recognises as needing login brings the prompt back on the UI thread, and
            // anything else shows an error balloon.
            var result = runtime.ReportLogs(input.Message, input.Email);
            if (result.ExitCode == 0)
            {
                ShowBalloon(localizer.T("feedback.success") + "\n" + result.Output.Trim());
                return;
            }

            if (runtime.IsFeedbackLoginRequired(result.Output))
            {
                runtime.AppendLog("feedback login required during submission");
                if (uiInvoker.InvokeRequired)
                {
                    uiInvoker.BeginInvoke((MethodInvoker)delegate { PromptFeedbackLogin(); });
                }
                else
                {
                    PromptFeedbackLogin();
                }
                return;
            }

            ShowBalloon(localizer.T("error.feedback") + "\n" + result.Output.Trim());
        }

        private void ConfirmQuitAndRun()
        {
            // Quit always shows a dialog, even when no work is running.
            ConfirmWithRuntimeActivity("dialog.quit.title", "dialog.quit.body", true, QuitCyteZo);
        }

        private void ConfirmServiceInterruptionAndRun(string titleKey, string bodyKey, Action action)
        {
            ConfirmWithRuntimeActivity(titleKey, bodyKey, false, action);
        }

        private void ConfirmWithRuntimeActivity(string titleKey, string bodyKey, bool alwaysConfirm, Action action)
        {
            RunBackground(delegate
            {
                // The activity query runs on a worker so the dialog decision does not block the UI
                // thread.
                RuntimeActivityStatus activity = runtime.GetRuntimeActivityStatus();
                ShowActivityAwareConfirmation(titleKey, bodyKey, alwaysConfirm, action, activity);
            });
        }

        private void ShowActivityAwareConfirmation(
            string titleKey,
            string bodyKey,
            bool alwaysConfirm,
            Action action,
            RuntimeActivityStatus activity)
        {
            if (uiInvoker.InvokeRequired)
            {
                uiInvoker.BeginInvoke((MethodInvoker)delegate
                {
                    ShowActivityAwareConfirmation(titleKey, bodyKey, alwaysConfirm, action, activity);
                });
                return;
            }

            // The dialog is skipped only when confirmation is optional, activity is known and
            // nothing interruptible is running. For example, a restart with Available true and
            // HasInterruptibleWork false runs at once; with Available false, the dialog still
            // appears.
            if (!alwaysConfirm && activity.Available && !activity.HasInterruptibleWork)
            {
                RunBackground(action);
                return;
            }

            string body = localizer.T(bodyKey);
            if (activity.HasInterruptibleWork)
            {
                // When work is running, the body lists conversation and trigger task counts, and
                // the icon changes from question to warning.
                body += "\n\n" + localizer.T("dialog.runningWork");
                body += "\n" + string.Format(localizer.T("activity.runningConversationTasks"), activity.RunningConversationTasks);
                body += "\n" + string.Format(localizer.T("activity.runningTriggerTasks"), activity.RunningTriggerTasks);
            }
            DialogResult result = MessageBox.Show(
                body,
                localizer.T(titleKey),
                MessageBoxButtons.OKCancel,
                activity.HasInterruptibleWork ? MessageBoxIcon.Warning : MessageBoxIcon.Question);
            if (result != DialogResult.OK)
            {
                return;
            }

            RunBackground(action);
        }

        private void ConfirmAndRun(string titleKey, string bodyKey, Action action)
        {
            // Called directly from the menu click on the UI thread, so the dialog is modal there.
            // Only the action itself moves to a worker.
            DialogResult result = MessageBox.Show(
                localizer.T(bodyKey),
                localizer.T(titleKey),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);
            if (result != DialogResult.OK)
            {
                return;
            }

            RunBackground(action);
        }

        private void ShowAbout()
        {
            string message = String.Join("\n", new String[]
            {
                localizer.T("about.serviceVersion") + ": " + snapshot.Version,
                localizer.T("about.appVersion") + ": " + runtime.NativeShellVersion,
                localizer.T("about.appBuild") + ": " + runtime.NativeShellBuild,
                localizer.T("about.env") + ": " + runtime.EnvironmentLabel,
                localizer.T("about.runtimePath") + ": " + runtime.RuntimeHome,
                localizer.T("about.installPath") + ": " + runtime.AppDir,
                localizer.T("about.logsPath") + ": " + runtime.LogsDir,
            });
            MessageBox.Show(message, runtime.ProductDisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowBalloon(string text)
        {
            // Balloons are dropped once the tray is yielding. Calls from workers are posted, and
            // the tip is shown for 5000 ms.
            if (yieldingToInstaller) return;
            if (uiInvoker.InvokeRequired)
            {
                uiInvoker.BeginInvoke((MethodInvoker)delegate { ShowBalloon(text); });
            }
            else notifyIcon.ShowBalloonTip(5000, runtime.ProductDisplayName, text, ToolTipIcon.Info);
        }

        private void RunBackground(Action action)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // The yield flag is checked when the work item runs, not when it is queued, so
                    // work queued before a yield still gets dropped.
                    if (!yieldingToInstaller) action();
                }
                catch (Exception exception)
                {
                    // Any exception from background work is logged with its full stack, switches
                    // the status to error and shows its message in a balloon, instead of ending
                    // the process on a pool thread.
                    runtime.AppendLog(exception.ToString());
                    SetStatus(localizer.T("status.error"));
                    ShowBalloon(exception.Message);
                }
            });
        }
    }
}
