// Offscreen render of the settings window at a monitor-size override, and the self-test for
// aspect labels, the supported resolution lists and the best-size recommendation.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

public static class DisplayPreview
{
    /// <summary>
    /// Builds a mode list as if the device-mode enumeration had reported it for a w by h monitor:
    /// every table size that fits in both dimensions, at 60 Hz, indexed in table order. For
    /// example, Raw(1920, 1080) keeps 800x600 up to 1920x1080 but drops 1600x1200, 1920x1200 and
    /// every wider size.
    /// </summary>
    private static List<MuDisplayMode> Raw(int w, int h)
    {
        var sizes = new List<int[]> { new[]{800,600}, new[]{1024,768}, new[]{1152,864}, new[]{1280,720}, new[]{1280,768},
            new[]{1280,800}, new[]{1280,960}, new[]{1280,1024}, new[]{1360,768}, new[]{1366,768}, new[]{1440,900},
            new[]{1600,900}, new[]{1600,1200}, new[]{1680,1050}, new[]{1920,1080}, new[]{1920,1200},
            new[]{2560,1080}, new[]{2560,1440}, new[]{3440,1440} };
        // The counter is captured by the Select lambda, so it numbers only the sizes that passed
        // the filter; ToList runs the query once, giving indexes 0 to n-1 with no gaps.
        int i = 0;
        return sizes.Where(s => s[0] <= w && s[1] <= h).Select(s => new MuDisplayMode
        { Index = i++, Width = s[0], Height = s[1], Frequency = 60 }).ToList();
    }

    /// <summary>
    /// Builds the seven sizes for config positions 0 to 6 from MuNativeConfigTable. Index is set to
    /// -1 and ConfigIndex to the table position, unlike Raw's modes, which carry a running index.
    /// </summary>
    private static List<MuDisplayMode> Native()
    {
        var list = new List<MuDisplayMode>();
        for (int i = 0; i < 7; i++)
        {
            int w, h;
            MuNativeConfigTable.TrySize(i, out w, out h);
            list.Add(new MuDisplayMode { Index = -1, ConfigIndex = i, Width = w, Height = h });
        }
        return list;
    }

