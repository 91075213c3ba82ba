/*
 * Builds the dashboard pages of the launcher as fresh WPF element trees on every call: Home (play
 * bar, character panel, next event, media tiles), Heroes (up to eight character rows) and Events
 * (category chips, clocks and a day-grouped list). The pages only read shared state: the roster in
 * dashRoster or the note in dashRosterNote, the schedule in dashEvents, and the current choice in
 * dashPage and dashFilter. Clicks change those fields and then call dashRender, so each page is
 * rebuilt from scratch. All event times pass through NextEvents and DashZone, which in turn rely
 * on EventSchedule for occurrences, countdowns and zone names. The RenderOnly flag gates two
 * environment overrides, a pinned time zone and a fixture folder; ShowFrameNote remembers the
 * frame note and updates its label when one exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.RegularExpressions;

public partial class Launcher
{
    // ----- Dashboard (the account hub) --------------------------------------

    // Home: the play bar, the character panel, the next event and the
    // media tiles, stacked top to bottom.
    private UIElement HomePage()
    {
        var cols = new StackPanel();
        // PLAY bar with the companion status; settings sit on the right.
        var actions = new Grid { Height = 56, Margin = new Thickness(0, 8, 0, 0) };
        // The stretched art is the first child, and the Grid has a single cell, so the label and
        // settings added later are drawn on top of it.
        actions.Children.Add(Art("DashPlay", 396, 56, Stretch.Fill));
        var playLabel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(62, 0, 0, 0)
        };
        var playText = DT(Spaced("PLAY"), 19, Color.FromRgb(234, 255, 251), true, 0);
        // A ShadowDepth of 0 centres the shadow under the text, so it shows as an even glow rather
        // than an offset shadow.
        playText.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = DTeal,
            BlurRadius = 10,
            ShadowDepth = 0,
            Opacity = 0.60
        };
        playLabel.Children.Add(playText);
        playLabel.Children.Add(companionStatus);
        actions.Children.Add(playLabel);
        // companionSettings goes into the same grid cell as the label, and right alignment pins it
        // to the far edge of the bar.
        companionSettings.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        actions.Children.Add(companionSettings);
        cols.Children.Add(actions);


        // Character panel.
        var centre = new StackPanel();
        // The Switch link is offered only when the roster holds two or more characters. Clicking
        // it sets dashPage to heroes and rebuilds the view.
        centre.Children.Add(Label("CHARACTER",
            dashRoster != null && dashRoster.characters.Length > 1 ? "Switch ▾" : null,
            delegate { dashPage = "heroes"; dashRender(); }));
        var hero = MainHero();
        // A null hero leads to the sign-in prompt. dashRosterNote takes the place of the default
        // wording when it is set.
        if (hero == null)
        {
            centre.Children.Add(DT(dashRosterNote
                ?? "Sign in to see your heroes, resets and Jewel Bank.",
                12, DMut, false, 0));
            var signIn = Gem("SIGN IN", !RenderOnly, "Open account sign in");
            signIn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            signIn.Margin = new Thickness(0, 10, 0, 0);
            signIn.Click += delegate { ToggleCompanionAccount(); };
            centre.Children.Add(signIn);
        }
        else
        {
            var charPanel = new DockPanel();
            // The 2-unit padding over the gradient background leaves a thin coloured ring around
            // the circular portrait.
            var avatar = new Border
            {
                Width = 64,
                Height = 64,
                CornerRadius = new CornerRadius(32),
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 12, 0),
                Background = new LinearGradientBrush(Color.FromRgb(244, 236, 255), DTeal, 45)
            };
            var portrait = ArtBrush("DashKnight");
            // The Viewbox crops the artwork in relative units: 8% from the left, 2% from the top,
            // 55% wide and 62% tall. Only that part fills the ellipse, which clips it to a circle.
            portrait.Viewbox = new Rect(0.08, 0.02, 0.55, 0.62);
            portrait.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
            avatar.Child = new System.Windows.Shapes.Ellipse { Fill = portrait };
            DockPanel.SetDock(avatar, Dock.Left);
            charPanel.Children.Add(avatar);
            var ident = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            ident.Children.Add(DT(hero.name, 19, DTxt, true, 0));
            // Null class and map fall back to "Hero · Unknown". Coordinates are appended only when
            // x is set, e.g. x 120 and y 45 give " 120, 45".
            ident.Children.Add(DT((hero.className ?? "Hero") + " · " + (hero.map ?? "Unknown")
                + (hero.x != null ? " " + hero.x + ", " + hero.y : ""), 11, DMut, false, 0));
            var stats = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
            // Each stat is a muted key followed by a bold value in one TextBlock. The right margin
            // of 14 spaces the stats apart in the horizontal row.
            Action<string, string> stat = (k, v) =>
            {
                var s = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 14, 0) };
                s.Foreground = B(DMut, 255);
                s.Inlines.Add(k + " ");
                s.Inlines.Add(new Run(v) { Foreground = B(DTxt, 255), FontWeight = FontWeights.SemiBold });
                stats.Children.Add(s);
            };
            stat("Level", hero.level.ToString());
            stat("Master", hero.masterLevel.ToString());
            // Resets is nullable, unlike level and master level, so a missing count shows as a
            // dash.
            stat("Resets", hero.resets != null ? hero.resets.ToString() : "—");
            ident.Children.Add(stats);
            // Only the exact string "online" counts as in game; any other value, null included,
            // shows as offline.
            var live = DT(hero.onlineStatus == "online" ? "● In game now" : "○ Offline", 10.5,
                hero.onlineStatus == "online" ? DTeal : DMut, false, 0);
            live.Margin = new Thickness(0, 4, 0, 0);
            ident.Children.Add(live);
            charPanel.Children.Add(ident);
            centre.Children.Add(charPanel);

            // Reset readiness: what the next reset costs against your Jewel
            // Bank.
            var resetBlock = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var divider = new Border
            {
                Height = 1,
                Background = B(DRim, 40),
                Margin = new Thickness(0, 0, 0, 10)
            };
            DockPanel.SetDock(divider, Dock.Top);
            resetBlock.Children.Add(divider);
            // The RESET button is built with false as its second argument, and its tooltip says
            // resets are not yet run from here.
            var resetBtn = Gem("RESET", false, "Coming soon: resets will run through the in-game reset system.");
            resetBtn.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(resetBtn, Dock.Right);
            resetBlock.Children.Add(resetBtn);
            var costCol = new StackPanel();
            costCol.Children.Add(DT(Spaced("NEXT RESET"), 10, DMut, false, 0));
            var costRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
            var cost = dashRoster.resetCost;
            var jewels = dashRoster.jewels;
            // Each cost entry is an icon followed by "need / have". The have part turns pink only
            // when both numbers exist and have is below need. For example, need 10 and have 4
            // gives "10 / 4" with " / 4" in pink.
            Action<string, int?, int?> amount = (res, need, have) =>
            {
                var img = Art(res, 26, 24, Stretch.UniformToFill);
                img.Margin = new Thickness(0, 0, 5, 0);
                costRow.Children.Add(new Border
                {
                    BorderBrush = B(DRim, 100),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Child = img,
                    ClipToBounds = true
                });
                var t = new TextBlock
                {
                    FontSize = 12.5,
                    Foreground = B(DTxt, 255),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 14, 0)
                };
                t.Inlines.Add(need != null ? need.ToString() : "—");
                t.Inlines.Add(new Run(" / " + (have != null ? have.ToString() : "—"))
                {
                    Foreground = B(have != null && need != null && have < need ? Color.FromRgb(255, 120, 140) : DMut, 255),
                    FontSize = 11
                });
                costRow.Children.Add(t);
            };
            // A missing cost or jewel record becomes null for that amount, so the entry shows a
            // dash instead of throwing.
            amount("DashBless", cost == null ? (int?)null : cost.bless, jewels == null ? (int?)null : jewels.bless);
            amount("DashSoul", cost == null ? (int?)null : cost.soul, jewels == null ? (int?)null : jewels.soul);
            costCol.Children.Add(costRow);
            resetBlock.Children.Add(costCol);
            centre.Children.Add(resetBlock);
        }
        cols.Children.Add(Plate(centre, 12));
        // Next-event strip over the castle art.
        var castle = new Grid { Height = 92 };
        var castleArt = ArtBrush("DashCastle");
        // The art is aligned right so the castle stays visible where the gradient overlay thins
        // out.
        castleArt.AlignmentX = AlignmentX.Right;
        var panelArt = new Border
        {
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 10, 0, 0),
            BorderBrush = B(DRim, 115),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Background = castleArt,
            Child = castle
        };
        // The horizontal gradient is nearly opaque up to 35% of the width and fades to alpha 70 at
        // the right edge. This keeps the left-hand text readable over the art.
        castle.Background = new System.Windows.Media.LinearGradientBrush(new GradientStopCollection {
            new GradientStop(Color.FromArgb(240, 8, 11, 32), 0.35), new GradientStop(Color.FromArgb(70, 8, 11, 32), 1) }, 0);
        var strip = new StackPanel { Margin = new Thickness(14, 11, 0, 0) };
        castle.Children.Add(strip);
        // Asking for a single occurrence gives at most one item. FirstOrDefault is null when no
        // feed exists or nothing is upcoming.
        var next = NextEvents(1).FirstOrDefault();
        if (next == null)
        {
            strip.Children.Add(DT(Spaced("NEXT EVENT"), 10, DMut, false, 0));
            // A null dashEvents means the schedule has not arrived yet. Otherwise its Status
            // explains why there is no event.
            strip.Children.Add(DT(dashEvents == null ? "Loading schedule…" : dashEvents.Status, 15, DTxt, true, 0));
        }
        else
        {
            // This holds the current UTC time. The open check and the countdown both subtract from
            // it, alongside the UTC start time.
            var nowLocal = DateTime.UtcNow;
            strip.Children.Add(DT(Spaced("NEXT EVENT · YOUR TIME " + next.StartLocal.ToString("HH:mm")), 10, DMut, false, 0));
            strip.Children.Add(DT(next.Event.name, 18, DTxt, true, 0));
            var time = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = B(DTeal, 255), Margin = new Thickness(0, 2, 0, 0) };
            time.Inlines.Add(next.Open(nowLocal) ? "Open now" : EventSchedule.Countdown(next.StartUtc - nowLocal));
            // While the event is open, the closing time is converted from EndUtc into the
            // dashboard zone. Otherwise the suffix only says the countdown runs until the start.
            time.Inlines.Add(new Run(next.Open(nowLocal) ? "  closes " + TimeZoneInfo.ConvertTimeFromUtc(next.EndUtc, DashZone()).ToString("HH:mm") : "  until it starts") { FontSize = 11, FontWeight = FontWeights.Normal, Foreground = B(DMut, 255) });
            strip.Children.Add(time);
        }
        cols.Children.Add(panelArt);
        // The -5 side margins cancel the 5-unit margins of the outer tiles, so the tile edges line
        // up with the blocks above.
        var media = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(-5, 10, -5, 0) };
        // Each tile is a dashed rounded outline behind a title, a SOON tag and a description. Both
        // share one grid cell, so the text sits inside the outline.
        Action<string, string> mediaTile = (n, d) =>
        {
            var panel = new StackPanel();
            var head = new TextBlock { FontFamily = Serif, FontSize = 12.5, Foreground = B(DTxt, 255) };
            head.Inlines.Add(n);
            head.Inlines.Add(new Run("  SOON") { FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 9, Foreground = B(DTeal, 255) });
            panel.Children.Add(head);
            panel.Children.Add(DT(d, 10.5, DMut, false, 0));
            var dashed = new Rectangle
            {
                Stroke = B(DRim, 90),
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 },
                RadiusX = 12,
                RadiusY = 12
            };
            var cell = new Grid { Margin = new Thickness(5, 0, 5, 0) };
            cell.Children.Add(dashed);
            panel.Margin = new Thickness(11, 8, 8, 8);
            cell.Children.Add(panel);
            media.Children.Add(cell);
        };
        mediaTile("Live Stream", "Featured streamer");
        mediaTile("Empyrean Radio", "Music while you play");
        cols.Children.Add(media);
        return cols;
    }

    // ----- Character engine (shared by Home and HEROES) --------------------
    // The hero shown on Home.
    private CharacterCard MainHero()
    {
        // Home and any other caller go through MainHero, so the choice of hero can change in one
        // place.
        return CompanionHero();
    }

    // The player's characters, up to eight.
    private UIElement HeroesPage()
    {
        var cols = new StackPanel();
        if (dashRoster == null)
        {
            // With no roster, the page shows only the note (or the default sign-in text) and
            // returns early.
            cols.Children.Add(Plate(DT(dashRosterNote
                ?? "Sign in to see your heroes.", 12, DMut, false, 0), 12));
            return cols;
        }
        // Condensed rows: name, class, level, resets, and where they are
        // right now on the right.
        foreach (var c in dashRoster.characters.Take(8))
        {
            var row = new DockPanel();
            var info = new StackPanel();
            info.Children.Add(DT(c.name, 15, DTxt, true, 0));
            info.Children.Add(DT(c.className + " · Lv " + c.level + " / ML " + c.masterLevel
                + (c.resets != null ? " · Resets " + c.resets : ""), 10.5, DMut, false, 0));
            // Offline rows show the map name after the hollow dot, or nothing when the map is
            // null.
            var where = DT(c.onlineStatus == "online" ? "● Online" : "○ " + (c.map ?? ""), 10.5,
                c.onlineStatus == "online" ? DTeal : DMut, false, 0);
            where.VerticalAlignment = VerticalAlignment.Center;
            // The right-docked status is added before the info block, so the info block, added
            // last, fills the remaining width.
            DockPanel.SetDock(where, Dock.Right);
            row.Children.Add(where);
            row.Children.Add(info);
            var plate = Plate(row, 10);
            plate.Margin = new Thickness(0, 8, 0, 0);
            cols.Children.Add(plate);
        }
        return new ScrollViewer { Content = cols, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // ----- Events ------------------------------------------------------------
    // Every displayed time converts to the player's Windows zone.
    // Test seam: EMPYREAN_DASHBOARD_TZ pins the player's zone, only honoured
    // in the RenderOnly capture mode, so the running launcher is untouched.
    private static TimeZoneInfo DashZone()
    {
        // The override applies only in RenderOnly mode and only when the variable is non-empty. An
        // unknown zone id throws, the exception is swallowed, and the local zone is used.
        if (RenderOnly)
        {
            var pinned = Environment.GetEnvironmentVariable("EMPYREAN_DASHBOARD_TZ");
            if (!string.IsNullOrEmpty(pinned))
                try { return TimeZoneInfo.FindSystemTimeZoneById(pinned); } catch { }
        }
        return TimeZoneInfo.Local;
    }

    private List<EventOccurrence> NextEvents(int max)
    {
        // No schedule or no feed gives an empty list, and callers treat that as "nothing
        // upcoming".
        if (dashEvents == null || dashEvents.Feed == null) return new List<EventOccurrence>();
        // Any exception from the schedule computation also yields an empty list, so a bad feed
        // cannot break page rendering.
        try { return EventSchedule.Upcoming(dashEvents.Feed, DateTime.UtcNow, DashZone(), 2, max); }
        catch { return new List<EventOccurrence>(); }
    }

    private UIElement EventsPage()
    {
        // The filters and clocks dock to the top and the note to the bottom, all before the scroll
        // viewer. Added last, the scroll viewer fills the space in between; added earlier, it
        // would not.
        var wrap = new DockPanel { LastChildFill = true };
        // Filters — gem chips over category.
        var filters = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(-3, 8, -3, 0) };
        DockPanel.SetDock(filters, Dock.Top);
        wrap.Children.Add(filters);
        foreach (var f in new[] { new[] { "all", "All" }, new[] { "event", "Events" }, new[] { "boss", "Bosses" }, new[] { "invasion", "Invasions" } })
        {
            // The key is copied per iteration so each click handler sets its own category.
            var key = f[0];
            var on = dashFilter == key;
            var chip = new Border
            {
                Margin = new Thickness(3, 0, 3, 0),
                Height = 30,
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                BorderBrush = on ? B(DTeal, 255) : B(DRim, 64),
                Background = on ? B(Color.FromRgb(31, 199, 207), 36) : B(Color.FromRgb(16, 20, 52), 128),
                Cursor = Cursors.Hand
            };
            var label = DT(f[1], 11, on ? Color.FromRgb(234, 255, 251) : DMut, false, 0);
            label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            chip.Child = label;
            // Clicking stores the key and rebuilds the page, which redraws the chips with the new
            // selection highlighted.
            chip.MouseLeftButtonUp += delegate { dashFilter = key; dashRender(); };
            filters.Children.Add(chip);
        }
        var now = DateTime.UtcNow;
        // The clock strip: your time leads, with the server's clock
        // alongside (EventSchedule.ShortZone names the zone).
        var clocks = new DockPanel { Margin = new Thickness(0, 9, 0, 0) };
        DockPanel.SetDock(clocks, Dock.Top);
        wrap.Children.Add(clocks);
        var server = DT("Server: Pacific", 10.5, DMut, false, 0);
        DockPanel.SetDock(server, Dock.Right);
        clocks.Children.Add(server);
        var mine = new TextBlock { FontSize = 10.5, Foreground = B(DMut, 255) };
        mine.Inlines.Add("Your clock ");
        // Your clock shows the short zone name and the current time, both taken from DashZone for
        // the same UTC instant.
        mine.Inlines.Add(new Run(EventSchedule.ShortZone(DashZone(), now) + " · "
            + TimeZoneInfo.ConvertTimeFromUtc(now, DashZone()).ToString("HH:mm")) { Foreground = B(DTeal, 255), FontWeight = FontWeights.SemiBold });
        clocks.Children.Add(mine);
        // A cached schedule swaps the note to the offline wording.
        var note = DT(dashEvents != null && dashEvents.Cached
            ? "Offline — showing the last schedule synced from the server."
            : "Times read from the server event files, shown in your Windows time zone.",
            9.5, Color.FromRgb(111, 117, 168), false, 0);
        note.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        note.Margin = new Thickness(0, 6, 0, 0);
        DockPanel.SetDock(note, Dock.Bottom);
        wrap.Children.Add(note);
        // Pinned to the bottom; the list fills between.
        var list = new StackPanel();
        // Up to 60 occurrences are fetched before filtering and then cut to nine, so a rare
        // category can still fill the list. The match ignores case, except that the Events chip
        // also admits rows whose category is exactly "pvp".
        var shown = NextEvents(60)
            .Where(o => dashFilter == "all"
                || string.Equals(o.Event.category, dashFilter, StringComparison.OrdinalIgnoreCase)
                // The Events filter also includes PvP rows.
                || (dashFilter == "event" && o.Event.category == "pvp"))
            .Take(9).ToList();
        // The empty-list message depends on the state: no schedule yet means loading, a null feed
        // shows the feed's Status, and otherwise nothing matched the filter.
        if (shown.Count == 0)
            list.Children.Add(Plate(DT(dashEvents == null ? "Loading schedule…"
                : Equals(dashEvents.Feed, null) ? dashEvents.Status
                : "No events in this category in the next two days.", 12, DMut, false, 0), 12));
        // day tracks the local date of the previous row. A heading is emitted only when the date
        // changes, so consecutive rows on one date share a single heading.
        DateTime? day = null;
        var sceneCrops = new[] { new Rect(0.45, 0.10, 0.12, 0.35), new Rect(0.75, 0.55, 0.12, 0.35), new Rect(0.85, 0.00, 0.12, 0.35), new Rect(0.25, 0.45, 0.12, 0.35), new Rect(0.05, 0.25, 0.12, 0.35) };
        var artSlot = 0;
        foreach (var o in shown)
        {
            if (day == null || day != o.StartLocal.Date)
            {
                day = o.StartLocal.Date;
                // Dates equal to today or today plus one, both in DashZone, read TODAY and
                // TOMORROW. Later dates use the weekday name from the current culture,
                // upper-cased.
                var head = DT(Spaced(o.StartLocal.Date == TimeZoneInfo.ConvertTimeFromUtc(now, DashZone()).Date ? "TODAY"
                    : o.StartLocal.Date == TimeZoneInfo.ConvertTimeFromUtc(now, DashZone()).Date.AddDays(1) ? "TOMORROW"
                    : o.StartLocal.ToString("dddd").ToUpperInvariant()), 10.5, Color.FromRgb(207, 210, 245), true, 0);
                head.Margin = new Thickness(0, 8, 0, 2);
                list.Children.Add(head);
            }
            // The open state is computed once and reused for the countdown text, its colour and
            // the rim colour.
            var open = o.Open(now);
            var row = new DockPanel { Height = 40 };
            var artTile = ArtBrush("DashScene");
            // The slot counter cycles through the five crop rectangles, so the sixth row reuses
            // the first crop (5 % 5 = 0).
            artTile.Viewbox = sceneCrops[artSlot++ % sceneCrops.Length];
            artTile.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
            var art = new Border { Width = 46, Background = artTile };
            DockPanel.SetDock(art, Dock.Left);
            row.Children.Add(art);
            var when = DT(o.StartLocal.ToString("HH:mm"), 14, DTxt, false, 0);
            when.FontWeight = FontWeights.SemiBold;
            when.Margin = new Thickness(10, 0, 10, 0);
            when.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(when, Dock.Left);
            row.Children.Add(when);
            // Open rows show a teal marker. The others show a countdown from the gap between the
            // UTC start and now.
            var countdown = DT(open ? "● Open now" : EventSchedule.Countdown(o.StartUtc - now), 11.5, open ? DTeal : Color.FromRgb(207, 210, 245), false, 0);
            countdown.VerticalAlignment = VerticalAlignment.Center;
            countdown.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(countdown, Dock.Right);
            row.Children.Add(countdown);
            // The name is added after all docked parts and takes the leftover width.
            // CharacterEllipsis trims long names there.
            var name = new TextBlock { FontFamily = Serif, FontSize = 13, Foreground = B(DTxt, 255), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            name.Inlines.Add(o.Event.name);
            // A null category is shown as EVENT.
            name.Inlines.Add(new Run("  " + (o.Event.category ?? "event").ToUpperInvariant()) { FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 9, Foreground = B(DMut, 255) });
            row.Children.Add(name);
            var rim = new Border
            {
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 0, 6),
                BorderThickness = new Thickness(1),
                BorderBrush = open ? B(DTeal, 255) : B(DRim, 56),
                Background = new System.Windows.Media.LinearGradientBrush(Color.FromArgb(115, 40, 46, 92), Color.FromArgb(166, 16, 20, 52), 90),
                Child = row
            };
            list.Children.Add(rim);
        }
        wrap.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden });
        return wrap;
    }

    // ----- Live event feed ---------------------------------------------------
    // The cache makes the page answer on revisits and offline.
    // The fixture seam exists only in the capture path (RenderOnly): a
    // dev-only override a player machine never sets.
    private static string DashFixture(string name)
    {
        // This returns a path only in RenderOnly mode, when the variable is set and the named file
        // exists; otherwise it returns null. For example, dir "fixtures" and name "events.json"
        // give "fixtures\events.json" if that file is present.
        var dir = Environment.GetEnvironmentVariable("EMPYREAN_DASHBOARD_FIXTURE");
        if (!RenderOnly || string.IsNullOrEmpty(dir)) return null;
        var path = System.IO.Path.Combine(dir, name);
        return System.IO.File.Exists(path) ? path : null;
    }

    // One-line note above the frame, in whichever view is showing.
    private void ShowFrameNote(string note)
    {
        // Remember it so page transitions restore the right note.
        frameNote = note;
        // The note is stored before this check, so it is kept even when the label has not been
        // built yet.
        if (companionFrameNote == null) return;
        // A null note becomes empty text, and the label collapses, taking no layout space,
        // whenever the note is null or empty.
        companionFrameNote.Text = note ?? "";
        companionFrameNote.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
    }
}
