/*
 * Checks how InstallerUserLaunch parses lifecycle arguments and validates de-elevated Setup
 * launches. TryReadEntry maps flags to an action name, an optional plan path and a Setup flag. It
 * returns false for arguments it does not own and throws InvalidOperationException on malformed
 * ones, which the tray turns into LaunchFailureExitCode with a log line. TryDispatch and
 * ValidateRestoreTarget are fed only inputs they must refuse, or accept by hash, before any
 * Windows-only work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using CyteZo.Tray;
using Xunit;

namespace CyteZo.Tests
{
    // The lifecycle arguments of a tray start, and the argument and target rules of the
    // de-elevated Setup launches, whose Explorer and token work only runs on Windows.
    public class LaunchArgumentTests
    {
        /// <summary>
        /// Flags match without regard to case (--OPEN), a plan path may follow as its own argument
        /// or after '=', and no arguments at all means resume.
        /// </summary>
        [Theory]
        [InlineData(new string[0], "resume", null, false)]
        [InlineData(new[] { "--OPEN" }, "open", null, false)]
        [InlineData(new[] { "--setup-open" }, "open", null, true)]
        [InlineData(new[] { "--setup-apply-payload" }, "apply", null, true)]
        [InlineData(new[] { "--apply-installer-payload", "--linked-update-plan", "/plans/p.json" }, "linked-apply", "/plans/p.json", false)]
        [InlineData(new[] { "--linked-update-plan=/plans/p.json" }, "linked-owner", "/plans/p.json", false)]
        public void LifecycleArgumentsSelectTheAction(string[] args, string action, string plan, bool setup)
        {
            string readAction;
            string readPlan;
            bool readSetup;
            Assert.True(InstallerUserLaunch.TryReadEntry(args, out readAction, out readPlan, out readSetup));
            Assert.Equal(action, readAction);
            Assert.Equal(plan, readPlan);
            Assert.Equal(setup, readSetup);
        }

        [Fact]
        public void OtherArgumentsAreAPlainStart()
        {
            string action;
            string plan;
            bool setup;
            Assert.False(InstallerUserLaunch.TryReadEntry(new[] { "--verbose" }, out action, out plan, out setup));
            // ActionArguments reverses TryReadEntry for linked-apply, giving back the three
            // arguments that the first theory reads.
            Assert.Equal(new[] { "--apply-installer-payload", "--linked-update-plan", "/p.json" },
                InstallerUserLaunch.ActionArguments("linked-apply", "/p.json"));
        }

        /// <summary>
        /// Refused: a repeated action, two actions together, open with a plan, a plan flag without
        /// a path, a relative path, a path with .. or a quote, two plans, and an unknown argument
        /// next to a lifecycle one.
        /// </summary>
        [Theory]
        [InlineData("--open", "--open")]
        [InlineData("--open", "--apply-installer-payload")]
        [InlineData("--open", "--linked-update-plan", "/plans/p.json")]
        [InlineData("--linked-update-plan")]
        [InlineData("--linked-update-plan", "plans/p.json")]
        [InlineData("--linked-update-plan", "/plans/../p.json")]
        [InlineData("--linked-update-plan", "/plans/\"p\".json")]
        [InlineData("--linked-update-plan", "/a.json", "--linked-update-plan=/b.json")]
        [InlineData("--open", "--verbose")]
        public void MalformedLifecycleArgumentsAreRefused(params string[] args)
        {
            string action;
            string plan;
            bool setup;
            Assert.Throws<InvalidOperationException>(() => InstallerUserLaunch.TryReadEntry(args, out action, out plan, out setup));
        }

        [Fact]
        public void TheTrayExitsWithTheLaunchFailureCodeOnRefusedArguments()
        {
            using (var install = new TestInstall())
            {
                Assert.Equal(InstallerUserLaunch.LaunchFailureExitCode, install.Tray("--open", "--open").ExitCode);
                // The exception message is logged after the refused-arguments prefix.
                Assert.Contains("refused launch arguments: Duplicate lifecycle action", install.TrayLog);
            }
        }

        /// <summary>
        /// Each list is short or malformed for its mode, so TryDispatch must claim it by returning
        /// true and fail with LaunchFailureExitCode.
        /// </summary>
        [Theory]
        [InlineData("--installer-user-child")]
        [InlineData("--installer-user-child", "wake-setup-not-a-guid")]
        [InlineData("--installer-restore-child", "wake-setup-00000000000000000000000000000000")]
        [InlineData("--setup-restore-shell", "/installer/x.exe")]
        [InlineData("--setup-restore-shell", "/installer/x.exe", "hash", "not-an-observer", "1")]
        public void SetupLaunchesRefuseBadArgumentsBeforeAnyWindowsCall(params string[] args)
        {
            using (var install = new TestInstall())
            {
                string temp = Environment.GetEnvironmentVariable("TMPDIR");
                // TMPDIR points into the throwaway root so anything written under the temp path
                // stays there; it is restored afterwards because it is process-wide.
                Environment.SetEnvironmentVariable("TMPDIR", install.Root);
                try
                {
                    int exitCode;
                    Assert.True(InstallerUserLaunch.TryDispatch(ref args, out exitCode));
                    Assert.Equal(InstallerUserLaunch.LaunchFailureExitCode, exitCode);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("TMPDIR", temp);
                }
            }
        }

        [Fact]
        public void ARestoredShellMustBeTheInstallerCopyWithItsHash()
        {
            using (var install = new TestInstall())
            {
                // The file takes the running executable's name and sits in an installer directory,
                // which is the form the validation accepts.
                string name = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                string target = Path.Combine(install.Root, "installer", name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllText(target, "shell");
                string hash;
                using (var sha = SHA256.Create())
                {
                    // BitConverter yields dashed uppercase hex; the dashes are stripped here and
                    // the result is lowercased for the accepted call.
                    hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(target))).Replace("-", "");
                }
                InstallerUserLaunch.ValidateRestoreTarget(target, hash.ToLowerInvariant());

                string elsewhere = Path.Combine(install.Root, "other", name);
                Directory.CreateDirectory(Path.GetDirectoryName(elsewhere));
                File.Copy(target, elsewhere);
                // Refused: a relative path, an identical copy outside the installer directory, a
                // hash that is not hex, and a 64-digit hash that does not match the file.
                Assert.Throws<InvalidOperationException>(() => InstallerUserLaunch.ValidateRestoreTarget(Path.Combine("installer", name), hash));
                Assert.Throws<InvalidOperationException>(() => InstallerUserLaunch.ValidateRestoreTarget(elsewhere, hash));
                Assert.Throws<InvalidOperationException>(() => InstallerUserLaunch.ValidateRestoreTarget(target, "not-a-hash"));
                Assert.Throws<InvalidOperationException>(() => InstallerUserLaunch.ValidateRestoreTarget(target, new string('0', 64)));
            }
        }
    }
}
