/*
 * Validates OAuth callback deep links for a custom URL scheme, turns an accepted query into a
 * string dictionary, and writes two kinds of JSON records under a run directory: a capability
 * record naming the scheme and callback host, and spool entries holding single callback payloads.
 * CallbackPayload checks the URL's parts in a fixed order and hands the query to
 * DecodeFormUrlEncodedQuery. Both writers build JSON by hand through JsonString and Iso8601, then
 * go through WriteAtomicPrivateFile. That method writes a temporary file, restricts it to the
 * current user, and publishes it by replace or move. No mutable state is shared; only constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace CyteZo.Tray {
  /// <summary>
  /// Native protocol handoff between the packaged Windows shell and the local daemon.
  /// </summary>
  internal static class McpOAuthDeepLink {
    internal const string CallbackHost = "mcp-oauth";
    internal const string DaemonCallbackPath = "/api/mcp-auth/deeplink/callback";
    internal const string DaemonHealthPath = "/api/v1/system/health";
    internal const string CapabilityFileName = "native-deeplink-capability.json";
    internal const int CapabilitySchemaVersion = 1;
    internal const string SpoolDirectoryName = "deeplink-callbacks";
    internal const int SpoolSchemaVersion = 1;
    /// <summary>
    /// Rejection codes are handed back through CallbackPayload's out parameter, one per failing
    /// check.
    /// </summary>
    internal const string RejectionMalformedUrl = "malformed_url";
    internal const string RejectionSchemeMismatch = "scheme_mismatch";
    internal const string RejectionHostUnsupported = "host_unsupported";
    internal const string RejectionUserinfoPresent = "userinfo_present";
    internal const string RejectionPayloadInvalid = "payload_invalid";

    /// <summary>
    /// Ordinal comparison makes keys case-sensitive, so "Code" or "STATE" counts as unknown and
    /// rejects the whole query.
    /// </summary>
    internal static readonly HashSet<string> AllowedQueryKeys = new HashSet<string>(StringComparer.Ordinal) {
      "code",
      "state",
      "error",
      "error_description"
    };

    /// <summary>
    /// This is a looser check than CallbackPayload: only the scheme and host are compared, not
    /// userinfo or the query. A null or blank expected scheme always yields false.
    /// </summary>
    internal static bool IsCallbackUrl(string rawUrl, string expectedScheme) {
      string expected = (expectedScheme ?? "").Trim();
      Uri parsed;
      return expected.Length > 0 &&
        Uri.TryCreate(rawUrl, UriKind.Absolute, out parsed) &&
        String.Equals(parsed.Scheme, expected, StringComparison.OrdinalIgnoreCase) &&
        String.Equals(parsed.Host, CallbackHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks run in this order: parse, scheme, host, userinfo, query decoding, state, then code or
    /// error. The first failure sets its rejection code and returns null. On success the rejection
    /// is null.
    /// </summary>
    internal static Dictionary<string, string> CallbackPayload(
      string rawUrl,
      string expectedScheme,
      out string rejection
    ) {
      string expected = (expectedScheme ?? "").Trim();
      Uri parsed;
      if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out parsed)) {
        rejection = RejectionMalformedUrl;
        return null;
      }

      if (expected.Length == 0 || !String.Equals(parsed.Scheme, expected, StringComparison.OrdinalIgnoreCase)) {
        rejection = RejectionSchemeMismatch;
        return null;
      }

      if (!String.Equals(parsed.Host, CallbackHost, StringComparison.OrdinalIgnoreCase)) {
        rejection = RejectionHostUnsupported;
        return null;
      }

      if (!String.IsNullOrEmpty(parsed.UserInfo)) {
        rejection = RejectionUserinfoPresent;
        return null;
      }

      Dictionary<string, string> payload = DecodeFormUrlEncodedQuery(parsed.Query);
      if (payload == null) {
        rejection = RejectionPayloadInvalid;
        return null;
      }

      string state;
      // "state" must be present and non-empty, so a query such as "state=&code=c" is rejected.
      if (!payload.TryGetValue("state", out state) || state.Length == 0) {
        rejection = RejectionPayloadInvalid;
        return null;
      }

      string code;
      string error;
      payload.TryGetValue("code", out code);
      payload.TryGetValue("error", out error);
      // At least one of code or error must be non-empty. Both may be present and still pass.
      if (String.IsNullOrEmpty(code) && String.IsNullOrEmpty(error)) {
        rejection = RejectionPayloadInvalid;
        return null;
      }

      rejection = null;
      return payload;
    }

    /// <summary>
    /// Returns null for a null, empty or bare "?" query, for any key outside AllowedQueryKeys, and
    /// for a repeated key. Keys are compared after decoding, so "st%61te" counts as "state". For
    /// example "?code=a%20b&amp;state=x+y" yields code "a b" and state "x y". A query of only
    /// "&amp;" yields an empty dictionary, which CallbackPayload then rejects for lacking state.
    /// </summary>
    internal static Dictionary<string, string> DecodeFormUrlEncodedQuery(string rawQuery) {
      if (rawQuery == null) {
        return null;
      }

      string body = rawQuery.StartsWith("?", StringComparison.Ordinal) ? rawQuery.Substring(1) : rawQuery;
      if (body.Length == 0) {
        return null;
      }

      var result = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (string segment in body.Split(new[] { '&' })) {
        if (segment.Length == 0) {
          continue;
        }

        // A limit of two parts keeps later '=' in the value: "code=a=b" gives "a=b". A segment
        // with no '=' gets an empty value.
        string[] pair = segment.Split(new[] { '=' }, 2);
        string key = DecodeFormComponent(pair[0]);
        if (!AllowedQueryKeys.Contains(key) || result.ContainsKey(key)) {
          return null;
        }
        result[key] = DecodeFormComponent(pair.Length > 1 ? pair[1] : "");
      }

      return result;
    }

    private static string DecodeFormComponent(string raw) {
      // '+' becomes a space before unescaping, so a literal plus must arrive as "%2B" to survive
      // as '+'.
      return Uri.UnescapeDataString(raw.Replace("+", " "));
    }

    /// <summary>
    /// The scheme is trimmed and lowercased. nativeShellVersion is omitted when null or empty.
    /// Platform is always "win32", and keys appear in a fixed order.
    /// </summary>
    internal static string CapabilityRecordJson(string scheme, string nativeShellVersion, DateTime nowUtc) {
      var sb = new StringBuilder();
      sb.Append("{\"schemaVersion\":").Append(CapabilitySchemaVersion.ToString(CultureInfo.InvariantCulture));
      sb.Append(",\"scheme\":").Append(JsonString((scheme ?? "").Trim().ToLowerInvariant()));
      sb.Append(",\"callbackHosts\":[").Append(JsonString(CallbackHost)).Append("]");
      sb.Append(",\"platform\":").Append(JsonString("win32"));
      if (!String.IsNullOrEmpty(nativeShellVersion)) {
        sb.Append(",\"nativeShellVersion\":").Append(JsonString(nativeShellVersion));
      }
      sb.Append(",\"updatedAt\":").Append(JsonString(Iso8601(nowUtc)));
      sb.Append("}");
      return sb.ToString();
    }

    /// <summary>
    /// The run directory is created if needed but not itself restricted; only the record file is.
    /// Sharing-violation retries are off.
    /// </summary>
    internal static string WriteCapabilityRecord(string runDir, string scheme, string nativeShellVersion, DateTime nowUtc) {
      Directory.CreateDirectory(runDir);
      string destination = Path.Combine(runDir, CapabilityFileName);
      WriteAtomicPrivateFile(destination, CapabilityRecordJson(scheme, nativeShellVersion, nowUtc), false);
      return destination;
    }

    internal static string SpoolDir(string runDir) {
      return Path.Combine(runDir, SpoolDirectoryName);
    }

    internal static string SpoolEntryJson(Dictionary<string, string> payload, DateTime nowUtc) {
      var sb = new StringBuilder();
      sb.Append("{\"schemaVersion\":").Append(SpoolSchemaVersion.ToString(CultureInfo.InvariantCulture));
      sb.Append(",\"callbackHost\":").Append(JsonString(CallbackHost));
      sb.Append(",\"payload\":").Append(SerializePayload(payload));
      sb.Append(",\"createdAt\":").Append(JsonString(Iso8601(nowUtc)));
      sb.Append("}");
      return sb.ToString();
    }

    /// <summary>
    /// The spool directory is restricted on every call, not only when first created. Each entry
    /// gets a fresh timestamp-plus-GUID name, so entries written in the same millisecond still do
    /// not overwrite each other.
    /// </summary>
    internal static string WriteSpoolEntry(string runDir, Dictionary<string, string> payload, DateTime nowUtc) {
      string spoolDir = SpoolDir(runDir);
      Directory.CreateDirectory(spoolDir);
      RestrictDirectoryToCurrentUser(spoolDir);
      string destination = Path.Combine(spoolDir, SpoolEntryId(nowUtc) + ".json");
      WriteAtomicPrivateFile(destination, SpoolEntryJson(payload, nowUtc), false);
      return destination;
    }

    private static string SpoolEntryId(DateTime nowUtc) {
      // Milliseconds since the Unix epoch, with times before 1970 clamped to 0. For example,
      // 1970-01-01T00:00:01Z gives "1000-" followed by a lowercase GUID.
      long millis = (long)(nowUtc.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
      if (millis < 0) {
        millis = 0;
      }
      return millis.ToString(CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("D").ToLowerInvariant();
    }

    /// <summary>
    /// Keys are sorted ordinally so the same payload always serializes to the same JSON, e.g.
    /// {"code":..,"state":..}.
    /// </summary>
    internal static string SerializePayload(Dictionary<string, string> payload) {
      var keys = new List<string>(payload.Keys);
      keys.Sort(StringComparer.Ordinal);
      var sb = new StringBuilder("{");
      for (int i = 0; i < keys.Count; i++) {
        if (i > 0) {
          sb.Append(",");
        }
        sb.Append(JsonString(keys[i])).Append(":").Append(JsonString(payload[keys[i]]));
      }
      return sb.Append("}").ToString();
    }

    /// <summary>
    /// The temporary file sits beside the destination, under a dot-prefixed GUID name, so the final
    /// rename stays within one directory. On any failure the temporary file is deleted and the
    /// original exception is rethrown.
    /// </summary>
    internal static void WriteAtomicPrivateFile(string destination, string contents, bool retrySharingViolations = false) {
      string directory = Path.GetDirectoryName(destination);
      string temporary = Path.Combine(
        directory,
        "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp"
      );
      try {
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(temporary, contents, new UTF8Encoding(false));
        // Permissions are tightened before publishing, so the file reaches its final name already
        // restricted.
        RestrictFileToCurrentUser(temporary);
        PublishAtomicFile(temporary, destination, retrySharingViolations);
      } catch {
        try {
          File.Delete(temporary);
        } catch {
          // Best effort; must never mask the error that aborted the write.
        }
        throw;
      }
    }

    /// <summary>
    /// An existing destination is swapped in with File.Replace; otherwise the file is moved. With
    /// retries enabled, failures are retried up to five times, sleeping 25, 50, 100, 200 and 400 ms
    /// (775 ms total). This applies only to IOException or UnauthorizedAccessException carrying
    /// Win32 code 5, 32 or 33. The sixth failure, or any other error, is rethrown.
    /// </summary>
    internal static void PublishAtomicFile(string temporary, string destination, bool retrySharingViolations) {
      int[] backoffMillis = { 25, 50, 100, 200, 400 };
      int attempt = 0;
      while (true) {
        try {
          if (File.Exists(destination)) {
            File.Replace(temporary, destination, null);
          } else {
            File.Move(temporary, destination);
          }
          return;
        } catch (Exception ex) {
          // The low 16 bits of an HResult hold the Win32 error, e.g. 0x80070020 gives 32.
          int code = ex.HResult & 0xFFFF;
          // 5 = access denied, 32 = sharing violation, 33 = lock violation.
          bool retryable = retrySharingViolations &&
            attempt < backoffMillis.Length &&
            (ex is IOException || ex is UnauthorizedAccessException) &&
            (code == 5 || code == 32 || code == 33);
          if (!retryable) {
            throw;
          }
          Thread.Sleep(backoffMillis[attempt]);
        }
        attempt++;
      }
    }

    /// <summary>
    /// On Unix-like systems this is chmod 0600. On Windows the file gets a new ACL granting only
    /// the current user full control.
    /// </summary>
    private static void RestrictFileToCurrentUser(string path) {
      if (IsUnixLike) {
        ChmodOrThrow(path, 0x180 /* 0600 */);
        return;
      }
      var security = new FileSecurity();
      // Protection is switched on and inherited rules are discarded rather than copied, so only
      // the rule added below remains.
      security.SetAccessRuleProtection(true, false);
      security.AddAccessRule(new FileSystemAccessRule(
        CurrentUser(),
        FileSystemRights.FullControl,
        AccessControlType.Allow
      ));
      File.SetAccessControl(path, security);
    }

    /// <summary>
    /// Same approach as for files, with mode 0700. On Windows the rule inherits to child folders
    /// and files, so new spool entries start out user-only.
    /// </summary>
    private static void RestrictDirectoryToCurrentUser(string path) {
      if (IsUnixLike) {
        ChmodOrThrow(path, 0x1C0 /* 0700 */);
        return;
      }
      var security = new DirectorySecurity();
      security.SetAccessRuleProtection(true, false);
      security.AddAccessRule(new FileSystemAccessRule(
        CurrentUser(),
        FileSystemRights.FullControl,
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
        PropagationFlags.None,
        AccessControlType.Allow
      ));
      Directory.SetAccessControl(path, security);
    }

    /// <summary>
    /// Decided from Environment.OSVersion.Platform. Any other value takes the Windows ACL path.
    /// </summary>
    private static bool IsUnixLike {
      get {
        PlatformID p = Environment.OSVersion.Platform;
        return p == PlatformID.Unix || p == PlatformID.MacOSX;
      }
    }

    [DllImport("libc", EntryPoint = "chmod", SetLastError = true)]
    private static extern int PosixChmod(string path, uint mode);

    /// <summary>
    /// chmod returns nonzero on failure. SetLastError on the import lets Marshal.GetLastWin32Error
    /// report the errno.
    /// </summary>
    private static void ChmodOrThrow(string path, uint mode) {
      if (PosixChmod(path, mode) != 0) {
        throw new IOException("chmod failed for " + path + " (errno " + Marshal.GetLastWin32Error() + ")");
      }
    }

    /// <summary>
    /// The identity is disposed once its User SID has been read.
    /// </summary>
    private static SecurityIdentifier CurrentUser() {
      using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
        return identity.User;
      }
    }

    /// <summary>
    /// Converts to UTC and formats to whole seconds, dropping fractions: 12:00:00.900 becomes
    /// "12:00:00Z".
    /// </summary>
    internal static string Iso8601(DateTime value) {
      return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    internal static string JsonString(string value) {
      var sb = new StringBuilder("\"");
      foreach (char ch in value ?? "") {
        switch (ch) {
          case '\\':
            sb.Append("\\\\");
            break;
          case '"':
            sb.Append("\\\"");
            break;
          case '\r':
            sb.Append("\\r");
            break;
          case '\n':
            sb.Append("\\n");
            break;
          case '\t':
            sb.Append("\\t");
            break;
          default:
            if (ch < 0x20) {
              sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
            } else {
              sb.Append(ch);
            }
            break;
        }
      }
      return sb.Append("\"").ToString();
    }
  }
}