    /// <summary>
    /// Runs the self-test. Each check appends a PASS or FAIL line to a log, and the log ends with a
    /// summary line and is written to display-test.txt in dir. It returns 0 only when every check
    /// passed, and 1 otherwise.
    /// </summary>
    public static int Test(string dir, string fixture = null)
    {
        Directory.CreateDirectory(dir);
        StringBuilder log = new StringBuilder();
        int pass = 0, fail = 0;
        // The closure updates the pass and fail counters captured from Test, so results from
        // DefaultTests, which receives this delegate, land in the same totals and the same log.
        Action<string, bool> check = delegate(string name, bool ok)
        {
            log.AppendLine((ok ? "PASS " : "FAIL ") + name);
            if (ok) { pass++; } else { fail++; }
        };
        // ---- pure pieces ---------------------------------------------------------------
        check("label 1280x720 16:9", MuAspect.Label(1280, 720) == "16:9");
        check("label 1920x1080 16:9", MuAspect.Label(1920, 1080) == "16:9");
        check("label 1366x768 16:9", MuAspect.Label(1366, 768) == "16:9");
        check("label 1440x900 16:10", MuAspect.Label(1440, 900) == "16:10");
        check("label 1280x800 16:10", MuAspect.Label(1280, 800) == "16:10");
        check("label 1920x1200 16:10", MuAspect.Label(1920, 1200) == "16:10");
        check("label 2560x1080 21:9", MuAspect.Label(2560, 1080) == "21:9");
        check("label 3440x1440 21:9", MuAspect.Label(3440, 1440) == "21:9");
        check("label 3840x1600 21:9", MuAspect.Label(3840, 1600) == "21:9");
        check("label 1024x768 4:3", MuAspect.Label(1024, 768) == "4:3");
        check("label 1280x960 4:3", MuAspect.Label(1280, 960) == "4:3");
        check("label 1280x1024 5:4", MuAspect.Label(1280, 1024) == "5:4");
        // The check expects null for a size that matches none of the named ratios.
        check("label odd size none", MuAspect.Label(1584, 861) == null);
        // The expected text pins the exact separators, spacing and multiplication sign, so any
        // change to the mode's ToString must update this string.
        var e16x10 = new MuDisplayMode { Width = 1440, Height = 900, Recommended = true };
        check("list text", e16x10.ToString() == "1440 × 900  ·  16:10  ·  Recommended");

        // The recommendation cases choose only among these native sizes, not Raw modes, so each
        // expected answer is one of them or "none".
        List<MuDisplayMode> n = Native();
        // Best turns Recommend's choice into a "WxH" string so each case compares one value; win
        // selects the windowed rule, and a null result becomes "none".
        Func<int, int, bool, string> Best = delegate(int w, int h, bool win)
        {
            MuDisplayMode m = MuAspect.Recommend(n, w, h, win);
            return m == null ? "none" : m.Width + "x" + m.Height;
        };
        check("1920x1080 windowed -> 1280x720 (16:9)", Best(1920, 1080, true) == "1280x720");
        check("1920x1080 fullscreen -> 1280x720", Best(1920, 1080, false) == "1280x720");
        check("2560x1440 -> 1280x720 (16:9)", Best(2560, 1440, true) == "1280x720");
        check("2560x1080 21:9 -> 1280x720 (16:9 family)", Best(2560, 1080, true) == "1280x720");
        check("3440x1440 21:9 -> 1280x720", Best(3440, 1440, false) == "1280x720");
        check("1920x1200 -> 1440x900 (16:10)", Best(1920, 1200, true) == "1440x900");
        check("1680x1050 -> 1440x900", Best(1680, 1050, true) == "1440x900");
        check("1440x900 fullscreen -> 1440x900", Best(1440, 900, false) == "1440x900");
        // Windowed mode loses room to the title bar: on a 1440x900 monitor, 1440x900 windowed is
        // not expected to fit, so the case expects the smaller 16:10 size 1280x800.
        check("1440x900 windowed -> 1280x800 (fits with title bar)", Best(1440, 900, true) == "1280x800");
        // With a 5:4 monitor the fullscreen case expects the largest native size that fits,
        // 1280x960, while the windowed case below expects 1280x800.
        check("1280x1024 5:4 fullscreen -> largest fit 1280x960", Best(1280, 1024, false) == "1280x960");
        check("1280x1024 windowed -> 1280x800", Best(1280, 1024, true) == "1280x800");
        // On 1366x768 windowed, 720 rows plus the title bar exceed 768, so the expected fallback
        // drops all the way to 800x600; fullscreen still expects 1280x720.
        check("1366x768 windowed -> 800x600 (720+bar does not fit)", Best(1366, 768, true) == "800x600");
        check("1366x768 fullscreen -> 1280x720", Best(1366, 768, false) == "1280x720");
        // The case expects Recommend to return null for a 640x480 monitor, which Best reports as
        // "none".
        check("tiny monitor -> none", Best(640, 480, true) == "none");

        // The supported-list check works under its own root folder inside dir.
        string root = Path.Combine(dir, "root");
        Directory.CreateDirectory(root);
        // The dropdown is native sizes only: the desktop list must stay the 7 classic MU
        // sizes regardless of what the device mode enumeration reports.
        List<string> offered = MuNativeDisplayCalibration.SupportedChoices(root, Raw(3440, 1440), false, true)
            .Select(m => m.Width + "x" + m.Height).Distinct().OrderBy(s => s).ToList();
        // Distinct and OrderBy make the count independent of duplicates and order. Exactly 7
        // distinct sizes are required, and none of the widescreen sizes that Raw(3440, 1440)
        // supplies may appear.
        check("desktop list = 7 native sizes only (no 1920x1080/2560x1080/3440x1440)", offered.Count == 7 &&
            !offered.Contains("1920x1080") && !offered.Contains("2560x1080") && !offered.Contains("3440x1440"));
        // The curated priority list still keeps the widescreen sizes Windows reports.
        var priority = MuDisplayModes.Curate(Raw(3440, 1440), -1, 60).Select(m => m.Width + "x" + m.Height).ToList();
        // The same Raw(3440, 1440) list passed through Curate must keep both ultrawide sizes, so
        // the check separates the curated list from the dropdown list.
        check("priority list keeps 2560x1080 and 3440x1440 when Windows reports them",
            priority.Contains("2560x1080") && priority.Contains("3440x1440"));

        // The first-launch default cases run only when a fixture is given.
        if (fixture != null) {
            DefaultTests(dir, fixture, check);
        }

        // The summary line reads, for example, "39/40 FAIL" when one of 40 checks failed, or
        // "40/40 PASS".
        log.AppendLine(pass + "/" + (pass + fail) + " " + (fail == 0 ? "PASS" : "FAIL"));
        File.WriteAllText(Path.Combine(dir, "display-test.txt"), log.ToString());
        return fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// In-memory IMuOptionRegistry. Read returns null for a name never written, and Write stores or
    /// overwrites a value. The public Values dictionary lets cases assert what was written, for
    /// example nothing at all when Values.Count is 0.
    /// </summary>
    private sealed class FakeRegistry : IMuOptionRegistry
    {
        public readonly Dictionary<string, int?> Values = new Dictionary<string, int?>();
        public int? Read(string n) { int? v; return Values.TryGetValue(n, out v) ? v : (int?)null; }
        public void Write(string n, int? v) { Values[n] = v; }
    }

    /// First-launch default proof against a copy of a captured config (the fixture).
    /// Every case works on its own copy; the shipped fixture is never written.
    /// A case-local cleanup may remove only that disposable copy's main.exe; the
    /// original shipped client is never a removal target.
    private static void DefaultTests(string dir, string fixture, Action<string, bool> check)
    {
        // Make builds a fresh default-<name> folder under dir, first deleting any folder of that
        // name already there. It copies main.exe and the two .empyrean files from the fixture and
        // writes the given text as LauncherOption.if; the fixture is only read.
        Func<string, string, string> Make = delegate(string name, string option)
        {
            string r = Path.Combine(dir, "default-" + name);
            if (Directory.Exists(r)) { Directory.Delete(r, true); }
            Directory.CreateDirectory(Path.Combine(r, ".empyrean"));
            File.Copy(Path.Combine(fixture, "main.exe"), Path.Combine(r, "main.exe"));
            foreach (string f in new[] { "installed.json", "game-options-template.if" })
            {
                File.Copy(Path.Combine(fixture, ".empyrean", f), Path.Combine(r, ".empyrean", f));
            }
            File.WriteAllText(Path.Combine(r, "LauncherOption.if"), option);
            return r;
        };
        // The template text is the baseline: cases that expect nothing written compare the option
        // file back to it, or to the same edited string, character for character.
        string template = File.ReadAllText(Path.Combine(fixture, ".empyrean", "game-options-template.if"));
        // The captured template is account-nameless; give one variant a saved account ID
        // so the case also proves the default keeps the ID line.
        string option1280 = template.Replace("ID:", "ID:Tester1");
        // Doc reparses the option file from disk on every call, so each assertion sees what
        // NativeDefault actually left in the file.
        Func<string, MuOptionDocument> Doc = delegate(string r)
        {
            return new MuOptionDocument(File.ReadAllBytes(Path.Combine(r, "LauncherOption.if")));
        };
        // Marker returns the display-default.json text, or an empty string when it is absent, so
        // the Contains checks simply fail instead of throwing.
        Func<string, string> Marker = delegate(string r)
        {
            string m = Path.Combine(r, ".empyrean", "display-default.json");
            return File.Exists(m) ? File.ReadAllText(m) : "";
        };
        // 16:10 desktop: the upgrade point is 1440x900 windowed, mapped exactly.
        string r10 = Make("1920x1200", option1280);
        var reg10 = new FakeRegistry();
        // The cases treat a true result as "applied". For a 1920x1200 monitor they expect a saved
        // preference of 1440x900 windowed, MU index 6 with WindowMode 1 in the file, and
        // FullScreenMode 0 in the registry.
        bool ok10 = DisplayPreferences.NativeDefault(r10, reg10, Raw(1920, 1200), 1920, 1200);
        DisplayPreference s10 = DisplayPreferences.ReadSaved(r10);
        check("default 16:10 monitor: applied 1440x900 windowed",
            ok10 && s10 != null && s10.Width == 1440 && s10.Height == 900 && s10.Windowed);
        check("default wrote MU index 6 to file and registry", Doc(r10).DesktopIndex == 6 &&
            Doc(r10).WindowMode == 1 && reg10.Read("DisplayDeviceModeIndex") == 6 && reg10.Read("FullScreenMode") == 0);
        check("default kept the saved account ID line", Doc(r10).AccountId == "Tester1");
        check("default marker says applied", Marker(r10).Contains("\"Outcome\":\"applied\""));
        // ...and never again: the second launch is a no-op.
        byte[] stamp = File.ReadAllBytes(Path.Combine(r10, "LauncherOption.if"));
        check("default runs only once", !DisplayPreferences.NativeDefault(r10, reg10, Raw(1920, 1200), 1920, 1200)
            && File.ReadAllBytes(Path.Combine(r10, "LauncherOption.if")).SequenceEqual(stamp));
        // 16:9 desktop: shipped 1280x720 is already best, nothing written.
        string r169 = Make("1920x1080", template);
        var reg169 = new FakeRegistry();
        bool ok169 = DisplayPreferences.NativeDefault(r169, reg169, Raw(1920, 1080), 1920, 1080);
        // The already-best case requires all of the following: a false result, no saved
        // preference, unchanged file text, no registry writes at all, and an already-best marker.
        check("default 16:9 monitor keeps shipped 1280x720 (already best)", !ok169 &&
            DisplayPreferences.ReadSaved(r169) == null && File.ReadAllText(Path.Combine(r169, "LauncherOption.if")) == template
            && reg169.Values.Count == 0 && Marker(r169).Contains("already-best"));
        // 21:9 desktop: same conclusion — no client 21:9 index exists, 16:9 is right.
        string r219 = Make("2560x1080", template);
        bool ok219 = DisplayPreferences.NativeDefault(r219, new FakeRegistry(), Raw(2560, 1080), 2560, 1080);
        check("default 21:9 monitor keeps 1280x720 (16:9, no 21:9 client index)", !ok219
            && File.ReadAllText(Path.Combine(r219, "LauncherOption.if")) == template && Marker(r219).Contains("already-best"));
        // A player who edited any setting is never overridden.
        string ruser = Make("player-edit", template.Replace("DevModeIndex:3", "DevModeIndex:5"));
        bool okUser = DisplayPreferences.NativeDefault(ruser, new FakeRegistry(), Raw(1920, 1200), 1920, 1200);
        check("default never overrides a player/IGCN choice", !okUser
            && File.ReadAllText(Path.Combine(ruser, "LauncherOption.if")) == template.Replace("DevModeIndex:3", "DevModeIndex:5")
            && Marker(ruser).Contains("player-settings-kept"));
        // The same rule applies to the window mode alone: WindowMode 1 changed to 0 must also
        // yield player-settings-kept.
        string ruser2 = Make("fullscreen-edit", template.Replace("WindowMode:1", "WindowMode:0"));
        check("default keeps a changed window mode", !DisplayPreferences.NativeDefault(ruser2, new FakeRegistry(), Raw(1920, 1200), 1920, 1200)
            && Marker(ruser2).Contains("player-settings-kept"));
        // Cleanup is case-local: delete only the disposable copies.
        string[] cleanup = new[] { r10, r169, r219, ruser, ruser2 };
        // Only main.exe is removed from each case folder; the folders and their other files stay
        // on disk. A failed delete is ignored so the remaining copies are still attempted.
        foreach (string item in cleanup)
        {
            try { File.Delete(Path.Combine(item, "main.exe")); }
            catch { }
        }
    }

    /// <summary>
    /// Renders the settings window offscreen as if the monitor were w by h. It saves a closed
    /// capture, a capture with the desktop-size dropdown drawn open, and a text dump of the
    /// dropdown items. The steps run as nested idle-priority callbacks after Loaded, and the last
    /// one closes the window, which ends the run.
    /// </summary>
    public static int Render(string dir, string name, int w, int h, bool windowedMode)
    {
        Directory.CreateDirectory(dir);
        string root = Path.Combine(dir, "root-" + name); Directory.CreateDirectory(root);
        // MonitorOverride is a static setting assigned before the window is built; nothing in this
        // method resets it.
        GameSettingsWindow.MonitorOverride = delegate() { return Tuple.Create(w, h); };
        Application app = new Application();
        // The last delegate supplies Raw(w, h) as the enumerated modes, whatever its remote
        // argument; the two other delegates always return false.
        GameSettingsWindow window = new GameSettingsWindow(null, root, true, null, delegate() { return false; }, delegate() { return false; }, delegate(bool remote) { return Raw(w, h); });
        window.Loaded += delegate
        {
            // Each step is queued at ApplicationIdle so the dispatcher first finishes the layout
            // and render work from the previous change. Selecting the mode, opening the dropdown
            // and capturing each depend on that order.
            window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate
            {
                List<RadioButton> modes = FindAll<RadioButton>(window).ToList();
                // The window's first two radio buttons are the display mode (the companion-corner
                // pair follows them); the first is taken as windowed, the second as fullscreen.
                if (modes.Count >= 2)
                {
                    modes[windowedMode ? 0 : 1].IsChecked = true;
                }
                window.UpdateLayout();
                // Capture the window with the desktop-size dropdown closed, then again with it open.
                window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate
                {
                    // The first ComboBox in visual-tree order is taken; First throws if the window
                    // has none.
                    ComboBox combo = FindAll<ComboBox>(window).First();
                    RenderTargetBitmap closed = Snap(window);
                    // Dropdowns are separate top-level windows: RenderTargetBitmap of the
                    // owner shows nothing of them. Draw the popup's own visuals into the
                    // same capture at its placement position.
                    combo.IsDropDownOpen = true;
                    combo.UpdateLayout();
                    window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate
                    {
                        // PART_Popup is the named popup part of the ComboBox template. The casts
                        // assume that part exists and that its Child is a FrameworkElement.
                        Popup popup = (Popup)combo.Template.FindName("PART_Popup", combo);
                        FrameworkElement list = (FrameworkElement)popup.Child;
                        list.UpdateLayout();
                        RenderTargetBitmap open = Snap(list);
                        // The popup position is approximated as just under the combo, 2 units
                        // below its bottom edge, expressed in window coordinates.
                        Point p = combo.TranslatePoint(new Point(0, combo.ActualHeight + 2), window);
                        int cw = (int)Math.Ceiling(window.ActualWidth);
                        // The composite grows to fit the popup. For example, a 600-high window
                        // with the popup top at 400 and a 300-pixel list gives max(600, 400 + 300
                        // + 8) = 708.
                        int ch = (int)Math.Max(Math.Ceiling(window.ActualHeight), p.Y + open.PixelHeight + 8);
                        DrawingVisual compose = new DrawingVisual();
                        using (DrawingContext dc = compose.RenderOpen())
                        {
                            // The background is filled first, so any area the window capture does
                            // not cover, such as below the window when the popup extends past it,
                            // is not left transparent.
                            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(6, 8, 16)), null, new System.Windows.Rect(0, 0, cw, ch));
                            dc.DrawImage(closed, new System.Windows.Rect(0, 0, closed.PixelWidth, closed.PixelHeight));
                            dc.DrawImage(open, new System.Windows.Rect(p.X, p.Y, open.PixelWidth, open.PixelHeight));
                        }
                        RenderTargetBitmap comp = new RenderTargetBitmap(cw, ch, 96, 96, PixelFormats.Pbgra32);
                        comp.Render(compose);
                        // The closed capture is saved alone, and the composite is saved with the
                        // -open suffix. The text file records the monitor, the mode, the selected
                        // item and each item's ToString.
                        Save(closed, Path.Combine(dir, "settings-" + name + ".png"));
                        Save(comp, Path.Combine(dir, "settings-" + name + "-open.png"));
                        string items = string.Join(" | ", combo.Items.Cast<object>().Select(x => x.ToString()).ToArray());
                        File.WriteAllText(Path.Combine(dir, "settings-" + name + ".txt"),
                            "monitor " + w + "x" + h + (windowedMode ? " windowed" : " fullscreen") + "\r\nselected: " + combo.SelectedItem + "\r\nitems: " + items + "\r\n");
                        combo.IsDropDownOpen = false;
                        // Closing the only window ends app.Run under the default shutdown mode, so
                        // Render can return.
                        window.Close();
                    }));
                }));
            }));
        };
        // Render blocks here until the window closes. WPF allows only one Application per
        // AppDomain, so Render can run once per process.
        app.Run(window);
        return 0;
    }

    /// <summary>
    /// The bitmap size is rounded up to whole pixels at 96 DPI, so one device-independent unit maps
    /// to one pixel.
    /// </summary>
    private static RenderTargetBitmap Snap(FrameworkElement e)
    {
        RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(e.ActualWidth), (int)Math.Ceiling(e.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(e);
        return bitmap;
    }

    private static void Save(BitmapSource b, string path)
    {
        PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(b));
        using (FileStream output = File.Create(path)) { encoder.Save(output); }
    }

    /// <summary>
    /// Lazy depth-first, pre-order walk of the visual tree: each child is yielded before its
    /// descendants. That order decides which ComboBox is first and which RadioButtons take indexes
    /// 0 and 1.
    /// </summary>
    private static IEnumerable<T> FindAll<T>(DependencyObject d) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(d, i);
            if (child is T) { yield return (T)child; }
            foreach (T nested in FindAll<T>(child)) { yield return nested; }
        }
    }
}

