/*
 * Stores the player's chosen display size and window mode as a small JSON file under the game
 * root, and pushes that choice into the native option file and the option registry before launch.
 * Commit is the one writer. It snapshots the native file, two registry values and the saved JSON,
 * writes the new values through GameOptions, and reads them back to check them. On any failure it
 * restores every snapshot and reports the ones it could not restore. SaveSelected handles a
 * player's pick, NativeDefault promotes a recommended size once on a fresh install, and Apply
 * matches the saved choice against the modes currently offered. MuViewport reads a running game
 * window's client size in logical and physical pixels.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Persisted record. Validate limits Schema to 1, size to 800x600 through 7680x4320, and both hints
/// to 0..4095. DesktopHint and RemoteHint are the indices written to the native option file.
/// </summary>
public sealed class DisplayPreference
{
    public int Schema = 1;
    public int Width, Height, DesktopHint, RemoteHint;
    public bool Windowed, Remote;
}
// Single native-size registry for the exact audited MU client build.
public static class MuNativeConfigTable
{
    public const string MainSha256 = "38ac2ecec8ccc7075e25a8c3d7f19a0000326e820d24ca7d769b3eb1190229eb";
    /// <summary>
    /// The row number is the native config index, so index 3 means 1280x720. TrySize and
    /// ConfiguredIndex both rely on this order, so reordering rows changes the meaning of indices
    /// already saved.
    /// </summary>
    static readonly int[,] Sizes = { { 800, 600 }, { 1024, 768 }, { 1152, 864 }, { 1280, 720 }, { 1280, 800 }, { 1280, 960 }, { 1440, 900 } };

    public static bool KnownSize(int width, int height)
    {
        // Linear scan that matches only an exact width and height pair.
        for (int i = 0; i < Sizes.GetLength(0); i++) if (Sizes[i, 0] == width && Sizes[i, 1] == height) return true;
        return false;
    }

    public static bool TrySize(int index, out int width, out int height)
    {
        width = height = 0;
        // An out-of-range index leaves both outputs at 0 and returns false. ExternalNativeChoice
        // relies on this to reject a native desktop index above 6.
        if (index < 0 || index >= Sizes.GetLength(0)) return false;
        width = Sizes[index, 0];
        height = Sizes[index, 1];
        return true;
    }

    // Returns the 0..6 fixed size only for the verified audited executable.
    public static int? ConfiguredIndex(string root, int width, int height)
    {
        int index = -1;
        // A size that is not in the table returns null before any file is touched.
        for (int i = 0; i < Sizes.GetLength(0); i++) if (Sizes[i, 0] == width && Sizes[i, 1] == height) { index = i; break; }
        if (index < 0) return null;
        var manifest = Engine.Previous(root);
        // SingleOrDefault throws when the manifest lists main.exe more than once, compared
        // case-insensitively.
        var entry = manifest == null || manifest.files == null ? null : manifest.files.SingleOrDefault(f => f.path.Equals("main.exe", StringComparison.OrdinalIgnoreCase));
        // A manifest entry with a different hash only withholds the index (null); it is not
        // treated as an error.
        if (entry == null || entry.sha256 != MainSha256) return null;
        string file = Engine.Safe(root, "main.exe", true);
        // The manifest matches but the file on disk is missing, differs in length or hashes
        // differently. This throws instead of returning null, which stops callers from saving. The
        // length test runs before the costlier hash.
        if (!File.Exists(file) || new FileInfo(file).Length != entry.size || Engine.Hash(file) != MainSha256)
            throw new InvalidDataException("Finish the signed client update before saving display modes.");
        return index;
    }
}

public static class DisplayPreferences
{
    public const string RelativePath = ".empyrean/display-preferences.json";
    /// <summary>
    /// Byte cap applied both when reading and when writing the JSON.
    /// </summary>
    const int Limit = 4096;
    // A fresh install promotes the monitor's best discovered native mode exactly once.
    public const string DefaultMarker = ".empyrean/display-default.json";
    /// <summary>
    /// Exact key set. ReadSaved compares both the count and each key, so extra or missing keys are
    /// rejected.
    /// </summary>
    static readonly string[] Fields = { "Schema","Width","Height","Windowed","Remote","DesktopHint","RemoteHint" };

    static string PathFor(string root)
    {
        string path = Engine.Safe(root, RelativePath, true);
        // A directory at the preference path is an error rather than being treated as "no saved
        // preference".
        if (Directory.Exists(path)) throw new InvalidDataException("Saved display preference is not a regular file.");
        return path;
    }

    static int Integer(System.Collections.Generic.Dictionary<string, object> d, string key)
    {
        // Any value not boxed as int, such as a string or a fractional number, is rejected.
        // Callers check that the key exists first, so the indexer does not throw
        // KeyNotFoundException.
        object o = d[key]; if (!(o is int)) throw new InvalidDataException("Invalid saved display preference.");
        return (int)o;
    }

    static void Validate(DisplayPreference p)
    {
        if (p == null || p.Schema != 1 || p.Width < 800 || p.Width > 7680 || p.Height < 600 || p.Height > 4320 || p.DesktopHint < 0 || p.DesktopHint > 4095 || p.RemoteHint < 0 || p.RemoteHint > 4095)
            throw new InvalidDataException("Invalid saved display preference.");
    }

    public static DisplayPreference ReadSaved(string root)
    {
        // Only a missing file means "no preference" (null). Every other anomaly throws, so Commit
        // refuses to overwrite a corrupt file.
        string path = PathFor(root); if (!File.Exists(path)) return null;
        var file = new FileInfo(path);
        // Under 2 bytes cannot hold even "{}". Reparse points are refused rather than followed.
        if (file.Length < 2 || file.Length > Limit || (file.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Invalid saved display preference file.");
        // Length is checked again because the file can change between FileInfo and the read.
        byte[] data = File.ReadAllBytes(path); if (data.Length > Limit) throw new InvalidDataException("Saved display preference is too large.");
        System.Collections.Generic.Dictionary<string, object> d;
        // The decoder is set to throw on invalid UTF-8, and any decoding or parsing failure
        // becomes one InvalidDataException.
        try { d = Engine.Json.DeserializeObject(new UTF8Encoding(false, true).GetString(data)) as System.Collections.Generic.Dictionary<string, object>; }
        catch { throw new InvalidDataException("Saved display preference needs recovery."); }
        if (d == null || d.Count != Fields.Length || Fields.Any(k => !d.ContainsKey(k)) || !(d["Windowed"] is bool) || !(d["Remote"] is bool)) throw new InvalidDataException("Unsupported saved display preference format.");
        var p = new DisplayPreference { Schema = Integer(d, "Schema"), Width = Integer(d, "Width"), Height = Integer(d, "Height"), DesktopHint = Integer(d, "DesktopHint"), RemoteHint = Integer(d, "RemoteHint"), Windowed = (bool)d["Windowed"], Remote = (bool)d["Remote"] };
        // Ranges are checked only after the types are confirmed.
        Validate(p); return p;
    }

    public static DisplayPreference Read(string root)
    {
        return ReadSaved(root);
    }

    static bool Same(DisplayPreference a, DisplayPreference b)
    {
        // Null on either side counts as different. Commit uses this for its read-back check after
        // writing.
        return a != null && b != null && a.Schema == b.Schema && a.Width == b.Width && a.Height == b.Height && a.Windowed == b.Windowed && a.Remote == b.Remote && a.DesktopHint == b.DesktopHint && a.RemoteHint == b.RemoteHint;
    }

    /// <summary>
    /// Desktop modes pass with an Index of 0..4095, or with Index -1 and a ConfigIndex whose table
    /// size equals the mode's size. Remote modes need a RemoteIndex equal to the
    /// VerifiedRemoteModes entry keyed "WxH", for example "1280x720".
    /// </summary>
    static bool ModeValid(MuDisplayMode m, bool remote)
    {
        if (m == null || m.Width < 800 || m.Width > 7680 || m.Height < 600 || m.Height > 4320) return false;
        if (!remote)
        {
            if (m.Index >= 0 && m.Index <= 4095) return true;
            int width, height;
            return m.Index == -1 && m.ConfigIndex.HasValue && MuNativeConfigTable.TrySize(m.ConfigIndex.Value, out width, out height) && width == m.Width && height == m.Height;
        }
        int known;
        return m.RemoteIndex.HasValue && MuDisplayModes.VerifiedRemoteModes.TryGetValue(m.Width + "x" + m.Height, out known) && known == m.RemoteIndex.Value;
    }

    static void RestoreFile(string root, string relative, byte[] previous)
    {
        // previous == null means the file did not exist before, so restoring means deleting it.
        // Otherwise the file is rewritten only when its bytes differ.
        string target = Engine.Safe(root, relative, true);
        if (Directory.Exists(target)) throw new IOException("Display recovery path is not a file.");
        if (previous == null)
        {
            if (File.Exists(target)) File.Delete(target);
            // Checked again because deletion may not take effect.
            if (File.Exists(target)) throw new IOException("Display preference recovery failed.");
        }
        else
        {
            if (!File.Exists(target) || !File.ReadAllBytes(target).SequenceEqual(previous))
                GameOptions.AtomicBytes(target, previous);
            // Read back the original exact bytes.
            if (!File.ReadAllBytes(target).SequenceEqual(previous)) throw new IOException("Display recovery verification failed.");
        }
    }

    static void RestoreRegistry(IMuOptionRegistry registry, string name, int? value)
    {
        // Writes only on mismatch, then reads back; a null value is passed through to Write as-is.
        if (registry.Read(name) != value) registry.Write(name, value);
        if (registry.Read(name) != value) throw new IOException("Display registry recovery failed.");
    }

    static void Attempt(Action operation, System.Collections.Generic.List<string> failed, string name)
    {
        // Swallows the exception so every restore step still runs; the caller collects the names
        // of the failed steps.
        try { operation(); }
        catch { failed.Add(name); }
    }

    static void Commit(string root, DisplayPreference selected, IMuOptionRegistry registry, bool remote, bool gameRunning)
    {
        // Nothing is snapshotted or written until the game is confirmed not running and the
        // selection is valid.
        if (gameRunning) throw new InvalidOperationException("Close MU before changing display settings.");
        Validate(selected);
        if (registry == null) throw new ArgumentNullException("registry");
        string prefPath = PathFor(root), safeConfig = Engine.Safe(root, "LauncherOption.if", true);
        DisplayPreference oldPreference = ReadSaved(root);
        // Bytes are kept only when a valid preference existed; null makes RestoreFile delete the
        // new file.
        byte[] prefBefore = oldPreference == null ? null : File.ReadAllBytes(prefPath);
        // The native bytes are parsed into a MuOptionDocument before anything is written, so a
        // constructor failure aborts Commit with nothing changed.
        byte[] nativeBefore = File.ReadAllBytes(safeConfig); new MuOptionDocument(nativeBefore);
        // Remote commits leave DisplayDeviceModeIndex alone, so it is neither snapshotted nor
        // restored.
        int? oldDesktop = remote ? (int?)null : registry.Read("DisplayDeviceModeIndex");
        int? oldFull = registry.Read("FullScreenMode");
        try
        {
            // Native settings are written first and the JSON intent last, so a saved intent only
            // appears after the native write succeeded.
            GameOptions.Save(root, selected.DesktopHint, selected.RemoteHint, selected.Windowed, registry, false, !remote);
            byte[] data = new UTF8Encoding(false, true).GetBytes(Engine.Json.Serialize(selected));
            if (data.Length > Limit) throw new InvalidDataException("Display preference is too large.");
            GameOptions.AtomicBytes(prefPath, data);
            // The file is read back through the same strict parser, which catches a truncated or
            // altered write.
            if (!Same(ReadSaved(root), selected)) throw new IOException("Saved display preference could not be verified.");
        }
        catch (Exception original)
        {
            var failed = new System.Collections.Generic.List<string>();
            // All four snapshots are restored even if some fail. Full success rethrows the
            // original exception; partial recovery wraps it in an IOException naming the failed
            // parts.
            Attempt(() => RestoreFile(root, "LauncherOption.if", nativeBefore), failed, "native display file");
            if (!remote) Attempt(() => RestoreRegistry(registry, "DisplayDeviceModeIndex", oldDesktop), failed, "desktop preference");
            Attempt(() => RestoreRegistry(registry, "FullScreenMode", oldFull), failed, "window mode");
            Attempt(() => RestoreFile(root, RelativePath, prefBefore), failed, "saved display intent");
            if (failed.Count != 0)
                throw new IOException("Display settings recovery is incomplete (" + string.Join(", ", failed) + "). Close MU before retrying.", original);
            // Bare throw preserves the original stack trace.
            throw;
        }
    }

    public static int? ResolveDesktopIndex(string root, int width, int height, bool windowed)
    {
        // Calibration data is tried first. The fixed table is the fallback, and it can throw when
        // main.exe on disk does not match the manifest.
        return MuNativeDisplayCalibration.FindIndex(root, width, height, false, windowed) ?? MuNativeConfigTable.ConfiguredIndex(root, width, height);
    }

    public static DisplayPreference ExternalNativeChoice(string root, DisplayPreference saved, MuOptionDocument doc, bool remote, System.Collections.Generic.IEnumerable<MuDisplayMode> modes)
    {
        // Only a changed pair of native hints owns this recovery path.
        if (remote || saved == null || saved.Remote || (doc.DesktopIndex == saved.DesktopHint && doc.WindowMode == (saved.Windowed ? 1 : 0))) return null;
        // Execution reaches here for desktop saves when the native file's desktop index or window
        // mode differs from the saved hints.
        int w, h;
        // The native index must be a table row (0..6), and that row's size must appear among the
        // valid desktop modes on offer.
        if (!MuNativeConfigTable.TrySize(doc.DesktopIndex, out w, out h) || !modes.Any(m => ModeValid(m, false) && m.Width == w && m.Height == h)) return null;
        int? index = MuNativeConfigTable.ConfiguredIndex(root, w, h);
        // ConfiguredIndex returns the row for (w, h) only when main.exe is verified, so an
        // unverified client yields null here and no adoption.
        if (index != doc.DesktopIndex) return null;
        // Adopts the native file's values as the new intent; WindowMode 1 means windowed.
        return new DisplayPreference { Width = w, Height = h, Windowed = doc.WindowMode == 1, Remote = false, DesktopHint = doc.DesktopIndex, RemoteHint = doc.RemoteIndex };
    }

    public static void SaveSelected(string root, MuDisplayMode mode, bool windowed, bool remote, IMuOptionRegistry registry, bool gameRunning)
    {
        if (gameRunning) throw new InvalidOperationException("Close MU before changing display settings.");
        // Rejects a mode that ModeValid does not accept; for remote modes this also guarantees
        // RemoteIndex is non-null for the line below.
        if (!ModeValid(mode, remote)) throw new InvalidDataException("Choose a currently supported display mode.");
        var existing = new MuOptionDocument(File.ReadAllBytes(Engine.Safe(root, "LauncherOption.if", true)));
        int? desktop = remote ? (int?)null : ResolveDesktopIndex(root, mode.Width, mode.Height, windowed);
        // Without a desktop mapping, the existing native desktop index is kept. Remote saves keep
        // the native desktop index and take the mode's RemoteIndex.
        var pref = new DisplayPreference { Width = mode.Width, Height = mode.Height, Windowed = windowed, Remote = remote, DesktopHint = remote ? existing.DesktopIndex : (desktop ?? existing.DesktopIndex), RemoteHint = remote ? mode.RemoteIndex.Value : existing.RemoteIndex };
        // gameRunning was already checked above, so false is passed on.
        Commit(root, pref, registry, remote, false);
    }

    public static bool NativeDefault(string root, IMuOptionRegistry registry, System.Collections.Generic.IEnumerable<MuDisplayMode> raw, int monitorWidth, int monitorHeight)
    {
        string marker = Engine.Safe(root, DefaultMarker, true);
        // Runs only when neither the marker nor a saved preference exists. The marker is written
        // afterwards whatever the outcome, so the promotion is attempted once.
        if (File.Exists(marker) || ReadSaved(root) != null) return false;
        string result = "kept";
        MuDisplayMode selected = null;
        try
        {
            var doc = new MuOptionDocument(File.ReadAllBytes(Engine.Safe(root, "LauncherOption.if", true)));
            MuOptionDocument fresh = GameOptions.Template(root);
            // Promotes only when the native file still holds the template's desktop index and
            // window mode; any other values are treated as the player's own choice and kept.
            if (fresh == null || doc.DesktopIndex != fresh.DesktopIndex || doc.WindowMode != fresh.WindowMode)
                result = "player-settings-kept";
            else
            {
                bool wantWindowed = doc.WindowMode == 1;
                int curWidth, curHeight;
                bool hasCur = MuNativeConfigTable.TrySize(doc.DesktopIndex, out curWidth, out curHeight);
                // Candidates come from the calibration choices, filtered to valid desktop modes
                // that resolve to a native index. MuAspect.Recommend then picks one for the
                // monitor size.
                selected = MuAspect.Recommend(MuNativeDisplayCalibration.SupportedChoices(root, raw, false, wantWindowed).Where(m => ModeValid(m, false) && ResolveDesktopIndex(root, m.Width, m.Height, wantWindowed).HasValue), monitorWidth, monitorHeight, wantWindowed);
                if (selected == null) result = "no-supported-size";
                else if (hasCur && selected.Width == curWidth && selected.Height == curHeight) result = "already-best";
                else { SaveSelected(root, selected, wantWindowed, false, registry, false); result = "applied"; }
            }
        }
        catch { result = "failed-kept"; }
        // A failed marker write is ignored, so the next launch may attempt the promotion again.
        // Any earlier exception was recorded as "failed-kept".
        try
        {
            // One launcher-data marker is the only persistent enable state.
            GameOptions.AtomicBytes(marker, new UTF8Encoding(false).GetBytes(Engine.Json.Serialize(new { Schema = 1, MonitorResolution = monitorWidth + "x" + monitorHeight, Outcome = result, Selected = selected == null ? null : selected.Width + "x" + selected.Height, At = DateTime.UtcNow.ToString("o") })));
        }
        catch { }
        // True only when SaveSelected completed, which tells Apply to reread the saved file.
        return result == "applied";
    }

    public static DisplayPreference Apply(string root, IMuOptionRegistry registry, bool remote, bool gameRunning, System.Collections.Generic.IEnumerable<MuDisplayMode> freshModes)
    {
        if (gameRunning) throw new InvalidOperationException("The game is already running.");
        DisplayPreference saved = ReadSaved(root);
        int mw, mh;
        // The first-run promotion is attempted only for desktop launches with a mode list and a
        // readable current screen size.
        if (saved == null && !remote && freshModes != null && MuDisplayModes.CurrentSize(out mw, out mh) && NativeDefault(root, registry, freshModes, mw, mh)) saved = ReadSaved(root);
        // With no saved intent, the launch uses GameOptions defaults and returns null.
        if (saved == null) { GameOptions.ApplyForLaunch(root, registry, remote, false); return null; }
        if (freshModes == null) throw new ArgumentNullException("freshModes");
        // For desktop launches, the offered list goes through MuDisplayModes.WithNativeModes
        // before any matching.
        if (!remote) freshModes = MuDisplayModes.WithNativeModes(freshModes);
        var doc = new MuOptionDocument(File.ReadAllBytes(Engine.Safe(root, "LauncherOption.if", true)));
        // If both native hints changed after the last launcher intent, treat that as a new selection.
        DisplayPreference externalNative = ExternalNativeChoice(root, saved, doc, remote, freshModes);
        // An external native change wins: it is committed as the new intent and read back.
        if (externalNative != null) { Commit(root, externalNative, registry, false, false); return ReadSaved(root); }
        // Restore by identity, not by first dimension-only match.
        var sameSize = freshModes.Where(m => ModeValid(m, remote) && m.Width == saved.Width && m.Height == saved.Height).ToList();
        // Nothing is changed when the saved size is not offered; the player has to choose again.
        if (sameSize.Count == 0)
            throw new InvalidOperationException("Saved resolution " + saved.Width + " x " + saved.Height + " is unavailable on this display. Open Settings and choose a supported size; no fallback was applied.");
        // Sort order: first the identity match (same remote flag and same index), then modes with
        // Flags bit value 2 clear, then 60 Hz, then the lowest index. Example: saved DesktopHint 7
        // with same-size modes at index 5 (60 Hz) and 7 (75 Hz) picks 7. Only exact.RemoteIndex is
        // used below.
        var exact = sameSize.OrderBy(m => saved.Remote == remote && (remote ? m.RemoteIndex == saved.RemoteHint : m.Index == saved.DesktopHint) ? 0 : 1)
            .ThenBy(m => (m.Flags & 2) == 0 ? 0 : 1)
            .ThenBy(m => m.Frequency == 60 ? 0 : 1)
            .ThenBy(m => remote ? m.RemoteIndex.Value : m.Index).First();
        // The desktop index is resolved again from the size rather than reused from the saved
        // hint.
        int? index = remote ? (int?)null : ResolveDesktopIndex(root, saved.Width, saved.Height, saved.Windowed);
        if (!remote && !index.HasValue)
        {
            // With no mapping, a native file changed since the save is launched as-is. The
            // returned record describes the native values and is not persisted.
            if (doc.DesktopIndex != saved.DesktopHint || doc.WindowMode != (saved.Windowed ? 1 : 0))
            {
                GameOptions.ApplyForLaunch(root, registry, false, false);
                return new DisplayPreference { Width = saved.Width, Height = saved.Height, Windowed = doc.WindowMode == 1, Remote = false, DesktopHint = doc.DesktopIndex, RemoteHint = doc.RemoteIndex };
            }
            throw new InvalidOperationException("This size has no supported native mapping. Open Settings and choose a configured or previously verified size.");
        }
        {
            // A remote commit keeps the native desktop index, and a desktop commit keeps the
            // native remote index.
            var selected = new DisplayPreference { Width = saved.Width, Height = saved.Height, Windowed = saved.Windowed, Remote = remote, DesktopHint = remote ? doc.DesktopIndex : index.Value, RemoteHint = remote ? exact.RemoteIndex.Value : doc.RemoteIndex };
            Commit(root, selected, registry, remote, false);
            return ReadSaved(root);
        }
    }
}

/// <summary>
/// Width and Height are the client size in the window's own DPI context; the Physical fields are
/// measured after switching to physical coordinates. Awareness stays -1 when it could not be
/// queried.
/// </summary>
public sealed class MuViewportSnapshot
{
    public int Width, Height;
    public int OuterWidth, OuterHeight;
    public int PhysicalWidth, PhysicalHeight;
    public int WindowDpi;
    public int ProcessId;
    public int Awareness = -1;
    public bool PhysicalPixels;  // DPI-aware client size
    public bool BackbufferVerified;
    public override string ToString() { return Width + " × " + Height; }
}

public static class MuViewport
{
    [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out Rect rectangle);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out Rect rectangle);
    [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] static extern IntPtr GetWindowDpiAwarenessContext(IntPtr window);
    [DllImport("user32.dll")] static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    /// <summary>
    /// Returns a snapshot only when exactly one process named "main" yields one; none, or more than
    /// one, gives null.
    /// </summary>
    public static MuViewportSnapshot Read(string root)
    {
        MuViewportSnapshot only = null;
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("main"))
        using (process)
        {
            MuViewportSnapshot current = ReadProcess(root, process);
            if (current == null) continue;
            if (only != null) return null;  // ambiguity is not speculation
            only = current;
        }
        return only;
    }

    public static MuViewportSnapshot Read(string root, int processId)
    {
        // GetProcessById throws ArgumentException when no such process exists, and that maps to
        // null.
        try { using (var process = System.Diagnostics.Process.GetProcessById(processId)) return ReadProcess(root, process); }
        catch (ArgumentException) { return null; }
    }

    static MuViewportSnapshot ReadProcess(string root, System.Diagnostics.Process process)
    {
        try
        {
            int pid = process.Id;
            // Identity and window ownership are checked both before and after reading. A process
            // that exits or whose window changes hands during the read yields null.
            if (MuProcessIdentity.Inspect(root, pid, null) != MuProcessIdentityResult.Match) return null;
            process.Refresh();
            IntPtr handle = process.MainWindowHandle;
            // Falls back to MuFrame.FindGameWindow when the process reports no main window.
            if (handle == IntPtr.Zero) handle = MuFrame.FindGameWindow(pid);
            if (handle == IntPtr.Zero) return null;
            uint windowProcess;
            GetWindowThreadProcessId(handle, out windowProcess);
            if ((int)windowProcess != pid) return null;
            MuViewportSnapshot snapshot = ReadHandle(handle);
            if (snapshot == null) return null;
            GetWindowThreadProcessId(handle, out windowProcess);
            if ((int)windowProcess != pid || MuProcessIdentity.Inspect(root, pid, null) != MuProcessIdentityResult.Match) return null;
            snapshot.ProcessId = pid;
            return snapshot;
        }
        catch (InvalidOperationException) { return null; }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }

    public static MuViewportSnapshot ReadHandle(IntPtr handle)
    {
        // Holds the thread's original DPI context so that finally can restore it.
        IntPtr previous = IntPtr.Zero;
        var snapshot = new MuViewportSnapshot();
        try
        {
            // Inspect the probed window's awareness before switching this thread to
            // physical coordinates.
            try
            {
                IntPtr windowContext = GetWindowDpiAwarenessContext(handle);
                snapshot.Awareness = GetAwarenessFromDpiAwarenessContext(windowContext);
                snapshot.WindowDpi = unchecked((int)GetDpiForWindow(handle));
                // Switching to the window's own context makes GetClientRect report the size the
                // way the game sees it.
                if (windowContext != IntPtr.Zero) previous = SetThreadDpiAwarenessContext(windowContext);
            }
            catch (EntryPointNotFoundException) { }
            Rect rect;
            if (!GetClientRect(handle, out rect)) return null;
            snapshot.Width = rect.Right - rect.Left;
            snapshot.Height = rect.Bottom - rect.Top;
            // Sizes outside 320x200 through 16384 in either dimension are rejected as implausible.
            if (snapshot.Width < 320 || snapshot.Height < 200 || snapshot.Width > 16384 || snapshot.Height > 16384) return null;
            // If the first switch did not happen, this call's return value is the original context
            // to restore. If it did happen, previous already holds the original.
            try { IntPtr physical = SetThreadDpiAwarenessContext(new IntPtr(-4)); if (previous == IntPtr.Zero) previous = physical; }
            catch (EntryPointNotFoundException) { }
            // The physical and outer sizes stay 0 when their calls fail; only the logical size is
            // mandatory.
            if (GetClientRect(handle, out rect)) { snapshot.PhysicalWidth = rect.Right - rect.Left; snapshot.PhysicalHeight = rect.Bottom - rect.Top; }
            if (GetWindowRect(handle, out rect)) { snapshot.OuterWidth = rect.Right - rect.Left; snapshot.OuterHeight = rect.Bottom - rect.Top; }
            return snapshot;
        }
        finally
        {
            // Restores the thread context even on early return or exception.
            if (previous != IntPtr.Zero) SetThreadDpiAwarenessContext(previous);
        }
    }
}
