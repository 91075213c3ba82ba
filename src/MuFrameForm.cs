using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

// The game window gets a frame: a bar on top and a 4 px rim on the sides and bottom. The frame
// is owned by the game (GWLP_HWNDPARENT) unless Windows refuses that, and the game sits in the
// frame's hole.

internal sealed partial class MuFrameForm : Form {
  const int SIDE = 4, BOTTOM = 4, COMPACT_TOP = 30;
  const uint MOVE_FLAGS = 0x0015; // NOSIZE|NOZORDER|NOACTIVATE
  const TextFormatFlags TF = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
  float S = 1f;     // DPI scale of the bar
  bool compactBar;  // grip-only top edge when the working area has no room for the full bar
  bool slimBar;     // bar shrunk to the room above the game
  int TOP = 72;     // bar height: 72 px at 100%, Px() of that above
  readonly string root;
  readonly Process proc;
  IntPtr game;
  readonly Image logo, gem;
  readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
  readonly ToolTip tip = new ToolTip { InitialDelay = 250, ShowAlways = true };
  int cw, ch, ticks;
  string hover = "";
  bool gameWasIconic;
  bool dragging, inWorld;
  Point grab;
  Bitmap backdrop;
  Rectangle btnMin, btnClose, heroChip, eventChip;
  MuFrameStatus status;
  string toast; DateTime toastUntil;
  int dragMoves, dragTimeouts;
  long dragWaitMax, dragWaitSum, dragOwnSum, dragOwnMax;
  readonly List<BarButton> bar = new List<BarButton>();
  bool owned = Environment.GetEnvironmentVariable("EMPYREAN_FRAME_UNOWNED") != "1";
  static Image artLogo, artGem;
  Bitmap dragShot;
  // One thread talks to the game. If the game's UI thread ever blocks, the frame keeps moving;
  // the worker resumes when the game returns.
  readonly BlockingCollection<Action> gameOps = new BlockingCollection<Action>();
  Thread gameWorker;
  volatile bool gameHidden;
  bool releasing;
  DateTime releaseAt;
  string lastTitle;
  static TimeZoneInfo zone;
  Rectangle medallionRect, ringRect;
  string classFor, classCached;
  DateTime classCheckedAt;
  readonly Dictionary<string, Image> portraits = new Dictionary<string, Image>();
  static Bitmap muBack, muTop, muBottom, muBtn, muExit;
  static bool muTried;
  static Bitmap wordmark;
  static bool wordmarkTried;
  readonly Dictionary<string, Font> crispFonts = new Dictionary<string, Font>();
  static Bitmap dragonArt;
  static bool dragonTried;
  Bitmap pendingFront;
  DateTime pendingFrontAt;
  volatile bool frontShooting;
  DateTime lastFrontTry;
  Image heroFront; string heroFrontFor; DateTime heroFrontRead;
  Image heroShot; string heroShotFor; DateTime heroShotRead;
  DateTime inWorldSince;
  DateTime lastShotTry;
  volatile bool shooting;
  bool forceShot;

  bool Slim { get { return slimBar; } }
  bool Compact { get { return compactBar; } }

