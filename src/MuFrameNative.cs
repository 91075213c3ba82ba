/*
 * Declares the Win32 structs, constants and imports the frame uses on the game's window and its
 * own. It also wraps calls whose entry point depends on whether the process is 32-bit or 64-bit,
 * and the per-thread DPI awareness switch. Style and ExStyle return the style words as unsigned
 * 32-bit values in a long. PerMonitor and RestoreDpi are used as a pair on one thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

// The user32 / gdi32 calls the frame makes on the game's window and its own.
internal static class MuFrameNative
{
    /// <summary>
    /// Matches the Win32 RECT layout: left, top, right, bottom. For GetClientRect, L and T are
    /// zero, so R and B are the client width and height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int L, T, R, B; }
    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
    /// <summary>
    /// Returning false stops EnumWindows early. The delegate must stay referenced until EnumWindows
    /// returns.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// GWL_HWNDPARENT and GWLP_HWNDPARENT share the value -8.
    /// </summary>
    public const int GWL_STYLE = -16, GWL_EXSTYLE = -20, GWL_HWNDPARENT = -8, GWLP_HWNDPARENT = -8;
    public const uint GW_OWNER = 4, WM_CLOSE = 0x0010, KEYEVENTF_KEYUP = 0x0002;
    /// <summary>
    /// These flags are OR-ed into SetWindowPos. SWP_FRAMECHANGED makes Windows recompute the
    /// non-client area after a style change such as removing WS_CAPTION.
    /// </summary>
    public const uint SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;
    public const int SW_MINIMIZE = 6;
    public const long WS_CAPTION = 0x00C00000L;

    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsHungAppWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr h, ref POINT p);
    /// <summary>
    /// max is the buffer's capacity in characters, including the terminating null.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")] public static extern int GetClassName(IntPtr h, StringBuilder s, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")] public static extern int GetWindowText(IntPtr h, StringBuilder s, int max);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
    [DllImport("user32.dll", EntryPoint = "PostMessageW")] public static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] public static extern bool AdjustWindowRectEx(ref RECT r, uint style, bool menu, uint exStyle);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    /// <summary>
    /// Once SetWindowRgn succeeds, the system owns the region handle from CreateRectRgn, so the
    /// caller must not delete it.
    /// </summary>
    [DllImport("user32.dll")] public static extern int SetWindowRgn(IntPtr h, IntPtr rgn, bool redraw);
    [DllImport("gdi32.dll")] public static extern IntPtr CreateRectRgn(int l, int t, int r, int b);
    // Imported directly: where Windows lacks it (before 10 1607) the EntryPointNotFoundException
    // reaches the caller's catch.
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool ShowWindowAsync(IntPtr h, int cmd);
    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")] public static extern uint MapVirtualKey(uint code, uint mapType);
    [DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

    /// <summary>
    /// A 32-bit user32 does not export SetWindowLongPtrW or GetWindowLongPtrW. The wrappers below
    /// therefore pick by IntPtr.Size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)] static extern IntPtr SetWindowLongPtr64(IntPtr h, int index, IntPtr value);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)] static extern int SetWindowLong32(IntPtr h, int index, int value);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr64(IntPtr h, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong32(IntPtr h, int index);
    [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

    // Returns the previous value; zero with Marshal.GetLastWin32Error() set when Windows refuses.
    public static IntPtr SetWindowLongPtr(IntPtr h, int index, IntPtr value)
    {
        return IntPtr.Size == 8 ? SetWindowLongPtr64(h, index, value) : new IntPtr(SetWindowLong32(h, index, value.ToInt32()));
    }

    // The 32-bit style word, zero-extended so the hex in the logs stays clean.
    static long Long(IntPtr h, int index)
    {
        // Without the mask, a 32-bit read of a style with the top bit set would widen to a
        // negative long. For example, 0x80000000 would become 0xFFFFFFFF80000000; the mask keeps
        // it as 0x80000000.
        return (IntPtr.Size == 8 ? GetWindowLongPtr64(h, index).ToInt64() : GetWindowLong32(h, index)) & 0xFFFFFFFFL;
    }
    public static long Style(IntPtr h) { return Long(h, GWL_STYLE); }
    public static long ExStyle(IntPtr h) { return Long(h, GWL_EXSTYLE); }

    // Makes this thread per-monitor aware (v2) and returns the previous context, zero where Windows
    // has no such call. Never throws: Restore calls it from the crash handlers.
    public static IntPtr PerMonitor()
    {
        // The awareness context is per thread. Hand the returned value to RestoreDpi on the same
        // thread.
        try { return SetThreadDpiAwarenessContext((IntPtr)(-4)); } catch { return IntPtr.Zero; }
    }
    public static void RestoreDpi(IntPtr prev)
    {
        // Zero means nothing was changed, so there is nothing to put back.
        if (prev == IntPtr.Zero) return;
        try { SetThreadDpiAwarenessContext(prev); } catch { }
    }
}
