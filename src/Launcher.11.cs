/*
 * Builds and drives the launcher's dashboard and its desktop companion window. Dashboard wires the
 * window chrome and a render closure that rebuilds the navigation tiles and the current page from
 * dashPage when a tile is clicked or dashClock ticks. CompanionWindow does the same through a
 * layout closure that rebuilds the whole framed window tree; it publishes that closure as
 * compRelayout and, behind the HoldLayout check, as dashRender. LoadDashEvents and LoadDashRoster
 * fill shared fields from fixtures, the network or the account client, then call dashRender if it
 * is set so the registered view redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

/// <summary>The launcher window — start, end, and maintain the MUnity loop.</summary>
public partial class Launcher : Window
{
    // ── dashboard navigation ──

    void Dashboard(Window window, UIElement dragArea, System.Windows.Controls.Panel chrome, Func<string, string, Action, System.Windows.Controls.Button> icon,
        System.Windows.Controls.Button settingsButton, TextBlock titleText, TextBlock sub, System.Windows.Controls.Primitives.UniformGrid nav)
    {
        // DragMove can throw when the button is no longer pressed, so any failure is swallowed and
        // the click simply does nothing.
        dragArea.MouseLeftButtonDown += (o, e) => { try { window.DragMove(); } catch { } };
        chrome.Children.Add(icon("—", "MINIMIZE", () => window.WindowState = WindowState.Minimized));
        chrome.Children.Add(icon("✕", "CLOSE", () => window.Close()));
        Action openSettings = delegate {
            // Settings opens only from the companion window or in RenderOnly mode; otherwise the
            // click is ignored. Closing first, then restoring and activating the launcher, hands
            // focus back to the main window before its Settings page is shown.
            if (!ReferenceEquals(companion, window) && !RenderOnly) return;
            window.Close(); WindowState = WindowState.Normal; Show(); Activate(); Settings();
        };
        settingsButton.Click += (o, e) => openSettings();
        // Declared as null first so the tile handlers inside the delegate can call render
        // recursively after changing dashPage.
        Action render = null;
        render = delegate {
            nav.Children.Clear();
            nav.Children.Add(Tile("HOME", GHome, dashPage == "home", delegate { dashPage = "home"; render(); }));
            nav.Children.Add(Tile("HEROES", GHero, dashPage == "heroes", delegate { dashPage = "heroes"; render(); }));
            nav.Children.Add(Tile("EVENTS", GCal, dashPage == "events", delegate { dashPage = "events"; render(); }));
            nav.Children.Add(Tile("SETTINGS", GGear, false, openSettings));
            // Any dashPage value other than "events" or "heroes" falls through to the home title
            // and HomePage below.
            titleText.Text = Spaced(dashPage == "events" ? "EVENT SCHEDULE" : dashPage == "heroes" ? "HEROES" : "DESKTOP COMPANION");
            sub.Text = Spaced(SubLine());

            // A WPF element can have only one parent, so these shared elements are detached before
            // the old page is cleared; the newly built page may then add them again without an
            // exception.
            if (companionStatus.Parent != null) ((System.Windows.Controls.Panel)companionStatus.Parent).Children.Remove(companionStatus);
            if (companionSettings.Parent != null) ((System.Windows.Controls.Panel)companionSettings.Parent).Children.Remove(companionSettings);
            dashHost.Children.Clear();
            try { dashHost.Children.Add(dashPage == "events" ? EventsPage() : dashPage == "heroes" ? HeroesPage() : HomePage()); }
            catch (Exception ex) {
                // The exception is appended to a temp-file log only in RenderOnly mode. In every
                // mode the failing page is replaced by a plate, so a faulty page never takes down
                // the whole window.
                if (RenderOnly) { try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "empyrean-dashboard-error.txt"), ex + "\n"); } catch { } }
                dashHost.Children.Add(Plate(DT("Something went wrong showing this page.", 12, DMut, false, 0), 12));
            }
        };
        int tick = 0;
        dashClock.Tick += (o, e) => {
            tick++;
            // The heroes page is not rebuilt on ticks and stays as built until a tile click or
            // another render.
            if (dashPage != "heroes") render();
            // Every 300th tick (300, 600, ...) refreshes both the events and roster data, which
            // redraw afterwards through dashRender.
            if (tick % 300 == 0) { LoadDashEvents(); LoadDashRoster(); }
        };
    }

    async void LoadDashEvents()
    {
        string cache;
        // Engine.State may throw, so the cache falls back to a file in the system temp folder.
        try { cache = Path.Combine(Engine.State(root), "events-cache.json"); }
        catch { cache = Path.Combine(Path.GetTempPath(), "empyrean-events-cache.json"); }
        string fixture = DashFixture("events.json");
        string r = null;
        Exception error = null;
        try {
            // Offline is simulated only when RenderOnly is set and EMPYREAN_DASHBOARD_OFFLINE is
            // exactly "1".
            if (RenderOnly && Environment.GetEnvironmentVariable("EMPYREAN_DASHBOARD_OFFLINE") == "1") throw new Exception("simulated offline");
            // A local fixture file, when DashFixture finds one, replaces the network request
            // entirely.
            r = fixture != null ? File.ReadAllText(fixture) : await dashHttp.GetStringAsync("https://launcher-api.example/api/events");
        }
        catch (Exception ex) { error = ex; }
        // The fetch outcome is handed to EventSchedule.Load as a source delegate that rethrows the
        // captured fetch error, or a generic "offline" error when none was recorded. Load runs on
        // a pool thread; the await resumes on the UI thread before dashEvents is used.
        dashEvents = await Task.Run(() => EventSchedule.Load(delegate {
            if (r == null) throw error ?? new Exception("offline");
            return r;
        }, cache));
        if (dashRender != null) dashRender();
    }

    async void LoadDashRoster()
    {
        // When signed in, the account refresh takes over, and this method returns without calling
        // dashRender itself.
        if (SignedInAs != null) { await RefreshCompanionAccount(false); return; }
        string fixture = DashFixture("characters.json");
        try {
            if (fixture != null) dashRoster = Engine.Json.Deserialize<CharacterRoster>(File.ReadAllText(fixture));
            else if (accountClient.Username != null) {
                dashRoster = await accountClient.Characters();
                dashRosterNote = null;
                if (dashRoster != null && dashRoster.characters != null)
                    MuFrame.RememberClasses(root, dashRoster.characters.Select(x => new KeyValuePair<string, string>(x.name, x.className)));
                await LoadDashLive();
            }
            else { dashRoster = null; dashRosterNote = null; }
        }
        catch (UnauthorizedAccessException ex) { dashRoster = null; dashRosterNote = ex.Message; SessionExpired(); }
        catch (Exception ex) { dashRosterNote = dashRoster == null ? ex.Message : null; }
        if (dashRender != null) dashRender();
    }

    void CompanionWindow(Window window)
    {
        // Unlike the dashboard version, this opens Settings unconditionally, since it is always
        // the companion.
        Action openSettings = delegate { window.Close(); WindowState = WindowState.Normal; Show(); Activate(); Settings(); };
        companionSettings.Click += delegate { openSettings(); };
        Action layout = null;
        layout = delegate {
                    // The shared status, settings and frame-note elements are detached first because
                    // every layout pass builds a fresh tree, and the views may re-add them.
                    if (companionSettings.Parent != null) ((System.Windows.Controls.Panel)companionSettings.Parent).Children.Remove(companionSettings);
                    if (companionFrameNote.Parent != null) ((System.Windows.Controls.Panel)companionFrameNote.Parent).Children.Remove(companionFrameNote);
                    if (companionStatus.Parent != null) ((System.Windows.Controls.Panel)companionStatus.Parent).Children.Remove(companionStatus);
                    // Sizes for the compact and extended views. Height also depends on whether the
                    // main hero has vitals: compact is 286 with vitals, else 244; extended is 780,
                    // else 720.
                    bool c = compCompact;
                    double width = c ? 250 : 440;
                    double height = c ? (HasVitals(MainHero()) ? 286 : 244) : (HasVitals(MainHero()) ? 780 : 720);
                    double edge = 12, tail = c ? 46 : 80, square = c ? 250 : 432;
                    UIElement content = c ? (UIElement)CompactView(window, openSettings, layout) : ExtendedView(window, openSettings, layout);
                    if (c) {
                        // Measuring at 245 wide, which is 250 minus the 2.5 padding on each side,
                        // with unlimited height gives the content's natural height. The +5 adds
                        // that padding back, so the frame grows to fit but never shrinks below the
                        // preset.
                        content.Measure(new Size(width - 5, double.PositiveInfinity));
                        height = Math.Max(height, Math.Ceiling(content.DesiredSize.Height) + 5);
                    } else if (dashPage == "home" && compClients.Count >= 2)
                        height += ClientListHeight() + 24;
                    // The canvas adds 12 on each side for the glow and reserves the tail strip
                    // above the frame. For example, compact at 244 high gives a canvas 274 by 306
                    // (46+244+16).
                    var part = new System.Windows.Controls.Canvas { Width = width + edge * 2, Height = tail + height + 16 };
                    var charm = new Border {
                        Width = width, Height = height, CornerRadius = new CornerRadius(c ? 22 : 30),
                        Padding = new Thickness(c ? 2.5 : 3),
                        Background = new LinearGradientBrush(new GradientStopCollection{
                            new GradientStop(Color.FromRgb(0xF4, 0xEC, 0xFF), 0), new GradientStop(Color.FromRgb(0x9D, 0x84, 0xE6), 0.18),
                            new GradientStop(Color.FromRgb(0x3B, 0x2D, 0x7A), 0.45), new GradientStop(Color.FromRgb(0x7F, 0x63, 0xD8), 0.75),
                            new GradientStop(Color.FromRgb(0xE7, 0xDC, 0xFF), 1) }, new Point(0, 0), new Point(1, 1)),
                        Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(0x8C, 0x6F, 0xE0), BlurRadius = 24, ShadowDepth = 0, Opacity = 0.55 }
                    };
                    System.Windows.Controls.Canvas.SetLeft(charm, edge); System.Windows.Controls.Canvas.SetTop(charm, tail); part.Children.Add(charm);
                    // Inner radii of 19.5 and 27 are the outer 22 and 30 minus the 2.5 and 3
                    // padding, so the inner corners sit flush inside the outer frame.
                    var layer = new Border { // the designed gradient world, clipped to the window's own corners
                        CornerRadius = new CornerRadius(c ? 19.5 : 27), ClipToBounds = true,
                        Background = new LinearGradientBrush(new GradientStopCollection{
                            new GradientStop(Color.FromRgb(0x1D, 0x25, 0x58), 0), new GradientStop(Color.FromRgb(0x12, 0x18, 0x42), 0.25),
                            new GradientStop(Color.FromRgb(0x0A, 0x0E, 0x28), 0.6), new GradientStop(Color.FromRgb(0x08, 0x0B, 0x20), 1) }, 90)
                    };
                    charm.Child = layer;
                    var root = new System.Windows.Controls.Grid();
                    layer.Child = root;
                    root.MouseLeftButtonDown += (o, e) => {
                // Only clicks on the grid's own background start a drag, so buttons and page
                // content keep their clicks.
                if (e.OriginalSource == root) DragAndSnap(window);
            };
                    root.Children.Add(content);
                    var chrome = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, c ? 8 : 14, c ? 12 : 20, 0) };
                    Func<string, string, Action, System.Windows.Controls.Button> icon = (g, name, act) => {
                        var b = new System.Windows.Controls.Button { Content = g, Width = c ? 22 : 28, Height = c ? 20 : 24, FontSize = c ? 12 : 15, Foreground = System.Windows.Media.Brushes.White,
                            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
                        // The template replaces the default button look with a transparent border
                        // around the glyph. It is parsed anew for each button on every layout
                        // pass.
                        b.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='Transparent'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");
                        b.Click += (o, e) => act(); System.Windows.Automation.AutomationProperties.SetName(b, name); return b;
                    };
                    // Label and action are fixed from compPrefs.Side at the time of this layout
                    // pass, so they read correctly only until the next relayout.
                    System.Windows.Controls.Button flip = icon("⇆", "MOVE COMPANION TO THE " + (compPrefs.Side == "left" ? "RIGHT" : "LEFT") + " CORNER", () => SetCompanionSide(window, compPrefs.Side == "left" ? "right" : "left"));
                    flip.ToolTip = "Move to the " + (compPrefs.Side == "left" ? "right" : "left") + " corner"; flip.FontSize = c ? 13 : 16;
                    chrome.Children.Add(flip);
                    chrome.Children.Add(icon("—", "MINIMIZE COMPANION", () => window.WindowState = WindowState.Minimized));
                    chrome.Children.Add(new Border { Width = 1, Height = 14, Margin = new Thickness(4, 0, 4, 0), Background = B(DRim, 70) });
                    chrome.Children.Add(icon("✕", "CLOSE COMPANION", () => window.Close()));
                    root.Children.Add(chrome);
                    var dragon = Art("DashDragonFull", square, square * 260.0 / 860.0, Stretch.Uniform);
                    dragon.IsHitTestVisible = false;
                    System.Windows.Controls.Canvas.SetLeft(dragon, edge - 2);
                    // The art is square*260/860 tall: about 75.6 in compact and 130.6 in extended.
                    // Placing its top at tail+3 minus 65.5% of that height (46+3-49.5 ≈ -0.5 in
                    // compact) makes it overhang the frame's top edge from the tail strip.
                    System.Windows.Controls.Canvas.SetTop(dragon, tail + 3 - square * 260.0 / 860.0 * 0.655); part.Children.Add(dragon);
                    // A transparent drag target over the tail strip, 60% of the art's width.
                    // Clicks pass through the art to it because the art is not hit-testable.
                    var handle = new Border { Width = square * 0.6, Height = tail, Background = System.Windows.Media.Brushes.Transparent };
                    handle.MouseLeftButtonDown += (o, e) => DragAndSnap(window);
                    System.Windows.Controls.Canvas.SetLeft(handle, edge); part.Children.Add(handle);
                    window.Content = part;
                };
        // Every redraw of the companion, from here or from the launcher's flows, goes through this
        // layout, which lays out the window once now so it has content when shown. Data refreshes
        // (dashRender) leave a held login or register page alone.
        compRelayout = layout;
        // layout() then runs once immediately so the window has content before it is shown.
        dashRender = delegate { if (!HoldLayout) layout(); };
        layout();
        int tick = 0;
        dashClock.Tick += (o, e) => {
            tick++;
            // The extended heroes page is not rebuilt on ticks; compact mode is rebuilt on every
            // tick.
            if (compCompact || dashPage == "home" || dashPage == "events") layout();
            if (tick % 300 == 0) LoadDashEvents();
            // Every 30th tick, while signed in, the account is refreshed without awaiting it.
            if (tick % 30 == 0 && SignedInAs != null) RefreshCompanionAccount(false);
        };
        var compScan = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // after the Settings tab may have changed them
        Action prefsChanged = delegate { window.Dispatcher.BeginInvoke(new Action(delegate { compPrefs = CompanionPrefs.Read(root); layout(); DockCompanion(window); })); };
        // Docking is queued at Background priority, so it runs after pending layout and render
        // work.
        EventHandler display = delegate { window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { DockCompanion(window); })); };
        // Only desktop-category preference changes, such as work-area changes, trigger redocking.
        UserPreferenceChangedEventHandler pref = (o, e) => { if (e.Category == UserPreferenceCategory.Desktop) display(o, e); };
        // cq holds the polls and the start-up: it docks, starts the timers, loads events, restores
        // the session and subscribes the three handlers above once, on Loaded.
        var q = new cq { aeu = this, window = window, layout = layout, compScan = compScan, prefsChanged = prefsChanged, display = display, pref = pref };
        compPoll.Tick += delegate { q.PollDash(); };
        compScan.Tick += delegate { q.ScanTick(); };
        window.Loaded += delegate { q.StartCompanion(); };
        // This window's own timers: by Closed the fields may already hold a newer companion's.
        System.Windows.Threading.DispatcherTimer clock = dashClock, poll = compPoll;
        // Each size change is followed by a re-dock at Background priority, once the new size has
        // been laid out.
        window.SizeChanged += delegate { window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { KeepDocked(window); })); };
        window.Closed += delegate {
            clock.Stop(); poll.Stop(); compScan.Stop();
            // SystemEvents and CompanionPrefs.Changed are static events. Unsubscribing here stops
            // them from keeping this closed window alive and from calling into it.
            CompanionPrefs.Changed -= prefsChanged;
            SystemEvents.DisplaySettingsChanged -= display;
            SystemEvents.UserPreferenceChanged -= pref;
        };
    }
}