  // The frame's bar scales with the desktop: the override, else the monitor's DPI, with 96 (100%)
  // as the floor.
  //   EMPYREAN_FRAME_BAR=full   force the full bar
  //   EMPYREAN_FRAME_BAR=slim:N treat N px as the room left beside the game
  // Otherwise the full bar when the work area has room for it, a slim bar on V8 clients, else the
  // compact 30 px grip.
  int Px(float v) { return (int)Math.Round(v * S); }
  int BarFor(Rectangle work, int gameHeight) {
    var fullTop = Px(72);
    var ov = Environment.GetEnvironmentVariable("EMPYREAN_FRAME_BAR") ?? "";
    // This is the room left in the work area after the game and the bottom rim. For example, a
    // 1040 px work area with a 768 px game leaves 1040 - 768 - 4 = 268 px, enough for the 72 px
    // full bar at 100%.
    var below = work.Height - gameHeight - BOTTOM;
    slimBar = false; compactBar = false;
    // A "slim:N" override replaces the measured room with N. Clearing ov afterwards stops the
    // value from also matching "full". A value that doesn't parse keeps the measured room.
    if (ov.StartsWith("slim:")) { int n; if (int.TryParse(ov.Substring(5), out n)) below = n; ov = ""; }
    if (ov == "full" || below >= fullTop) return fullTop;
    // The slim bar takes all the room there is, up to the full height. At S = 1 with 50 px free,
    // the bar is 50 px tall.
    if (V8 && below >= Px(40)) { slimBar = true; return Math.Min(fullTop, below); }
    // The flags are reset on every call, so exactly one of full, slim and compact holds after a
    // call.
    compactBar = true; return Px(30);
  }
  void ReadScale() {
    float dpi = 1f;
    var ov = Environment.GetEnvironmentVariable("EMPYREAN_FRAME_SCALE"); float f;
    // The override is parsed with the invariant culture, so "1.5" works under any locale. Values
    // outside 1..3 fall through to the monitor DPI.
    if (ov != null && float.TryParse(ov, NumberStyles.Float, CultureInfo.InvariantCulture, out f) && f >= 1f && f <= 3f) dpi = f;
    else try { var d = MuFrameNative.GetDpiForWindow(Handle); if (d >= 96) dpi = d / 96f; } catch (EntryPointNotFoundException) { }
    S = dpi;
  }
  /// <summary>
  /// Sizes are in pixels scaled by S, with a floor of 6 px so tiny labels stay legible.
  /// </summary>
  Font F(string family, float px, FontStyle st) { return new Font(family, Math.Max(6f, px * S), st, GraphicsUnit.Pixel); }

  protected override CreateParams CreateParams {
    // WS_EX_NOACTIVATE keeps clicks on the frame from taking activation. Setting Parent makes the
    // game the frame's owner at creation time.
    get { var p = base.CreateParams; p.ExStyle |= 0x08000000; if (owned) p.Parent = game; return p; }
  }
  protected override bool ShowWithoutActivation { get { return true; } }

