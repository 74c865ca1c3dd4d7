/*
 * Relaunches this program as a child process in the interactive desktop user's context by asking
 * the Explorer desktop shell to start it, then hands that child its instructions over a private
 * named pipe. On the parent side, TryDispatch parses the arguments and Launch opens the desktop
 * shell through COM, creates the pipe and starts the child. Launch then checks that the connecting
 * client is the same executable with the desktop's user, session and elevation. It sends a
 * length-prefixed JSON request with the action and the forwarded environment, then waits for
 * "ready" and, for payload or restore actions, for the child's exit code. On the child side,
 * AcceptLaunch checks itself and the pipe server, validates and applies the request, and
 * acknowledges it; it then returns the arguments for normal startup or starts a hash-checked
 * restored shell. Restore runs happen under RunRestore with a deadline, and a thread-static
 * LaunchDiagnostics tracks the stage and the native call for failure records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace CyteZo.Tray
{
    internal static class InstallerUserLaunch
    {
        /// <summary>
        /// Exit code for any dispatch failure or restore timeout. RestoreExecution.StopChild also
        /// passes it to TerminateProcess.
        /// </summary>
        internal const int LaunchFailureExitCode = 120;
        /// <summary>
        /// Upper bound for the pipe connection, for each framed read and write, and for any restore
        /// deadline that RestoreExecution accepts.
        /// </summary>
        private const int HandshakeTimeoutMs = 30000;
        /// <summary>
        /// First argument of a child started by Launch. The only other argument is the pipe name.
        /// </summary>
        private const string ChildSwitch = "--installer-user-child";
        /// <summary>
        /// First argument of a restore child. It is followed by the pipe name and the deadline in
        /// UTC ticks, taken from RestoreExecution.Deadline.
        /// </summary>
        private const string RestoreChildSwitch = "--installer-restore-child";
        /// <summary>
        /// Pipe names are this prefix followed by a GUID in "N" form (32 hex digits), which
        /// TryPipeId parses back.
        /// </summary>
        private const string PipePrefix = "wake-setup-";
        /// <summary>
        /// Policy argument passed to GetProcessMitigationPolicy. The flags it yields are stored in
        /// ProcessIdentity.RedirectionFlags.
        /// </summary>
        private const int ProcessRedirectionTrustPolicy = 16;
        /// <summary>
        /// Token information class passed to GetTokenInformation. The code treats a non-zero result
        /// as elevated.
        /// </summary>
        private const int TokenElevation = 20;
        /// <summary>
        /// Bit tested in RedirectionFlags. A non-Setup lifecycle entry relaunches only when the
        /// current process has it set. The desktop shell, the child and a restored shell must all
        /// have it clear.
        /// </summary>
        private const uint RedirectionTrustEnforced = 1;
        /// <summary>
        /// Each thread sees its own value. The LaunchDiagnostics constructor pushes onto it and
        /// Dispose pops it, and RunRestore copies it onto its worker thread by hand.
        /// </summary>
        [ThreadStatic] private static LaunchDiagnostics diagnostics;
        /// <summary>
        /// Only these variables are copied from parent to child, and only when both run as the same
        /// user. The child rejects any other request key, and IsPathOverride marks the ones whose
        /// values are made absolute.
        /// </summary>
        private static readonly string[] EnvironmentOverrides = new[] {
            "CYTEZO_HOME", "GALRINOR_ENV", "GALRINOR_PERSONAL_ACCESS_TOKEN_FILE",
            "GALRINOR_PERSONAL_ACCESS_TOKEN", "CYTEZO_TOKEN", "GALRINOR_TOKEN", "GALRINOR_ACCESS_TOKEN",
            "GALRINOR_SERVICE_ACCOUNT_KEY", "QODERCN_SERVICE_ACCOUNT_KEY",
            "NODE_USE_SYSTEM_CA", "NODE_EXTRA_CA_CERTS",
            "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY", "NO_PROXY",
            "CYTEZO_INSTALLER_CONSOLE_URL", "CYTEZO_INSTALLER_BROWSER",
            "CYTEZO_INSTALLER_PAYLOAD_RETRY_INTERVAL_MS",
            "CYTEZO_INSTALLER_PAYLOAD_RETRY_BUDGET_MS",
            "CYTEZO_INSTALLER_HEALTH_TIMEOUT_MS"
        };

        /// <summary>
        /// Per-attempt failure tracker. Mark, Call and Complete update the current stage and native
        /// call. The first Return with a non-zero code or the first Failure writes one JSON line
        /// under the temp folder; Timeout writes its own record separately.
        /// </summary>
        private sealed class LaunchDiagnostics : IDisposable
        {
            /// <summary>
            /// For child entries this is the GUID from the pipe name. Launch builds the pipe name
            /// from it, so parent and child records share the same attempt id.
            /// </summary>
            internal readonly string Attempt;
            /// <summary>
            /// Marked volatile because RunRestore's waiting thread reads it through Timeout while
            /// the worker thread keeps updating it.
            /// </summary>
            internal volatile string Stage = "dispatch";
            /// <summary>
            /// Label of the last finished step, in the form "stage" or "stage/api", as set by
            /// Complete.
            /// </summary>
            private string completed = "none";
            private string api = "none";
            private readonly string role;
            /// <summary>
            /// Pid, requested access and handle kind of the most recent native call. Step resets
            /// them to zero and "none".
            /// </summary>
            private uint target;
            private uint access;
            private string accessKind = "none";
            /// <summary>
            /// Value of the thread-static field before this instance replaced it. Dispose puts it
            /// back, so nested instances unwind in order.
            /// </summary>
            private readonly LaunchDiagnostics previous;
            private readonly Stopwatch timer = Stopwatch.StartNew();
            private readonly Dictionary<string, object> metadata = new Dictionary<string, object>();
            /// <summary>
            /// Latches after the first Write. A native error often raises ThrowWin32, then a
            /// ProcessIdentity or DesktopLauncher catch, then TryDispatch's catch, and only the
            /// first of these produces a record.
            /// </summary>
            private bool recorded;

            internal LaunchDiagnostics(string entry, string[] args)
            {
                previous = diagnostics;
                Guid pipe;
                // Example: args {"--installer-user-child", "wake-setup-" + 32 hex digits} yields
                // those 32 digits. Any other entry, or a malformed pipe name, gets a fresh GUID.
                Attempt = (entry == ChildSwitch || entry == RestoreChildSwitch) && args.Length >= 2 && TryPipeId(args[1], out pipe)
                    ? pipe.ToString("N") : Guid.NewGuid().ToString("N");
                diagnostics = this;
                metadata["attempt"] = Attempt;
                role = entry == ChildSwitch || entry == RestoreChildSwitch ? "child" : "parent";
                metadata["role"] = role;
                metadata["entry"] = entry;
            }

            /// <summary>
            /// Runs only when a record is written, so process and OS details are collected only on
            /// failure. Each field is first set to "unknown" and then overwritten when its query
            /// succeeds, and every error is swallowed.
            /// </summary>
            private void ReadFailureMetadata()
            {
                try
                {
                    metadata["pid"] = Process.GetCurrentProcess().Id;
                    metadata["session"] = Process.GetCurrentProcess().SessionId;
                    metadata["process_bits"] = IntPtr.Size * 8;
                    metadata["os_bits"] = Environment.Is64BitOperatingSystem ? 64 : 32;
                    metadata["os_version"] = "unknown";
                    metadata["native_version"] = "unknown";
                    metadata["native_build"] = "unknown";
                    metadata["self_elevated"] = "unknown";
                    NativeVersion version = new NativeVersion();
                    // RtlGetVersion needs Size set to the struct size first. A zero status means
                    // the version fields were filled.
                    version.Size = (uint)Marshal.SizeOf(typeof(NativeVersion));
                    if (RtlGetVersion(ref version) == 0)
                        metadata["os_version"] = version.Major + "." + version.Minor + "." + version.Build;
                    // Reads the two version attributes by type name. A value is recorded only if
                    // it has at most 128 characters from the allowed set; otherwise the "unknown"
                    // default stays.
                    foreach (CustomAttributeData data in Assembly.GetExecutingAssembly().GetCustomAttributesData())
                    {
                        if (data.ConstructorArguments.Count != 1) continue;
                        string attribute = data.AttributeType.Name;
                        if (attribute != "AssemblyInformationalVersionAttribute" && attribute != "NativeShellBuildNumberAttribute") continue;
                        string value = data.ConstructorArguments[0].Value as string;
                        if (value != null && value.Length <= 128 && Regex.IsMatch(value, @"\A[A-Za-z0-9.+_-]+\z"))
                            metadata[attribute == "AssemblyInformationalVersionAttribute" ? "native_version" : "native_build"] = value;
                    }
                    IntPtr token;
                    uint elevation, size;
                    // Queries this process's own token to record whether it is elevated. The token
                    // handle is closed even if the query fails.
                    if (OpenProcessToken(GetCurrentProcess(), 8, out token))
                        try { if (GetTokenInformation(token, TokenElevation, out elevation, 4, out size)) metadata["self_elevated"] = elevation != 0; }
                        finally { CloseHandle(token); }
                }
                catch { }
            }

            /// <summary>
            /// Stores a nested field set under a name. A later call with the same name replaces the
            /// earlier one, so only the last identity or validation is kept.
            /// </summary>
            internal void Remember(string name, Dictionary<string, object> fields)
            {
                try { metadata[name] = fields; } catch { }
            }

            /// <summary>
            /// Copies the metadata and then adds the stage, the last completed step and the last
            /// native call. The caller's fields override any key with the same name. The record is
            /// serialized as one JSON line.
            /// </summary>
            private void Write(string kind, Dictionary<string, object> fields)
            {
                if (recorded) return;
                recorded = true;
                try
                {
                    ReadFailureMetadata();
                    var record = new Dictionary<string, object>(metadata);
                    record["at"] = DateTime.UtcNow.ToString("o");
                    record["elapsed_ms"] = timer.ElapsedMilliseconds;
                    record["event"] = kind;
                    record["stage"] = Stage;
                    record["last_completed"] = completed;
                    record["api"] = api;
                    record["target_pid"] = target;
                    record["requested_access"] = access;
                    record["access_kind"] = accessKind;
                    foreach (KeyValuePair<string, object> pair in fields) record[pair.Key] = pair.Value;
                    byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(record) + "\n");
                    // A record over 8192 bytes is dropped silently.
                    if (bytes.Length > 8192) return;
                    try
                    {
                        string directory = Path.Combine(Path.GetTempPath(), "wake-setup-diagnostics");
                        Directory.CreateDirectory(directory);
                        // File name pattern: UTC timestamp-attempt-role-pid.jsonl. CreateNew fails
                        // if the file already exists, and that failure falls through to the stderr
                        // copy.
                        string name = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Attempt + "-" + metadata["role"] + "-" + Process.GetCurrentProcess().Id + ".jsonl";
                        using (var stream = new FileStream(Path.Combine(directory, name), FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                            stream.Write(bytes, 0, bytes.Length);
                    }
                    catch
                    {
                        try { Console.Error.WriteLine(Encoding.UTF8.GetString(bytes).TrimEnd()); }
                        catch { }
                    }
                }
                catch { }
            }
            /// <summary>
            /// Starting a stage clears the call fields, so a record shows only a call made within
            /// the current stage.
            /// </summary>
            internal void Step(string stage)
            {
                Stage = stage;
                api = "none"; target = access = 0; accessKind = "none";
            }
            internal void Call(string name, uint pid, uint rights, string kind)
            {
                api = name; target = pid; access = rights; accessKind = kind;
            }
            /// <summary>
            /// Example: with Stage "parent.pipe_connect" and a Call("GetNamedPipeClientProcessId")
            /// made after Mark, this yields "parent.pipe_connect/GetNamedPipeClientProcessId". With
            /// no call it yields just the stage.
            /// </summary>
            internal void Complete()
            {
                completed = Stage + (api == "none" ? "" : "/" + api);
            }
            /// <summary>
            /// Exit code 0 writes nothing; any other code writes a "bridge_return" record.
            /// </summary>
            internal void Return(int exitCode)
            {
                if (exitCode != 0) Write("bridge_return", new Dictionary<string, object> { { "exit_code", exitCode } });
            }
            /// <summary>
            /// Records the exception type name, HResult and, for Win32Exception, the native error
            /// code.
            /// </summary>
            internal void Failure(Exception error)
            {
                var fields = new Dictionary<string, object> { { "exception", error.GetType().Name }, { "hresult", error.HResult } };
                var native = error as Win32Exception;
                if (native != null) fields["native_error"] = native.NativeErrorCode;
                Write("failure", fields);
            }
            /// <summary>
            /// Bypasses Write and its latch, and captures the stage and elapsed time before the
            /// thread starts. The record is written on a background thread that the caller joins
            /// for at most 250 ms, because RunRestore calls Environment.Exit right after this
            /// returns.
            /// </summary>
            internal void Timeout(int budgetMs)
            {
                string stage = Stage;
                long elapsedMs = timer.ElapsedMilliseconds;
                var thread = new Thread(delegate ()
                {
                    try
                    {
                        string directory = Path.Combine(Path.GetTempPath(), "wake-setup-diagnostics");
                        Directory.CreateDirectory(directory);
                        var record = new Dictionary<string, object> { { "event", "restore_timeout" }, { "attempt", Attempt }, { "stage", stage }, { "role", role }, { "at", DateTime.UtcNow.ToString("o") }, { "pid", Process.GetCurrentProcess().Id }, { "elapsed_ms", elapsedMs }, { "budget_ms", budgetMs }, { "exit_code", LaunchFailureExitCode } };
                        string name = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Attempt + "-" + role + "-" + Process.GetCurrentProcess().Id + ".jsonl";
                        byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(record) + "\n");
                        using (var stream = new FileStream(Path.Combine(directory, name), FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                            stream.Write(bytes, 0, bytes.Length);
                    }
                    catch { }
                });
                thread.IsBackground = true;
                thread.Start();
                thread.Join(250);
            }
            public void Dispose()
            {
                // Restores the value this instance displaced in the constructor.
                diagnostics = previous;
            }
        }

        /// <summary>
        /// Returns true when this call handled the run and exitCode is final. Returns false when
        /// the caller should carry on with normal startup, using args, which the child branch
        /// replaces with the arguments received from the parent.
        /// </summary>
        internal static bool TryDispatch(ref string[] args, out int exitCode)
        {
            exitCode = 0;
            string entry = args.Length == 0 ? "" : args[0];
            // Only the known switches are kept as the recorded entry; anything else is recorded as
            // "lifecycle".
            string diagnosticEntry = entry == ChildSwitch || entry == RestoreChildSwitch || entry == "--setup-apply-payload" || entry == "--setup-open" || entry == "--setup-restore-shell"
                ? entry : "lifecycle";
            // The catch below belongs to this using, so trace is disposed only after a failure has
            // been recorded.
            using (var trace = new LaunchDiagnostics(diagnosticEntry, args))
            try
            {
                if (entry == ChildSwitch)
                {
                    if (args.Length != 2) throw new InvalidOperationException("Invalid installer child arguments");
                    // The child receives its real argument vector from the parent over the pipe.
                    // For example, an "open" request yields {"--open"}.
                    args = AcceptLaunch(args[1], HandshakeTimeoutMs);
                    // A null result is treated as a finished run with exit code 0.
                    if (args == null) { trace.Return(0); return true; }
                    Mark("child.dispatch_ready");
                    // Returning false makes this child process run normal startup with the new
                    // args.
                    return false;
                }
                if (entry == RestoreChildSwitch)
                {
                    long deadline;
                    // The third argument is the UTC tick deadline that Launch wrote; it must parse
                    // as a long.
                    if (args.Length != 3 || !long.TryParse(args[2], out deadline)) throw new InvalidOperationException("Invalid restore child arguments");
                    string pipeName = args[1];
                    // RunRestore enforces the deadline. The delegate returns 0 when AcceptLaunch
                    // finishes the restore handoff without throwing.
                    exitCode = RunRestore(deadline, delegate (RestoreExecution recovery)
                    {
                        AcceptLaunch(pipeName, HandshakeTimeoutMs, recovery);
                        return 0;
                    });
                    return true;
                }
                if (entry == "--setup-restore-shell")
                {
                    // Accepted forms: target and hash, or target, hash, observer pipe name and
                    // tick deadline.
                    if (args.Length != 3 && args.Length != 5) throw new InvalidOperationException("Invalid shell restore arguments");
                    string target = args[1], hash = args[2], observer = args.Length == 5 ? args[3] : null;
                    long timeoutTicks = HandshakeTimeoutMs;
                    // args[4] is an absolute GetTickCount64 value, and subtracting the current
                    // tick count turns timeoutTicks into remaining milliseconds. Example: 1000500
                    // - 1000000 = 500 ms. The result must lie in (0, 30000]. Without an observer
                    // the budget is the full 30000 ms.
                    if (observer != null && (!observer.StartsWith("wake-setup-observer-", StringComparison.Ordinal) || !long.TryParse(args[4], out timeoutTicks) || (timeoutTicks -= (long)GetTickCount64()) <= 0 || timeoutTicks > HandshakeTimeoutMs)) throw new TimeoutException("Expired or invalid Setup restore deadline");
                    // The millisecond budget becomes a UTC tick deadline, and RestoreExecution's
                    // constructor derives the budget back from it.
                    exitCode = RunRestore(DateTime.UtcNow.AddMilliseconds(timeoutTicks).Ticks, delegate (RestoreExecution recovery)
                    {
                        if (observer == null) return Launch("restore", null, target, hash, recovery);
                        Mark("parent.setup_observer");
                        // The restore launch is held until the observer pipe sends byte 1. Any
                        // other byte, or end of stream (-1), aborts it.
                        using (var observerPipe = new NamedPipeClientStream(".", observer, PipeDirection.In))
                        {
                            observerPipe.Connect(recovery.RemainingMs);
                            if (observerPipe.ReadByte() != 1) throw new IOException("Setup observer disconnected");
                            recovery.CheckDeadline();
                            Complete();
                            return Launch("restore", null, target, hash, recovery);
                        }
                    });
                    return true;
                }
                string action, plan;
                bool setup;
                // Arguments that are not a lifecycle entry leave dispatch to normal startup.
                if (!TryReadEntry(args, out action, out plan, out setup)) return false;
                // The public switches relaunch only when this process has the redirection flag
                // set; otherwise they are handled in this process. The Setup-prefixed switches
                // skip this check.
                if (!setup)
                {
                    Mark("recovery.self_identity");
                    using (var selfProcess = ProcessIdentity.Open((uint)Process.GetCurrentProcess().Id))
                        if ((selfProcess.RedirectionFlags & RedirectionTrustEnforced) == 0) return false;
                    Complete();
                }
                // Launch returns 0 for open and resume once the child has acknowledged. For apply
                // and linked-apply it returns the child's exit code.
                exitCode = Launch(action, plan);
                trace.Return(exitCode);
            }
            catch (Exception exception)
            {
                trace.Failure(exception);
                // Any failure maps to the fixed exit code, and the method still returns true so
                // normal startup does not run.
                exitCode = LaunchFailureExitCode;
            }
            return true;
        }

        /// <summary>
        /// Runs two passes. The first decides whether any lifecycle token is present, or whether
        /// args is empty. The second rejects any other token and any duplicates. Examples: {} gives
        /// "resume", {"--open"} gives "open", {"--apply-installer-payload", "--linked-update-plan",
        /// "C:\p.json"} gives "linked-apply", and {"--linked-update-plan=C:\p.json"} gives
        /// "linked-owner". setup is true only for the case-sensitive Setup-prefixed switches.
        /// </summary>
        internal static bool TryReadEntry(string[] args, out string action, out string plan, out bool setup)
        {
            action = "resume"; plan = null; setup = false;
            bool consumedAction = false, openAction = false;
            // An empty argument list counts as a lifecycle entry and resolves to "resume".
            bool templateMode = args.Length == 0;
            foreach (string token in args)
                if (token == "--setup-apply-payload" || token == "--setup-open" || string.Equals(token, "--apply-installer-payload", StringComparison.OrdinalIgnoreCase) || string.Equals(token, "--open", StringComparison.OrdinalIgnoreCase) || string.Equals(token, "--linked-update-plan", StringComparison.OrdinalIgnoreCase) || token.StartsWith("--linked-update-plan=", StringComparison.OrdinalIgnoreCase)) templateMode = true;
            // When no lifecycle token is present, the arguments are left for normal startup
            // untouched.
            if (!templateMode) return false;
            for (int index = 0; index < args.Length; index++)
            {
                string token = args[index];
                if (token == "--setup-apply-payload" || string.Equals(token, "--apply-installer-payload", StringComparison.OrdinalIgnoreCase))
                {
                    // Only one action switch is allowed, so apply and open are mutually exclusive.
                    if (consumedAction || openAction) throw new InvalidOperationException("Duplicate lifecycle action");
                    consumedAction = true;
                    setup = token == "--setup-apply-payload";
                }
                else if (token == "--setup-open" || string.Equals(token, "--open", StringComparison.OrdinalIgnoreCase))
                {
                    if (consumedAction || openAction) throw new InvalidOperationException("Duplicate lifecycle action");
                    openAction = true;
                    setup = token == "--setup-open";
                }
                else if (string.Equals(token, "--linked-update-plan", StringComparison.OrdinalIgnoreCase))
                {
                    // The pre-increment consumes the following token as the plan path. A missing
                    // value, or a second plan, throws.
                    if (plan != null || ++index >= args.Length) throw new InvalidOperationException("Invalid linked plan argument");
                    plan = args[index];
                }
                else if (token.StartsWith("--linked-update-plan=", StringComparison.OrdinalIgnoreCase))
                {
                    if (plan != null) throw new InvalidOperationException("Duplicate linked plan argument");
                    plan = token.Substring("--linked-update-plan=".Length);
                }
                else throw new InvalidOperationException("Invalid lifecycle launch argument");
            }
            if (openAction && plan != null) throw new InvalidOperationException("Open cannot carry a linked plan");
            action = plan == null ? (consumedAction ? "apply" : openAction ? "open" : "resume") : (consumedAction ? "linked-apply" : "linked-owner");
            // Called only to validate the plan path; the returned vector is discarded.
            ActionArguments(action, plan);
            return true;
        }

        /// <summary>
        /// Maps an action to the argument vector the child starts with. A plan path must be rooted
        /// and already in full form, compared case-insensitively, so "C:\x\..\p.json" fails because
        /// GetFullPath turns it into "C:\p.json". It must also contain no quote and no control
        /// character.
        /// </summary>
        internal static string[] ActionArguments(string action, string plan)
        {
            if (action == "linked-apply" || action == "linked-owner")
            {
                if (string.IsNullOrWhiteSpace(plan) || !Path.IsPathRooted(plan) || !string.Equals(Path.GetFullPath(plan), plan, StringComparison.OrdinalIgnoreCase) || plan.IndexOf('"') >= 0)
                    throw new InvalidOperationException("Invalid absolute linked plan path");
                foreach (char value in plan) if (char.IsControl(value)) throw new InvalidOperationException("Invalid linked plan path character");
                return action == "linked-apply"
                    ? new[] { "--apply-installer-payload", "--linked-update-plan", plan }
                    : new[] { "--linked-update-plan", plan };
            }
            // Non-linked actions must not carry a plan.
            if (plan != null) throw new InvalidOperationException("Unexpected linked plan");
            if (action == "apply") return new[] { "--apply-installer-payload" };
            if (action == "open") return new[] { "--open" };
            // Resume starts the child with no arguments.
            if (action == "resume") return new string[] { };
            throw new InvalidOperationException("Invalid installer action");
        }

        private static bool TryPipeId(string name, out Guid id)
        {
            id = Guid.Empty;
            // The suffix must be exactly 32 hex digits with no hyphens or braces ("N" format).
            return name != null && name.StartsWith(PipePrefix, StringComparison.Ordinal) && Guid.TryParseExact(name.Substring(PipePrefix.Length), "N", out id);
        }

        private static void Mark(string stage)
        {
            // Mark, Complete and Call do nothing on a thread that has no diagnostics.
            if (diagnostics != null) diagnostics.Step(stage);
        }

        private static void Complete() { if (diagnostics != null) diagnostics.Complete(); }
        private static void Call(string api, uint pid = 0, uint access = 0, string kind = "none")
        { if (diagnostics != null) diagnostics.Call(api, pid, access, kind); }

        /// <summary>
        /// Full path of this process's main module, used both as the launch target and as the image
        /// that peers must match.
        /// </summary>
        private static string ExecutablePath { get { return Process.GetCurrentProcess().MainModule.FileName; } }

        /// <summary>
        /// Runs the restore work, including DesktopLauncher's COM calls, on a background STA
        /// thread. The calling thread waits only for the remaining budget.
        /// </summary>
        private static int RunRestore(long deadline, Func<RestoreExecution, int> action)
        {
            var recovery = new RestoreExecution(deadline);
            try
            {
                int restoreResult = LaunchFailureExitCode;
                // The thread-static field must be read here and set again inside the worker,
                // otherwise the worker would see null and record nothing.
                var trace = diagnostics;
                Thread restoreThread = new Thread(delegate ()
                {
                    diagnostics = trace;
                    try { restoreResult = action(recovery); }
                    catch (Exception exception) { if (trace != null) trace.Failure(exception); }
                    if (trace != null) trace.Return(restoreResult);
                });
                restoreThread.IsBackground = true;
                restoreThread.SetApartmentState(ApartmentState.STA);
                restoreThread.Start();
                // On timeout the method writes a timeout record, stops any tracked child and exits
                // the whole process with 120. Environment.Exit runs in the finally, so it happens
                // even if StopChild throws.
                if (!restoreThread.Join(recovery.RemainingMs))
                {
                    if (trace != null) trace.Timeout(recovery.BudgetMs);
                    try { recovery.StopChild(); }
                    finally { Environment.Exit(LaunchFailureExitCode); }
                }
                // A worker that finished only after the budget ran out still counts as a failure.
                if (recovery.RemainingMs == 0) restoreResult = LaunchFailureExitCode;
                // Any failure also stops a child that is still running; errors while stopping it
                // are ignored.
                if (restoreResult != 0) { try { recovery.StopChild(); } catch { } }
                return restoreResult;
            }
            finally { recovery.Dispose(); }
        }

        /// <summary>
        /// Parent half of the handshake. Everything is validated before the desktop shell or the
        /// pipe is touched, and the pipe wait starts before the child is launched so the child has
        /// a server to connect to.
        /// </summary>
        private static int Launch(string action, string plan, string restorePath = null, string restoreHash = null, RestoreExecution recovery = null)
        {
            bool restore = action == "restore";
            if (restore) ValidateRestoreTarget(restorePath, restoreHash); else ActionArguments(action, plan);
            bool payloadAction = action == "apply" || action == "linked-apply";
            Mark("parent.desktop");
            using (var desktop = DesktopLauncher.Open())
            {
                Complete();
                // Reuses the diagnostics attempt id so the child's records share it. Without
                // diagnostics a fresh GUID is used.
                string pipeName = PipePrefix + (diagnostics == null ? Guid.NewGuid().ToString("N") : diagnostics.Attempt);
                Mark("parent.pipe_create");
                var pipeSecurity = new PipeSecurity();
                // A protected DACL with no inherited rules: only the current user (full control)
                // and the desktop shell's user (read/write) can open the pipe.
                pipeSecurity.SetAccessRuleProtection(true, false);
                SecurityIdentifier current = WindowsIdentity.GetCurrent().User;
                if (diagnostics != null) diagnostics.Remember("desktop_baseline", new Dictionary<string, object> { { "desktop_pid", desktop.Process.Pid }, { "desktop_session", desktop.Process.SessionId }, { "desktop_elevated", desktop.Process.Elevated }, { "same_user", current.Equals(desktop.Process.User) } });
                pipeSecurity.AddAccessRule(new PipeAccessRule(current, PipeAccessRights.FullControl, AccessControlType.Allow));
                pipeSecurity.AddAccessRule(new PipeAccessRule(desktop.Process.User, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                // maxNumberOfServerInstances is 1, so only one client can connect to this pipe
                // name.
                using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 8192, 8192, pipeSecurity))
                {
                    IAsyncResult connection = pipe.BeginWaitForConnection(null, null);
                    Complete();
                    Mark("parent.explorer_launch");
                    // Produces "--installer-user-child wake-setup-<id>", or
                    // "--installer-restore-child wake-setup-<id> <deadline ticks>" for a restore.
                    desktop.Start(ExecutablePath, recovery == null ? ChildSwitch + " " + pipeName : RestoreChildSwitch + " " + pipeName + " " + recovery.Deadline);
                    Complete();
                    Mark("parent.pipe_connect");
                    using (connection.AsyncWaitHandle)
                    {
                        // A child that does not connect within 30 s aborts the launch with a
                        // TimeoutException.
                        if (!connection.AsyncWaitHandle.WaitOne(HandshakeTimeoutMs)) throw new TimeoutException("Desktop launch did not connect");
                        pipe.EndWaitForConnection(connection);
                    }
                    Complete();
                    Call("GetNamedPipeClientProcessId"); uint childPid;
                    // The pid of the client actually connected to the pipe is what gets verified,
                    // not a pid reported by the shell.
                    if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out childPid)) ThrowWin32();
                    Complete();
                    Mark("parent.child_identity");
                    using (var child = ProcessIdentity.Open(childPid))
                    {
                        Mark("parent.child_validate");
                        // The child must run this same executable, with the desktop shell's user,
                        // session and elevation and with the redirection flag clear.
                        child.RequireSameExecutable(ExecutablePath);
                        child.RequireDesktopBaseline(desktop.Process.User, desktop.Process.SessionId, desktop.Process.Elevated);
                        // For restore runs, a duplicate of the verified handle is kept so
                        // RunRestore can stop the child on timeout or failure.
                        if (recovery != null) recovery.TrackChild(child.Handle);
                        Complete();
                        var request = new Dictionary<string, string> { { "action", action } };
                        if (restore)
                        {
                            // Restore and linked-plan requests are sent only when the parent and
                            // the desktop shell run as the same user.
                            if (!current.Equals(desktop.Process.User)) throw new InvalidOperationException("Shell restore user differs from desktop user");
                            request["restorePath"] = restorePath; request["restoreHash"] = restoreHash;
                        }
                        if (plan != null)
                        {
                            if (!current.Equals(desktop.Process.User)) throw new InvalidOperationException("Linked update user differs from desktop user");
                            request["plan"] = plan;
                        }
                        // Every listed name is sent when the users match, with null for unset
                        // variables. The child passes each value to SetEnvironmentVariable, and a
                        // null value removes that variable there.
                        if (current.Equals(desktop.Process.User))
                            foreach (string name in EnvironmentOverrides)
                            {
                                string value = Environment.GetEnvironmentVariable(name);
                                // Path variables are trimmed and resolved against the parent's
                                // current directory, so a relative " certs\ca.pem" arrives as an
                                // absolute path.
                                request[name] = IsPathOverride(name) && !string.IsNullOrWhiteSpace(value) ? Path.GetFullPath(value.Trim()) : value;
                            }
                        Mark("parent.authorize");
                        // A restore whose deadline has already passed is abandoned before the
                        // request is sent.
                        if (recovery != null) recovery.CheckDeadline();
                        WriteMessage(pipe, new JavaScriptSerializer().Serialize(request));
                        Complete();
                        Mark("parent.acknowledgement");
                        string acknowledgement = ReadMessage(pipe, HandshakeTimeoutMs);
                        // The child writes "ready" only after it has validated the request and
                        // applied its environment.
                        if (acknowledgement != "ready") throw new InvalidOperationException("Invalid desktop launch acknowledgement");
                        Complete();
                        // Open and resume finish once acknowledged, without waiting for the child
                        // to exit.
                        if (!payloadAction && !restore) return 0;
                        Mark("parent.payload_exit");
                        // Waits without a limit for the child to exit; a return of 0 means the
                        // handle was signalled. For restore runs, RunRestore's Join bounds the
                        // whole wait.
                        Call("WaitForSingleObject", childPid); if (WaitForSingleObject(child.Handle, unchecked((uint)-1)) != 0) ThrowWin32();
                        Complete();
                        Call("GetExitCodeProcess", childPid);
                        uint exitCode; if (!GetExitCodeProcess(child.Handle, out exitCode)) ThrowWin32();
                        Complete();
                        // The unsigned exit code is reinterpreted as an int, so large values come
                        // out negative.
                        return (int)exitCode;
                    }
                }
            }
        }

        internal static string[] AcceptLaunch(string pipeName, int timeoutMs) { return AcceptLaunch(pipeName, timeoutMs, null); }

        /// <summary>
        /// Child half of the handshake. The child checks its own identity against the desktop shell
        /// before connecting. It then rejects the request unless every key is known, and only after
        /// that changes its environment and acknowledges.
        /// </summary>
        private static string[] AcceptLaunch(string pipeName, int timeoutMs, RestoreExecution recovery)
        {
            Mark("child.validate_arguments");
            Guid pipeId;
            if (!TryPipeId(pipeName, out pipeId)) throw new InvalidOperationException("Invalid installer pipe name");
            Complete();
            Mark("child.self_identity");
            using (var process = ProcessIdentity.Open((uint)Process.GetCurrentProcess().Id))
            {
                Mark("child.desktop");
                // Opens its own DesktopLauncher to learn whether the shell is elevated. This
                // process must match that elevation, the current user and session, and have the
                // redirection flag clear.
                bool shellElevated = DesktopShellElevated();
                Mark("child.self_validate");
                process.RequireDesktopBaseline(WindowsIdentity.GetCurrent().User, Process.GetCurrentProcess().SessionId, shellElevated);
                Complete();
                Mark("child.pipe_connect");
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    pipe.Connect(timeoutMs); Complete();
                    Call("GetNamedPipeServerProcessId");
                    uint parentPid;
                    if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out parentPid)) ThrowWin32();
                    Complete();
                    Mark("child.parent_identity");
                    // The parent is opened without reading its token, so only its image and
                    // session are checked.
                    using (var parent = ProcessIdentity.Open(parentPid, false))
                    {
                        Mark("child.parent_validate");
                        parent.RequireSameExecutable(ExecutablePath);
                        if (parent.SessionId != process.SessionId) throw new InvalidOperationException("Installer is in another desktop session");
                        Complete();
                    }
                    Mark("child.request_read");
                    var request = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(ReadMessage(pipe, timeoutMs));
                    Complete();
                    Mark("child.request_validate");
                    string action;
                    if (request == null || !request.TryGetValue("action", out action)) throw new InvalidOperationException("Invalid installer action");
                    string plan;
                    request.TryGetValue("plan", out plan);
                    // A "plan" key that is present with a null value is rejected, while an absent
                    // key means no plan.
                    if (request.ContainsKey("plan") && plan == null) throw new InvalidOperationException("Invalid linked plan");
                    bool restore = action == "restore";
                    // The restore switch accepts only a restore request, and the plain child
                    // switch never accepts one.
                    if (restore != (recovery != null)) throw new InvalidOperationException("Installer recovery entry mismatch");
                    string target = null, hash = null; string[] applyArguments = null;
                    if (restore)
                    {
                        if (request.ContainsKey("plan") || !request.TryGetValue("restorePath", out target) || !request.TryGetValue("restoreHash", out hash)) throw new InvalidOperationException("Invalid shell restore request");
                        ValidateRestoreTarget(target, hash);
                    }
                    else applyArguments = ActionArguments(action, plan);
                    // First pass: any key outside the fixed keys and EnvironmentOverrides throws
                    // before any variable has been changed.
                    foreach (var pair in request)
                        if (pair.Key != "action" && pair.Key != "plan" && !(restore && (pair.Key == "restorePath" || pair.Key == "restoreHash")) &&
                            Array.IndexOf(EnvironmentOverrides, pair.Key) < 0)
                            throw new InvalidOperationException("Invalid installer environment key");

                    Complete();
                    Mark("child.environment_apply");
                    // Second pass applies every remaining key as an environment variable, removing
                    // it when the value is null.
                    foreach (var pair in request)
                        if (pair.Key != "action" && pair.Key != "plan" && !(restore && (pair.Key == "restorePath" || pair.Key == "restoreHash")))
                            Environment.SetEnvironmentVariable(pair.Key, pair.Value);
                    Complete();
                    Mark("child.acknowledgement");
                    WriteMessage(pipe, "ready");
                    Complete();
                    if (restore)
                    {
                        Mark("child.restore_launch");
                        recovery.CheckDeadline();
                        // The restored shell is started directly rather than through the shell,
                        // with no window and with its own folder as the working directory.
                        using (var restored = Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(target) }))
                        {
                            using (var restoredProcess = ProcessIdentity.Open((uint)restored.Id))
                            {
                                // The restored process must have the target image and match this
                                // child's user, session and elevation. It must also have the
                                // redirection flag clear and still be running.
                                ValidateRestoredProcess(restoredProcess, target, process);
                                // A 250 ms wait must time out (0x102), which confirms the restored
                                // shell did not exit immediately.
                                if (WaitForSingleObject(restoredProcess.Handle, 250) != 0x102) throw new InvalidOperationException("Restored shell exited during handoff");
                                recovery.CheckDeadline();
                            }
                        }
                        Complete();
                        // A restore returns null rather than an argument vector.
                        return null;
                    }
                    // Argument vector for this child's normal startup, as produced by
                    // ActionArguments.
                    return applyArguments;
                }
            }
        }

        /// <summary>
        /// The target must be an absolute path already in full form, with the same file name as
        /// this executable, inside a folder named "installer". It must not be this executable
        /// itself, and the hash must be exactly 64 hex digits. Example: "D:\App\installer\&lt;same
        /// file name&gt;" passes the path checks.
        /// </summary>
        internal static void ValidateRestoreTarget(string target, string hash)
        {
            if (string.IsNullOrWhiteSpace(target) || !Path.IsPathRooted(target) ||
                !string.Equals(Path.GetFullPath(target), target, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFileName(target), Path.GetFileName(ExecutablePath), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFileName(Path.GetDirectoryName(target)), "installer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(target, ExecutablePath, StringComparison.OrdinalIgnoreCase) || hash == null || !Regex.IsMatch(hash, @"\A[0-9a-fA-F]{64}\z"))
                throw new InvalidOperationException("Invalid restored shell target");
            // BitConverter gives "AB-CD-..."; removing the hyphens leaves 64 hex digits, which are
            // compared case-insensitively with the supplied hash.
            using (var stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Restored shell hash mismatch");
        }

        /// <summary>
        /// The restored shell is held to the same user, session and elevation as the child that
        /// started it.
        /// </summary>
        internal static void ValidateRestoredProcess(ProcessIdentity process, string target, ProcessIdentity desktop)
        {
            process.RequireSameExecutable(target);
            process.RequireDesktopBaseline(desktop.User, desktop.SessionId, desktop.Elevated);
            // A zero-length wait that returns 0x102 means the process handle is not signalled, so
            // the process is still running.
            if (WaitForSingleObject(process.Handle, 0) != 0x102) throw new InvalidOperationException("Restored shell is not running");
        }

        internal static bool DesktopShellElevated()
        {
            // The whole COM chain is opened and released just to read the shell process's
            // elevation.
            using (var desktop = DesktopLauncher.Open()) return desktop.Process.Elevated;
        }

        /// <summary>
        /// The three variables whose values are file or directory paths; Launch makes their values
        /// absolute before sending them.
        /// </summary>
        private static bool IsPathOverride(string name)
        {
            return name == "CYTEZO_HOME" || name == "GALRINOR_PERSONAL_ACCESS_TOKEN_FILE" ||
                name == "NODE_EXTRA_CA_CERTS";
        }

        /// <summary>
        /// Tracks a restore budget in milliseconds and at most one child handle. StopChild marks it
        /// cancelled, and every later CheckDeadline then throws.
        /// </summary>
        private sealed class RestoreExecution : IDisposable
        {
            internal readonly long Deadline;
            private readonly int budgetMs;
            private IntPtr child;
            private bool cancelled;
            private readonly Stopwatch elapsed = Stopwatch.StartNew();
            private readonly object sync = new object();
            internal RestoreExecution(long deadline)
            {
                // Example: a deadline 12 s ahead gives 12000. Values of 0 or less, or over 30000,
                // are rejected.
                long remaining = (deadline - DateTime.UtcNow.Ticks) / TimeSpan.TicksPerMillisecond;
                if (remaining <= 0 || remaining > HandshakeTimeoutMs) throw new InvalidOperationException("Expired or invalid restore deadline");
                Deadline = deadline;
                budgetMs = (int)remaining;
            }
            /// <summary>
            /// Counted from a stopwatch started at construction, so later wall-clock changes do not
            /// shift it. Example: budget 12000 and 12500 ms elapsed gives 0.
            /// </summary>
            internal int RemainingMs { get { return Math.Max(0, budgetMs - (int)elapsed.ElapsedMilliseconds); } }
            internal int BudgetMs { get { return budgetMs; } }
            internal void CheckDeadline()
            {
                lock (sync)
                    if (cancelled || RemainingMs == 0) throw new TimeoutException("Shell restore deadline elapsed");
            }
            internal void TrackChild(IntPtr verifiedHandle)
            {
                lock (sync)
                {
                    // The lock is re-entrant, so CheckDeadline can take it again. An expired or
                    // cancelled run refuses to track a new child.
                    CheckDeadline();
                    // The duplicate belongs to this object, so it outlives the ProcessIdentity
                    // whose handle Launch disposes.
                    if (!DuplicateHandle(GetCurrentProcess(), verifiedHandle, GetCurrentProcess(), out child, 0, false, 2)) ThrowWin32();
                }
            }
            internal void StopChild()
            {
                IntPtr held;
                // The handle is swapped out under the lock, so only one caller closes it, and
                // cancelled stops any later TrackChild.
                lock (sync) { cancelled = true; held = child; child = IntPtr.Zero; }
                if (held == IntPtr.Zero) return;
                try
                {
                    // A child that has already exited is left alone.
                    if (WaitForSingleObject(held, 0) != 0x102) return;
                    // Opens a separate handle by pid for termination. A failed open ends the
                    // attempt quietly.
                    IntPtr termination = OpenProcess(0x00100001, false, GetProcessId(held));
                    if (termination == IntPtr.Zero) return;
                    // After a successful termination it waits up to 4750 ms for the process to
                    // exit.
                    try { if (TerminateProcess(termination, LaunchFailureExitCode)) WaitForSingleObject(termination, 4750); }
                    finally { CloseHandle(termination); }
                }
                finally { CloseHandle(held); }
            }
            public void Dispose()
            {
                lock (sync) { if (child != IntPtr.Zero) CloseHandle(child); child = IntPtr.Zero; }
            }
        }

        /// <summary>
        /// Snapshot of one process: an open handle, image path, session and, when the token is
        /// read, user, elevation and redirection flags. Dispose closes the handle.
        /// </summary>
        internal sealed class ProcessIdentity : IDisposable
        {
            internal IntPtr Handle;
            internal uint Pid;
            internal SecurityIdentifier User;
            internal int SessionId;
            internal bool Elevated;
            internal uint RedirectionFlags;
            private string image;
            /// <summary>
            /// Each native step is recorded through Call and Complete. With readToken false, only
            /// the handle, image and session are filled. Any failure records the exception, closes
            /// the handle and rethrows.
            /// </summary>
            internal static ProcessIdentity Open(uint pid, bool readToken = true)
            {
                var result = new ProcessIdentity();
                result.Pid = pid;
                try
                {
                    uint access = readToken
                        ? (uint)(0x00100000 | 0x00001000 | 0x00000400) : 0x00001000;
                    Call("OpenProcess", pid, access, "process"); result.Handle = OpenProcess(access, false, pid);
                    if (result.Handle == IntPtr.Zero) ThrowWin32();
                    Complete();
                    // The buffer holds 32768 characters, and size goes in as the capacity and
                    // comes back as the length written.
                    StringBuilder buffer = new StringBuilder(32768);
                    uint size = (uint)buffer.Capacity;
                    Call("QueryFullProcessImageName", pid, access, "process");
                    if (!QueryFullProcessImageName(result.Handle, 0, buffer, ref size)) ThrowWin32();
                    Complete();
                    result.image = buffer.ToString();
                    Call("ProcessIdToSessionId", pid); uint session;
                    // The session is looked up by pid rather than through the handle.
                    if (!ProcessIdToSessionId(pid, out session)) ThrowWin32();
                    Complete();
                    result.SessionId = (int)session;
                    if (!readToken) return result;
                    Call("GetProcessMitigationPolicy", pid, access, "process"); uint flags;
                    // Error 87 (invalid parameter) is recorded as "policy_unsupported" and treated
                    // as flags 0; any other error throws.
                    if (!GetProcessMitigationPolicy(result.Handle, ProcessRedirectionTrustPolicy, out flags, (UIntPtr)4))
                    {
                        int policyError = Marshal.GetLastWin32Error();
                        if (policyError != 87) ThrowWin32(policyError);
                        if (diagnostics != null) diagnostics.Remember("policy_unsupported", new Dictionary<string, object> { { "native_error", policyError }, { "policy", ProcessRedirectionTrustPolicy } });
                        flags = 0;
                    }
                    result.RedirectionFlags = flags;
                    Complete();
                    Call("OpenProcessToken", pid, 0x00000008, "token"); IntPtr token;
                    if (!OpenProcessToken(result.Handle, 0x00000008, out token)) ThrowWin32();
                    Complete();
                    try
                    {
                        // The user SID is taken from the process token. The WindowsIdentity is
                        // disposed, and the token is closed in the finally.
                        Call("WindowsIdentity", pid, 0x00000008, "token"); using (var identity = new WindowsIdentity(token)) result.User = identity.User;
                        Complete();
                        Call("GetTokenInformation", pid, 0x00000008, "token"); uint elevation, returned;
                        if (!GetTokenInformation(token, TokenElevation, out elevation, 4, out returned)) ThrowWin32();
                        Complete();
                        result.Elevated = elevation != 0;
                    }
                    finally { CloseHandle(token); }
                    if (diagnostics != null) diagnostics.Remember("identity", new Dictionary<string, object> { { "target_pid", pid }, { "target_session", result.SessionId }, { "target_elevated", result.Elevated }, { "redirection_flags", result.RedirectionFlags } });
                    return result;
                }
                catch (Exception exception)
                {
                    if (diagnostics != null) diagnostics.Failure(exception);
                    result.Dispose();
                    throw;
                }
            }
            /// <summary>
            /// Compares full paths case-insensitively and records the result before throwing on a
            /// mismatch.
            /// </summary>
            internal void RequireSameExecutable(string expected)
            {
                bool matches = string.Equals(Path.GetFullPath(image), Path.GetFullPath(expected),
                    StringComparison.OrdinalIgnoreCase);
                if (diagnostics != null) diagnostics.Remember("executable_validation", new Dictionary<string, object> { { "validated_pid", Pid }, { "executable_match", matches } });
                if (!matches)
                    throw new InvalidOperationException("Installer peer executable mismatch");
            }
            /// <summary>
            /// All four conditions must hold: same user, same session, same elevation and the
            /// redirection bit clear. The comparison is recorded first.
            /// </summary>
            internal void RequireDesktopBaseline(SecurityIdentifier user, int session, bool shellElevated)
            {
                if (diagnostics != null) diagnostics.Remember("desktop_validation", new Dictionary<string, object> { { "validated_pid", Pid }, { "same_user", User.Equals(user) }, { "same_session", SessionId == session }, { "same_elevation", Elevated == shellElevated }, { "redirection_flags", RedirectionFlags } });
                if (!User.Equals(user) || SessionId != session || Elevated != shellElevated ||
                    (RedirectionFlags & RedirectionTrustEnforced) != 0) throw new InvalidOperationException("Desktop launch has an incompatible user, elevation or redirection policy");
            }
            internal void RequireSameSession(int session)
            {
                if (SessionId != session) throw new InvalidOperationException("Desktop launch is in another desktop session");
            }
            internal void RequireUnredirected()
            {
                if ((RedirectionFlags & RedirectionTrustEnforced) != 0)
                    throw new InvalidOperationException("Desktop launch has an incompatible redirection policy");
            }
            public void Dispose()
            {
                if (Handle != IntPtr.Zero) { CloseHandle(Handle); Handle = IntPtr.Zero; }
            }
        }

        /// <summary>
        /// Reaches the desktop's shell automation object through COM. It finds the desktop window
        /// from the shell-window list and confirms that the window's process is the shell window's
        /// process. It also checks that this process is in the current session with the redirection
        /// flag clear. Start then launches programs through that object, and Launch verifies that
        /// the resulting child has the shell's user, session and elevation.
        /// </summary>
        private sealed class DesktopLauncher : IDisposable
        {
            internal ProcessIdentity Process;
            private object windows, desktop, browser, background, shell;
            private IShellView view;
            internal static DesktopLauncher Open()
            {
                var result = new DesktopLauncher();
                try
                {
                    Call("CoCreateInstance.ShellWindows"); result.windows = Activator.CreateInstance(
                        Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")));
                    Complete();
                    object location = 0, empty = null; int hwnd;
                    Call("FindWindowSW"); result.desktop = ((dynamic)result.windows).FindWindowSW(ref location, ref empty, 8, out hwnd, 1);
                    // A null result means there is no interactive desktop, for example in a
                    // session without Explorer running.
                    if (result.desktop == null) throw new InvalidOperationException("No interactive Explorer desktop");
                    Complete();
                    uint shellWindowPid, nativeFallbackPid;
                    Call("GetWindowThreadProcessId"); GetWindowThreadProcessId(new IntPtr(hwnd), out shellWindowPid);
                    GetWindowThreadProcessId(GetShellWindow(), out nativeFallbackPid);
                    // The pid behind the found window must be non-zero and equal the pid behind
                    // GetShellWindow.
                    if (shellWindowPid == 0 || shellWindowPid != nativeFallbackPid)
                        throw new InvalidOperationException("Desktop Explorer identity mismatch");
                    Complete();
                    result.Process = ProcessIdentity.Open(shellWindowPid);
                    Call("ValidateDesktopIdentity", shellWindowPid);
                    result.Process.RequireSameSession(System.Diagnostics.Process.GetCurrentProcess().SessionId);
                    result.Process.RequireUnredirected();
                    Complete();
                    Guid serviceId = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
                    Guid browserId = typeof(IShellBrowser).GUID;
                    Call("QueryService", shellWindowPid);
                    // Each COM step throws on a failure HRESULT, and the catch below then releases
                    // whatever was already acquired.
                    Marshal.ThrowExceptionForHR(((IServiceProvider)result.desktop).QueryService(ref serviceId, ref browserId, out result.browser));
                    Complete();
                    Call("QueryActiveShellView", shellWindowPid);
                    Marshal.ThrowExceptionForHR(((IShellBrowser)result.browser).QueryActiveShellView(out result.view));
                    Complete();
                    Guid item = new Guid("00020400-0000-0000-C000-000000000046");
                    Call("GetItemObject", shellWindowPid);
                    Marshal.ThrowExceptionForHR(result.view.GetItemObject(0, ref item, out result.background));
                    Complete();
                    Call("Shell.Application", shellWindowPid);
                    result.shell = result.background.GetType().InvokeMember("Application",
                        BindingFlags.GetProperty, null, result.background, new object[] { });
                    Complete();
                    return result;
                }
                catch (Exception exception)
                {
                    if (diagnostics != null) diagnostics.Failure(exception);
                    result.Dispose();
                    throw;
                }
            }
            internal void Start(string executable, string arguments)
            {
                // Arguments are file, parameters, working directory (the executable's folder),
                // verb "open" and show flag 0.
                Call("ShellExecute", Process.Pid); shell.GetType().InvokeMember("ShellExecute",
                    BindingFlags.InvokeMethod | BindingFlags.IgnoreReturn,
                    null, shell, new object[] { executable, arguments, Path.GetDirectoryName(executable), "open", 0 });
            }
            public void Dispose()
            {
                // Releases the COM objects in reverse order of acquisition, skipping any that were
                // never obtained, then closes the shell's process handle.
                foreach (object value in new[] { shell, background, view, browser, desktop, windows })
                    if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
                if (Process != null) Process.Dispose();
            }
        }

        /// <summary>
        /// Declared by hand so that QueryService returns its HRESULT (PreserveSig) instead of
        /// throwing.
        /// </summary>
        [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IServiceProvider
        {
            [PreserveSig]
            int QueryService(ref Guid service, ref Guid iid,
                [MarshalAs(UnmanagedType.Interface)] out object value);
        }

        [ComImport, Guid("000214E2-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBrowser
        {
            /// <summary>
            /// Placeholder members keep the vtable slots in declaration order, so
            /// QueryActiveShellView maps to the right slot. Removing or reordering them would call
            /// the wrong method.
            /// </summary>
            void GetWindow(); void ContextSensitiveHelp(); void InsertMenusSB(); void SetMenuSB();
            void RemoveMenusSB(); void SetStatusTextSB(); void EnableModelessSB(); void TranslateAcceleratorSB();
            void BrowseObject(); void GetViewStateStream(); void GetControlWindow(); void SendControlMsg();
            [PreserveSig] int QueryActiveShellView(out IShellView view);
        }

        [ComImport, Guid("000214E3-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellView
        {
            /// <summary>
            /// As in IShellBrowser, these placeholders fix GetItemObject's slot position.
            /// </summary>
            void GetWindow(); void ContextSensitiveHelp(); void TranslateAccelerator(); void EnableModeless();
            void UIActivate(); void Refresh(); void CreateViewWindow(); void DestroyViewWindow(); void GetCurrentInfo();
            void AddPropertySheetPages(); void SaveViewState(); void SelectItem();
            [PreserveSig] int GetItemObject(uint item, ref Guid iid,
                [MarshalAs(UnmanagedType.Interface)] out object value);
        }

        /// <summary>
        /// Layout passed to RtlGetVersion, whose Size field must be set before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeVersion
        {
            internal uint Size, Major, Minor, Build, Platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string ServicePack;
        }

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern int RtlGetVersion(ref NativeVersion version);
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        /// <summary>
        /// Source of the tick count that the observer deadline argument is measured against.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
        [DllImport("kernel32.dll")] private static extern uint GetProcessId(IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr source,
            IntPtr targetProcess, out IntPtr target, uint access, bool inherit, uint options);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags,
            StringBuilder image, ref uint length);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(uint pid, out uint session);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessMitigationPolicy(IntPtr process, int policy, out uint flags, UIntPtr size);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int type, out uint data, uint length, out uint returned);
        /// <summary>
        /// Gives the pid of the process on the other end of the pipe, which each side then opens
        /// and validates.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);
        [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

        /// <summary>
        /// Frames a message as a 4-byte length in machine byte order followed by UTF-8 bytes. For
        /// example, "ready" becomes 4 + 5 = 9 bytes. Payloads over 65536 bytes throw, and the write
        /// must finish within 30 s.
        /// </summary>
        private static void WriteMessage(Stream stream, string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            if (payload.Length > 65536) throw new InvalidOperationException("Installer message exceeds limit");
            byte[] message = new byte[4 + payload.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, message, 0, 4);
            Buffer.BlockCopy(payload, 0, message, 4, payload.Length);
            IAsyncResult write = stream.BeginWrite(message, 0, message.Length, null, null);
            using (write.AsyncWaitHandle)
            {
                if (!write.AsyncWaitHandle.WaitOne(HandshakeTimeoutMs)) throw new TimeoutException("Installer handshake write timed out");
                stream.EndWrite(write);
            }
        }

        /// <summary>
        /// One stopwatch covers both the length header and the body, so timeoutMs bounds the whole
        /// message.
        /// </summary>
        private static string ReadMessage(Stream stream, int timeoutMs)
        {
            Stopwatch deadline = Stopwatch.StartNew();
            byte[] lengthBytes = ReadBytes(stream, 4, deadline, timeoutMs);
            int length = BitConverter.ToInt32(lengthBytes, 0);
            // Lengths outside [0, 65536] throw before any buffer is allocated.
            if (length < 0 || length > 65536) throw new InvalidOperationException("Invalid installer message length");
            return Encoding.UTF8.GetString(ReadBytes(stream, length, deadline, timeoutMs));
        }

        /// <summary>
        /// Loops over partial reads until length bytes arrive. A length of 0 returns an empty array
        /// without reading.
        /// </summary>
        private static byte[] ReadBytes(Stream stream, int length, Stopwatch deadline, int timeoutMs)
        {
            byte[] payload = new byte[length]; int offset = 0;
            while (offset < length)
            {
                IAsyncResult read = stream.BeginRead(payload, offset, length - offset, null, null);
                using (read.AsyncWaitHandle)
                {
                    int remaining = Math.Max(0, timeoutMs - (int)deadline.ElapsedMilliseconds);
                    // Once the budget is used up, remaining is 0 and the wait only polls, so a
                    // read that is not yet complete throws.
                    if (!read.AsyncWaitHandle.WaitOne(remaining)) throw new TimeoutException("Installer handshake timed out");
                    int count = stream.EndRead(read);
                    // A read of zero bytes means the peer closed the pipe.
                    if (count == 0) throw new EndOfStreamException("Installer handshake disconnected");
                    offset += count;
                }
            }
            return payload;
        }

        /// <summary>
        /// Reads the last error immediately after the failing call, before other calls can
        /// overwrite it.
        /// </summary>
        private static void ThrowWin32() { ThrowWin32(Marshal.GetLastWin32Error()); }
        private static void ThrowWin32(int code)
        {
            // Records the failure on the current thread's diagnostics before throwing, and the
            // catches higher up then find that record already written.
            Win32Exception exception = new Win32Exception(code);
            if (diagnostics != null) diagnostics.Failure(exception);
            throw exception;
        }
    }
}
