/*
 * Runs a helper host that wraps a running game window in a custom frame, and puts the window's own
 * caption back afterwards. The launcher either starts a host per game process with Start, or runs
 * a headless watcher (RunWatch → AttachRunning) that finds this client's game processes and starts
 * hosts for them, first replacing hosts from older builds. Each host (RunHost) waits for a stable
 * window, recovers a caption left stripped earlier, saves the original styles to a per-process
 * JSON state file, and runs the frame form. Restore reads that file back and deletes it. Outcomes
 * go to a shared result file for UnavailableReason, and every step is logged under the client's
 * hidden folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public static class MuFrame
{
    public const int Top = 72, Side = 4, Bottom = 4;
    public const string FrameBuild = "frame v9.1 preview 2026-11-10";
    /// <summary>
    /// One serializer serves every state, result and class file read or written here.
    /// </summary>
    static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
        new System.Web.Script.Serialization.JavaScriptSerializer();
    /// <summary>
    /// Game pids already checked for a stale host in this process. Entries are only added, so each
    /// pid is checked at most once for the life of the watcher.
    /// </summary>
    static readonly HashSet<int> staleChecked = new HashSet<int>();

    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool CloseHandle(IntPtr h);
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern bool OpenProcessToken(IntPtr p, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr info, int size, out int needed);
    [DllImport("advapi32.dll")] static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
    [DllImport("advapi32.dll")] static extern IntPtr GetSidSubAuthority(IntPtr sid, uint i);

    /// <summary>
    /// One state file per game process id, so hosts for different game instances never share saved
    /// styles.
    /// </summary>
    static string StatePath(string root, int pid)
    {
        return System.IO.Path.Combine(root, ".empyrean", "window-frame-" + pid + ".json");
    }

    static string LogPath(string root)
    {
        return System.IO.Path.Combine(root, ".empyrean", "window-frame.log");
    }

    /// <summary>
    /// Never throws, so logging cannot break framing. A log over 256 KB is deleted and started
    /// fresh rather than trimmed. Each line is prefixed with a UTC round-trip ("o") timestamp.
    /// </summary>
    public static void Log(string root, string line)
    {
        try
        {
            string path = LogPath(root);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 256 * 1024)
                System.IO.File.Delete(path);
            System.IO.File.AppendAllText(path,
                DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine);
        }
        catch { }
    }

    // ------------------------------------------------------------ find the window
    public static IntPtr FindGameWindow(int pid)
    {
        // Picks the visible window of the process with the largest client area. The client rect's
        // right and bottom are its width and height, so a 1024x768 client scores 786432.
        IntPtr best = IntPtr.Zero; long area = 0;
        MuFrameNative.EnumWindows(delegate (IntPtr h, IntPtr l) {
            uint owner; MuFrameNative.GetWindowThreadProcessId(h, out owner);
            if ((int)owner != pid || !MuFrameNative.IsWindowVisible(h)) return true;
            MuFrameNative.RECT r;
            if (!MuFrameNative.GetClientRect(h, out r)) return true;
            long a = (long)r.R * r.B;
            // Client areas under 320x200 are skipped, so small tool or splash windows are never
            // chosen.
            if (r.R < 320 || r.B < 200) return true;

            StringBuilder cls = new StringBuilder(64);
            MuFrameNative.GetClassName(h, cls, 64);
            if (cls.ToString() == "MU") a += 1099511627776L; // 2^40: the real game class outranks UI children
            // Strictly greater, so on equal scores the first window enumerated wins.
            if (a > area) { area = a; best = h; }
            return true;
        }, IntPtr.Zero);
        return best;
    }

    // ------------------------------------------------------------ launch / watch
    public static Process Start(string root, int pid)
    {
        try
        {
            string me = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The host is this same executable run with --frame, the root and the pid. The
            // trailing backslash is trimmed because a backslash right before the closing quote
            // would escape it in Windows command-line parsing.
            ProcessStartInfo psi = new ProcessStartInfo(me,
                "--frame \"" + root.TrimEnd('\\') + "\" " + pid);
            psi.WorkingDirectory = root;
            psi.UseShellExecute = false;
            Process p = Process.Start(psi);
            Log(root, "frame host started pid " + (p == null ? 0 : p.Id) + " for main " + pid);
            return p;
        }
        catch (Exception e)
        {
            Log(root, "frame host start failed: " + e.Message);
            // A failed start is also written as the frame result, so the launcher can show why no
            // frame appeared.
            Result(root, pid, false, "frame helper did not start (" + e.Message + ")");
            return null;
        }
    }

    // ---- A frame host from an older launcher build may still own main's
    // window. It is recognized by its frame window (owned by main's window,
    // titled with the frame caption) in a launcher process that started
    // before our own EXE was last written. Such a host is asked to close,
    // or stopped. Never throws: the watcher calls this for running mains.
    private static bool ReplaceStaleHost(string root, int pid)
    {
        try
        {
            // Without a game window there is no owned frame window to look for.
            IntPtr game = FindGameWindow(pid);
            if (game == IntPtr.Zero) return false;
            Process me = Process.GetCurrentProcess();
            DateTime mine = File.GetLastWriteTimeUtc(me.MainModule.FileName);

            IntPtr frame = IntPtr.Zero; uint hostPid = 0;
            MuFrameNative.EnumWindows(delegate (IntPtr h, IntPtr l) {
                // Only windows owned by the game's window can be a frame.
                if (MuFrameNative.GetWindow(h, MuFrameNative.GW_OWNER) != game)
                    return true;
                uint owner; MuFrameNative.GetWindowThreadProcessId(h, out owner);
                // The game's own windows and this process's windows are never treated as another
                // host.
                if ((int)owner == pid || (int)owner == me.Id) return true;
                StringBuilder name = new StringBuilder(64);
                MuFrameNative.GetWindowText(h, name, 64);
                if (name.ToString() != "EmpyreanMU") return true;
                // Returning false stops EnumWindows at the first matching frame window.
                frame = h; hostPid = owner; return false;
            }, IntPtr.Zero);
            if (frame == IntPtr.Zero) return false;

            Process host = Process.GetProcessById((int)hostPid);
            try
            {
                if (!String.Equals(host.ProcessName, "EmpyreanLauncher",
                    StringComparison.OrdinalIgnoreCase))
                    return false; // not ours - leave it be
                // A host process that started before this executable was last written is taken as
                // an older build. Equal or later start times mean a current host, which is left
                // alone.
                DateTime hostFile = host.StartTime.ToUniversalTime();
                if (hostFile >= mine) return false; // our own host

                Log(root, "frame watch: host " + hostPid + " for main " + pid
                    + " is from before this launcher build; replacing it");
                // The host is first asked to close, so it can restore the caption itself; it is
                // killed only if it has not exited within 4 s.
                MuFrameNative.PostMessage(frame, MuFrameNative.WM_CLOSE,
                    IntPtr.Zero, IntPtr.Zero);
                if (!host.WaitForExit(4000))
                {
                    host.Kill();
                    host.WaitForExit(2000);
                    Log(root, "frame watch: old host " + hostPid
                        + " did not close; stopped (caption recovered on attach)");
                }
                Thread.Sleep(300); // give its restore a moment
                return true;
            }
            finally { host.Dispose(); }
        }
        catch (Exception e)
        {
            Log(root, "frame watch: stale host check failed " + e.Message);
            return false;
        }
    }

    // Attach a frame host to this client's main.exe instances that this
    // launcher did not start.
    public static int AttachRunning(string root, HashSet<int> tried)
    {
        int attached = 0;
        Process[] procs;
        try { procs = Process.GetProcessesByName("main"); }
        catch (Exception) { return 0; }
        foreach (Process pr in procs)
        {
            try
            {
                // Once per instance: replace a frame host left from an older build.
                if (!staleChecked.Contains(pr.Id)
                    && MuProcessIdentity.Inspect(root, pr.Id, null) == MuProcessIdentityResult.Match)
                {
                    staleChecked.Add(pr.Id);
                    // After a replacement the pid is removed from the tried set, so the lines
                    // below attach a fresh host to it in this same pass.
                    if (ReplaceStaleHost(root, pr.Id)) tried.Remove(pr.Id);
                }
                if (tried.Contains(pr.Id)) continue;
                // Only processes whose identity matches this client get a host.
                if (MuProcessIdentity.Inspect(root, pr.Id, null) != MuProcessIdentityResult.Match)
                    continue; // not ours, or missing identity
                // Marked as tried before starting, so a failed start is not retried on every later
                // pass.
                tried.Add(pr.Id);
                Log(root, "frame watch: found main " + pr.Id + " not started by this launcher; attaching");
                Process h = Start(root, pr.Id);
                if (h != null)
                {
                    attached++;
                    // Only the handle is released; the started host keeps running on its own.
                    h.Dispose();
                }
            }
            catch (Exception e)
            {
                Log(root, "frame watch: " + e.Message);
            }
            finally
            {
                pr.Dispose();
            }
        }
        return attached;
    }

    // ---- The headless watcher: every two seconds it attaches a frame host
    // to any of this client's main.exe instances, for the given number of
    // seconds, or for as long as it runs when that number is not positive.
    public static int RunWatch(string root, int seconds)
    {
        // Normalized, so differently written paths to the same folder give the same mutex key.
        root = Path.GetFullPath(root).TrimEnd('\\');
        // The key is the Base64 of the lowercased path, so two spellings that differ only in case
        // share one watcher; any '/' in the Base64 is replaced by '_'.
        string key = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant()))
            .Replace('/', '_');
        // One headless watcher per client.
        Mutex once = new Mutex(false, @"Local\GaldeDor.FrameWatch." + key);
        try
        {
            bool mine;
            // A zero timeout never blocks: if another watcher holds the mutex, this one returns at
            // once.
            try { mine = once.WaitOne(0); }
            catch (AbandonedMutexException) { mine = true; }
            if (!mine) return 0;
            Log(root, "frame watch: headless watcher " + Process.GetCurrentProcess().Id
                + " started" + (seconds > 0 ? " for " + seconds + " s" : ""));
            HashSet<int> tried = new HashSet<int>();
            // A non-positive duration loops until the process ends.
            DateTime until = seconds > 0 ? DateTime.UtcNow.AddSeconds(seconds) : DateTime.MaxValue;
            while (DateTime.UtcNow < until)
            {
                // Failures are logged and the loop keeps polling, so one bad pass does not end the
                // watcher.
                try { AttachRunning(root, tried); }
                catch (Exception e) { Log(root, "frame watch failed: " + e.Message); }
                Thread.Sleep(2000);
            }
            Log(root, "frame watch: headless watcher exit");
        }
        finally { once.Dispose(); }
        return 0;
    }

    // ------------------------------------------------------------ restore
    public static bool Restore(string root, int pid)
    {
        // The DPI setting that PerMonitor returns is handed back to RestoreDpi in finally, so
        // Restore leaves the calling thread's DPI setting as it found it.
        IntPtr prev = MuFrameNative.PerMonitor();
        try
        {
            MuFrameState st = null;
            // A missing or unreadable state file leaves st null, so Restore returns false.
            try { st = Json.Deserialize<MuFrameState>(File.ReadAllText(StatePath(root, pid))); }
            catch { }
            if (st == null || st.ProcessId != pid) return false;
            IntPtr h = new IntPtr(st.Window);
            uint owner;
            // The saved handle must still be a window of the same process, since a handle alone
            // may by now belong to some other window.
            bool alive = MuFrameNative.IsWindow(h) &&
                MuFrameNative.GetWindowThreadProcessId(h, out owner) != 0 &&
                (int)owner == pid;
            if (alive)
            {
                // Clears the window's owner and any clipping region before the styles are touched.
                MuFrameNative.SetWindowLongPtr(h, MuFrameNative.GWL_HWNDPARENT, IntPtr.Zero);
                MuFrameNative.SetWindowRgn(h, IntPtr.Zero, true);
                long cur = MuFrameNative.Style(h);
                // When the caption is already present the styles are left as they are.
                if ((cur & MuFrameNative.WS_CAPTION) == 0)
                {
                    // Saved style back, keeping the current minimized, visible and
                    // maximized bits (0x31000000), placed so the client area keeps
                    // its current position and size.
                    long restoreStyle = st.Style & ~0x31000000L
                        | (cur & 0x31000000L);
                    // The client's current screen rectangle is grown by AdjustWindowRectEx to the
                    // outer size that the restored styles need around that same client area.
                    MuFrameNative.RECT cr; MuFrameNative.GetClientRect(h, out cr);
                    MuFrameNative.POINT tl = new MuFrameNative.POINT();
                    MuFrameNative.ClientToScreen(h, ref tl);
                    MuFrameNative.RECT desired = new MuFrameNative.RECT {
                        L = tl.X, T = tl.Y, R = tl.X + cr.R, B = tl.Y + cr.B
                    };
                    MuFrameNative.AdjustWindowRectEx(ref desired, (uint)restoreStyle, false,
                        (uint)st.ExStyle);
                    MuFrameNative.SetWindowLongPtr(h, MuFrameNative.GWL_STYLE,
                        new IntPtr(restoreStyle));
                    MuFrameNative.SetWindowLongPtr(h, MuFrameNative.GWL_EXSTYLE,
                        new IntPtr(st.ExStyle));
                    // The top is clamped to 0, so a caption computed above the screen's top edge
                    // stays reachable.
                    MuFrameNative.SetWindowPos(h, IntPtr.Zero, desired.L,
                        Math.Max(0, desired.T), desired.R - desired.L,
                        desired.B - desired.T,
                        MuFrameNative.SWP_FRAMECHANGED | MuFrameNative.SWP_NOZORDER
                        | MuFrameNative.SWP_NOACTIVATE);
                    MuFrameNative.RECT rr; MuFrameNative.GetClientRect(h, out rr);
                    // If the client size still differs, the outer size is corrected by the
                    // difference. Example: wanted 800x600 and got 800x592, so the window grows by
                    // 8 pixels in height.
                    if (rr.R != cr.R || rr.B != cr.B)
                    {
                        MuFrameNative.RECT wr; MuFrameNative.GetWindowRect(h, out wr);
                        MuFrameNative.SetWindowPos(h, IntPtr.Zero, 0, 0,
                            wr.R - wr.L + cr.R - rr.R, wr.B - wr.T + cr.B - rr.B,
                            MuFrameNative.SWP_NOMOVE | MuFrameNative.SWP_NOZORDER
                            | MuFrameNative.SWP_NOACTIVATE);
                        MuFrameNative.GetClientRect(h, out rr);
                    }
                    Log(root, "caption restored " + cur.ToString("X") + " -> " + restoreStyle.ToString("X")
                        + ", client " + cr.R + "x" + cr.B + " -> " + rr.R + "x" + rr.B);
                }
            }
            // The state file is deleted whether or not the window still exists, so a second
            // Restore call, from a crash handler and then finally, finds nothing and returns
            // false.
            try { File.Delete(StatePath(root, pid)); } catch { }
            return alive;
        }
        catch (Exception e)
        {
            Log(root, "restore failed: " + e.Message);
            return false;
        }
        finally { MuFrameNative.RestoreDpi(prev); }
    }

    // ---- Recovery before attaching: a window an earlier host left without
    // its caption. A captionless window smaller than its monitor is not real
    // fullscreen, so it is restored from its saved state, or from the
    // standard IGCN style when no matching state exists.
    private static bool RecoverOrphan(string root, int pid, IntPtr h, long style, long ex)
    {
        try
        {
            MuFrameState st = null;
            try { st = Json.Deserialize<MuFrameState>(File.ReadAllText(StatePath(root, pid))); }
            catch { }
            // Saved state counts only if it names this process and window and its saved style has
            // the caption.
            bool ours = st != null && st.ProcessId == pid && st.Window == h.ToInt64()
                && (st.Style & MuFrameNative.WS_CAPTION) == MuFrameNative.WS_CAPTION;

            // Smaller than its monitor: not real fullscreen.
            MuFrameNative.RECT wr; MuFrameNative.GetWindowRect(h, out wr);
            var sc = Screen.FromRectangle(new System.Drawing.Rectangle(
                wr.L, wr.T, Math.Max(1, wr.R - wr.L), Math.Max(1, wr.B - wr.T))).Bounds;
            // Example: a 1280x720 window on a 1920x1080 monitor counts as windowed; a window
            // filling the whole monitor does not.
            bool windowed = (wr.R - wr.L) < sc.Width || (wr.B - wr.T) < sc.Height;
            // A full-monitor window with no usable saved state is left alone and treated as real
            // fullscreen.
            if (!ours && !windowed) return false;
            if (!ours)
                // Drop WS_POPUP; add WS_CAPTION | WS_SYSMENU | WS_MINIMIZEBOX.
                Save(root, pid, h, style & ~0x80000000L | 0xCA0000L, ex);
            Log(root, "frame: orphaned stripped caption " + style.ToString("X")
                + " (" + (ours ? "saved state" : "standard IGCN style") + "); restoring before attach");
            return Restore(root, pid);
        }
        catch (Exception e) { Log(root, "frame: orphan recovery failed " + e.Message); return false; }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it into place, so a reader finds the old complete file,
    /// the new complete file, or briefly none.
    /// </summary>
    internal static void Save(string root, int pid, IntPtr h, long style, long ex)
    {
        MuFrameState st = new MuFrameState {
            ProcessId = pid, Window = h.ToInt64(),
            Style = style, ExStyle = ex, At = DateTime.UtcNow.ToString("o")
        };
        string p = StatePath(root, pid);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        string tmp = p + ".tmp";
        File.WriteAllText(tmp, Json.Serialize(st));
        if (File.Exists(p)) File.Delete(p);
        File.Move(tmp, p);
    }

    // True once the client has exited; when HasExited is denied, decided by
    // whether its pid still exists.
    internal static bool Gone(Process p)
    {
        // Any error other than the pid being unknown is treated as still running, so a host does
        // not give up early.
        try { return p.HasExited; }
        catch (Exception) // access denied, etc.
        {
            try
            {
                using (Process probe = Process.GetProcessById(p.Id))
                    return false;
            }
            catch (ArgumentException) { return true; }
            catch (Exception) { return false; }
        }
    }

    // ------------------------------------------------------------ integrity
    // Windows only lets a process resize or restyle peers of EQUAL or LOWER
    // integrity: a High-integrity main.exe (UAC elevation) makes the frame's
    // SetWindowLong/SetWindowPos fail silently. Logged for diagnosis.
    public static string Integrity(int pid)
    {
        // A pid of 0 queries this process through its pseudo-handle, which is not closed in
        // finally.
        IntPtr h = pid == 0 ? GetCurrentProcess() : OpenProcess(0x1000, false, pid);
        IntPtr tok = IntPtr.Zero, info = IntPtr.Zero;
        try
        {
            if (h == IntPtr.Zero)
                return "unknown (error " + Marshal.GetLastWin32Error() + ")";
            if (!OpenProcessToken(h, 0x8, out tok)) // TOKEN_QUERY
                return "unknown (error " + Marshal.GetLastWin32Error() + ")";
            int needed;
            const int TokenIntegrityLevel = 25;
            // The first call only fetches the buffer size into needed; its own failure is
            // expected.
            GetTokenInformation(tok, TokenIntegrityLevel, IntPtr.Zero, 0, out needed);
            if (needed <= 0) return "unknown";
            info = Marshal.AllocHGlobal(needed);
            if (!GetTokenInformation(tok, TokenIntegrityLevel, info, needed, out needed))
                return "unknown (error " + Marshal.GetLastWin32Error() + ")";
            IntPtr sid = Marshal.ReadIntPtr(info); // TOKEN_MANDATORY_LABEL.Label.Sid
            int count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
            // The integrity level is the SID's last sub-authority.
            int level = Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
            // Example: a level of 0x3000 gives "high". Anything below 0x2000 gives "low".
            return level >= 0x4000 ? "system" : level >= 0x3000 ? "high"
                 : level >= 0x2000 ? "medium" : "low";
        }
        catch (Exception e) { return "unknown (" + e.GetType().Name + ")"; }
        finally
        {
            if (info != IntPtr.Zero) Marshal.FreeHGlobal(info);
            if (tok != IntPtr.Zero) CloseHandle(tok);
            if (pid != 0 && h != IntPtr.Zero) CloseHandle(h);
        }
    }

    // ------------------------------------------------------------ char-class memory
    // Hero name -> class, remembered across launches.
    static string ClassesPath(string root)
    {
        return System.IO.Path.Combine(root, ".empyrean", "hero-classes.json");
    }

    public static void RememberClasses(string root, IEnumerable<KeyValuePair<string, string>> heroes)
    {
        try
        {
            Dictionary<string, string> saved;
            // A missing or unreadable file starts from an empty map instead of failing.
            try { saved = Json.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(ClassesPath(root))) ?? new Dictionary<string, string>(); }
            catch { saved = new Dictionary<string, string>(); }
            bool changed = false;
            foreach (KeyValuePair<string, string> h in heroes)
            {
                // Entries with an empty name or class are ignored.
                if (string.IsNullOrEmpty(h.Key) || string.IsNullOrEmpty(h.Value)) continue;
                string old;
                if (!saved.TryGetValue(h.Key, out old) || old != h.Value)
                { saved[h.Key] = h.Value; changed = true; }
            }
            // The file is rewritten only when some class is new or changed, again through a .tmp
            // file and a move.
            if (!changed) return;
            string path = ClassesPath(root);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(saved));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
        catch { }
    }

    // Null when this hero has no remembered class (first encounter).
    public static string RememberedClass(string root, string hero)
    {
        try
        {
            // Names are matched ignoring case, and the first match in the stored map is returned.
            Dictionary<string, string> saved = Json.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(ClassesPath(root)));
            if (saved != null)
                foreach (KeyValuePair<string, string> e in saved)
                    if (String.Equals(e.Key, hero, StringComparison.OrdinalIgnoreCase))
                        return e.Value;
        }
        catch { }
        return null;
    }

    // The last frame outcome, read back by UnavailableReason.
    public static string ResultPath(string root)
    { return Path.Combine(root, ".empyrean", "frame-result.json"); }

    /// <summary>
    /// Only the latest outcome is kept: each call overwrites the file, whatever the pid. Failures
    /// to write are ignored.
    /// </summary>
    public static void Result(string root, int pid, bool framed, string reason)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        result["pid"] = pid;
        result["framed"] = framed;
        result["reason"] = reason ?? "";
        result["at"] = DateTime.UtcNow.ToString("o");
        try
        {
            string path = ResultPath(root);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Json.Serialize(result));
        }
        catch { }
    }

    // Why the framed window did not happen, as launcher status text - null
    // when the frame did happen or nothing reported for this process.
    public static string UnavailableReason(string root, int pid)
    {
        try
        {
            Dictionary<string, object> r = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(ResultPath(root)));
            // An outcome written for another pid, a successful frame, an empty reason or any read
            // error all give null.
            if (Convert.ToInt32(r["pid"]) != pid) return null;
            if (Convert.ToBoolean(r["framed"])) return null;
            string reason = Convert.ToString(r["reason"]);
            return string.IsNullOrEmpty(reason) ? null : reason;
        }
        catch { return null; }
    }

    // main.exe may still resize its window shortly after creating it. Wait
    // until the client size stays the same on 15 more consecutive ~100 ms
    // samples before attaching; give up after about two minutes or when the
    // game exits.
    private static IntPtr WaitForWindow(string root, Process p)
    {
        // With 1200 tries at 100 ms each, the wait lasts about two minutes at most.
        int lr = 0, lb = 0, stable = 0;
        for (int i = 0; i < 1200 && !Gone(p); i++)
        {
            System.Threading.Thread.Sleep(100);
            IntPtr w = FindGameWindow(p.Id);
            // A window that disappears resets the count, so stability starts over once it returns.
            if (w == IntPtr.Zero) { stable = 0; continue; }
            MuFrameNative.RECT r;
            MuFrameNative.GetClientRect(w, out r);
            // Example: samples of 1024x768 with no change after the first one reach stable 15 on
            // the sixteenth sample, about 1.6 s.
            if (r.R == lr && r.B == lb) stable++;
            else { lr = r.R; lb = r.B; stable = 0; }
            if (stable >= 15)
            {
                return w;
            }
        }
        return IntPtr.Zero;
    }

    // ------------------------------------------------------------ host
    // Frames one main.exe of this client: exit 0 when framed, skipped or
    // already hosted, 2 when the game is gone or not this client's, 3 when
    // no stable window appears, 4 when the art is missing, 5 when framing
    // failed.
    public static int RunHost(string root, int pid)
    {
        // PerMonitor is not undone here, so the whole host runs with the DPI setting it sets.
        root = Path.GetFullPath(root);
        MuFrameNative.PerMonitor();

        Process p;
        try { p = Process.GetProcessById(pid); }
        catch (ArgumentException)
        {
            Log(root, "frame: main " + pid + " not running");
            Result(root, pid, false, "game closed before the frame started");
            return 2;
        }
        // The identity check comes before the mutex, so hosts for foreign processes exit without
        // claiming a slot.
        MuProcessIdentityResult identity = MuProcessIdentity.Inspect(root, pid, null);
        if (identity != MuProcessIdentityResult.Match)
        {
            Log(root, "frame: pid " + pid + " is not this client's main.exe (" + identity
                + ", game " + Integrity(pid) + ", frame " + Integrity(0) + ")");
            Result(root, pid, false, "cannot identify the game (" + identity
                + ", game " + Integrity(pid) + ")");
            return 2;
        }

        // One mutex per game pid keeps to a single host per game process, whether started by the
        // launcher or by the watcher.
        Mutex once = new Mutex(false, "Local\\GaldeDor.Frame." + pid);
        bool mine;
        // Abandoned: the previous host exited holding it, so the slot is ours.
        try { mine = once.WaitOne(0); }
        catch (System.Threading.AbandonedMutexException) { mine = true; }
        if (!mine)
        {
            Log(root, "frame: main " + pid + " already has a frame host");
            once.Dispose();
            return 0; // another host has it
        }
        Log(root, "frame: host " + System.Diagnostics.Process.GetCurrentProcess().Id + " frame v9.1 preview 2026-11-10 (client catalog v" + Engine.Version(root) + ") for main " + pid + ", frame " + Integrity(0)
            + ", game " + Integrity(pid));

        // On a crash the saved caption is put back before the process dies.
        AppDomain.CurrentDomain.UnhandledException += delegate(object o, System.UnhandledExceptionEventArgs e) {
            Log(root, "frame crash: " + e.ExceptionObject);
            Restore(root, pid);
        };
        // The art is loaded before waiting for the window, so missing art fails fast with code 4.
        try { MuFrameForm.LoadArt(); }
        catch (Exception e)
        {
            Log(root, "frame: art load failed " + e.Message);
            Result(root, pid, false, "frame art missing");
            return 4;
        }

        IntPtr h = WaitForWindow(root, p);
        if (h == IntPtr.Zero)
        {
            Log(root, "frame: no stable game window");
            Result(root, pid, false, "game window not found");
            return 3;
        }
        long style = MuFrameNative.Style(h);
        long ex = MuFrameNative.ExStyle(h);
        // A window without a full caption may be one a previous host left stripped. If it is
        // recovered, the styles are read again from the window.
        if ((style & MuFrameNative.WS_CAPTION) != MuFrameNative.WS_CAPTION
            && RecoverOrphan(root, pid, h, style, ex))
        {
            style = MuFrameNative.Style(h);
            ex = MuFrameNative.ExStyle(h);
        }
        if ((style & MuFrameNative.WS_CAPTION) != MuFrameNative.WS_CAPTION)
        {
            // Fullscreen has no caption: nothing to frame.
            Log(root, "frame: no caption (fullscreen) style " + style.ToString("X")
                + "; skipped");
            Result(root, pid, false, "fullscreen (no frame needed)");
            return 0;
        }

        // The original styles are saved before the form attaches, so Restore can undo the frame
        // after any exit path.
        Save(root, pid, h, style, ex);
        Log(root, "frame: attach window " + h.ToInt64().ToString("X")
            + " style " + style.ToString("X")
            + " ex " + ex.ToString("X"));
        System.Windows.Forms.Application.ThreadException += delegate(object o, System.Threading.ThreadExceptionEventArgs e) {
            Log(root, "frame ui error: " + e.Exception);
            Restore(root, pid);
            System.Windows.Forms.Application.Exit();
        };
        // UI-thread exceptions are routed to the ThreadException handler above, which restores the
        // caption and ends the message loop.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(
            System.Windows.Forms.UnhandledExceptionMode.CatchException);

        try
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            // Blocks until the frame form's message loop ends.
            System.Windows.Forms.Application.Run(new MuFrameForm(root, p, h));
        }
        catch (Exception e)
        {
            Log(root, "frame: not framed (" + e.GetType().Name + ": " + e.Message + ")");
            Result(root, pid, false, e.Message);
            return 5;
        }
        finally
        {
            // Restore always runs on the way out, including after a failure; its return value is
            // ignored.
            Restore(root, pid);
            Log(root, "frame: host exit");
            // Keeps the mutex object reachable until the host ends, so its handle stays open for
            // the whole run.
            GC.KeepAlive(once);
        }
        return 0;
    }
}