  public MuFrameForm(string root, Process p, IntPtr g) {
    this.root = root; proc = p; game = g;
    FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; DoubleBuffered = true;
    ShowInTaskbar = false; Text = "EmpyreanMU"; BackColor = Color.FromArgb(7, 8, 24);
    try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Icon")) if (s != null) Icon = new Icon(s); } catch { }
    LoadArt(); logo = artLogo; gem = artGem;

    // Creating the window with the game as owner can be refused. Clearing owned first makes
    // CreateParams drop the parent, so the retry creates an unowned frame.
    try { CreateHandle(); }
    catch (Win32Exception ex) {
      MuFrame.Log(root, "frame: game-owned frame refused (" + ex.Message + ", error " + ex.NativeErrorCode + "); running unowned");
      owned = false; CreateHandle();
    }

    ReadScale();
    // Outer size from the game's window rect; Strip removes the game window's caption and
    // sizing border, which would otherwise sit between the frame edges and the game.
    MuFrameNative.RECT wr, cr; MuFrameNative.GetWindowRect(game, out wr); MuFrameNative.GetClientRect(game, out cr);
    // The game's own startup may add a caption again after the frame attaches: retry for up
    // to 3 s, then frame anyway; the timer keeps stripping.
    for (int t = 0; ; t++) {
      // Every pass strips back to the client size read before the first strip. That way, losing
      // the caption does not shrink or grow the game's picture.
      int e = Strip(cr.R, cr.B);
      if (e != 0) throw new InvalidOperationException("Windows refused the game window change (error " + e + "; game " + MuFrame.Integrity(proc.Id) + ", frame " + MuFrame.Integrity(0) + ")");
      // 0xC00000 is WS_CAPTION. The loop stops once it is gone, or after 30 tries of 100 ms.
      if ((MuFrameNative.Style(game) & 0xC00000L) != 0xC00000L || t >= 30) {
        if ((MuFrameNative.Style(game) & 0xC00000L) != 0xC00000L && t > 0) MuFrame.Log(root, "frame: caption removed after " + (t + 1) + " tries");
        else if (t >= 30) MuFrame.Log(root, "frame: game keeps its caption after 3 s; framing anyway, re-strip continues");
        break;
      }
      // DoEvents keeps this thread's messages flowing while the game's startup runs.
      System.Threading.Thread.Sleep(100); Application.DoEvents();
    }
    MuFrameNative.GetClientRect(game, out cr); cw = cr.R; ch = cr.B;
    // The 8 px nudge picks the monitor that holds the window's top-left area rather than a
    // neighbouring edge.
    var work = Screen.FromPoint(new Point(wr.L + 8, wr.T + 8)).WorkingArea;
    TOP = BarFor(work, ch);
    if (Compact || Slim) MuFrame.Log(root, "frame: " + (Slim ? "slim " + TOP + " px" : "compact") + " bar (work area " + work.Height + " px, game " + ch + " px, full bar needs " + (Px(72) + 4) + " px above/below)");
    MuFrame.Log(root, "frame: scale " + S.ToString("0.00", CultureInfo.InvariantCulture) + ", bar " + TOP + " px");
    // Keeps the frame's bottom inside the work area while never letting its top go above it. With
    // work 0..1040, game 768 and bar 72, a game at y = 300 moves up to y = 196.
    int ly = Math.Max(work.Top, Math.Min(wr.T, work.Bottom - (ch + TOP + BOTTOM)));
    Bounds = new Rectangle(wr.L, ly, cw + SIDE * 2, ch + TOP + BOTTOM);
    // The owner is set and the hole cut only after Bounds is final, because the hole depends on
    // cw, ch and TOP.
    Own(); MuFrame.Result(root, proc.Id, true, "");
    MuFrame.Log(root, "frame: framed (" + (owned ? "owned" : "unowned") + ", game " + cw + "x" + ch + ")");

    bar.Add(new BarButton { Id = "menu", Label = "MENU", Tip = "Empyrean menu (F1), the same menu as the crest button in game", Run = delegate { SendKey(0x70); } });
    bar.Add(new BarButton { Id = "atlas", Label = "ATLAS", Tip = "Waypoint Atlas (F7)", Run = delegate { SendKey(0x76); } });
    bar.Add(new BarButton { Id = "snap", Label = "SNAP", Tip = "Save a screenshot of the game", Run = Snap });
    bar.Add(new BarButton { Id = "discord", Label = "DISCORD", Tip = "EmpyreanMU community on Discord", Run = delegate { Open("https://discord.gg/EXAMPLE"); } });
    bar.Add(new BarButton { Id = "account", Label = "ACCOUNT", Tip = "Your account on empyreanmu.example", Run = delegate { Open("https://empyreanmu.example/account.html"); } });

    timer.Interval = 16; timer.Tick += Tick; timer.Start();
    MouseMove += OnMoveMouse; MouseLeave += delegate { SetHover(""); };
    MouseDown += OnDown; MouseUp += OnUp;
    // Losing capture, for example through Alt+Tab, ends the drag just like a mouse-up would.
    MouseCaptureChanged += delegate { if (dragging && !Capture) EndDrag(); };
    // During a drag or release, the game is positioned by DragTo and the worker instead. Calling
    // Place then would fight them.
    Move += delegate { if (!dragging && !releasing) Place(); };
    // Touching the frame makes Windows focus it, which deactivates the game; keys then stop
    // reaching it. Give the game the foreground back whenever this window is activated.
    Activated += delegate { BeginInvoke((Action)delegate { MuFrameNative.SetForegroundWindow(game); }); };
    Resize += delegate { if (WindowState == FormWindowState.Normal) { Place(); MuFrameNative.SetForegroundWindow(game); } };
    Shown += delegate { if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal; Place(); MuFrameNative.SetForegroundWindow(game); };
    FormClosing += delegate { timer.Stop();
      // Leave the game as it was: no clipped window region.
      if (gameHidden) { MuFrameNative.SetWindowRgn(game, IntPtr.Zero, true); gameHidden = false; }
      MuFrame.Restore(root, proc.Id); };
  }

  public static void LoadArt() {
    if (artLogo != null) return;
    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Art"))
    using (var src = Image.FromStream(s)) {
      // Keep the gold-on-navy block, soften the edge into the scene.
      artLogo = Crop(src, new Rectangle(330, 166, 412, 138), false, 6,
        (x, y) => y >= 18 || (x >= 205 && x <= 257)); // footprint around the banner text only
      artGem = Crop(src, new Rectangle(624, 772, 92, 98), true, 14, null);
    }
  }

