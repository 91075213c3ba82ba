/*
 * Builds the expanded dashboard of a WPF window: a brand header at the top, a five-tile navigation
 * strip at the bottom, and between them a page chosen by the dashPage string. Navigation handlers
 * change dashPage and then rebuild through the layout callback, compRelayout or dashRender, so the
 * page is rebuilt rather than updated in place. The home page stacks an optional client list, the
 * main hero panel with stat bars, the next-reset cost row, the next three events, two media
 * placeholders and some status elements held in fields. Helpers format bar fills, map coordinates
 * and data age, open or reactivate the companion window, and read the game account id from the
 * launcher option file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

public partial class Launcher : Window
{
    /// <summary>
    /// Assembles the outer DockPanel: header docked to the top, nav docked to the bottom, and the
    /// page added last so LastChildFill gives it the space left between them.
    /// </summary>
    private UIElement ExtendedView(Window window, Action openSettings, Action layout)
    {
        DockPanel outer = new DockPanel();
        outer.Margin = new Thickness(22d, 18d, 22d, 18d);
        outer.LastChildFill = true;

        StackPanel brand = new StackPanel();
        brand.HorizontalAlignment = HorizontalAlignment.Center;
        brand.Margin = new Thickness(0d, 18d, 0d, 0d);
        DockPanel.SetDock(brand, Dock.Top);
        outer.Children.Add(brand);

        brand.Children.Add(Art("DashLogo", 205d, 68d, System.Windows.Media.Stretch.Uniform));
        // A signed-in name takes priority over the account client's username; when both are null
        // the subtitle on the home page falls back to "DESKTOP COMPANION".
        string who = this.SignedInAs ?? this.accountClient.Username;
        // Subtitle by page: "events" gives EVENT SCHEDULE, "account" gives YOUR ACCOUNT, "login"
        // or "register" gives ACCOUNT ACCESS, and any other page shows "SIGNED IN · " plus the
        // upper-cased name when one is known.
        TextBlock profile = DT(
            Spaced((string)((dashPage == "events") ? "EVENT SCHEDULE" : (dashPage == "account") ? "YOUR ACCOUNT" : (((dashPage == "login") || (dashPage == "register")) ? "ACCOUNT ACCESS"
                : (who != null) ? "SIGNED IN · " + who.ToUpperInvariant() : "DESKTOP COMPANION"))),
            9d, DTeal, false, 0d);
        profile.HorizontalAlignment = HorizontalAlignment.Center;
        profile.Margin = new Thickness(0d, 2d, 0d, 0d);
        brand.Children.Add(profile);
        // The divider is a 10px-high grid holding a 1px line that fades from transparent at both
        // ends to semi-opaque gold at the centre, with a small teal diamond laid over its middle.
        Grid divider = new Grid();
        divider.Height = 10d;
        divider.Margin = new Thickness(60d, 6d, 60d, 0d);
        divider.Children.Add(new Border
        {
            Height = 1d,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Colors.Transparent, 0d),
                new GradientStop(Color.FromArgb(160, DGold.R, DGold.G, DGold.B), 0.5),
                new GradientStop(Colors.Transparent, 1d)
            }, 0d)
        });
        // A 7x7 square rotated 45 degrees about its own centre (origin 0.5, 0.5) draws as a
        // diamond that stays centred on the line.
        divider.Children.Add(new Border
        {
            Width = 7d,
            Height = 7d,
            Background = B(DTeal),
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new System.Windows.Media.RotateTransform(45d),
            Effect = new DropShadowEffect { Color = DTeal, BlurRadius = 8d, ShadowDepth = 0d }
        });
        brand.Children.Add(divider);

        // Five equal columns, one per tile; the third argument of Tile marks the tile for the
        // current page, so COMPACT and SETTINGS are never marked.
        UniformGrid nav = new UniformGrid();
        nav.Columns = 5;
        nav.Margin = new Thickness(-4d, 10d, -4d, 0d);
        DockPanel.SetDock(nav, Dock.Bottom);
        outer.Children.Add(nav);
        // COMPACT only sets the compact flag and relies on the layout callback to switch to the
        // compact view.
        nav.Children.Add(Tile("COMPACT", GCollapse, false, delegate { this.compCompact = true; layout(); }));
        nav.Children.Add(Tile("HOME", GHome, dashPage == "home", delegate { dashPage = "home"; layout(); }));
        // Sends a signed-in user to "account" and anyone else to "login"; the tile is marked on
        // either of those two pages.
        nav.Children.Add(Tile("ACCOUNT", GHero, (dashPage == "account") || (dashPage == "login"), delegate { dashPage = ((SignedInAs != null) ? "account" : "login"); layout(); }));
        nav.Children.Add(Tile("EVENTS", GCal, dashPage == "events", delegate { dashPage = "events"; layout(); }));
        nav.Children.Add(Tile("SETTINGS", GGear, false, openSettings));

        UIElement page;
        // Page choice: "events" maps to EventsPage, "login" or "register" to LoginPage, "account"
        // or "heroes" to AccountPage, and every other value, including "home", to PremiumHome.
        try
        {
            page = (UIElement)((dashPage == "events") ? EventsPage()
                : ((dashPage == "login") || (dashPage == "register")) ? LoginPage()
                : ((dashPage == "account") || (dashPage == "heroes")) ? AccountPage(layout)
                : PremiumHome(window, layout));
        }
        catch (Exception)
        {
            // Any exception from a page builder is swapped for a short message, so the header and
            // nav still render and the user can move to another page.
            page = Plate(DT("Something went wrong showing this page.", 12d, DMut, false, 0d), 12d);
        }
        // Must stay the last child added; LastChildFill stretches whichever child comes last, so
        // adding it earlier would hand the free space to the nav strip instead.
        outer.Children.Add(page);
        return outer;
    }

    /// <summary>The merged dashboard: hero panel, reset cost, upcoming events, media.</summary>
    private UIElement PremiumHome(Window window, Action layout)
    {
        // Children are appended top to bottom, and this order is the on-screen order of the home
        // page.
        StackPanel blocks = new StackPanel();

        CharacterCard main = this.MainHero();
        // The client switcher appears only when two or more clients are tracked; the cast on the
        // next line expects the panel passed to Plate to be a StackPanel and clears its margin.
        if (compClients.Count >= 2)
        {
            Border clientBlock = Plate(ClientList(layout, main), 10d);
            ((StackPanel)clientBlock.Child).Margin = new Thickness(0d);
            blocks.Children.Add(clientBlock);
        }

        // Right-aligned UniformToFill art fills the plate and is cropped from the left, keeping
        // its right side visible behind the hero text.
        ImageBrush backdrop = ArtBrush("DashKnight");
        backdrop.AlignmentX = System.Windows.Media.AlignmentX.Right;
        backdrop.Stretch = System.Windows.Media.Stretch.UniformToFill;
        Grid hero = new Grid();
        // The extra 68px makes room for the two rows of stat bars when the hero has HP or MP
        // maxima.
        hero.Height = HasVitals(main) ? 196d : 128d;
        Border heroPlate = new Border();
        heroPlate.CornerRadius = new CornerRadius(16d);
        heroPlate.Margin = new Thickness(0d, 10d, 0d, 0d);
        heroPlate.ClipToBounds = true;
        heroPlate.BorderThickness = new Thickness(1d);
        heroPlate.BorderBrush = new LinearGradientBrush(Color.FromArgb(200, DGold.R, DGold.G, DGold.B), Color.FromArgb(120, 203, 184, 245), 0d);
        heroPlate.Background = backdrop;
        heroPlate.Child = hero;
        heroPlate.Effect = new DropShadowEffect { Color = Color.FromRgb(140, 111, 224), BlurRadius = 16d, ShadowDepth = 0d, Opacity = 0.35 };

        // An angle of 0 runs the gradient left to right: near-opaque (alpha 245) up to 38% of the
        // width where the text sits, fading to alpha 40 at the right edge so the art shows
        // through.
        hero.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(245, 10, 13, 38), 0.38),
            new GradientStop(Color.FromArgb(120, 10, 13, 38), 0.75),
            new GradientStop(Color.FromArgb(40, 10, 13, 38), 1d)
        }, 0d);
        StackPanel text = new StackPanel();
        text.Margin = new Thickness(16d, 14d, 0d, 0d);
        hero.Children.Add(text);

        // With no main hero the panel shows the roster note, or a default prompt, plus a sign-in
        // button that switches to the login page.
        if (main == null)
        {
            text.Children.Add(DT(Spaced("YOUR HERO"), 10d, DMut, false, 0d));
            TextBlock note;
            text.Children.Add(note = DT(
                dashRosterNote ?? "Sign in on the launcher to see your heroes, resets and Jewel Bank.",
                13d, DTxt, true, 0d));
            note.TextWrapping = TextWrapping.Wrap;
            note.TextTrimming = TextTrimming.None;
            note.Width = 230d;
            note.Margin = new Thickness(0d, 6d, 0d, 0d);
            Button signIn = Gem("SIGN IN", true, "Sign in to your account");
            signIn.HorizontalAlignment = HorizontalAlignment.Left;
            signIn.Margin = new Thickness(0d, 8d, 0d, 0d);
            signIn.Click += delegate { dashPage = "login"; compRelayout(); };
            text.Children.Add(signIn);
        }
        else
        {
            StackPanel who = new StackPanel();
            who.Orientation = System.Windows.Controls.Orientation.Horizontal;
            UIElement chip = StatusChip(11d);
            who.Children.Add(chip);
            // The switch hint appears only when the roster holds more than one character; clicking
            // it opens "heroes", which ExtendedView maps to AccountPage.
            if (dashRoster != null && dashRoster.characters.Length > 1)
            {
                TextBlock switchHint = DT("   Switch ▾", 11d, DTeal, false, 0d);
                switchHint.Cursor = System.Windows.Input.Cursors.Hand;
                switchHint.MouseLeftButtonUp += delegate { dashPage = "heroes"; dashRender(); };
                who.Children.Add(switchHint);
            }
            text.Children.Add(who);
            TextBlock name = DT(main.name, 26d, DTxt, true, 0d);
            name.Margin = new Thickness(0d, 2d, 0d, 0d);
            name.Effect = new DropShadowEffect { Color = Color.FromRgb(140, 111, 224), BlurRadius = 12d, ShadowDepth = 0d, Opacity = 0.6 };
            text.Children.Add(name);
            // Example: class name null, map "Town", x 130 and y 125, data 5s old gives "Hero · ◈
            // Town  130, 125  · updated 5s ago".
            text.Children.Add(DT((main.className ?? "Hero") + " · ◈ " + Location(main) + ((LiveAge() != null) ? "  · " + LiveAge() : ""), 11d, DMut, false, 0d));
            StackPanel chips = new StackPanel();
            chips.Orientation = System.Windows.Controls.Orientation.Horizontal;
            chips.Margin = new Thickness(0d, 9d, 0d, 0d);
            // Each chip shows the key in the muted colour followed by the value as a semibold run;
            // the 6px right margin spaces consecutive chips.
            Func<string, string, Border> kpi = delegate(string k, string v)
            {
                TextBlock t = new TextBlock();
                t.FontSize = 10.5;
                t.Foreground = B(DMut);
                t.Inlines.Add(k + " ");
                t.Inlines.Add(new Run(v) { Foreground = B(DTxt), FontWeight = System.Windows.FontWeights.SemiBold });
                Border chipPlate = new Border();
                chipPlate.CornerRadius = new CornerRadius(8d);
                chipPlate.Padding = new Thickness(8d, 3d, 8d, 3d);
                chipPlate.Margin = new Thickness(0d, 0d, 6d, 0d);
                chipPlate.BorderThickness = new Thickness(1d);
                chipPlate.BorderBrush = B(DRim, 90);
                chipPlate.Background = B(Color.FromRgb(16, 20, 52), 170);
                chipPlate.Child = t;
                return chipPlate;
            };
            chips.Children.Add(kpi("Level", main.level.ToString()));
            chips.Children.Add(kpi("Master", main.masterLevel.ToString()));
            // Resets are nullable and fall back to a dash when unknown, unlike level and master
            // level.
            chips.Children.Add(kpi("Resets", main.resets.HasValue ? main.resets.ToString() : "—"));
            text.Children.Add(chips);
            if (HasVitals(main))
            {
                UniformGrid bars = new UniformGrid();
                bars.Columns = 2;
                // Two bars a row inside the fixed text column (x=16, width 250).
                bars.Width = 250d;
                bars.HorizontalAlignment = HorizontalAlignment.Left;
                bars.Margin = new Thickness(0d, 8d, 0d, 0d);
                // Each cell gets left margin L and right margin 10-L, so both columns lose 10px
                // and the bars come out equal at 115 of 125px, with outer edges flush and a 20px
                // gap between them.
                Action<UIElement, double> barCell = delegate(UIElement barEl, double left) { ((FrameworkElement)barEl).Margin = new Thickness(left, 0d, 10d - left, 5d); bars.Children.Add(barEl); };
                barCell(StatBar("HP", main.hp, main.maxHp, CHp, 6d, true), 0d);
                barCell(StatBar("MP", main.mp, main.maxMp, CMp, 6d, true), 10d);
                barCell(StatBar("SD", main.sd, main.maxSd, CSd, 6d, true), 0d);
                barCell(StatBar("AG", main.ag, main.maxAg, CAg, 6d, true), 10d);
                text.Children.Add(bars);
            }
        }
        blocks.Children.Add(heroPlate);

        // The reset row needs a main hero and reads the reset cost and jewel counts from
        // dashRoster; each nullable amount prints as a dash when missing.
        if (main != null)
        {
            DockPanel resetRow = new DockPanel();
            StackPanel rightStack = new StackPanel();
            rightStack.VerticalAlignment = VerticalAlignment.Center;
            // No Click handler is attached here; the tooltip and the COMING SOON caption mark the
            // button as not yet active.
            Button resetBtn = Gem("RESET", false, "Coming soon: resets will run through the in-game reset system.");
            rightStack.Children.Add(resetBtn);
            TextBlock soon = DT(Spaced("COMING SOON"), 8.5, DTeal, false, 0d);
            soon.HorizontalAlignment = HorizontalAlignment.Right;
            soon.Margin = new Thickness(0d, 3d, 0d, 0d);
            rightStack.Children.Add(soon);
            DockPanel.SetDock(rightStack, Dock.Right);
            resetRow.Children.Add(rightStack);
            StackPanel costs = new StackPanel();
            costs.Children.Add(DT(Spaced("NEXT RESET"), 10d, DMut, false, 0d));
            StackPanel prices = new StackPanel();
            prices.Orientation = System.Windows.Controls.Orientation.Horizontal;
            prices.Margin = new Thickness(0d, 6d, 0d, 0d);
            // Adds one resource to the price row: a bordered icon, then the required amount
            // followed by a smaller " / held" run.
            Action<string, int?, int?> price = delegate(string res, int? need, int? have)
            {
                Image icon = Art(res, 26d, 24d, System.Windows.Media.Stretch.UniformToFill);
                prices.Children.Add(new Border
                {
                    BorderBrush = B(DRim, 100),
                    BorderThickness = new Thickness(1d),
                    CornerRadius = new CornerRadius(5d),
                    Child = icon,
                    ClipToBounds = true
                });
                // The held count turns red when it falls short of the cost.
                TextBlock amount = new TextBlock();
                amount.FontSize = 12.5;
                amount.Foreground = B(DTxt);
                amount.VerticalAlignment = VerticalAlignment.Center;
                amount.Margin = new Thickness(6d, 0d, 14d, 0d);
                amount.Inlines.Add(need.HasValue ? need.ToString() : "—");
                Run held = new Run(" / " + (have.HasValue ? have.ToString() : "—"));
                // Example: need 10 and have 7 makes "/ 7" red; have 12, or either value missing,
                // keeps the muted colour.
                held.Foreground = B((have.HasValue && need.HasValue && have.Value < need.Value) ? Color.FromRgb(255, 120, 140) : DMut);
                held.FontSize = 11d;
                amount.Inlines.Add(held);
                prices.Children.Add(amount);
            };
            price("DashBless", (dashRoster.resetCost != null) ? dashRoster.resetCost.bless : null, (dashRoster.jewels != null) ? dashRoster.jewels.bless : null);
            price("DashSoul", (dashRoster.resetCost != null) ? dashRoster.resetCost.soul : null, (dashRoster.jewels != null) ? dashRoster.jewels.soul : null);
            costs.Children.Add(prices);
            resetRow.Children.Add(costs);
            blocks.Children.Add(Plate(resetRow, 11d));
        }

        // Takes at most three upcoming events; now is read once so every row's open flag and
        // countdown use the same instant.
        List<EventOccurrence> upcoming = NextEvents(3);
        DateTime now = DateTime.UtcNow;
        StackPanel list = new StackPanel();
        list.Children.Add(Label("UPCOMING · YOUR TIME", "All ›", delegate { dashPage = "events"; dashRender(); }));
        if (upcoming.Count == 0)
        {
            // With no events, shows "Loading schedule…" while dashEvents is null, otherwise the
            // schedule's own status text.
            list.Children.Add(DT(dashEvents == null ? "Loading schedule…" : dashEvents.Status, 11.5, DMut, false, 0d));
        }
        // Three crops of the DashScene art in relative units; rows cycle through them with seen %
        // 3, so consecutive rows get different thumbnails.
        Rect[] tints = new[] { new Rect(0.75, 0.55, 0.12, 0.35), new Rect(0.45, 0.10, 0.12, 0.35), new Rect(0.85, 0.0, 0.12, 0.35) };
        int seen = 0;
        foreach (EventOccurrence item in upcoming)
        {
            bool open = item.Open(now);
            DockPanel line = new DockPanel();
            line.Height = 34d;
            ImageBrush tintBrush = ArtBrush("DashScene");
            tintBrush.Viewbox = tints[seen++ % 3];
            tintBrush.ViewboxUnits = System.Windows.Media.BrushMappingMode.RelativeToBoundingBox;
            Border tint = new Border();
            tint.Width = 40d;
            tint.Background = tintBrush;
            DockPanel.SetDock(tint, Dock.Left);
            line.Children.Add(tint);
            // Start time in 24-hour local form, matching the "YOUR TIME" heading.
            TextBlock times = DT(item.StartLocal.ToString("HH:mm"), 13d, DTxt, false, 0d);
            times.FontWeight = System.Windows.FontWeights.SemiBold;
            times.VerticalAlignment = VerticalAlignment.Center;
            times.Margin = new Thickness(9d, 0d, 9d, 0d);
            DockPanel.SetDock(times, Dock.Left);
            line.Children.Add(times);
            // seen was already incremented when the tint was chosen, so seen == 1 means the first
            // row; the first row and any open event get teal text here and a teal border below.
            TextBlock counter = DT(open ? "● Open now" : EventSchedule.Countdown(item.StartUtc - now), 11.5, (open || seen == 1) ? DTeal : Color.FromRgb(207, 210, 245), false, 0d);
            counter.VerticalAlignment = VerticalAlignment.Center;
            counter.Margin = new Thickness(0d, 0d, 11d, 0d);
            DockPanel.SetDock(counter, Dock.Right);
            line.Children.Add(counter);
            TextBlock name = DT(item.Event.name, 12.5, DTxt, true, 0d);
            name.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(name);
            list.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9d),
                ClipToBounds = true,
                Margin = new Thickness(0d, 0d, 0d, 5d),
                BorderThickness = new Thickness(1d),
                BorderBrush = ((open || seen == 1) ? B(DTeal, 170) : B(DRim, 56)),
                Background = new LinearGradientBrush(
                    Color.FromArgb(115, 40, 46, 92),
                    Color.FromArgb(166, 16, 20, 52),
                    90d),
                Child = line
            });
        }
        Border eventBlock = Plate(list, 11d);
        blocks.Children.Add(eventBlock);

        UniformGrid media = new UniformGrid();
        media.Columns = 2;
        media.Margin = new Thickness(-5d, 10d, -5d, 0d);
        // Builds one placeholder tile: a serif title with a small "SOON" tag, a muted description,
        // and a dashed rounded outline sharing the grid cell so it sizes to the text.
        Action<string, string> mediaRow = delegate(string n, string d)
        {
            StackPanel mediaStack = new StackPanel();
            TextBlock mediaHeadline = new TextBlock {
                FontFamily = Serif, FontSize = 12d,
                Foreground = B(DTxt)
            };
            mediaHeadline.Inlines.Add(n);
            mediaHeadline.Inlines.Add(new Run("  SOON") {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 8.5,
                Foreground = B(DTeal)
            });
            mediaStack.Children.Add(mediaHeadline);
            mediaStack.Children.Add(DT(d, 10d, DMut, false, 0d));
            System.Windows.Shapes.Rectangle outline = new System.Windows.Shapes.Rectangle();
            outline.Stroke = B(DRim, 90);
            outline.StrokeDashArray = new DoubleCollection { 4d, 3d };
            outline.RadiusX = 11d;
            outline.RadiusY = 11d;
            Grid tile = new Grid();
            tile.Margin = new Thickness(5d, 0d, 5d, 0d);
            tile.Children.Add(outline);
            mediaStack.Margin = new Thickness(10d, 7d, 8d, 7d);
            tile.Children.Add(mediaStack);
            media.Children.Add(tile);
        };
        mediaRow("Live Stream", "Featured streamer");
        mediaRow("Empyrean Radio", "Music while you play");
        blocks.Children.Add(media);
        // These elements are fields reused on each render, so a previous parent has to be gone
        // before they are added here; WPF allows a visual only one parent.
        if (this.companionStatus.Text.Length > 0) blocks.Children.Add(this.companionStatus);
        blocks.Children.Add(this.companionSettings);
        blocks.Children.Add(this.companionFrameNote);
        return blocks;
    }

    /// <summary>
    /// A visible companion window is only brought to the front; otherwise a new one is built,
    /// replacing the field, then shown and activated.
    /// </summary>
    private void OpenCompanionFromLauncher()
    {
        if (this.companion != null && this.companion.IsVisible)
        {
            this.companion.Activate();
        }
        else
        {
            this.companion = BuildCompanion2();
            this.companion.ShowActivated = true;
            this.companion.Show();
            this.companion.Activate();
        }
    }

    /// <summary>
    /// With text, a two-row grid holds a label row (name left, "v / max" right) above the track;
    /// without text, it holds only the track and a smaller bottom margin.
    /// </summary>
    private UIElement StatBar(string label, int? v, int? max, Color col, double height, bool text = false)
    {
        Grid rowStack = new Grid();
        rowStack.Margin = new Thickness(0d, 0d, 0d, (double)(text ? 5 : 3));
        if (text)
        {
            rowStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            DockPanel labels = new DockPanel();
            // The value reads like "750 / 1000" and becomes a dash when either number is missing.
            TextBlock value = DT((v.HasValue && max.HasValue) ? (v + " / " + max) : "—", 9.5, DTxt, false, 0d);
            DockPanel.SetDock(value, Dock.Right);
            labels.Children.Add(value);
            labels.Children.Add(DT(label, 9d, DMut, false, 0d));
            rowStack.Children.Add(labels);
        }
        Border track = new Border();
        track.Height = height;
        track.CornerRadius = new CornerRadius(height / 2d);
        track.Background = B(Colors.White, 22);
        track.ClipToBounds = true;
        track.Margin = new Thickness(0d, (double)(text ? 2 : 0), 0d, 0d);
        // Fill fraction clamped to 0..1, and 0 when a value is missing or max is not positive;
        // e.g. 750 of 1000 gives 0.75, and 1200 of 1000 gives 1.
        double frac = (v.HasValue && max.HasValue && max.Value > 0) ? Math.Max(0d, Math.Min(1d, v.Value / ((double)max.Value))) : 0d;
        // Fill runs from a lighter tint of the bar's colour into the colour itself.
        LinearGradientBrush fillBrush = new LinearGradientBrush(
            Color.FromArgb(255, (byte)Math.Min(255, col.R + 40), (byte)Math.Min(255, col.G + 40), (byte)Math.Min(255, col.B + 40)),
            col, 90d);
        Border fill = new Border();
        fill.CornerRadius = new CornerRadius(height / 2d);
        fill.HorizontalAlignment = HorizontalAlignment.Left;
        fill.Background = fillBrush;
        fill.Effect = new DropShadowEffect { Color = col, BlurRadius = 6d, ShadowDepth = 0d, Opacity = 0.5 };
        track.Child = fill;
        // The track's width is known only after layout, so the fill width is set on each size
        // change from the fraction captured when the bar was built.
        track.SizeChanged += delegate(object o, SizeChangedEventArgs e)
        {
            fill.Width = e.NewSize.Width * frac;
        };
        if (text) { Grid.SetRow(track, 1); }
        rowStack.Children.Add(track);
        return rowStack;
    }

    /// <summary>
    /// True when max HP or max MP is known; SD and AG maxima are not checked.
    /// </summary>
    private bool HasVitals(CharacterCard c)
    {
        return c != null && (c.maxHp != null || c.maxMp != null);
    }

    private string Location(CharacterCard c)
    {
        // Coordinates are appended only when x has a value; y is printed as it stands.
        return (c.map ?? "Unknown") + (c.x.HasValue ? "  " + c.x + ", " + c.y : "");
    }

    private string LiveAge()
    {
        // MinValue means no live update has been recorded yet, so no age is shown; dashLiveAt is
        // compared with UtcNow and is read as UTC.
        if (this.dashLiveAt == DateTime.MinValue) { return null; }
        int s = (int)(DateTime.UtcNow - this.dashLiveAt).TotalSeconds;
        // Ages of 0 or 1 second read "live"; e.g. 42 seconds gives "updated 42s ago".
        return (s > 1 ? "updated " + s + "s ago" : "live");
    }

    private string OptionPath
    {
        get
        {
            // Resolves the option file path under root through Engine.Safe.
            return Engine.Safe(root, "LauncherOption.if", true);
        }
    }

    /// <summary>
    /// Reads the whole option file and returns its account id; a missing file, a read error or a
    /// parse failure all yield null.
    /// </summary>
    private string CurrentGameId()
    {
        try
        {
            return new MuOptionDocument(File.ReadAllBytes(OptionPath)).AccountId;
        }
        catch
        {
            return null;
        }
    }
}
