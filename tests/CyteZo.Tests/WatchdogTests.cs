/*
 * Calls EnsureDaemonRunningIfReady directly against files laid into a TestInstall's runtime home.
 * The cases cover the recovery budget and its cooldown, a handoff.lock whose owner is alive or has
 * exited, and an update backup left mid-publish. Each case reads the outcome from tray log lines,
 * from whether the health endpoint answers, and from the files left in Bin. Interrupt builds the
 * half-published update, and ExitedPid supplies the id of a process that has already ended, which
 * separates a stale owner from a live one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using CyteZo.Tray;
using Xunit;

namespace CyteZo.Tests
{
    // The watchdog's recovery budget, restart handoff lock and interrupted update recovery
    // (EnsureDaemonRunningIfReady, which the tray's 60 s refresh calls).
    public class WatchdogTests
    {
        [Fact]
        public void RecoveryHasABudgetWithACooldownThatUserActionResets()
        {
            using (var install = new TestInstall())
            {
                install.CopyPayload();
                CyteZoRuntime runtime = install.Runtime();
                // The private cooldown time is reset to DateTime.MinValue in the loop, so each
                // call may try again at once.
                FieldInfo nextRecovery = typeof(CyteZoRuntime).GetField("watchdogNextRecoveryUtc", BindingFlags.NonPublic | BindingFlags.Instance);
                // Only the payload is copied and no install metadata exists, so recovery fails.
                // The second call, made straight after, is held by the cooldown.
                runtime.EnsureDaemonRunningIfReady();
                Assert.Contains("runtime marker ownership could not be verified", install.TrayLog);
                runtime.EnsureDaemonRunningIfReady();
                Assert.Contains("tray watchdog recovery cooling down after attempt 1", install.TrayLog);
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    nextRecovery.SetValue(runtime, DateTime.MinValue);
                    runtime.EnsureDaemonRunningIfReady();
                }
                // The test expects exactly three attempt lines over the five calls, followed by
                // the exhausted message.
                Assert.Equal(3, Regex.Matches(install.TrayLog, "tray watchdog recovery attempt").Count);
                Assert.Contains("tray watchdog recovery budget exhausted", install.TrayLog);

                // Resetting mimics a user action. With the metadata now written, the next call
                // must succeed and start the daemon.
                runtime.ResetDaemonWatchdogRecovery();
                runtime.PersistDesktopInstallMetadata();
                runtime.EnsureDaemonRunningIfReady();
                Assert.Contains("tray watchdog recovery succeeded", install.TrayLog);
                Assert.True(install.Healthy());
            }
        }

        [Fact]
        public void AnActiveHandoffLockHoldsRecoveryAndAStaleOneIsReplacedByACleanupTombstone()
        {
            using (var install = new TestInstall())
            {
                install.CopyPayload();
                CyteZoRuntime runtime = install.Runtime();
                runtime.PersistDesktopInstallMetadata();
                string handoffLock = Path.Combine(install.Bin, "handoff.lock");
                // The lock holds an expiry five minutes ahead and names this live test process as
                // its owner, so the daemon must stay stopped.
                File.WriteAllText(handoffLock, DateTime.UtcNow.AddMinutes(5).ToString("o"));
                File.WriteAllText(handoffLock + ".owner", Process.GetCurrentProcess().Id.ToString());
                runtime.EnsureDaemonRunningIfReady();
                Assert.Contains("handoff.lock is active; skipping tray watchdog start", install.TrayLog);
                Assert.False(install.Healthy());

                // An owner whose process has ended makes the lock stale, and the cleanup then
                // replaces "attempt-1".
                File.WriteAllText(handoffLock + ".owner", ExitedPid().ToString());
                File.WriteAllText(handoffLock + ".attempt", "attempt-1");
                runtime.EnsureDaemonRunningIfReady();
                Assert.Contains("handoff.lock owner is no longer running; removing stale lock", install.TrayLog);
                Assert.False(File.Exists(handoffLock));
                Assert.False(File.Exists(handoffLock + ".owner"));
                // The attempt file now holds a new id starting with "cleanup.", and a ".ready"
                // file named after that id must exist.
                string tombstone = File.ReadAllText(handoffLock + ".attempt").Trim();
                Assert.StartsWith("cleanup.", tombstone);
                Assert.True(File.Exists(handoffLock + ".attempt." + tombstone + ".ready"));
                Assert.True(install.Healthy());
            }
        }

        [Fact]
        public void AnInterruptedUpdateOfAnExitedOwnerIsRestored()
        {
            using (var install = new TestInstall())
            {
                Interrupt(install, ExitedPid());
                // With the owner gone, the backup is restored. The old runtime and 0.9.0 return to
                // Bin, the backup folder disappears, and the payload's runtime file moves into
                // .pending-update.
                install.Runtime().EnsureDaemonRunningIfReady();
                Assert.Contains("recovered interrupted pending update transaction from an exited handoff owner", install.TrayLog);
                Assert.False(Directory.Exists(Path.Combine(install.Bin, ".pending-update-backup")));
                Assert.Equal("old runtime", File.ReadAllText(install.RuntimeExe));
                Assert.Equal("0.9.0", File.ReadAllText(Path.Combine(install.Bin, ".installed-version")));
                Assert.Contains("cytezo-runtime.exe", File.ReadAllText(Path.Combine(install.Bin, ".pending-update", "cytezo.exe")));
            }
        }

        [Fact]
        public void AnInterruptedUpdateOfALiveOwnerBlocksRecovery()
        {
            using (var install = new TestInstall())
            {
                // This test process is the live owner, so nothing is restored. The backup stays,
                // and the payload's runtime stays in Bin.
                Interrupt(install, Process.GetCurrentProcess().Id);
                install.Runtime().EnsureDaemonRunningIfReady();
                Assert.Contains("recovery blocked: interrupted pending update transaction is not recoverable", install.TrayLog);
                Assert.True(File.Exists(Path.Combine(install.Bin, ".pending-update-backup", "cytezo.exe")));
                Assert.Contains("cytezo-runtime.exe", File.ReadAllText(install.RuntimeExe));
            }
        }

        // The state a restart handoff leaves when it dies while publishing: the new runtime is
        // in place, the old one in the backup with its journal, the update's control files pending.
        private static void Interrupt(TestInstall install, int ownerPid)
        {
            install.CopyPayload();
            string backup = Path.Combine(install.Bin, ".pending-update-backup");
            string pending = Path.Combine(install.Bin, ".pending-update");
            Directory.CreateDirectory(Path.Combine(backup, "qodercli"));
            Directory.CreateDirectory(Path.Combine(backup, "resources"));
            Directory.CreateDirectory(pending);
            File.WriteAllText(Path.Combine(backup, "cytezo.exe"), "old runtime");
            File.WriteAllText(Path.Combine(backup, "cytezo-dws.exe"), "old launcher");
            File.WriteAllText(Path.Combine(backup, "qodercli", "qodercli.exe"), "old cli");
            File.WriteAllText(Path.Combine(backup, "resources", "old.txt"), "old resources");
            File.WriteAllText(Path.Combine(backup, ".installed-version"), "0.9.0");
            // The journal marks the publishing phase and records that .installed-version held
            // 0.9.0 before. ownerPid decides whether the two tests see a restore or a block.
            File.WriteAllText(Path.Combine(backup, ".handoff-transaction.json"),
                "{\"attemptId\":\"attempt-1\",\"phase\":\"publishing\",\"installedVersionState\":\"present\"," +
                "\"installedVersionValue\":\"0.9.0\",\"ownerPid\":" + ownerPid + "}");
            // The pending folder holds a pending version, a manifest and an inventory file, but no
            // runtime.
            File.WriteAllText(Path.Combine(pending, ".pending-version"), "1.0.0");
            File.WriteAllText(Path.Combine(pending, "payload-manifest.json"), "{}");
            File.WriteAllText(Path.Combine(pending, "cytezo-runtime-inventory.exe"), "inventory");
        }

        private static int ExitedPid()
        {
            // Runs "true" and waits for it to finish, so the returned id belongs to a process that
            // has already ended.
            using (Process gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
            {
                gone.WaitForExit();
                return gone.Id;
            }
        }
    }
}