  // Owns the frame to the game and cuts the game's area out of the frame.
  void Own() {
    if (owned) MuFrameNative.SetWindowLongPtr(Handle, MuFrameNative.GWLP_HWNDPARENT, game);
    Hole();
  }
  void Hole() {
    var r = new Region(new Rectangle(0, 0, cw + SIDE * 2, ch + TOP + BOTTOM));
    // The game's client area is cut out, so clicks there reach the game and the frame only paints
    // the bar and rim.
    r.Exclude(new Rectangle(SIDE, TOP, cw, ch));
    // The old region is disposed only after the new one is assigned.
    var old = Region; Region = r; if (old != null) old.Dispose();
  }

  // Cuts the mark into a soft rectangle or diamond.
  static Image Crop(Image s, Rectangle r, bool diamond, int fade = 14, Func<int, int, bool> keep = null) {
    var o = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
    using (var g = Graphics.FromImage(o)) g.DrawImage(s, new Rectangle(0, 0, r.Width, r.Height), r, GraphicsUnit.Pixel);
    var d = o.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
    var px = new int[r.Width * r.Height];
    Marshal.Copy(d.Scan0, px, 0, px.Length);
    Func<int, int, Color> at = (x, y) => Color.FromArgb(px[y * r.Width + x]); // LockBits value is 0xAARRGGBB
    var c0 = at(2, 2); // the block's own navy, sampled from its corners
    var c1 = at(r.Width - 3, 2); var c2 = at(2, r.Height - 3); var c3 = at(r.Width - 3, r.Height - 3);
    double nr = (c0.R + c1.R + c2.R + c3.R) / 4d, ng = (c0.G + c1.G + c2.G + c3.G) / 4d, nb = (c0.B + c1.B + c2.B + c3.B) / 4d;
    double cx = r.Width / 2d, cy = r.Height / 2d;
    for (int y = 0; y < r.Height; y++) for (int x = 0; x < r.Width; x++) {
      var k = at(x, y);
      double m;
      if (diamond) {
        // Full strength to 82% of the half-diagonals, then out.
        double t = Math.Abs((x - cx) / (cx * 0.98)) + Math.Abs((y - cy) / (cy * 0.98));
        // The diamond stays opaque inside t < 0.82 and falls linearly to clear at t = 1. For
        // example, t = 0.91 gives alpha 0.5.
        m = t < 0.82 ? 1 : t > 1 ? 0 : 1 - (t - 0.82) / 0.18;
      } else {
        // Banner art: transparent near the block's own navy, opaque far from it; dark pixels
        // fade, the outer rows/columns soften, and anything the caller marks as outside drops.
        double dist = Math.Sqrt((k.R - nr) * (k.R - nr) + (k.G - ng) * (k.G - ng) + (k.B - nb) * (k.B - nb));
        double bright = (k.R + k.G + k.B) / 3d;
        // Colour distance from the sampled navy sets the alpha: 45 or less is clear, 130 or more
        // is opaque. A distance of 87.5 gives 0.5.
        m = dist < 45 ? 0 : dist > 130 ? 1 : (dist - 45) / 85;
        // Dark pixels fade in proportion to brightness, so a brightness of 35 halves the alpha.
        if (bright < 70) m *= bright / 70;
        double edge = Math.Min(Math.Min(x, r.Width - 1 - x), Math.Min(y, r.Height - 1 - y));
        // Alpha ramps up over the outer fade pixels. With fade 6, the pixel 3 px from the edge
        // gets half its alpha.
        m *= Math.Min(1, edge / fade);
        if (keep != null && !keep(x, y)) m = 0;
      }
      // Only alpha changes; the RGB values stay as sampled.
      px[y * r.Width + x] = Color.FromArgb((int)(k.A * m), k.R, k.G, k.B).ToArgb();
    }
    Marshal.Copy(px, 0, d.Scan0, px.Length);
    o.UnlockBits(d);
    return o;
  }

