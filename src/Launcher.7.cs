/*
 * Records where the companion window docks, runs a headless self-test of the companion's
 * placement, title-parsing, hero-selection and preference logic, and builds the dashboard's
 * sign-in, account and heroes pages. The pages read shared fields (compApi.Token, dashRoster,
 * compWarehouse, dashPage, compAuthError, compAccountTab, compClients, compMeAt), and state
 * changes take effect only when compRelayout or the supplied layout action rebuilds them.
 * SessionExpired has to clear the token before relayout, because SignedInAs, and through it
 * AccountPage, decides between the login and account views from the token alone. CompanionSelfTest
 * is static and touches only the temp directory it is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

public partial class Launcher : Window
{
    /// <summary>
    /// Appends one JSON object per call to dock.jsonl, which gives a JSON Lines log of each
    /// placement with its monitor, work area, size, position, scale, topmost flag and client
    /// counts.
    /// </summary>
    void DockReceipt(Window w, CompanionNative.MONITORINFOEX mi, System.Drawing.Rectangle work, System.Drawing.Size size, System.Drawing.Point at, double scale)
    {
        // Any exception from creating the directory, serializing or appending is swallowed, so a
        // receipt failure never reaches the docking code that called this.
        try
        {
            // CaptureDirectory takes precedence over the WELNENOR_COMPANION_RECEIPT environment
            // variable. With neither one set, no receipt is written.
            var dir = CaptureDirectory ?? Environment.GetEnvironmentVariable("WELNENOR_COMPANION_RECEIPT");
            // The ?? only falls through on null, so an empty CaptureDirectory is not replaced by
            // the environment variable and also ends here without writing.
            if (string.IsNullOrEmpty(dir)) { return; }
            Directory.CreateDirectory(dir);
            // The trailing newline keeps one record per line; detected counts every scanned
            // client, while inWorld counts only those with InWorld set.
            File.AppendAllText(Path.Combine(dir, "dock.jsonl"), Engine.Json.Serialize(new
            {
                at = DateTime.UtcNow.ToString("o"), side = compPrefs.Side, monitor = mi.szDevice,
                work = new { l = work.Left, t = work.Top, r = work.Right, b = work.Bottom },
                size = new { w = size.Width, h = size.Height }, pos = new { x = at.X, y = at.Y },
                scale, topMost = w.Topmost, detected = compClients.Count, inWorld = compClients.FindAll(c => c.InWorld).Count,
            }) + "\n");
        }
        catch { }
    }

    // Headless regression for the companion's placement + client-scan logic. Writes companion-test.txt.
    public static int CompanionSelfTest(string dir)
    {
        Directory.CreateDirectory(dir);
        // fail counts failed checks and decides both the summary line and the exit code.
        var log = new List<string>(); var fail = 0;
        // Every check adds one PASS or FAIL line in run order, so the written log mirrors the
        // sequence of assertions below.
        Action<string, bool> ok = (name, cond) => { log.Add((cond ? "PASS  " : "FAIL  ") + name); if (!cond) { fail++; } };
        Func<int, int, int, int, System.Drawing.Rectangle> r = (l, t, rr, b) => System.Drawing.Rectangle.FromLTRB(l, t, rr, b);
        // The expected values below fit right edge minus width minus margin and bottom minus
        // height minus margin: 1920-274-4=1642 and 1032-308-4=720.
        var area = r(0, 0, 1920, 1032); var sz = new System.Drawing.Size(274, 308);
        var got = CompanionDockMath.Place(area, sz, "right", 4);
        ok("100% right: x=1642 y=720", got.X == 1642 && got.Y == 720);
        got = CompanionDockMath.Place(area, sz, "left", 4);
        ok("100% left: x=4 y=720", got.X == 4 && got.Y == 720);
        // At 150% the card is ceil(274*1.5)=411 by ceil(308*1.5)=462, and with a margin of 6 that
        // gives 1920-411-6=1503 and 1032-462-6=564.
        var sz2 = new System.Drawing.Size((int)Math.Ceiling(sz.Width * 1.5), (int)Math.Ceiling(sz.Height * 1.5));
        got = CompanionDockMath.Place(area, sz2, "right", 6);
        ok("150% right: inside work area, bottom-right", got.X == 1503 && got.Y == 564 && got.X + sz2.Width <= 1920 && got.Y + sz2.Height <= 1032);
        // Second monitor at x=1982, taller than the primary.
        var mon2 = r(1982, 0, 1982 + 2498, 1440); // 1982..4480 x 0..1440
        // On the second monitor, left gives 1982+4=1986 and the bottom gives 1440-308-4=1128;
        // right gives 4480-274-4=4202.
        got = CompanionDockMath.Place(mon2, sz, "left", 4);
        ok("monitor 2 left: x=1986 y=1128", got.X == 1986 && got.Y == 1128);
        got = CompanionDockMath.Place(mon2, sz, "right", 4);
        ok("monitor 2 right: x=4202", got.X == 4202);
        // A monitor left of the primary has negative coordinates: a card dropped there
        // must land inside it with its real global (negative) coordinates.
        var mon3 = r(-1600, 100, 0, 1000);
        // The right edge is 0, so x=0-274-4=-278, and y=1000-308-4=688.
        got = CompanionDockMath.Place(mon3, sz, "right", 4);
        ok("negative-coordinate monitor right: x=-278 y=688", got.X == -278 && got.Y == 688);
        // Taskbar at top (work area top > 0) stays unobscured.
        var topBar = r(0, 48, 1920, 1080);
        // Bottom 1080 minus 308 minus 4 gives 768; the expected y depends only on the bottom edge
        // and margin.
        got = CompanionDockMath.Place(topBar, sz, "left", 4);
        ok("top taskbar: y=768", got.Y == 768);
        // A card taller than the work area is pinned to its top, never negative-clipped off-screen.
        var tiny = r(0, 0, 1366, 728);  // shorter than the 876px settings card
        // Unclamped, y would be 728-876-4=-152, which the expectation pins to the work-area top of
        // 0; x is 1366-464-4=898.
        got = CompanionDockMath.Place(tiny, new System.Drawing.Size(464, 876), "right", 4);
        ok("too tall: y clamped to work top", got.Y == 0 && got.X == 898);
        // The first card is centered at x=437 and the second at 1537 in a 1920-wide area; on
        // monitor 2 the midpoint is 3231, and the card there spans 2100 to 2374.
        ok("drop on left half -> left", CompanionDockMath.SideFor(area, r(300, 500, 574, 808)) == "left");
        ok("drop on right half -> right", CompanionDockMath.SideFor(area, r(1400, 500, 1674, 808)) == "right");
        ok("drop on monitor 2 left half -> left", CompanionDockMath.SideFor(mon2, r(2100, 300, 2374, 608)) == "left");

        // A title without a Resets field is expected to give Resets 0 rather than fail to parse.
        var mf = MuFrameStatus.FromTitle("WelnenorMU - Powered by IGCN - Name: [QABank01] Level: [344] Master Level: [0]");
        ok("title without resets", mf != null && mf.InWorld && mf.Character == "QABank01" && mf.Level == 344 && mf.Resets == 0);
        mf = MuFrameStatus.FromTitle("WelnenorMU - Powered by IGCN - Name: [Dark] Level: [400] Master Level: [1400] Resets: [70]");
        ok("title with resets", mf != null && mf.Character == "Dark" && mf.MasterLevel == 1400 && mf.Resets == 70);
        // A title without a Name field still parses to a non-null status, only with InWorld false.
        mf = MuFrameStatus.FromTitle("WelnenorMU - Powered by IGCN");
        ok("login/character select = not in world", mf != null && !mf.InWorld);

        // Dashboard resolution: in-game client beats signed-in roster (window level wins over the
        // pack's cached numbers), and a header pick clears itself once that client closes.
        var roster = new CharacterRoster
        {
            characters = new CharacterCard[]
            {
                new CharacterCard { name = "Dark", level = 380, onlineStatus = "offline", map = "Lorencia" },
                new CharacterCard { name = "Alt", level = 200 },
            },
        };
        // List order matters: "Other" comes first, which the not-signed-in case below relies on to
        // show scan order winning.
        var clients = new List<GameClient>
        {
            new GameClient { Pid = 1, InWorld = true, Name = "Other", Level = 150 },
            new GameClient { Pid = 2, InWorld = true, Name = "Dark", Level = 400, Resets = 70 },
        };
        // pick is passed by ref so PickHero can clear a header choice whose client has gone.
        string pick = null;
        var hero = PickHero(roster, clients, ref pick);
        // Level 400 and resets 70 come from the window while map Lorencia comes from the roster,
        // so the hero is a merge of both sources.
        ok("owned in-game hero first (window level merged)", hero != null && hero.name == "Dark" && hero.level == 400 && hero.resets == 70 && hero.onlineStatus == "online" && hero.map == "Lorencia");
        // The merged hero must be a separate object; if PickHero wrote into the roster card, a
        // later logout would still show it online at level 400.
        ok("roster entry not mutated (logout shows Offline)", roster.characters[0].onlineStatus == "offline" && roster.characters[0].level == 380);
        pick = "Other"; // pinned via the header switcher
        hero = PickHero(roster, clients, ref pick);
        ok("picked other-account client shows from title only", hero != null && hero.name == "Other" && hero.source == "window" && hero.map == null);
        pick = "Gone"; // that client closed
        hero = PickHero(roster, clients, ref pick);
        // "Gone" matches no client, so the pick is dropped and resolution falls back to the owned
        // in-game hero.
        ok("picked client closed -> falls back, pick cleared", hero != null && hero.name == "Dark" && pick == null);
        // Not signed in: any in-world client is still the hero; character select is not.
        pick = null;
        hero = PickHero(null, clients, ref pick);
        ok("not signed in: first in-game client in scan order", hero != null && hero.name == "Other" && hero.source == "window");
        var cs = new List<GameClient> { new GameClient { Pid = 3, InWorld = false } };
        // A client that is not in world never becomes the hero, even with no roster to compete
        // against.
        ok("only character select: no hero", PickHero(null, cs, ref pick) == null);
        // The same Pid with login data added must give a different signature, otherwise a
        // change-detecting scan would miss the login.
        ok("signature changes on login", GameClientScan.Signature(new List<GameClient> { new GameClient { Pid = 5 } }) != GameClientScan.Signature(new List<GameClient> { new GameClient { Pid = 5, InWorld = true, Name = "Dark", Level = 1 } }));

        // Per-folder preference round-trip using a temp root.
        var root = Path.Combine(dir, "prefs-root");
        Directory.CreateDirectory(root);
        // The root has no saved preferences yet, so both defaults are read from a fresh Read.
        ok("no prefs -> ask (side null), topmost on", CompanionPrefs.Read(root).Side == null && CompanionPrefs.Read(root).TopMost);
        // Monitor is stored as a device name in the same form as MONITORINFOEX.szDevice logged by
        // DockReceipt.
        CompanionPrefs.Save(root, new CompanionPrefs { Side = "left", Monitor = @"\\.\DISPLAY2" });
        var loaded = CompanionPrefs.Read(root);
        ok("prefs saved: left on DISPLAY2", loaded.Side == "left" && loaded.Monitor == @"\\.\DISPLAY2");
        // The file is overwritten directly under .empyrean, so a side outside left and right is
        // expected to read back as null.
        File.WriteAllText(Path.Combine(root, ".empyrean", "companion.json"), "{\"Side\":\"center\"}");
        ok("invalid side ignored", CompanionPrefs.Read(root).Side == null);

        // The summary line is written after all checks, and the method returns 0 only when fail is
        // zero, otherwise 1.
        log.Add(fail == 0 ? "ALL PASS" : "FAILURES: " + fail);
        File.WriteAllLines(Path.Combine(dir, "companion-test.txt"), log);
        return fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// A leftover Account name is hidden whenever the token is null, so every sign-in check
    /// throughout this code reduces to the token.
    /// </summary>
    string SignedInAs { get { return compApi.Token == null ? null : compApi.Account; } }

    // ── Dashboard session ──────────────────────────────────────────────────

    void SessionExpired()
    {
        // The stored session, the token, the cached roster and the warehouse are all dropped
        // before any page is rebuilt, so no pane can render stale account data.
        CompanionSession.Clear();
        compApi.Token = null;
        dashRoster = null; compWarehouse = null;
        // Only the account page switches to login; other pages keep showing, now without roster or
        // warehouse data.
        if (dashPage == "account")
        {
            dashPage = "login";
            // An existing error message is kept rather than replaced by the generic session-ended
            // text.
            if (compAuthError == null) { compAuthError = "Your session ended. Please sign in again."; }
            compRelayout();
        }
    }

    void OpenCompanionAccount(bool register)
    {
        // Registration only opens the website and leaves the companion window untouched.
        if (register) { Engine.Link("/#register"); return; }
        // A new companion window is built whenever none exists or the current one is hidden.
        if (companion == null || !companion.IsVisible) { var w = BuildCompanion2(); companion = w; w.ShowActivated = true; w.Show(); }
        // The full, non-compact view is forced so the account or login page has room to show.
        compCompact = false;
        dashPage = SignedInAs != null ? "account" : "login";
        compRelayout();
        // Activation failures are ignored; the page is already set either way.
        try { companion.Activate(); } catch { }
    }

    System.Windows.UIElement LoginPage()
    {
        var f = new ei { ako = this };
        // The panel and each input are stored on f so its submit handler can read them later.
        var p = f.p = new StackPanel { Margin = new System.Windows.Thickness(4, 18, 4, 0) };
        p.Children.Add(DT(Spaced("SIGN IN"), 12, DTeal, true));
        var lead = DT("Your heroes, Jewel Bank and warehouse in one place. Use your game account.", 10.5, DMut);
        lead.TextWrapping = TextWrapping.Wrap; lead.TextTrimming = TextTrimming.None; lead.Margin = new System.Windows.Thickness(0, 4, 0, 12);
        p.Children.Add(lead);
        var user = f.user = (TextBox)f.AddField("GAME ACCOUNT", new TextBox { MaxLength = 10 });
        var pass = f.pass = (PasswordBox)f.AddField("PASSWORD", new PasswordBox { MaxLength = 20 });
        // compAuthError carries a message across rebuilds, so an error set before relayout shows
        // on the new form.
        var error = f.error = DT(compAuthError ?? "", 11, System.Windows.Media.Color.FromRgb(255, 150, 165));
        error.TextWrapping = TextWrapping.Wrap; error.TextTrimming = TextTrimming.None; error.Margin = new System.Windows.Thickness(0, 0, 0, 8);
        p.Children.Add(error);
        var submit = f.submit = Gem("SIGN IN", true, "Sign in");
        submit.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        p.Children.Add(submit);
        var reg = DT("New here? Create an account on the website", 11, DTeal);
        reg.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; reg.Margin = new System.Windows.Thickness(0, 12, 0, 0); reg.Cursor = System.Windows.Input.Cursors.Hand;
        reg.MouseLeftButtonUp += (o, e) => Engine.Link("/#register");
        p.Children.Add(reg);
        var note = DT("Your password is never stored. The companion keeps only a sign-in token (7 days), encrypted for your Windows user.", 9, DMut);
        note.TextWrapping = TextWrapping.Wrap; note.TextTrimming = TextTrimming.None; note.TextAlignment = TextAlignment.Center; note.Margin = new System.Windows.Thickness(10, 12, 10, 0);
        p.Children.Add(note);
        // Handlers are attached only after every control exists and has been stored on f.
        f.go = f.Submit;
        submit.Click += f.SubmitClick;
        pass.KeyDown += f.SubmitKey;
        user.Loaded += f.FocusUser;
        return p;
    }

    System.Windows.UIElement AccountPage(Action layout)
    {
        // Callers can route to the account page without checking the token, since a signed-out
        // state renders the login form here.
        if (SignedInAs == null) { return LoginPage(); }

        var dock = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        var bar = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(2, 0, 2, 8) };
        System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top);
        dock.Children.Add(bar);
        var sign = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(8), BorderThickness = new System.Windows.Thickness(1),
            BorderBrush = B(DRim, 120),
            Padding = new System.Windows.Thickness(10, 3, 10, 3), Cursor = System.Windows.Input.Cursors.Hand,
            Child = DT("LOG OUT", 10, DTxt), ToolTip = "Sign out of this companion",
        };
        // Clicking the pill calls CompanionSignOut directly, without asking for confirmation
        // first.
        sign.MouseLeftButtonUp += (o, e) => CompanionSignOut();
        System.Windows.Automation.AutomationProperties.SetName(sign, "Log out");
        System.Windows.Controls.DockPanel.SetDock(sign, System.Windows.Controls.Dock.Right);
        bar.Children.Add(sign);
        var line = new System.Windows.Controls.TextBlock { FontSize = 11, Foreground = B(DMut, 255), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        line.Inlines.Add("● ");
        line.Inlines.Add(new System.Windows.Documents.Run(SignedInAs) { Foreground = B(DTxt, 255), FontWeight = System.Windows.FontWeights.SemiBold });
        // The hero count and online count appear only once a roster has loaded, and the online
        // part only when at least one hero is online.
        if (dashRoster != null)
        {
            line.Inlines.Add("  · " + dashRoster.characters.Length + " heroes" + (dashRoster.onlineCount > 0 ? " · " + dashRoster.onlineCount + " in game" : ""));
        }
        bar.Children.Add(line);

        // The companion keeps the game's three corners: Heroes, Jewel Bank, Warehouse.
        var tabs = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        System.Windows.Controls.DockPanel.SetDock(tabs, System.Windows.Controls.Dock.Top);
        dock.Children.Add(tabs);
        var tabOwner = new em { owner = this, layout = layout };
        // Each key doubles as the compAccountTab value, the upper-cased label and the automation
        // name.
        foreach (var key in new[] { "heroes", "jewels", "warehouse" })
        {
            var on = compAccountTab == key;
            var pill = DT(Spaced(key.ToUpperInvariant()), 9.5, on ? System.Windows.Media.Colors.White : DMut, true);
            pill.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; pill.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            var segment = new System.Windows.Controls.Border
            {
                Height = 30, Margin = new System.Windows.Thickness(3, 0, 3, 0), CornerRadius = new System.Windows.CornerRadius(9),
                BorderThickness = new System.Windows.Thickness(1),
                BorderBrush = on ? B(DTeal, 255) : B(DRim, 80),
                Background = on ? B(System.Windows.Media.Color.FromRgb(20, 60, 72), 170) : B(System.Windows.Media.Color.FromRgb(16, 20, 52), 140),
                Child = pill, Cursor = System.Windows.Input.Cursors.Hand,
            };
            // A fresh handler object is built per segment with its own key, while all three share
            // tabOwner and its layout action.
            segment.MouseLeftButtonUp += new en { outer = tabOwner, key = key }.OnTabClick;
            System.Windows.Automation.AutomationProperties.SetName(segment, key);
            tabs.Children.Add(segment);
        }
        // Any tab value other than jewels or warehouse, null included, shows the heroes pane.
        System.Windows.UIElement content = compAccountTab == "jewels" ? JewelPane()
            : compAccountTab == "warehouse" ? WarehousePane(layout) : AccountHeroes();
        dock.Children.Add(content);
        return dock;
    }

    System.Windows.UIElement AccountHeroes()
    {
        var col = new StackPanel();
        // Without a roster, a note from dashRosterNote is shown if one was set, otherwise a
        // loading message.
        if (dashRoster == null)
        {
            col.Children.Add(Plate(DT(dashRosterNote ?? "Loading heroes…", 12, DMut), 12));
            return col;
        }
        if (dashRoster.characters.Length == 0)
        {
            col.Children.Add(Plate(DT("No heroes on this account yet.", 12, DMut), 12));
            return col;
        }
        // Online first, then resets, then level.
        foreach (var h in dashRoster.characters.OrderByDescending(x => x.onlineStatus == "online").ThenByDescending(x => x.resets ?? 0).ThenByDescending(x => x.level).Take(10))
        {
            // Names match case-insensitively and only in-world clients count, so a client at
            // character select never marks a hero live.
            var live = compClients.FirstOrDefault(w => w.InWorld && string.Equals(w.Name, h.name, StringComparison.OrdinalIgnoreCase));
            // A hero counts as online if the server says so or a matching client is in world on
            // this PC.
            var on = h.onlineStatus == "online" || live != null;
            var left = new System.Windows.Controls.DockPanel();
            var text = new StackPanel();
            text.Children.Add(DT(h.name, 15, DTxt, true));
            // A live window level above zero overrides the roster level; missing resets show as 0.
            text.Children.Add(DT((h.className ?? "") + " · Lv " + (live != null && live.Level > 0 ? live.Level : h.level) + " / ML " + h.masterLevel + " · Resets " + (h.resets ?? 0), 10.5, DMut));
            if (h.map != null)
            {
                // Coordinates are shown only when both x and y are present, and offline heroes get
                // a last-seen suffix.
                var loc = DT("◈ " + h.map + (h.x.HasValue && h.y.HasValue ? "  " + h.x + ", " + h.y : "") + (on ? "" : " · last seen"), 10, System.Windows.Media.Color.FromRgb(207, 210, 245));
                loc.Margin = new System.Windows.Thickness(0, 2, 0, 0);
                text.Children.Add(loc);
            }
            // Vitals: cached (/auth/me) or the last signed-in poll's snapshot. Never the window title.
            if (HasVitals(h))
            {
                var vitals = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new System.Windows.Thickness(0, 5, 0, 0) };
                var hp = StatBar("HP", h.hp, h.maxHp, CHp, 5);
                ((System.Windows.FrameworkElement)hp).Margin = new System.Windows.Thickness(0, 0, 4, 0); vitals.Children.Add(hp);
                var mp = StatBar("MP", h.mp, h.maxMp, CMp, 5);
                ((System.Windows.FrameworkElement)mp).Margin = new System.Windows.Thickness(4, 0, 0, 0); vitals.Children.Add(mp);
                // SD and AG enter the tooltip only when their maximum has a value.
                vitals.ToolTip = "HP " + h.hp + " / " + h.maxHp + "  ·  MP " + h.mp + " / " + h.maxMp
                    + (h.maxSd.HasValue ? "  ·  SD " + h.sd + " / " + h.maxSd : "") + (h.maxAg.HasValue ? "  ·  AG " + h.ag + " / " + h.maxAg : "");
                text.Children.Add(vitals);
            }
            // The label has three states: in world here, online elsewhere, or offline.
            var state = DT(on ? (live != null ? "● On this PC" : "● Online") : "○ Offline", 10.5, on ? DTeal : DMut);
            state.VerticalAlignment = System.Windows.VerticalAlignment.Top; state.Margin = new System.Windows.Thickness(0, 3, 0, 0);
            System.Windows.Controls.DockPanel.SetDock(state, System.Windows.Controls.Dock.Right);
            left.Children.Add(state);
            left.Children.Add(text);
            var card = Plate(left, 10);
            card.Margin = new System.Windows.Thickness(0, 0, 0, 7);
            if (on) { card.BorderBrush = B(DTeal, 150); }
            col.Children.Add(card);
        }
        // compMeAt at MinValue means no fetch has completed, so no age line is shown; a fetch 42.7
        // s ago reads "Updated 42 s ago", and a future timestamp is clamped to 0.
        var fresh = compMeAt == DateTime.MinValue ? null : "Updated " + Math.Max(0, (int)(DateTime.UtcNow - compMeAt).TotalSeconds) + " s ago · refreshes every 30 s";
        if (fresh != null)
        {
            var age = DT(fresh, 9.5, DMut);
            age.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; age.Margin = new System.Windows.Thickness(0, 2, 0, 0);
            col.Children.Add(age);
        }
        // Only the populated list is scrollable; the loading and empty cases return the bare
        // panel.
        return new System.Windows.Controls.ScrollViewer { Content = col, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
    }
}
