/*
 * Builds the launcher's companion overlay window and the default compact view inside it.
 * BuildCompanion2 reads the prefs, scans for running game clients and creates a borderless window.
 * It also creates the shared status, settings and frame-note elements and two dispatcher timers,
 * then passes the window to CompanionWindow. CompactView stacks the hero card, vitals, client
 * list, next-event row, icon buttons and sign-in line. Its buttons change compCompact and dashPage
 * and then call the layout action, which rebuilds the view. Shared fields such as compClients,
 * compSelected, dashPage and compCompact are read by every builder here.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

public partial class Launcher : Window
{
    // "In the game" = this account has a character online: detected live in the game
    // client, or (client still starting up) the launcher's own account roster.
    bool OnlineNow()
    {
        // The checks run in order and the first true wins: a character detected in the client,
        // then a game process that has not exited, then the account roster.
        if (LocalInWorld()) return true;
        // Any exception from the process check is swallowed, so the roster lines below decide
        // instead.
        try { if (game != null && !game.HasExited) return true; } catch { }
        // With no roster loaded this returns false; if the character array is null, only
        // accountOnline counts.
        return dashRoster != null && (dashRoster.accountOnline
            || (dashRoster.characters != null &&
                Array.Exists(dashRoster.characters, c => c.onlineStatus == "online")));
    }

    /// <summary>
    /// Creates and wires the companion window but does not show it; the caller must show it.
    /// </summary>
    Window BuildCompanion2()
    {
        // Prefs are read before the window is created so that Topmost can take its value from
        // them, and ScanClients fills compClients before any view reads it.
        compPrefs = CompanionPrefs.Read(root);
        ScanClients();
        // With no side chosen yet, the window is forced into compact mode, where CompactView puts
        // the side prompt at the top.
        if (!HasSide) compCompact = true;           // first use: show the default view

        // The window starts far off screen at -32000 and sizes itself to its content, so its size
        // follows whichever view is built into it.
        var w = new Window
        {
            ShowActivated = false, Title = "EmpyreanMU Companion",
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize, Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -32000, Top = -32000,
            Topmost = compPrefs.TopMost,
            ShowInTaskbar = true,
            SizeToContent = SizeToContent.WidthAndHeight
        };
        // In render-only mode, environment variables can override the view. Only "extended",
        // "events"/"heroes" and a non-empty note are applied; any other value keeps the defaults.
        if (RenderOnly)
        {
            string m = Environment.GetEnvironmentVariable("WELNENOR_DASHBOARD_MODE");
            if (m == "extended") compCompact = false;
            string p = Environment.GetEnvironmentVariable("WELNENOR_DASHBOARD_PAGE");
            if (p == "events" || p == "heroes") dashPage = p;
            string fn = Environment.GetEnvironmentVariable("WELNENOR_FRAME_NOTE_PREVIEW");
            if (!string.IsNullOrEmpty(fn)) frameNote = fn;
        }

        // ShowCompanion writes the start-up messages here (window size, the wait notice); the views
        // show it above the DISPLAY SETTINGS button once it has text.
        companionStatus = new TextBlock { Text = "", FontFamily = new FontFamily("Segoe UI"), FontSize = 10.5, TextWrapping = TextWrapping.Wrap,
            Foreground = B(DTeal), TextAlignment = TextAlignment.Center, Margin = new Thickness(8, 8, 8, 0) };
        companionSettings = new Button
        {
            Content = "DISPLAY SETTINGS", Height = 24, Padding = new Thickness(10, 0, 10, 0),
            FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 10.5,
            Foreground = Brushes.White, Background = B(Color.FromRgb(20, 40, 58)),
            BorderBrush = Brushes.Turquoise, BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
            Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The automation name differs from the visible caption, so screen readers announce where
        // the button leads.
        companionSettings.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
            "Return to launcher settings");
        // Visibility is decided once, at creation, from frameNote; a null note shows as empty
        // text.
        companionFrameNote = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"), FontSize = 10, TextWrapping = TextWrapping.Wrap,
            Foreground = B(Color.FromRgb(232, 194, 122)), TextAlignment = TextAlignment.Center,
            Margin = new Thickness(8, 6, 8, 0),
            Visibility = string.IsNullOrEmpty(frameNote)
                ? Visibility.Collapsed : Visibility.Visible,
            Text = frameNote ?? ""
        };

        dashClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // tick is captured by the closure, so each built window keeps its own count, and the first
        // redraw falls on the 15th tick.
        int tick = 0;
        dashClock.Tick += delegate {
            // This one-second timer redraws only every 15th tick, so about every 15 seconds, and not
            // while the login or register page holds typed input. Between those, the countdown
            // text stays as last built.
            if (++tick % 15 == 0) { ScanClients(); if (!HoldLayout) compRelayout(); }
        };

        // Slower five-second timer: it rescans clients on every tick and relayouts when the window
        // is visible, not being dragged and not holding typed input.
        compPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        int polls = 0;
        compPoll.Tick += delegate {
            // Poll runs on every 15th five-second tick, so about every 75 seconds; it gets a null
            // sender.
            if (++polls % 15 == 0) Poll(null, EventArgs.Empty);
            ScanClients();
            if (companion != null && companion.IsVisible && !compDragging && !HoldLayout)
                compRelayout();
        };
        // WS_MINIMIZEBOX goes on the HWND once it exists. The layout (compact or extended), the
        // DISPLAY SETTINGS action, the scan, polls, docking and the prefs/display hooks, with their
        // removal on Closed, are CompanionWindow's.
        w.Loaded += delegate { StyleCompanion(w); };
        // Loaded is subscribed before CompanionWindow runs, so the styling still applies when the
        // window loads later.
        CompanionWindow(w);
        return w;
    }

    bool HoldLayout
    {
        // True only in extended mode on the login or register page. For example, compCompact false
        // with dashPage "login" gives true, and both timers skip their rebuild.
        get { return !compCompact && (dashPage == "login" || dashPage == "register"); }
    }

    /// <summary>
    /// DragMove blocks until the mouse is released; compDragging stays set meanwhile so the poll
    /// timer does not relayout mid-drag.
    /// </summary>
    void DragAndSnap(Window w)
    {
        compDragging = true;
        // If DragMove throws, the flag is cleared and the window is not snapped.
        try { w.DragMove(); }
        catch { compDragging = false; return; }
        compDragging = false;
        SnapCompanion(w);
    }

    /// <summary>
    /// Returns 0 below two clients, matching CompactView, which adds the list only at two or more.
    /// Three clients give 30 + 24·3 = 102; six give 30 + 24·4 + 16 = 142, the extra 16 being the
    /// "+N more" line.
    /// </summary>
    double ClientListHeight()
    {
        int count = compClients.Count;
        return count < 2 ? 0 : 30 + 24 * Math.Min(count, 4) + (count > 4 ? 16 : 0);
    }

    /// <summary>
    /// Rounded clickable pill: its border turns white while hovered, it runs act on left-button
    /// release, and it carries a spoken name separate from its glyph text.
    /// </summary>
    UIElement Pill(string text,string name,Action act){var t=DT(text,11,DTxt,false);t.FontWeight=FontWeights.SemiBold;t.HorizontalAlignment=HorizontalAlignment.Center;
     t.VerticalAlignment=VerticalAlignment.Center;var p=new Border{Height=28,CornerRadius=new CornerRadius(9),Margin=new Thickness(3,0,3,0),BorderThickness=new Thickness(1),
     BorderBrush=B(DTeal,200),Cursor=Cursors.Hand,Child=t,Background=new LinearGradientBrush(Color.FromArgb(150,24,74,92),Color.FromArgb(190,12,30,52),90),
     Effect=new DropShadowEffect{Color=DTeal,BlurRadius=8,ShadowDepth=0,Opacity=0.3}};p.MouseEnter+=delegate{p.BorderBrush=B(Colors.White,230);};
     p.MouseLeave+=delegate{p.BorderBrush=B(DTeal,200);};p.MouseLeftButtonUp+=delegate{act();};System.Windows.Automation.AutomationProperties.SetName(p,name);return p;}
    /// <summary>
    /// A plated prompt whose two pills call SetCompanionSide with "left" or "right" for the given
    /// window.
    /// </summary>
    UIElement SidePrompt(Window window){var s=new StackPanel();var t=DT("Where should your companion sit?",12,DTxt,true);t.TextWrapping=TextWrapping.Wrap;s.Children.Add(t);
     var g=new UniformGrid{Columns=2,Margin=new Thickness(-3,7,-3,0)};g.Children.Add(Pill("◧  LEFT","Place companion bottom left",()=>SetCompanionSide(window,"left")));
     g.Children.Add(Pill("RIGHT  ◨","Place companion bottom right",()=>SetCompanionSide(window,"right")));s.Children.Add(g);
     var n=DT("Bottom corner, above the taskbar. Change it anytime with ⇆ or in Settings.",9,DMut,false);n.TextWrapping=TextWrapping.Wrap;n.TextTrimming=TextTrimming.None;              // full
     n.Margin=new Thickness(0,6,0,0);s.Children.Add(n);var b=Plate(s,10);b.Margin=new Thickness(0,0,0,10);b.BorderBrush=B(DTeal,160);return b;}               // notice, never clipped

    /// <summary>
    /// One row per running client, at most four, plus a count header and a "+N more" line; clicking
    /// an in-world row selects it and rebuilds through layout.
    /// </summary>
    UIElement ClientList(Action layout, CharacterCard hero)
    {
        var d = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        int count = compClients.Count;
        d.Children.Add(DT(Spaced(string.Concat("ON THIS PC · ", count, " CLIENTS")), 8.5, DMut));
        foreach (GameClient c in compClients.Take(4))
        {
            // A row is highlighted only when its client is in the world and its name matches the
            // hero's, ignoring case.
            bool sel = c.InWorld && hero != null &&
                string.Equals(hero.name, c.Name, StringComparison.OrdinalIgnoreCase);
            bool own = OwnsHero(c.Name);
            var r = new DockPanel { Height = 20 };
            var dot = new Ellipse { Width = 7, Height = 7, Fill = c.InWorld ? B(DTeal) : B(DMut, 140),
                Margin = new Thickness(2, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(dot, Dock.Left); r.Children.Add(dot);
            // An in-world client of another account shows level and resets when above zero, e.g.
            // level 120 with 3 resets gives "Lv 120 · R 3". An owned one shows the roster entry's
            // map, or "Lv" if the map is null. A client not in the world shows nothing.
            string context = c.InWorld ? !own ? "Lv " + c.Level + (c.Resets > 0 ? " · R " + c.Resets : "")
                : dashRoster.characters.First(x => string.Equals(x.name, c.Name, StringComparison.OrdinalIgnoreCase)).map
                    ?? ("Lv " + c.Level) : "";
            var ctx = DT(context, 9.5, own ? Color.FromRgb(207, 210, 245) : DMut);
            ctx.VerticalAlignment = VerticalAlignment.Center;
            ctx.MaxWidth = 110; DockPanel.SetDock(ctx, Dock.Right); r.Children.Add(ctx);
            var line = DT(c.InWorld ? c.Name : "Choosing character…", 11, c.InWorld ? DTxt : DMut, c.InWorld);
            line.VerticalAlignment = VerticalAlignment.Center; r.Children.Add(line);
            var row = new Border
            {
                Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(4, 1, 6, 1),
                CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1),
                BorderBrush = sel ? B(DTeal, 190) : B(DRim, 50),
                Background = sel ? B(Color.FromRgb(20, 60, 72), 150) : B(Color.FromRgb(16, 20, 52), 120), Child = r,
                Cursor = c.InWorld ? Cursors.Hand : null,
                ToolTip = c.InWorld ? own ? "Show " + c.Name
                    : "Show " + c.Name + " (other account: map and HP need that account signed in)"
                    : "MU is open at the login or character screen"
            };
            // Only in-world rows get a click handler and a spoken name; rows at the login or
            // character screen stay inert.
            if (c.InWorld)
            {
                string cn = c.Name;
                // Setting compSelected alone changes nothing on screen; layout() must run to
                // rebuild with the new choice.
                row.MouseLeftButtonUp += delegate { compSelected = cn; layout(); };
                System.Windows.Automation.AutomationProperties.SetName(row, "Show " + cn);
            }
            d.Children.Add(row);
        }
        // Clients past the fourth are only counted, never listed.
        if (count > 4)
        {
            var more = DT("+" + (count - 4) + " more", 9, DMut, false);
            more.Margin = new Thickness(4, 3, 0, 0);
            d.Children.Add(more);
        }
        return d;
    }

    /// <summary>
    /// Icon button drawn from path data parsed by Geometry.Parse. The "on" state gives a full teal
    /// border and icon fill plus a glow; otherwise the border is dim and the icon white.
    /// </summary>
    UIElement IconBtn(string glyph,string name,bool on,Action act){var b=new Border{Height=30,CornerRadius=new CornerRadius(9),Margin=new Thickness(3,0,3,0),BorderThickness=new Thickness(1),
        BorderBrush=on?B(DTeal,255):B(DRim,95),Cursor=Cursors.Hand,Background=new LinearGradientBrush(
        Color.FromArgb(130,40,46,92),Color.FromArgb(180,16,20,52),90),ToolTip=name,Child=new System.Windows.Shapes.Path{Data=Geometry.Parse(glyph),
        Fill=on?B(DTeal):Brushes.White,Width=14,Height=14,Stretch=Stretch.Uniform}};if(on)b.Effect=new DropShadowEffect{Color=DTeal,BlurRadius=10,ShadowDepth=0,Opacity=0.35};
        b.MouseLeftButtonUp+=delegate{act();};System.Windows.Automation.AutomationProperties.SetName(b,name);return b;}

    /// <summary>
    /// Online state is read when the chip is built, so it only changes when the view is rebuilt.
    /// </summary>
    UIElement StatusChip(double fs){bool on=OnlineNow();string t=on?"● Online":"○ Offline";
        var tb=new TextBlock{FontSize=fs,Foreground=B(on?DTeal:DMut),VerticalAlignment=VerticalAlignment.Center};
        tb.Inlines.Add(t);return tb;}
    /// <summary>
    /// A circle of diameter d, with padding 2 above 40 px and 1.5 otherwise. The Viewbox crops a
    /// region of the knight art relative to its bounds to fill the ellipse.
    /// </summary>
    Border Portrait(double d){var b=new Border{Width=d,Height=d,CornerRadius=new CornerRadius(d/2),Padding=new Thickness(d>40?2:1.5),Background=new LinearGradientBrush(
        Color.FromRgb(244,236,255),DTeal,45)};var p=ArtBrush("DashKnight");
        p.Viewbox=new Rect(0.08,0.02,0.55,0.62);p.ViewboxUnits=BrushMappingMode.RelativeToBoundingBox;b.Child=new Ellipse{Fill=p};return b;}

    // ---------- default companion view ----------
    UIElement CompactView(Window window, Action openSettings, Action layout)
    {
        var s = new StackPanel { Margin = new Thickness(14, 30, 14, 12) };
        // The side prompt sits above everything else until a side is chosen.
        if (!HasSide) s.Children.Add(SidePrompt(window));
        var hero = MainHero();

        var info = new DockPanel();
        if (hero == null)
        {
            // With clients open but no hero yet, this says the hero will appear. Otherwise it
            // shows the roster note, or a sign-in hint when that note is null.
            string d = compClients.Count > 0
                 ? "MU is open · your hero appears here as soon as you enter the world."
                : (dashRosterNote ?? "Sign in on the launcher to see your hero.");
            var t = DT(d, 11, DMut, false);
            t.TextWrapping = TextWrapping.Wrap; t.TextTrimming = TextTrimming.None;
            info.Children.Add(t);
        }
        else
        {
            var portrait = Portrait(38); portrait.Margin = new Thickness(0, 0, 9, 0);
            DockPanel.SetDock(portrait, Dock.Left); info.Children.Add(portrait);
            var status = StatusChip(10); DockPanel.SetDock(status, Dock.Right);
            info.Children.Add(status);
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(DT(hero.name, 15, DTxt, true));
            var lvl = new TextBlock { FontSize = 10, Foreground = B(DMut) };
            lvl.Inlines.Add("Lv ");
            lvl.Inlines.Add(new Run(hero.level.ToString()) { Foreground = B(DTxt), FontWeight = FontWeights.SemiBold });
            lvl.Inlines.Add(" · Resets ");
            // Unknown resets show as a dash rather than a number.
            lvl.Inlines.Add(new Run(hero.resets.HasValue ? hero.resets.ToString() : "—")
                { Foreground = B(DTxt), FontWeight = FontWeights.SemiBold });
            texts.Children.Add(lvl);
            info.Children.Add(texts);
        }
        s.Children.Add(info);

        if (hero != null)
        {
            // A hero with source "window" has no map, so a sign-in hint replaces the location. The
            // tooltip repeats the text so a clipped line can still be read.
            var loc = DT(hero.source == "window" ? "◈ In game · sign in for map & HP" : "◈ " + Location(hero),
                10, Color.FromRgb(207, 210, 245), false);
            loc.Margin = new Thickness(0, 7, 0, 0); loc.ToolTip = loc.Text; s.Children.Add(loc);
            // HP and MP bars are added only when HasVitals allows, side by side with 4 px inner
            // gaps.
            if (HasVitals(hero))
            {
                var grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, 0, 0) };
                var hp = StatBar("HP", hero.hp, hero.maxHp, CHp, 6, false);
                ((FrameworkElement)(object)hp).Margin = new Thickness(0, 0, 4, 0);
                grid.Children.Add(hp);
                var mp = StatBar("MP", hero.mp, hero.maxMp, CMp, 6, false);
                ((FrameworkElement)(object)mp).Margin = new Thickness(4, 0, 0, 0);
                grid.Children.Add(mp);
                s.Children.Add(grid);
            }
        }
        // Same two-client threshold as ClientListHeight.
        if (compClients.Count >= 2) s.Children.Add(ClientList(layout, hero));

        var nextEvent = NextEvents(1).FirstOrDefault();
        // utcNow is taken once so the open check and the countdown use the same instant.
        var utcNow = DateTime.UtcNow;
        var castle = ArtBrush("DashCastle"); castle.AlignmentX = AlignmentX.Right;
        var evrow = new DockPanel { Margin = new Thickness(10, 6, 10, 6) };
        // No event gives an empty countdown, an open event shows "Open now", and otherwise the
        // time until StartUtc is formatted.
        var count = DT(nextEvent == null ? ""
            : nextEvent.Open(utcNow) ? "Open now"
            : EventSchedule.Countdown(nextEvent.StartUtc - utcNow), 14, DTeal);
        count.FontWeight = FontWeights.SemiBold; count.VerticalAlignment = VerticalAlignment.Center;
        count.Effect = new DropShadowEffect { Color = DTeal, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.45 };
        DockPanel.SetDock(count, Dock.Right); evrow.Children.Add(count);
        string evMeta = nextEvent != null ? "NEXT · " + nextEvent.StartLocal.ToString("HH:mm") : "NEXT EVENT";
        // With no next event, the name tells apart events not yet loaded (null) from a loaded
        // schedule with nothing upcoming.
        string evName = nextEvent != null ? nextEvent.Event.name
            : (dashEvents == null ? "Loading…" : "Schedule unavailable");
        var evTexts = new StackPanel();
        evTexts.Children.Add(DT(Spaced(evMeta), 8.5, DMut));
        evTexts.Children.Add(DT(evName, 12.5, DTxt, true));
        evrow.Children.Add(evTexts);
        // Castle art aligned right behind a horizontal gradient, near-opaque up to 45% and fading
        // toward the right edge, so the text stays readable while the art shows on the right.
        var evbox = new Border
        {
            Margin = new Thickness(0, 10, 0, 0), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            BorderBrush = B(DRim, 115), ClipToBounds = true, Background = castle,
            Child = new Border
            {
                Background = new LinearGradientBrush(new GradientStopCollection
                { new GradientStop(Color.FromArgb(235, 8, 11, 32), 0.45), new GradientStop(Color.FromArgb(90, 8, 11, 32), 1) }, 0),
                Child = evrow
            }
        };
        s.Children.Add(evbox);

        // The -3 side margins cancel the 3 px outer margins of each icon button so the row lines
        // up with the content.
        var grid2 = new UniformGrid { Columns = 4, Margin = new Thickness(-3, 10, -3, 0) };
        grid2.Children.Add(IconBtn(GExpand, "EXPAND", true, delegate { compCompact = false; dashPage = "home"; layout(); }));
        grid2.Children.Add(IconBtn(GCal, "EVENTS", false, delegate { compCompact = false; dashPage = "events"; layout(); }));
        // ACCOUNT opens the account page when signed in and the login page otherwise.
        grid2.Children.Add(IconBtn(GHero, "ACCOUNT", false,
            delegate { compCompact = false; dashPage = SignedInAs != null ? "account" : "login"; layout(); }));
        grid2.Children.Add(IconBtn(GGear, "SETTINGS", false, openSettings));
        s.Children.Add(grid2);

        // login reminder — clickable when not signed in
        string acct = SignedInAs ?? accountClient.Username;
        var acctbtn = DT(acct != null ? "Signed in · " + acct : "Not signed in · SIGN IN", 9,
            acct != null ? DMut : DTeal);
        acctbtn.HorizontalAlignment = HorizontalAlignment.Center;
        acctbtn.Margin = new Thickness(0, 8, 0, 0);
        if (acct == null)
        {
            acctbtn.Cursor = Cursors.Hand;
            acctbtn.MouseLeftButtonUp += delegate { compCompact = false; dashPage = "login"; layout(); };
            System.Windows.Automation.AutomationProperties.SetName(acctbtn, "Sign in");
        }
        s.Children.Add(acctbtn);

        // The same status, settings button and frame note instances are reused on every rebuild,
        // since they are created once per window.
        if (companionStatus.Text.Length > 0) s.Children.Add(companionStatus);
        s.Children.Add(companionSettings);
        s.Children.Add(companionFrameNote);
        return s;
    }
}
