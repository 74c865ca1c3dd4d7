/*
 * Builds the tray shell's runtime settings, status value types, translated strings and DPI-scaled
 * dialogs. WindowsRuntimeConfig.Load reads payload-manifest.json from the application directory
 * with regex lookups rather than a JSON parser, and falls back to built-in defaults when the file
 * is absent or reading it throws. Localizer.Load merges an English properties file with an
 * override file for the chosen language. TrayDialogForm wraps window creation in native DPI calls.
 * Its two dialogs size every control by hand from one scale factor taken when the dialog is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CyteZo.Tray {
/// <summary>
/// Immutable settings; every field is assigned once in the constructor, after normalization, so
/// readers never see null or out-of-range values.
/// </summary>
internal sealed class WindowsRuntimeConfig
{
    public readonly string ProductDisplayName;
    public readonly string DefaultHomeDirName;
    public readonly string CyteZoExeName;
    /// <summary>
    /// Either empty or a bare file name with no directory part; NormalizePayloadBinaryName enforces
    /// this.
    /// </summary>
    public readonly string ManagedGalrinorCliBinaryName;
    public readonly string DwsAgentLauncherBinaryName;
    /// <summary>
    /// Holds only "global", "cn" or "".
    /// </summary>
    public readonly string Region;
    public readonly int DefaultDaemonPort;
    public readonly string DeepLinkScheme;
    public readonly string LaunchAtLoginRegistryValue;
    public readonly string TrayMutexName;

    /// <summary>
    /// Fallback form used by Load; it yields empty payload binary names and an empty region.
    /// </summary>
    private WindowsRuntimeConfig(
        string productDisplayName,
        string defaultHomeDirName,
        string cyteZoExeName,
        string galrinorCliExeName,
        int defaultDaemonPort,
        string deepLinkScheme)
        : this(productDisplayName, defaultHomeDirName, cyteZoExeName, "", "", "", defaultDaemonPort, deepLinkScheme)
    {
    }

    private WindowsRuntimeConfig(
        string productDisplayName,
        string defaultHomeDirName,
        string cyteZoExeName,
        string managedGalrinorCliBinaryName,
        string dwsAgentLauncherBinaryName,
        string region,
        int defaultDaemonPort,
        string deepLinkScheme)
    {
        // Blank or whitespace-only inputs take the default; anything else is trimmed.
        ProductDisplayName = string.IsNullOrWhiteSpace(productDisplayName) ? "CyteZo" : productDisplayName.Trim();
        DefaultHomeDirName = string.IsNullOrWhiteSpace(defaultHomeDirName) ? ".cytezo" : defaultHomeDirName.Trim();
        CyteZoExeName = string.IsNullOrWhiteSpace(cyteZoExeName) ? "cytezo.exe" : cyteZoExeName.Trim();
        ManagedGalrinorCliBinaryName = NormalizePayloadBinaryName(managedGalrinorCliBinaryName);
        DwsAgentLauncherBinaryName = NormalizePayloadBinaryName(dwsAgentLauncherBinaryName);
        // Exact, case-sensitive match, so "CN" or " cn" becomes "".
        Region = region == "global" || region == "cn" ? region : "";
        // Out-of-range ports take 19820, including the 0 that ReadJsonInt returns when the key is
        // missing, and values such as 70000.
        DefaultDaemonPort = defaultDaemonPort > 0 && defaultDaemonPort <= 65535 ? defaultDaemonPort : 19820;
        DeepLinkScheme = string.IsNullOrWhiteSpace(deepLinkScheme) ? "" : deepLinkScheme.Trim();
        LaunchAtLoginRegistryValue = ProductDisplayName;
        // Strips everything outside letters, digits, '_', '.' and '-', so "CyteZo Beta!" gives
        // "CyteZoBetaTrayShell".
        TrayMutexName = Regex.Replace(ProductDisplayName, @"[^A-Za-z0-9_.-]", "") + "TrayShell";
        // A display name made only of stripped characters would leave the bare suffix, so a fixed
        // name is used instead.
        if (TrayMutexName == "TrayShell") {
            TrayMutexName = "CyteZoTrayShell";
        }
    }

    /// <summary>
    /// The Galrinor CLI name is resolved in three steps: the explicit key, then
    /// LegacyPendingTakeover's prefixed-path regex, then the first "path" entry directly under
    /// qodercli/ ending in ".exe". The launcher name comes from its key, else from the first
    /// top-level "path" ending in "-dws.exe". Any exception while reading or matching drops every
    /// field to the defaults.
    /// </summary>
    public static WindowsRuntimeConfig Load(string appDir)
    {
        // The same file name as LegacyPendingTakeover.InventoryFileName, written out again here.
        string manifestPath = Path.Combine(appDir, "payload-manifest.json");
        if (!File.Exists(manifestPath)) {
            return new WindowsRuntimeConfig("CyteZo", ".cytezo", "cytezo.exe", "", 19820, "");
        }
        try {
            string json = File.ReadAllText(manifestPath, Encoding.UTF8);
            return new WindowsRuntimeConfig(
                ReadJsonString(json, "productDisplayName"),
                ReadJsonString(json, "defaultHomeDirName"),
                ReadJsonString(json, "cytezoBinaryName"),
                ReadJsonString(json, "managedGalrinorCliBinaryName").Length > 0
                    ? ReadJsonString(json, "managedGalrinorCliBinaryName")
                    : LegacyPendingTakeover.ReadManagedGalrinorCliExeName(json).Length > 0
                        ? LegacyPendingTakeover.ReadManagedGalrinorCliExeName(json)
                        : ReadPayloadBinaryName(json, "qodercli/", ".exe"),
                ReadJsonString(json, "dwsAgentLauncherBinaryName").Length > 0
                    ? ReadJsonString(json, "dwsAgentLauncherBinaryName")
                    : ReadPayloadBinaryName(json, "", "-dws.exe"),
                ReadJsonString(json, "region"),
                ReadJsonInt(json, "defaultPort"),
                ReadJsonString(json, "deepLinkScheme"));
        } catch {
            return new WindowsRuntimeConfig("CyteZo", ".cytezo", "cytezo.exe", "", 19820, "");
        }
    }

    private static string ReadJsonString(string json, string name)
    {
        Match m = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
    }

    /// <summary>
    /// Accepts only a bare file name. "qodercli/x.exe" fails both the invalid-character test and
    /// the GetFileName comparison, and returns "". A throw from the Path helpers also returns "".
    /// </summary>
    private static string NormalizePayloadBinaryName(string value)
    {
        try {
            string normalized = (value ?? "").Trim();
            if (normalized.Length == 0
                || normalized.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || !string.Equals(Path.GetFileName(normalized), normalized, StringComparison.Ordinal)) {
                return "";
            }
            return normalized;
        } catch {
            return "";
        }
    }

    /// <summary>
    /// Scans every "path" value in document order and returns the first match. Backslashes are
    /// turned into '/' after unescaping, so the JSON text "qodercli\\foo.exe" becomes
    /// "qodercli/foo.exe" and yields "foo.exe". With directory "", only names without any '/'
    /// qualify, e.g. "agent-dws.exe".
    /// </summary>
    private static string ReadPayloadBinaryName(string json, string directory, string suffix)
    {
        MatchCollection matches = Regex.Matches(json, "\"path\"\\s*:\\s*\"([^\"]*)\"");
        foreach (Match match in matches) {
            string path = Regex.Unescape(match.Groups[1].Value).Replace('\\', '/');
            // A path with a leading folder, such as "payload/qodercli/foo.exe", does not start
            // with the prefix and is skipped here.
            if (!path.StartsWith(directory, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            string fileName = path.Substring(directory.Length);
            if (fileName.IndexOf('/') >= 0 || !fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            return fileName;
        }
        return "";
    }

    /// <summary>
    /// Only bare unsigned digits match, so a negative, quoted or missing number gives 0. Digits too
    /// large for int fail TryParse and also give 0.
    /// </summary>
    private static int ReadJsonInt(string json, string name)
    {
        Match m = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*(\\d+)");
        int value;
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
    }
}

/// <summary>
/// Status line and version text carried together, without any checks.
/// </summary>
internal sealed class RuntimeSnapshot
{
    public readonly string StatusText;
    public readonly string Version;

    public RuntimeSnapshot(string statusText, string version)
    {
        StatusText = statusText;
        Version = version;
    }
}

/// <summary>
/// Counts of running work reported by the runtime, or an Unavailable placeholder.
/// </summary>
internal sealed class RuntimeActivityStatus
{
    public readonly bool Available;
    public readonly int RunningConversationTasks;
    public readonly int RunningTriggerTasks;
    public readonly bool UsesPreciseConversationTasks;
    /// <summary>
    /// Kept private and read only by HasInterruptibleWork, so callers can report running triggers
    /// even when RunningTriggerTasks is 0.
    /// </summary>
    private readonly bool hasRunningTriggers;

    public RuntimeActivityStatus(
        bool available,
        int runningConversationTasks,
        int runningTriggerTasks,
        bool usesPreciseConversationTasks,
        bool hasRunningTriggers)
    {
        Available = available;
        // Negative counts are clamped to 0 here.
        RunningConversationTasks = Math.Max(0, runningConversationTasks);
        RunningTriggerTasks = Math.Max(0, runningTriggerTasks);
        UsesPreciseConversationTasks = usesPreciseConversationTasks;
        this.hasRunningTriggers = hasRunningTriggers;
    }

    /// <summary>
    /// True if either count is positive or the trigger flag is set.
    /// </summary>
    public bool HasInterruptibleWork {
        get { return RunningConversationTasks > 0 || RunningTriggerTasks > 0 || hasRunningTriggers; }
    }

    /// <summary>
    /// Every count is 0 and every flag false, so HasInterruptibleWork is false.
    /// </summary>
    public static RuntimeActivityStatus Unavailable()
    {
        return new RuntimeActivityStatus(false, 0, 0, false, false);
    }
}

/// <summary>
/// Output is never null. ProcessId stays 0 when the caller does not pass one.
/// </summary>
internal sealed class CommandResult
{
    public readonly int ProcessId;
    public readonly int ExitCode;
    public readonly string Output;

    public CommandResult(int exitCode, string output, int processId = 0)
    {
        ExitCode = exitCode;
        Output = output ?? "";
        ProcessId = processId;
    }
}

/// <summary>
/// Null inputs become "", so the status checks below can compare without null tests.
/// </summary>
internal sealed class FeedbackMetadata
{
    public readonly string AuthStatus;
    public readonly string Email;

    public FeedbackMetadata(string authStatus, string email)
    {
        AuthStatus = authStatus ?? "";
        Email = email ?? "";
    }

    /// <summary>
    /// Case-insensitive, so "OK" also counts as logged in.
    /// </summary>
    public bool IsLoggedIn {
        get { return string.Equals(AuthStatus, "ok", StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Only "not_logged_in" and "expired" ask for login. Any other value, including "", is neither
    /// logged in nor login-required.
    /// </summary>
    public bool RequiresLogin {
        get {
            return string.Equals(AuthStatus, "not_logged_in", StringComparison.OrdinalIgnoreCase)
                || string.Equals(AuthStatus, "expired", StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>
/// Translated strings keyed by ordinal, case-sensitive names.
/// </summary>
internal sealed class Localizer
{
    private readonly Dictionary<string, string> values;

    private Localizer(Dictionary<string, string> values)
    {
        this.values = values;
    }

    /// <summary>
    /// The en-US file is the base, and the language file replaces entries key by key. When the
    /// language is en-US, the same file is loaded twice, with no change. A missing file adds no
    /// keys.
    /// </summary>
    public static Localizer Load(string appDir)
    {
        string language = ResolveLanguage();
        Dictionary<string, string> result = LoadProperties(Path.Combine(appDir, "i18n", "en-US.properties"));
        Dictionary<string, string> overrides = LoadProperties(Path.Combine(appDir, "i18n", language + ".properties"));
        foreach (KeyValuePair<string, string> entry in overrides) {
            result[entry.Key] = entry.Value;
        }
        return new Localizer(result);
    }

    /// <summary>
    /// A missing key returns the key itself, so an untranslated entry shows its raw name instead of
    /// failing.
    /// </summary>
    public string T(string key)
    {
        string value;
        return values.TryGetValue(key, out value) ? value : key;
    }

    /// <summary>
    /// CYTEZO_LANGUAGE wins, then CYTEZO_UI_LANGUAGE, then the current UI culture; blank variables
    /// are ignored.
    /// </summary>
    private static string ResolveLanguage()
    {
        string value = Environment.GetEnvironmentVariable("CYTEZO_LANGUAGE");
        if (string.IsNullOrWhiteSpace(value)) {
            value = Environment.GetEnvironmentVariable("CYTEZO_UI_LANGUAGE");
        }
        if (!string.IsNullOrWhiteSpace(value)) {
            return NormalizeLanguage(value);
        }
        return NormalizeLanguage(CultureInfo.CurrentUICulture.Name);
    }

    /// <summary>
    /// Any tag starting with "zh", such as "zh-TW", maps to zh-CN. Everything else, including the
    /// invariant culture's empty name, maps to en-US.
    /// </summary>
    private static string NormalizeLanguage(string language)
    {
        if (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) {
            return "zh-CN";
        }
        return "en-US";
    }

    /// <summary>
    /// Minimal properties reader with no escapes or line continuations. Each line splits at its
    /// first '=', so "a.b = x=y" gives key "a.b" and value "x=y". Lines without '=' or starting
    /// with it are skipped, and a later duplicate key overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> LoadProperties(string filePath)
    {
        Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(filePath)) {
            return result;
        }
        string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
        foreach (string line in lines) {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) {
                continue;
            }
            int index = trimmed.IndexOf('=');
            if (index <= 0) {
                continue;
            }
            result[trimmed.Substring(0, index).Trim()] = trimmed.Substring(index + 1).Trim();
        }
        return result;
    }
}

internal static class TrayDialogLayout
{
    /// <summary>
    /// DPI relative to the 96 baseline; a value of 144 gives 1.5.
    /// </summary>
    public static float GetScale()
    {
        return TrayNativeMethods.GetCursorDpi() / 96f;
    }

    /// <summary>
    /// Math.Round rounds midpoints to even, so 26 at scale 1.25 gives 32.5 and then 32, while 374
    /// gives 467.5 and then 468.
    /// </summary>
    public static int Scale(int logicalPixels, float scale)
    {
        return (int)Math.Round(logicalPixels * scale);
    }
}

internal abstract class TrayDialogForm : Form
{
    private const int WmNcCreate = 0x0081;

    /// <summary>
    /// The scope value from EnterPerMonitorV2DpiScope goes back to RestoreThreadDpiScope in
    /// finally, so the thread's prior scope returns even when creating the handle throws.
    /// </summary>
    protected override void CreateHandle()
    {
        IntPtr previousScope = TrayNativeMethods.EnterPerMonitorV2DpiScope();
        try {
            base.CreateHandle();
        } finally {
            TrayNativeMethods.RestoreThreadDpiScope(previousScope);
        }
    }

    /// <summary>
    /// Runs before base.WndProc, so the call happens while the window is still handling its
    /// non-client creation message.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmNcCreate) {
            TrayNativeMethods.EnableDialogNonClientDpiScaling(m.HWnd);
        }
        base.WndProc(ref m);
    }
}

internal sealed class LoginRequiredDialog : TrayDialogForm
{
    private LoginRequiredDialog(
        string title,
        string body,
        string loginText,
        string cancelText)
    {
        float scale = TrayDialogLayout.GetScale();
        // The sizes below are already scaled by hand; turning off auto-scaling keeps WinForms from
        // scaling them a second time.
        AutoScaleMode = AutoScaleMode.None;
        Font = SystemFonts.MessageBoxFont;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // Logical 374x126 at 96 DPI; at scale 1.5 this becomes 561x189.
        ClientSize = new Size(TrayDialogLayout.Scale(374, scale), TrayDialogLayout.Scale(126, scale));
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;

        Label bodyLabel = new Label();
        bodyLabel.Text = body;
        bodyLabel.Left = TrayDialogLayout.Scale(12, scale);
        bodyLabel.Top = TrayDialogLayout.Scale(16, scale);
        bodyLabel.Width = TrayDialogLayout.Scale(350, scale);
        bodyLabel.Height = TrayDialogLayout.Scale(45, scale);

        Button loginButton = new Button();
        loginButton.Text = loginText;
        // Cancel ends at 282+80=362, which matches the label's right edge of 12+350 and leaves a
        // 12-pixel margin on the right.
        loginButton.Left = TrayDialogLayout.Scale(196, scale);
        loginButton.Top = TrayDialogLayout.Scale(78, scale);
        loginButton.Width = TrayDialogLayout.Scale(80, scale);
        loginButton.Height = TrayDialogLayout.Scale(26, scale);
        loginButton.DialogResult = DialogResult.OK;

        Button cancelButton = new Button();
        cancelButton.Text = cancelText;
        cancelButton.Left = TrayDialogLayout.Scale(282, scale);
        cancelButton.Top = TrayDialogLayout.Scale(78, scale);
        cancelButton.Width = TrayDialogLayout.Scale(80, scale);
        cancelButton.Height = TrayDialogLayout.Scale(26, scale);
        cancelButton.DialogResult = DialogResult.Cancel;

        Controls.Add(bodyLabel);
        Controls.Add(loginButton);
        Controls.Add(cancelButton);
        // Enter activates login and Esc activates cancel.
        AcceptButton = loginButton;
        CancelButton = cancelButton;
    }

    /// <summary>
    /// True only for the login button; Esc or the close box gives false.
    /// </summary>
    public static bool Show(
        string title,
        string body,
        string loginText,
        string cancelText)
    {
        using (LoginRequiredDialog dialog = new LoginRequiredDialog(title, body, loginText, cancelText)) {
            return dialog.ShowDialog() == DialogResult.OK;
        }
    }
}

internal sealed class FeedbackDialog : TrayDialogForm
{
    private readonly TextBox messageTextBox;
    private readonly TextBox emailTextBox;
    private readonly Label emailValidationLabel;
    /// <summary>
    /// True when no email was supplied, which adds the email row and makes it required.
    /// </summary>
    private readonly bool showEmailInput;

    private FeedbackDialog(
        string title,
        string prompt,
        string defaultMessage,
        string email,
        string emailLabelText,
        string emailRequiredText,
        string okText,
        string cancelText)
    {
        float scale = TrayDialogLayout.GetScale();
        AutoScaleMode = AutoScaleMode.None;
        Font = SystemFonts.MessageBoxFont;
        showEmailInput = string.IsNullOrWhiteSpace(email);
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // The 65-pixel height difference matches the button shift from 155 to 90 below.
        ClientSize = new Size(TrayDialogLayout.Scale(404, scale), TrayDialogLayout.Scale(showEmailInput ? 206 : 141, scale));
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;

        Label promptLabel = new Label();
        promptLabel.Text = prompt;
        promptLabel.Left = TrayDialogLayout.Scale(12, scale);
        promptLabel.Top = TrayDialogLayout.Scale(12, scale);
        promptLabel.Width = TrayDialogLayout.Scale(380, scale);
        promptLabel.Height = TrayDialogLayout.Scale(32, scale);

        messageTextBox = new TextBox();
        messageTextBox.Left = TrayDialogLayout.Scale(12, scale);
        messageTextBox.Top = TrayDialogLayout.Scale(50, scale);
        messageTextBox.Width = TrayDialogLayout.Scale(380, scale);
        messageTextBox.Text = defaultMessage;

        // Created even when it is hidden, so Show can return the supplied email through the same
        // field.
        emailTextBox = new TextBox();
        emailTextBox.Left = TrayDialogLayout.Scale(12, scale);
        emailTextBox.Top = TrayDialogLayout.Scale(104, scale);
        emailTextBox.Width = TrayDialogLayout.Scale(380, scale);
        emailTextBox.Text = email ?? "";

        emailValidationLabel = new Label();
        emailValidationLabel.Text = emailRequiredText;
        emailValidationLabel.Left = TrayDialogLayout.Scale(12, scale);
        emailValidationLabel.Top = TrayDialogLayout.Scale(130, scale);
        emailValidationLabel.Width = TrayDialogLayout.Scale(380, scale);
        emailValidationLabel.Height = TrayDialogLayout.Scale(18, scale);
        emailValidationLabel.ForeColor = Color.Firebrick;
        emailValidationLabel.Visible = false;

        if (showEmailInput) {
            Label emailLabel = new Label();
            emailLabel.Text = emailLabelText;
            emailLabel.Left = TrayDialogLayout.Scale(12, scale);
            emailLabel.Top = TrayDialogLayout.Scale(82, scale);
            emailLabel.Width = TrayDialogLayout.Scale(380, scale);
            emailLabel.Height = TrayDialogLayout.Scale(18, scale);

            Controls.Add(emailLabel);
            Controls.Add(emailTextBox);
            Controls.Add(emailValidationLabel);
        }

        int buttonTop = TrayDialogLayout.Scale(showEmailInput ? 155 : 90, scale);
        Button okButton = new Button();
        okButton.Text = okText;
        okButton.Left = TrayDialogLayout.Scale(236, scale);
        okButton.Top = buttonTop;
        okButton.Width = TrayDialogLayout.Scale(75, scale);
        okButton.Height = TrayDialogLayout.Scale(26, scale);
        // OK sets DialogResult itself instead of through the button property, so an empty or
        // whitespace-only email can block closing.
        okButton.Click += delegate {
            if (showEmailInput && emailTextBox.Text.Trim().Length == 0) {
                emailValidationLabel.Visible = true;
                emailTextBox.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };

        Button cancelButton = new Button();
        cancelButton.Text = cancelText;
        cancelButton.Left = TrayDialogLayout.Scale(317, scale);
        cancelButton.Top = buttonTop;
        cancelButton.Width = TrayDialogLayout.Scale(75, scale);
        cancelButton.Height = TrayDialogLayout.Scale(26, scale);
        cancelButton.DialogResult = DialogResult.Cancel;

        Controls.Add(promptLabel);
        Controls.Add(messageTextBox);
        Controls.Add(okButton);
        Controls.Add(cancelButton);
        // Enter raises the same Click handler, so the email check also applies to it.
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    /// <summary>
    /// Returns null on cancel. The message is returned as typed, and the email is trimmed.
    /// </summary>
    public static FeedbackDialogResult Show(
        string title,
        string prompt,
        string defaultMessage,
        string email,
        string emailLabelText,
        string emailRequiredText,
        string okText,
        string cancelText)
    {
        using (FeedbackDialog dialog = new FeedbackDialog(
            title,
            prompt,
            defaultMessage,
            email,
            emailLabelText,
            emailRequiredText,
            okText,
            cancelText)) {
            if (dialog.ShowDialog() != DialogResult.OK) {
                return null;
            }
            // The text boxes are read after ShowDialog returns but before the using block disposes
            // the dialog.
            return new FeedbackDialogResult(dialog.messageTextBox.Text, dialog.emailTextBox.Text.Trim());
        }
    }
}

/// <summary>
/// Null inputs become "".
/// </summary>
internal sealed class FeedbackDialogResult
{
    public readonly string Message;
    public readonly string Email;

    public FeedbackDialogResult(string message, string email)
    {
        Message = message ?? "";
        Email = email ?? "";
    }
}

internal static class LegacyPendingTakeover
{
    internal const string InventoryFileName = "payload-manifest.json";
    internal const string InventoryAnchorFileName = "cytezo-runtime-inventory.exe";

    /// <summary>
    /// Takes the first "path" of the form qodercli/&lt;name&gt;.exe, allowing an optional payload/
    /// or bin/ prefix and any letter case, so "payload/qodercli/Foo.EXE" gives "Foo.EXE". Escapes
    /// are not resolved. A JSON-escaped backslash path therefore fails here and is left to
    /// ReadPayloadBinaryName.
    /// </summary>
    public static string ReadManagedGalrinorCliExeName(string manifest)
    {
        if (string.IsNullOrEmpty(manifest)) {
            return "";
        }
        Match match = Regex.Match(manifest, @"""path""\s*:\s*""(?:payload/|bin/)?qodercli/([^/\\""]+\.exe)""", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : "";
    }
}
}
