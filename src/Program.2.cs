/*
 * Builds the account panes of the companion window and runs a self-check of its account layer.
 * JewelPane and WarehousePane read state that other code loads (dashRoster, compJewelList,
 * compWarehouse, compWhPage) and return a fresh element tree on each call. A warehouse tab click
 * stores the page and calls back into the caller's layout action, which can repaint with that
 * page. Hover details go through ShowCard and HideCard onto an overlay canvas that sits above the
 * warehouse board. CompanionAccountSelfTest covers session storage, /me mapping and base-URL
 * checks, writes a PASS/FAIL log into the given folder, and returns 0 only when every check
 * passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;

public partial class Launcher : Window {
  // The jewels list from /me, when present, is the pane; otherwise the
  // jewel bank tiles for Bless and Soul are shown.
  UIElement JewelPane() {
    // A null roster or a roster without a jewel count ends here with a single note plate, even if
    // compJewelList is filled; the detailed list is only reached once jb exists.
    StackPanel sp = new StackPanel();
    JewelCount jb = dashRoster != null ? dashRoster.jewels : null;
    if (jb == null) {
      sp.Children.Add(Plate(DT(dashRosterNote ?? "Jewel Bank unavailable right now.", 12, DMut, false, 0), 12.0));
      return sp;
    }
    StackPanel col = new StackPanel();
    // A non-empty jewel list takes precedence over the two fixed Bless/Soul tiles further down.
    if (compJewelList != null && compJewelList.Length > 0) {
      UniformGrid ug = new UniformGrid(); ug.Columns = 2;
      // Type 7181 sorts first and 7182 second, then everything else; within each group the larger
      // balance comes first, with name as the tie-breaker. For example, Harmony 50, Bless 120 and
      // Extension 10 order as Bless, Harmony, Extension.
      foreach (MeJewel v in compJewelList.OrderBy(v => v.item_type == 7181 ? 0 : v.item_type == 7182 ? 1 : 2).ThenByDescending(v => v.balance).ThenBy(v => v.name)) {
        DockPanel card = new DockPanel();
        string jn = v.name ?? "";
        // Types 7181 and 7182 pick their art by number; any other type is matched on a
        // case-insensitive name substring, tested in the order written, so the first hit wins. A
        // name containing both "Chaos" and "Life" gets DashChaos, and no hit gives null.
        string jart = v.item_type == 7181 ? "DashBless" : v.item_type == 7182 ? "DashSoul" : jn.IndexOf("Chaos", StringComparison.OrdinalIgnoreCase) >= 0 ? "DashChaos" : jn.IndexOf("Life", StringComparison.OrdinalIgnoreCase) >= 0 ? "DashLife" : jn.IndexOf("Creation", StringComparison.OrdinalIgnoreCase) >= 0 ? "DashCreation" : jn.IndexOf("Guardian", StringComparison.OrdinalIgnoreCase) >= 0 ? "DashGuardian" : jn.IndexOf("Harmony", StringComparison.OrdinalIgnoreCase) >= 0 ? "DashHarmony" : null;
        if (jart != null) {
          Border ja = new Border { Child = Art(jart, 24, 22, Stretch.UniformToFill), CornerRadius = new CornerRadius(5), ClipToBounds = true, BorderBrush = B(DRim, 90), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0) };
          DockPanel.SetDock(ja, Dock.Left); card.Children.Add(ja);
        } else {
          // When no art key matched, a drawn badge of the same 24x22 size stands in, so every card
          // lines up.
          Border dot = new Border {
            Width = 24, Height = 22, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 8, 0),
            BorderBrush = B(DRim, 90), BorderThickness = new Thickness(1),
            Background = new LinearGradientBrush(Color.FromRgb(120, 150, 255), Color.FromRgb(40, 46, 110), 90),
            Child = new System.Windows.Shapes.Path { Data = Geometry.Parse("M6 0 12 5 6 12 0 5z"), Fill = B(Colors.White, 200), Width = 10, Height = 10, Stretch = Stretch.Uniform }
          };
          DockPanel.SetDock(dot, Dock.Left); card.Children.Add(dot);
        }
        // The balance is docked right before the name is added, so the name, as the DockPanel's
        // last child, fills the space between the icon and the number. N0 adds culture group
        // separators, for example 12345 becomes "12,345".
        TextBlock v_ = DT(v.balance.ToString("N0"), 14, DTxt, true, 0); v_.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(v_, Dock.Right); card.Children.Add(v_);
        // The leading "Jewel of " is dropped to fit the half-width card, and the tooltip keeps the
        // full name. A null name shows "Jewel" and gets no tooltip.
        TextBlock nm = DT((v.name ?? "Jewel").Replace("Jewel of ", ""), 10.5, DMut, false, 0); nm.VerticalAlignment = VerticalAlignment.Center;
        nm.ToolTip = v.name;
        card.Children.Add(nm);
        Border b = Plate(card, 8); b.Margin = new Thickness(3, 0, 3, 6);
        ug.Children.Add(b);
      }
      col.Children.Add(ug);
      TextBlock hint = DT("Deposit and withdraw in game: talk to the Jewel Bank or press its hotkey.", 9.5, DMut, false, 0);
      hint.TextWrapping = TextWrapping.Wrap; hint.TextTrimming = TextTrimming.None;
      hint.TextAlignment = TextAlignment.Center; hint.Margin = new Thickness(6, 6, 6, 0);
      col.Children.Add(hint);
      // The list has no fixed length, so it scrolls; the two-tile fallback below returns its
      // column without a ScrollViewer.
      return new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
    // The fallback grid reads only bless and soul from the count, and a null count shows as 0.
    UniformGrid grid = new UniformGrid(); grid.Columns = 2;
    var items = new[]{
      Tuple.Create("Bless", "DashBless", (long)(jb.bless ?? 0)),
      Tuple.Create("Soul", "DashSoul", (long)(jb.soul ?? 0))
    };
    foreach (var it in items) {
      StackPanel cell = new StackPanel(); cell.HorizontalAlignment = HorizontalAlignment.Center;
      Border ib = new Border { Child = Art(it.Item2, 40, 36, Stretch.UniformToFill), CornerRadius = new CornerRadius(7), ClipToBounds = true, BorderBrush = B(DRim, 90), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center };
      cell.Children.Add(ib);
      TextBlock n = DT(it.Item3.ToString("N0"), 22, DTxt, true, 0);
      n.HorizontalAlignment = HorizontalAlignment.Center; n.Margin = new Thickness(0, 6, 0, 0); cell.Children.Add(n);
      TextBlock l = DT(Spaced("JEWEL OF " + it.Item1.ToUpperInvariant()), 8.5, DMut, false, 0);
      l.HorizontalAlignment = HorizontalAlignment.Center; cell.Children.Add(l);
      Border b = Plate(cell, 14); b.Margin = new Thickness(3, 0, 3, 6);
      grid.Children.Add(b);
    }
    col.Children.Add(grid);
    TextBlock hintB = DT("Deposit and withdraw in game: talk to the Jewel Bank or press its hotkey.", 9.5, DMut, false, 0);
    hintB.TextWrapping = TextWrapping.Wrap; hintB.TextTrimming = TextTrimming.None;
    hintB.TextAlignment = TextAlignment.Center; hintB.Margin = new Thickness(6, 8, 6, 0);
    col.Children.Add(hintB);
    return col;
  }

  static void OpenCommunity() { Engine.Link("/community"); }

  /// <summary>
  /// Every check goes through ck, which logs a PASS or FAIL line and counts failures. The log is
  /// written to companion-account-test.txt in dir, and the return value is 0 for all passed and 1
  /// otherwise.
  /// </summary>
  public static int CompanionAccountSelfTest(string dir) {
    Directory.CreateDirectory(dir);
    var log = new List<string>();
    int fail = 0;
    Action<string, bool> ck = (name, ok) => { if (!ok) fail++; log.Add((ok ? "PASS  " : "FAIL  ") + name); };

    // Stored session sealing: no plaintext token or account on disk.
    CompanionSession.PathOverride = Path.Combine(dir, "session.dat");
    // Storage is pointed into dir first, so Clear and the following steps touch only the scratch
    // file; the clear makes the first Load start from an empty store.
    CompanionSession.Clear();
    ck("no stored token -> signed out", !CompanionSession.Load(out _, out _));
    CompanionSession.Save("TESTtoken_0123456789abcdefABCDEF-xyz", "qatest01");
    byte[] stored = File.ReadAllBytes(CompanionSession.PathOverride);
    // The bytes are decoded both as UTF-8 and as UTF-16, so a token or account written in plain
    // form in either encoding would show up in the search.
    string asText = Encoding.UTF8.GetString(stored) + Encoding.Unicode.GetString(stored);
    ck("stored file is DPAPI-sealed (no token or account in plaintext)",
       asText.IndexOf("TESTtoken") < 0 && asText.IndexOf("qatest01") < 0);
    ck("round trip", CompanionSession.Load(out string la, out string lt) && la == "qatest01" && lt == "TESTtoken_0123456789abcdefABCDEF-xyz");
    // Flipping one byte in the middle of the file (XOR 0x55) must make Load fail and delete the
    // file.
    stored[stored.Length / 2] ^= 0x55;
    File.WriteAllBytes(CompanionSession.PathOverride, stored);
    ck("tampered file rejected and removed", !CompanionSession.Load(out _, out _) && !File.Exists(CompanionSession.PathOverride));
    // The check compares Save's parameter names in order through reflection. An overloaded Save
    // makes GetMethod throw, and a renamed one makes it return null, so either case stops the run
    // instead of logging FAIL.
    ck("store API takes token + account only (no password parameter)",
       typeof(CompanionSession).GetMethod("Save").GetParameters().Select(p => p.Name).SequenceEqual(new[] { "token", "account" }));

    // /me contract mapping.
    string me = "{\"account\":\"qa\",\"characters\":[{\"name\":\"Hero\",\"class\":16,\"level\":400,\"master_level\":1200,\"resets\":42,\"grand_resets\":1,\"online\":true},{\"name\":\"Elfie\",\"class\":35,\"level\":10,\"master_level\":0,\"resets\":0,\"grand_resets\":0,\"online\":false}],\"jewel_bank\":{\"bless\":120,\"soul\":35}}";
    var view = Engine.Json.Deserialize<MeView>(me);
    // According to the checks, class 16 maps to "Dark Knight" and 35 to "Fairy Elf", online true
    // becomes "online", onlineCount counts only that character, and jewel_bank becomes
    // roster.jewels.
    var roster = CompanionApi.ToRoster(view);
    ck("/me -> roster (class family, online, jewels)",
       roster.characters.Length == 2 && roster.characters[0].className == "Dark Knight"
       && roster.characters[1].className == "Fairy Elf" && roster.characters[0].onlineStatus == "online"
       && roster.onlineCount == 1 && roster.jewels.bless == 120 && roster.jewels.soul == 35
       && roster.characters[0].masterLevel == 1200 && roster.characters[0].resets == 42);

    // Warehouse contract (the /me/warehouse envelope the Account pane paints).
    var wh = Engine.Json.Deserialize<WarehouseView>("{\"account\":\"qa\",\"record_size\":32,\"pages\":2,\"read_at\":\"x\",\"items\":[{\"slot\":0,\"page\":0,\"x\":0,\"y\":0,\"w\":1,\"h\":1,\"group\":14,\"index\":13,\"name\":\"Jewel of Bless\",\"durability\":10,\"stackable\":true,\"serial\":\"8144\",\"excellent\":false,\"opts\":{\"level\":0,\"sockets\":[255,255,255,255,255]},\"lines\":[\"Jewel of Bless\"]}]}");
    ck("/me/warehouse contract shape",
       wh.items.Length == 1 && wh.items[0].name == "Jewel of Bless" && wh.items[0].durability == 10
       && wh.items[0].stackable && wh.pages == 2);

    // Safe base selection (test override reachable only from this harness).
    ck("default base = preview companion v1 over https", CompanionApi.SafeBase("https://preview.launcher.example/companion/v1"));
    // Both checks run before TestBase is set, so plain http is expected to be refused for a remote
    // host and for loopback alike.
    ck("http base refused outside tests", !CompanionApi.SafeBase("http://preview.launcher.example/companion/v1") && !CompanionApi.SafeBase("http://127.0.0.1:8080"));
    CompanionApi.TestBase = "http://127.0.0.1:1/companion/v1";
    ck("loopback http only in the test harness", CompanionApi.SafeBase("http://127.0.0.1:8080/companion/v1") && !CompanionApi.SafeBase("http://example.com"));
    // TestBase is reset right away so the loopback allowance does not outlive the check.
    CompanionApi.TestBase = null;

    // v1.1 additions: optional live per-character data and the jewels list.
    var live = Engine.Json.Deserialize<MeView>("{\"account\":\"qa\",\"characters\":[{\"name\":\"Hero\",\"class\":16,\"level\":400,\"master_level\":1200,\"resets\":42,\"grand_resets\":1,\"online\":true,\"map_id\":2,\"map\":\"Devias\",\"x\":197,\"y\":47,\"live\":{\"hp\":15200,\"max_hp\":18000,\"mp\":3200,\"max_mp\":4100,\"sd\":9000,\"max_sd\":9000,\"ag\":610,\"max_ag\":640,\"updated_at\":\"2026-11-13T17:10:02Z\"}},{\"name\":\"Off\",\"class\":0,\"level\":1,\"master_level\":0,\"resets\":0,\"grand_resets\":0,\"online\":false,\"map_id\":-1,\"map\":\"Map -1\",\"x\":null,\"y\":null,\"live\":null}],\"jewel_bank\":{\"bless\":120,\"soul\":35},\"jewels\":[{\"item_type\":7181,\"group\":14,\"index\":13,\"name\":\"Jewel of Bless\",\"balance\":120},{\"item_type\":7328,\"group\":14,\"index\":160,\"name\":\"Jewel of Extension\",\"balance\":10}]}");
    // The second character carries map_id -1 with the "Map -1" label, null coordinates and null
    // live, and the next check expects all of them to map to no value.
    var liveRoster = CompanionApi.ToRoster(live);
    ck("v1.1 live: map/coords + HP/MP/SD/AG", liveRoster.characters[0].map == "Devias"
       && liveRoster.characters[0].x == 197 && liveRoster.characters[0].y == 47
       && liveRoster.characters[0].hp == 15200 && liveRoster.characters[0].maxMp == 4100
       && liveRoster.characters[0].maxAg == 640 && liveRoster.characters[0].source == "live");
    ck("v1.1 live null: no invented HP, unknown map hidden", !liveRoster.characters[1].hp.HasValue
       && !liveRoster.characters[1].maxHp.HasValue && liveRoster.characters[1].map == null && !liveRoster.characters[1].x.HasValue);
    ck("v1.1 jewels list", live.jewels.Length == 2 && live.jewels[1].name == "Jewel of Extension"
       && live.jewels[1].balance == 10 && live.jewels[1].item_type == 7328);
    // The v1-era payload (no live/map/jewels) must still parse and map.
    ck("v1 response (no v1.1 fields) still parses", !CompanionApi.ToRoster(view).characters[0].hp.HasValue && view.jewels == null);

    ck("class family names (contract list)",
       CompanionApi.ClassName(0) == "Dark Wizard" && CompanionApi.ClassName(240) == "Crusader" && CompanionApi.ClassName(1584) == "Hero");

    // Cleanup deletes the scratch session and clears the override, so later session calls use
    // their normal path again.
    CompanionSession.Clear();
    CompanionSession.PathOverride = null;
    log.Add(fail == 0 ? "ALL PASS" : "FAILURES: " + fail);
    File.WriteAllLines(Path.Combine(dir, "companion-account-test.txt"), log);
    return fail == 0 ? 0 : 1;
  }

  static void Noop() {
  }

  void CompanionClosing(object o, System.ComponentModel.CancelEventArgs e) {
    // Closing is refused outright while an account call is busy or the pane is still opening.
    if (accountBusy || accountOpening) { e.Cancel = true; return; }
    // With the account pane open, close only the pane and hide the window.
    if (companion != null && companion.IsVisible && accountPanel != null) {
      e.Cancel = true;
      CloseAccount();
      Hide();
    }
  }

  /// <summary>
  /// Only a single click starts DragMove, so a double click on the drag area does not begin a drag.
  /// </summary>
  void CompanionDrag(object o, MouseButtonEventArgs e) { if (e.ClickCount == 1) DragMove(); }
  void MinimizeWindow() { WindowState = WindowState.Minimized; }
  void CloseWindow() { Close(); }
  void OpenAccountAlternate() { OpenCompanionAccount(true); }
  void OpenAccountDefault() { OpenCompanionAccount(false); }


  UIElement WarehousePane(Action layout) {
    StackPanel col = new StackPanel();
    // The overlay shares the grid cell with the column and covers it. Because it is not
    // hit-testable, a hover card drawn over an item does not take mouse events from that item.
    Canvas overlay = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
    Grid outer = new Grid();
    outer.Children.Add(col);
    outer.Children.Add(overlay);
    if (compWarehouse == null) {
      TextBlock note = DT(compWarehouseNote ?? "Loading warehouse…", 11.5, DMut, false, 0);
      note.TextWrapping = TextWrapping.Wrap; note.TextTrimming = TextTrimming.None;
      col.Children.Add(Plate(note, 12));
      // The outer grid is returned: the note column already belongs to it.
      return outer;
    }
    // The page count is clamped to 1..2 (0 becomes 1, 5 becomes 2), and a stored page past the end
    // is pulled back, so page 1 becomes 0 when only one page exists.
    int pages = Math.Max(1, Math.Min(2, compWarehouse.pages));
    compWhPage = Math.Min(compWhPage, pages - 1);
    DockPanel bar = new DockPanel { Margin = new Thickness(2, 0, 2, 6) };
    if (pages > 1) {
      StackPanel tabs = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(tabs, Dock.Right);
      for (int t = 0; t < pages; t++) {
        // t0 is a per-iteration copy, so each tab's handler keeps its own page index.
        int t0 = t; bool on = t0 == compWhPage;
        TextBlock tb = DT(t0 == 0 ? "MAIN" : "EXPANDED", 9, on ? Colors.White : DMut, false, 0);
        tb.HorizontalAlignment = HorizontalAlignment.Center;
        Border tab = new Border { Height = 20, Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(4, 0, 0, 0), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), BorderBrush = on ? B(DTeal, 255) : B(DRim, 80), Child = tb, Cursor = Cursors.Hand };
        tab.MouseLeftButtonUp += delegate { compWhPage = t0; layout(); };
        tabs.Children.Add(tab);
      }
      bar.Children.Add(tabs);
    }
    // Only items on the selected page are drawn and counted, with "1 item" singular and "n items"
    // otherwise.
    List<WarehouseItem> shown = compWarehouse.items.Where(x => x.page == compWhPage).ToList();
    bar.Children.Add(DT(shown.Count + (shown.Count == 1 ? " item" : " items"), 10, DMut, false, 0));
    col.Children.Add(bar);
    Canvas board = new Canvas { Width = 152, Height = 285 }; // 8 x 15 cells of 19 px
    // Each of the 120 background cells is 19 px, placed at column and row times 19.
    for (int gy = 0; gy < 15; gy++) for (int gx = 0; gx < 8; gx++) {
      Border cell = new Border { Width = 19, Height = 19, BorderThickness = new Thickness(0.5), BorderBrush = B(DRim, 40), Background = B(Color.FromRgb(10, 13, 36), 200) };
      Canvas.SetLeft(cell, gx * 19); Canvas.SetTop(cell, gy * 19);
      board.Children.Add(cell);
    }
    foreach (WarehouseItem wi in shown) {
      // An item whose top-left cell lies outside 0..7 by 0..14 is skipped rather than drawn off
      // the board.
      if (wi.x < 0 || wi.y < 0 || wi.x > 7 || wi.y > 14) continue; // skip items outside the grid
      // The span is clipped to the board edge and is at least 1: x 6 with w 4 gives min(2, 4) = 2
      // columns, and w 0 gives 1.
      int cw = Math.Max(1, Math.Min(8 - wi.x, wi.w)), ch = Math.Max(1, Math.Min(15 - wi.y, wi.h));
      // Excellent items get the green ring, then names starting with "Jewel" get blue, and
      // everything else gets lilac.
      Color ring = wi.excellent ? Color.FromRgb(70, 200, 120) : wi.name != null && wi.name.StartsWith("Jewel") ? Color.FromRgb(120, 150, 255) : Color.FromRgb(203, 184, 245);
      // The corner count appears only for stackable items above 1, so a single stacked item shows
      // no number.
      TextBlock qty = new TextBlock { Text = (wi.stackable && wi.durability > 1 ? wi.durability.ToString() : ""), FontSize = 9, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 2, 0) };
      // A width and height 2 px smaller than the span, plus the +1 offset below, leave a 1 px gap
      // inside the cell lines.
      Border box = new Border { Width = cw * 19 - 2, Height = ch * 19 - 2, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1), BorderBrush = B(ring, 230), Background = new LinearGradientBrush(Color.FromArgb(150, ring.R, ring.G, ring.B), Color.FromArgb(60, ring.R, ring.G, ring.B), 90), Child = qty, Cursor = Cursors.Help };
      StackPanel card = new StackPanel { MaxWidth = 260 };
      card.Children.Add(new TextBlock { Text = wi.name ?? "Item", FontWeight = FontWeights.SemiBold, Foreground = wi.excellent ? B(Color.FromRgb(120, 240, 150), 255) : Brushes.White, FontSize = 12.5 });
      // The first line is skipped because the card already shows the name as its header, and at
      // most 14 of the following lines are kept.
      if (wi.lines != null)
        foreach (string line in wi.lines.Skip(1).Take(14))
          card.Children.Add(new TextBlock { Text = line, Foreground = B(Color.FromRgb(150, 190, 255), 255), FontSize = 11, TextWrapping = TextWrapping.Wrap });
      // Stackable items show Quantity from durability. Other items get a Durability line only when
      // no supplied line already starts with "Durability", so it is never shown twice.
      if (wi.stackable)
        card.Children.Add(new TextBlock { Text = "Quantity: " + wi.durability, Foreground = B(DMut, 255), FontSize = 11 });
      else if (wi.lines == null || !wi.lines.Any(x => x.StartsWith("Durability", StringComparison.OrdinalIgnoreCase)))
        card.Children.Add(new TextBlock { Text = "Durability: " + wi.durability, Foreground = B(DMut, 255), FontSize = 11 });
      // The card content is built once per item here and handed to ShowCard again on every hover.
      box.MouseEnter += delegate { ShowCard(overlay, box, card); };
      box.MouseLeave += delegate { HideCard(overlay); };
      // The item name is also set as the automation name, so screen readers can name the box
      // without the hover card.
      AutomationProperties.SetName(box, wi.name ?? "Item");
      Canvas.SetLeft(box, wi.x * 19 + 1); Canvas.SetTop(box, wi.y * 19 + 1);
      board.Children.Add(box);
    }
    Border grid = new Border { Child = board, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(4), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = B(DRim, 110), Background = B(Color.FromRgb(16, 20, 52), 160) };
    col.Children.Add(grid);
    TextBlock foot = DT("Hover an item for details. View only: move items in game.", 9.5, DMut, false, 0);
    foot.HorizontalAlignment = HorizontalAlignment.Center; foot.Margin = new Thickness(0, 6, 0, 0);
    col.Children.Add(foot);
    return outer;
  }

  // Hover cards are drawn on the overlay canvas beside the hovered item,
  // kept inside the overlay's bounds.
  void ShowCard(Canvas overlay, FrameworkElement item, FrameworkElement content) {
    // Any previous card is removed first, so at most one card is on the overlay at a time.
    HideCard(overlay);
    Border card = new Border();
    // MaxWidth is set before measurement so a wide card wraps at the
    // overlay width instead of clipping.
    card.MaxWidth = Math.Max(120, overlay.ActualWidth - 12);
    card.Child = content;
    card.Background = B(Color.FromRgb(8, 10, 28), 248); card.BorderBrush = B(DRim, 160); card.BorderThickness = new Thickness(1);
    card.CornerRadius = new CornerRadius(8); card.Padding = new Thickness(9, 7, 9, 7);
    card.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 2, Opacity = 0.6 };
    // Measuring with unbounded height gives the card's real size before it is placed, which the
    // placement below needs.
    card.Measure(new Size(card.MaxWidth, double.PositiveInfinity));
    double cw = card.DesiredSize.Width, ch = card.DesiredSize.Height;
    Point pos;
    // TranslatePoint throws when the item and overlay share no visual ancestor, for example after
    // a rebuild; in that case no card is shown.
    try { pos = item.TranslatePoint(new Point(0, 0), overlay); } catch { return; }
    double gw = overlay.ActualWidth, gh = overlay.ActualHeight, margin = 6, gap = 6;
    // The card goes right of the item if it fits, otherwise left, otherwise pinned to the right
    // edge but not past the left margin. With gw 300, pos.X 200, item width 19 and cw 120, the
    // right side needs 345, which exceeds 294, and the left side gives 74, which is at least 6, so
    // x = 74.
    double x = (pos.X + item.ActualWidth + gap + cw <= gw - margin) ? pos.X + item.ActualWidth + gap
             : (pos.X - gap - cw >= margin) ? pos.X - gap - cw : Math.Max(margin, gw - margin - cw);
    // The card is aligned with the item's top and clamped inside the overlay; a card taller than
    // the overlay stays at the top margin.
    double y = Math.Max(margin, Math.Min(gh - margin - ch, pos.Y));
    Canvas.SetLeft(card, x); Canvas.SetTop(card, y);
    overlay.Children.Add(card);
  }

  void HideCard(Canvas overlay) {
    // Each old card releases its content before removal, because the same content element is
    // reused on the next hover, and an element can have only one parent.
    foreach (Border stale in overlay.Children.OfType<Border>().ToList()) stale.Child = null;
    overlay.Children.Clear();
  }
}
