/*
 * Runs the cytezo-dws.exe launcher as a process and checks its stdout, stderr and exit code. The
 * test build runs through mono, and the bundled native copy comes from the CYTEZO_TEST_INSTALL
 * payload. The launcher finds a runtime through CYTEZO_CLI_PATH, a binary_name file, or a default
 * name beside itself, and runs it with __dws_agent before the arguments, passing back the
 * runtime's output and exit code. When no runtime can be found or started, it writes a
 * DWS_WRAPPER_UNAVAILABLE JSON line to stderr and exits with 78.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CyteZo.Tests
{
    // The DWS launcher (cytezo-dws.exe) through its built exe: run by Mono, or bundled into a
    // native file as it is installed, where it finds the runtime beside itself.
    public class LauncherTests
    {
        /// <summary>
        /// This is the shared start of the error line; each case appends its message and the
        /// closing characters.
        /// </summary>
        private const string Unavailable = "{\"code\":\"DWS_WRAPPER_UNAVAILABLE\",\"message\":\"";

        private static string Launcher
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cytezo-dws.exe"); }
        }

        private static string Bundle
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("CYTEZO_TEST_INSTALL"), "payload", "cytezo-dws.exe"); }
        }

        [Fact]
        public void ProbePrintsTheReadyLine()
        {
            using (var install = new TestInstall())
            {
                // With the probe variable set, the launcher prints a ready line and exits 0.
                TestInstall.Result probe = install.Run("mono", Launcher + " chat", null,
                    new Dictionary<string, string> { { "CYTEZO_DWS_LAUNCHER_PROBE", "true" } });
                Assert.Equal(0, probe.ExitCode);
                Assert.Equal("{\"code\":\"CYTEZO_DWS_LAUNCHER_READY\",\"mode\":\"dws_agent\"}\n", probe.Output);
            }
        }

        [Fact]
        public void ForwardRunsTheInstalledRuntimeAsADwsAgent()
        {
            using (var install = new TestInstall())
            {
                install.Install();
                // The installed launcher, run directly, must pass the quoted words as one argument
                // and pipe hello to the runtime's standard input.
                TestInstall.Result chat = install.Run(Path.Combine(install.Bin, "cytezo-dws.exe"), "chat \"two words\"", "hello\n");
                Assert.Equal(0, chat.ExitCode);
                Assert.Contains("arg: chat\narg: two words\nagent: hello\n", chat.Output);
            }
        }

        [Fact]
        public void UnavailableWhenNoRuntimeIsFoundOrItCannotStart()
        {
            using (var install = new TestInstall())
            {
                // This copy sits in a directory with no runtime beside it.
                string lonely = Path.Combine(install.Root, "lonely.exe");
                File.Copy(Bundle, lonely);
                TestInstall.Result missing = install.Run(lonely, "chat");
                Assert.Equal(78, missing.ExitCode);
                Assert.Equal(Unavailable + "Runtime command is unavailable\"}\n", missing.Error);

                TestInstall.Result broken = install.Run("mono", Launcher + " chat", null,
                    new Dictionary<string, string> { { "CYTEZO_CLI_PATH", Path.Combine(install.Root, "no-such-runtime.exe") } });
                Assert.Equal(78, broken.ExitCode);
                Assert.Equal(Unavailable + "Failed to launch runtime command\"}\n", broken.Error);
            }
        }

        [Fact]
        public void ArgumentsAreQuotedForWindowsAndTheRuntimeOutputAndExitCodeComeBack()
        {
            using (var install = new TestInstall())
            {
                // The script runtime echoes each argument in brackets, writes to stderr and exits
                // 7, so all three channels can be checked.
                string runtime = Script(install, "runtime.exe", "for a in \"$@\"; do echo \"[$a]\"; done\necho oops >&2\nexit 7");
                // A space, embedded quotes and a trailing backslash are the cases Windows
                // command-line quoting must handle; each must come back intact after __dws_agent.
                string[] args = { "two words", "say \"hi\"", "dir with space\\" };
                TestInstall.Result result = install.Run("mono", Launcher + " " + string.Join(" ", Array.ConvertAll(args, TestInstall.Quote)), null,
                    new Dictionary<string, string> { { "CYTEZO_CLI_PATH", " " + runtime + " " } });
                Assert.Equal(7, result.ExitCode);
                Assert.Equal("[__dws_agent]\n[two words]\n[say \"hi\"]\n[dir with space\\]\n", result.Output);
                Assert.Equal("oops\n", result.Error);
            }
        }

        [Fact]
        public void TheRuntimeIsFoundByItsConfiguredBinaryNameElseByTheLauncherName()
        {
            using (var install = new TestInstall())
            {
                string launcher = Path.Combine(install.Root, "cytezo-dws.exe");
                File.Copy(Bundle, launcher);
                Script(install, "other.exe", "echo other");
                Script(install, "cytezo.exe", "echo cytezo");
                string nameFile = Path.Combine(install.Root, "resources", "build-info", "binary_name");
                Directory.CreateDirectory(Path.GetDirectoryName(nameFile));

                // The leading space and trailing newline are trimmed, so other.exe runs.
                File.WriteAllText(nameFile, " other\n");
                Assert.Equal("other\n", install.Run(launcher, "").Output);
                // A name with a space, a path segment, or 65 characters is ignored, and the lookup
                // falls back to cytezo.exe.
                foreach (string invalid in new[] { "bad name", "../other", new string('a', 65) })
                {
                    File.WriteAllText(nameFile, invalid);
                    Assert.Equal("cytezo\n", install.Run(launcher, "").Output);
                }
                // A valid name whose exe does not exist also falls back.
                File.WriteAllText(nameFile, "missing");
                Assert.Equal("cytezo\n", install.Run(launcher, "").Output);

                // With binary_name still naming a missing exe and the launcher renamed, neither
                // lookup finds a runtime, so the launcher exits 78.
                string renamed = Path.Combine(install.Root, "launcher.exe");
                File.Move(launcher, renamed);
                Assert.Equal(78, install.Run(renamed, "").ExitCode);
            }
        }

        private static string Script(TestInstall install, string name, string body)
        {
            string path = Path.Combine(install.Root, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Marked executable so the launcher can start the script as a program.
            install.Run("chmod", "+x " + path);
            return path;
        }
    }
}
