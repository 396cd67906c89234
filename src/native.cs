/*
 * Wraps the Win32, DWM and shell calls the program uses: replacing a file with a write-through
 * move, finding, raising and flashing windows, showing progress on the taskbar button through the
 * shell's COM taskbar list, and listing the display's distinct resolutions. Failures of the flash
 * and taskbar calls are swallowed, while MoveReplace turns a failed move into an exception.
 * TaskbarProgress keeps the last state it sent so it does not repeat state calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace L2Update
{
    internal static class Native
    {
        /// <summary>
        /// Combined in MoveReplace: replace an existing target, and return only once the move has
        /// been flushed to disk.
        /// </summary>
        public const uint MOVEFILE_REPLACE_EXISTING = 0x1, MOVEFILE_WRITE_THROUGH = 0x8;

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error in MoveReplace read this call's error
        /// code.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool MoveFileEx(string existing, string target, uint flags);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string cls, string title);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hwnd, int cmd);

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags, uCount, dwTimeout; }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO fi);

        /// <summary>
        /// Flashes the window's caption and taskbar button five times. Any exception is swallowed
        /// because flashing only draws attention.
        /// </summary>
        public static void Flash(IntPtr hwnd)
        {
            try
            {
                var fi = new FLASHWINFO { hwnd = hwnd, dwFlags = 0xF /*FLASHW_ALL|TIMERNOFG*/, uCount = 5 };
                // cbSize must hold the struct's marshalled size before the call.
                fi.cbSize = (uint)Marshal.SizeOf(fi);
                FlashWindowEx(ref fi);
            }
            catch { /* decorative */ }
        }

        /// <summary>
        /// Throws a Win32Exception carrying the last Win32 error code, so the caller sees why the
        /// move failed.
        /// </summary>
        public static void MoveReplace(string from, string to)
        {
            if (!MoveFileEx(from, to, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    /// <summary>ITaskbarList3 progress behind the window's taskbar button.</summary>
    internal sealed class TaskbarProgress
    {
        public const int None = 0x0, Indeterminate = 0x1, Normal = 0x2, Error = 0x4, Paused = 0x8;
        /// <summary>
        /// Null when COM creation or HrInit failed, and Set then returns at once.
        /// </summary>
        private readonly ITaskbarList3 _tb;
        private readonly IntPtr _hwnd;
        /// <summary>
        /// -1 matches none of the state constants, so the first Set always sends its state.
        /// </summary>
        private int _state = -1;

        public TaskbarProgress(IntPtr hwnd)
        {
            _hwnd = hwnd;
            // HrInit must succeed before the other ITaskbarList3 methods are used.
            try { _tb = (ITaskbarList3)new TaskbarListCom(); _tb.HrInit(); }
            catch { _tb = null; }
        }

        public void Set(int state, double value)
        {
            if (_tb == null) return;
            try
            {
                // The state is sent only when it changes.
                if (state != _state) { _tb.SetProgressState(_hwnd, state); _state = state; }
                // Only these states show a bar. The value is clamped to 0..1 and scaled to
                // thousandths: 0.4237 gives 423 of 1000, and 1.5 gives 1000.
                if (state == Normal || state == Error || state == Paused)
                    _tb.SetProgressValue(_hwnd, (ulong)(Math.Max(0, Math.Min(1, value)) * 1000), 1000);
            }
            catch { /* taskbar gone */ }
        }
    }

    /// <summary>The shell's TaskbarList coclass; it implements ITaskbarList3.</summary>
    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    internal class TaskbarListCom { }

    /// <summary>The display's modes as "WxH", for the resolution stepper.</summary>
    internal static class DisplayModes
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);

        /// <summary>
        /// Enumerates mode indexes from 0 until EnumDisplaySettings returns false, with a null
        /// device meaning the current display.
        /// </summary>
        public static List<string> List()
        {
            var seen = new HashSet<long>();
            var dm = new DEVMODE();
            // dmSize must be set before EnumDisplaySettings fills the struct.
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            // Each size is listed once, whatever its colour depths and refresh rates.
            for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
                seen.Add((long)dm.dmPelsWidth << 32 | (uint)dm.dmPelsHeight);
            // Width sits in the high 32 bits and height in the low, so the HashSet drops
            // duplicates and ordering the longs sorts by width, then height. For example,
            // 1920x1080 packs to (1920 << 32) | 1080 and decodes back to "1920x1080".
            return seen.OrderBy(m => m).Select(m => (m >> 32) + "x" + (m & 0xFFFFFFFF)).ToList();
        }
    }
}
