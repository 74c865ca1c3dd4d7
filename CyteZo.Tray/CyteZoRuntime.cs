/*
 * Controls a local daemon runtime from the tray. Paths come from configuration and the
 * environment, the bootstrapper and the runtime executable run as hidden child processes, and the
 * daemon is located by probing loopback health ports. A watchdog restarts an unhealthy daemon
 * within a bounded attempt budget, keeping its counters and timers in instance fields that carry
 * over between repeated calls. Before touching the daemon, many paths consult file-based
 * coordination with other processes (the handoff lock/owner/attempt files, the pending-update
 * backup journal and the linked-update executor ticket), and they return failure when that
 * evidence is unreadable or changing. Linked-update methods exchange JSON result files between a
 * launching tray and a persistent owner tray.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyteZo.Tray
{
    /// <summary>
    /// Holds one runtime home's resolved paths plus the watchdog and handoff observation state. No
    /// member takes a lock, so the mutable fields below are plain instance state that is read and
    /// written across calls.
    /// </summary>
    internal sealed class CyteZoRuntime
    {
        /// <summary>
        /// Per-user Run key. LaunchAtLoginEnabled reads, and SetLaunchAtLogin writes, a value under
        /// it whose name comes from runtimeConfig.
        /// </summary>
        private const string LaunchAtLoginRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Marker in the run directory. Once it exists, EnsureDefaultLaunchAtLogin returns
        /// immediately, so the default is applied at most once per runtime home.
        /// </summary>
        private const string LaunchAtLoginDefaultMarkerFile = "windows-tray-launch-at-login-defaulted";
        /// <summary>
        /// Marker holding the tray executable path. PersistDesktopInstallMetadata writes it, and
        /// RuntimeMarkerOwnedByCurrentTray compares it with the running executable before the
        /// watchdog may stop or start anything.
        /// </summary>
        private const string TrayPathMarkerFile = "windows-tray-path";
        /// <summary>
        /// Environment variable that ApplyEnvironment fills with CurrentUICulture.Name for every
        /// child process, when that name is not blank.
        /// </summary>
        private const string WindowsUiLanguageEnvironment = "CYTEZO_WINDOWS_UI_LANGUAGE";
        /// <summary>
        /// Number of consecutive ports, starting at DefaultDaemonPort, appended to the probe list.
        /// With a default of 4000 the list would gain 4000 through 4009 after the recorded ports.
        /// </summary>
        private const int DaemonPortAttempts = 10;
        /// <summary>
        /// Default per-port health probe timeout. With three recorded ports plus ten defaults, a
        /// full miss costs at most about 13 × 400 ms ≈ 5.2 s.
        /// </summary>
        private const int DaemonProbeTimeoutMs = 400;
        /// <summary>
        /// Two-minute limit used by WaitForHealth after a start, and as the timeout for restart and
        /// activation commands.
        /// </summary>
        private const int DaemonStartupTimeoutMs = 120000;
        /// <summary>
        /// Five-second limit shared by the watchdog health probe (spent across all ports), the
        /// deep-link POST, the sidecar probe, and the waits after a timed-out child is killed.
        /// </summary>
        private const int WatchdogProbeTimeoutMs = 5000;
        /// <summary>
        /// Timeout for the user-initiated stop command; RunProcess kills the process tree and
        /// reports exit code 124 after it.
        /// </summary>
        private const int StopCommandTimeoutMs = 60000;
        /// <summary>
        /// The watchdog makes at most three recovery attempts. The counter returns to zero only
        /// through ResetDaemonWatchdogRecovery, which runs on a healthy probe or an explicit user
        /// action.
        /// </summary>
        private const int WatchdogRecoveryMaxAttempts = 3;
        /// <summary>
        /// Five-minute cooldown between attempts. Its start is stamped before an attempt does any
        /// work, so a failed attempt still delays the next one.
        /// </summary>
        private const int WatchdogRecoveryCooldownMs = 300000;
        /// <summary>
        /// Ten-second limit for taskkill runs, graceful stops, status queries and the poll that
        /// waits for owners to exit.
        /// </summary>
        private const int WatchdogOwnerTerminationTimeoutMs = 10000;
        /// <summary>
        /// Grace for a live verified owner whose metadata is published but whose health endpoint is
        /// not answering yet; see OwnerReadinessGraceElapsed.
        /// </summary>
        private const int WatchdogOwnerReadinessGraceMs = 120000;
        /// <summary>
        /// Longer grace (ten minutes) for a verified owner that has not yet published
        /// daemon.info.json with its own pid.
        /// </summary>
        private const int WatchdogOwnerBootGraceMs = 600000;
        /// <summary>
        /// Two-minute grace shared by provisional handoff attempt files, unreadable attempt
        /// timestamps, and unverifiable committed tuples before any of them may be reaped.
        /// </summary>
        private const int HandoffProvisionalIdentityGraceMs = 120000;
        /// <summary>
        /// Receipt in the bin root that lets a recovered runtime without .installed-version count
        /// as known good; written by PublishAbsentInstalledVersionRecoveryReceipt and checked each
        /// watchdog tick.
        /// </summary>
        private const string AbsentInstalledVersionRecoveryReceiptName = ".installed-version.absent-recovery-receipt";
        /// <summary>
        /// Returned by RunBootstrapper when PrepareRuntimeForPayloadApplication refuses and the
        /// refusal did not set InstallerRepairRequired.
        /// </summary>
        private const int PayloadOwnerVerificationFailureExitCode = 126;
        /// <summary>
        /// Returned instead of running the bootstrapper while a linked-update plan file exists or a
        /// restart handoff owns the runtime.
        /// </summary>
        public const int BootstrapDeferredForHandoffExitCode = 125;
        /// <summary>
        /// Returned by RunBootstrapper when an ordinary payload application found an interrupted
        /// update it could not recover.
        /// </summary>
        internal const int InstallerRepairRequiredExitCode = 129;
        internal const int InstallerPathNoticeExitCode = 130;
        /// <summary>
        /// Masks key/value secrets. Group 1 is the boundary and group 2 a name ending in token,
        /// password or secret with optional dash- or underscore-joined prefixes; the value may be
        /// quoted or a bare run. Trace: " api_token: abc" becomes " api_token=&lt;redacted&gt;",
        /// with the colon normalized to "=".
        /// </summary>
        private const string DiagnosticSecretAssignmentPattern = @"(^|[^A-Za-z0-9])((?:[A-Za-z0-9]+[-_])*(?:token|password|secret))\s*[:=]\s*(?:""[^""]*""|'[^']*'|\S+)";
        /// <summary>
        /// Masks secret command-line options. Trace: " --db-password xyz" keeps group 1 (" ") and
        /// group 2 ("--db-password") and becomes " --db-password &lt;redacted&gt;".
        /// </summary>
        private const string DiagnosticSecretOptionPattern = @"(^|\s)(--(?:[A-Za-z0-9]+[-_])*(?:token|password|secret))\s+(?:""[^""]*""|'[^']*'|\S+)";
        /// <summary>
        /// File name of the capability record written into the run directory by
        /// PublishNativeShellCapability.
        /// </summary>
        private const string NativeShellCapabilityFile = "native-shell-capability.json";
        /// <summary>
        /// Result file that the persistent owner tray writes and the launching tray polls. It is
        /// deleted before each handoff so an earlier plan's result cannot settle the wait.
        /// </summary>
        private const string LinkedUpdateShellResultFile = "linked-update-shell-result.json";
        /// <summary>
        /// Directory whose ticket.json marks a live linked-update executor;
        /// LinkedUpdateExecutorTicketActive reads deadlineAt and pid from it.
        /// </summary>
        private const string LinkedUpdateExecutorLockDir = "linked-update-executor.lock";
        private const string LinkedUpdateExecutorTicketFile = "ticket.json";
        /// <summary>
        /// Both version numbers are written verbatim into the capability and result JSON records.
        /// </summary>
        private const int LinkedUpdateSchemaVersion = 1;
        private const int LinkedUpdateProtocolVersion = 1;
        /// <summary>
        /// How long VerifyLinkedUpdateRuntimeHealth waits for a healthy daemon before writing a
        /// failed result.
        /// </summary>
        private const int LinkedUpdateRuntimeHealthTimeoutMs = 60000;
        /// <summary>
        /// How long the launching tray waits for the owner tray to record a terminal phase for the
        /// same plan.
        /// </summary>
        private const int LinkedUpdateOwnerHandoffTimeoutMs = 120000;
        /// <summary>
        /// 250 ms poll interval, also reused by WaitForHealth and by the owner-exit loop in
        /// StopUnhealthyDaemonOwnerForWatchdog.
        /// </summary>
        private const int LinkedUpdateOwnerPollIntervalMs = 250;
        /// <summary>
        /// Failure detail in the shell result is cut to this many characters by
        /// TruncateLinkedDetail.
        /// </summary>
        private const int LinkedUpdateDetailMaxLength = 512;
        /// <summary>
        /// Matches temporary files a preparation step may leave inside the backup directory:
        /// ".installed-version" or ".installed-version.absent", then an id with the same alphabet
        /// and 1–128 length as IsValidHandoffAttemptId, then digits, then ".prepare.tmp". Trace:
        /// ".installed-version.abc.1234.prepare.tmp" matches.
        /// </summary>
        private static readonly Regex PrepareVersionEvidenceTempNamePattern = new Regex(
            @"^\.installed-version(\.absent)?\.[A-Za-z0-9][A-Za-z0-9._-]{0,127}\.[0-9]+\.prepare\.tmp$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Plan ids must be exactly 32 lowercase hex characters. ReadLinkedUpdatePlanTarget
        /// lowercases first, so uppercase input passes, and the id stays a single path segment in
        /// LinkedUpdateBackupDirectory.
        /// </summary>
        private static readonly Regex LinkedUpdatePlanIdPattern = new Regex("^[a-f0-9]{32}$", RegexOptions.CultureInvariant);
        private readonly Localizer localizer;
        /// <summary>
        /// Trimmed CYTEZO_HOME, empty when unset; ApplyEnvironment forwards it to children only
        /// when non-empty.
        /// </summary>
        private readonly string configuredHome;
        /// <summary>
        /// Release variables read from the payload manifest with case-insensitive keys; they are
        /// copied into every child environment after the fixed variables, so they can override
        /// them.
        /// </summary>
        private readonly Dictionary<string, string> releaseEnv;
        private readonly WindowsRuntimeConfig runtimeConfig;
        /// <summary>
        /// Last port logged as resolved or rejected, so repeated probes on the same port do not
        /// flood the log.
        /// </summary>
        private int lastResolvedDaemonPort;
        private int lastRejectedDaemonPort;
        /// <summary>
        /// Attempts used in the current budget; watchdogCooldownLoggedAttempt records which
        /// attempt's cooldown message has already been logged.
        /// </summary>
        private int watchdogRecoveryAttempts;
        private int watchdogCooldownLoggedAttempt;
        /// <summary>
        /// Earliest time the next attempt may start; MinValue means no cooldown is pending.
        /// </summary>
        private DateTime watchdogNextRecoveryUtc = DateTime.MinValue;
        /// <summary>
        /// Readiness-grace timer and the owner-set key it belongs to. A different key restarts the
        /// timer; MinValue means it is not running.
        /// </summary>
        private DateTime watchdogUnhealthyOwnerSinceUtc = DateTime.MinValue;
        private string watchdogUnhealthyOwnerKey = "";
        private bool watchdogRecoveryExhaustionLogged;
        private bool watchdogSidecarDegradedLogged;
        /// <summary>
        /// Both are refreshed on every HandoffPreventsWatchdogRecovery call.
        /// PendingUpdatePreventsWatchdogRecovery reads them right after that call to match a
        /// terminal failure to the active attempt.
        /// </summary>
        private string activeHandoffAttemptId = "";
        private bool activeHandoffAttemptIdentityPresent;
        /// <summary>
        /// Start time and key for an attempt file whose last-write time could not be read, so the
        /// grace keeps counting across ticks for the same identity.
        /// </summary>
        private DateTime handoffAttemptIdentityUnreadableSinceUtc = DateTime.MinValue;
        private string handoffAttemptIdentityUnreadableKey = "";
        /// <summary>
        /// Per-tick proof that a missing .installed-version belongs to a verified recovery.
        /// EnsureDaemonRunningIfReady clears it at the start of each tick; receipt restore or
        /// recovery may set it; FormalRuntimeUnitIsKnownGood reads it.
        /// </summary>
        private bool absentInstalledVersionRecoveryProvedForCurrentWatchdogTick;
        /// <summary>
        /// Two-tick observation state for ObserveAndReapUnverifiableCommittedHandoffTuple: first
        /// sighting time, journal attempt id and owner pid, and the tuple snapshot.
        /// ClearInterruptedRecoveryUnverifiableTupleObservation resets all four together.
        /// </summary>
        private DateTime interruptedRecoveryUnverifiableTupleSinceUtc = DateTime.MinValue;
        private string interruptedRecoveryUnverifiableJournalAttemptId = "";
        private int interruptedRecoveryUnverifiableJournalOwnerPid;
        private HandoffTupleSnapshot interruptedRecoveryUnverifiableTupleSnapshot;

        /// <summary>
        /// Installation directory of the tray, with trailing separators removed by the constructor.
        /// </summary>
        public readonly string AppDir;
        public readonly string ProductDisplayName;
        public readonly string TrayMutexName;
        public readonly string RuntimeHome;
        public readonly string BinRoot;
        public readonly string CyteZoExe;
        public readonly string LogsDir;
        public readonly string NativeShellVersion;
        /// <summary>
        /// UTC last-write time of the tray executable, formatted yyyyMMddHHmmss; it is a display
        /// label, not an identity check.
        /// </summary>
        public readonly string NativeShellBuild;
        /// <summary>
        /// Positive build number from NativeShellBuildNumberAttribute, or 0 when it is absent or
        /// unparsable. Linked-update plans compare against it.
        /// </summary>
        public readonly long NativeShellBuildNumber;
        /// <summary>
        /// The manifest's envMode, or "default" when the manifest supplies none.
        /// </summary>
        public readonly string EnvironmentLabel;

        /// <summary>
        /// Result of checking whether a pid is this runtime's daemon. Unknown means the process
        /// exists but its image or command line could not be read, and callers treat it as a reason
        /// to stop rather than to act.
        /// </summary>
        private enum DaemonProcessIdentity
        {
            NotRunning,
            Expected,
            /// <summary>
            /// Different executable image, a command line without the daemon verb, or a start time
            /// later than the recorded startedAt (a reused pid).
            /// </summary>
            Mismatch,
            Unknown,
        }

        /// <summary>
        /// One file's content and metadata at capture time. Present false with empty Content means
        /// the file was absent. AsciiText is null when any byte is above 127, so text comparisons
        /// against it fail.
        /// </summary>
        private sealed class HandoffFileSnapshot
        {
            public bool Present;
            public string AsciiText;
            public long Length;
            public long CreationTimeUtcTicks;
            public long LastWriteTimeUtcTicks;
            public FileAttributes Attributes;
            public byte[] Content = new byte[0];
        }

        /// <summary>
        /// The attempt, lock and owner files captured together. HandoffTupleSnapshotsMatch compares
        /// all three by metadata and bytes to detect changes between observing the tuple and acting
        /// on it.
        /// </summary>
        private sealed class HandoffTupleSnapshot
        {
            public HandoffFileSnapshot Attempt;
            public HandoffFileSnapshot Lock;
            public HandoffFileSnapshot Owner;
        }

        /// <summary>
        /// Data contract for the health sidecar reply; only the alive and pid members are mapped,
        /// and SidecarIdentityMatches checks both.
        /// </summary>
        [DataContract]
        private sealed class HealthSidecarReply
        {
            [DataMember(Name = "alive")]
            public bool Alive;

            [DataMember(Name = "pid")]
            public int Pid;
        }

        /// <summary>
        /// Set during RunBootstrapper when the bootstrapper prints the PATH update warning; reset
        /// at the start of every bootstrapper run.
        /// </summary>
        public bool UserPathWarning
        {
            get { return userPathWarning; }
            private set { userPathWarning = value; }
        }

        /// <summary>
        /// Set only by PrepareRuntimeForPayloadApplication when an ordinary launch finds an
        /// unrecoverable interrupted update; cleared at the start of bootstrap, open and payload
        /// preparation.
        /// </summary>
        public bool InstallerRepairRequired
        {
            get { return installerRepairRequired; }
            private set { installerRepairRequired = value; }
        }

        private bool userPathWarning;
        private bool installerRepairRequired;

        /// <summary>
        /// URL scheme from the runtime configuration; an empty value turns off DeepLink capability
        /// publishing.
        /// </summary>
        public string DeepLinkScheme
        {
            get { return runtimeConfig.DeepLinkScheme; }
        }

        /// <summary>
        /// Recomputed on each access from RuntimeHome; the same path is also spelled inline as
        /// Path.Combine(RuntimeHome, "run") in several methods.
        /// </summary>
        public string RunDir
        {
            get { return Path.Combine(RuntimeHome, "run"); }
        }

        /// <summary>
        /// Field order matters: runtimeConfig must load before the names it supplies are used, and
        /// LogsDir is assigned before ReadAssemblyVersion and ReadReleaseEnv, whose failures go
        /// through AppendLog. File.GetLastWriteTimeUtc and the config load may throw out of the
        /// constructor.
        /// </summary>
        public CyteZoRuntime(string appDir, Localizer localizer)
        {
            // Trimming "C:\App\" to "C:\App" makes Directory.GetParent in
            // LinkedUpdateBackupDirectory return the real parent instead of the directory itself.
            AppDir = appDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            this.localizer = localizer;
            runtimeConfig = WindowsRuntimeConfig.Load(AppDir);
            ProductDisplayName = runtimeConfig.ProductDisplayName;
            TrayMutexName = runtimeConfig.TrayMutexName;
            // A CYTEZO_HOME made only of whitespace trims to empty and is treated as unset, which
            // falls back to the profile directory plus DefaultHomeDirName.
            configuredHome = (Environment.GetEnvironmentVariable("CYTEZO_HOME") ?? "").Trim();
            RuntimeHome = configuredHome.Length > 0
                ? configuredHome
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    runtimeConfig.DefaultHomeDirName);
            BinRoot = Path.Combine(RuntimeHome, "bin");
            CyteZoExe = Path.Combine(BinRoot, runtimeConfig.CyteZoExeName);
            LogsDir = Path.Combine(RuntimeHome, "logs");
            NativeShellVersion = ReadAssemblyVersion();
            NativeShellBuild = File.GetLastWriteTimeUtc(Application.ExecutablePath)
                .ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            NativeShellBuildNumber = ReadAssemblyBuildNumber();
            // EnvironmentLabel is derived from releaseEnv, so releaseEnv must be read first.
            releaseEnv = ReadReleaseEnv();
            EnvironmentLabel = releaseEnv.ContainsKey("CYTEZO_ENV_MODE") ? releaseEnv["CYTEZO_ENV_MODE"] : "default";
        }

        /// <summary>
        /// Tries four icon sources in order: cytezo.ico at the small system icon size, the same
        /// file at its default size, the executable's associated icon resized, then
        /// SystemIcons.Application. Each failure is logged before the next source is tried.
        /// </summary>
        public Icon LoadIcon()
        {
            Size iconSize = SystemInformation.SmallIconSize;
            string iconPath = Path.Combine(AppDir, "cytezo.ico");
            if (File.Exists(iconPath))
            {
                try
                {
                    return new Icon(iconPath, iconSize);
                }
                catch (Exception sizedError)
                {
                    AppendLog("failed to load tray icon from cytezo.ico at size " + iconSize + ": " + sizedError.Message);
                    try
                    {
                        return new Icon(iconPath);
                    }
                    catch (Exception fallbackError)
                    {
                        AppendLog("failed to load tray icon from cytezo.ico: " + fallbackError.Message);
                    }
                }
            }
            try
            {
                Icon associated = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (associated != null)
                {
                    // The extracted icon is rebuilt at the small icon size so the tray gets the
                    // same dimensions as the cytezo.ico path.
                    return new Icon(associated, iconSize);
                }
            }
            catch (Exception error)
            {
                AppendLog("failed to load tray icon from executable: " + error.Message);
            }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Skips and logs when the manifest declares no scheme; otherwise writes a capability
        /// record (scheme, shell version, current time) into the run directory. A write error is
        /// logged and not rethrown.
        /// </summary>
        public void PublishDeepLinkCapability()
        {
            if (string.IsNullOrEmpty(DeepLinkScheme))
            {
                AppendLog("skipped DeepLink capability publish: payload manifest declares no URL scheme");
                return;
            }
            try
            {
                string path = McpOAuthDeepLink.WriteCapabilityRecord(
                    RunDir, DeepLinkScheme, NativeShellVersion, DateTime.UtcNow);
                AppendLog("published DeepLink capability record " + Path.GetFileName(path) + " scheme=" + DeepLinkScheme);
            }
            catch (Exception error)
            {
                AppendLog("failed to publish DeepLink capability record: " + error.Message);
            }
        }

        /// <summary>
        /// Converged means the daemon answered without an error status; Rejected is a 4xx response;
        /// Retryable covers other statuses, no response, or a local failure. Retryable callbacks
        /// are spooled to disk.
        /// </summary>
        private enum DeepLinkForwardOutcome
        {
            Converged,
            Rejected,
            Retryable,
        }

        /// <summary>
        /// Parses the callback, drops it if invalid, then posts to a healthy daemon. With no
        /// healthy daemon, or on a Retryable outcome, the payload is spooled for later pickup. A
        /// Rejected callback is logged and not spooled.
        /// </summary>
        public void ForwardMcpOAuthDeepLink(string rawUrl)
        {
            string rejectionReason;
            var payload = McpOAuthDeepLink.CallbackPayload(rawUrl, DeepLinkScheme, out rejectionReason);
            if (payload == null)
            {
                AppendLog("dropped DeepLink callback (" + rejectionReason + ")");
                return;
            }
            int port;
            string status;
            if (!TryResolveHealthyDaemon(out port, out status))
            {
                SpoolMcpOAuthDeepLink(payload, "no healthy daemon endpoint");
                return;
            }
            string detail;
            switch (PostMcpOAuthDeepLink(port, payload, out detail))
            {
                case DeepLinkForwardOutcome.Converged:
                    AppendLog("forwarded MCP OAuth DeepLink callback " + detail);
                    break;
                case DeepLinkForwardOutcome.Rejected:
                    AppendLog("MCP OAuth DeepLink callback rejected by daemon " + detail);
                    break;
                default:
                    SpoolMcpOAuthDeepLink(payload, detail);
                    break;
            }
        }

        /// <summary>
        /// Posts the serialized payload as UTF-8 JSON to the daemon's callback path on loopback,
        /// with five-second connect and read limits. HttpWebRequest.GetResponse throws WebException
        /// for error statuses, so classification of 4xx and 5xx happens in the catch below.
        /// </summary>
        private DeepLinkForwardOutcome PostMcpOAuthDeepLink(
            int port, Dictionary<string, string> payload, out string detail)
        {
            byte[] body = Encoding.UTF8.GetBytes(McpOAuthDeepLink.SerializePayload(payload));
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(
                    "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + McpOAuthDeepLink.DaemonCallbackPath);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = body.Length;
                request.Timeout = WatchdogProbeTimeoutMs;
                request.ReadWriteTimeout = WatchdogProbeTimeoutMs;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    detail = "status=" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
                    return DeepLinkForwardOutcome.Converged;
                }
            }
            catch (WebException error)
            {
                // The error response is disposed here so its connection is released whichever
                // outcome is returned.
                using (var response = error.Response as HttpWebResponse)
                {
                    if (response == null)
                    {
                        detail = "daemon produced no response: " + error.Message;
                        return DeepLinkForwardOutcome.Retryable;
                    }
                    int status = (int)response.StatusCode;
                    detail = "status=" + status.ToString(CultureInfo.InvariantCulture);
                    // Trace: 404 → Rejected and logged; 503 → Retryable and spooled.
                    return status >= 400 && status < 500
                        ? DeepLinkForwardOutcome.Rejected
                        : DeepLinkForwardOutcome.Retryable;
                }
            }
            catch (Exception error)
            {
                detail = "local request failed: " + error.Message;
                return DeepLinkForwardOutcome.Retryable;
            }
        }

        /// <summary>
        /// Writes the payload through McpOAuthDeepLink.WriteSpoolEntry into the run directory. If
        /// that write fails, the log line naming the reason is the only record of the callback.
        /// </summary>
        private void SpoolMcpOAuthDeepLink(Dictionary<string, string> payload, string reason)
        {
            try
            {
                string path = McpOAuthDeepLink.WriteSpoolEntry(RunDir, payload, DateTime.UtcNow);
                AppendLog("spooled MCP OAuth DeepLink callback " + Path.GetFileName(path) + " for daemon pickup: " + reason);
            }
            catch (Exception error)
            {
                AppendLog("failed to spool MCP OAuth DeepLink callback (" + reason + "): " + error.Message);
            }
        }

        /// <summary>
        /// Decides whether an ordinary launch runs the bootstrapper. A missing executable always
        /// repairs; equal versions run only until the first-launch marker exists; otherwise an
        /// upgrade needs the Automatic preference and a strictly newer payload. Trace: runtime
        /// "1.2.0", payload "1.3.0", preference auto → true; preference off → false.
        /// </summary>
        public bool ShouldRunFirstLaunchBootstrap()
        {
            // HandoffPreventsWatchdogRecovery also removes stale handoff files as a side effect,
            // so this check can change disk state.
            if (HandoffPreventsWatchdogRecovery()) return false;
            // A pending linked-update plan takes precedence over bootstrap; the plan owner applies
            // the update.
            if (File.Exists(Path.Combine(RuntimeHome, "run", "linked-update-plan.json"))) return false;
            if (!File.Exists(CyteZoExe))
            {
                return true;
            }
            string payloadVersion = ReadInstalledPayloadVersion();
            string runtimeVersion = ReadRuntimeInstalledVersion();
            // Versions compare case-insensitively. A match reruns bootstrap only when the
            // first-launch marker is missing, for example after a fresh runtime home.
            if (runtimeVersion.Length > 0 && string.Equals(payloadVersion, runtimeVersion, StringComparison.OrdinalIgnoreCase))
            {
                return !File.Exists(FirstLaunchMarkerPath());
            }
            string updateMode = ReadUpdateModePreference();
            if (updateMode != "auto")
            {
                AppendLog("skipping bootstrap: application update preference is " + updateMode);
                return false;
            }
            // An ordinary launch may upgrade only while the user's preference is
            // Automatic. Repair-missing launches restore the current payload
            // without consulting the preference; every Manual launch stays idle.
            if (payloadVersion.Length == 0)
            {
                return false;
            }
            if (runtimeVersion.Length == 0)
            {
                return true;
            }
            // Trace: runtime "1.4.0-abcdef12", payload "1.4.0-12345678" → same logical version
            // with different commit suffix → replace.
            if (!ShouldReplaceRuntimeCandidate(runtimeVersion, payloadVersion))
            {
                AppendLog("skipping bootstrap: runtime version " + runtimeVersion + " is not older than payload version " + payloadVersion);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns "auto" or "off". A missing file, missing directory, missing "system" section or
        /// missing "updateMode" key yields "auto"; an unexpected JSON shape, an unknown value or a
        /// read error yields "off". Trace: {"system":{"updateMode":"manual"}} → "off".
        /// </summary>
        private string ReadUpdateModePreference()
        {
            // CYTEZO_SETTINGS_PATH overrides the location; a blank value falls back to
            // config\settings.json under the runtime home.
            string path = (Environment.GetEnvironmentVariable("CYTEZO_SETTINGS_PATH") ?? "").Trim();
            if (path.Length == 0) path = Path.Combine(RuntimeHome, "config", "settings.json");
            try
            {
                var serializer = new JavaScriptSerializer();
                var document = serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8))
                    as Dictionary<string, object>;
                // A top-level value that is not an object, such as an array, suspends
                // ordinary-launch upgrades.
                if (document == null) return "off";
                object systemObject;
                if (!document.TryGetValue("system", out systemObject)) return "auto";
                var system = systemObject as Dictionary<string, object>;
                if (system == null) return "off";
                object modeObject;
                if (!system.TryGetValue("updateMode", out modeObject)) return "auto";
                string mode = modeObject as string;
                return mode == "auto" || mode == "off" ? mode : "off";
            }
            catch (FileNotFoundException) { return "auto"; }
            catch (DirectoryNotFoundException) { return "auto"; }
            catch (Exception error)
            {
                AppendLog("failed to read update mode preference; suspending ordinary-launch upgrade: " + error.Message);
                return "off";
            }
        }

        /// <summary>
        /// When both versions carry a commit suffix, the logical parts are compared first and a tie
        /// is broken by any commit difference, so a same-version rebuild counts as a replacement.
        /// Mixed forms fall back to the plain comparison, where the suffix acts as a prerelease.
        /// Trace: current "1.4.0", candidate "1.4.0-abcdef12" → the candidate has a prerelease and
        /// ranks lower → false.
        /// </summary>
        private static bool ShouldReplaceRuntimeCandidate(string currentVersion, string candidateVersion)
        {
            string currentLogical;
            string currentCommit;
            string candidateLogical;
            string candidateCommit;
            if (TryParseCommitQualifiedRuntimeVersion(currentVersion, out currentLogical, out currentCommit)
                && TryParseCommitQualifiedRuntimeVersion(candidateVersion, out candidateLogical, out candidateCommit))
            {
                int candidateComparison = CompareRuntimeVersions(candidateLogical, currentLogical);
                if (candidateComparison != 0)
                {
                    return candidateComparison > 0;
                }
                return !string.Equals(currentCommit, candidateCommit, StringComparison.OrdinalIgnoreCase);
            }
            return CompareRuntimeVersions(candidateVersion, currentVersion) > 0;
        }

        /// <summary>
        /// Strips build metadata, splits at the last hyphen, and accepts a suffix of exactly 8 or
        /// 40 hex digits. Trace: "2.0.0-beta.1-0a1b2c3d" → logical "2.0.0-beta.1", commit
        /// "0a1b2c3d"; "2.0.0-beta" → suffix length 4 → false.
        /// </summary>
        private static bool TryParseCommitQualifiedRuntimeVersion(
            string value,
            out string logicalVersion,
            out string commitId)
        {
            logicalVersion = "";
            commitId = "";
            string normalized = (value ?? "").Trim();
            int buildMetadataIndex = normalized.IndexOf('+');
            if (buildMetadataIndex >= 0)
            {
                normalized = normalized.Substring(0, buildMetadataIndex);
            }
            int hyphenIndex = normalized.LastIndexOf('-');
            // A hyphen at index 0 or as the last character leaves an empty logical part or suffix,
            // so the value is not treated as commit-qualified.
            if (hyphenIndex <= 0 || hyphenIndex == normalized.Length - 1)
            {
                return false;
            }
            string candidateCommit = normalized.Substring(hyphenIndex + 1);
            if (candidateCommit.Length != 8 && candidateCommit.Length != 40)
            {
                return false;
            }
            for (int offset = 0; offset < candidateCommit.Length; offset++)
            {
                char character = candidateCommit[offset];
                bool hexadecimal = (character >= '0' && character <= '9') ||
                                   (character >= 'a' && character <= 'f') ||
                                   (character >= 'A' && character <= 'F');
                if (!hexadecimal)
                {
                    return false;
                }
            }
            logicalVersion = normalized.Substring(0, hyphenIndex);
            commitId = candidateCommit;
            return true;
        }

        /// <summary>
        /// Semver-style ordering: three numeric core parts, then a release ranks above any
        /// prerelease, then prerelease identifiers are compared pairwise. Returns -1, 0 or 1.
        /// Trace: "1.0.0-alpha.2" vs "1.0.0-alpha.10" → 2 &lt; 10 → -1; "1.0.0-rc" vs "1.0.0" → -1.
        /// </summary>
        private static int CompareRuntimeVersions(string left, string right)
        {
            int[] leftCore;
            string[] leftPre;
            ParseRuntimeVersion(left, out leftCore, out leftPre);
            int[] rightCore;
            string[] rightPre;
            ParseRuntimeVersion(right, out rightCore, out rightPre);
            for (int i = 0; i < 3; i += 1)
            {
                if (leftCore[i] != rightCore[i])
                {
                    return leftCore[i] < rightCore[i] ? -1 : 1;
                }
            }
            if (leftPre == null && rightPre == null)
            {
                return 0;
            }
            if (leftPre == null)
            {
                return 1;
            }
            if (rightPre == null)
            {
                return -1;
            }
            // When every shared identifier is equal, the shorter list ranks lower, e.g. "alpha" <
            // "alpha.1".
            int count = Math.Max(leftPre.Length, rightPre.Length);
            for (int i = 0; i < count; i += 1)
            {
                if (i >= leftPre.Length)
                {
                    return -1;
                }
                if (i >= rightPre.Length)
                {
                    return 1;
                }
                string leftPart = leftPre[i];
                string rightPart = rightPre[i];
                // Identifiers that differ only in letter case count as equal and are skipped.
                if (string.Equals(leftPart, rightPart, StringComparison.OrdinalIgnoreCase)) continue;
                long leftNumeric;
                long rightNumeric;
                bool leftIsNumber = long.TryParse(leftPart, out leftNumeric);
                bool rightIsNumber = long.TryParse(rightPart, out rightNumeric);
                if (leftIsNumber && rightIsNumber)
                {
                    return leftNumeric < rightNumeric ? -1 : 1;
                }
                // A numeric identifier ranks below an alphanumeric one, e.g. "1" < "beta".
                if (leftIsNumber)
                {
                    return -1;
                }
                if (rightIsNumber)
                {
                    return 1;
                }
                return string.CompareOrdinal(leftPart, rightPart) < 0 ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Accepts a leading "v", drops "+build", and splits the prerelease at the first hyphen,
        /// unlike the last-hyphen split above. Missing, non-numeric or non-positive core parts
        /// become 0. Trace: "v1.2" → [1,2,0] with no prerelease; "1.x.3" → [1,0,3]; "1.2.3-" → no
        /// prerelease.
        /// </summary>
        private static void ParseRuntimeVersion(string value, out int[] core, out string[] prerelease)
        {
            string normalized = (value ?? "").Trim();
            if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(1);
            }
            int buildMetadataIndex = normalized.IndexOf('+');
            if (buildMetadataIndex >= 0)
            {
                normalized = normalized.Substring(0, buildMetadataIndex);
            }
            string coreText = normalized;
            prerelease = null;
            int dashIndex = normalized.IndexOf('-');
            if (dashIndex >= 0)
            {
                coreText = normalized.Substring(0, dashIndex);
                string preText = normalized.Substring(dashIndex + 1);
                prerelease = preText.Length == 0 ? null : preText.Split('.');
            }
            core = new int[3];
            string[] coreParts = coreText.Split('.');
            for (int i = 0; i < 3; i += 1)
            {
                int parsed;
                core[i] = i < coreParts.Length && int.TryParse(coreParts[i], out parsed) && parsed > 0 ? parsed : 0;
            }
        }

        /// <summary>
        /// Only the marker's existence is read elsewhere; the round-trip timestamp is
        /// informational. I/O errors propagate to the caller.
        /// </summary>
        public void WriteFirstLaunchMarker()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FirstLaunchMarkerPath()));
            File.WriteAllText(FirstLaunchMarkerPath(), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), Encoding.UTF8);
        }

        /// <summary>
        /// The parameterless form checks the linked-update plan and the handoff before running the
        /// bootstrapper with the console opening; the overload repeats the handoff check.
        /// </summary>
        public int RunBootstrapper()
        {
            InstallerRepairRequired = false;
            if (File.Exists(Path.Combine(RunDir, "linked-update-plan.json"))) return BootstrapDeferredForHandoffExitCode;
            if (HandoffPreventsWatchdogRecovery()) return BootstrapDeferredForHandoffExitCode;
            return RunBootstrapper(true);
        }

        /// <summary>
        /// Order: reset flags, check handoff (skipped for the complete installer), locate the
        /// bootstrapper, prepare the runtime, run it and wait with no timeout, record a port
        /// conflict on failure, scan output for the PATH warning, and prune old installer archives
        /// after a successful installer run. Returns the bootstrapper exit code or a blocking code.
        /// </summary>
        public int RunBootstrapper(bool openConsole, bool installerPayload = false)
        {
            UserPathWarning = false;
            InstallerRepairRequired = false;
            if (!installerPayload && HandoffPreventsWatchdogRecovery())
            {
                return BootstrapDeferredForHandoffExitCode;
            }
            string bootstrapper = Path.Combine(AppDir, "cytezo-bootstrapper.exe");
            if (!File.Exists(bootstrapper))
            {
                AppendLog("bootstrapper missing: " + bootstrapper);
                // 127 is returned without starting anything when the bootstrapper executable is
                // missing.
                return 127;
            }
            if (!PrepareRuntimeForPayloadApplication(installerPayload))
            {
                AppendLog("bootstrapper blocked: runtime ownership or interrupted update recovery could not be verified safely");
                // InstallerRepairRequired was set inside PrepareRuntimeForPayloadApplication,
                // which selects between the two blocking exit codes.
                return InstallerRepairRequired
                    ? InstallerRepairRequiredExitCode
                    : PayloadOwnerVerificationFailureExitCode;
            }
            string args = openConsole ? "" : "--no-open";
            if (installerPayload) args += " --explicit-install";
            // The start time is captured before the run so ReadStartupConflict ignores a
            // startup-error file from an earlier run; clearing the port drops a stale conflict.
            DateTime bootstrapStarted = DateTime.UtcNow;
            StartupConflictPort = 0;
            CommandResult result = RunProcess(bootstrapper, args, true, true);
            if (result.ExitCode != 0) ReadStartupConflict(bootstrapStarted);
            // The warning is matched by exact ordinal prefix on each non-empty line; each matching
            // line is logged after sanitizing.
            string[] bootstrapLines = result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < bootstrapLines.Length; i += 1)
            {
                string bootstrapLine = bootstrapLines[i];
                if (!bootstrapLine.StartsWith("WARNING: Could not update user PATH;", StringComparison.Ordinal))
                {
                    continue;
                }
                UserPathWarning = true;
                AppendLog("bootstrapper warning: " + SanitizeDiagnosticOutput(bootstrapLine));
            }
            if (result.ExitCode != 0)
            {
                AppendLog("bootstrapper failed: exitCode=" + result.ExitCode.ToString(CultureInfo.InvariantCulture) + " detail=" + SanitizeDiagnosticOutput(result.Output));
            }
            // Old recovery archives are pruned only after the complete installer succeeded, so a
            // failed run keeps every archive available.
            if (installerPayload && result.ExitCode == 0) CleanupInstallerRecoveryArchives();
            return result.ExitCode;
        }

        /// <summary>
        /// Keeps the two newest ".installer-recovery-&lt;32 hex&gt;" directories and deletes the
        /// rest. Entries are sorted newest first by creation time, with names descending as the
        /// tiebreak. Trace: four archives → indexes 2 and 3 deleted. Names that do not match the
        /// pattern, and reparse points, are never listed for deletion.
        /// </summary>
        private void CleanupInstallerRecoveryArchives()
        {
            try
            {
                // These files remain available to day-bounded recovery until
                // a later payload application confirms success. Cleanup owns
                // only fixed product-managed archive directories and keeps the
                // two newest regardless of their age: consecutive failed
                // upgrades must remain independently selectable for rollback
                // even when all archives are inside the same day window.
                var archives = new List<DirectoryInfo>();
                foreach (string path in Directory.GetDirectories(BinRoot, ".installer-recovery-*"))
                {
                    var directory = new DirectoryInfo(path);
                    if (!Regex.IsMatch(directory.Name, "^\\.installer-recovery-[0-9a-f]{32}$") ||
                        (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                    archives.Add(directory);
                }
                archives.Sort(delegate(DirectoryInfo left, DirectoryInfo right)
                {
                    int result = right.CreationTimeUtc.CompareTo(left.CreationTimeUtc);
                    return result != 0 ? result : StringComparer.Ordinal.Compare(right.Name, left.Name);
                });
                for (int i = 2; i < archives.Count; i++)
                {
                    try
                    {
                        // Attributes are re-read right before deletion, so a directory replaced by
                        // a reparse point after the listing is skipped.
                        archives[i].Refresh();
                        if ((archives[i].Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        DeleteInstallerArchive(archives[i].FullName);
                    }
                    catch (Exception error)
                    {
                        AppendLog("installer archive cleanup deferred: " + error.GetType().Name);
                    }
                }
            }
            catch (Exception error)
            {
                AppendLog("installer archive cleanup deferred: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Win32 RemoveDirectory removes an empty directory or a directory reparse point without
        /// following its target.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool RemoveDirectory(string path);

        /// <summary>
        /// Recursive delete that treats directory reparse points as leaves: files are deleted,
        /// reparse directories removed in place, and ordinary directories emptied and then removed.
        /// Errors are thrown to the caller, which logs them.
        /// </summary>
        private static void DeleteInstallerArchive(string path)
        {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) == 0)
            {
                File.Delete(path);
                return;
            }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                // The entry was fully validated as this product's fixed archive.
                // RemoveDirectory removes only the reparse directory object,
                // never recursively traversing a possible junction target.
                if (!RemoveDirectory(path)) throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error());
                return;
            }
            foreach (string child in Directory.GetFileSystemEntries(path))
            {
                DeleteInstallerArchive(child);
            }
            Directory.Delete(path);
        }

        /// <summary>
        /// GetStatusText may reset watchdog state as a side effect when a healthy daemon appears
        /// during a port conflict.
        /// </summary>
        public RuntimeSnapshot GetSnapshot()
        {
            string version = GetRuntimeVersion();
            string status = GetStatusText();
            return new RuntimeSnapshot(status, version);
        }

        /// <summary>
        /// Runs "status --json" with a ten-second limit and reads fields by regex over the whole
        /// output, so the first matching key anywhere in the JSON is taken. It is unavailable
        /// unless the exit code is 0, "reachable" is true and an "activity" object exists.
        /// </summary>
        public RuntimeActivityStatus GetRuntimeActivityStatus()
        {
            try
            {
                CommandResult result = RunCyteZo("status --json", true, true,
                    WatchdogOwnerTerminationTimeoutMs);
                bool reachable;
                string output = result.Output;
                if (result.ExitCode != 0 ||
                    !TryReadJsonBool(output, "reachable", out reachable) ||
                    !reachable ||
                    !Regex.IsMatch(output, "\"activity\"\\s*:\\s*\\{"))
                {
                    AppendLog("runtime activity unavailable: authenticated status query failed");
                    return RuntimeActivityStatus.Unavailable();
                }
                int taskCount;
                // Only the precise key sets hasTaskCount, which is passed as the fourth
                // constructor argument. The two fallback keys still supply a count with that flag
                // false.
                bool hasTaskCount = TryReadJsonInt(output, "runningConversationTasks", out taskCount);
                if (!hasTaskCount &&
                    !TryReadJsonInt(output, "runningConversationSessions", out taskCount) &&
                    !TryReadJsonInt(output, "runningSessions", out taskCount))
                {
                    AppendLog("runtime activity unavailable: status has no conversation task count");
                    return RuntimeActivityStatus.Unavailable();
                }
                int sessions;
                int triggerTasks;
                bool hasSessions = TryReadJsonInt(output, "runningTriggerSessions", out sessions);
                bool hasTasks = TryReadJsonInt(output, "runningTriggerTasks", out triggerTasks);
                bool hasFlag;
                bool hasTriggerFlag = TryReadJsonBool(output, "hasRunningTriggers", out hasFlag);
                // Missing trigger keys leave their values at 0. Trace: runningTriggerSessions 0
                // and runningTriggerTasks 2 → 2 foreground tasks, and the running-triggers flag is
                // true because a field exists and the count is above zero.
                int foregroundTriggerTasks = Math.Max(sessions, triggerTasks);
                var status = new RuntimeActivityStatus(
                    true,
                    taskCount,
                    foregroundTriggerTasks,
                    hasTaskCount,
                    (hasSessions || hasTasks || hasTriggerFlag) && (foregroundTriggerTasks > 0 || hasFlag));
                AppendLog("runtime activity resolved: conversationTasks=" +
                    status.RunningConversationTasks.ToString(CultureInfo.InvariantCulture) +
                    " triggerTasks=" +
                    status.RunningTriggerTasks.ToString(CultureInfo.InvariantCulture) +
                    " preciseConversationTasks=" +
                    status.UsesPreciseConversationTasks.ToString());
                return status;
            }
            catch (Exception error)
            {
                AppendLog("runtime activity unavailable: " + error.Message);
                return RuntimeActivityStatus.Unavailable();
            }
        }

        /// <summary>
        /// User action: clears the repair flag, yields to a handoff, resets the watchdog budget,
        /// bootstraps when the executable is missing, makes sure a healthy daemon exists, then
        /// opens the console login page. Returns false when no healthy daemon can be reached.
        /// </summary>
        public bool OpenCyteZo()
        {
            InstallerRepairRequired = false;
            if (HandoffPreventsWatchdogRecovery()) return false;
            ResetDaemonWatchdogRecovery();
            if (!File.Exists(CyteZoExe))
            {
                return RunBootstrapper() == 0;
            }

            int resolvedPort;
            string resolvedStatus;
            if (!TryResolveHealthyDaemon(out resolvedPort, out resolvedStatus))
            {
                if (DaemonProcessPresent())
                {
                    AppendLog("daemon process exists but health is not ready; waiting before open");
                    // If an existing process never becomes healthy, one watchdog pass runs, which
                    // may stop and restart it within the budget that was just reset.
                    if (!WaitForHealth(DaemonStartupTimeoutMs))
                    {
                        EnsureDaemonRunningIfReady();
                    }
                }
                else if (!StartDaemonDirect(true))
                {
                    return false;
                }
                if (!TryResolveHealthyDaemon(out resolvedPort, out resolvedStatus))
                {
                    return false;
                }
            }

            return OpenConsoleLoginPage();
        }

        /// <summary>
        /// Null after a successful restart; otherwise sanitized command output or a localized
        /// fallback. It stays null when the failure was a recorded port conflict, which the status
        /// text reports instead.
        /// </summary>
        public string LastRestartError { get; private set; }

        /// <summary>
        /// Runs a forced restart on the recorded or default port with a two-minute limit. After
        /// success it opens the console. If that fails while a handoff owns the daemon, it waits
        /// for health and tries once more; otherwise it retries once and reports an error unless a
        /// port conflict was recorded.
        /// </summary>
        public void RestartService()
        {
            LastRestartError = null;
            if (HandoffPreventsWatchdogRecovery()) return;
            ResetDaemonWatchdogRecovery();
            DateTime restartStarted = DateTime.UtcNow;
            CommandResult result = RunCyteZo("restart --force --no-keepalive --host 127.0.0.1 --port " + ResolveDaemonRestartPort().ToString(CultureInfo.InvariantCulture), true, true, DaemonStartupTimeoutMs);
            if (result.ExitCode != 0)
            {
                if (!ReadStartupConflict(restartStarted))
                {
                    LastRestartError = SanitizeDiagnosticOutput(result.Output);
                    if (string.IsNullOrWhiteSpace(LastRestartError))
                        LastRestartError = localizer.T("error.bootstrap");
                }
            }
            else if (!OpenConsole())
            {
                if (HandoffPreventsWatchdogRecovery() && WaitForHealth(DaemonStartupTimeoutMs)) OpenConsole();
                else if (!OpenConsole() && !ReadStartupConflict(restartStarted))
                    LastRestartError = localizer.T("error.bootstrap");
            }
        }

        /// <summary>
        /// Returns a successful result, with ProcessId 0, when a handoff owns the daemon or nothing
        /// is running. The handoff is checked again after probing because the health probe itself
        /// can take seconds.
        /// </summary>
        public CommandResult StopService()
        {
            if (HandoffPreventsWatchdogRecovery())
            {
                return new CommandResult(0, "restart handoff owns the daemon; stop skipped", 0);
            }
            int stopResolvedPort;
            string stopResolvedStatus;
            if (!TryResolveHealthyDaemon(out stopResolvedPort, out stopResolvedStatus) && !DaemonProcessPresent())
            {
                AppendLog("skip stop: daemon is not running");
                return new CommandResult(0, "daemon is not running", 0);
            }
            if (HandoffPreventsWatchdogRecovery()) return new CommandResult(
                0, "restart handoff owns the daemon; stop skipped", 0);
            return RunCyteZo("stop --no-keepalive", true, true, StopCommandTimeoutMs);
        }

        /// <summary>
        /// One watchdog tick, meant to be called repeatedly. Order: port-conflict pause, per-tick
        /// proof reset and backup housekeeping, interrupted-transaction recovery, health (main
        /// endpoint then sidecar), guard checks, owner grace, budget, then one recovery attempt
        /// made of ownership check, graceful stop, owner-change check, forced stop, metadata
        /// cleanup and direct start.
        /// </summary>
        public void EnsureDaemonRunningIfReady(Action onRecoveryStarting = null)
        {
            // While a PORT_IN_USE conflict is recorded, nothing is restarted; only a healthy probe
            // clears the pause.
            if (StartupConflictPort > 0)
            {
                int conflictResolvedPort;
                string conflictResolvedStatus;
                if (TryResolveHealthyDaemon(out conflictResolvedPort, out conflictResolvedStatus))
                    ResetDaemonWatchdogRecovery();
                return;
            }

            // The proof is reset before the receipt is restored, so a proof from an earlier tick
            // cannot vouch for the current files.
            absentInstalledVersionRecoveryProvedForCurrentWatchdogTick = false;
            // Consumed backups are removed before the receipt check, because the receipt is
            // ignored while .pending-update-backup exists.
            CleanupConsumedPendingUpdateBackupDirectories();
            RestoreAbsentInstalledVersionRecoveryProofForCurrentWatchdogTick();
            if (!RecoverInterruptedPendingUpdateTransaction())
            {
                AppendLog("WARN tray watchdog recovery blocked: interrupted pending update transaction is not recoverable");
                return;
            }
            if (!File.Exists(CyteZoExe))
            {
                return;
            }

            int resolvedPort;
            string resolvedStatus;
            // budgetAcrossPorts makes the five seconds span all candidate ports. Trace: a first
            // port that hangs for 4.8 s leaves 200 ms for the second and none for the rest.
            if (TryResolveHealthyDaemon(out resolvedPort, out resolvedStatus, WatchdogProbeTimeoutMs, true))
            {
                watchdogSidecarDegradedLogged = false;
                ResetDaemonWatchdogRecovery();
            }
            else if (TryReadLiveHealthSidecar())
            {
                if (!watchdogSidecarDegradedLogged)
                    AppendLog("tray watchdog: main health unavailable; verified daemon sidecar is alive, preserving owner");
                watchdogSidecarDegradedLogged = true;
                ResetDaemonWatchdogRecovery();
            }
            else
            {
                // With a staged update, PendingUpdatePreventsWatchdogRecovery decides, and it
                // performs the handoff check itself; without one, the handoff check runs directly.
                bool hasPendingUpdate = Directory.Exists(Path.Combine(BinRoot, ".pending-update"));
                if (hasPendingUpdate && PendingUpdatePreventsWatchdogRecovery())
                {
                    return;
                }
                // Checked again because the guard calls above can move files under the bin root.
                if (!File.Exists(CyteZoExe)) return;
                if (!hasPendingUpdate && HandoffPreventsWatchdogRecovery())
                {
                    return;
                }
                if (!FormalRuntimeUnitIsKnownGood())
                {
                    AppendLog("WARN tray watchdog recovery blocked: formal runtime unit is not known good");
                    return;
                }
                if (HasUnverifiableDaemonProcess())
                {
                    AppendLog("tray watchdog recovery blocked: a possible daemon process has an unreadable executable path");
                    return;
                }

                // Live verified owners get a readiness grace before they are replaced; when none
                // exist, any running grace timer is discarded.
                List<int> currentDaemonPids = GetExpectedDaemonProcessIds();
                if (currentDaemonPids.Count > 0)
                {
                    bool publishedByLiveOwner = OwnerMetadataPublishedByLiveOwner(currentDaemonPids);
                    if (!OwnerReadinessGraceElapsed(currentDaemonPids, publishedByLiveOwner))
                    {
                        return;
                    }
                }
                else
                {
                    ClearWatchdogOwnerReadinessGrace();
                }

                if (!CanAttemptWatchdogRecovery())
                {
                    return;
                }

                // The counter and cooldown are set before any work, so a failure at any later step
                // consumes the attempt. Trace: third failure → attempts 3 → the next tick reports
                // the budget exhausted.
                watchdogRecoveryAttempts += 1;
                watchdogCooldownLoggedAttempt = 0;
                watchdogNextRecoveryUtc = DateTime.UtcNow.AddMilliseconds(WatchdogRecoveryCooldownMs);
                AppendLog("tray watchdog recovery attempt " + watchdogRecoveryAttempts.ToString(CultureInfo.InvariantCulture) +
                    "/" + WatchdogRecoveryMaxAttempts.ToString(CultureInfo.InvariantCulture));
                // Only the tray recorded in the runtime marker may stop or start this runtime's
                // daemon.
                if (!RuntimeMarkerOwnedByCurrentTray())
                {
                    RecordWatchdogRecoveryFailure("runtime marker ownership could not be verified");
                    return;
                }
                // The callback runs before any destructive step, after budget and ownership checks
                // passed.
                if (onRecoveryStarting != null) onRecoveryStarting();
                // Owners, port, pid and instance are captured before stopping, so the port
                // survives the metadata cleanup below and owner changes can be detected.
                var capturedDaemonOwners = GetExpectedDaemonProcessIds();
                int currentPort = ResolveDaemonRestartPort();
                int capturedDaemonPid = ReadDaemonInfoInt("pid");
                string capturedInstanceId = ReadDaemonInfoString("instanceId");
                if (DaemonProcessPresent())
                {
                    // Give any still-owned daemon instance its own bounded shutdown
                    // path before using force. Compare against the currently
                    // verified owner set: the captured PID may already be gone and
                    // its metadata may have recovered with a new verified owner.
                    if (capturedDaemonPid > 0 && capturedDaemonOwners.Contains(capturedDaemonPid))
                    {
                        CommandResult graceful = RunCyteZo(
                            "stop --no-keepalive --graceful-only --expected-pid " + capturedDaemonPid.ToString(CultureInfo.InvariantCulture),
                            true,
                            true,
                            WatchdogOwnerTerminationTimeoutMs);
                        AppendLog("tray watchdog graceful stop: exitCode=" + graceful.ExitCode.ToString(CultureInfo.InvariantCulture) +
                            " output=" + SanitizeDiagnosticOutput(graceful.Output));
                    }
                    else
                    {
                        AppendLog("tray watchdog graceful stop unavailable: daemon metadata PID is missing or not a verified owner; rechecking captured owners before force stop");
                    }

                    // A metadata pid of 0 (removed) passes; a different pid or instance means
                    // another owner published during the graceful stop, and recovery stops.
                    int postGracefulPid = ReadDaemonInfoInt("pid");
                    if (postGracefulPid > 0 &&
                        (postGracefulPid != capturedDaemonPid || ReadDaemonInfoString("instanceId") != capturedInstanceId))
                    {
                        RecordWatchdogRecoveryFailure("daemon owner changed during graceful stop");
                        return;
                    }
                }
                // The forced stop is limited to the owners captured above, each re-verified before
                // it is killed.
                if (DaemonProcessPresent() && !StopUnhealthyDaemonOwnerForWatchdog(capturedDaemonOwners))
                {
                    RecordWatchdogRecoveryFailure("unhealthy daemon owner could not be stopped safely");
                    return;
                }
                if (!CleanupStaleDaemonRuntimeMetadata())
                {
                    RecordWatchdogRecoveryFailure("stale daemon runtime metadata could not be cleaned safely");
                    return;
                }

                AppendLog("daemon is not running; starting from tray watchdog");
                // The captured port is reused because CleanupStaleDaemonRuntimeMetadata has
                // deleted daemon.port and daemon.info.json by now.
                if (StartDaemonDirect(false, currentPort))
                {
                    AppendLog("tray watchdog recovery succeeded");
                    ResetDaemonWatchdogRecovery();
                }
                else RecordWatchdogRecoveryFailure("replacement daemon did not become healthy");
            }
        }

        /// <summary>
        /// Returns true only while a handoff is active and the staged update is not a terminal
        /// failure of that same active attempt. State values other than "applying" or
        /// "terminal-failed" are kept as "legacy".
        /// </summary>
        private bool PendingUpdatePreventsWatchdogRecovery()
        {
            string updateDir = Path.Combine(BinRoot, ".pending-update");
            if (!Directory.Exists(updateDir))
            {
                return false;
            }

            string state = "legacy";
            string reasonCode = "unknown";
            string semanticAttemptId = "";
            bool attemptIdPresent = false;
            string candidateStatePath = Path.Combine(BinRoot, ".pending-update-state.json");
            try
            {
                if (File.Exists(candidateStatePath))
                {
                    string json = File.ReadAllText(candidateStatePath, Encoding.UTF8);
                    string semanticState = ReadJsonString(json, "state");
                    string semanticId = ReadJsonString(json, "attemptId").Trim();
                    // Presence is detected textually, so a key with an invalid value still counts
                    // as present.
                    attemptIdPresent = json.IndexOf("\"attemptId\"", StringComparison.Ordinal) >= 0;
                    if (IsValidHandoffAttemptId(semanticId)) semanticAttemptId = semanticId;
                    if (string.Equals(semanticState, "applying", StringComparison.Ordinal) ||
                        string.Equals(semanticState, "terminal-failed", StringComparison.Ordinal))
                    {
                        state = semanticState;
                    }
                    reasonCode = NormalizePendingUpdateReasonCode(ReadJsonString(json, "reasonCode"));
                }
            }
            catch
            {
                // Fail closed and select the legacy string-only marker path.
                state = "legacy";
                reasonCode = "unreadable";
                attemptIdPresent = true;
            }

            // This call refreshes activeHandoffAttemptId and activeHandoffAttemptIdentityPresent,
            // which the expression below reads.
            bool handoffActive = HandoffPreventsWatchdogRecovery();
            // Only a failure for the exact still-active attempt retains the
            // historical behavior. After handoff ownership is gone, the journal
            // and verified tuple select restoration; never block recovery on an
            // old terminal marker because it cannot revive a child process.
            bool activeTerminalFailure = string.Equals(state, "terminal-failed", StringComparison.Ordinal) &&
                ((semanticAttemptId.Length > 0 && activeHandoffAttemptId.Length > 0 &&
                  string.Equals(semanticAttemptId, activeHandoffAttemptId, StringComparison.Ordinal)) ||
                 (!attemptIdPresent && !activeHandoffAttemptIdentityPresent));
            if (handoffActive && !activeTerminalFailure)
            {
                AppendLog("WARN tray watchdog pending update guard: active restart handoff owns the update; skipping direct start");
                return true;
            }

            // Logged on every false return, including when no handoff is active at all.
            AppendLog("WARN pending update " + state + " without active handoff; recovering formal runtime reason=" + reasonCode);
            return false;
        }

        /// <summary>
        /// Allow-list of reason codes; anything else, including null, becomes "unknown", so the log
        /// carries only fixed tokens.
        /// </summary>
        private static string NormalizePendingUpdateReasonCode(string reasonCode)
        {
            switch ((reasonCode ?? "").Trim())
            {
                case "handoff_active":
                case "hard_deadline_owner_claim":
                case "hard_deadline_wait_pids":
                case "hard_deadline_wait_port_release":
                case "hard_deadline_before_publish":
                case "hard_deadline_during_publish":
                case "lease_or_owner_lost":
                case "publish_failed":
                case "rollback_failed":
                case "daemon_start_failed":
                case "daemon_restore_failed":
                    return reasonCode.Trim();
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Known good requires the executable, launcher, managed CLI and resources directory, an
        /// installed-version file or this tick's verified proof, and no backup directory. Fatal
        /// runtime exceptions are rethrown; other errors mean not known good.
        /// </summary>
        private bool FormalRuntimeUnitIsKnownGood()
        {
            try
            {
                string runtimeVersion = ReadRuntimeInstalledVersion();
                string resourcesDir = Path.Combine(BinRoot, "resources");
                string galrinorDir = Path.Combine(BinRoot, "qodercli");
                string backupDir = Path.Combine(BinRoot, ".pending-update-backup");
                string dwsLauncher = Path.Combine(BinRoot,
                    runtimeConfig.DwsAgentLauncherBinaryName);
                string managedGalrinorCli = Path.Combine(galrinorDir,
                    runtimeConfig.ManagedGalrinorCliBinaryName);
                if (!File.Exists(CyteZoExe) ||
                    (runtimeVersion.Length <= 0 &&
                     !absentInstalledVersionRecoveryProvedForCurrentWatchdogTick) ||
                    !Directory.Exists(resourcesDir) || !File.Exists(dwsLauncher) ||
                    !File.Exists(managedGalrinorCli) ||
                    Directory.Exists(backupDir))
                {
                    return false;
                }
                return true;
            }
            catch (Exception error)
            {
                if (IsFatalHandoffCleanupException(error)) throw;
                return false;
            }
        }

        /// <summary>
        /// Deletes top-level ".pending-update-backup.*.cleanup" directories left by
        /// ConsumePendingUpdateBackupDirectory. A failure is logged and retried on the next tick.
        /// </summary>
        private void CleanupConsumedPendingUpdateBackupDirectories()
        {
            try
            {
                string[] cleanupDirs = Directory.GetDirectories(BinRoot, ".pending-update-backup.*.cleanup", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < cleanupDirs.Length; i += 1)
                {
                    string cleanupDir = cleanupDirs[i];
                    try
                    {
                        Directory.Delete(cleanupDir, true);
                    }
                    catch (Exception error)
                    {
                        AppendLog("WARN pending update backup cleanup remains retryable: " + error.GetType().Name);
                    }
                }
            }
            catch (Exception error)
            {
                AppendLog("WARN pending update backup cleanup scan failed: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// A present .installed-version makes the receipt obsolete, so it is deleted. Otherwise the
        /// receipt "v2:&lt;owner&gt;:&lt;64 hex&gt;" is honored only without a backup directory,
        /// with owner "preparation" or a valid attempt id, and with a digest equal to a fresh
        /// recomputation. Errors are logged and leave the proof unset.
        /// </summary>
        private void RestoreAbsentInstalledVersionRecoveryProofForCurrentWatchdogTick()
        {
            string receiptPath = Path.Combine(BinRoot, AbsentInstalledVersionRecoveryReceiptName);
            string installedVersionPath = Path.Combine(BinRoot, ".installed-version");
            string backupDir = Path.Combine(BinRoot, ".pending-update-backup");
            try
            {
                if (File.Exists(installedVersionPath))
                {
                    if (File.Exists(receiptPath)) File.Delete(receiptPath);
                    return;
                }
                if (Directory.Exists(backupDir) || !File.Exists(receiptPath)) return;
                string receipt = File.ReadAllText(receiptPath, Encoding.ASCII).Trim();
                if (!receipt.StartsWith("v2:", StringComparison.Ordinal)) return;
                // Attempt ids cannot contain ':', so a well-formed receipt splits into exactly
                // three parts.
                string[] parts = receipt.Split(':');
                if (parts.Length != 3) return;
                string owner = parts[1];
                string digest = parts[2];
                if (!string.Equals(owner, "preparation", StringComparison.Ordinal) &&
                    !IsValidHandoffAttemptId(owner))
                {
                    return;
                }
                if (!Regex.IsMatch(digest, "^[0-9a-f]{64}$")) return;
                // The recovery directory itself is mutable. A copied or
                // replayed well-formed receipt is cryptographically inert
                // unless it exactly re-derives the current formal snapshot.
                if (!string.Equals(ComputeFormalRuntimeIdentityDigest(), digest, StringComparison.Ordinal))
                {
                    return;
                }
                absentInstalledVersionRecoveryProvedForCurrentWatchdogTick = true;
            }
            catch (Exception error)
            {
                AppendLog("WARN absent installed-version recovery receipt could not be restored: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Writes "v2:&lt;attempt&gt;:&lt;digest&gt;" through a temp file named with attempt id and
        /// process id, then publishes it. An empty digest, meaning hashing failed or a reparse
        /// point was found, returns false without writing.
        /// </summary>
        private bool PublishAbsentInstalledVersionRecoveryReceipt(string attemptId)
        {
            // Only the longest-lived recovery directory preceding the atomic
            // backup->formal promotion is allowed to write this deliberately
            // unauthenticated hint. Every receipt is revalidated against the
            // exact formal content/metadata fingerprint before it is honored.
            if (!string.Equals(attemptId, "preparation", StringComparison.Ordinal) &&
                !IsValidHandoffAttemptId(attemptId))
            {
                return false;
            }
            string receiptPath = Path.Combine(BinRoot, AbsentInstalledVersionRecoveryReceiptName);
            string tempPath = receiptPath + "." + attemptId + "." +
                Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + ".tmp";
            try
            {
                string digest = ComputeFormalRuntimeIdentityDigest();
                if (digest.Length == 0) return false;
                File.WriteAllText(tempPath, "v2:" + attemptId + ":" + digest + Environment.NewLine, Encoding.ASCII);
                // The same-volume ReplaceFile authority gives readers either
                // the previous receipt or the complete replacement, never a
                // truncated file.
                McpOAuthDeepLink.PublishAtomicFile(tempPath, receiptPath, true);
                return true;
            }
            catch (Exception error)
            {
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }
                AppendLog("WARN absent installed-version recovery receipt could not be published: " + error.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Builds a canonical listing of the launcher binaries and every file under resources,
        /// sorted case-insensitively, one line per file as "relative\0length\0sha256\n" with
        /// forward slashes relative to BinRoot, then hashes that text. Returns "" on a reparse
        /// point, a missing file or any exception.
        /// </summary>
        private string ComputeFormalRuntimeIdentityDigest()
        {
            try
            {
                string resourcesDir = Path.Combine(BinRoot, "resources");
                var paths = new List<string>();
                paths.Add(CyteZoExe);
                paths.Add(Path.Combine(BinRoot,
                    runtimeConfig.DwsAgentLauncherBinaryName));
                paths.Add(Path.Combine(BinRoot, "qodercli",
                    runtimeConfig.ManagedGalrinorCliBinaryName));
                if (!Directory.Exists(resourcesDir) ||
                    (File.GetAttributes(resourcesDir) & FileAttributes.ReparsePoint) != 0) return "";
                // Explicit stack walk instead of recursive enumeration, so each child directory is
                // tested for a reparse point before it is entered.
                var stack = new Stack<string>();
                stack.Push(resourcesDir);
                while (stack.Count > 0)
                {
                    string current = stack.Pop();
                    foreach (string child in Directory.GetDirectories(current, "*", SearchOption.TopDirectoryOnly))
                    {
                        if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) return "";
                        stack.Push(child);
                    }
                    foreach (string file in Directory.GetFiles(current, "*", SearchOption.TopDirectoryOnly))
                    {
                        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) return "";
                        paths.Add(file);
                    }
                }
                paths.Sort(StringComparer.OrdinalIgnoreCase);
                var canonical = new StringBuilder();
                string rootPath = Path.GetFullPath(BinRoot).TrimEnd(Path.DirectorySeparatorChar);
                foreach (string path in paths)
                {
                    // A missing file returns "" so a partial unit never yields a digest.
                    if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return "";
                    var info = new FileInfo(path);
                    string relative = Path.GetFullPath(path).Substring(rootPath.Length + 1).Replace('\\', '/');
                    canonical.Append(relative).Append('\0')
                        .Append(info.Length.ToString(CultureInfo.InvariantCulture)).Append('\0')
                        .Append(Sha256File(path)).Append('\n');
                }
                using (var sha = SHA256.Create())
                {
                    return ToLowerHex(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString())));
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns lowercase hex.
        /// </summary>
        private static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return ToLowerHex(sha.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Trace: bytes {0xAB, 0x01} → "AB-01" → "ab01".
        /// </summary>
        private static string ToLowerHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Retries earlier tombstones, renames the backup to
        /// "&lt;backup&gt;.&lt;attempt&gt;.&lt;pid&gt;.&lt;ticks&gt;.cleanup", then deletes it
        /// recursively. A failed rename returns false; a failed delete is logged and left for the
        /// next tick. Returns whether the original backup path is gone.
        /// </summary>
        private bool ConsumePendingUpdateBackupDirectory(string backupDir, string attemptId, long ownerPid)
        {
            // Retry an earlier durable-rename cleanup owned by an exited
            // transaction before attempting a new one. A lingering tombstone is
            // process inventory, not mutable state that may block recovery.
            CleanupConsumedPendingUpdateBackupDirectories();
            if (!Directory.Exists(backupDir)) return true;
            string cleanupDir = backupDir + "." + attemptId + "." +
                ownerPid.ToString(CultureInfo.InvariantCulture) + "." +
                DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".cleanup";
            try
            {
                Directory.Move(backupDir, cleanupDir);
            }
            catch (Exception error)
            {
                if (IsFatalHandoffCleanupException(error)) throw;
                return false;
            }
            try
            {
                Directory.Delete(cleanupDir, true);
            }
            catch (Exception error)
            {
                AppendLog("WARN pending update backup cleanup remains retryable: " + error.GetType().Name);
            }
            return !Directory.Exists(backupDir);
        }

        private void ClearInterruptedRecoveryUnverifiableTupleObservation()
        {
            interruptedRecoveryUnverifiableTupleSinceUtc = DateTime.MinValue;
            interruptedRecoveryUnverifiableJournalAttemptId = "";
            interruptedRecoveryUnverifiableJournalOwnerPid = 0;
            interruptedRecoveryUnverifiableTupleSnapshot = null;
        }

        /// <summary>
        /// Two-sighting reaper for an attempt file with an invalid id. The first sighting records
        /// the tuple and time and returns false. A later call with the same journal attempt and
        /// owner pid and an identical tuple reaps it after two minutes if the owner has exited.
        /// Trace: seen at T, seen again at T+1 min → false; T+2 min unchanged → reaped. Any
        /// difference clears the observation.
        /// </summary>
        private bool ObserveAndReapUnverifiableCommittedHandoffTuple(
            string handoffLockFile,
            string handoffOwnerFile,
            string handoffAttemptFile,
            string journalAttemptId,
            int journalOwnerPid)
        {
            HandoffTupleSnapshot observed;
            if (!TrySnapshotHandoffTuple(handoffLockFile, handoffOwnerFile, handoffAttemptFile, out observed) ||
                !observed.Attempt.Present)
            {
                ClearInterruptedRecoveryUnverifiableTupleObservation();
                return false;
            }
            // This path is only for an invalid fixed claim the current native
            // helpers would never publish. A valid committed identity, equal
            // legacy identity, or captured owner mismatch is handled above/below.
            string expectedOwner = journalOwnerPid.ToString(CultureInfo.InvariantCulture);
            // An owner file, when present, must hold exactly the journal's owner pid; an absent
            // owner file is accepted.
            if (observed.Owner.Present &&
                (observed.Owner.AsciiText == null ||
                 !string.Equals(observed.Owner.AsciiText.Trim(), expectedOwner, StringComparison.Ordinal)))
            {
                ClearInterruptedRecoveryUnverifiableTupleObservation();
                return false;
            }
            if (!HandoffOwnerHasExited(expectedOwner))
            {
                ClearInterruptedRecoveryUnverifiableTupleObservation();
                return false;
            }

            // Repeated means same journal attempt, same owner pid, and a tuple equal in bytes and
            // metadata to the first sighting.
            bool repeated = interruptedRecoveryUnverifiableTupleSnapshot != null &&
                string.Equals(interruptedRecoveryUnverifiableJournalAttemptId, journalAttemptId, StringComparison.Ordinal) &&
                interruptedRecoveryUnverifiableJournalOwnerPid == journalOwnerPid &&
                HandoffTupleSnapshotsMatch(interruptedRecoveryUnverifiableTupleSnapshot, observed);
            if (!repeated)
            {
                interruptedRecoveryUnverifiableTupleSnapshot = observed;
                interruptedRecoveryUnverifiableJournalAttemptId = journalAttemptId;
                interruptedRecoveryUnverifiableJournalOwnerPid = journalOwnerPid;
                interruptedRecoveryUnverifiableTupleSinceUtc = DateTime.UtcNow;
                return false;
            }
            if (DateTime.UtcNow < interruptedRecoveryUnverifiableTupleSinceUtc.AddMilliseconds(HandoffProvisionalIdentityGraceMs))
            {
                return false;
            }

            // Fresh same-attempt authority: lock, owner, attempt, and exited owner
            // must still describe the exact tuple above. No guessed owner id,
            // instance, path, CPU timestamp, age, or command line participates.
            HandoffTupleSnapshot confirmed;
            if (!TrySnapshotHandoffTuple(handoffLockFile, handoffOwnerFile, handoffAttemptFile, out confirmed) ||
                !HandoffTupleSnapshotsMatch(observed, confirmed))
            {
                ClearInterruptedRecoveryUnverifiableTupleObservation();
                return false;
            }
            if (!HandoffOwnerHasExited(expectedOwner) ||
                (confirmed.Owner.Present &&
                 (confirmed.Owner.AsciiText == null ||
                  !string.Equals(confirmed.Owner.AsciiText.Trim(), expectedOwner, StringComparison.Ordinal))))
            {
                ClearInterruptedRecoveryUnverifiableTupleObservation();
                return false;
            }
            // The tuple is re-verified inside CleanupStaleHandoffTupleSnapshot immediately before
            // it is moved.
            bool reaped = CleanupStaleHandoffTupleSnapshot(
                handoffLockFile,
                handoffOwnerFile,
                handoffAttemptFile,
                confirmed);
            ClearInterruptedRecoveryUnverifiableTupleObservation();
            return reaped;
        }

        /// <summary>
        /// Rolls back an interrupted publication from .pending-update-backup. Without a journal,
        /// uncommitted preparation is removed. With one, it validates the journal and backup
        /// evidence, requires the owner to have exited, reconciles the handoff attempt file, moves
        /// published files back into .pending-update, restores backups, checks the result and
        /// consumes the backup. Returns true when no backup remains.
        /// </summary>
        private bool RecoverInterruptedPendingUpdateTransaction()
        {
            string backupDir = Path.Combine(BinRoot, ".pending-update-backup");
            if (!Directory.Exists(backupDir))
            {
                ClearInterruptedRecoveryUnverifiableTupleObservation();
                return true;
            }

            try
            {
                string journalPath = Path.Combine(backupDir, ".handoff-transaction.json");
                if (!File.Exists(journalPath))
                {
                    return RemoveUncommittedPendingUpdatePreparation(backupDir);
                }

                string journalJson = File.ReadAllText(journalPath, Encoding.UTF8);
                string attemptId = ReadJsonString(journalJson, "attemptId").Trim();
                string phase = ReadJsonString(journalJson, "phase").Trim();
                string installedVersionState = ReadJsonString(journalJson, "installedVersionState");
                string installedVersionValue = ReadJsonString(journalJson, "installedVersionValue");
                string formalInstalledVersion = Path.Combine(BinRoot, ".installed-version");
                string backupInstalledVersion = Path.Combine(backupDir, ".installed-version");
                string backupAbsentMarker = Path.Combine(backupDir, ".installed-version.absent");
                // Field presence is tested separately from value, because an empty value and a
                // missing field mean different things; the two fields must appear together.
                bool stateFieldPresent = Regex.IsMatch(journalJson,
                    "\\\"installedVersionState\\\"\\s*:");
                bool valueFieldPresent = Regex.IsMatch(journalJson,
                    "\\\"installedVersionValue\\\"\\s*:");
                if (stateFieldPresent != valueFieldPresent)
                {
                    return false;
                }
                if (!stateFieldPresent)
                {
                    // Legacy journals: a backup version file without an absent marker means
                    // "present"; an absent marker reading "absent" without a version file means
                    // "absent"; any other mix is refused.
                    if (File.Exists(backupInstalledVersion) && !File.Exists(backupAbsentMarker))
                    {
                        installedVersionState = "present";
                        installedVersionValue = File.ReadAllText(backupInstalledVersion, Encoding.UTF8);
                        if (installedVersionValue.Trim().Length == 0) return false;
                    }
                    else if (!File.Exists(backupInstalledVersion) && File.Exists(backupAbsentMarker) &&
                        string.Equals(File.ReadAllText(backupAbsentMarker, Encoding.ASCII).Trim(), "absent", StringComparison.Ordinal))
                    {
                        installedVersionState = "absent";
                        installedVersionValue = "";
                    }
                    else
                    {
                        AppendLog("WARN legacy installed version contract is missing or ambiguous");
                        return false;
                    }
                }
                // NumberStyles.None accepts digits only, so a sign, whitespace or a value beyond
                // int range fails parsing and the journal is refused.
                Match ownerMatch = Regex.Match(journalJson, @"\""ownerPid\""\s*:\s*(\d+)");
                int ownerPid;
                // Refuses unless the attempt id is valid, the phase is "publishing", the state is
                // present with a non-blank value or absent with an empty value, and the owner pid
                // is positive.
                if (!IsValidHandoffAttemptId(attemptId) ||
                    !string.Equals(phase, "publishing", StringComparison.Ordinal) ||
                    (!string.Equals(installedVersionState, "present", StringComparison.Ordinal) &&
                     !string.Equals(installedVersionState, "absent", StringComparison.Ordinal)) ||
                    (string.Equals(installedVersionState, "present", StringComparison.Ordinal) &&
                     installedVersionValue.Trim().Length == 0) ||
                    (string.Equals(installedVersionState, "absent", StringComparison.Ordinal) &&
                     installedVersionValue.Length != 0) ||
                    !ownerMatch.Success || !int.TryParse(ownerMatch.Groups[1].Value,
                        NumberStyles.None, CultureInfo.InvariantCulture, out ownerPid) || ownerPid <= 0)
                {
                    return false;
                }
                // The backup evidence must agree exactly with the journal, e.g. state "present"
                // requires the backup version file with identical text and no absent marker.
                if (string.Equals(installedVersionState, "present", StringComparison.Ordinal))
                {
                    if (!File.Exists(backupInstalledVersion) || File.Exists(backupAbsentMarker) ||
                        !string.Equals(File.ReadAllText(backupInstalledVersion, Encoding.UTF8), installedVersionValue, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
                else if (File.Exists(backupInstalledVersion) || !File.Exists(backupAbsentMarker) ||
                    !string.Equals(File.ReadAllText(backupAbsentMarker, Encoding.ASCII).Trim(), "absent", StringComparison.Ordinal))
                {
                    return false;
                }
                // A live owner means the transaction is not interrupted; recovery waits for a
                // later tick.
                if (!HandoffOwnerHasExited(ownerPid.ToString(CultureInfo.InvariantCulture)))
                {
                    ClearInterruptedRecoveryUnverifiableTupleObservation();
                    return false;
                }

                // The attempt may already have had its external handoff tuple
                // cleaned while the owner is still unwinding. Never let that
                // stale journal pair a new attempt with an old backup, and
                // never reuse the fixed tuple from this exited attempt: first
                // complete that exact attempt's atomic cleanup.
                string handoffLockFile = Path.Combine(BinRoot, "handoff.lock");
                string handoffOwnerFile = Path.Combine(BinRoot, "handoff.lock.owner");
                string handoffAttemptFile = Path.Combine(BinRoot, "handoff.lock.attempt");
                HandoffFileSnapshot currentAttemptSnapshot;
                if (!TrySnapshotHandoffFile(handoffAttemptFile, out currentAttemptSnapshot))
                {
                    // Transient sharing/ACL/range contention is unknown, not
                    // stale identity. Never infer captured absence or rewrite
                    // the repair receipt; a retry must recapture and classify.
                    ClearInterruptedRecoveryUnverifiableTupleObservation();
                    return false;
                }
                bool currentAttemptPresent = currentAttemptSnapshot.Present;
                string currentAttemptId = currentAttemptSnapshot.AsciiText == null
                    ? ""
                    : currentAttemptSnapshot.AsciiText.Trim();
                HandoffTupleSnapshot capturedTupleSnapshot = null;
                // A "cleanup.*" attempt is a committed tombstone from an earlier reaper; it counts
                // as no attempt only when lock and owner are absent and its ready file holds the
                // same token.
                if (currentAttemptPresent && currentAttemptId.StartsWith("cleanup.", StringComparison.Ordinal))
                {
                    // Another recovery path may have durably consumed the
                    // current journal and then crashed after committing its
                    // authoritative tombstone. With lock and owner already
                    // absent, recognize that exact non-attempt generation;
                    // never let it masquerade as the current legacy marker and
                    // recapture the consumed journal.
                    if (!IsValidHandoffAttemptId(currentAttemptId) ||
                        !TrySnapshotHandoffTuple(handoffLockFile, handoffOwnerFile, handoffAttemptFile, out capturedTupleSnapshot) ||
                        capturedTupleSnapshot.Lock.Present ||
                        capturedTupleSnapshot.Owner.Present ||
                        !HandoffFileSnapshotsMatch(capturedTupleSnapshot.Attempt, currentAttemptSnapshot) ||
                        !HandoffFileMatches(handoffAttemptFile + "." + currentAttemptId + ".ready", true, currentAttemptId))
                    {
                        return false;
                    }
                    currentAttemptPresent = false;
                }
                // A present attempt file with an invalid id goes through the two-sighting reaper
                // before recovery may continue.
                if (currentAttemptPresent && !IsValidHandoffAttemptId(currentAttemptId))
                {
                    if (!ObserveAndReapUnverifiableCommittedHandoffTuple(
                        handoffLockFile,
                        handoffOwnerFile,
                        handoffAttemptFile,
                        attemptId,
                        ownerPid))
                    {
                        return false;
                    }
                    currentAttemptPresent = false;
                }
                // A valid present attempt must be the journal's own attempt, and its owner file,
                // when present, must hold the journal's pid, before the tuple is removed by
                // content match.
                if (currentAttemptPresent)
                {
                    ClearInterruptedRecoveryUnverifiableTupleObservation();

                    if (!string.Equals(currentAttemptId, attemptId, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    bool currentLockPresent = File.Exists(handoffLockFile);
                    bool currentOwnerPresent = File.Exists(handoffOwnerFile);
                    string currentLockContent = ReadHandoffText(handoffLockFile);
                    string currentOwnerContent = ReadHandoffText(handoffOwnerFile);
                    if (currentOwnerPresent && !string.Equals(currentOwnerContent, ownerPid.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    {
                        return false;
                    }
                    if (!CleanupStaleHandoffTuple(
                        handoffLockFile,
                        handoffOwnerFile,
                        handoffAttemptFile,
                        currentLockPresent,
                        currentLockContent,
                        currentOwnerPresent,
                        currentOwnerContent,
                        true,
                        currentAttemptId))
                    {
                        return false;
                    }
                }
                else
                {
                    ClearInterruptedRecoveryUnverifiableTupleObservation();
                }

                string pendingUpdateDir = Path.Combine(BinRoot, ".pending-update");
                string pendingGalrinorCliDir = Path.Combine(pendingUpdateDir, "qodercli");
                string galrinorCliDir = Path.Combine(BinRoot, "qodercli");
                string pendingCyteZoExe = Path.Combine(pendingUpdateDir, runtimeConfig.CyteZoExeName);
                string pendingDwsLauncher = Path.Combine(pendingUpdateDir,
                    runtimeConfig.DwsAgentLauncherBinaryName);
                string pendingManagedGalrinorCli = Path.Combine(pendingGalrinorCliDir,
                    runtimeConfig.ManagedGalrinorCliBinaryName);
                string pendingResourcesDir = Path.Combine(pendingUpdateDir, "resources");
                string dwsLauncher = Path.Combine(BinRoot,
                    runtimeConfig.DwsAgentLauncherBinaryName);
                string managedGalrinorCli = Path.Combine(galrinorCliDir,
                    runtimeConfig.ManagedGalrinorCliBinaryName);
                string resourcesDir = Path.Combine(BinRoot, "resources");
                string backupCyteZoExe = Path.Combine(backupDir, runtimeConfig.CyteZoExeName);
                string backupDwsLauncher = Path.Combine(backupDir,
                    runtimeConfig.DwsAgentLauncherBinaryName);
                string backupManagedGalrinorCli = Path.Combine(backupDir, "qodercli",
                    runtimeConfig.ManagedGalrinorCliBinaryName);
                string backupResourcesDir = Path.Combine(backupDir, "resources");
                // && binds tighter than ||, so each line tests one component. If any component
                // exists in backup, formal and pending at once, recovery refuses instead of
                // choosing which copy to keep.
                if (File.Exists(backupCyteZoExe) && File.Exists(CyteZoExe) && File.Exists(pendingCyteZoExe) ||
                    File.Exists(backupDwsLauncher) && File.Exists(dwsLauncher) && File.Exists(pendingDwsLauncher) ||
                    File.Exists(backupManagedGalrinorCli) && File.Exists(managedGalrinorCli) && File.Exists(pendingManagedGalrinorCli) ||
                    Directory.Exists(backupResourcesDir) && Directory.Exists(resourcesDir) && Directory.Exists(pendingResourcesDir))
                {
                    return false;
                }
                HandoffTupleSnapshot recapturedTupleSnapshot;
                // The captured tombstone tuple is re-verified right before files move; a replaced
                // attempt file abandons recovery.
                if (capturedTupleSnapshot != null)
                {
                    // The fixed attempt file is only the exact-generation
                    // authority. Shared lock and owner may legitimately be
                    // recreated by unrelated timeout paths after capture
                    // because the old owner has already exited. Any new or
                    // replaced attempt file, however, abandons recovery
                    // without deleting its replacement tuple.
                    if (!TrySnapshotHandoffTuple(handoffLockFile, handoffOwnerFile, handoffAttemptFile, out recapturedTupleSnapshot) ||
                        !HandoffTupleSnapshotsMatch(capturedTupleSnapshot, recapturedTupleSnapshot) ||
                        !HandoffFileMatches(handoffAttemptFile + "." + currentAttemptId + ".ready", true, currentAttemptId))
                    {
                        return false;
                    }
                }

                // First the published files move back into .pending-update, then backups move into
                // the freed formal paths. The order matters because moves skip occupied
                // destinations. Trace: formal exe (new), pending missing, backup exe (old) →
                // pending gets new, formal gets old.
                MovePendingUpdateArtifactIfDestinationMissing(CyteZoExe, pendingCyteZoExe);
                MovePendingUpdateArtifactIfDestinationMissing(dwsLauncher, pendingDwsLauncher);
                MovePendingUpdateArtifactIfDestinationMissing(managedGalrinorCli, pendingManagedGalrinorCli);
                MovePendingUpdateArtifactIfDestinationMissing(resourcesDir, pendingResourcesDir);
                MovePendingUpdateArtifactIfDestinationMissing(backupCyteZoExe, CyteZoExe);
                MovePendingUpdateArtifactIfDestinationMissing(backupDwsLauncher, dwsLauncher);
                MovePendingUpdateArtifactIfDestinationMissing(backupManagedGalrinorCli, managedGalrinorCli);
                MovePendingUpdateArtifactIfDestinationMissing(backupResourcesDir, resourcesDir);
                // Control files are restored by atomic replace and hash-checked. A ".absent"
                // marker instead means the formal file must not exist after recovery, and both
                // markers together refuse.
                string[] restorableControlFiles = new[] { "payload-manifest.json", "cytezo-runtime-inventory.exe" };
                for (int i = 0; i < restorableControlFiles.Length; i += 1)
                {
                    string fileName = restorableControlFiles[i];
                    string backupFile = Path.Combine(backupDir, fileName);
                    string formalFile = Path.Combine(BinRoot, fileName);
                    string backupFileAbsentMarker = backupFile + ".absent";
                    if (File.Exists(backupFile))
                    {
                        if (File.Exists(backupFileAbsentMarker)) return false;
                        ReplaceFileAtomicallyFromBackup(backupFile, formalFile);
                        if (!string.Equals(Sha256File(backupFile), Sha256File(formalFile), StringComparison.Ordinal)) return false;
                    }
                    else if (File.Exists(backupFileAbsentMarker))
                    {
                        if (!string.Equals(File.ReadAllText(backupFileAbsentMarker, Encoding.ASCII).Trim(), "absent", StringComparison.Ordinal)) return false;
                        if (File.Exists(formalFile)) File.Delete(formalFile);
                        if (File.Exists(formalFile)) return false;
                    }
                }
                if (File.Exists(backupInstalledVersion))
                {
                    ReplaceFileAtomicallyFromBackup(backupInstalledVersion, formalInstalledVersion);
                }
                else if (File.Exists(backupAbsentMarker))
                {
                    if (File.Exists(formalInstalledVersion)) File.Delete(formalInstalledVersion);
                }
                string pendingVersion = Path.Combine(pendingUpdateDir, ".pending-version");
                // Success requires a complete formal unit whose version state matches the journal,
                // a complete .pending-update with a non-blank .pending-version and both control
                // files, and no component left in the backup.
                bool installationCommitted =
                    File.Exists(CyteZoExe) &&
                    File.Exists(dwsLauncher) &&
                    File.Exists(managedGalrinorCli) &&
                    Directory.Exists(resourcesDir) &&
                    ((string.Equals(installedVersionState, "present", StringComparison.Ordinal) &&
                      File.Exists(formalInstalledVersion) &&
                      string.Equals(File.ReadAllText(formalInstalledVersion, Encoding.UTF8),
                          installedVersionValue, StringComparison.Ordinal)) ||
                     (string.Equals(installedVersionState, "absent", StringComparison.Ordinal) &&
                      !File.Exists(formalInstalledVersion))) &&
                    (File.Exists(pendingCyteZoExe) &&
                     File.Exists(pendingDwsLauncher) &&
                     File.Exists(pendingManagedGalrinorCli) &&
                     Directory.Exists(pendingResourcesDir) && File.Exists(pendingVersion) &&
                     File.Exists(Path.Combine(pendingUpdateDir, "payload-manifest.json")) &&
                     File.Exists(Path.Combine(pendingUpdateDir, "cytezo-runtime-inventory.exe")) &&
                     File.ReadAllText(pendingVersion).Trim().Length > 0 &&
                     !File.Exists(backupCyteZoExe) && !File.Exists(backupDwsLauncher) &&
                     !File.Exists(backupManagedGalrinorCli)) && !Directory.Exists(backupResourcesDir);
                if (!installationCommitted) return false;
                bool recoveredAbsentBaseline = string.Equals(
                    installedVersionState,
                    "absent",
                    StringComparison.Ordinal);
                // An absent baseline would fail FormalRuntimeUnitIsKnownGood on later ticks, so a
                // receipt tied to the restored file digest must be published before the backup is
                // consumed.
                if (recoveredAbsentBaseline &&
                    !PublishAbsentInstalledVersionRecoveryReceipt(attemptId))
                {
                    return false;
                }
                // Also set for this tick, because the receipt restore already ran at the start of
                // the tick.
                absentInstalledVersionRecoveryProvedForCurrentWatchdogTick =
                    recoveredAbsentBaseline;
                if (!ConsumePendingUpdateBackupDirectory(backupDir, attemptId, ownerPid)) return false;
                ClearInterruptedRecoveryUnverifiableTupleObservation();
                AppendLog("WARN recovered interrupted pending update transaction from an exited handoff owner");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the backup to a temp file beside the destination, on the same volume, then
        /// publishes it. The backup stays intact for the hash comparison that follows; the temp
        /// file is removed in finally.
        /// </summary>
        private static void ReplaceFileAtomicallyFromBackup(string backupPath, string destinationPath)
        {
            string sourcePath = destinationPath + ".restore." +
                Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + ".tmp";
            try
            {
                File.Copy(backupPath, sourcePath, true);
                McpOAuthDeepLink.PublishAtomicFile(sourcePath, destinationPath, true);
            }
            finally
            {
                try
                {
                    if (File.Exists(sourcePath)) File.Delete(sourcePath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Handles a backup without a journal. It is removable only if no component was moved into
        /// the backup, all formal and pending components exist, the version evidence is consistent,
        /// and every entry has an expected name. It then publishes a receipt for an absent baseline
        /// and consumes the backup with owner pid 0.
        /// </summary>
        private bool RemoveUncommittedPendingUpdatePreparation(string backupDir)
        {
            try
            {
                string pendingDir = Path.Combine(BinRoot, ".pending-update");
                string backupInstalledVersion = Path.Combine(backupDir, ".installed-version");
                string backupAbsentMarker = Path.Combine(backupDir, ".installed-version.absent");
                string formalInstalledVersion = Path.Combine(BinRoot, ".installed-version");
                string[] promotedFiles = new[] {
                    Path.Combine(backupDir, runtimeConfig.CyteZoExeName),
                    Path.Combine(backupDir, runtimeConfig.DwsAgentLauncherBinaryName),
                    Path.Combine(backupDir, "qodercli",
                        runtimeConfig.ManagedGalrinorCliBinaryName),
                    Path.Combine(backupDir, "resources")
                };
                for (int i = 0; i < promotedFiles.Length; i += 1)
                {
                    if (File.Exists(promotedFiles[i]) || Directory.Exists(promotedFiles[i])) return false;
                }
                string[] formalFiles = new[] {
                    CyteZoExe,
                    Path.Combine(BinRoot, runtimeConfig.DwsAgentLauncherBinaryName),
                    Path.Combine(BinRoot, "qodercli",
                        runtimeConfig.ManagedGalrinorCliBinaryName),
                    Path.Combine(pendingDir, runtimeConfig.CyteZoExeName),
                    Path.Combine(pendingDir, runtimeConfig.DwsAgentLauncherBinaryName),
                    Path.Combine(pendingDir, "qodercli",
                        runtimeConfig.ManagedGalrinorCliBinaryName)
                };
                for (int i = 0; i < formalFiles.Length; i += 1)
                {
                    if (!File.Exists(formalFiles[i])) return false;
                }
                if (!Directory.Exists(Path.Combine(BinRoot, "resources")) ||
                    !Directory.Exists(Path.Combine(pendingDir, "resources")))
                {
                    return false;
                }
                // Evidence is valid when the backup is empty or holds only preparation temp files;
                // otherwise one of the two checks below must hold.
                string[] entries = Directory.GetFileSystemEntries(backupDir);
                bool versionEvidenceValid = entries.Length == 0;
                if (entries.Length > 0)
                {
                    versionEvidenceValid = true;
                    foreach (string entry in entries)
                    {
                        string name = Path.GetFileName(entry);
                        if (!PrepareVersionEvidenceTempNamePattern.IsMatch(name))
                        {
                            versionEvidenceValid = false;
                            break;
                        }
                    }
                }
                // Accepted when the backup version file, with no absent marker, equals the formal
                // version file byte for byte as text.
                versionEvidenceValid = versionEvidenceValid ||
                    (File.Exists(backupInstalledVersion) && !File.Exists(backupAbsentMarker) &&
                     File.Exists(formalInstalledVersion) &&
                     string.Equals(File.ReadAllText(backupInstalledVersion, Encoding.UTF8),
                        File.ReadAllText(formalInstalledVersion, Encoding.UTF8),
                        StringComparison.Ordinal));
                // Accepted when the marker reads "absent" and neither version file exists.
                versionEvidenceValid = versionEvidenceValid ||
                    (File.Exists(backupAbsentMarker) && !File.Exists(backupInstalledVersion) &&
                     !File.Exists(formalInstalledVersion) &&
                     string.Equals(File.ReadAllText(backupAbsentMarker, Encoding.ASCII).Trim(),
                        "absent", StringComparison.Ordinal));
                if (!versionEvidenceValid) return false;
                // Trace: empty backup and no formal version file → absent baseline → the receipt
                // owner is "preparation".
                bool recoveredAbsentBaseline =
                    !File.Exists(formalInstalledVersion) &&
                    !File.Exists(backupInstalledVersion);
                // Second scan: every entry must be a version file, an absent marker, a journal
                // temp ".handoff-transaction.json.<x>.tmp", or a preparation temp file.
                foreach (string entry in Directory.GetFileSystemEntries(backupDir))
                {
                    string name = Path.GetFileName(entry);
                    bool expected = string.Equals(name, ".installed-version", StringComparison.Ordinal) ||
                        string.Equals(name, ".installed-version.absent", StringComparison.Ordinal) ||
                        Regex.IsMatch(name, "^\\.handoff-transaction\\.json\\..+\\.tmp$") ||
                        PrepareVersionEvidenceTempNamePattern.IsMatch(name);
                    if (!expected) return false;
                }
                if (recoveredAbsentBaseline &&
                    !PublishAbsentInstalledVersionRecoveryReceipt("preparation"))
                {
                    return false;
                }
                absentInstalledVersionRecoveryProvedForCurrentWatchdogTick = recoveredAbsentBaseline;
                if (!ConsumePendingUpdateBackupDirectory(backupDir, "preparation", 0)) return false;
                AppendLog("WARN removed uncommitted pending update preparation before any publication move");
                return true;
            }
            catch (Exception error)
            {
                AppendLog("WARN uncommitted pending update preparation could not be removed: " + error.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Moves a file or directory only when the source exists and nothing occupies the
        /// destination, creating the parent first. A rerun after partial progress therefore skips
        /// moves already done.
        /// </summary>
        private static void MovePendingUpdateArtifactIfDestinationMissing(string source, string destination)
        {
            bool sourceIsFile = File.Exists(source);
            bool sourceIsDirectory = Directory.Exists(source);
            if ((!sourceIsFile && !sourceIsDirectory) || File.Exists(destination) || Directory.Exists(destination))
            {
                return;
            }
            string parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            if (sourceIsDirectory) Directory.Move(source, destination);
            else File.Move(source, destination);
        }

        /// <summary>
        /// Also clears the port-conflict pause and the readiness grace; the reset is logged only
        /// when attempts or the exhaustion flag were set.
        /// </summary>
        public void ResetDaemonWatchdogRecovery()
        {
            StartupConflictPort = 0;
            if (watchdogRecoveryAttempts > 0 || watchdogRecoveryExhaustionLogged)
            {
                AppendLog("tray watchdog recovery budget reset");
            }
            watchdogRecoveryAttempts = 0;
            watchdogCooldownLoggedAttempt = 0;
            watchdogNextRecoveryUtc = DateTime.MinValue;
            watchdogRecoveryExhaustionLogged = false;
            ClearWatchdogOwnerReadinessGrace();
        }

        /// <summary>
        /// True when daemon.info.json names a pid that is among the verified live owners.
        /// </summary>
        private bool OwnerMetadataPublishedByLiveOwner(List<int> ownerPids)
        {
            int metadataPid = ReadDaemonInfoInt("pid");
            return metadataPid > 0 && ownerPids.Contains(metadataPid);
        }

        /// <summary>
        /// Keys the grace by sorted owner pids plus metadata state. Trace: pids [812, 404] with
        /// metadata published → "404,812:metadata-published". A new key starts the timer and
        /// returns false; the same key returns true after 2 min (published) or 10 min (booting).
        /// </summary>
        private bool OwnerReadinessGraceElapsed(List<int> ownerPids, bool metadataPublished)
        {
            var sortedPids = new List<int>(ownerPids);
            sortedPids.Sort();
            var builder = new StringBuilder();
            foreach (int pid in sortedPids)
            {
                if (builder.Length > 0)
                {
                    builder.Append(",");
                }
                builder.Append(pid.ToString(CultureInfo.InvariantCulture));
            }
            string ownerKey = builder.ToString() + (metadataPublished ? ":metadata-published" : ":booting");
            int grace = metadataPublished ? WatchdogOwnerReadinessGraceMs : WatchdogOwnerBootGraceMs;
            if (!string.Equals(ownerKey, watchdogUnhealthyOwnerKey, StringComparison.Ordinal) ||
                watchdogUnhealthyOwnerSinceUtc == DateTime.MinValue)
            {
                watchdogUnhealthyOwnerKey = ownerKey;
                watchdogUnhealthyOwnerSinceUtc = DateTime.UtcNow;
                AppendLog((metadataPublished
                    ? "daemon process exists but health is not ready; holding readiness grace before recovery pid(s)="
                    : "daemon process exists but runtime metadata is not published; still booting, holding extended boot grace pid(s)=")
                    + ownerKey);
                return false;
            }
            return DateTime.UtcNow >= watchdogUnhealthyOwnerSinceUtc.AddMilliseconds(grace);
        }

        private void ClearWatchdogOwnerReadinessGrace()
        {
            watchdogUnhealthyOwnerKey = "";
            watchdogUnhealthyOwnerSinceUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Denies after three attempts, logging exhaustion once, and during cooldown, logging once
        /// per attempt number.
        /// </summary>
        private bool CanAttemptWatchdogRecovery()
        {
            if (watchdogRecoveryAttempts >= WatchdogRecoveryMaxAttempts)
            {
                if (!watchdogRecoveryExhaustionLogged)
                {
                    watchdogRecoveryExhaustionLogged = true;
                    AppendLog("tray watchdog recovery budget exhausted; automatic restart is disabled until explicit user action or healthy daemon recovery");
                }
                return false;
            }
            if (DateTime.UtcNow < watchdogNextRecoveryUtc)
            {
                if (watchdogCooldownLoggedAttempt != watchdogRecoveryAttempts)
                {
                    watchdogCooldownLoggedAttempt = watchdogRecoveryAttempts;
                    AppendLog("tray watchdog recovery cooling down after attempt " + watchdogRecoveryAttempts.ToString(CultureInfo.InvariantCulture));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs the failed attempt; when it was the third, the exhaustion message is logged here
        /// unless already logged.
        /// </summary>
        private void RecordWatchdogRecoveryFailure(string reason)
        {
            AppendLog("tray watchdog recovery failed attempt=" +
                watchdogRecoveryAttempts.ToString(CultureInfo.InvariantCulture) +
                " reason=" + reason);
            if (watchdogRecoveryAttempts >= WatchdogRecoveryMaxAttempts && !watchdogRecoveryExhaustionLogged)
            {
                watchdogRecoveryExhaustionLogged = true;
                AppendLog("tray watchdog recovery budget exhausted; automatic restart is disabled until explicit user action or healthy daemon recovery");
            }
        }

        /// <summary>
        /// Decides whether a handoff owns the runtime, and as a side effect removes stale handoff
        /// files and refreshes the active attempt fields. Order: executor ticket, attempt capture,
        /// committed cleanup tombstone, lock file with expiry and owner liveness, attempt without
        /// lock (provisional grace), then a lone owner file.
        /// </summary>
        private bool HandoffPreventsWatchdogRecovery()
        {
            if (LinkedUpdateExecutorTicketActive())
            {
                // The fixed executor lock owns the platform update lease.
                // Waiting here is finite, so a crashed executor cannot block
                // recovery forever even if its journal remains in .applying.
                activeHandoffAttemptId = "";
                activeHandoffAttemptIdentityPresent = false;
                AppendLog("linked update executor ticket is active; skipping tray watchdog recovery");
                return true;
            }
            string lockFile = Path.Combine(BinRoot, "handoff.lock");
            string ownerFile = Path.Combine(BinRoot, "handoff.lock.owner");
            string attemptFile = Path.Combine(BinRoot, "handoff.lock.attempt");
            activeHandoffAttemptId = "";
            // Identity presence is based on the attempt file's existence, whatever its content.
            activeHandoffAttemptIdentityPresent = File.Exists(attemptFile);
            string captured = ReadHandoffText(attemptFile);
            if (IsValidHandoffAttemptId(captured))
            {
                // Treat invalid content as a legacy pattern-matched marker.
                // Never let arbitrary attempt syntax retarget pending-update.state.
                activeHandoffAttemptId = captured;
            }
            // A committed tombstone is left in place and does not block recovery.
            if (activeHandoffAttemptIdentityPresent &&
                captured.StartsWith("cleanup.", StringComparison.Ordinal) &&
                !File.Exists(lockFile) &&
                !File.Exists(ownerFile) &&
                HandoffFileMatches(attemptFile + "." + captured + ".ready", true, captured))
            {
                // A committed cleanup tombstone owns the fixed generation until
                // its publisher releases it, regardless of tombstone mtime. Do
                // not let watchdog cleanup classify it through the valid-attempt
                // captured-snapshot path or delete the publisher's tuple.
                AppendLog("handoff cleanup tombstone is committed; leaving fixed claim for the next publisher");
                return false;
            }

            if (File.Exists(lockFile))
            {
                string content = ReadHandoffText(lockFile);
                string ownerContent = ReadHandoffText(ownerFile);
                DateTime parsedExpiresAt;
                // The lock holds an expiry timestamp. An unparsable or past expiry goes straight
                // to removal. An unexpired lock blocks while the owner is not proven exited, which
                // includes owner content that is not a pid.
                if (DateTime.TryParse(content, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsedExpiresAt) &&
                    parsedExpiresAt.ToUniversalTime() > DateTime.UtcNow)
                {
                    bool ownerExited = HandoffOwnerHasExited(ownerContent);
                    if (!ownerExited)
                    {
                        AppendLog("handoff.lock is active; skipping tray watchdog start");
                        return true;
                    }
                    AppendLog("handoff.lock owner is no longer running; removing stale lock");
                }
                // Removal requires that the lock, owner and attempt still hold the contents
                // captured above; a mismatch blocks this tick.
                if (!CleanupStaleHandoffTuple(
                    lockFile,
                    ownerFile,
                    attemptFile,
                    true,
                    content,
                    File.Exists(ownerFile),
                    ownerContent,
                    activeHandoffAttemptIdentityPresent,
                    captured))
                {
                    // Cleanup failed or observed a changed tuple. Report that an
                    // owner blocks recovery, but do not retain a current-attempt
                    // identity: the next tick recaptures the current snapshot.
                    activeHandoffAttemptId = "";
                    activeHandoffAttemptIdentityPresent = true;
                    return true;
                }
                activeHandoffAttemptId = "";
                activeHandoffAttemptIdentityPresent = false;
                return false;
            }
            if (activeHandoffAttemptIdentityPresent)
            {
                // The attempt identity is written before the shared lock can
                // become visible.
                string ownerContent = ReadHandoffText(ownerFile);
                bool ownerExited = HandoffOwnerHasExited(ownerContent);
                try
                {
                    // Grace counts from the attempt file's last write. Trace: written 30 s ago
                    // with the owner not proven exited → blocked for about 90 s more. A missing
                    // owner file reads as not exited, so it waits out the full grace.
                    DateTime attemptCreatedAt = ReadHandoffAttemptLastWriteTimeUtc(attemptFile).AddMilliseconds(HandoffProvisionalIdentityGraceMs);
                    handoffAttemptIdentityUnreadableSinceUtc = DateTime.MinValue;
                    handoffAttemptIdentityUnreadableKey = "";
                    if (!ownerExited && DateTime.UtcNow < attemptCreatedAt)
                    {
                        // A provisional attempt without shared lock evidence may be
                        // another shell between attempt acquisition and its atomic
                        // lock rollback. Creation time is not owner liveness.
                        AppendLog("handoff attempt identity is provisional; skipping tray watchdog start");
                        return true;
                    }
                }
                catch
                {
                    // Never let an identity lacking a verified epoch delete a
                    // provisional generation at once. Recapture the single fixed
                    // generation and keep quarantining until the grace period
                    // for that same identity has elapsed.
                    string unreadableKey = IsValidHandoffAttemptId(captured)
                        ? captured
                        : "present-unreadable";
                    if (!string.Equals(unreadableKey, handoffAttemptIdentityUnreadableKey, StringComparison.Ordinal) ||
                        handoffAttemptIdentityUnreadableSinceUtc == DateTime.MinValue)
                    {
                        handoffAttemptIdentityUnreadableKey = unreadableKey;
                        handoffAttemptIdentityUnreadableSinceUtc = DateTime.UtcNow;
                        return true;
                    }
                    if (DateTime.UtcNow < handoffAttemptIdentityUnreadableSinceUtc.AddMilliseconds(HandoffProvisionalIdentityGraceMs))
                    {
                        return true;
                    }
                }

                // After the grace, the attempt and any owner file are removed by content match; a
                // failure blocks this tick.
                if (!CleanupStaleHandoffTuple(
                    lockFile,
                    ownerFile,
                    attemptFile,
                    false,
                    "",
                    File.Exists(ownerFile),
                    ownerContent,
                    true,
                    captured))
                {
                    activeHandoffAttemptId = "";
                    activeHandoffAttemptIdentityPresent = true;
                    return true;
                }
                activeHandoffAttemptId = "";
                activeHandoffAttemptIdentityPresent = false;
                handoffAttemptIdentityUnreadableSinceUtc = DateTime.MinValue;
                handoffAttemptIdentityUnreadableKey = "";
                return false;
            }
            // A lone owner file without lock or attempt is removed; failure blocks this tick.
            if (File.Exists(ownerFile))
            {
                string ownerContent = ReadHandoffText(ownerFile);
                if (!CleanupStaleHandoffTuple(
                    lockFile,
                    ownerFile,
                    attemptFile,
                    false,
                    "",
                    true,
                    ownerContent,
                    false,
                    ""))
                {
                    return true;
                }
            }
            return false;
        }

        // Last write time of the attempt artifact. Unlike lock.owner, this is
        // runtime-owned metadata and has no pid whose reuse can extend the
        // unresolved epoch.
        private DateTime ReadHandoffAttemptLastWriteTimeUtc(string handoffAttemptFile)
        {
            return File.GetLastWriteTimeUtc(handoffAttemptFile);
        }

        /// <summary>
        /// 1–128 characters: an ASCII letter or digit first, then letters, digits, '.', '_' or '-'.
        /// Trace: "cleanup.abc" is valid; ".x" and "a:b" are not.
        /// </summary>
        private static bool IsValidHandoffAttemptId(string attemptId)
        {
            return !string.IsNullOrEmpty(attemptId) &&
                Regex.IsMatch(attemptId, "^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$");
        }

        /// <summary>
        /// Returns trimmed ASCII text, or "" when the file is missing or unreadable, so absence and
        /// unreadability look the same here.
        /// </summary>
        private static string ReadHandoffText(string filePath)
        {
            try
            {
                return File.Exists(filePath) ? File.ReadAllText(filePath, Encoding.ASCII).Trim() : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reports exited only on evidence: an unparsable or non-positive value returns false; "no
        /// such process" (ArgumentException) or an already-exited process
        /// (InvalidOperationException) returns true; other errors return false.
        /// </summary>
        private static bool HandoffOwnerHasExited(string ownerContent)
        {
            int ownerPid;
            if (!int.TryParse(ownerContent, NumberStyles.None, CultureInfo.InvariantCulture, out ownerPid) || ownerPid <= 0)
            {
                return false;
            }
            try
            {
                using (Process owner = Process.GetProcessById(ownerPid))
                {
                    return owner.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trace: expectedPresent false → true only when the file is missing; expectedPresent true
        /// → the trimmed ASCII content must equal the expected text.
        /// </summary>
        private static bool HandoffFileMatches(string filePath, bool expectedPresent, string expectedContent)
        {
            bool present = File.Exists(filePath);
            return present == expectedPresent &&
                (!present || string.Equals(ReadHandoffText(filePath), expectedContent, StringComparison.Ordinal));
        }

        // Snapshot content together with filesystem metadata, rejecting a file
        // that changed while it was being read.
        private static bool TrySnapshotHandoffFile(string filePath, out HandoffFileSnapshot snapshot)
        {
            // A missing path yields a valid "absent" snapshot unless a directory sits there.
            // Metadata read before and after the content must agree, or the capture fails.
            snapshot = new HandoffFileSnapshot();
            try
            {
                if (!File.Exists(filePath))
                {
                    return !Directory.Exists(filePath);
                }
                var before = new FileInfo(filePath);
                before.Refresh();
                if (!before.Exists || (before.Attributes & FileAttributes.Directory) != 0)
                {
                    return false;
                }
                long beforeLength = before.Length;
                long beforeCreation = before.CreationTimeUtc.Ticks;
                long beforeWrite = before.LastWriteTimeUtc.Ticks;
                FileAttributes beforeAttributes = before.Attributes;
                byte[] bytes = File.ReadAllBytes(filePath);
                var after = new FileInfo(filePath);
                after.Refresh();
                if (!after.Exists ||
                    (after.Attributes & FileAttributes.Directory) != 0 ||
                    after.Length != beforeLength ||
                    after.CreationTimeUtc.Ticks != beforeCreation ||
                    after.LastWriteTimeUtc.Ticks != beforeWrite ||
                    after.Attributes != beforeAttributes)
                {
                    return false;
                }
                string text = null;
                bool ascii = true;
                foreach (byte value in bytes)
                {
                    if (value > 127)
                    {
                        ascii = false;
                        break;
                    }
                }
                // Non-ASCII content keeps its bytes but no text, so callers can still compare it
                // as bytes.
                if (ascii) text = Encoding.ASCII.GetString(bytes);
                snapshot.Present = true;
                snapshot.Content = bytes;
                snapshot.AsciiText = text;
                snapshot.Length = after.Length;
                snapshot.CreationTimeUtcTicks = after.CreationTimeUtc.Ticks;
                snapshot.LastWriteTimeUtcTicks = after.LastWriteTimeUtc.Ticks;
                snapshot.Attributes = after.Attributes;
                return true;
            }
            catch (Exception error)
            {
                if (IsFatalHandoffCleanupException(error)) throw;
                return false;
            }
        }

        /// <summary>
        /// Snapshots match when presence, length, both timestamps, attributes and every byte agree;
        /// a null side never matches.
        /// </summary>
        private static bool HandoffFileSnapshotsMatch(HandoffFileSnapshot left, HandoffFileSnapshot right)
        {
            if (left == null ||
                right == null ||
                left.Present != right.Present ||
                left.Length != right.Length ||
                left.CreationTimeUtcTicks != right.CreationTimeUtcTicks ||
                left.LastWriteTimeUtcTicks != right.LastWriteTimeUtcTicks ||
                left.Attributes != right.Attributes ||
                left.Content == null ||
                right.Content == null ||
                left.Content.Length != right.Content.Length)
            {
                return false;
            }
            for (int i = 0; i < left.Content.Length; i += 1)
            {
                if (left.Content[i] != right.Content[i]) return false;
            }
            return true;
        }

        private static bool HandoffTupleSnapshotsMatch(HandoffTupleSnapshot left, HandoffTupleSnapshot right)
        {
            return left != null && right != null &&
                HandoffFileSnapshotsMatch(left.Attempt, right.Attempt) &&
                HandoffFileSnapshotsMatch(left.Lock, right.Lock) &&
                HandoffFileSnapshotsMatch(left.Owner, right.Owner);
        }

        /// <summary>
        /// Captures attempt, lock and owner twice in that order and succeeds only when both rounds
        /// match, giving a tuple that held still across the read.
        /// </summary>
        private static bool TrySnapshotHandoffTuple(
            string lockFile,
            string ownerFile,
            string attemptFile,
            out HandoffTupleSnapshot snapshot)
        {
            snapshot = null;
            var before = new HandoffTupleSnapshot();
            var after = new HandoffTupleSnapshot();
            if (!TrySnapshotHandoffFile(attemptFile, out before.Attempt) ||
                !TrySnapshotHandoffFile(lockFile, out before.Lock) ||
                !TrySnapshotHandoffFile(ownerFile, out before.Owner) ||
                !TrySnapshotHandoffFile(attemptFile, out after.Attempt) ||
                !TrySnapshotHandoffFile(lockFile, out after.Lock) ||
                !TrySnapshotHandoffFile(ownerFile, out after.Owner) ||
                !HandoffTupleSnapshotsMatch(before, after))
            {
                return false;
            }
            snapshot = after;
            return true;
        }

        /// <summary>
        /// These runtime failures are rethrown by handoff catch blocks; other exceptions are
        /// treated as a failed step.
        /// </summary>
        private static bool IsFatalHandoffCleanupException(Exception error)
        {
            return error is OutOfMemoryException ||
                error is StackOverflowException ||
                error is ThreadAbortException ||
                error is AccessViolationException ||
                error is AppDomainUnloadedException ||
                error is BadImageFormatException ||
                error is CannotUnloadAppDomainException ||
                error is InvalidProgramException;
        }

        // Fixed identity isolates the generation, but fixed identity alone is
        // still only a rename observer. Bind that observer to immutable file
        // metadata captured once before publication, then move the same three
        // objects by those handles. Never pass a fixed or generated name back
        // through a later path move after the expected objects have changed.
        private static bool CleanupStaleHandoffTupleSnapshot(
            string lockFile,
            string ownerFile,
            string attemptFile,
            HandoffTupleSnapshot expected)
        {
            // Sequence: verify the tuple still matches, write a tombstone with a fresh
            // "cleanup.<hex>" token, move the attempt aside and verify it, publish the tombstone
            // under the fixed attempt name, move lock and owner aside, verify everything, write
            // the ready file, then delete the moved copies. The fixed attempt file is left holding
            // the token.
            if (expected == null || expected.Attempt == null || !expected.Attempt.Present)
            {
                return false;
            }
            // The GUID suffix gives each call unique side paths; the token is itself a valid
            // attempt id that the tombstone checks elsewhere recognize.
            string suffix = ".invalid." + Guid.NewGuid().ToString("N") + ".cleanup";
            string cleanupLock = lockFile + suffix;
            string cleanupOwner = ownerFile + suffix;
            string cleanupAttempt = attemptFile + suffix;
            string tombstonePath = attemptFile + suffix + ".tombstone";
            string tombstoneToken = "cleanup." + Guid.NewGuid().ToString("N");
            // Ready-file name "<attempt>.cleanup.<hex>.ready" matches what
            // HandoffPreventsWatchdogRecovery and the recovery path test for.
            string cleanupReadyPath = attemptFile + "." + tombstoneToken + ".ready";
            bool tombstoneVisible = false;
            bool tombstoneProven = false;
            HandoffFileSnapshot expectedTombstone = null;
            try
            {
                // Full fixed-tuple verification is taken after the parser and
                // immediately before the fixed generation is moved away.
                HandoffTupleSnapshot current;
                if (!TrySnapshotHandoffTuple(lockFile, ownerFile, attemptFile, out current) ||
                    !HandoffTupleSnapshotsMatch(current, expected))
                {
                    return false;
                }

                // This sibling file is not the authoritative publication. It
                // merely publishes a stable record of the verified phase before
                // any external object is moved away. Native publishers accept
                // the unique tombstone only when their own captured file IDs
                // select this exact phase; unrelated or partially recovered
                // instances still time out without false proof.
                File.WriteAllText(tombstonePath, tombstoneToken + Environment.NewLine, Encoding.ASCII);
                File.Move(attemptFile, cleanupAttempt);
                tombstoneVisible = true;
                HandoffFileSnapshot capturedAttempt;
                if (!TrySnapshotHandoffFile(cleanupAttempt, out capturedAttempt) ||
                    !HandoffFileSnapshotsMatch(capturedAttempt, expected.Attempt))
                {
                    throw new IOException("handoff snapshot fixed generation changed during capture");
                }
                // If the publish call returns false, the catch below gets one more chance to
                // publish while the tombstone still exists.
                if (!TrayNativeMethods.TryPublishExclusiveFile(attemptFile, tombstonePath))
                {
                    throw new IOException("handoff snapshot tombstone publication lost the fixed claim");
                }
                tombstoneProven = true;
                try
                {
                    File.Delete(tombstonePath);
                }
                catch (Exception error)
                {
                    if (IsFatalHandoffCleanupException(error)) throw;
                    // Renames below either consume the exact durable record
                    // named tombstonePath or retain it for unblocked retry.
                }
                if (!TrySnapshotHandoffFile(attemptFile, out expectedTombstone) ||
                    expectedTombstone.AsciiText == null ||
                    !string.Equals(expectedTombstone.AsciiText.Trim(), tombstoneToken, StringComparison.Ordinal))
                {
                    throw new IOException("handoff snapshot cleanup generation could not be verified");
                }
                // Lock and owner are moved only if they were present in the expected snapshot.
                if (expected.Lock.Present) File.Move(lockFile, cleanupLock);
                if (expected.Owner.Present) File.Move(ownerFile, cleanupOwner);
                HandoffFileSnapshot cleanupLockSnapshot;
                HandoffFileSnapshot cleanupOwnerSnapshot;
                HandoffFileSnapshot formalAttemptSnapshot;
                HandoffFileSnapshot formalLockSnapshot;
                HandoffFileSnapshot formalOwnerSnapshot;
                // An expected-absent lock or owner matches an absent snapshot at its cleanup path,
                // so the same comparison covers both cases.
                if (!TrySnapshotHandoffFile(cleanupLock, out cleanupLockSnapshot) ||
                    !HandoffFileSnapshotsMatch(cleanupLockSnapshot, expected.Lock) ||
                    !TrySnapshotHandoffFile(cleanupOwner, out cleanupOwnerSnapshot) ||
                    !HandoffFileSnapshotsMatch(cleanupOwnerSnapshot, expected.Owner) ||
                    !TrySnapshotHandoffFile(attemptFile, out formalAttemptSnapshot) ||
                    !HandoffFileSnapshotsMatch(formalAttemptSnapshot, expectedTombstone) ||
                    !TrySnapshotHandoffFile(lockFile, out formalLockSnapshot) ||
                    formalLockSnapshot.Present ||
                    !TrySnapshotHandoffFile(ownerFile, out formalOwnerSnapshot) ||
                    formalOwnerSnapshot.Present)
                {
                    throw new IOException("captured handoff snapshot changed");
                }
                HandoffFileSnapshot finalAttempt;
                if (!TrySnapshotHandoffFile(attemptFile, out finalAttempt) ||
                    !HandoffFileSnapshotsMatch(finalAttempt, expectedTombstone))
                {
                    throw new IOException("handoff snapshot cleanup generation changed before commit");
                }
                // The ready file is written only after every verification passed; the deletes
                // after it are best-effort and may leave .cleanup files.
                File.WriteAllText(cleanupReadyPath, tombstoneToken + Environment.NewLine, Encoding.ASCII);
                try
                {
                    if (File.Exists(cleanupLock)) File.Delete(cleanupLock);
                }
                catch (Exception error)
                {
                    if (IsFatalHandoffCleanupException(error)) throw;
                }
                try
                {
                    if (File.Exists(cleanupOwner)) File.Delete(cleanupOwner);
                }
                catch (Exception error)
                {
                    if (IsFatalHandoffCleanupException(error)) throw;
                }
                try
                {
                    if (File.Exists(cleanupAttempt)) File.Delete(cleanupAttempt);
                }
                catch (Exception error)
                {
                    if (IsFatalHandoffCleanupException(error)) throw;
                }
                return true;
            }
            catch (Exception error)
            {
                if (IsFatalHandoffCleanupException(error)) throw;
                // Exact generation promotion fails closed: before promotion the
                // old current marker remains in place; after promotion every
                // later failure retains a .cleanup path instead of treating the
                // old fixed generation as published, absent, or immediately
                // available for replay. A tombstone that was moved aside but not
                // yet promoted gets one more promotion attempt.
                if (tombstoneVisible && !tombstoneProven)
                {
                    try
                    {
                        if (File.Exists(tombstonePath))
                        {
                            tombstoneProven = TrayNativeMethods.TryPublishExclusiveFile(attemptFile, tombstonePath);
                        }
                    }
                    catch (Exception verificationError)
                    {
                        if (IsFatalHandoffCleanupException(verificationError)) throw;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Checks the expected contents as text. With an attempt expected, it recaptures the tuple
        /// as bytes and hands it to CleanupStaleHandoffTupleSnapshot. Otherwise it takes the legacy
        /// path, moving only lock and owner aside.
        /// </summary>
        private static bool CleanupStaleHandoffTuple(
            string lockFile,
            string ownerFile,
            string attemptFile,
            bool expectedLockPresent,
            string expectedLockContent,
            bool expectedOwnerPresent,
            string expectedOwnerContent,
            bool expectedAttemptPresent,
            string expectedAttemptContent)
        {
            if (!HandoffFileMatches(lockFile, expectedLockPresent, expectedLockContent) ||
                !HandoffFileMatches(ownerFile, expectedOwnerPresent, expectedOwnerContent) ||
                !HandoffFileMatches(attemptFile, expectedAttemptPresent, expectedAttemptContent))
            {
                return false;
            }
            // The byte-level recapture narrows the window between the text check and the moves.
            if (expectedAttemptPresent)
            {
                HandoffTupleSnapshot captured;
                if (!TrySnapshotHandoffTuple(lockFile, ownerFile, attemptFile, out captured) ||
                    captured.Lock.Present != expectedLockPresent ||
                    (expectedLockPresent && !string.Equals(
                        Encoding.ASCII.GetString(captured.Lock.Content).Trim(),
                        expectedLockContent,
                        StringComparison.Ordinal)) ||
                    captured.Owner.Present != expectedOwnerPresent ||
                    (expectedOwnerPresent && !string.Equals(
                        Encoding.ASCII.GetString(captured.Owner.Content).Trim(),
                        expectedOwnerContent,
                        StringComparison.Ordinal)) ||
                    !captured.Attempt.Present ||
                    !string.Equals(
                        Encoding.ASCII.GetString(captured.Attempt.Content).Trim(),
                        expectedAttemptContent,
                        StringComparison.Ordinal))
                {
                    // The expected-content checks above kept the intent valid.
                    // These byte comparisons close the prevalidation/move gap;
                    // recapture rather than trusting the tuple that was usable
                    // for start or repair decisions.
                    return false;
                }
                return CleanupStaleHandoffTupleSnapshot(
                    lockFile,
                    ownerFile,
                    attemptFile,
                    captured);
            }
            string processMarker = IsValidHandoffAttemptId(expectedAttemptContent)
                ? expectedAttemptContent
                : "legacy";
            // Legacy suffix, e.g. ".legacy.<32 hex>.cleanup", when no valid attempt id was
            // supplied.
            string suffix = "." + processMarker + "." + Guid.NewGuid().ToString("N") + ".cleanup";
            string cleanupLock = lockFile + suffix;
            string cleanupOwner = ownerFile + suffix;
            string cleanupAttempt = attemptFile + suffix;
            string tombstonePath = attemptFile + suffix + ".tombstone";
            string tombstoneToken = "cleanup." + Guid.NewGuid().ToString("N");
            string cleanupReadyPath = attemptFile + "." + tombstoneToken + ".ready";
            bool tombstoneVisible = false;
            bool tombstoneCommitted = false;
            try
            {
                if (!expectedAttemptPresent)
                {
                    // Legacy tuples carry no global-generation marker. Keep the
                    // historical best-effort behavior: only captured lock/owner
                    // are moved, and they are never restored to their old names.
                    if (expectedLockPresent) File.Move(lockFile, cleanupLock);
                    if (!HandoffFileMatches(attemptFile, false, ""))
                    {
                        throw new IOException("handoff attempt appeared during legacy cleanup");
                    }
                    if (expectedOwnerPresent) File.Move(ownerFile, cleanupOwner);
                    // Verifies that the moved copies still hold the captured contents and that no
                    // attempt appeared, before deleting them.
                    bool capturedLegacyClaimed = HandoffFileMatches(cleanupLock, expectedLockPresent, expectedLockContent) &&
                        HandoffFileMatches(cleanupOwner, expectedOwnerPresent, expectedOwnerContent) &&
                        HandoffFileMatches(attemptFile, false, "");
                    if (!capturedLegacyClaimed)
                    {
                        throw new IOException("captured legacy handoff tuple changed");
                    }
                    if (File.Exists(cleanupLock)) File.Delete(cleanupLock);
                    if (File.Exists(cleanupOwner)) File.Delete(cleanupOwner);
                    return true;
                }

                // Make the generation's successor fail closed before touching
                // the shared resource. If only the first rename succeeds, its
                // attempt file is invalid and the next watchdog run removes the
                // remaining captured artifacts. If both renames succeed, the
                // tombstone remains the single fixed authority token while the
                // full exact cleanup tuple below is committed.
                File.WriteAllText(
                    tombstonePath,
                    tombstoneToken + Environment.NewLine,
                    Encoding.ASCII);
                File.Move(attemptFile, cleanupAttempt);
                tombstoneVisible = true;
                if (!HandoffFileMatches(cleanupAttempt, true, expectedAttemptContent))
                {
                    throw new IOException("handoff fixed generation changed during capture");
                }
                // One Windows no-replace operation closes the claim-to-
                // tombstone gap; post-verification below accepts only this token.
                if (!TrayNativeMethods.TryPublishExclusiveFile(attemptFile, tombstonePath))
                {
                    throw new IOException("handoff tombstone publication lost the fixed claim");
                }
                tombstoneCommitted = true;
                try
                {
                    File.Delete(tombstonePath);
                }
                catch (Exception cleanupError)
                {
                    if (IsFatalHandoffCleanupException(cleanupError)) throw;
                    // Rename observers may legitimately retain this durable,
                    // shared-delete record. Never recursively risk a second
                    // deletion exception after the authority rename completed.
                }
                if (!HandoffFileMatches(attemptFile, true, tombstoneToken))
                {
                    throw new IOException("handoff cleanup generation changed");
                }
                if (expectedLockPresent)
                {
                    File.Move(lockFile, cleanupLock);
                    if (!HandoffFileMatches(attemptFile, true, tombstoneToken))
                    {
                        throw new IOException("handoff cleanup generation lost");
                    }
                }
                if (expectedOwnerPresent)
                {
                    File.Move(ownerFile, cleanupOwner);
                    if (!HandoffFileMatches(attemptFile, true, tombstoneToken))
                    {
                        throw new IOException("handoff cleanup generation lost");
                    }
                }
                bool capturedClaimed = HandoffFileMatches(cleanupLock, expectedLockPresent, expectedLockContent) &&
                    HandoffFileMatches(cleanupOwner, expectedOwnerPresent, expectedOwnerContent) &&
                    HandoffFileMatches(cleanupAttempt, true, expectedAttemptContent) &&
                    HandoffFileMatches(attemptFile, true, tombstoneToken);
                if (!capturedClaimed)
                {
                    throw new IOException("captured handoff tuple changed");
                }
                // Publish the exact verified sibling generation as this
                // operation's final commit. Its embedded token identifies
                // attemptFile before every cleanup leg moved the shared tuple.
                // A valid current attempt or waiting generation with a different
                // token is never this record and never satisfies a partial tuple.
                File.WriteAllText(
                    cleanupReadyPath,
                    tombstoneToken + Environment.NewLine,
                    Encoding.ASCII);
                if (File.Exists(cleanupLock)) File.Delete(cleanupLock);
                if (File.Exists(cleanupOwner)) File.Delete(cleanupOwner);
                if (File.Exists(cleanupAttempt)) File.Delete(cleanupAttempt);
                return true;
            }
            catch (Exception error)
            {
                if (IsFatalHandoffCleanupException(error)) throw;
                // Before the tombstone is visible, every valid attempt-file
                // state still has the fixed identity the parser needs: current
                // or identity-pending shells block, while invalid split states
                // remain recoverable. Never restore attemptFile to its old name;
                // that could bless another rename observation from the exited
                // generation and admit the successor early.
                if (tombstoneVisible && !tombstoneCommitted)
                {
                    try
                    {
                        // Never delete here: deletion can race with a rename
                        // observer and could remove the sole diagnostic record.
                        // Promote the still-present tombstone instead.
                        if (File.Exists(tombstonePath))
                        {
                            tombstoneCommitted = TrayNativeMethods.TryPublishExclusiveFile(attemptFile, tombstonePath);
                        }
                    }
                    catch (Exception verificationError)
                    {
                        if (IsFatalHandoffCleanupException(verificationError)) throw;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Resolves a healthy daemon, then reads authStatus and email from its feedback metadata
        /// endpoint with three-second limits. Any failure yields ("unavailable", "").
        /// </summary>
        public FeedbackMetadata GetFeedbackMetadata()
        {
            int resolvedPort;
            string resolvedStatus;
            if (!TryResolveHealthyDaemon(out resolvedPort, out resolvedStatus))
            {
                AppendLog("feedback metadata unavailable: daemon health endpoint is unreachable");
                return new FeedbackMetadata("unavailable", "");
            }
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + resolvedPort.ToString(CultureInfo.InvariantCulture) + "/api/internal/feedback/meta");
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string body = reader.ReadToEnd();
                    return new FeedbackMetadata(
                        ReadJsonString(body, "authStatus").Trim(),
                        ReadJsonString(body, "email").Trim()
                    );
                }
            }
            catch (Exception error)
            {
                AppendLog("feedback metadata unavailable: " + error.Message);
                return new FeedbackMetadata("unavailable", "");
            }
        }

        /// <summary>
        /// Waits for the login command with no timeout and captures its output.
        /// </summary>
        public CommandResult Login()
        {
            return RunCyteZo("login", true, true);
        }

        /// <summary>
        /// Case-insensitive substring match on the CLI output; null or empty output means no login
        /// is required.
        /// </summary>
        public bool IsFeedbackLoginRequired(string output)
        {
            if (string.IsNullOrEmpty(output))
            {
                return false;
            }
            return output.IndexOf("Feedback login is required.", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Arguments are quoted with QuoteArg; the email is added only when non-blank. RunProcess
        /// logs the command through RedactCommand, which masks the --email value.
        /// </summary>
        public CommandResult ReportLogs(string message, string email)
        {
            string args = "feedback --message " + QuoteArg(message);
            if (!string.IsNullOrWhiteSpace(email))
            {
                args += " --email " + QuoteArg(email.Trim());
            }
            return RunCyteZo(args, true, true);
        }

        /// <summary>
        /// Creates the directory if needed, then opens it through the shell.
        /// </summary>
        public void OpenLogs()
        {
            Directory.CreateDirectory(LogsDir);
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = LogsDir;
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
        }

        /// <summary>
        /// Enabled when the registry value, after trimming, equals the bare executable path or the
        /// quoted command, compared case-insensitively; a missing key or value means disabled.
        /// </summary>
        public bool LaunchAtLoginEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LaunchAtLoginRegistryPath, false))
            {
                string value = key == null
                    ? null
                    : key.GetValue(runtimeConfig.LaunchAtLoginRegistryValue) as string;
                if (string.IsNullOrWhiteSpace(value))
                {
                    return false;
                }
                string normalizedValue = value.Trim();
                return string.Equals(normalizedValue, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalizedValue, LaunchAtLoginCommand(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Writes the quoted command or deletes the value; deletion with throwOnMissingValue false
        /// does not fail when the value is already gone.
        /// </summary>
        public bool SetLaunchAtLogin(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LaunchAtLoginRegistryPath))
            {
                if (key == null)
                {
                    return false;
                }

                if (enabled)
                {
                    key.SetValue(runtimeConfig.LaunchAtLoginRegistryValue, LaunchAtLoginCommand());
                }
                else
                {
                    key.DeleteValue(runtimeConfig.LaunchAtLoginRegistryValue, false);
                }
                return true;
            }
        }

        /// <summary>
        /// Runs a watchdog pass first so the CLI has a daemon to reach. Only a boolean is spliced
        /// into the JSON, which QuoteArg then escapes for the command line. Success is exit code 0.
        /// </summary>
        public bool UpdateLaunchAtLoginPreference(bool enabled)
        {
            EnsureDaemonRunningIfReady();
            string body = "{\"system\":{\"launchAtLogin\":" + (enabled ? "true" : "false") + "}}";
            CommandResult result = RunCyteZo("settings global set --body-json " + QuoteArg(body) + " --json", true, true,
                WatchdogOwnerTerminationTimeoutMs);
            if (result.ExitCode != 0)
            {
                // Do not log request or daemon output: authenticated endpoints
                // can emit user, session, token, or installation identifiers.
                AppendLog("failed to update launch-at-login preference: authenticated CLI request failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies launch-at-login once per runtime home. The marker is written only after the
        /// entry exists, so a failed SetLaunchAtLogin leaves no marker and the default is tried
        /// again next time.
        /// </summary>
        public void EnsureDefaultLaunchAtLogin()
        {
            string markerPath = LaunchAtLoginDefaultMarkerPath();
            if (File.Exists(markerPath))
            {
                return;
            }

            try
            {
                if (!LaunchAtLoginEnabled() && !SetLaunchAtLogin(true))
                {
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(markerPath));
                File.WriteAllText(markerPath, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), Encoding.UTF8);
            }
            catch (Exception error)
            {
                AppendLog("failed to default launch at login: " + error.Message);
            }
        }

        /// <summary>
        /// Writes the executable path without a byte-order mark; RuntimeMarkerOwnedByCurrentTray
        /// trims one anyway.
        /// </summary>
        public void PersistDesktopInstallMetadata()
        {
            string markerPath = Path.Combine(RuntimeHome, "run", TrayPathMarkerFile);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(markerPath));
                File.WriteAllText(markerPath, Application.ExecutablePath + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception error)
            {
                AppendLog("failed to persist desktop install metadata: " + error.Message);
            }
        }

        /// <summary>
        /// Appends a local-time ISO line to cytezo-tray.log. Failures are swallowed so that logging
        /// cannot interrupt the caller.
        /// </summary>
        public void AppendLog(string message)
        {
            try
            {
                Directory.CreateDirectory(LogsDir);
                string line = DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine;
                File.AppendAllText(Path.Combine(LogsDir, "cytezo-tray.log"), line, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Priority: not installed, then healthy (login required or running), then port conflict,
        /// then starting (a verified process exists), then stopped. A healthy probe lifts a
        /// recorded conflict.
        /// </summary>
        private string GetStatusText()
        {
            if (!File.Exists(CyteZoExe))
            {
                return localizer.T("status.notInstalled");
            }
            int resolvedPort;
            string authStatus;
            if (TryResolveHealthyDaemon(out resolvedPort, out authStatus))
            {
                if (StartupConflictPort > 0) ResetDaemonWatchdogRecovery();
                if (authStatus == "not_logged_in" || authStatus == "expired")
                {
                    return localizer.T("status.loginRequired");
                }
                return localizer.T("status.running");
            }
            if (StartupConflictPort > 0) return StartupConflictMessage;
            if (DaemonProcessPresent())
            {
                return localizer.T("status.starting");
            }
            return localizer.T("status.stopped");
        }

        /// <summary>
        /// Prefers the runtime's .installed-version, then the payload manifest version, then a
        /// localized "unknown".
        /// </summary>
        private string GetRuntimeVersion()
        {
            if (!File.Exists(CyteZoExe))
            {
                return localizer.T("unknown");
            }
            string runtimeVersion = ReadRuntimeInstalledVersion();
            if (runtimeVersion.Length > 0)
            {
                return runtimeVersion;
            }
            string payloadVersion = ReadInstalledPayloadVersion();
            if (payloadVersion.Length > 0)
            {
                return payloadVersion;
            }
            return localizer.T("unknown");
        }

        private bool DaemonProcessPresent()
        {
            return GetExpectedDaemonProcessIds().Count > 0;
        }

        private static void AddPositiveUniquePid(List<int> values, int value)
        {
            if (value > 0 && !values.Contains(value))
            {
                values.Add(value);
            }
        }

        /// <summary>
        /// Candidates come from daemon.info.json, daemon.pid and daemon.lock, plus a scan of
        /// processes with the executable's base name. A pid is kept only when its identity is
        /// Expected; duplicates and non-positive values are skipped. Enumeration errors leave the
        /// metadata-derived results.
        /// </summary>
        private List<int> GetExpectedDaemonProcessIds()
        {
            var result = new List<int>();
            var candidates = new List<int>();
            AddPositiveUniquePid(candidates, ReadDaemonInfoInt("pid"));
            AddPositiveUniquePid(candidates, ReadIntFile(Path.Combine(RuntimeHome, "run", "daemon.pid")));
            AddPositiveUniquePid(candidates, ReadIntFile(Path.Combine(RuntimeHome, "run", "daemon.lock")));
            foreach (int pid in candidates)
            {
                if (IsExpectedDaemonProcess(pid))
                {
                    AddPositiveUniquePid(result, pid);
                }
            }

            try
            {
                var processName = Path.GetFileNameWithoutExtension(runtimeConfig.CyteZoExeName);
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    using (process)
                    {
                        if (!process.HasExited && IsExpectedDaemonProcess(process.Id))
                        {
                            AddPositiveUniquePid(result, process.Id);
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        private bool IsExpectedDaemonProcess(int pid)
        {
            return GetDaemonProcessIdentity(pid) == DaemonProcessIdentity.Expected;
        }

        /// <summary>
        /// Checks in order: pid ≤ 0 or an exited process → NotRunning; unreadable image → Unknown;
        /// a different image → Mismatch; unreadable arguments → Unknown; argv[1] other than
        /// "__daemon" → Mismatch; a metadata pid started more than one second after startedAt →
        /// Mismatch. Trace: startedAt T with process start T+5 s → Mismatch; T+0.5 s → Expected.
        /// </summary>
        private DaemonProcessIdentity GetDaemonProcessIdentity(int pid)
        {
            if (pid <= 0)
            {
                return DaemonProcessIdentity.NotRunning;
            }
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    if (process.HasExited)
                    {
                        return DaemonProcessIdentity.NotRunning;
                    }
                    try
                    {
                        string mainModuleFileName = process.MainModule == null ? "" : process.MainModule.FileName;
                        if (!string.IsNullOrWhiteSpace(mainModuleFileName))
                        {
                            if (!string.Equals(Path.GetFullPath(mainModuleFileName), Path.GetFullPath(CyteZoExe), StringComparison.OrdinalIgnoreCase)) return DaemonProcessIdentity.Mismatch;
                            bool? argsAreDaemon = IsDaemonCommandLine(process.Id);
                            if (!argsAreDaemon.HasValue) return DaemonProcessIdentity.Unknown;
                            if (!argsAreDaemon.Value) return DaemonProcessIdentity.Mismatch;
                            DateTime expectedStart;
                            if (pid == ReadDaemonInfoInt("pid") && DateTime.TryParse(ReadDaemonInfoString("startedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expectedStart) && process.StartTime.ToUniversalTime() > expectedStart.ToUniversalTime().AddSeconds(1)) return DaemonProcessIdentity.Mismatch;
                            return DaemonProcessIdentity.Expected;
                        }
                    }
                    catch
                    {
                        return DaemonProcessIdentity.Unknown;
                    }
                    return DaemonProcessIdentity.Unknown;
                }
            }
            catch (ArgumentException)
            {
                return DaemonProcessIdentity.NotRunning;
            }
            catch (InvalidOperationException)
            {
                return DaemonProcessIdentity.NotRunning;
            }
            catch
            {
                return DaemonProcessIdentity.Unknown;
            }
        }

        /// <summary>
        /// True when any metadata pid, or any process with the executable's name, classifies as
        /// Unknown. A failure to enumerate processes also returns true.
        /// </summary>
        private bool HasUnverifiableDaemonProcess()
        {
            var candidates = new List<int>();
            AddPositiveUniquePid(candidates, ReadDaemonInfoInt("pid"));
            AddPositiveUniquePid(candidates, ReadIntFile(Path.Combine(RunDir, "daemon.pid")));
            AddPositiveUniquePid(candidates, ReadIntFile(Path.Combine(RunDir, "daemon.lock")));
            foreach (int pid in candidates)
            {
                if (GetDaemonProcessIdentity(pid) == DaemonProcessIdentity.Unknown)
                {
                    return true;
                }
            }
            try
            {
                string processName = Path.GetFileNameWithoutExtension(runtimeConfig.CyteZoExeName);
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    using (process)
                    {
                        if (!process.HasExited && GetDaemonProcessIdentity(process.Id) == DaemonProcessIdentity.Unknown)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the way for the bootstrapper. It refuses on unverifiable processes, stops
        /// verified daemon owners and re-checks them, and for the complete installer stops the
        /// update helper scripts and archives old update state. An ordinary payload must first
        /// recover an interrupted transaction. The handoff is rechecked before returning.
        /// </summary>
        private bool PrepareRuntimeForPayloadApplication(bool installerPayload)
        {
            InstallerRepairRequired = false;
            if (!installerPayload && HandoffPreventsWatchdogRecovery()) return false;

            if (HasUnverifiableDaemonProcess())
            {
                // Never reuse ID-only lifecycle control for a maybe-daemon
                // whose full image cannot be read. An attempted payload
                // upgrade fails closed.
                AppendLog("payload application blocked: a possible daemon process has an unreadable executable path");
                return false;
            }
            // Both the watchdog and normal payload/open flows may reach an
            // unhealthy owner recovery. Stop and re-resolve only verified
            // ordinary daemon owners; never terminate a live registered
            // handoff executor merely because it matches this payload-trusted
            // daemon argv shape, and never perform an unverified identity kill.
            if (DaemonProcessPresent() && !StopUnhealthyDaemonOwnerForWatchdog())
            {
                AppendLog("payload application blocked: verified daemon owner could not be stopped safely");
                return false;
            }
            if (HasUnverifiableDaemonProcess() || DaemonProcessPresent())
            {
                AppendLog("payload application blocked: daemon ownership changed during verified stop");
                return false;
            }
            if (installerPayload)
            {
                // The installer path additionally stops verified restart-helper PowerShell
                // processes, then re-checks for a daemon they may have restarted.
                if (!StopInstallerHandoffProcesses()) return false;
                // The scheduled handoff can restart a daemon while the matching
                // helper is being stopped. Immediately re-check and stop that
                // unhealthy replacement so it cannot hold bin\qodercli.exe.
                if (HasUnverifiableDaemonProcess() ||
                    (DaemonProcessPresent() && !StopUnhealthyDaemonOwnerForWatchdog()))
                {
                    return false;
                }
            }
            if (HandoffPreventsWatchdogRecovery()) return false;
            if (installerPayload)
            {
                // The complete installer is a repair owner, not merely a
                // replacement payload. Preserve valid transaction evidence in
                // a fresh private archive rather than deleting and replacing it.
                // A failure remains a blocked repair attempt; the bootstrapper
                // restores from the archive and keeps installation unconfirmed.
                string recoveryArchive = null;
                // Old update directories move into a fresh ".installer-recovery-<32 hex>"
                // directory, created only when something needs moving. The name matches the
                // pattern used by CleanupInstallerRecoveryArchives.
                try
                {
                    string[] evidenceNames = new[] { ".pending-update-backup", ".pending-update" };
                    for (int i = 0; i < evidenceNames.Length; i += 1)
                    {
                        string evidenceName = evidenceNames[i];
                        string evidencePath = Path.Combine(BinRoot, evidenceName);
                        if (!Directory.Exists(evidencePath) && !File.Exists(evidencePath)) continue;
                        if (recoveryArchive == null)
                        {
                            recoveryArchive = Path.Combine(BinRoot,
                                ".installer-recovery-" + Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(recoveryArchive);
                            AppendLog("preserving superseded update files in " + recoveryArchive);
                        }
                        if (Directory.Exists(evidencePath))
                            Directory.Move(evidencePath, Path.Combine(recoveryArchive, evidenceName));
                        else File.Move(evidencePath, Path.Combine(recoveryArchive, evidenceName));
                    }
                }
                catch (Exception error)
                {
                    AppendLog("payload application blocked: unable to preserve superseded update files: " + error.Message);
                    return false;
                }
                return !HandoffPreventsWatchdogRecovery();
            }
            else if (!RecoverInterruptedPendingUpdateTransaction())
            {
                InstallerRepairRequired = true;
                AppendLog("payload application blocked: interrupted update recovery is incomplete; run the complete installer to repair; preserving runtime and backup");
                return false;
            }
            return !HandoffPreventsWatchdogRecovery();
        }

        /// <summary>
        /// Resolves the full path and expands short names with GetLongPathName. Returns null on
        /// failure, including a path that does not exist, or when the result would not fit the
        /// buffer.
        /// </summary>
        private static string ExpandInstallerHandoffPath(string path)
        {
            var builder = new StringBuilder(32768);
            uint length = GetLongPathName(Path.GetFullPath(path), builder, (uint)builder.Capacity);
            return length > 0 && length < builder.Capacity ? builder.ToString() : null;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags,
            StringBuilder image, ref int size);

        /// <summary>
        /// Layout read from the process-information buffer: byte length, capacity and a pointer to
        /// UTF-16 text.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeUnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr handle,
            int informationClass, IntPtr buffer, int length, out int returnedLength);

        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CommandLineToArgvW(string command, out int count);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>
        /// Recognizes this runtime's restart helper. After argv[0] it allows -NoProfile,
        /// -NonInteractive, -WindowStyle Hidden and -ExecutionPolicy Bypass, then requires "-File"
        /// as the second-to-last argument with a rooted script path. The expanded path must equal
        /// one of five fixed scripts, and the process image must be the system powershell.exe.
        /// </summary>
        private bool IsInstallerHandoffProcess(Process process)
        {
            try
            {
                if (process.HasExited) return false;
                string[] args = ReadProcessArguments(process.Id);
                if (args == null) return false;
                for (int i = 1; i < args.Length - 1; i++)
                {
                    if (string.Equals(args[i], "-NoProfile", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(args[i], "-NonInteractive", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (string.Equals(args[i], "-WindowStyle", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(args[i], "-ExecutionPolicy", StringComparison.OrdinalIgnoreCase))
                    {
                        string requiredValue = string.Equals(args[i], "-WindowStyle", StringComparison.OrdinalIgnoreCase)
                            ? "Hidden" : "Bypass";
                        // The prefix increment consumes the option's value; any other value
                        // rejects the process.
                        if (!string.Equals(args[++i], requiredValue, StringComparison.OrdinalIgnoreCase)) return false;
                        continue;
                    }
                    if (!string.Equals(args[i], "-File", StringComparison.OrdinalIgnoreCase)) return false;
                    // Attribute only this runtime's fixed helper script names,
                    // compared through their expanded long paths. Every other
                    // script cannot evict the replacement handoff.
                    if (i != args.Length - 2 || !Path.IsPathRooted(args[i + 1])) return false;
                    string actual = ExpandInstallerHandoffPath(args[i + 1]);
                    if (actual == null) return false;
                    string[] fixedScripts = new[] {
                        Path.Combine(BinRoot, ".restart-handoff.ps1"),
                        Path.Combine(BinRoot, ".restart-run-direct.ps1"),
                        Path.Combine(BinRoot, ".restart-run-task.ps1"),
                        Path.Combine(LogsDir, "cytezo-restart-handoff.ps1"),
                        Path.Combine(BinRoot, "cytezo-restart-handoff.ps1")
                    };
                    for (int s = 0; s < fixedScripts.Length; s++)
                    {
                        string fixedScript = fixedScripts[s];
                        if (!string.Equals(actual, ExpandInstallerHandoffPath(fixedScript), StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Bind the pathname argv to the executable image: a
                        // same-user process cannot merely copy just the script.
                        string imagePath = ReadProcessImagePath(process.Id);
                        if (imagePath == null)
                        {
                            // Returning false makes the caller fail closed.
                            // Preserve the start-route distinction between a
                            // definitely exited candidate and a live owner whose
                            // immutable image cannot be read enough to prove or
                            // disprove that it is this installer's owner.
                            if (process.HasExited) return false;
                            // This exception is not caught here; it reaches the caller's catch,
                            // which then refuses the takeover.
                            throw new InvalidOperationException(
                                "matched handoff executable path could not be verified");
                        }
                        string expectedPowerShell = Path.Combine(Environment.SystemDirectory,
                            "WindowsPowerShell", "v1.0", "powershell.exe");
                        return string.Equals(Path.GetFullPath(imagePath),
                            Path.GetFullPath(expectedPowerShell), StringComparison.OrdinalIgnoreCase);
                    }
                    return false;
                }
            }
            catch (ArgumentException) { }
            return false;
        }

        // Evidence-based owner claim for payload replacement. The recorded
        // owner PID must match this runtime's update scripts, and each stopped
        // process is re-verified by script path and executable image.
        private bool StopInstallerHandoffProcesses()
        {
            for (int attempt = 0; attempt < 3; attempt += 1)
            {
                try
                {
                    string ownerContent = ReadHandoffText(Path.Combine(BinRoot, "handoff.lock.owner"));
                    int ownerPid;
                    if (int.TryParse(ownerContent, out ownerPid) && ownerPid > 0 &&
                        !HandoffOwnerHasExited(ownerContent))
                    {
                        using (Process owner = Process.GetProcessById(ownerPid))
                        {
                            if (!IsInstallerHandoffProcess(owner))
                            {
                                AppendLog("installer handoff takeover blocked: owner does not match this runtime's update scripts");
                                return false;
                            }
                        }
                    }
                    bool stoppedAny = false;
                    foreach (Process process in Process.GetProcessesByName("powershell"))
                    {
                        using (process)
                        {
                            if (!IsInstallerHandoffProcess(process)) continue;
                            // The handle is taken before the second check and kept alive through
                            // the wait, so the verified process object is held open until taskkill
                            // and the exit wait finish.
                            IntPtr keepHandle = process.Handle;
                            if (!IsInstallerHandoffProcess(process)) continue;
                            RunProcess(Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                                "/PID " + process.Id.ToString(CultureInfo.InvariantCulture) + " /T /F",
                                true, true, WatchdogOwnerTerminationTimeoutMs);
                            if (!process.WaitForExit(WatchdogOwnerTerminationTimeoutMs))
                            {
                                AppendLog("installer handoff takeover blocked: verified update process did not exit");
                                return false;
                            }
                            GC.KeepAlive(keepHandle);
                            AppendLog("installer stopped verified runtime update process");
                            stoppedAny = true;
                        }
                    }
                    if (!stoppedAny) return !HandoffPreventsWatchdogRecovery();
                }
                catch (Exception error)
                {
                    AppendLog("installer handoff takeover failed: " + error.GetType().Name);
                    return false;
                }
            }
            AppendLog("installer handoff takeover blocked: update ownership kept changing");
            return false;
        }

        /// <summary>
        /// Ownership holds when the recorded path and the running executable resolve to the same
        /// full path, ignoring case. A missing, empty or unreadable marker rejects ownership, with
        /// the reason logged.
        /// </summary>
        private bool RuntimeMarkerOwnedByCurrentTray()
        {
            string markerPath = Path.Combine(RunDir, TrayPathMarkerFile);
            try
            {
                if (!File.Exists(markerPath))
                {
                    AppendLog("tray watchdog owner rejected: runtime marker is missing");
                    return false;
                }
                string recordedPath = File.ReadAllText(markerPath, Encoding.UTF8).Trim().TrimStart('\uFEFF');
                if (recordedPath.Length == 0)
                {
                    AppendLog("tray watchdog owner rejected: runtime marker is empty");
                    return false;
                }
                bool ownsRuntime = string.Equals(
                    Path.GetFullPath(recordedPath),
                    Path.GetFullPath(Application.ExecutablePath),
                    StringComparison.OrdinalIgnoreCase);
                if (!ownsRuntime)
                {
                    AppendLog("tray watchdog owner rejected: runtime marker points to another installation");
                }
                return ownsRuntime;
            }
            catch (Exception error)
            {
                AppendLog("tray watchdog owner rejected: runtime marker could not be read: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops verified owners: an Unknown identity aborts, a changed identity is skipped, and an
        /// Expected owner gets taskkill /T /F. It then polls every 250 ms for up to ten seconds
        /// until no verified owner remains, aborting if an unverifiable process appears.
        /// </summary>
        private bool StopUnhealthyDaemonOwnerForWatchdog(List<int> capturedOwnerPids = null)
        {
            if (!RuntimeMarkerOwnedByCurrentTray())
            {
                return false;
            }

            // Resolve a fresh owner set at the destructive edge. A pre-start
            // ownership transition cannot authorize a stale PID termination.
            List<int> ownerPids = capturedOwnerPids ?? GetExpectedDaemonProcessIds();
            foreach (int pid in ownerPids)
            {
                DaemonProcessIdentity identity = GetDaemonProcessIdentity(pid);
                if (identity == DaemonProcessIdentity.Unknown)
                {
                    AppendLog("tray watchdog owner termination blocked: executable path became unreadable pid=" +
                        pid.ToString(CultureInfo.InvariantCulture));
                    return false;
                }
                if (identity != DaemonProcessIdentity.Expected)
                {
                    AppendLog("tray watchdog owner termination skipped: process identity changed pid=" +
                        pid.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                AppendLog("tray watchdog terminating unhealthy verified daemon owner pid=" +
                    pid.ToString(CultureInfo.InvariantCulture));
                string taskkillPath = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
                CommandResult result = RunProcess(
                    taskkillPath,
                    "/PID " + pid.ToString(CultureInfo.InvariantCulture) + " /T /F",
                    true,
                    true,
                    WatchdogOwnerTerminationTimeoutMs);
                // A non-zero taskkill exit is tolerated when the process no longer verifies as the
                // daemon, for example because it already exited.
                if (result.ExitCode != 0 && IsExpectedDaemonProcess(pid))
                {
                    AppendLog("tray watchdog owner termination failed pid=" +
                        pid.ToString(CultureInfo.InvariantCulture) +
                        " exit_code=" + result.ExitCode.ToString(CultureInfo.InvariantCulture));
                    return false;
                }
            }

            DateTime termDeadline = DateTime.UtcNow.AddMilliseconds(WatchdogOwnerTerminationTimeoutMs);
            while (DateTime.UtcNow <= termDeadline)
            {
                // Do not let an ID-only polling decision authorize restart
                // while any maybe-owner at this lifecycle site has become
                // opaque.
                if (HasUnverifiableDaemonProcess())
                {
                    AppendLog("tray watchdog owner termination blocked: executable path became unreadable while waiting for exit");
                    return false;
                }
                if (!DaemonProcessPresent())
                {
                    return true;
                }
                Thread.Sleep(LinkedUpdateOwnerPollIntervalMs);
            }

            AppendLog("tray watchdog owner termination timed out");
            return false;
        }

        /// <summary>
        /// Deletes daemon.info.json, daemon.pid, daemon.port and daemon.lock only after ownership,
        /// no unverifiable or live owner, no metadata pid pointing at a daemon, and an unchanged
        /// daemon.lock all hold. The lock is read twice to detect a new owner between checks.
        /// </summary>
        private bool CleanupStaleDaemonRuntimeMetadata()
        {
            if (!RuntimeMarkerOwnedByCurrentTray())
            {
                return false;
            }
            if (HasUnverifiableDaemonProcess())
            {
                // Without full executable identity, the runtime owner remains
                // inconclusive, so the metadata is left unchanged.
                AppendLog("tray watchdog metadata cleanup blocked: a possible daemon process has an unreadable executable path");
                return false;
            }
            if (DaemonProcessPresent())
            {
                AppendLog("tray watchdog metadata cleanup blocked: verified daemon owner is still running");
                return false;
            }

            int infoPid = ReadDaemonInfoInt("pid");
            int pidFilePid = ReadIntFile(Path.Combine(RunDir, "daemon.pid"));
            int lockPid = ReadIntFile(Path.Combine(RunDir, "daemon.lock"));
            if (IsExpectedDaemonProcess(infoPid) || IsExpectedDaemonProcess(pidFilePid) || IsExpectedDaemonProcess(lockPid))
            {
                AppendLog("tray watchdog metadata cleanup blocked: runtime owner changed during recovery");
                return false;
            }
            int lockPidAfterVerification = ReadIntFile(Path.Combine(RunDir, "daemon.lock"));
            if (lockPidAfterVerification != lockPid)
            {
                AppendLog("tray watchdog metadata cleanup blocked: daemon.lock owner changed during verification");
                return false;
            }

            try
            {
                string[] files = new[] {
                    "daemon.info.json",
                    "daemon.pid",
                    "daemon.port",
                    "daemon.lock"
                };
                foreach (string fileName in files)
                {
                    string path = Path.Combine(RunDir, fileName);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                AppendLog("tray watchdog removed stale daemon runtime metadata info_pid=" +
                    infoPid.ToString(CultureInfo.InvariantCulture) + " lock_pid=" + lockPid.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception error)
            {
                AppendLog("tray watchdog metadata cleanup failed: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Clears the conflict, yields to a handoff, and returns early when a healthy daemon
        /// already answers. If a verified process exists it waits for health instead of starting a
        /// second one. Otherwise it picks the port, rechecks the handoff, and either activates a
        /// staged update through the restart command or launches "__daemon" without waiting.
        /// </summary>
        private bool StartDaemonDirect(bool activatePendingUpdate = false, int? preferredPort = null)
        {
            DateTime bootstrapStarted = DateTime.UtcNow;
            StartupConflictPort = 0;
            if (HandoffPreventsWatchdogRecovery()) return false;
            if (!File.Exists(CyteZoExe))
            {
                return false;
            }

            int resolvedPort;
            string resolvedStatus;
            if (TryResolveHealthyDaemon(out resolvedPort, out resolvedStatus))
            {
                return true;
            }

            if (DaemonProcessPresent())
            {
                AppendLog("daemon process exists but health is not ready; waiting instead of starting another process");
                return WaitForHealth(DaemonStartupTimeoutMs);
            }

            int port = preferredPort ?? ResolveDaemonRestartPort();
            if (HandoffPreventsWatchdogRecovery()) return false;
            if (activatePendingUpdate && Directory.Exists(Path.Combine(BinRoot, ".pending-update")))
            {
                CommandResult activationResult = RunCyteZo("restart --force --no-keepalive --host 127.0.0.1 --port " + port.ToString(CultureInfo.InvariantCulture),
                    true, true, DaemonStartupTimeoutMs);
                if (activationResult.ExitCode != 0)
                {
                    ReadStartupConflict(bootstrapStarted);
                    AppendLog("pending update activation command failed: exitCode=" +
                        activationResult.ExitCode.ToString(CultureInfo.InvariantCulture) +
                        " output=" + SanitizeDiagnosticOutput(activationResult.Output));
                    return false;
                }
                return WaitForHealth(DaemonStartupTimeoutMs);
            }

            string args = "__daemon --host 127.0.0.1 --port " + port.ToString(CultureInfo.InvariantCulture);
            CommandResult daemonResult = RunCyteZo(args, false, false);
            // The child pid and start time let WaitForHealth stop early when the child exits after
            // recording a fresh PORT_IN_USE error.
            return WaitForHealth(DaemonStartupTimeoutMs, daemonResult.ProcessId, bootstrapStarted);
        }

        private bool OpenConsole()
        {
            return OpenConsole("");
        }

        /// <summary>
        /// A "pending" marker selects the entry redirect instead of the root; after a successful
        /// open the marker is rewritten to "opened" so the redirect is used once. Marker errors are
        /// ignored.
        /// </summary>
        private bool OpenConsoleLoginPage()
        {
            string marker = Path.Combine(RuntimeHome, "run", "wakey-first-open");
            bool pending = false;
            try
            {
                pending = File.ReadAllText(marker).Trim() == "pending";
            }
            catch { }
            bool opened = OpenConsole(pending
                ? "/external-login?redirect=%2Fconversations%2Fentry%2Fwakey"
                : "/external-login?redirect=%2F");
            if (opened && pending)
            {
                try { File.WriteAllText(marker, "opened\n", new UTF8Encoding(false)); }
                catch { }
            }
            return opened;
        }

        /// <summary>
        /// Returns the loopback origin of the resolved healthy daemon with a trailing slash, or
        /// null when none answers.
        /// </summary>
        public Uri WakeyPetOrigin()
        {
            int resolvedPort;
            string authStatus;
            return TryResolveHealthyDaemon(out resolvedPort, out authStatus)
                ? new Uri("http://127.0.0.1:" + resolvedPort.ToString(CultureInfo.InvariantCulture) + "/")
                : null;
        }

        public bool OpenConsole(string path)
        {
            int resolvedPort;
            string authStatus;
            if (!TryResolveHealthyDaemon(out resolvedPort, out authStatus))
            {
                AppendLog("cannot open console: daemon health endpoint is unreachable");
                return false;
            }
            string normalizedPath = "";
            if (!string.IsNullOrWhiteSpace(path))
            {
                normalizedPath = path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
            }
            string url = "http://127.0.0.1:" + resolvedPort.ToString(CultureInfo.InvariantCulture) + normalizedPath;
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = url;
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
            return true;
        }

        /// <summary>
        /// Probes candidate ports in order and accepts a daemon only when its instanceId equals the
        /// recorded one. A response with no instanceId is also accepted when it comes from the
        /// recorded port and the recorded pid verifies as the daemon. With budgetAcrossPorts, each
        /// probe gets the remaining share of timeoutMs.
        /// </summary>
        private bool TryResolveHealthyDaemon(out int resolvedPort, out string authStatus, int timeoutMs = DaemonProbeTimeoutMs, bool budgetAcrossPorts = false)
        {
            string expectedInstanceId = ReadDaemonInfoString("instanceId");
            int expectedOwnerPid = ReadDaemonInfoInt("pid");
            int expectedPort = ReadDaemonInfoInt("port");
            var overallBudget = Stopwatch.StartNew();
            foreach (int candidate in GetCandidateDaemonPorts())
            {
                int probeBudget = budgetAcrossPorts
                    ? timeoutMs - (int)overallBudget.ElapsedMilliseconds
                    : timeoutMs;
                if (probeBudget <= 0)
                {
                    break;
                }
                string candidateAuthStatus;
                string candidateInstanceId;
                if (TryReadHealthIdentity(candidate, out candidateAuthStatus, out candidateInstanceId, probeBudget))
                {
                    bool matchesRecordedInstance = expectedInstanceId.Length > 0 &&
                        string.Equals(candidateInstanceId, expectedInstanceId, StringComparison.Ordinal);
                    bool matchesLegacyRecordedPortAndProcess = candidateInstanceId.Length == 0 &&
                        candidate == expectedPort &&
                        expectedOwnerPid > 0 &&
                        IsExpectedDaemonProcess(expectedOwnerPid);
                    // A healthy daemon from another runtime instance is skipped, and the rejection
                    // is logged once per port until a port resolves.
                    if (!matchesRecordedInstance && !matchesLegacyRecordedPortAndProcess)
                    {
                        if (lastRejectedDaemonPort != candidate)
                        {
                            lastRejectedDaemonPort = candidate;
                            AppendLog("ignored healthy daemon on port " + candidate.ToString(CultureInfo.InvariantCulture) + " because runtime instance ownership did not match");
                        }
                        continue;
                    }
                    resolvedPort = candidate;
                    authStatus = candidateAuthStatus;
                    lastRejectedDaemonPort = 0;
                    if (lastResolvedDaemonPort != candidate)
                    {
                        lastResolvedDaemonPort = candidate;
                        AppendLog("healthy daemon resolved on port " + candidate.ToString(CultureInfo.InvariantCulture));
                    }
                    return true;
                }
            }
            resolvedPort = 0;
            authStatus = "";
            return false;
        }

        /// <summary>
        /// Rejects bodies over 4096 characters, then requires alive true and a pid equal to the
        /// expected one; parse errors return false.
        /// </summary>
        internal static bool SidecarIdentityMatches(string body, int expectedPid)
        {
            if (expectedPid <= 0 || string.IsNullOrEmpty(body) || body.Length > 4096) return false;
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(HealthSidecarReply));
                using (var buffer = new MemoryStream(Encoding.UTF8.GetBytes(body)))
                {
                    var reply = serializer.ReadObject(buffer) as HealthSidecarReply;
                    return reply != null && reply.Alive && reply.Pid == expectedPid;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Preconditions: a recorded instanceId, a sidecar port in 1..65535, runtime ownership and
        /// a verified daemon pid. Reading 4097 characters detects an oversized body (4097 &gt; 4096
        /// → false), and the metadata is re-read after the response to confirm the owner did not
        /// change.
        /// </summary>
        private bool TryReadLiveHealthSidecar()
        {
            int expectedPid = ReadDaemonInfoInt("pid");
            string expectedInstance = ReadDaemonInfoString("instanceId");
            int port = ReadIntFile(Path.Combine(RunDir, "health-sidecar.port"));
            if (string.IsNullOrEmpty(expectedInstance) || port <= 0 || port > 65535 ||
                !RuntimeMarkerOwnedByCurrentTray() || !IsExpectedDaemonProcess(expectedPid)) return false;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(
                    "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/api/v1/system/health-liveness");
                request.Timeout = WatchdogProbeTimeoutMs;
                request.ReadWriteTimeout = WatchdogProbeTimeoutMs;
                request.Proxy = null;
                request.AllowAutoRedirect = false;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    char[] buffer = new char[4097];
                    int length = reader.ReadBlock(buffer, 0, buffer.Length);
                    return length <= 4096 && SidecarIdentityMatches(new string(buffer, 0, length), expectedPid) &&
                        ReadDaemonInfoInt("pid") == expectedPid && ReadDaemonInfoString("instanceId") == expectedInstance &&
                        IsExpectedDaemonProcess(expectedPid);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the full image path of the process, or null when it cannot be opened or queried;
        /// the handle is closed in finally.
        /// </summary>
        private static string ReadProcessImagePath(int pid)
        {
            IntPtr process = OpenProcess(0x1000u, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                var image = new StringBuilder(32768);
                int size = image.Capacity;
                return QueryFullProcessImageName(process, 0, image, ref size) ? image.ToString() : null;
            }
            finally { CloseHandle(process); }
        }

        /// <summary>
        /// null means the arguments were unreadable, which callers map to Unknown; otherwise true
        /// only when argv[1] is exactly "__daemon".
        /// </summary>
        private static bool? IsDaemonCommandLine(int pid)
        {
            string[] args = ReadProcessArguments(pid);
            if (args == null) return null;
            return args.Length >= 2 && string.Equals(args[1], "__daemon", StringComparison.Ordinal);
        }

        /// <summary>
        /// Two-call query: the first asks for the size, the second fills a buffer that starts with
        /// a counted-string header pointing into the same buffer. The text is split with
        /// CommandLineToArgvW. Errors and bounds failures return null; native memory and the handle
        /// are released in finally.
        /// </summary>
        private static string[] ReadProcessArguments(int pid)
        {
            IntPtr process = OpenProcess(0x1000u, false, pid);
            if (process == IntPtr.Zero) return null;
            IntPtr buffer = IntPtr.Zero;
            IntPtr argv = IntPtr.Zero;
            try
            {
                int required;
                NtQueryInformationProcess(process, 60, IntPtr.Zero, 0, out required);
                // Sizes smaller than the header or above 1 MiB are refused before allocation.
                if (required < Marshal.SizeOf(typeof(NativeUnicodeString)) || required > 1048576) return null;
                buffer = Marshal.AllocHGlobal(required);
                int returned;
                if (NtQueryInformationProcess(process, 60, buffer, required, out returned) < 0) return null;
                var unicode = (NativeUnicodeString)Marshal.PtrToStructure(buffer, typeof(NativeUnicodeString));
                long offset = unicode.Buffer.ToInt64() - buffer.ToInt64();
                // The string must lie inside the allocation and have an even byte length before it
                // is read as UTF-16.
                if (offset < 0 || offset + unicode.Length > required || unicode.Length % 2 != 0) return null;
                string commandLine = Marshal.PtrToStringUni(unicode.Buffer, unicode.Length / 2);
                int count;
                argv = CommandLineToArgvW(commandLine, out count);
                if (argv == IntPtr.Zero) return null;
                var result = new string[count];
                for (int i = 0; i < count; i++) result[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size));
                return result;
            }
            catch { return null; }
            finally
            {
                if (argv != IntPtr.Zero) LocalFree(argv);
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                CloseHandle(process);
            }
        }

        /// <summary>
        /// Succeeds when the health body has a non-empty authStatus; instanceId may be empty for an
        /// older daemon. Both fields are extracted by regex, and any exception yields false with
        /// empty outputs.
        /// </summary>
        private bool TryReadHealthIdentity(int port, out string authStatus, out string instanceId, int timeoutMs = DaemonProbeTimeoutMs)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + McpOAuthDeepLink.DaemonHealthPath);
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                // Prevent an inherited proxy or redirect from converting a
                // loopback identity probe into an external request.
                request.Proxy = null;
                request.AllowAutoRedirect = false;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string body = reader.ReadToEnd();
                    Match authMatch = Regex.Match(body, "\"authStatus\"\\s*:\\s*\"([^\"]+)\"");
                    authStatus = authMatch.Success ? authMatch.Groups[1].Value.Trim() : "";
                    Match instanceMatch = Regex.Match(body, "\"instanceId\"\\s*:\\s*\"([^\"]+)\"");
                    instanceId = instanceMatch.Success ? instanceMatch.Groups[1].Value.Trim() : "";
                    return authStatus.Length > 0;
                }
            }
            catch
            {
                authStatus = "";
                instanceId = "";
                return false;
            }
        }

        /// <summary>
        /// The first value in 1..65535 wins among daemon.info.json, daemon.port and
        /// config\daemon.last-port; otherwise the configured default. Trace: info missing (0),
        /// daemon.port "5123" → 5123.
        /// </summary>
        private int ResolveDaemonRestartPort()
        {
            int[] candidates = new[] {
                ReadDaemonInfoInt("port"),
                ReadIntFile(Path.Combine(RunDir, "daemon.port")),
                ReadIntFile(Path.Combine(RuntimeHome, "config", "daemon.last-port"))
            };
            foreach (int candidate in candidates)
            {
                if (candidate > 0 && candidate <= 65535) return candidate;
            }
            return runtimeConfig.DefaultDaemonPort;
        }

        /// <summary>
        /// Recorded ports come first, then the ten consecutive default ports, de-duplicated and
        /// range-checked by AddPositiveUnique.
        /// </summary>
        private List<int> GetCandidateDaemonPorts()
        {
            var ports = new List<int>();
            AddPositiveUnique(ports, ReadDaemonInfoInt("port"));
            AddPositiveUnique(ports, ReadIntFile(Path.Combine(RuntimeHome, "run", "daemon.port")));
            AddPositiveUnique(ports, ReadIntFile(Path.Combine(RuntimeHome, "config", "daemon.last-port")));
            for (int offset = 0; offset < DaemonPortAttempts; offset++)
            {
                AddPositiveUnique(ports, runtimeConfig.DefaultDaemonPort + offset);
            }
            return ports;
        }

        /// <summary>
        /// Regex over daemon.info.json that takes the first "name": digits match anywhere in the
        /// file. Missing file, no match, negative values or overflow yield 0.
        /// </summary>
        private int ReadDaemonInfoInt(string name)
        {
            string infoPath = Path.Combine(RuntimeHome, "run", "daemon.info.json");
            try
            {
                if (!File.Exists(infoPath))
                {
                    return 0;
                }
                string body = File.ReadAllText(infoPath, Encoding.UTF8);
                Match match = Regex.Match(body, "\"" + Regex.Escape(name) + "\"\\s*:\\s*(\\d+)");
                int value;
                return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the first quoted value for the key, unescaped and trimmed, or "" when missing or
        /// unreadable.
        /// </summary>
        private string ReadDaemonInfoString(string name)
        {
            string infoPath = Path.Combine(RuntimeHome, "run", "daemon.info.json");
            try
            {
                if (!File.Exists(infoPath))
                {
                    return "";
                }
                string body = File.ReadAllText(infoPath, Encoding.UTF8);
                Match match = Regex.Match(body, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"([^\"]*)\"");
                return match.Success ? Regex.Unescape(match.Groups[1].Value).Trim() : "";
            }
            catch
            {
                return "";
            }
        }

        private static void AddPositiveUnique(List<int> values, int value)
        {
            if (value > 0 && value <= 65535 && !values.Contains(value))
            {
                values.Add(value);
            }
        }

        /// <summary>
        /// 0 means no conflict. Set by ReadStartupConflict; cleared by ResetDaemonWatchdogRecovery
        /// and at the start of bootstrap and direct-start attempts.
        /// </summary>
        public int StartupConflictPort
        {
            get { return startupConflictPort; }
            private set { startupConflictPort = value; }
        }

        public string StartupConflictMessage
        {
            get
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    localizer.T("error.portInUse"),
                    StartupConflictPort);
            }
        }

        private int startupConflictPort;

        /// <summary>
        /// Accepts daemon.startup-error.json only with code PORT_IN_USE, a port in 1..65535, and a
        /// parsable timestamp no older than since. Trace: a file stamped before the current restart
        /// began is ignored as belonging to an earlier run.
        /// </summary>
        private bool ReadStartupConflict(DateTime since)
        {
            try
            {
                string body = File.ReadAllText(Path.Combine(RunDir, "daemon.startup-error.json"));
                int port;
                DateTime timestamp;
                if (ReadJsonString(body, "code") != "PORT_IN_USE" ||
                    !TryReadJsonInt(body, "port", out port) || port < 1 || port > 65535 ||
                    !DateTime.TryParse(ReadJsonString(body, "timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out timestamp) ||
                    timestamp.ToUniversalTime() < since) return false;
                StartupConflictPort = port;
                AppendLog("PORT_IN_USE port=" + port + "; automatic restart paused");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Polls health every 250 ms until the deadline. When a child pid is given, its exit
        /// combined with a fresh port conflict ends the wait with false; an exit without a conflict
        /// keeps polling.
        /// </summary>
        private bool WaitForHealth(int timeoutMs, int childPid = 0, DateTime? startupSince = null)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow <= deadline)
            {
                if (childPid > 0 && startupSince.HasValue)
                {
                    bool exited = false;
                    try
                    {
                        using (Process child = Process.GetProcessById(childPid)) exited = child.HasExited;
                    }
                    catch (ArgumentException) { exited = true; }
                    catch { }
                    if (exited && ReadStartupConflict(startupSince.Value)) return false;
                }
                int resolvedPort;
                string authStatus;
                if (TryResolveHealthyDaemon(out resolvedPort, out authStatus))
                {
                    return true;
                }
                Thread.Sleep(LinkedUpdateOwnerPollIntervalMs);
            }
            return false;
        }

        /// <summary>
        /// Returns exit code 127 with a "not found" message without starting anything when the
        /// runtime executable is missing.
        /// </summary>
        private CommandResult RunCyteZo(string arguments, bool wait, bool captureOutput, int timeoutMs = -1)
        {
            if (!File.Exists(CyteZoExe))
            {
                return new CommandResult(127, runtimeConfig.CyteZoExeName + " not found", 0);
            }
            return RunProcess(CyteZoExe, arguments, wait, captureOutput, timeoutMs);
        }

        /// <summary>
        /// Starts a hidden child with the runtime environment and logs the redacted command.
        /// Without wait it returns at once with the pid. Output is read asynchronously so a full
        /// pipe cannot stall the exit. A timeout of -1 waits indefinitely; on timeout the process
        /// tree is killed and 124 is returned.
        /// </summary>
        private CommandResult RunProcess(string fileName, string arguments, bool wait, bool captureOutput, int timeoutMs = -1)
        {
            AppendLog("run: " + Path.GetFileName(fileName) + " " + RedactCommand(arguments));
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = fileName;
            startInfo.Arguments = arguments;
            startInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = captureOutput;
            startInfo.RedirectStandardError = captureOutput;
            ApplyEnvironment(startInfo);
            using (var process = new Process())
            {
                process.StartInfo = startInfo;
                process.Start();
                if (!wait)
                {
                    return new CommandResult(0, "", process.Id);
                }
                Task<string> stdoutTask = null;
                Task<string> stderrTask = null;
                if (captureOutput)
                {
                    stdoutTask = process.StandardOutput.ReadToEndAsync();
                    stderrTask = process.StandardError.ReadToEndAsync();
                }
                bool exited;
                if (timeoutMs == -1)
                {
                    process.WaitForExit();
                    exited = true;
                }
                else
                {
                    exited = process.WaitForExit(timeoutMs);
                }
                if (!exited)
                {
                    AppendLog("command timed out after " + timeoutMs.ToString(CultureInfo.InvariantCulture) + "ms: " + Path.GetFileName(fileName));
                    try
                    {
                        string taskkillPath = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
                        using (Process taskkill = Process.Start(new ProcessStartInfo
                        {
                            FileName = taskkillPath,
                            Arguments = "/PID " + process.Id.ToString(CultureInfo.InvariantCulture) + " /T /F",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        }))
                        {
                            if (taskkill != null)
                            {
                                taskkill.WaitForExit(WatchdogProbeTimeoutMs);
                            }
                        }
                        process.WaitForExit(WatchdogProbeTimeoutMs);
                    }
                    catch (Exception error)
                    {
                        AppendLog("failed to terminate timed-out command: " + error.Message);
                    }
                    return new CommandResult(124, localizer.T("error.commandTimeout"), 0);
                }
                process.WaitForExit();
                // stdout and stderr are concatenated in that order, not interleaved.
                string output = captureOutput ? (stdoutTask.Result + stderrTask.Result) : "";
                return new CommandResult(process.ExitCode, output, 0);
            }
        }

        /// <summary>
        /// Sets the installer gate, tray path and shell version, adds the UI language, sets
        /// NODE_USE_SYSTEM_CA only when blank, and forwards CYTEZO_HOME only when configured.
        /// Release variables are applied after and can override these. PATH gains BinRoot and its
        /// qodercli folder in front. Trace: PATH "C:\Windows" →
        /// "&lt;bin&gt;;&lt;bin&gt;\qodercli;C:\Windows".
        /// </summary>
        private void ApplyEnvironment(ProcessStartInfo startInfo)
        {
            // The tray installs or upgrades the daemon binary itself.
            // Publishing the installer gate lets the daemon terminate before
            // service-lock target collection and reopen only after success.
            startInfo.EnvironmentVariables["CYTEZO_WINDOWS_INSTALLER_DAEMON"] = "1";
            startInfo.EnvironmentVariables["CYTEZO_WINDOWS_TRAY_PATH"] = Application.ExecutablePath;
            startInfo.EnvironmentVariables["CYTEZO_NATIVE_SHELL_VERSION"] = NativeShellVersion;
            string uiLanguage = CultureInfo.CurrentUICulture.Name;
            if (!string.IsNullOrWhiteSpace(uiLanguage))
            {
                startInfo.EnvironmentVariables[WindowsUiLanguageEnvironment] = uiLanguage;
            }
            if (string.IsNullOrWhiteSpace(startInfo.EnvironmentVariables["NODE_USE_SYSTEM_CA"]))
            {
                startInfo.EnvironmentVariables["NODE_USE_SYSTEM_CA"] = "1";
            }
            if (configuredHome.Length > 0)
            {
                startInfo.EnvironmentVariables["CYTEZO_HOME"] = configuredHome;
            }
            foreach (KeyValuePair<string, string> item in releaseEnv)
            {
                startInfo.EnvironmentVariables[item.Key] = item.Value;
            }
            string currentPath = startInfo.EnvironmentVariables["PATH"];
            if (currentPath == null)
            {
                currentPath = "";
            }
            string galrinorBin = Path.Combine(BinRoot, "qodercli");
            startInfo.EnvironmentVariables["PATH"] = BinRoot + ";" + galrinorBin + (currentPath.Length > 0 ? ";" + currentPath : "");
        }

        /// <summary>
        /// Copies only envMode and manifestUrl from the manifest into release variables; a missing
        /// manifest yields an empty set, and a read error is logged.
        /// </summary>
        private Dictionary<string, string> ReadReleaseEnv()
        {
            var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string manifestPath = Path.Combine(AppDir, "payload-manifest.json");
            if (!File.Exists(manifestPath))
            {
                return env;
            }
            try
            {
                string json = File.ReadAllText(manifestPath, Encoding.UTF8);
                string envMode = ReadJsonString(json, "envMode");
                string manifestUrl = ReadJsonString(json, "manifestUrl");
                if (envMode.Length > 0)
                {
                    env["CYTEZO_ENV_MODE"] = envMode;
                }
                if (manifestUrl.Length > 0)
                {
                    env["CYTEZO_MANIFEST_URL"] = manifestUrl;
                }
            }
            catch (Exception error)
            {
                AppendLog("failed to read payload manifest env: " + error.Message);
            }
            return env;
        }

        // The payload manifest beside the tray reports the version it carries.
        private string ReadInstalledPayloadVersion()
        {
            string manifestPath = Path.Combine(AppDir, "payload-manifest.json");
            if (!File.Exists(manifestPath))
            {
                return "";
            }
            try
            {
                string json = File.ReadAllText(manifestPath, Encoding.UTF8);
                return ReadJsonString(json, "version").Trim();
            }
            catch (Exception error)
            {
                AppendLog("failed to read installed payload version: " + error.Message);
                return "";
            }
        }

        /// <summary>
        /// Trimmed .installed-version text; "" when the file is missing or unreadable, which
        /// callers treat as no installed version.
        /// </summary>
        private string ReadRuntimeInstalledVersion()
        {
            string versionPath = Path.Combine(BinRoot, ".installed-version");
            if (!File.Exists(versionPath))
            {
                return "";
            }
            try
            {
                return File.ReadAllText(versionPath, Encoding.UTF8).Trim();
            }
            catch (Exception error)
            {
                AppendLog("failed to read runtime installed version: " + error.Message);
                return "";
            }
        }

        /// <summary>
        /// Matches the first quoted value for the key, allowing backslash escapes inside, then
        /// unescapes it. Trace: {"a":"x\"y"} → x"y. Returns "" when the key is absent.
        /// </summary>
        private static string ReadJsonString(string json, string name)
        {
            Match match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return match.Success ? Regex.Unescape(match.Groups[1].Value) : "";
        }

        /// <summary>
        /// Digits only: negative numbers do not match, and values beyond int range fail parsing,
        /// leaving value 0.
        /// </summary>
        private static bool TryReadJsonInt(string json, string name, out int value)
        {
            value = 0;
            Match match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*(\\d+)");
            return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryReadJsonLong(string json, string name, out long value)
        {
            value = 0;
            Match match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*(\\d+)");
            return match.Success && long.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Matches true or false in any letter case; bool.TryParse accepts either case.
        /// </summary>
        private static bool TryReadJsonBool(string json, string name, out bool value)
        {
            value = false;
            Match match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
            return match.Success && bool.TryParse(match.Groups[1].Value, out value);
        }

        private string FirstLaunchMarkerPath()
        {
            return Path.Combine(RuntimeHome, "run", "windows-tray-first-launch");
        }

        private string LaunchAtLoginDefaultMarkerPath()
        {
            return Path.Combine(RuntimeHome, "run", LaunchAtLoginDefaultMarkerFile);
        }

        /// <summary>
        /// Wraps the executable path in double quotes; LaunchAtLoginEnabled accepts this form or
        /// the bare path.
        /// </summary>
        private string LaunchAtLoginCommand()
        {
            return "\"" + Application.ExecutablePath.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Returns the trimmed integer, which may be negative; callers filter for positive values.
        /// Missing or unreadable files give 0.
        /// </summary>
        private int ReadIntFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return 0;
                }
                string text = File.ReadAllText(filePath).Trim();
                int value;
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Prefers a non-blank informational version, then the assembly version, then "0.0.0".
        /// </summary>
        private string ReadAssemblyVersion()
        {
            Assembly assembly = typeof(Program).Assembly;
            object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            if (attributes.Length > 0)
            {
                var informational = (AssemblyInformationalVersionAttribute)attributes[0];
                if (!string.IsNullOrWhiteSpace(informational.InformationalVersion))
                {
                    return informational.InformationalVersion.Trim();
                }
            }
            Version version = assembly.GetName().Version;
            return version == null ? "0.0.0" : version.ToString();
        }

        /// <summary>
        /// Accepts only a positive all-digit build number from the build attribute; anything else
        /// is 0, which leaves the build check to version alone.
        /// </summary>
        private static long ReadAssemblyBuildNumber()
        {
            object[] attributes = typeof(Program).Assembly
                .GetCustomAttributes(typeof(NativeShellBuildNumberAttribute), false);
            if (attributes.Length == 0) return 0;
            // Only the build-generated token is an authority. An
            // informational display suffix or Version remains only a label.
            string text = ((NativeShellBuildNumberAttribute)attributes[0]).BuildNumber.Trim();
            long buildNumber;
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out buildNumber) && buildNumber > 0
                ? buildNumber
                : 0;
        }

        /// <summary>
        /// Windows argument quoting: backslashes before a quote are doubled and the quote escaped,
        /// and trailing backslashes are doubled before the closing quote. Trace: a"b → "a\"b";
        /// C:\dir\ → "C:\dir\\".
        /// </summary>
        private string QuoteArg(string value)
        {
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            return "\"" + Regex.Replace(escaped, "(\\\\+)\\z", "$1$1") + "\"";
        }

        /// <summary>
        /// Masks the --email value, quoted or bare, then replaces each whitespace-free run
        /// beginning with token, password or secret, ignoring case. Used only for the command log
        /// line.
        /// </summary>
        private string RedactCommand(string arguments)
        {
            string redacted = Regex.Replace(arguments, "--email\\s+(?:\"(?:[^\"]|\\\\.)*\"|\\S+)", "--email <redacted>", RegexOptions.IgnoreCase);
            return Regex.Replace(redacted, "(token|password|secret)[^\\s]*", "<redacted>", RegexOptions.IgnoreCase);
        }

        private string SanitizeDiagnosticOutput(string output)
        {
            if (string.IsNullOrWhiteSpace(output))
            {
                return "<no diagnostic output>";
            }

            string sanitized = Regex.Replace(output, @"\bBearer\s+\S+", "Bearer <redacted>", RegexOptions.IgnoreCase);
            sanitized = Regex.Replace(
                sanitized,
                DiagnosticSecretAssignmentPattern,
                "$1$2=<redacted>",
                RegexOptions.IgnoreCase);
            sanitized = Regex.Replace(
                sanitized,
                DiagnosticSecretOptionPattern,
                "$1$2 <redacted>",
                RegexOptions.IgnoreCase);
            sanitized = Regex.Replace(sanitized, @"(https?://[^\s?]+)\?\S+", "$1?<redacted>", RegexOptions.IgnoreCase);
            sanitized = Regex.Replace(sanitized, @"\s+", " ").Trim();
            return sanitized.Length <= 2048
                ? sanitized
                : sanitized.Substring(0, 2048) + "...<truncated>";
        }

        /// <summary>
        /// Writes the capability JSON into the run directory through the private atomic writer;
        /// failures are logged only.
        /// </summary>
        public void PublishNativeShellCapability()
        {
            try
            {
                Directory.CreateDirectory(RunDir);
                string path = Path.Combine(RunDir, NativeShellCapabilityFile);
                McpOAuthDeepLink.WriteAtomicPrivateFile(path, NativeShellCapabilityJson(), true);
            }
            catch (Exception error)
            {
                AppendLog("failed to publish native shell capability record: " + error.Message);
            }
        }

        /// <summary>
        /// Produces one JSON object with schema, platform, protocol, shell version, optional build
        /// number, paths, an optional pid and recordedAt in epoch milliseconds. Strings go through
        /// LinkedUpdateJsonString, so the output is ASCII.
        /// </summary>
        private string NativeShellCapabilityJson()
        {
            var builder = new StringBuilder();
            builder.Append("{\"schemaVersion\":").Append(LinkedUpdateSchemaVersion.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"platform\":\"windows\"");
            builder.Append(",\"protocol\":").Append(LinkedUpdateProtocolVersion.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"shellVersion\":").Append(LinkedUpdateJsonString(NativeShellVersion));
            if (NativeShellBuildNumber > 0)
            {
                builder.Append(",\"buildNumber\":").Append(NativeShellBuildNumber.ToString(CultureInfo.InvariantCulture));
            }
            builder.Append(",\"executablePath\":").Append(LinkedUpdateJsonString(Application.ExecutablePath));
            builder.Append(",\"installPath\":").Append(LinkedUpdateJsonString(AppDir));
            int pid = CurrentProcessId();
            if (pid > 0)
            {
                builder.Append(",\"pid\":").Append(pid.ToString(CultureInfo.InvariantCulture));
            }
            builder.Append(",\"recordedAt\":").Append(
                EpochMilliseconds(DateTime.UtcNow).ToString(CultureInfo.InvariantCulture));
            return builder.Append("}").ToString();
        }

        /// <summary>
        /// Fields keep these defaults when the plan lacks them; an empty PlanId fails the id
        /// pattern check.
        /// </summary>
        private sealed class LinkedUpdatePlanTarget
        {
            public string PlanId = "";
            public string Kind = "";
            public string ShellVersion = "";
            public long ShellBuildNumber;
            public string RuntimeVersion = "";
        }

        /// <summary>
        /// Launcher side of a linked update. It reads and validates the plan, deletes any old
        /// result, starts the persistent owner tray with the plan path, and waits up to two minutes
        /// for a terminal phase. Returns 0 only for "committed"; "failed", "restored" or a timeout
        /// return 1.
        /// </summary>
        public int ApplyLinkedUpdatePlan(string planPath)
        {
            LinkedUpdatePlanTarget target;
            try
            {
                target = ReadLinkedUpdatePlanTarget(File.ReadAllText(planPath, Encoding.UTF8));
            }
            catch (Exception error)
            {
                AppendLog("linked update plan is unreadable: " + error.Message);
                return 1;
            }
            if (!LinkedUpdatePlanIdPattern.IsMatch(target.PlanId))
            {
                AppendLog("linked update plan id is invalid; refusing to apply the plan");
                return 1;
            }
            // The backup path is reported only when that directory exists; otherwise it is left
            // out of the result.
            string backupPath = LinkedUpdateBackupDirectory(target.PlanId);
            if (!Directory.Exists(backupPath)) backupPath = "";

            AppendLog("linked update handoff started plan=" + target.PlanId + " kind=" + target.Kind +
                " shell=" + target.ShellVersion + " runtime=" + target.RuntimeVersion);
            DiscardStaleLinkedUpdateShellResult();

            if (!StartLinkedUpdateOwnerTray(planPath))
            {
                WriteLinkedUpdateShellResult(target, "failed", "shell-launch-failed",
                    "the persistent tray could not be started as the original user", backupPath);
                AppendLog("linked update handoff failed plan=" + target.PlanId + " class=shell-launch-failed");
                return 1;
            }

            string ownerPhase = AwaitLinkedUpdateOwnerResult(target.PlanId);
            if (ownerPhase == "committed")
            {
                AppendLog("linked update handoff committed plan=" + target.PlanId);
                return 0;
            }
            AppendLog("linked update handoff failed plan=" + target.PlanId + " owner=" + ownerPhase);
            return 1;
        }

        /// <summary>
        /// Owner side of a linked update. It verifies shell identity and runtime health, performs
        /// first-launch setup unless the plan is shell-only, publishes the capability record, and
        /// writes a committed result. A failed verification writes a failed result with its class
        /// and detail.
        /// </summary>
        public void AssumeLinkedUpdateOwnership(string planPath)
        {
            LinkedUpdatePlanTarget target;
            try
            {
                target = ReadLinkedUpdatePlanTarget(File.ReadAllText(planPath, Encoding.UTF8));
            }
            catch (Exception error)
            {
                AppendLog("linked update plan is unreadable: " + error.Message);
                return;
            }
            if (!LinkedUpdatePlanIdPattern.IsMatch(target.PlanId))
            {
                AppendLog("linked update plan id is invalid; refusing to apply the plan");
                return;
            }
            string backupPath = LinkedUpdateBackupDirectory(target.PlanId);
            if (!Directory.Exists(backupPath)) backupPath = "";

            AppendLog("linked update apply started plan=" + target.PlanId + " kind=" + target.Kind +
                " shell=" + target.ShellVersion + " runtime=" + target.RuntimeVersion);
            string failureClass;
            string failureDetail;
            if (!VerifyLinkedUpdateShellHandoff(target, out failureClass, out failureDetail))
            {
                // An empty failure class is reported as "internal".
                if (failureClass.Length == 0) failureClass = "internal";
                WriteLinkedUpdateShellResult(target, "failed", failureClass, failureDetail, backupPath);
                AppendLog("linked update apply failed plan=" + target.PlanId +
                    " class=" + failureClass + " detail=" + failureDetail);
                return;
            }
            if (target.Kind != "shell-only")
            {
                WriteFirstLaunchMarker();
                PersistDesktopInstallMetadata();
                EnsureDefaultLaunchAtLogin();
            }
            PublishNativeShellCapability();
            WriteLinkedUpdateShellResult(target, "committed", "", "", backupPath);
            AppendLog("linked update apply committed plan=" + target.PlanId);
        }

        // Prove that the running executable is the plan's shell target and
        // that the runtime is healthy.
        private bool VerifyLinkedUpdateShellHandoff(LinkedUpdatePlanTarget target,
            out string failureClass, out string failureDetail)
        {
            failureClass = "";
            failureDetail = "";
            try
            {
                if (!VerifyLinkedUpdateShellIdentity(target, out failureClass, out failureDetail))
                {
                    return false;
                }
                if (!VerifyLinkedUpdateRuntimeHealth(out failureClass, out failureDetail))
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                failureClass = "internal";
                failureDetail = SanitizeDiagnosticOutput(e.Message);
                AppendLog("linked update apply threw: " + failureDetail);
                return false;
            }
        }

        // Launch the dedicated persistent tray owner. Only the argv delimiter
        // needs validation before the plan path is interpolated.
        private bool StartLinkedUpdateOwnerTray(string planPath)
        {
            if (planPath.IndexOf('"') >= 0)
            {
                AppendLog("refusing to start the persistent linked update tray from an unquotable plan path");
                return false;
            }
            try
            {
                RunProcess(Application.ExecutablePath,
                    "--linked-update-plan \"" + planPath + "\"", false, false);
                return true;
            }
            catch (Exception error)
            {
                AppendLog("failed to start the persistent linked update tray: " +
                    SanitizeDiagnosticOutput(error.Message));
                return false;
            }
        }

        // Wait for the persistent tray's binding result. The helper owns
        // cleanup, so neither side may imprison or forcibly stop the other.
        private string AwaitLinkedUpdateOwnerResult(string planId)
        {
            string resultPath = Path.Combine(RunDir, LinkedUpdateShellResultFile);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(LinkedUpdateOwnerHandoffTimeoutMs);
            while (true)
            {
                string phase = ReadLinkedUpdateOwnerPhase(resultPath, planId);
                if (phase.Length > 0) return phase;
                if (DateTime.UtcNow >= deadline)
                {
                    AppendLog("linked update owner did not report within " +
                        LinkedUpdateOwnerHandoffTimeoutMs.ToString(CultureInfo.InvariantCulture) + "ms");
                    return "";
                }
                Thread.Sleep(LinkedUpdateOwnerPollIntervalMs);
            }
        }

        // Only a terminal phase recorded for the same plan settles the wait;
        // missing, malformed or non-terminal results keep the caller polling
        // until its deadline.
        private string ReadLinkedUpdateOwnerPhase(string resultPath, string planId)
        {
            try
            {
                if (!File.Exists(resultPath)) return "";
                var serializer = new JavaScriptSerializer();
                var document = serializer.DeserializeObject(File.ReadAllText(resultPath, Encoding.UTF8))
                    as Dictionary<string, object>;
                if (document == null) return "";
                if (ReadLinkedDictionaryString(document, "planId").Trim().ToLowerInvariant() != planId) return "";
                string phase = ReadLinkedDictionaryString(document, "phase").Trim();
                return phase == "committed" || phase == "failed" || phase == "restored" ? phase : "";
            }
            catch
            {
                return "";
            }
        }

        // The persistent owner's result is valid only for its own update.
        private void DiscardStaleLinkedUpdateShellResult()
        {
            try
            {
                File.Delete(Path.Combine(RunDir, LinkedUpdateShellResultFile));
            }
            catch (Exception error)
            {
                AppendLog("failed to discard a stale linked update shell result: " + error.Message);
            }
        }

        /// <summary>
        /// Requires a plan shell version that equals the running version exactly (ordinal), an
        /// available process id, and, when the plan gives a build number, an equal build number.
        /// Trace: plan build 0 → the build check is skipped.
        /// </summary>
        private bool VerifyLinkedUpdateShellIdentity(LinkedUpdatePlanTarget target,
            out string failureClass, out string failureDetail)
        {
            failureClass = "";
            failureDetail = "";

            if (target.ShellVersion.Length == 0)
            {
                failureClass = "plan-incompatible";
                failureDetail = "plan declares no shell target version";
                return false;
            }
            if (!string.Equals(NativeShellVersion, target.ShellVersion, StringComparison.Ordinal))
            {
                failureClass = "plan-incompatible";
                failureDetail = "running shell version does not match the plan target";
                AppendLog("linked update refused: running shell version does not match the plan target");
                return false;
            }
            int currentPid = CurrentProcessId();
            if (currentPid <= 0)
            {
                failureClass = "health-check-failed";
                failureDetail = "shell process identity is unavailable";
                return false;
            }
            // A plan without a build number is checked by version only; a
            // build number mismatch is decisive.
            if (target.ShellBuildNumber > 0 && NativeShellBuildNumber != target.ShellBuildNumber)
            {
                failureClass = "plan-incompatible";
                failureDetail = "running shell build does not match the plan target";
                AppendLog("linked update refused: running shell build does not match the plan target");
                return false;
            }

            return true;
        }

        private bool VerifyLinkedUpdateRuntimeHealth(out string failureClass, out string failureDetail)
        {
            failureClass = "";
            failureDetail = "";
            if (!WaitForHealth(LinkedUpdateRuntimeHealthTimeoutMs))
            {
                failureClass = "health-check-failed";
                failureDetail = "runtime health was not ready after the linked update";
                AppendLog("linked update refused: " + failureDetail);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the result JSON: committed results carry evidence (time, pid, path, version,
        /// optional build number); others carry a failure class and a detail truncated to 512
        /// characters. backupPath is added only when non-empty. Write errors are logged only.
        /// </summary>
        private void WriteLinkedUpdateShellResult(LinkedUpdatePlanTarget target, string phase,
            string failureClass, string failureDetail, string backupPath)
        {
            try
            {
                Directory.CreateDirectory(RunDir);
                var builder = new StringBuilder();
                builder.Append("{\"schemaVersion\":").Append(LinkedUpdateSchemaVersion.ToString(CultureInfo.InvariantCulture));
                builder.Append(",\"planId\":").Append(LinkedUpdateJsonString(target.PlanId));
                builder.Append(",\"phase\":").Append(LinkedUpdateJsonString(phase));
                builder.Append(",\"at\":").Append(
                    EpochMilliseconds(DateTime.UtcNow).ToString(CultureInfo.InvariantCulture));
                builder.Append(",\"executorPid\":").Append(
                    CurrentProcessId().ToString(CultureInfo.InvariantCulture));
                if (phase == "committed")
                {
                    builder.Append(",\"evidence\":{");
                    builder.Append("\"confirmedAt\":").Append(
                        EpochMilliseconds(DateTime.UtcNow).ToString(CultureInfo.InvariantCulture));
                    builder.Append(",\"pid\":").Append(CurrentProcessId().ToString(CultureInfo.InvariantCulture));
                    builder.Append(",\"path\":").Append(LinkedUpdateJsonString(Application.ExecutablePath));
                    builder.Append(",\"version\":").Append(LinkedUpdateJsonString(NativeShellVersion));
                    if (NativeShellBuildNumber > 0)
                    {
                        builder.Append(",\"buildNumber\":").Append(
                            NativeShellBuildNumber.ToString(CultureInfo.InvariantCulture));
                    }
                    builder.Append("}");
                }
                else
                {
                    builder.Append(",\"failure\":{\"class\":").Append(LinkedUpdateJsonString(failureClass));
                    if (failureDetail.Length > 0)
                    {
                        builder.Append(",\"detail\":").Append(LinkedUpdateJsonString(TruncateLinkedDetail(failureDetail)));
                    }
                    builder.Append("}");
                }
                if (backupPath.Length > 0)
                {
                    builder.Append(",\"backupPath\":").Append(LinkedUpdateJsonString(backupPath));
                }
                builder.Append("}");

                McpOAuthDeepLink.WriteAtomicPrivateFile(
                    Path.Combine(RunDir, LinkedUpdateShellResultFile), builder.ToString(), true);
            }
            catch (Exception error)
            {
                AppendLog("failed to write the linked update shell result: " + error.Message);
            }
        }

        // A live executor whose ticket deadline has not yet passed owns the
        // update. An expired ticket or an exited executor cannot block tray
        // recovery.
        private bool LinkedUpdateExecutorTicketActive()
        {
            try
            {
                string ticketPath = Path.Combine(Path.Combine(RunDir, LinkedUpdateExecutorLockDir), LinkedUpdateExecutorTicketFile);
                if (!File.Exists(ticketPath)) return false;
                string json = File.ReadAllText(ticketPath, Encoding.UTF8);
                long deadlineAt;
                if (!TryReadJsonLong(json, "deadlineAt", out deadlineAt)) return false;
                if (EpochMilliseconds(DateTime.UtcNow) >= deadlineAt)
                    return false;
                int pid;
                if (!TryReadJsonInt(json, "pid", out pid) || pid <= 0) return false;
                return !HandoffOwnerHasExited(pid.ToString(CultureInfo.InvariantCulture));
            }
            catch { return false; }
        }

        /// <summary>
        /// Backups live next to the install directory: "&lt;parent of
        /// AppDir&gt;\linked-update-backups\&lt;planId&gt;".
        /// </summary>
        private string LinkedUpdateBackupDirectory(string planId)
        {
            string parent = Directory.GetParent(AppDir).FullName;
            return Path.Combine(parent, "linked-update-backups", planId);
        }

        /// <summary>
        /// Returns 0 when the current process cannot be queried; callers treat 0 as unavailable.
        /// </summary>
        private static int CurrentProcessId()
        {
            try
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    return current.Id;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Local DateTime values are converted to UTC before the milliseconds since the Unix epoch
        /// are taken.
        /// </summary>
        private static long EpochMilliseconds(DateTime value)
        {
            return (long)(value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static string TruncateLinkedDetail(string value)
        {
            return value.Length <= LinkedUpdateDetailMaxLength ? value : value.Substring(0, LinkedUpdateDetailMaxLength);
        }

        private static string LinkedUpdateJsonString(string value)
        {
            var builder = new StringBuilder("\"");
            string chars = value ?? "";
            for (int i = 0; i < chars.Length; i++)
            {
                char character = chars[i];
                switch (character)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (character < ' ' || character > '~')
                        {
                            builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(character);
                        }
                        break;
                }
            }
            return builder.Append("\"").ToString();
        }

        /// <summary>
        /// Deserializes to dictionaries. planId is trimmed and lowercased, and shell and runtime
        /// versions come from entries of the "components" array; a later entry of the same
        /// component replaces an earlier one. A non-object root or missing array returns the
        /// defaults.
        /// </summary>
        private static LinkedUpdatePlanTarget ReadLinkedUpdatePlanTarget(string payload)
        {
            var target = new LinkedUpdatePlanTarget();
            var serializer = new JavaScriptSerializer();
            var document = serializer.DeserializeObject(payload) as Dictionary<string, object>;
            if (document == null) return target;
            target.PlanId = ReadLinkedDictionaryString(document, "planId").Trim().ToLowerInvariant();
            target.Kind = ReadLinkedDictionaryString(document, "kind").Trim();
            object components;
            if (!document.TryGetValue("components", out components)) return target;
            object[] entries = components as object[];
            if (entries == null) return target;
            foreach (object value in entries)
            {
                var component = value as Dictionary<string, object>;
                if (component == null) continue;
                string identity = ReadLinkedDictionaryString(component, "component");
                if (identity == "shell")
                {
                    target.ShellVersion = ReadLinkedDictionaryString(component, "version").Trim();
                    target.ShellBuildNumber = ReadLinkedDictionaryNumber(component, "buildNumber");
                }
                else if (identity == "runtime")
                {
                    target.RuntimeVersion = ReadLinkedDictionaryString(component, "version").Trim();
                }
            }
            return target;
        }

        /// <summary>
        /// Non-string values are converted with the invariant culture. Trace: 42 → "42"; missing or
        /// null → "".
        /// </summary>
        private static string ReadLinkedDictionaryString(Dictionary<string, object> source, string name)
        {
            object value;
            if (!source.TryGetValue(name, out value) || value == null)
            {
                return "";
            }
            string text = value as string;
            return text ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert.ToInt64 parses numeric strings and rounds fractional numbers; a missing value or
        /// a failed conversion yields 0, which disables the build-number check.
        /// </summary>
        private static long ReadLinkedDictionaryNumber(Dictionary<string, object> source, string name)
        {
            object value;
            if (!source.TryGetValue(name, out value) || value == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }
    }
}
