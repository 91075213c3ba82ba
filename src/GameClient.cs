using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

// A running game client (main.exe) as the companion sees it: its game window, the in-world state
// read from the window title, and the window state.
public class GameClient
{
    public int Pid;
    public IntPtr Window;
    public string Name;        // character name; null when not in world
    public int Level, MasterLevel, Resets;
    public bool InWorld, Minimized, Fullscreen;
}

public static class GameClientScan
{
    // The running main.exe clients in pid order, so the order (and the first in-world client)
    // stays the same from scan to scan. A client that exits during the scan is left out.
    public static List<GameClient> Scan()
    {
        var list = new List<GameClient>();
        foreach (Process p in Process.GetProcessesByName("main").OrderBy(x => x.Id))
            using (p)
            {
                try
                {
                    // The game window as the frame finds it; a minimized game has no client area
                    // there, so its main window stands in.
                    IntPtr h = MuFrame.FindGameWindow(p.Id);
                    var c = new GameClient { Pid = p.Id, Window = h != IntPtr.Zero ? h : p.MainWindowHandle };
                    var title = new StringBuilder(256);
                    if (c.Window != IntPtr.Zero) MuFrameNative.GetWindowText(c.Window, title, title.Capacity);
                    MuFrameStatus s = MuFrameStatus.FromTitle(title.ToString());
                    if (s != null && s.InWorld)
                    {
                        c.InWorld = true; c.Name = s.Character;
                        c.Level = s.Level; c.MasterLevel = s.MasterLevel; c.Resets = s.Resets;
                    }
                    if (c.Window != IntPtr.Zero)
                    {
                        c.Minimized = MuFrameNative.IsIconic(c.Window);
                        // Fullscreen: no caption, and the window covers its whole monitor (a framed
                        // game has no caption either, but keeps its window size).
                        CompanionNative.RECT r; CompanionNative.MONITORINFOEX mi;
                        c.Fullscreen = !c.Minimized && (MuFrameNative.Style(c.Window) & MuFrameNative.WS_CAPTION) != MuFrameNative.WS_CAPTION
                            && CompanionNative.GetWindowRect(c.Window, out r)
                            && CompanionNative.Info(CompanionNative.MonitorFromWindow(c.Window, 2u), out mi)   // MONITOR_DEFAULTTONEAREST
                            && r.Left <= mi.rcMonitor.Left && r.Top <= mi.rcMonitor.Top
                            && r.Right >= mi.rcMonitor.Right && r.Bottom >= mi.rcMonitor.Bottom;
                    }
                    list.Add(c);
                }
                catch (InvalidOperationException) { }   // exited meanwhile
            }
        return list;
    }

    // Changes when a client comes or goes or its title state changes; the window state
    // (minimized, fullscreen) is left out, so it never forces a re-layout.
    public static string Signature(List<GameClient> clients)
    {
        return string.Join("|", clients.Select(c => string.Join(":", c.Pid, c.InWorld, c.Name, c.Level, c.MasterLevel, c.Resets)));
    }
}
