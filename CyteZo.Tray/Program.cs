using System;
using System.IO;
using System.Windows.Forms;

namespace CyteZo.Tray
{
    internal static class Program
    {
        private const int ResidentYieldTimeoutMs = 60000;

        [STAThread]
        private static int Main(string[] args)
        {
            int exitCode;
            // Installer-user dispatch is tried only on Windows NT. When it handles the launch, the
            // process ends with its exit code before any runtime is built.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                InstallerUserLaunch.TryDispatch(ref args, out exitCode))
            {
                return exitCode;
            }

            string appDir = Path.GetDirectoryName(Application.ExecutablePath);
            Localizer localizer = Localizer.Load(appDir);
            var runtime = new CyteZoRuntime(appDir, localizer);
            foreach (string arg in args)
            {
                // An OAuth callback URL is forwarded to the runtime, and this process exits with 0
                // without taking tray residency.
                if (McpOAuthDeepLink.IsCallbackUrl(arg, runtime.DeepLinkScheme))
                {
                    runtime.ForwardMcpOAuthDeepLink(arg);
                    return 0;
                }
            }

            string action;
            string plan;
            bool setup;
            try
            {
                // Arguments without an entry mean a plain resume. Malformed ones are logged and
                // end the process with the launch-failure exit code.
                if (!InstallerUserLaunch.TryReadEntry(args, out action, out plan, out setup)) action = "resume";
            }
            catch (InvalidOperationException error)
            {
                runtime.AppendLog("refused launch arguments: " + error.Message);
                return InstallerUserLaunch.LaunchFailureExitCode;
            }

            using (var coordination = new TrayProcessCoordination(runtime.TrayMutexName))
            {
                if (action == "apply" || action == "linked-apply")
                {
                    // Setup actions first ask the resident tray to yield. If it does not yield
                    // within the timeout, the failure is only logged and the action goes ahead.
                    if (!coordination.RequestResidentYield(ResidentYieldTimeoutMs))
                    {
                        runtime.AppendLog("resident tray did not yield to Setup within " + ResidentYieldTimeoutMs + "ms");
                    }
                    if (action == "apply")
                    {
                        exitCode = runtime.RunBootstrapper(false, true);
                        if (exitCode == 0 && runtime.UserPathWarning) exitCode = CyteZoRuntime.InstallerPathNoticeExitCode;
                    }
                    else exitCode = runtime.ApplyLinkedUpdatePlan(plan);
                    // An open request that arrived while Setup held the lifecycle is replayed
                    // here, after Setup is done.
                    if (coordination.TakeDeferredOpen()) runtime.OpenCyteZo();
                    return exitCode;
                }

                // A second instance only signals the resident tray to open, then exits with 0.
                if (!coordination.TryAcquireResidency())
                {
                    coordination.OpenRequested.Set();
                    return 0;
                }
                runtime.PublishNativeShellCapability();
                runtime.PublishDeepLinkCapability();
                if (action == "linked-owner") runtime.AssumeLinkedUpdateOwnership(plan);
                Application.EnableVisualStyles();
                using (var context = new TrayAppContext(runtime, localizer, action == "open", coordination))
                {
                    Application.Run(context);
                }
                return 0;
            }
        }
    }
}
