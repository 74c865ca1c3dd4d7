/*
 * Drives each tray job end to end on a fresh TestInstall. Starts and command-line modes run the
 * tray executable under mono and are judged by files in the runtime home, the browser log and the
 * health endpoint. Menu actions call CyteZoRuntime in-process on an install that Install has
 * already bootstrapped. One test drives TrayAppContext directly, reaching private members by
 * reflection and pumping messages by hand. Tests that change environment variables or the runtime
 * file put them back within the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CyteZo.Tray;
using Xunit;

namespace CyteZo.Tests
{
    // One test for each of the tray's jobs (shared/NOTES.md), through Program for the starts and
    // through CyteZoRuntime's calls, as the tray menu makes them, for the menu actions.
    public class TrayJobTests
    {
        [Fact]
        public void ResidentStartInstallsTheRuntimeAndPublishesItsRecords()
        {
            using (var install = new TestInstall())
            {
                install.StartTray();
                // A start with no arguments must bootstrap on its own. The marker file shows that
                // it finished, and the later checks depend on that.
                TestInstall.WaitFor(() => File.Exists(Path.Combine(install.RunDir, "windows-tray-first-launch")), "first launch");
                Assert.True(install.Healthy());
                Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(install.Bin, ".installed-version")));
                Assert.Contains("\"shellVersion\":\"1.0.0\"", File.ReadAllText(Path.Combine(install.RunDir, "native-shell-capability.json")));
                Assert.Contains("\"scheme\":\"cytezo\"", File.ReadAllText(Path.Combine(install.RunDir, "native-deeplink-capability.json")));
                Assert.Equal(install.TrayExe, File.ReadAllText(Path.Combine(install.RunDir, "windows-tray-path")).Trim());
                TestInstall.WaitFor(() => install.Browsed.Contains(install.ConsoleUrl + "/"), "the browser");
                // Mono keeps the user's Run key as XML under HOME, which is UserHome here, so
                // launch at login shows up as the tray path in this file.
                string run = Path.Combine(install.UserHome, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
                TestInstall.WaitFor(() => TestInstall.ReadOrEmpty(run).Contains(install.TrayExe), "launch at login turned on");
            }
        }

        [Fact]
        public void AStatusUpdateLeavesTheOpenTrayMenuOpenAndShowsOnceItCloses()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                CyteZoRuntime runtime = install.Runtime();
                using (var coordination = new TrayProcessCoordination(runtime.TrayMutexName))
                using (var context = new TrayAppContext(runtime, Localizer.Load(install.AppDir), false, coordination))
                {
                    // No message loop runs in this test, so DoEvents pumps pending messages while
                    // waiting. The first menu item carries the status.
                    var icon = (NotifyIcon)typeof(TrayAppContext).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                    TestInstall.WaitFor(() => { Application.DoEvents(); return icon.ContextMenuStrip.Items[0].Text == "Status: Login required"; }, "the startup status");
                    ContextMenuStrip open = icon.ContextMenuStrip;
                    open.Show(0, 0);
                    // The status is set while the menu is shown, and the next asserts need the
                    // same strip still attached and visible. So a status change must not replace
                    // an open menu.
                    typeof(TrayAppContext).GetMethod("SetStatus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(context, new object[] { "Stopping…" });
                    Application.DoEvents();
                    Assert.Same(open, icon.ContextMenuStrip);
                    Assert.True(open.Visible && !open.IsDisposed);
                    open.Close();
                    // Only once the menu closes is the old strip disposed and a new one built,
                    // showing the status set while it was open.
                    TestInstall.WaitFor(() => { Application.DoEvents(); return open.IsDisposed; }, "the menu rebuilt");
                    Assert.Equal("Status: Stopping…", icon.ContextMenuStrip.Items[0].Text);
                }
            }
        }

        [Fact]
        public void OpenStartsTheDaemonAndOpensTheConsoleLoginPage()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                // Stopping with --no-keepalive leaves no daemon, so --open must start one before
                // opening the console.
                install.Run(install.RuntimeExe, "stop --no-keepalive");
                install.StartTray("--open");
                TestInstall.WaitFor(() => install.Browsed.Length > 0, "the browser");
                // redirect=%2F is "/" URL-encoded. The browser log ends each URL with a newline.
                Assert.Equal(install.ConsoleUrl + "/external-login?redirect=%2F\n", install.Browsed);
                Assert.True(install.Healthy());
            }
        }

        [Fact]
        public void RestartAsksFirstAboutRunningWorkThenRestartsAndReopensTheConsole()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                CyteZoRuntime runtime = install.Runtime();
                // A DWS chat session is kept open so the runtime has running work. ReadLine blocks
                // until the agent prints, and the wait ends at the first line mentioning a
                // session.
                var agent = Process.Start(new ProcessStartInfo(Path.Combine(install.Bin, "cytezo-dws.exe"), "chat")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                });
                TestInstall.WaitFor(() => agent.StandardOutput.ReadLine().Contains("session"), "the DWS agent session");
                RuntimeActivityStatus busy = runtime.GetRuntimeActivityStatus();
                // Closing stdin ends the chat. After the agent exits, the same call must report no
                // interruptible work.
                agent.StandardInput.Close();
                agent.WaitForExit();
                Assert.True(busy.HasInterruptibleWork);
                Assert.Equal(1, busy.RunningConversationTasks);
                Assert.False(runtime.GetRuntimeActivityStatus().HasInterruptibleWork);

                int before = install.DaemonPid;
                runtime.RestartService();
                Assert.Null(runtime.LastRestartError);
                // A changed daemon pid shows the process was replaced. The console reopens at the
                // bare root, without the trailing slash that the resident start adds.
                Assert.NotEqual(before, install.DaemonPid);
                Assert.True(install.Healthy());
                TestInstall.WaitFor(() => install.Browsed.Length > 0, "the browser");
                Assert.Equal(install.ConsoleUrl + "\n", install.Browsed);
            }
        }

        [Fact]
        public void StopServiceStopsTheDaemon()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                CyteZoRuntime runtime = install.Runtime();
                Assert.Equal(0, runtime.StopService().ExitCode);
                Assert.False(install.Healthy());
                Assert.Equal(0, install.DaemonPid);
                // With the daemon already gone, a second stop must print this exact text.
                // DaemonPid is 0 because no pid can be read from the info file.
                Assert.Equal("daemon is not running", runtime.StopService().Output);
            }
        }

        [Fact]
        public void LaunchAtLoginIsSetThroughTheRuntimeAndReadFromTheRunKey()
        {
            using (var install = new TestInstall())
            {
                install.CopyPayload();
                CyteZoRuntime runtime = install.Runtime();
                // Both directions go through the runtime and are read back from the Run key.
                // Turning the option off must also write launchAtLogin false to settings.json.
                Assert.True(runtime.UpdateLaunchAtLoginPreference(true));
                Assert.True(runtime.LaunchAtLoginEnabled());
                Assert.True(runtime.UpdateLaunchAtLoginPreference(false));
                Assert.False(runtime.LaunchAtLoginEnabled());
                Assert.Contains("\"launchAtLogin\":false", File.ReadAllText(Path.Combine(install.Home, "config", "settings.json")));
            }
        }

        [Fact]
        public void ReportLogsSignsInWhenAskedThenSubmitsTheMessageWithTheTrayLog()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                CyteZoRuntime runtime = install.Runtime();
                Assert.True(runtime.GetFeedbackMetadata().RequiresLogin);
                // Before sign-in, the metadata asks for a login, and the output of a report
                // attempted anyway must be one the runtime recognizes as a login request.
                Assert.True(runtime.IsFeedbackLoginRequired(runtime.ReportLogs("early", "").Output));

                // The variable is set only around the Login call, and the email it carries must
                // then appear in the metadata.
                Environment.SetEnvironmentVariable("CYTEZO_LOGIN_EMAIL", "user@example.com");
                Assert.Equal(0, runtime.Login().ExitCode);
                Environment.SetEnvironmentVariable("CYTEZO_LOGIN_EMAIL", null);
                FeedbackMetadata metadata = runtime.GetFeedbackMetadata();
                Assert.True(metadata.IsLoggedIn);
                Assert.Equal("user@example.com", metadata.Email);

                runtime.AppendLog("marker line for the report");
                // The message has embedded quotes and ends in a backslash, so the trailing
                // backslash must be doubled before the closing quote. The email passed here
                // differs from the signed-in one, and the report must keep the one passed.
                CommandResult result = runtime.ReportLogs("It broke \"twice\" in C:\\Users\\me\\", "other@example.com");
                Assert.Equal(0, result.ExitCode);
                // Windows passes backslashes through unless they come before a quote.
                Assert.Contains("feedback --message \"It broke \\\"twice\\\" in C:\\Users\\me\\\\\" --email", install.TrayLog);
                // Reads the first file the feedback folder lists. It must hold the JSON-escaped
                // message, the passed email and the line just appended to the tray log.
                string report = File.ReadAllText(Directory.GetFiles(Path.Combine(install.Home, "feedback"))[0]);
                Assert.Contains("\"message\":\"It broke \\\"twice\\\" in C:\\\\Users\\\\me\\\\\"", report);
                Assert.Contains("\"email\":\"other@example.com\"", report);
                Assert.Contains("marker line for the report", report);
            }
        }

        [Fact]
        public void AboutShowsTheShellVersionBuildAndEnvironment()
        {
            // manifestExtra lands right after the version and adds envMode to the manifest, and
            // the runtime must report it as the environment label.
            using (var install = new TestInstall(manifestExtra: ", \"envMode\": \"staging\""))
            {
                CyteZoRuntime runtime = install.Runtime();
                Assert.Equal("1.0.0", runtime.NativeShellVersion);
                Assert.Equal(1L, runtime.NativeShellBuildNumber);
                Assert.Equal("staging", runtime.EnvironmentLabel);
                Assert.Equal(install.Home, runtime.RuntimeHome);
                Assert.Equal(Path.Combine(install.Home, "logs"), runtime.LogsDir);
            }
        }

        [Fact]
        public void QuitReportsAFailedStopSoTheTrayAsksAgain()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                CyteZoRuntime runtime = install.Runtime();
                // The current runtime file is saved and written back right after the single stop
                // call, before any assertion can end the test. The script in between prints "stop
                // refused" and exits 3 without touching the daemon, which stays healthy.
                string wrapper = File.ReadAllText(install.RuntimeExe);
                install.FakeRuntime("stop refused", 3);
                CommandResult result = runtime.StopService();
                File.WriteAllText(install.RuntimeExe, wrapper);
                Assert.Equal(3, result.ExitCode);
                Assert.Equal("stop refused", result.Output.Trim());
                Assert.True(install.Healthy());
            }
        }

        [Fact]
        public void WatchdogRestartsACrashedDaemon()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                CyteZoRuntime runtime = install.Runtime();
                // The metadata is written first, as WatchdogTests does before the recovery it
                // expects to succeed.
                runtime.PersistDesktopInstallMetadata();
                int crashed = install.DaemonPid;
                using (Process daemon = Process.GetProcessById(crashed))
                {
                    daemon.Kill();
                    daemon.WaitForExit();
                }
                // One call must notice the killed daemon, start another with a new pid and log the
                // recovery.
                runtime.EnsureDaemonRunningIfReady();
                Assert.True(install.Healthy());
                Assert.NotEqual(crashed, install.DaemonPid);
                Assert.Contains("tray watchdog recovery succeeded", install.TrayLog);
            }
        }

        [Fact]
        public void ApplyInstallerPayloadInstallsWithoutOpeningTheConsole()
        {
            using (var install = new TestInstall())
            {
                // No Install runs here, so this mode alone must bootstrap the runtime. The
                // bootstrapper runs with --no-open, so the browser log stays empty.
                Assert.Equal(0, install.Tray("--apply-installer-payload").ExitCode);
                Assert.True(install.Healthy());
                Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(install.Bin, ".installed-version")));
                Assert.Contains("run: cytezo-bootstrapper.exe --no-open --explicit-install", install.TrayLog);
                Assert.Equal("", install.Browsed);
            }
        }

        [Fact]
        public void LinkedUpdateHandsThePlanToAnOwnerTrayThatCommitsIt()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                string plan = Path.Combine(install.Root, "plan.json");
                File.WriteAllText(plan, LinkedUpdateTests.Plan("0123456789abcdef0123456789abcdef", "1.0.0", 1));
                // The tray is started rather than run so its process is tracked. It writes the
                // result file read next.
                Process apply = install.StartTray("--apply-installer-payload", "--linked-update-plan", plan);
                Assert.True(apply.WaitForExit(180000));
                string shellResult = File.ReadAllText(Path.Combine(install.RunDir, "linked-update-shell-result.json"));
                // The executor pid is tracked before any assertion, so Dispose kills it even when
                // the test fails.
                install.Track(int.Parse(Regex.Match(shellResult, "\"executorPid\":(\\d+)").Groups[1].Value));
                Assert.Equal(0, apply.ExitCode);
                Assert.Contains("\"phase\":\"committed\"", shellResult);
                Assert.Contains("\"planId\":\"0123456789abcdef0123456789abcdef\"", shellResult);
            }
        }

        [Fact]
        public void McpOAuthDeepLinkReachesTheDaemon()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                // The deep link goes in as a single argument, and its code and state must end up
                // as exactly one JSON line.
                Assert.Equal(0, install.Tray("cytezo://mcp-oauth?code=c&state=s").ExitCode);
                Assert.Equal("{\"code\":\"c\",\"state\":\"s\"}\n",
                    File.ReadAllText(Path.Combine(install.RunDir, "mcp-oauth-callbacks.jsonl")));
            }
        }

        [Fact]
        public void LanguageIsChineseWhenAskedForAndEnglishOtherwise()
        {
            using (var install = new TestInstall())
            {
                try
                {
                    // Only en-US and zh-CN files are copied into the install. So zh-TW and zh must
                    // both load the zh-CN text, and fr-FR must fall back to English.
                    Environment.SetEnvironmentVariable("CYTEZO_LANGUAGE", "zh-TW");
                    Assert.Equal("打开 CyteZo", Localizer.Load(install.AppDir).T("menu.open"));
                    // This variable is cleared so that only CYTEZO_UI_LANGUAGE affects the next
                    // two loads. The finally clears both so later tests in this process load
                    // English.
                    Environment.SetEnvironmentVariable("CYTEZO_LANGUAGE", null);
                    Environment.SetEnvironmentVariable("CYTEZO_UI_LANGUAGE", "zh");
                    Assert.Equal("退出", Localizer.Load(install.AppDir).T("menu.quit"));
                    Environment.SetEnvironmentVariable("CYTEZO_UI_LANGUAGE", "fr-FR");
                    Assert.Equal("Open CyteZo", Localizer.Load(install.AppDir).T("menu.open"));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("CYTEZO_LANGUAGE", null);
                    Environment.SetEnvironmentVariable("CYTEZO_UI_LANGUAGE", null);
                }
            }
        }
    }
}
