/*
 * Runs a sibling runtime executable with a fixed leading argument followed by this launcher's own
 * arguments, then copies the child's stdout and stderr to its own and returns the child's exit
 * code. Main first checks a probe variable and answers it with one JSON line without launching
 * anything. Otherwise ResolveTargetExecutable picks the target from an environment override, a
 * name file under resources, or the launcher's name with its "-dws" suffix removed. When no target
 * is found or the start throws, a JSON error goes to stderr and the exit code is 78.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

internal static class CyteZoDwsLauncher
{
    private const string CliPathEnvironmentVariable = "CYTEZO_CLI_PATH";
    private const string ProbeEnvironmentVariable = "CYTEZO_DWS_LAUNCHER_PROBE";
    private const string ProbeOutput = "{\"code\":\"CYTEZO_DWS_LAUNCHER_READY\",\"mode\":\"dws_agent\"}";
    /// <summary>
    /// Returned both when no target resolves and when starting it fails.
    /// </summary>
    private const int UnavailableExitCode = 78;

    [STAThread]
    private static int Main(string[] args)
    {
        // Checked before resolution, so a probe succeeds even when no runtime executable is
        // present.
        if (IsTruthy(Environment.GetEnvironmentVariable(ProbeEnvironmentVariable)))
        {
            Console.Out.WriteLine(ProbeOutput);
            return 0;
        }

        string targetExecutable = ResolveTargetExecutable();
        if (string.IsNullOrEmpty(targetExecutable))
        {
            WriteUnavailable("Runtime command is unavailable");
            return UnavailableExitCode;
        }

        try
        {
            // Output is redirected so the pumps below can copy it to this process's own streams.
            using (Process child = Process.Start(new ProcessStartInfo
            {
                FileName = targetExecutable,
                Arguments = BuildArguments(args),
                WorkingDirectory = Environment.CurrentDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }))
            {
                if (child == null)
                {
                    WriteUnavailable("Failed to launch runtime command");
                    return UnavailableExitCode;
                }

                // Both pipes are drained at the same time, so a child that fills one pipe while
                // the other is unread cannot stall.
                Thread stdoutPump = StartStreamPump(child.StandardOutput.BaseStream, Console.OpenStandardOutput());
                Thread stderrPump = StartStreamPump(child.StandardError.BaseStream, Console.OpenStandardError());
                child.WaitForExit();
                // Joining after WaitForExit lets output still buffered in the pipes reach the
                // console before the exit code is returned.
                stdoutPump.Join();
                stderrPump.Join();
                return child.ExitCode;
            }
        }
        catch (Exception)
        {
            WriteUnavailable("Failed to launch runtime command");
            return UnavailableExitCode;
        }
    }

    private static Thread StartStreamPump(Stream source, Stream destination)
    {
        // A closed or disposed stream ends the copy quietly instead of faulting the thread.
        Thread thread = new Thread(delegate()
        {
            try
            {
                source.CopyTo(destination);
                destination.Flush();
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        });
        thread.IsBackground = true;
        thread.Start();
        return thread;
    }

    private static string ResolveTargetExecutable()
    {
        // An override is returned trimmed and unchecked, and it wins over every file-based lookup.
        string overridePath = Environment.GetEnvironmentVariable(CliPathEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath.Trim();
        }

        string currentExecutable = Process.GetCurrentProcess().MainModule.FileName;
        string directory = Path.GetDirectoryName(currentExecutable);
        if (string.IsNullOrEmpty(directory))
        {
            return null;
        }

        // A configured name only counts if its .exe exists beside the launcher; otherwise the
        // suffix rule is tried.
        string configuredName = ReadConfiguredBinaryName(directory);
        if (!string.IsNullOrEmpty(configuredName))
        {
            string configuredExecutable = Path.Combine(directory, configuredName + ".exe");
            if (File.Exists(configuredExecutable))
            {
                return configuredExecutable;
            }
        }

        // For example, "cytezo-dws.exe" yields "cytezo.exe" in the same folder; the suffix match
        // ignores case.
        string currentName = Path.GetFileNameWithoutExtension(currentExecutable);
        const string wrapperSuffix = "-dws";
        if (currentName.EndsWith(wrapperSuffix, StringComparison.OrdinalIgnoreCase))
        {
            string derivedName = currentName.Substring(0, currentName.Length - wrapperSuffix.Length) + ".exe";
            string derivedExecutable = Path.Combine(directory, derivedName);
            if (File.Exists(derivedExecutable))
            {
                return derivedExecutable;
            }
        }

        return null;
    }

    private static string ReadConfiguredBinaryName(string launcherDirectory)
    {
        try
        {
            string nameFile = Path.Combine(launcherDirectory, "resources", "build-info", "binary_name");
            string value = File.ReadAllText(nameFile, Encoding.UTF8).Trim();
            // Accepts 1 to 64 characters of letters, digits, '-' or '_', so the name cannot
            // contain a path separator or an extension.
            if (value.Length == 0 || value.Length > 64)
            {
                return null;
            }

            foreach (char character in value)
            {
                if (!char.IsLetterOrDigit(character) && character != '-' && character != '_')
                {
                    return null;
                }
            }

            return value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string BuildArguments(string[] args)
    {
        // The child always receives this token first, and each forwarded argument follows after a
        // single space.
        StringBuilder arguments = new StringBuilder("__dws_agent");
        for (int index = 0; index < args.Length; index++)
        {
            arguments.Append(' ');
            arguments.Append(QuoteWindowsArgument(args[index]));
        }

        return arguments.ToString();
    }

    private static string QuoteWindowsArgument(string value)
    {
        const char backslash = '\\';
        const char quote = '"';

        // Non-empty values without whitespace or quotes pass through unchanged; an empty value
        // becomes "".
        if (value.Length > 0 && value.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', quote }) < 0)
        {
            return value;
        }

        StringBuilder output = new StringBuilder();
        output.Append(quote);
        int pendingBackslashes = 0;
        foreach (char character in value)
        {
            // Backslashes are held back because their escaping depends on whether a quote follows.
            if (character == backslash)
            {
                pendingBackslashes++;
                continue;
            }

            if (character == quote)
            {
                // For example, a\"b becomes "a\\\"b": the pending backslash is doubled and one
                // more escapes the quote.
                output.Append(backslash, pendingBackslashes * 2 + 1);
                output.Append(quote);
                pendingBackslashes = 0;
                continue;
            }

            output.Append(backslash, pendingBackslashes);
            pendingBackslashes = 0;
            output.Append(character);
        }

        // Trailing backslashes are doubled so the closing quote is not escaped, e.g. C:\my dir\
        // becomes "C:\my dir\\".
        output.Append(backslash, pendingBackslashes * 2);
        output.Append(quote);
        return output.ToString();
    }

    private static bool IsTruthy(string value)
    {
        // An unset variable (null) is false; only "1" or "true" in any case count as true.
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteUnavailable(string message)
    {
        Console.Error.WriteLine("{\"code\":\"DWS_WRAPPER_UNAVAILABLE\",\"message\":\"" + message + "\"}");
    }
}
