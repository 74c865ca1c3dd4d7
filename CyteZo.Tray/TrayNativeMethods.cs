using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CyteZo.Tray
{
    internal static class TrayNativeMethods
    {
        private const int DefaultDpi = 96;
        private const uint MonitorDefaultToNearest = 2;
        private const int EffectiveDpi = 0;
        private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        [DllImport("user32.dll")]
        private static extern bool EnableNonClientDpiScaling(IntPtr window);

        // DPI of the monitor under the cursor; 96 where the entry points are missing
        // (Windows before 8.1, or Mono).
        public static int GetCursorDpi()
        {
            try
            {
                NativePoint cursor;
                uint dpiX;
                uint dpiY;
                if (!GetCursorPos(out cursor)) return DefaultDpi;
                IntPtr monitor = MonitorFromPoint(cursor, MonitorDefaultToNearest);
                return GetDpiForMonitor(monitor, EffectiveDpi, out dpiX, out dpiY) == 0 && dpiX > 0 ? (int)dpiX : DefaultDpi;
            }
            catch (Exception error) when (IsMissingEntryPoint(error))
            {
                return DefaultDpi;
            }
        }

        // Returns the thread's previous DPI awareness context, or zero when none was changed.
        public static IntPtr EnterPerMonitorV2DpiScope()
        {
            try
            {
                return SetThreadDpiAwarenessContext(PerMonitorAwareV2);
            }
            catch (Exception error) when (IsMissingEntryPoint(error))
            {
                return IntPtr.Zero;
            }
        }

        public static void RestoreThreadDpiScope(IntPtr previous)
        {
            if (previous == IntPtr.Zero) return;
            try
            {
                SetThreadDpiAwarenessContext(previous);
            }
            catch (Exception error) when (IsMissingEntryPoint(error))
            {
            }
        }

        public static void EnableDialogNonClientDpiScaling(IntPtr window)
        {
            try
            {
                EnableNonClientDpiScaling(window);
            }
            catch (Exception error) when (IsMissingEntryPoint(error))
            {
            }
        }

        // Moves source onto destination in one step that never replaces (MoveFile semantics);
        // false when destination already exists.
        public static bool TryPublishExclusiveFile(string destination, string source)
        {
            try
            {
                File.Move(source, destination);
                return true;
            }
            catch (IOException)
            {
                if (File.Exists(destination) || Directory.Exists(destination)) return false;
                throw;
            }
        }

        private static bool IsMissingEntryPoint(Exception error)
        {
            return error is DllNotFoundException || error is EntryPointNotFoundException;
        }
    }
}
