/*
 * Runs the installer payload step on a TestInstall. The first test calls RunBootstrapper with a
 * pending update present. It checks that .pending-update moves into a new .installer-recovery-
 * archive with a 32-hex suffix, that only the two newest archives stay, and that a similarly named
 * directory without a hex suffix survives. The second test starts the tray with
 * --apply-installer-payload while the user PATH cannot be written. Both tests end by checking that
 * the install is still healthy.
 */
using System;
using System.IO;
using System.Threading;
using CyteZo.Tray;
using Xunit;

namespace CyteZo.Tests
{
    // Applying an installer payload: superseded update files and the exit code Setup reads.
    public class InstallerPayloadTests
    {
        [Fact]
        public void SupersededUpdateFilesAreArchivedAndOnlyTheTwoNewestArchivesKept()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                // Two older archives plus the one the run creates make three, so the oldest must
                // be removed.
                string oldest = Archive(install);
                string older = Archive(install);
                // The suffix keep is not a 32-hex id, so pruning must leave this directory alone.
                string foreign = Path.Combine(install.Bin, ".installer-recovery-keep");
                Directory.CreateDirectory(foreign);
                Directory.CreateDirectory(Path.Combine(install.Bin, ".pending-update"));
                File.WriteAllText(Path.Combine(install.Bin, ".pending-update", ".pending-version"), "2.0.0");

                Assert.Equal(0, install.Runtime().RunBootstrapper(false, true));
                Assert.False(Directory.Exists(Path.Combine(install.Bin, ".pending-update")));
                Assert.False(Directory.Exists(oldest));
                Assert.True(Directory.Exists(older));
                Assert.True(Directory.Exists(foreign));
                // Only the archive made by the run holds a .pending-version file, because the test
                // archives contain empty .pending-update directories.
                string[] archived = Directory.GetFiles(install.Bin, ".pending-version", SearchOption.AllDirectories);
                Assert.Single(archived);
                Assert.Matches("/\\.installer-recovery-[0-9a-f]{32}/\\.pending-update/\\.pending-version$", archived[0]);
                Assert.True(install.Healthy());
            }
        }

        [Fact]
        public void AUserPathWarningEndsTheApplicationWithThePathNoticeCode()
        {
            using (var install = new TestInstall())
            {
                // Mono keeps the CurrentUser registry as files under ~/.mono/registry; a plain
                // file where the environment key belongs makes the PATH update fail and produces
                // the logged warning.
                string registry = Path.Combine(install.UserHome, ".mono", "registry", "CurrentUser");
                Directory.CreateDirectory(registry);
                File.WriteAllText(Path.Combine(registry, "environment"), "not a key");
                Assert.Equal(CyteZoRuntime.InstallerPathNoticeExitCode, install.Tray("--apply-installer-payload").ExitCode);
                Assert.Contains("bootstrapper warning: WARNING: Could not update user PATH;", install.TrayLog);
                Assert.True(install.Healthy());
            }
        }

        private static string Archive(TestInstall install)
        {
            string archive = Path.Combine(install.Bin, ".installer-recovery-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(archive, ".pending-update"));
            // Waiting over a second gives each archive a distinct file-system time stamp, so which
            // two are newest is unambiguous.
            Thread.Sleep(1100);
            return archive;
        }
    }
}
