/*
 * Builds the saved-account selector on the launcher canvas and the placement logic for a companion
 * window that docks beside the game. Account names live in accountStore. The pill shows the
 * current choice, and the drop-down menu is torn down and rebuilt on every change. PersistAccounts
 * saves the list and, when asked, writes the chosen name into the game's option file. The
 * companion half picks a hero card by merging roster cards with scanned game clients, then places
 * the window at an edge of a monitor's work area through native calls. It records that placement
 * in compPlaced so KeepDocked can detect drift, and uses compTopSuspended and compDocking to
 * coordinate topmost state and re-entry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

public partial class Launcher : Window
{
    // Account selector. A saved account is a login name that the launcher writes into
    // the game's option file; passwords are never saved.
    void BuildAccountSelector()
    {
        // In RenderOnly mode an empty store is used and nothing is read from disk; otherwise the
        // list is loaded from accountStorePath.
        accountStore = RenderOnly ? new SavedAccountStore() : SavedAccountStore.Load(accountStorePath);
        accountPill = new Border { Width = 300, Height = 40, CornerRadius = new CornerRadius(20),
            Cursor = Cursors.Hand, BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(AccLine),
            Background = new LinearGradientBrush(Color.FromRgb(40, 38, 92), Color.FromRgb(14, 16, 44), 90),
            ToolTip = "Saved accounts: the name is pre-filled in the MU login box. Passwords are never stored." };
        var g = new Grid();
        // Three columns: a fixed 96 px label, the name filling what is left, and 34 px for the
        // chevron, so the name gets about 300 - 96 - 34 = 170 px before it is trimmed with an
        // ellipsis.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        var lbl = new TextBlock { Text = "ACCOUNT", FontFamily = new FontFamily("Segoe UI Semibold"),
            FontSize = 14, Foreground = new SolidColorBrush(AccDim), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20,0,0,1) };
        accountPillName = new TextBlock { FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 18,
            Foreground = new SolidColorBrush(AccPearl), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0,0,0,2) };
        var chev = new Path { Data = Geometry.Parse("M 0,0 L 6,6 12,0"), Stroke = new SolidColorBrush(AccCyan),
            StrokeThickness = 2, Width = 12, Height = 7, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetColumn(accountPillName, 1);
        Grid.SetColumn(chev, 2);
        g.Children.Add(lbl); g.Children.Add(accountPillName); g.Children.Add(chev);
        accountPill.Child = g;
        // Hovering swaps the border between the line and cyan colors, creating a fresh brush each
        // time.
        accountPill.MouseEnter += (o, e) => { accountPill.BorderBrush = new SolidColorBrush(AccCyan); };
        accountPill.MouseLeave += (o, e) => { accountPill.BorderBrush = new SolidColorBrush(AccLine); };
        // Clicking the pill toggles the menu; opening it this way starts with an empty draft.
        accountPill.MouseLeftButtonUp += (o, e) => { if (accountMenu != null) CloseAccountMenu(); else OpenAccountMenu(null); };
        AutomationProperties.SetName(accountPill, "Saved accounts");
        // Z-index 40 keeps the pill above ordinary canvas children; the menu uses 41 so it draws
        // over the pill.
        Canvas.SetLeft(accountPill, 1000); Canvas.SetTop(accountPill, 386); Panel.SetZIndex(accountPill, 40);
        canvas.Children.Add(accountPill);
        RefreshAccountPill();
    }
    void RefreshAccountPill()
    {
        // The stored selection wins; with none, the name the game currently has (CurrentGameId) is
        // shown, except in RenderOnly. A null or empty result shows "Add an account" in the dim
        // color.
        string cur = accountStore.selected ??
            (RenderOnly ? (string)null : CurrentGameId());
        accountPillName.Text = string.IsNullOrEmpty(cur) ? "Add an account" : cur;
        accountPillName.Foreground = new SolidColorBrush(string.IsNullOrEmpty(cur) ? AccDim : AccPearl);
    }
    void CloseAccountMenu()
    {
        // Does nothing when no menu is open, so callers can call it unconditionally before
        // rebuilding.
        if (accountMenu != null) { canvas.Children.Remove(accountMenu); accountMenu = null; }
    }
    TextBlock AccText(string t, double size, Color c, string font = "Segoe UI Semibold")
    {
        return new TextBlock { Text = t, FontSize = size, FontFamily = new FontFamily(font),
            Foreground = new SolidColorBrush(c), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis };
    }
    void OpenAccountMenu(string draft = null)
    {
        // The menu is always rebuilt from scratch, so each call reflects the current store,
        // selection and accountMessage.
        CloseAccountMenu();
        var great = new StackPanel { Margin = new Thickness(10,10,10,10) };
        accountMenu = new Border { Width = 300, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(AccLine),
            Background = new LinearGradientBrush(Color.FromArgb(250, 30, 28, 72), Color.FromArgb(250, 10, 12, 34), 90),
            Child = great,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Opacity = 0.7, Color = Colors.Black } };
        great.Children.Add(new TextBlock { Text = "SAVED ACCOUNTS", FontFamily = new FontFamily("Segoe UI Semibold"),
            FontSize = 12, Foreground = new SolidColorBrush(AccDim), Margin = new Thickness(10,0,0,6) });
        // An empty list only adds this placeholder; the add row below is still built.
        if (accountStore.accounts.Count == 0)
            great.Children.Add(new TextBlock { Text = "No saved accounts yet.", FontFamily = new FontFamily("Segoe UI"),
                FontSize = 15, Foreground = new SolidColorBrush(AccDim), Margin = new Thickness(10,2,0,8) });
        foreach (var name in accountStore.accounts.ToList())
        {
            // The selection match ignores case, so a stored "valkyrie" highlights the row
            // "Valkyrie".
            bool sel = name.Equals(accountStore.selected, StringComparison.OrdinalIgnoreCase);
            var row = new Border { Height = 38, CornerRadius = new CornerRadius(10), Margin = new Thickness(0,0,0,4),
                Cursor = Cursors.Hand, BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(sel ? Color.FromArgb(150, 20, 110, 128) : Color.FromArgb(0, 0, 0, 0)),
                BorderBrush = new SolidColorBrush(sel ? AccCyan : Color.FromArgb(0, 0, 0, 0)) };
            var rg = new Grid();
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            rg.ColumnDefinitions.Add(new ColumnDefinition());
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            var dot = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(sel ? AccCyan : Color.FromRgb(70,70,120)),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var nm = AccText(name, 17, sel ? AccPearl : Color.FromRgb(214, 210, 240), "Segoe UI Semibold");
            nm.Margin = new Thickness(4, 0, 0, 1);
            var x = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Remove " + name,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = new Path { Data = Geometry.Parse("M 0,0 L 9,9 M 9,0 L 0,9"), Stroke = new SolidColorBrush(AccDim),
                    StrokeThickness = 1.8, Width = 9, Height = 9, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center } };
            x.MouseEnter += (o, e) => { x.Background = new SolidColorBrush(Color.FromArgb(120, 140, 40, 70)); };
            x.MouseLeave += (o, e) => { x.Background = Brushes.Transparent; };
            // The handlers below capture this local copy of the row's name.
            string n2 = name;
            // Marking the event handled stops the row's own click handler, which runs next as the
            // event bubbles, from selecting the name just removed. The list is then saved without
            // touching the option file, and the menu is rebuilt to drop the row.
            x.MouseLeftButtonUp += (o, e) => { e.Handled = true; accountStore.Remove(n2); PersistAccounts(false); OpenAccountMenu(); };
            Grid.SetColumn(nm, 1); Grid.SetColumn(x, 2);
            rg.Children.Add(dot); rg.Children.Add(nm); rg.Children.Add(x);
            row.Child = rg;
            // sel is fixed when the row is built, so the selected row keeps its highlight and only
            // the other rows react to hover.
            row.MouseEnter += (o, e) => { if (!sel) row.Background = new SolidColorBrush(Color.FromArgb(70, 120, 112, 190)); };
            row.MouseLeave += (o, e) => { if (!sel) row.Background = Brushes.Transparent; };
            // Selecting a row saves with applySelection true, which also tries to write the name
            // into the game's option file.
            row.MouseLeftButtonUp += (o, e) => { if (e.Handled)return; accountStore.selected = n2; PersistAccounts(true); CloseAccountMenu(); };
            great.Children.Add(row);
        }
        var addRow = new Grid { Margin = new Thickness(0, 6, 0, 0), Height = 36 };
        addRow.ColumnDefinitions.Add(new ColumnDefinition());
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        // MaxLength caps typed names at 10 characters; the actual validation happens in
        // accountStore.Add.
        var box = new TextBox { MaxLength = 10, FontSize = 16, FontFamily = new FontFamily("Segoe UI"),
            Foreground = new SolidColorBrush(AccPearl), CaretBrush = new SolidColorBrush(AccCyan),
            Background = new SolidColorBrush(Color.FromRgb(8, 10, 28)), BorderBrush = new SolidColorBrush(AccLine),
            BorderThickness = new Thickness(1), Padding = new Thickness(10,5,6,5),
            VerticalContentAlignment = VerticalAlignment.Center, Text = draft ?? "" };
        var hint = AccText("New account name", 15, Color.FromRgb(118, 116, 160), "Segoe UI");
        // The hint sits in the same grid cell as the text box. Turning off hit testing lets clicks
        // pass through to the box, and it is shown only while the box is empty.
        hint.IsHitTestVisible = false; hint.Margin = new Thickness(12,0,0,1);
        hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (o, e) => { hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
        var add = new Border { Margin = new Thickness(6,0,0,0), CornerRadius = new CornerRadius(10), Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1.5), BorderBrush = new SolidColorBrush(Color.FromRgb(158, 255, 250)),
            Background = new LinearGradientBrush(Color.FromRgb(36, 190, 196), Color.FromRgb(6, 62, 89), 90),
            Child = new TextBlock { Text = "ADD", FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 15,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        // Add returns an error text or null. On error the message is stashed and the menu rebuilt
        // with the typed text as the draft, so the input survives and the message appears in red
        // below it.
        Action doAdd = () =>
        {
            var err = accountStore.Add(box.Text);
            if (err != null) { accountMessage = err; OpenAccountMenu(box.Text); return; }
            accountMessage = null; PersistAccounts(true); CloseAccountMenu();
        };
        add.MouseLeftButtonUp += (o, e) => doAdd();
        // Enter behaves like the ADD button; Escape closes the menu without adding.
        box.KeyDown += (o, e) => { if (e.Key == Key.Return) doAdd(); else if (e.Key == Key.Escape) CloseAccountMenu(); };
        Grid.SetColumn(add, 1);
        addRow.Children.Add(box); addRow.Children.Add(hint); addRow.Children.Add(add);
        great.Children.Add(addRow);
        // The footer shows a pending accountMessage in red, or the default note in grey.
        great.Children.Add(new TextBlock { Text = accountMessage ?? "Names only. Passwords are never saved.",
            FontFamily = new FontFamily("Segoe UI"), FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(accountMessage != null ? Color.FromRgb(240,130,120) : Color.FromRgb(140,138,186)),
            Margin = new Thickness(4,8,0,0) });
        // The message is cleared once it has been placed, so the next rebuild shows the default
        // note again.
        accountMessage = null;
        // At left 1000 the menu lines up with the pill, and at top 432 it sits 6 px below the
        // pill's bottom edge (386 + 40 = 426).
        Canvas.SetLeft(accountMenu, 1000); Canvas.SetTop(accountMenu, 432); Panel.SetZIndex(accountMenu, 41);
        canvas.Children.Add(accountMenu);
        // Focus goes to the name box so typing can start at once; skipped when only rendering.
        if (!RenderOnly) box.Focus();
    }
    void PersistAccounts(bool applySelection)
    {
        // The pill is refreshed first, so it updates even in RenderOnly mode, which stops before
        // any disk access.
        RefreshAccountPill();
        if (RenderOnly) return;
        // If saving the list fails, the error is reported and the option file is left alone.
        try { accountStore.Save(accountStorePath); }
        catch (Exception ex) { Set("Could not save the account list: " + ex.Message, 0); return; }
        // The option file is touched only when the caller asks for it and a selection exists;
        // removals pass false.
        if (!applySelection || accountStore.selected == null) return;
        try
        {
            // While the game is running the option file is not rewritten; the name stays saved and
            // the user is told to close the game first.
            if (Engine.Running(root)) { Set("Account saved. Close MU to switch the login name.", 1); return; }
            var doc = new MuOptionDocument(File.ReadAllBytes(OptionPath));
            // The file is rewritten only when the stored id differs (ordinal comparison), through
            // GameOptions.AtomicBytes.
            if (doc.AccountId != accountStore.selected)
                GameOptions.AtomicBytes(OptionPath, doc.WithAccountId(accountStore.selected));
            Set("Login name set: " + accountStore.selected, 1);
        }
        catch (Exception ex) { Set("Could not set the login name: " + ex.Message, 0); }
    }
    // Preview hook: renders the empty, selected, open and invalid states of the selector
    // against a scratch account list.
    void CaptureAccountPreviews()
    {
        // A fresh store replaces the real one, and each state is laid out with UpdateLayout before
        // capture so new elements are measured.
        accountStore = new SavedAccountStore();
        RefreshAccountPill(); canvas.UpdateLayout(); Capture(canvas, "Accounts-1-Empty.png");
        OpenAccountMenu(); canvas.UpdateLayout(); Capture(canvas, "Accounts-2-Empty-Open.png");
        CloseAccountMenu();
        accountStore.Add("Seraph"); accountStore.Add("Valkyrie"); accountStore.Add("darklord7");
        accountStore.selected = "Valkyrie";
        RefreshAccountPill(); canvas.UpdateLayout(); Capture(canvas, "Accounts-3-Selected.png");
        OpenAccountMenu(); canvas.UpdateLayout(); Capture(canvas, "Accounts-4-Open.png");
        CloseAccountMenu();
        // The message is set before opening, so the invalid state shows it in red with "bad name!"
        // as the draft; OpenAccountMenu clears it afterwards.
        accountMessage = "Use 1-10 letters or digits.";
        OpenAccountMenu("bad name!"); canvas.UpdateLayout(); Capture(canvas, "Accounts-5-Invalid.png");
        CloseAccountMenu();
    }

    // Companion window: shows a hero card and docks beside the game on the chosen side.
    bool HasSide { get { return compPrefs != null && compPrefs.Side != null; } }

    CharacterCard CompanionHero()
    {
        // compSelected is passed by ref so PickHero can clear a selection that no longer matches
        // anything.
        return PickHero(dashRoster, compClients, ref compSelected);
    }
    /// <summary>
    /// Priority order: the explicit selection (its card merged with its live window, or a
    /// window-only card); then the first in-world client that has a roster card; then a roster card
    /// marked "online"; then the first in-world client; then the highest-level roster card;
    /// otherwise null.
    /// </summary>
    static CharacterCard PickHero(CharacterRoster dashRoster, List<GameClient> compClients, ref string compSelected)
    {
        // A null roster or null characters array is treated as empty.
        CharacterCard[] roster = dashRoster != null && dashRoster.characters != null ? dashRoster.characters : new CharacterCard[0];
        Func<string, CharacterCard> byName = n => n == null ? null
            : roster.FirstOrDefault(c => string.Equals(c.name, n, StringComparison.OrdinalIgnoreCase));
        // Only clients that are in the world and report a name count as live; a null client list
        // counts as none.
        var live = (compClients ?? new List<GameClient>()).Where(c => c.InWorld && c.Name != null).ToList();
        if (compSelected != null)
        {
            string sel = compSelected;
            var card = byName(sel);
            var win = live.FirstOrDefault(c => string.Equals(c.Name, sel, StringComparison.OrdinalIgnoreCase));
            if (card != null) return Merge(card, win);
            if (win != null) return FromWindow(win);
            // Example: if the selection is "Seraph" but Seraph is neither in the roster nor live,
            // the selection is cleared and the fallbacks below choose the hero.
            compSelected = null;
        }
        foreach (var w in live)
        {
            var card = byName(w.Name);
            if (card != null) return Merge(card, w);
        }
        var online = roster.FirstOrDefault(c => c.onlineStatus == "online");
        if (online != null) return online;
        if (live.Count > 0) return FromWindow(live[0]);
        // OrderByDescending is stable, so among cards with equal level the first in roster order
        // wins.
        if (roster.Length != 0) return roster.OrderByDescending(c => c.level).First();
        return null;
    }
    static CharacterCard Merge(CharacterCard src, GameClient w)
    {
        var card = new CharacterCard();
        // Copies every public field onto a new card, so the roster's own card is not changed by
        // the live overlay below.
        foreach (var field in typeof(CharacterCard).GetFields()) field.SetValue(card, field.GetValue(src));
        if (w != null)
        {
            card.onlineStatus = "online";
            // Live values overwrite the card only when positive, so a window that has not reported
            // a level keeps the roster value.
            if (w.Level > 0) card.level = w.Level;
            if (w.MasterLevel > 0) card.masterLevel = w.MasterLevel;
            // Resets only ever go up. A card with 12 and a window with 10 stays at 12; a window
            // with 15 makes it 15.
            if (w.Resets > 0 && (!card.resets.HasValue || w.Resets > card.resets.Value)) card.resets = w.Resets;
        }
        return card;
    }
    static CharacterCard FromWindow(GameClient w)
    {
        // A window reporting zero resets yields null resets rather than 0; the source is tagged
        // "window".
        return new CharacterCard { name = w.Name, level = w.Level, masterLevel = w.MasterLevel,
            resets = w.Resets > 0 ? w.Resets : (int?)null, onlineStatus = "online", source = "window" };
    }
    bool OwnsHero(string name)
    {
        // Matches names ignoring case, like PickHero's lookup.
        return name != null && dashRoster != null && dashRoster.characters != null
            && dashRoster.characters.Any(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
    }
    bool LocalInWorld()
    {
        // Unlike PickHero, there is no null guard here; compClients must already have been set,
        // which ScanClients does.
        return compClients.Any(c => c.InWorld);
    }
    // True when the set of running game clients changed since the last scan.
    bool ScanClients()
    {
        List<GameClient> found;
        // A failed scan reports "no change" and leaves the previous client list in place.
        try { found = GameClientScan.Scan(); } catch { return false; }
        string sig = GameClientScan.Signature(found);
        // The list is replaced on every successful scan, so callers get the newest client objects
        // even when the signature is unchanged.
        compClients = found;
        if (sig == compClientSig) return false;
        compClientSig = sig;
        return true;
    }
    IntPtr CompHandle(Window w)
    {
        // Returns IntPtr.Zero when the handle cannot be obtained, which every caller checks before
        // using it.
        try { return new WindowInteropHelper(w).Handle; } catch { return IntPtr.Zero; }
    }
    // WPF leaves WS_MINIMIZEBOX off a borderless NoResize window, so the companion's taskbar button
    // could not minimize or restore it; the box is put back on its HWND once it exists.
    void StyleCompanion(Window w)
    {
        IntPtr hwnd = CompHandle(w);
        // The bit is ORed into the current style, and the unchecked cast keeps the value when the
        // high bit is set.
        if (hwnd != IntPtr.Zero) MuFrameNative.SetWindowLongPtr(hwnd, MuFrameNative.GWL_STYLE, new IntPtr(unchecked((int)(MuFrameNative.Style(hwnd) | 0x00020000))));   // WS_MINIMIZEBOX
    }
    public void DockCompanion(Window w)
    {
        // compDocking makes nested calls return at once while a placement is in progress, for
        // example one reached from KeepDocked during SetWindowPos.
        if (w == null || compDocking) return;
        IntPtr hwnd = CompHandle(w);
        if (hwnd == IntPtr.Zero) return;
        // Preferences are read lazily on the first dock.
        if (compPrefs == null) compPrefs = CompanionPrefs.Read(root);
        compDocking = true;
        try
        {
            // The saved monitor name is tried first. Otherwise the monitor holding the launcher is
            // used if the launcher is visible, else the companion's own monitor, falling back to
            // the primary.
            IntPtr monitor = CompanionNative.Named(compPrefs.Monitor);
            if (monitor == IntPtr.Zero)
            {
                IntPtr mine = IsVisible ? CompHandle(this) : IntPtr.Zero;
                monitor = CompanionNative.MonitorFromWindow(mine != IntPtr.Zero ? mine : hwnd, 1u);   // MONITOR_DEFAULTTOPRIMARY
            }
            CompanionNative.MONITORINFOEX info;
            if (!CompanionNative.Info(monitor, out info)) return;
            CompanionNative.RECT rect;
            if (!CompanionNative.GetWindowRect(hwnd, out rect)) return;
            // rcWork is the monitor's work area, which excludes the taskbar, so docking never
            // overlaps it.
            var work = System.Drawing.Rectangle.FromLTRB(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom);
            var size = new System.Drawing.Size(rect.Right - rect.Left, rect.Bottom - rect.Top);
            double scale = 1;
            try
            {
                var source = PresentationSource.FromVisual(w);
                // M11 is device pixels per DIP horizontally. At 150% scaling it is 1.5, so the 4
                // DIP edge margin below becomes 6 px.
                if (source != null && source.CompositionTarget != null) scale = source.CompositionTarget.TransformToDevice.M11;
            }
            catch { }
            // Without a saved side the window docks on the right.
            System.Drawing.Point at = CompanionDockMath.Place(work, size, compPrefs.Side ?? "right", (int)Math.Round(4 * scale));
            // Topmost applies only when the preference asks for it and UpdateTopMost has not
            // suspended it.
            bool top = compPrefs.TopMost && !compTopSuspended;
            w.Topmost = top;
            CompanionNative.SetWindowPos(hwnd, top ? CompanionNative.TopMost : CompanionNative.NoTopMost, at.X, at.Y, 0, 0, 17u);   // SWP_NOSIZE | SWP_NOACTIVATE
            // The placement is recorded so KeepDocked can detect any later move or resize.
            compPlaced = new System.Drawing.Rectangle(at, size);
            // In RenderOnly mode the computed geometry is also written out through DockReceipt.
            if (RenderOnly) DockReceipt(w, info, work, size, at, scale);
        }
        finally { compDocking = false; }
    }
    /// <summary>
    /// After the user moves the window, the side is derived from where it now sits on the nearest
    /// monitor. Side and monitor device name are saved, then it re-docks there; compPrefs must
    /// already be loaded.
    /// </summary>
    void SnapCompanion(Window w)
    {
        IntPtr hwnd = CompHandle(w);
        CompanionNative.RECT rect;
        CompanionNative.MONITORINFOEX info;
        if (hwnd == IntPtr.Zero || !CompanionNative.GetWindowRect(hwnd, out rect)
            || !CompanionNative.Info(CompanionNative.MonitorFromWindow(hwnd, 2u), out info)) return;   // MONITOR_DEFAULTTONEAREST
        var work = System.Drawing.Rectangle.FromLTRB(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom);
        compPrefs.Side = CompanionDockMath.SideFor(work, System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom));
        compPrefs.Monitor = info.szDevice;
        CompanionPrefs.Save(root, compPrefs);
        DockCompanion(w);
    }
    void KeepDocked(Window w)
    {
        // Nothing happens while the user is dragging or while the window is minimized or
        // maximized.
        if (w == null || compDragging || w.WindowState != WindowState.Normal) return;
        IntPtr hwnd = CompHandle(w);
        CompanionNative.RECT rect;
        if (hwnd == IntPtr.Zero || !CompanionNative.GetWindowRect(hwnd, out rect)) return;
        // Any change in position or size from the recorded placement triggers a re-dock.
        if (rect.Left != compPlaced.Left || rect.Top != compPlaced.Top
            || rect.Right - rect.Left != compPlaced.Width || rect.Bottom - rect.Top != compPlaced.Height)
            DockCompanion(w);
    }
    void SetCompanionSide(Window w, string side)
    {
        compPrefs.Side = side;
        CompanionPrefs.Save(root, compPrefs);
        // dashRender, when set, redraws the dashboard so it reflects the new side before the
        // window moves.
        if (dashRender != null) dashRender();
        DockCompanion(w);
    }
    // Drops topmost while a fullscreen game in the foreground shares the companion's monitor.
    void UpdateTopMost(Window w)
    {
        // Nothing to suspend unless the topmost preference is on.
        if (compPrefs == null || !compPrefs.TopMost) return;
        IntPtr hwnd = CompHandle(w);
        if (hwnd == IntPtr.Zero) return;
        IntPtr fg = CompanionNative.GetForegroundWindow();
        IntPtr mine = CompanionNative.MonitorFromWindow(hwnd, 2u);
        // The companion counts as covered when a fullscreen, non-minimized client is the
        // foreground window on the companion's own monitor.
        bool covered = compClients.Any(c => c.Fullscreen && !c.Minimized && c.Window == fg
            && CompanionNative.MonitorFromWindow(c.Window, 2u) == mine);
        // Acts only when the covered state changes, so repeated calls do not reissue SetWindowPos.
        if (covered == compTopSuspended) return;
        compTopSuspended = covered;
        // When the cover goes away, topmost is restored; the preference was already checked at the
        // top.
        w.Topmost = !covered;
        CompanionNative.SetWindowPos(hwnd, covered ? CompanionNative.NoTopMost : CompanionNative.TopMost, 0, 0, 0, 0, 19u);   // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
    }
}
