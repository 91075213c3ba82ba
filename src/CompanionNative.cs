using System;
using System.Runtime.InteropServices;

// The user32 calls the companion makes to dock itself and to step back under a fullscreen game.
public static class CompanionNative
{
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }
    delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, ref RECT clip, IntPtr data);

    public static readonly IntPtr TopMost = new IntPtr(-1), NoTopMost = new IntPtr(-2);   // HWND_TOPMOST, HWND_NOTOPMOST

    [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFOEX info);
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

    // GetMonitorInfo with cbSize set; false when Windows gives nothing for that monitor.
    public static bool Info(IntPtr monitor, out MONITORINFOEX info)
    {
        info = new MONITORINFOEX { cbSize = Marshal.SizeOf(typeof(MONITORINFOEX)) };
        return monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info);
    }

    // The monitor whose device name (\\.\DISPLAY2) is the saved one; Zero when the name is empty or
    // that monitor is gone. Never throws.
    public static IntPtr Named(string device)
    {
        if (string.IsNullOrEmpty(device)) return IntPtr.Zero;
        IntPtr found = IntPtr.Zero;
        try
        {
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate (IntPtr m, IntPtr hdc, ref RECT clip, IntPtr data) {
                MONITORINFOEX info;
                if (Info(m, out info) && string.Equals(info.szDevice, device, StringComparison.OrdinalIgnoreCase)) { found = m; return false; }
                return true;
            }, IntPtr.Zero);
        }
        catch { }
        return found;
    }
}
