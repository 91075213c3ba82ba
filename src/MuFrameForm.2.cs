/*
 * Draws and drives a custom frame around the game window held in `game`: it works out the player's
 * status from the window title and a status file, lays out and paints a top strip, and turns mouse
 * input there into window actions, bar commands, tooltips, drags and short toast messages. OnPaint
 * rebuilds the button rectangles and, through PaintBarV5, the chip and bar rectangles on each
 * paint; the mouse handlers then hit-test against whatever was last painted. Event countdowns come
 * from a fixed four-hour schedule kept in Pacific time and converted to UTC.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

internal sealed partial class MuFrameForm : Form {
    /// <summary>
    /// The title-derived status wins when the title can be parsed; otherwise the file's status
    /// (possibly null) is returned. Map and coordinates are copied from the file only when both
    /// sources say in-world with the same character name, compared case-insensitively, so a stale
    /// file for another character never leaks its position.
    /// </summary>
    private MuFrameStatus CurrentStatus() {
        StringBuilder tb = new StringBuilder(256);
        MuFrameNative.GetWindowText(game, tb, tb.Capacity);
        string title = tb.ToString();
        MuFrameStatus file = MuFrameStatus.Read(root);

        MuFrameStatus t = MuFrameStatus.FromTitle(title);
        // The log line is written only when the title text changes, not on every poll.
        if (title != lastTitle) {
            lastTitle = title;
            MuFrame.Log(root, "frame: title state " + (t == null ? "unknown" : (t.InWorld ? "in world (" + t.Character + ")" : "not in world")));
        }
        if (t == null) return file;
        if (t.InWorld && file != null && file.InWorld && string.Equals(file.Character, t.Character, StringComparison.OrdinalIgnoreCase)) {
            t.Map = file.Map;
            t.X = file.X;
            t.Y = file.Y;
        }
        return t;
    }
    /// <summary>
    /// Buttons with an empty rectangle are skipped; PaintBarV5 empties those that did not fit, so
    /// hidden buttons cannot be clicked.
    /// </summary>
    private BarButton HitBar(Point p) {
        if (!inWorld) return null;
        foreach (var b in bar) if (!b.R.IsEmpty && b.R.Contains(p)) return b;
        return null;
    }
    private void SetHover(string id) {
        // Returning on an unchanged id keeps mouse moves within one target from repainting the
        // strip or re-showing the tooltip.
        if (id == hover) return;
        hover = id;
        Invalidate(new Rectangle(0, 0, Width, TOP));
        string tip = null;
        Rectangle r = Rectangle.Empty;
        // Tooltip priority is bar button, then event chip, then hero chip; "close", "min" and ""
        // match none of these and hide the tooltip.
        var b = bar.Find(x => x.Id == id);
        if (b != null && inWorld) { tip = b.Tip; r = b.R; }
        else if (id == "event" && inWorld) { tip = EventTip(); r = eventChip; }
        else if (id == "hero" && inWorld && status != null) { tip = status.Character + " · Level " + status.Level + (status.MasterLevel > 0 ? " · Master " + status.MasterLevel : "") + (status.Resets > 0 ? " · " + status.Resets + " resets" : "") + (status.Map != null ? " · " + status.Map + (status.X.HasValue ? " " + status.X + "," + status.Y : "") : "") + (Stone ? "  ·  click to retake your portrait" : ""); r = heroChip; }
        if (tip != null) this.tip.Show(tip, this, r.Left, TOP + 2, 3000);
        else this.tip.Hide(this);
    }
    private void OnMoveMouse(object s, MouseEventArgs e) {
        // While dragging, the form follows the cursor, keeping the grab point under it.
        if (dragging) { DragTo(Left + e.X - grab.X, Top + e.Y - grab.Y); return; }
        var b = HitBar(e.Location);
        // Hit priority is close, minimize, bar button, event chip, hero chip, then nothing ("");
        // the chips only count when in world.
        SetHover(btnClose.Contains(e.Location)
            ? "close"
            : btnMin.Contains(e.Location)
                ? "min"
                : (b != null ? b.Id : (inWorld && eventChip.Contains(e.Location) ? "event" : (inWorld && heroChip.Contains(e.Location) ? "hero" : ""))));
    }
    private void OnDown(object s, MouseEventArgs e) {
        if (e.Button != MouseButtons.Left) return;
        // WM_CLOSE is posted rather than sent, so the handler returns without waiting on the game.
        if (btnClose.Contains(e.Location)) { MuFrameNative.PostMessage(game, MuFrameNative.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); return; }
        if (btnMin.Contains(e.Location)) { MuFrameNative.ShowWindowAsync(game, MuFrameNative.SW_MINIMIZE); return; }
        if (HitBar(e.Location) != null) return;
        // Dragging starts only in the top strip and never while a release is still pending. Clicks
        // on bar buttons and on the hero chip (a portrait retake, in OnUp) do not start a drag.
        if (inWorld && Stone && heroChip.Contains(e.Location)) return;
        if (e.Y < TOP && !releasing) BeginDrag(e.Location);
    }
    private void OnUp(object s, MouseEventArgs e) {
        // A drag ends on release of any mouse button.
        if (dragging) { EndDrag(); return; }
        if (e.Button != MouseButtons.Left) return;
        if (inWorld && Stone && heroChip.Contains(e.Location)) {
            // Clearing lastShotTry to DateTime.MinValue along with setting forceShot marks the
            // retake as requested regardless of when the last attempt happened.
            forceShot = true; lastShotTry = DateTime.MinValue;
            Toast("Updating your portrait...");
            return;
        }
        var b = HitBar(e.Location);
        if (b != null) {
            // Exceptions from a bar action are caught here, so a failing command shows a toast and
            // a log line instead of escaping the mouse handler.
            try { b.Run(); MuFrame.Log(root, "frame: bar " + b.Id); }
            catch (Exception ex) { Toast(b.Label + " failed"); MuFrame.Log(root, "frame: bar " + b.Id + " failed " + ex.Message); }
        }
    }
    /// <summary>
    /// The toast lasts three seconds from now, measured in UTC, and only the top strip is
    /// repainted.
    /// </summary>
    private void Toast(string text) { toast = text; toastUntil = DateTime.UtcNow.AddSeconds(3); Invalidate(new Rectangle(0, 0, Width, TOP)); }
    /// <summary>
    /// UseShellExecute lets the shell pick the default handler for the URL.
    /// </summary>
    private void Open(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); Toast("Opened in your browser"); }
    private void SendKey(byte vk) {
        // Keystrokes go to whichever window has focus, so the game is brought forward first and
        // polled every 10 ms for up to 300 ms; this blocks the calling thread for that time.
        if (MuFrameNative.GetForegroundWindow() != game) MuFrameNative.SetForegroundWindow(game);
        var sw = Stopwatch.StartNew();
        while (MuFrameNative.GetForegroundWindow() != game && sw.ElapsedMilliseconds < 300) System.Threading.Thread.Sleep(10);
        if (MuFrameNative.GetForegroundWindow() != game) { Toast("Click the game first"); return; }
        // Map type 0 translates the virtual-key code to its scan code; down and up are sent 40 ms
        // apart.
        byte scan = (byte)MuFrameNative.MapVirtualKey(vk, 0);
        MuFrameNative.keybd_event(vk, scan, 0, UIntPtr.Zero);
        System.Threading.Thread.Sleep(40);
        MuFrameNative.keybd_event(vk, scan, MuFrameNative.KEYEVENTF_KEYUP, UIntPtr.Zero);
    }
    private void Snap() {
        // The client rectangle starts at 0,0, so R and B are its width and height, and converting
        // the point (0,0) gives its top-left corner on screen.
        MuFrameNative.RECT rc; MuFrameNative.GetClientRect(game, out rc); MuFrameNative.POINT pt = new MuFrameNative.POINT(); MuFrameNative.ClientToScreen(game, ref pt);
        if (rc.R <= 0 || rc.B <= 0) { Toast("Nothing to capture"); return; }
        string dir = System.IO.Path.Combine(root, "Screenshots"); System.IO.Directory.CreateDirectory(dir);
        string path = System.IO.Path.Combine(dir, "Empyrean_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
        using (Bitmap bmp = new Bitmap(rc.R, rc.B)) {
            // Pixels are copied from the screen, so anything covering the game area at that moment
            // ends up in the image.
            using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(pt.X, pt.Y, 0, 0, bmp.Size);
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        Toast("Saved Screenshots\\" + System.IO.Path.GetFileName(path));
    }

    /// <summary>
    /// The zone is looked up once and cached; if the id is not found, UTC is used instead, which
    /// shifts the schedule.
    /// </summary>
    private static TimeZoneInfo Zone() { if (zone == null) { try { zone = TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"); } catch { zone = TimeZoneInfo.Utc; } } return zone; }

    /// <summary>
    /// Event i starts at hour EvFirst[i] Pacific time and every four hours after it, lasting
    /// EvMinutes[i] minutes. Yesterday, today and tomorrow are scanned, and the earliest start
    /// whose end is still after nowUtc is kept, so a running event beats later ones. E.g. first
    /// hour 2 with 30 minutes at 11:30 local: 10:00 ended at 10:30, so 14:00 is chosen. With no
    /// candidate, start and end stay DateTime.MaxValue.
    /// </summary>
    private static void EventAt(int i, DateTime nowUtc, out DateTime start, out DateTime end) {
        TimeZoneInfo pst = Zone();
        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, pst);
        start = end = DateTime.MaxValue;
        for (int dayOff = -1; dayOff <= 1; dayOff++) for (int h = EvFirst[i]; h < 24; h += 4) {
            DateTime l = DateTime.SpecifyKind(local.Date.AddDays(dayOff).AddHours(h), DateTimeKind.Unspecified);
            DateTime u;
            // Local times that do not exist on the spring-forward day make the conversion throw;
            // those slots are skipped.
            try { u = TimeZoneInfo.ConvertTimeToUtc(l, pst); } catch (ArgumentException) { continue; }
            DateTime e = u.AddMinutes(EvMinutes[i]);
            if (e > nowUtc && u < start) { start = u; end = e; }
        }
    }
    private static void NextEvent(DateTime nowUtc, out int which, out bool live, out TimeSpan span) {
        which = 0; live = false; span = TimeSpan.MaxValue;
        for (int i = 0; i < EvName.Length; i++) {
            DateTime s, e; EventAt(i, nowUtc, out s, out e);
            if (s == DateTime.MaxValue) continue;
            bool isLive = s <= nowUtc;
            TimeSpan gap = isLive ? (e - nowUtc) : (s - nowUtc);
            // A live event always beats an upcoming one; within the same kind the smallest gap
            // wins (time to end if live, to start if not), and ties keep the lower index. With no
            // events, which stays 0 and span stays TimeSpan.MaxValue.
            if ((isLive && !live) || (isLive == live && gap < span)) { which = i; live = isLive; span = gap; }
        }
    }
    /// <summary>
    /// One hour or more gives h:mm:ss, otherwise m:ss; e.g. 1h5m3s is "1:05:03" and 4m7s is "4:07".
    /// </summary>
    private static string Clock(TimeSpan t) { return t.TotalHours >= 1 ? ((int)t.TotalHours) + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00") : t.Minutes + ":" + t.Seconds.ToString("00"); }
    private static string EventTip() {
        DateTime now = DateTime.UtcNow; var sb = new StringBuilder();
        for (int i = 0; i < EvName.Length; i++) {
            DateTime s, e; EventAt(i, now, out s, out e); if (s == DateTime.MaxValue) continue;
            DateTime loc = s.ToLocalTime();
            if (sb.Length > 0) sb.Append("   ·   ");
            // Names keep their first character and lower-case the rest; times are shown in the
            // machine's local zone.
            sb.Append(EvName[i][0] + EvName[i].Substring(1).ToLowerInvariant()).Append(s <= now ? " live, ends " + e.ToLocalTime().ToString("HH:mm") : " at " + loc.ToString("HH:mm"));
        }
        return sb.Append("  (your time)").ToString();
    }

    protected override void OnPaint(PaintEventArgs e) {
        int W = Width, H = Height;
        bool stone = Stone;
        bool v8 = V8;
        // The backdrop is cached and rebuilt only when the form size changes; the style chosen is
        // the one in effect at that rebuild.
        if (backdrop == null || backdrop.Width != W || backdrop.Height != H) { if (backdrop != null) backdrop.Dispose(); backdrop = v8 ? BackdropV8(W, H) : (stone ? BackdropV7(W, H) : Backdrop(W, H)); }
        Graphics g = e.Graphics;
        g.DrawImageUnscaled(backdrop, 0, 0);
        if (v8 && !Compact) {
            int btnH = Math.Min(Px(24), TOP - Px(16)), btnW = Slim ? Math.Max(Px(30), (int)(TOP * 0.66f)) : Px(52);
            btnClose = new Rectangle(W - btnW - btnH, (TOP - btnH) / 2 - Px(1), btnH, btnH);
            btnMin = new Rectangle(btnClose.Left - Px(6) - btnH, btnClose.Top, btnH, btnH);
        } else if (stone) {
            // The close button keeps a 36:29 width-to-height ratio, e.g. height 29 gives width 36.
            int btnH = Compact ? TOP - Px(8) : Px(28), btnW = btnH * 36 / 29;
            int margin = Compact ? Px(6) : Px(40);
            btnClose = new Rectangle(W - margin - btnW, (TOP - btnH) / 2 - (Compact ? 0 : Px(1)), btnW, btnH);
            btnMin = new Rectangle(btnClose.Left - Px(6) - btnH, btnClose.Top, btnH, btnH);
        } else {
            btnClose = new Rectangle(W - 4 - Px(44), Px(6), Px(38), TOP - Px(12));
            btnMin = new Rectangle(btnClose.Left - Px(44), Px(6), Px(38), TOP - Px(12));
        }
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        if (dragShot != null) g.DrawImageUnscaled(dragShot, 4, TOP);
        if (inWorld) PaintBar(g, W);
        if (v8 && !Compact) WindowButtonsV8(g);
        else if (stone) WindowButtonsV7(g);
        else { Button(g, btnMin, hover == "min", false); Button(g, btnClose, hover == "close", true); }
    }
    /// <summary>
    /// The left zone runs from just past the logo (scaled to TOP-4 high, aspect kept) to the
    /// centred gem; the right zone from the gem to before the window-button area. E.g. W=1000,
    /// TOP=40: gemH 42, l1 = 500-21-6 = 473, r0 = 500+21+6 = 527.
    /// </summary>
    private void BarZones(int W, out int l0, out int l1, out int r0, out int r1) {
        int logoH = TOP - 4, logoW = logo.Width * logoH / logo.Height, gemH = TOP + 2;
        l0 = 8 + logoW + 8;
        l1 = W / 2 - gemH / 2 - 6;
        r0 = W / 2 + gemH / 2 + 6;
        r1 = W - 4 - Px(88) - Px(16);
    }
    /// <summary>
    /// Setting EMPYREAN_FRAME_V4_BAR to "1" turns this mode off.
    /// </summary>
    private bool HeroPanelMode { get { return inWorld && !Compact && status != null && Environment.GetEnvironmentVariable("EMPYREAN_FRAME_V4_BAR") != "1"; } }
    /// <summary>
    /// Returns a value swinging between 0 and 1 over periodSec seconds; phase is in fractions of a
    /// cycle.
    /// </summary>
    private static double Pulse(double periodSec, double phase = 0) { return 0.5 + 0.5 * Math.Sin((Environment.TickCount / 1000.0 / periodSec + phase) * 2 * Math.PI); }
    private void PaintBarV5(Graphics g, int W) {
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        int gemH = TOP + 2, gemX = W / 2 - gemH / 2 - Px(8), right0 = W / 2 + gemH / 2 + Px(6);
        int right1 = W - 4 - Px(88) - Px(16);
        int pad = Px(5), gap = Px(9), chipH = TOP - Px(18);
        var heroRect = new Rectangle(Px(6), pad - Px(2), HeroWidth(g, gemX), TOP - pad * 2 + Px(3));
        heroChip = heroRect;
        HeroPanel(g, heroRect);
        int eventX0 = heroRect.Right + Px(10);
        eventChip = Rectangle.Empty;
        Rectangle clockChip = Rectangle.Empty;
        int budget = gemX - eventX0;
        // The clock chip appears only with room for both chips; below that the event chip alone,
        // and below Px(120) neither.
        if (budget >= Px(330)) {
            eventChip = new Rectangle(eventX0, gap, Math.Min(budget - Px(124), Px(250)), chipH);
            clockChip = new Rectangle(eventChip.Right + Px(6), gap, Px(118), chipH);
        } else if (budget >= Px(120)) {
            eventChip = new Rectangle(eventX0, gap, Math.Min(budget, Px(250)), chipH);
        }
        if (toast != null && !eventChip.IsEmpty) {
            Chip(g, eventChip, "EMPYREAN", toast, false, false);
            // While a toast shows, it takes the event chip's place, and clearing eventChip stops
            // hover and tooltips treating it as the event chip.
            eventChip = Rectangle.Empty;
        }
        if (!eventChip.IsEmpty) EventChip(g, eventChip, hover == "event");
        if (!clockChip.IsEmpty) ClockChip(g, clockChip);
        GemGlow(g, W);
        int total = bar.Count;
        int barGap = Px(4);
        int seat = 0;
        // The button count shrinks until each seat reaches Px(30); e.g. a 300-pixel span, 4-pixel
        // gap and 8 buttons give (300-28)/8 = 34 per seat. If no count fits, total ends at 0 and
        // every button is hidden.
        for (; total > 0; total--) {
            seat = (right1 - right0 - barGap * (total - 1)) / total;
            if (seat >= Px(30)) break;
        }
        bool labels = seat >= Px(52);
        for (int i = 0; i < bar.Count; i++) {
            BarButton b = bar[i];
            if (i >= total) { b.R = Rectangle.Empty; continue; }
            b.R = new Rectangle(right0 + i * (seat + barGap), gap, seat, chipH);
            BarPlate(g, b, hover == b.Id, labels);
        }
    }
    /// <summary>
    /// Label/value pairs alternate; HeroWidth steps through them two at a time. status must be
    /// non-null.
    /// </summary>
    private string[] HeroStats() { return new[] { "LV", status.Level.ToString(), "ML", status.MasterLevel.ToString(), "RR", status.Resets.ToString() }; }
    private int HeroWidth(Graphics g, int l1) {
        int h = TOP - Px(6), name, stats;
        using (Font nf = F("Palatino Linotype", 17f, FontStyle.Bold), tf = F("Segoe UI", 9f, FontStyle.Bold), vf = F("Segoe UI Semibold", 12.5f, FontStyle.Regular)) {
            name = (int)Math.Ceiling(g.MeasureString(Spaced((status.Character ?? "HERO").ToUpperInvariant()), nf).Width);
            string[] slice = HeroStats();
            stats = 0;
            for (int i = 0; i < slice.Length; i += 2) stats += (int)Math.Ceiling(g.MeasureString(slice[i], tf).Width + g.MeasureString(slice[i + 1], vf).Width) + Px(14);
        }
        // Width is the name or stats line, whichever is wider, plus fixed padding, capped to leave
        // room before l1 but never below Px(200), which takes precedence over the cap.
        return Math.Max(Px(200), Math.Min(h + Px(16) + Math.Max(name, stats) + Px(18), l1 - Px(6) - Px(140)));
    }
    /// <summary>
    /// The gradient rectangle is at least one pixel wide and padded one pixel above and below,
    /// since a zero-size rectangle makes the gradient brush throw.
    /// </summary>
    private static void GoldPath(Graphics g, System.Drawing.Drawing2D.GraphicsPath p, Rectangle r, float w) { using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(r.Left, r.Top - 1, Math.Max(1, r.Width), r.Height + 2), GoldHi, GoldLo, 75f)) { b.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend { Colors = new[] { GoldHi, GoldMid, Color.FromArgb(166, 120, 58), GoldMid, GoldLo }, Positions = new[] { 0f, .30f, .55f, .75f, 1f } }; using (var pen = new Pen(b, w) { LineJoin = System.Drawing.Drawing2D.LineJoin.Miter }) g.DrawPath(pen, p); } }
    /// <summary>
    /// Each corner of r is cut diagonally by c pixels.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath Octagon(RectangleF r, float c) { var p = new System.Drawing.Drawing2D.GraphicsPath(); p.AddLines(new[] { new PointF(r.Left + c, r.Top), new PointF(r.Right - c, r.Top), new PointF(r.Right, r.Top + c), new PointF(r.Right, r.Bottom - c), new PointF(r.Right - c, r.Bottom), new PointF(r.Left + c, r.Bottom), new PointF(r.Left, r.Bottom - c), new PointF(r.Left, r.Top + c) }); p.CloseFigure(); return p; }
    private static void Stud(Graphics g, float cx, float cy, float s) {
        // A diamond of half-size s around (cx, cy), filled with gold and topped by a near-white
        // facet on its upper half.
        var gem = new[] { new PointF(cx, cy - s), new PointF(cx + s, cy), new PointF(cx, cy + s), new PointF(cx - s, cy) };
        using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(cx - s, cy - s, s * 2, s * 2), GoldHi, GoldLo, 60f)) g.FillPolygon(b, gem);
        using (var w = new SolidBrush(Color.FromArgb(200, 255, 255, 240))) g.FillPolygon(w, new[] { new PointF(cx, cy - s), new PointF(cx + s * 0.45f, cy - s * 0.1f), new PointF(cx, cy), new PointF(cx - s * 0.45f, cy - s * 0.1f) });
    }
}
