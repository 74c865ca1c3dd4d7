/*
 * Builds a throwaway install for one test in a unique temp folder. It holds copies of the tray,
 * the bootstrapper and the two language files, a link to the shared payload, and a manifest
 * rewritten with a free port and the requested version. Runtime() gives an in-process
 * CyteZoRuntime for it, while Run, Tray and StartTray launch children whose environment points at
 * the same runtime home, browser log and user home. Dispose kills every tracked process, the
 * daemon included, and then deletes the folder. Runtime() sets process-wide environment variables,
 * which is why the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CyteZo.Tray;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyteZo.Tests
{
    // One install folder laid out as Setup would (from the layout that tests/run.sh makes,
    // CYTEZO_TEST_INSTALL), with a runtime home, a user home and a daemon port of its own.
    internal sealed class TestInstall : IDisposable
    {
        /// <summary>
        /// The start depends on the process id, as 31000 + (pid % 500) * 20. For pid 1234 that
        /// gives 31000 + 234 * 20 = 35680, and the first FreePort call then probes 35690. Starts
        /// range from 31000 to 40980.
        /// </summary>
        private static int nextPort = 31000 + Process.GetCurrentProcess().Id % 500 * 20;
        private readonly List<Process> started = new List<Process>();
        public readonly string Root;
        public readonly string AppDir;
        public readonly string Home;
        public readonly string UserHome;
        public readonly string BrowserLog;
        public readonly int Port;

        public TestInstall(string version = "1.0.0", string manifestExtra = "")
        {
            string source = Environment.GetEnvironmentVariable("CYTEZO_TEST_INSTALL");
            // Without CYTEZO_TEST_INSTALL, every test fails here with this message.
            Assert.False(string.IsNullOrEmpty(source), "run the tests with tests/run.sh, which lays out CYTEZO_TEST_INSTALL");
            Root = Path.Combine(Path.GetTempPath(), "cytezo-tests", Guid.NewGuid().ToString("N"));
            AppDir = Path.Combine(Root, "install");
            Home = Path.Combine(Root, "home");
            UserHome = Path.Combine(Root, "user");
            BrowserLog = Path.Combine(Root, "browser.log");
            Directory.CreateDirectory(Path.Combine(AppDir, "i18n"));
            Directory.CreateDirectory(UserHome);
            foreach (string file in new[] { "CyteZoTray.exe", "cytezo-bootstrapper.exe", "i18n/en-US.properties", "i18n/zh-CN.properties" })
            {
                File.Copy(Path.Combine(source, file), Path.Combine(AppDir, file));
            }
            // The payload is linked, not copied, so all installs share it. CopyPayload later
            // copies its contents through the link into Bin.
            Run("ln", "-s " + Path.Combine(source, "payload") + " " + Path.Combine(AppDir, "payload"));
            Port = FreePort();
            string manifest = File.ReadAllText(Path.Combine(source, "payload-manifest.json"));
            // Both patterns expect one space after the colon. manifestExtra is appended right
            // after the version value, so it must begin with a comma, as in ", \"envMode\":
            // \"staging\"".
            manifest = Regex.Replace(manifest, "\"defaultPort\": \\d+", "\"defaultPort\": " + Port);
            manifest = Regex.Replace(manifest, "\"version\": \"[^\"]*\"", "\"version\": \"" + version + "\"" + manifestExtra);
            File.WriteAllText(Path.Combine(AppDir, "payload-manifest.json"), manifest);
        }

        public string Bin { get { return Path.Combine(Home, "bin"); } }
        public string RunDir { get { return Path.Combine(Home, "run"); } }
        public string RuntimeExe { get { return Path.Combine(Bin, "cytezo.exe"); } }
        public string TrayExe { get { return Path.Combine(AppDir, "CyteZoTray.exe"); } }
        public string TrayLog { get { return ReadOrEmpty(Path.Combine(Home, "logs", "cytezo-tray.log")); } }
        public string Browsed { get { return ReadOrEmpty(BrowserLog); } }
        public string ConsoleUrl { get { return "http://127.0.0.1:" + Port; } }

        public int DaemonPid
        {
            get
            {
                // The pattern expects no space after the colon. A missing file or no match gives
                // 0, which Track ignores.
                Match pid = Regex.Match(ReadOrEmpty(Path.Combine(RunDir, "daemon.info.json")), "\"pid\":(\\d+)");
                return pid.Success ? int.Parse(pid.Groups[1].Value) : 0;
            }
        }

        // The runtime as the tray builds it, for this install and runtime home.
        public CyteZoRuntime Runtime()
        {
            // The in-process runtime reads these from this process's environment, whereas children
            // get theirs from StartInfo.
            Environment.SetEnvironmentVariable("CYTEZO_HOME", Home);
            Environment.SetEnvironmentVariable("CYTEZO_BROWSER_LOG", BrowserLog);
            return new CyteZoRuntime(AppDir, Localizer.Load(AppDir));
        }

        // Installs the payload and starts the daemon with the stand-in bootstrapper, as the
        // tray's first launch does, and records that first launch.
        public void Install()
        {
            Assert.Equal(0, Run("mono", Path.Combine(AppDir, "cytezo-bootstrapper.exe") + " --no-open").ExitCode);
            // The write relies on the bootstrapper having created RunDir. The marker holds the UTC
            // time in round-trip format.
            File.WriteAllText(Path.Combine(RunDir, "windows-tray-first-launch"), DateTime.UtcNow.ToString("o"));
        }

        // Copies the payload into the runtime home without starting anything.
        public void CopyPayload(string installedVersion = "1.0.0")
        {
            Directory.CreateDirectory(Bin);
            // "payload/." copies the folder's contents, dot-files included, into Bin. The version
            // written next is what the bootstrap decision compares with the manifest's.
            Run("cp", "-r " + Path.Combine(AppDir, "payload") + "/. " + Bin);
            File.WriteAllText(Path.Combine(Bin, ".installed-version"), installedVersion);
        }

        // Replaces the runtime with a script that prints output and exits with exitCode.
        public void FakeRuntime(string output, int exitCode)
        {
            Directory.CreateDirectory(Bin);
            // The quoted 'OUTPUT' delimiter stops the shell from expanding $ or backticks, so the
            // text prints exactly as given, plus a final newline. chmod makes the script runnable.
            File.WriteAllText(RuntimeExe, "#!/bin/sh\ncat <<'OUTPUT'\n" + output + "\nOUTPUT\nexit " + exitCode + "\n");
            Run("chmod", "+x " + RuntimeExe);
        }

        public Result Tray(params string[] args)
        {
            return Run("mono", Quote(TrayExe) + " " + string.Join(" ", Array.ConvertAll(args, Quote)));
        }

        public Process StartTray(params string[] args)
        {
            // Unlike Tray, this returns at once. The process is tracked so Dispose kills it if it
            // is still running.
            var info = StartInfo("mono", Quote(TrayExe) + " " + string.Join(" ", Array.ConvertAll(args, Quote)));
            Process tray = Process.Start(info);
            started.Add(tray);
            return tray;
        }

        public void Track(int pid)
        {
            // A pid of zero or below means none was found. ArgumentException means no process has
            // that id, so there is nothing to kill.
            if (pid <= 0) return;
            try
            {
                started.Add(Process.GetProcessById(pid));
            }
            catch (ArgumentException)
            {
            }
        }

        public Result Run(string file, string arguments, string input = null, Dictionary<string, string> environment = null)
        {
            ProcessStartInfo info = StartInfo(file, arguments);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> entry in environment) info.EnvironmentVariables[entry.Key] = entry.Value;
            }
            using (Process process = Process.Start(info))
            {
                // Both streams are drained from the start, before input is written, so a child
                // that fills its output pipe cannot stall while this waits for it to exit. Closing
                // stdin gives the child an end of file.
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                if (input != null) process.StandardInput.Write(input);
                process.StandardInput.Close();
                // If the child is still running after three minutes, the test fails with the
                // command line in the message.
                Assert.True(process.WaitForExit(180000), file + " " + arguments + " did not exit");
                return new Result(process.ExitCode, stdout.Result, stderr.Result);
            }
        }

        public bool Healthy()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(ConsoleUrl + "/api/v1/system/health");
                // With no proxy, the request goes straight to the loopback daemon. A refused
                // connection, the 2 s timeout and an error status all raise WebException and count
                // as unhealthy.
                request.Proxy = null;
                request.Timeout = 2000;
                using (request.GetResponse()) return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 60000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The condition is tried before the deadline check, so one that already holds returns
            // at once. Otherwise it is polled every 200 ms until it holds or the deadline fails
            // the test.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // The bootstrapper started the daemon, so its pid is added here to be killed with the
            // rest. A process that is already gone raises InvalidOperationException, which is
            // skipped.
            Track(DaemonPid);
            foreach (Process process in started)
            {
                try
                {
                    if (!process.HasExited) process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
            Environment.SetEnvironmentVariable("CYTEZO_HOME", null);
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        public static string ReadOrEmpty(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static string Quote(string value)
        {
            // Backslashes are doubled and quotes escaped before wrapping, so a\b"c becomes
            // "a\\b\"c".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private ProcessStartInfo StartInfo(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            info.EnvironmentVariables["CYTEZO_HOME"] = Home;
            info.EnvironmentVariables["CYTEZO_BROWSER_LOG"] = BrowserLog;
            // With HOME set to UserHome, a child's per-user files, such as mono's registry that
            // holds the Run key, stay inside this install.
            info.EnvironmentVariables["HOME"] = UserHome;
            return info;
        }

        private static int FreePort()
        {
            while (true)
            {
                // Each call atomically adds 10 to the shared counter, then binds and releases a
                // loopback listener on that port. A SocketException means the port is taken, and
                // the loop tries 10 higher.
                int port = Interlocked.Add(ref nextPort, 10);
                try
                {
                    var probe = new TcpListener(IPAddress.Loopback, port);
                    probe.Start();
                    probe.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Holds the exit code, standard output and standard error of one finished child, as Run
        /// collects them.
        /// </summary>
        internal sealed class Result
        {
            public readonly int ExitCode;
            public readonly string Output;
            public readonly string Error;

            public Result(int exitCode, string output, string error)
            {
                ExitCode = exitCode;
                Output = output;
                Error = error;
            }
        }
    }
}
