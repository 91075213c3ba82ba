/*
 * Keeps the companion dashboard current and manages its account session. A timer-driven helper
 * polls roster and live character data, rescans game clients and redoes the layout when something
 * changed. Startup starts the timers, subscribes to preference and display events, then restores a
 * saved session. Live data is merged by character name into the cached roster and, when a game is
 * attached, written out as a frame status. Auth failures end the session through SessionExpired,
 * while other errors are kept as note text.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

public partial class Launcher : Window {

    private sealed partial class cq
    {
        public Launcher aeu;
        /// <summary>
        /// Counts PollDash calls so that every sixth call reloads the full roster instead of
        /// fetching live data.
        /// </summary>
        public int polls;
        public System.Windows.Window window;
        public Action layout;
        public System.Windows.Threading.DispatcherTimer compScan;
        /// <summary>
        /// Used by ScanTick to tell whether any scanned client is in the world.
        /// </summary>
        public Func<GameClient, bool> afj = c => c.InWorld;
        public Action prefsChanged;
        public EventHandler display;
        public Microsoft.Win32.UserPreferenceChangedEventHandler pref;

        /// <summary>
        /// With no username and no "characters.json" fixture nothing happens. On calls 6, 12, 18 or
        /// with no roster, the roster is reloaded; otherwise live data is fetched only while
        /// online. compLiveAsked is stamped before the await so ScanTick's throttle counts this
        /// request.
        /// </summary>
        public async void PollDash()
        {
            polls++;
            if (aeu.accountClient.Username == null && Launcher.DashFixture("characters.json") == null) return;
            if (polls % 6 == 0 || aeu.dashRoster == null) { aeu.LoadDashRoster(); return; }
            if (!aeu.OnlineNow()) return;
            aeu.compLiveAsked = DateTime.UtcNow;
            await aeu.LoadDashLive();
            layout();
        }

        public async void ScanTick()
        {
            bool changed = aeu.ScanClients();
            aeu.UpdateTopMost(window);
            aeu.KeepDocked(window);
            // Topmost and docking are applied before this check, so they run on every tick even
            // when the scan found no change.
            if (!changed) return;
            if (!aeu.HoldLayout) layout();
            // While signed in, the account is refreshed at most once per five seconds and the live
            // and roster path is skipped.
            if (aeu.SignedInAs != null)
            {
                TimeSpan sinceMe = DateTime.UtcNow - aeu.compMeAt;
                if (sinceMe.TotalSeconds > 5) await aeu.RefreshCompanionAccount(false);
                return;
            }
            bool inGame = aeu.compClients.Any(afj);
            TimeSpan sinceLive = DateTime.UtcNow - aeu.compLiveAsked;
            // Throttle shared with PollDash: a request made 1.0 s ago returns here, and one made 4
            // s ago goes on and restamps the time.
            if (sinceLive.TotalSeconds < 3.2) return;
            aeu.compLiveAsked = DateTime.UtcNow;
            // With a client in the world the roster is reloaded rather than the live data.
            if (inGame) { aeu.LoadDashRoster(); return; }
            await aeu.LoadDashLive();
            layout();
        }

        public async void StartCompanion()
        {
            // Docking, timers and subscriptions come first; the roster is loaded only when
            // restoring the session did not sign in.
            aeu.DockCompanion(window);
            aeu.dashClock.Start();
            aeu.compPoll.Start();
            compScan.Start();
            // Subscribed before the await, so a window closed while the session is restored has
            // them removed by its Closed handler.
            CompanionPrefs.Changed += prefsChanged;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += display;
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += pref;
            aeu.LoadDashEvents();
            await aeu.RestoreCompanionSession();
            if (aeu.SignedInAs == null) aeu.LoadDashRoster();
        }
    }

    private async Task LoadDashLive()
    {
        if (dashRoster == null || dashRoster.characters == null || accountClient.Username == null) return;
        try
        {
            LiveRoster live = await accountClient.LiveCharacters();
            if (live == null || live.characters == null) return;
            foreach (CharacterCard l in live.characters)
            {
                // Cards are matched by name, taking the first on duplicates; live entries with no
                // cached card are dropped.
                CharacterCard a = dashRoster.characters.FirstOrDefault(x => x.name == l.name);
                if (a == null) continue;
                // An explicit online flag wins over the status string; with neither, the old
                // status stays.
                if (l.online.HasValue) a.onlineStatus = l.online.Value ? "online" : "offline";
                else if (l.onlineStatus != null) a.onlineStatus = l.onlineStatus;
                if (l.map != null) a.map = l.map;
                if (l.x.HasValue) { a.x = l.x; a.y = l.y; }
                // A zero level, zero master level or null resets counts as absent and keeps the
                // cached value, but the gauges below are always overwritten.
                if (l.level > 0) a.level = l.level;
                if (l.masterLevel > 0) a.masterLevel = l.masterLevel;
                if (l.resets.HasValue) a.resets = l.resets;
                a.hp = l.hp; a.maxHp = l.maxHp;
                a.mp = l.mp; a.maxMp = l.maxMp;
                a.sd = l.sd; a.maxSd = l.maxSd;
                a.ag = l.ag; a.maxAg = l.maxAg;
            }
            if (live.accountOnline.HasValue) dashRoster.accountOnline = live.accountOnline.Value;
            if (game != null)
            {
                // The first character flagged online becomes the frame status; with none, InWorld
                // is false and the numbers are zero.
                CharacterCard w = live.characters.FirstOrDefault(x => x.online == true);
                MuFrameStatus status = new MuFrameStatus();
                status.InWorld = w != null;
                status.Character = w == null ? null : w.name;
                status.Map = w == null ? null : w.map;
                status.X = w != null ? w.x : null;
                status.Y = w != null ? w.y : null;
                status.Level = w == null ? 0 : w.level;
                status.MasterLevel = w == null ? 0 : w.masterLevel;
                status.Resets = w == null || !w.resets.HasValue ? 0 : w.resets.Value;
                // The class name comes from the cached roster, looked up by the online character's
                // name.
                status.ClassName = w != null ? dashRoster.characters.Where(x => x.name == w.name).Select(x => x.className).FirstOrDefault() : null;
                MuFrameStatus.Write(root, status);
            }
            dashLiveAt = DateTime.UtcNow;
            dashLiveNote = null;
        }
        catch (UnauthorizedAccessException)
        {
            // An auth failure drops the roster and ends the session; any other error keeps the
            // roster and stores its message as the note.
            dashRoster = null;
            SessionExpired();
        }
        catch (Exception e)
        {
            dashLiveNote = e.Message;
        }
    }

    private sealed class TestLog {
        public System.Collections.Generic.List<string> log;
        public int fail;

        public TestLog() {
        }

        /// <summary>
        /// Appends a PASS or FAIL line and counts failures; log has to be assigned first, since the
        /// constructor leaves it unset.
        /// </summary>
        public void Check(string n, bool ok) { log.Add((ok ? "PASS " : "FAIL ") + n); if (!ok) fail++; }
    }

    private async Task RestoreCompanionSession()
    {
        // Returns when a token already exists or sign-in is busy. A saved session is preferred,
        // and the test login runs only when both test settings are set.
        if (compApi.Token != null || compAuthBusy) return;
        string account, token;
        if (CompanionSession.Load(out account, out token))
        {
            compApi.Token = token;
            compApi.Account = account;
            await RefreshCompanionAccount(true);
            return;
        }
        if (Launcher.TestAutoLogin == null || CompanionApi.TestBase == null) return;
        await TestLogin();
    }

    private async Task RefreshCompanionAccount(bool withWarehouse)
    {
        if (compApi.Token == null) return;
        try
        {
            MeView me = await compApi.Me();
            dashRoster = CompanionApi.ToRoster(me);
            // The jewel list is kept only when present with 60 entries or fewer; otherwise it is
            // cleared.
            compJewelList = me.jewels != null && me.jewels.Length <= 60 ? me.jewels : null;
            dashRosterNote = null;
            compMeAt = DateTime.UtcNow;
            if (dashRoster.characters != null) MuFrame.RememberClasses(root, dashRoster.characters.Select(x => new KeyValuePair<string, string>(x.name, x.className)));
            if (withWarehouse)
            {
                try
                {
                    compWarehouse = await compApi.Warehouse();
                    compWarehouseNote = null;
                }
                catch (CompanionAuthException)
                {
                    // Rethrown so the outer handler ends the session; other warehouse errors only
                    // set the warehouse note and keep the roster.
                    throw;
                }
                catch (Exception x)
                {
                    compWarehouseNote = x.Message;
                }
            }
        }
        catch (CompanionAuthException ex)
        {
            compAuthError = ex.Message;
            SessionExpired();
        }
        catch (Exception e)
        {
            // A note is shown only when there is no roster to display.
            dashRosterNote = dashRoster == null ? e.Message : null;
        }
        // Runs after success and after errors alike, so the dashboard reflects the new notes.
        if (dashRender != null) dashRender();
    }

    private async Task TestLogin()
    {
        try
        {
            // Reads a JSON object from the test file; a missing "username" or "password" key
            // throws and lands in the catch below.
            Dictionary<string, string> creds = Engine.Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(Launcher.TestAutoLogin));
            await compApi.Login(creds["username"], creds["password"]);
            CompanionSession.Save(compApi.Token, compApi.Account);
            dashPage = "account"; compCompact = false;
            await RefreshCompanionAccount(true);
        }
        catch (Exception x)
        {
            compAuthError = "Test login failed: " + x.Message;
        }
    }

    private async void CompanionSignOut()
    {
        // The busy flag blocks overlapping sign-outs; the finally resets local state even when
        // Logout throws.
        if (compAuthBusy) return;
        compAuthBusy = true;
        try
        {
            await compApi.Logout();
        }
        finally
        {
            compAuthBusy = false;
            dashPage = "login"; compAuthError = null;
            SessionExpired();
            dashRosterNote = null;
            compRelayout();
        }
    }

    private sealed partial class ei {
        public System.Windows.Controls.StackPanel p;
        public System.Windows.Controls.TextBox user;
        public System.Windows.Controls.PasswordBox pass;
        public System.Windows.Controls.TextBlock error;
        public System.Windows.Controls.Button submit;
        public Func<Task> go;
        public Launcher ako;

        public ei() {
        }

        /// <summary>
        /// Adds a spaced label, then the styled control, to p, and names the control for automation
        /// with the same label.
        /// </summary>
        public Control AddField(string label, Control c) {
            p.Children.Add(ako.DT(Spaced(label), 8.5, DMut, false, 0));
            c.Height = 36; c.FontSize = 14; c.Margin = new Thickness(0, 3, 0, 11);
            c.Foreground = B(DTxt, 255); c.Background = B(Color.FromRgb(16, 20, 52), 220);
            c.BorderBrush = B(DRim, 110); c.BorderThickness = new Thickness(1);
            c.Padding = new Thickness(10, 7, 10, 4); AutomationProperties.SetName(c, label);
            p.Children.Add(c);
            return c;
        }

        public void FocusUser(object o, RoutedEventArgs e) {
            // Focus is skipped when RenderOnly is set.
            if (!RenderOnly) user.Focus();
        }
    }
}