  // Removes caption, sizing border, system menu and the minimize/maximize boxes, and makes the
  // window a popup. Returns the SetWindowLongPtr error if Windows refuses the change (access
  // denied); the periodic tick retries.
  int Strip(int keepW = 0, int keepH = 0) {
    int lastError = 0;
    long cur = MuFrameNative.Style(game), ex = MuFrameNative.ExStyle(game);
    long want = cur & ~0xCF0000L;   // WS_CAPTION|WS_THICKFRAME|WS_SYSMENU|WS_MINIMIZEBOX|WS_MAXIMIZEBOX
    long exWant = ex & ~0x40301L;   // WS_EX_APPWINDOW|WS_EX_CLIENTEDGE|WS_EX_WINDOWEDGE|WS_EX_DLGMODALFRAME
    if (want != cur || exWant != ex) {
      MuFrameNative.RECT cr; MuFrameNative.GetClientRect(game, out cr);
      // Because a popup has no border, setting the window size equal to the wanted client size
      // keeps the game's client size unchanged.
      if (keepW > 0) { cr.R = keepW; cr.B = keepH; }
      // SetWindowLongPtr returns the previous style, and zero can be a legitimate value. Only
      // ACCESS_DENIED is reported as a refusal.
      if (MuFrameNative.SetWindowLongPtr(game, MuFrameNative.GWL_STYLE, (IntPtr)(want | 0x80000000L)) == IntPtr.Zero) { // WS_POPUP
        int le = Marshal.GetLastWin32Error();
        if (le == 5) lastError = le; // ACCESS_DENIED
      }
      MuFrameNative.SetWindowLongPtr(game, MuFrameNative.GWL_EXSTYLE, (IntPtr)exWant);
      // ASYNCWINDOWPOS keeps this thread from waiting on the game's message queue. FRAMECHANGED
      // makes Windows apply the new styles.
      MuFrameNative.SetWindowPos(game, IntPtr.Zero, 0, 0, cr.R, cr.B, 0x4036u); // ASYNCWINDOWPOS|FRAMECHANGED|NOACTIVATE|NOZORDER|NOMOVE
      MuFrame.Log(root, "strip " + cur.ToString("X") + " -> " + (want | 0x80000000L).ToString("X")
        + (lastError != 0 ? " refused " + lastError : ""));
    }
    return lastError;
  }

  void Place() {
    if (!MuFrameNative.IsWindow(game) || MuFrameNative.IsIconic(game) || WindowState != FormWindowState.Normal) return;
    MuFrameNative.RECT gr; MuFrameNative.GetWindowRect(game, out gr);
    // The game is moved only when it is out of place. This avoids a stream of moves on every tick.
    if (gr.L != Left + SIDE || gr.T != Top + TOP)
      MuFrameNative.SetWindowPos(game, IntPtr.Zero, Left + SIDE, Top + TOP, 0, 0,
        0x4015u); // ASYNCWINDOWPOS|NOACTIVATE|NOZORDER|NOSIZE
  }