// --------------------------------------------------------------------------- companion prefs
// Local-only preferences for the resizable companion window (dock side, always-on-top,
// monitor choice). File-backed in the install's .empyrean folder.
public sealed class CompanionPrefs
{
    /// <summary>
    /// The path is relative to the install root and is resolved through Engine.Safe by both Read
    /// and Save.
    /// </summary>
    public const string FileName = ".empyrean/companion.json";

    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public int Schema = 1;
    public string Side;
    /// <summary>
    /// Fields absent from the JSON keep these initial values after deserializing, so a file without
    /// TopMost reads as true.
    /// </summary>
    public bool TopMost = true;
    public string Monitor;

    /// <summary>
    /// The event is static, so every subscriber is notified after any Save, whatever root was used.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Read returns defaults for a missing file, a file over 4096 bytes, a null result or any
    /// exception. An unknown Side becomes null, and a Monitor over 64 characters becomes null.
    /// </summary>
    public static CompanionPrefs Read(string root)
    {
        try
        {
            string path = Engine.Safe(root, FileName, true);
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) { return new CompanionPrefs(); }
            CompanionPrefs prefs = Json.Deserialize<CompanionPrefs>(File.ReadAllText(path));
            if (prefs == null) { return new CompanionPrefs(); }
            if (prefs.Side != "left" && prefs.Side != "right") { prefs.Side = null; }
            if (prefs.Monitor != null && prefs.Monitor.Length > 64) { prefs.Monitor = null; }
            return prefs;
        }
        catch { return new CompanionPrefs(); }
    }

    public static void Save(string root, CompanionPrefs prefs)
    {
        try
        {
            Engine.State(root);
            // Always writes Schema 1 and exactly these four fields, whatever Schema the passed
            // object holds.
            Engine.Atomic(Engine.Safe(root, FileName, true),
                Json.Serialize(new { Schema = 1, Side = prefs.Side, TopMost = prefs.TopMost, Monitor = prefs.Monitor }));
        }
        catch { }
        // Changed is raised even when the write failed. The handler is copied to a local first, so
        // an unsubscribe between the null test and the call cannot make it invoke null.
        Action handler = Changed;
        if (handler != null) { handler(); }
    }
}
