/*
 * Checks three answers that CyteZoRuntime gives the tray, using a fresh TestInstall and an
 * in-process runtime for each case. The first is whether the first-launch bootstrap must run. The
 * second is the status text and version GetSnapshot reports through install, sign-in, stop and a
 * taken port. The third is how GetRuntimeActivityStatus turns the runtime's status JSON into
 * counts and flags. The bootstrap cases change what lies in the runtime home, and the activity
 * cases write a script at the runtime's path that prints a chosen JSON and exit code.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using CyteZo.Tray;
using Xunit;

namespace CyteZo.Tests
{
    // The first-launch bootstrap decision, the status text and the runtime activity that the
    // tray's start, menu and confirmations rest on.
    public class RuntimeStateTests
    {
        [Fact]
        public void AMissingRuntimeOrAnUnmarkedFirstLaunchBootstraps()
        {
            using (var install = new TestInstall())
            {
                CyteZoRuntime runtime = install.Runtime();
                Assert.True(runtime.ShouldRunFirstLaunchBootstrap());
                // Copying the payload at the manifest's own version (both 1.0.0) still leaves the
                // answer true. Only the marker written next turns it false, so a runtime that is
                // present but unmarked still counts as a first launch.
                install.CopyPayload();
                Assert.True(runtime.ShouldRunFirstLaunchBootstrap());
                runtime.WriteFirstLaunchMarker();
                Assert.False(runtime.ShouldRunFirstLaunchBootstrap());
            }
        }

        /// <summary>
        /// The manifest says 1.1.0 and the home holds 1.0.0. With no settings file, or with "auto",
        /// an upgrade is expected, and "off" expects none. The truncated JSON in the last row also
        /// expects none, so a settings file that cannot be parsed acts like updates turned off.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData("{\"system\":{\"updateMode\":\"auto\"}}", true)]
        [InlineData("{\"system\":{\"updateMode\":\"off\"}}", false)]
        [InlineData("{\"system\":", false)]
        public void AnOlderRuntimeIsUpgradedOnlyWhileUpdatesAreAutomatic(string settings, bool upgrade)
        {
            using (var install = new TestInstall("1.1.0"))
            {
                install.CopyPayload("1.0.0");
                if (settings != null)
                {
                    Directory.CreateDirectory(Path.Combine(install.Home, "config"));
                    File.WriteAllText(Path.Combine(install.Home, "config", "settings.json"), settings);
                }
                Assert.Equal(upgrade, install.Runtime().ShouldRunFirstLaunchBootstrap());
            }
        }

        /// <summary>
        /// The rows trace version precedence as follows. Differing suffixes on one core compare as
        /// prerelease identifiers, so '0' sorts before '8'. A newer installed core never upgrades.
        /// beta.2 is older than beta.10 because numeric parts compare as numbers. A plain 1.2.0
        /// outranks 1.2.0-rc.1. A leading "v" on the payload version is accepted. alpha sorts
        /// before beta.
        /// </summary>
        [Theory]
        [InlineData("1.2.0-0123abcd", "1.2.0-89abcdef", true)]
        [InlineData("1.3.0-0123abcd", "1.2.0-89abcdef", false)]
        [InlineData("1.2.0-beta.2", "1.2.0-beta.10", true)]
        [InlineData("1.2.0", "1.2.0-rc.1", false)]
        [InlineData("1.2.0-rc.1", "v1.2.0", true)]
        [InlineData("1.2.0-alpha", "1.2.0-beta", true)]
        public void VersionOrderDecidesTheUpgrade(string runtimeVersion, string payloadVersion, bool upgrade)
        {
            using (var install = new TestInstall(payloadVersion))
            {
                install.CopyPayload(runtimeVersion);
                Assert.Equal(upgrade, install.Runtime().ShouldRunFirstLaunchBootstrap());
            }
        }

        [Fact]
        public void StatusFollowsInstallSignInStopAndAPortConflict()
        {
            using (var install = new TestInstall())
            {
                CyteZoRuntime runtime = install.Runtime();
                RuntimeSnapshot snapshot = runtime.GetSnapshot();
                Assert.Equal("Not installed", snapshot.StatusText);
                Assert.Equal("Unknown", snapshot.Version);
                install.Install();
                snapshot = runtime.GetSnapshot();
                Assert.Equal("Login required", snapshot.StatusText);
                Assert.Equal("1.0.0", snapshot.Version);
                runtime.Login();
                Assert.Equal("Running", runtime.GetSnapshot().StatusText);
                runtime.StopService();
                Assert.Equal("Stopped", runtime.GetSnapshot().StatusText);

                // A second listener on the daemon's own loopback port makes the restart meet a
                // conflict, which the runtime must record and name in the status. The finally
                // releases the port even when an assertion fails.
                var squatter = new TcpListener(IPAddress.Loopback, install.Port);
                squatter.Start();
                try
                {
                    runtime.RestartService();
                    Assert.Equal(install.Port, runtime.StartupConflictPort);
                    Assert.Equal("Port " + install.Port + " is already in use by another program. Free it, then open CyteZo again.",
                        runtime.GetSnapshot().StatusText);
                }
                finally
                {
                    squatter.Stop();
                }
            }
        }

        /// <summary>
        /// After the status come the exit code, Available, conversations, triggers, the precise
        /// flag and the interruptible flag. runningSessions counts as conversations.
        /// runningTriggerSessions wins over runningTriggerTasks (4, not 1). The precise flag
        /// follows whether runningConversationTasks is present. hasRunningTriggers alone makes work
        /// interruptible. An empty or missing activity object, or an unreachable runtime exiting 1,
        /// leaves everything unavailable and zero.
        /// </summary>
        [Theory]
        [InlineData("{\"reachable\":true,\"activity\":{\"runningConversationTasks\":2,\"runningTriggerTasks\":1}}", 0, true, 2, 1, true, true)]
        [InlineData("{\"reachable\":true,\"activity\":{\"runningConversationSessions\":0}}", 0, true, 0, 0, false, false)]
        [InlineData("{\"reachable\":true,\"activity\":{\"runningSessions\":3}}", 0, true, 3, 0, false, true)]
        [InlineData("{\"reachable\":true,\"activity\":{\"runningConversationTasks\":0,\"runningTriggerSessions\":4,\"runningTriggerTasks\":1}}", 0, true, 0, 4, true, true)]
        [InlineData("{\"reachable\":true,\"activity\":{\"runningConversationTasks\":0,\"hasRunningTriggers\":true}}", 0, true, 0, 0, true, true)]
        [InlineData("{\"reachable\":true,\"activity\":{}}", 0, false, 0, 0, false, false)]
        [InlineData("{\"reachable\":true}", 0, false, 0, 0, false, false)]
        [InlineData("{\"reachable\":false}", 1, false, 0, 0, false, false)]
        public void RuntimeActivityIsReadFromTheRuntimeStatus(string status, int exitCode, bool available,
            int conversationTasks, int triggerTasks, bool precise, bool interruptible)
        {
            using (var install = new TestInstall())
            {
                install.FakeRuntime(status, exitCode);
                RuntimeActivityStatus activity = install.Runtime().GetRuntimeActivityStatus();
                Assert.Equal(available, activity.Available);
                Assert.Equal(conversationTasks, activity.RunningConversationTasks);
                Assert.Equal(triggerTasks, activity.RunningTriggerTasks);
                Assert.Equal(precise, activity.UsesPreciseConversationTasks);
                Assert.Equal(interruptible, activity.HasInterruptibleWork);
            }
        }
    }
}