  void BeginDrag(Point at) {
    // Capture makes the mouse-up reach this form even when it is released outside the frame.
    dragging = true; grab = at; Capture = true;
    // Unowned frame: lift it to the top while the drag lasts.
    if (!owned) MuFrameNative.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0013u); // NOSIZE|NOMOVE|NOACTIVATE
    // Carry a picture of the game while the window is dragged. Any capture failure leaves
    // dragShot null.
    try {
      MuFrameNative.RECT cr; MuFrameNative.GetClientRect(game, out cr);
      MuFrameNative.POINT o = new MuFrameNative.POINT(); MuFrameNative.ClientToScreen(game, ref o);
      if (cr.R > 0 && cr.B > 0) {
        dragShot = new Bitmap(cr.R, cr.B);
        using (var g = Graphics.FromImage(dragShot)) g.CopyFromScreen(o.X, o.Y, 0, 0, dragShot.Size);
      }
    } catch { if (dragShot != null) dragShot.Dispose(); dragShot = null; }
    if (dragShot != null) {
      // The carried frame stays unclipped so it covers the whole slot of the game.
      var old = Region; Region = null; if (old != null) old.Dispose();
      Invalidate(new Rectangle(SIDE, TOP, cw, ch));
      // The painted picture is on screen before the game is hidden, so the slot never shows empty.
      Update(); // the card is on screen before the first move
    }
  }

  // Moves the frame, then the game behind it. On the first move the game is hidden behind the
  // carried picture through the worker thread.
  void DragTo(int x, int y) {
    if (x == Left && y == Top) return;
    var sw = Stopwatch.StartNew();
    // The game is hidden only once per drag, and only when it is responsive. An empty window
    // region hides the game without changing its visibility state.
    if (dragMoves == 0 && dragShot != null && !MuFrameNative.IsHungAppWindow(game)) {
      IntPtr gh = game;
      // The handle is copied into gh so the worker never reads the field from its own thread.
      GameOp(delegate { if (MuFrameNative.SetWindowRgn(gh, MuFrameNative.CreateRectRgn(0, 0, 0, 0), false) != 0) gameHidden = true; });
    }
    MuFrameNative.SetWindowPos(Handle, IntPtr.Zero, x, y, 0, 0, MOVE_FLAGS);
    // These timings are Stopwatch ticks and are converted to ms only when logged.
    long own = sw.ElapsedTicks; dragOwnSum += own; if (own > dragOwnMax) dragOwnMax = own;
    dragMoves++;
    MuFrameNative.SetWindowPos(game, IntPtr.Zero, x + SIDE, y + TOP, 0, 0,
      0x4015u); // ASYNCWINDOWPOS|NOACTIVATE|NOZORDER|NOSIZE
  }

  void GameOp(Action a) {
    if (gameWorker == null) {
      // A single background worker runs operations in order. Swallowing exceptions keeps it alive,
      // and as a background thread it does not hold the process open.
      gameWorker = new Thread(delegate() { foreach (var op in gameOps.GetConsumingEnumerable()) { try { op(); } catch { } } });
      gameWorker.IsBackground = true; gameWorker.Name = "frame-game-ops"; gameWorker.Start();
    }
    gameOps.Add(a);
  }

  void EndDrag() {
    dragging = false; if (Capture) Capture = false;
    if (dragShot == null) { FinishDrag(0); return; }
    // Keep the carried frame until the game has actually been moved to the drop spot and shown
    // again; the worker does that so the frame cannot block on the game's message queue.
    releasing = true;
    releaseAt = DateTime.UtcNow;
    // The drop position is read here on the UI thread, before the worker runs.
    IntPtr gh = game; int fx = Left + SIDE, fy = Top + TOP;
    GameOp(delegate {
      var sw = Stopwatch.StartNew();
      if (!MuFrameNative.IsHungAppWindow(gh))
        MuFrameNative.SetWindowPos(gh, IntPtr.Zero, fx, fy, 0, 0, MOVE_FLAGS);
      else dragTimeouts++;
      if (gameHidden) { MuFrameNative.SetWindowRgn(gh, IntPtr.Zero, true); gameHidden = false; }
      long waited = sw.ElapsedTicks;
      // BeginInvoke throws once the form's handle is gone, and that case is ignored.
      try { BeginInvoke((Action)delegate { FinishDrag(waited); }); } catch { }
    });
  }
  void FinishDrag(long waited) {
    // FinishDrag can arrive twice, once from the 2 s timeout and once from the worker. The second
    // call finds nothing to do and returns.
    if (!releasing && dragShot == null && dragMoves == 0) return;
    releasing = false;
    // Only the last drag's wait is kept.
    dragWaitMax = waited;
    Hole();
    if (dragShot != null) { dragShot.Dispose(); dragShot = null; }
    Invalidate();
    // Passing game as hWndInsertAfter puts the unowned frame directly beneath the game.
    if (!owned) MuFrameNative.SetWindowPos(Handle, game, 0, 0, 0, 0, 0x0013u); // NOSIZE|NOMOVE|NOACTIVATE
    if (dragMoves > 0)
      MuFrame.Log(root, "frame: drag " + dragMoves + " moves, frame move avg " + (dragOwnSum * 1000.0 / Stopwatch.Frequency / dragMoves).ToString("0.00")
        + " max " + (dragOwnMax * 1000.0 / Stopwatch.Frequency).ToString("0.0") + " ms, final game placement " + (dragWaitMax * 1000.0 / Stopwatch.Frequency).ToString("0.0")
        + " ms, hung " + dragTimeouts);
    // The counters reset so each drag's log line covers that drag alone.
    dragMoves = dragTimeouts = 0; dragWaitMax = dragWaitSum = dragOwnSum = dragOwnMax = 0;
  }

  void Tick(object s, EventArgs e) {
    if (MuFrame.Gone(proc)) { MuFrame.Log(root, "frame: game exited"); Close(); return; }
    // Re-attach if the game recreated its window. A new window without a caption is not one
    // the frame can serve.
    if (!MuFrameNative.IsWindow(game)) {
      var ng = MuFrame.FindGameWindow(proc.Id);
      if (ng == IntPtr.Zero) return;
      long ngStyle = MuFrameNative.Style(ng);
      if ((ngStyle & 0xC00000L) != 0xC00000L) {
        MuFrame.Log(root, "frame: new window without caption; closing frame");
        // The new handle is stored before closing, so Restore acts on the window that exists now.
        game = ng; Close(); return;
      }
      // The new window's styles are saved before Strip changes them.
      game = ng; MuFrame.Save(root, proc.Id, ng, ngStyle, MuFrameNative.ExStyle(ng)); // the original styles, for Restore
      MuFrame.Log(root, "frame: re-attach " + ng.ToString("X"));
      Strip(); Own();
      // Zero sizes force the resize branch below on this same tick.
      cw = ch = 0; // the frame resizes to the new window's client on the next check
    }
    bool iconic = MuFrameNative.IsIconic(game);
    if (iconic != gameWasIconic) MuFrame.Log(root, "frame: game " + (iconic ? "minimized" : "restored"));
    gameWasIconic = iconic;
    // Unowned frame: hide it while the game is minimized, show it again with the game, and keep
    // it stacked directly beneath the game while the game has the foreground.
    if (!owned && !dragging) {
      if (iconic && Visible) Hide();
      else if (!iconic && !Visible) { Show(); Place(); }
      // Every 15 ticks is about 240 ms at 16 ms per tick.
      if (!iconic && ticks % 15 == 0 && MuFrameNative.GetForegroundWindow() == game)
        MuFrameNative.SetWindowPos(Handle, game, 0, 0, 0, 0,
          0x0013u); // NOSIZE|NOMOVE|NOACTIVATE
    }
    if (releasing) {
      // The game is slow to follow: open the frame anyway after a while.
      if ((DateTime.UtcNow - releaseAt).TotalSeconds > 2) { MuFrame.Log(root, "frame: game slow to follow the drag; opening the frame anyway"); FinishDrag(0); }
    }
    if (iconic || dragging || releasing) return;
    MuFrameNative.RECT gr; MuFrameNative.GetWindowRect(game, out gr);
    // Keep the caption/border stripped; keep the client size while the window still has it.
    if (cw > 0 && gr.R - gr.L == cw && gr.B - gr.T == ch) Strip(cw, ch); else Strip();
    // Size the frame to the game's client.
    MuFrameNative.RECT cr; MuFrameNative.GetClientRect(game, out cr);
    if (cr.R > 0 && (cr.R != cw || cr.B != ch)) {
      cw = cr.R; ch = cr.B;
      // The bar size is recomputed with the new game height, and that may switch between full,
      // slim and compact.
      TOP = BarFor(Screen.FromHandle(Handle).WorkingArea, ch);
      Size = new Size(cw + SIDE * 2, ch + TOP + BOTTOM);
      Hole();
      // A null backdrop makes the next paint rebuild it at the new size.
      if (backdrop != null) backdrop.Dispose(); backdrop = null;
      MuFrame.Log(root, "frame: resize " + cw + "x" + ch);
      Invalidate();
    }
    Place();
    if (HeroPanelMode && !Stone && ticks % 4 == 0) {
      Invalidate(medallionRect); Invalidate(ringRect);
      Invalidate(new Rectangle(Width / 2 - TOP, 0, TOP * 2, TOP));
    }
    // Poll the game status every 30 ticks.
    if (++ticks % COMPACT_TOP == 0) {
      status = CurrentStatus();
      bool w = status != null && status.InWorld;
      if (w != inWorld) {
        inWorld = w; backdrop = null;
        if (w) { inWorldSince = DateTime.UtcNow; if (Stone && Emp) SavePendingFront(status.Character); }
        MuFrame.Log(root, "frame: in world " + w + (w ? " (" + status.Character + ")" : ""));
        if (!w) SetHover("");
      }
      if (inWorld || toast != null) Invalidate(new Rectangle(0, 0, Width, TOP));
      // The toast is painted once more before it is cleared.
      if (toast != null && DateTime.UtcNow > toastUntil) toast = null;
      if (Stone) MaybeShootHero();
      if (Stone && Emp && !inWorld) MaybeShootFront();
    }
  }
  static string HeroLine(MuFrameStatus s) {
    // The master level and reset parts are left out when they are zero, for example "Lv 400 · RR
    // 3".
    return "Lv " + s.Level + (s.MasterLevel > 0 ? " · ML " + s.MasterLevel : "") + (s.Resets > 0 ? " · RR " + s.Resets : "");
  }
}
