using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// The v8/v9 metal bar, the stone and metal window buttons, and the hero pictures the frame takes
// from the game (a shot in world, a front view at character select).
internal sealed partial class MuFrameForm : Form
{
    // The v9 Empyrean look, unless EMPYREAN_FRAME_STYLE picks the silver or gold v8 look.
    private bool Emp { get { var s = Environment.GetEnvironmentVariable("EMPYREAN_FRAME_STYLE"); return s != "silver" && s != "gold"; } }

    // In-world v8/v9 bar: hero medallion, name and stat chips, event rail, realm clock, title and
    // the relic buttons laid out leftwards from the minimise button. A full-height bar carries the
    // medallion and two rows; a slim or compact bar one row.
    private void PaintBarV8(Graphics g, int W)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool compact = Compact, rich = !compact && TOP >= Px(60f), hHero = hover == "hero", hEv = hover == "event";
        int m = compact ? Px(8f) : Px(46f), gap = compact ? Px(8f) : Px(10f), pad = compact ? 0 : Px(8f);
        int right = btnMin.Left - gap;
        int chipT = compact ? Px(3f) : Px(6f), chipH = TOP - chipT * 2 - (compact ? 0 : Px(2f));
        Color hotText = Color.FromArgb(255, 236, 170);

        string name = status.Character ?? "Hero", hc = HeroClass(), lv = "Lv " + status.Level;
        var stats = HeroStats();
        int d = TOP - Px(22f), statsW = 0;
        for (int i = 0; i < stats.Length; i += 2) statsW += CW(g, stats[i], 10.5f, true) + CW(g, stats[i + 1], 12.5f, true) + Px(14f) + Px(5f);
        int heroW = rich
            ? d + Px(12f) + Math.Max(CW(g, name, 16f, true) + (hc == null ? 0 : Px(8f) + CW(g, hc, 10.5f, false)), statsW) + Px(4f)
            : CW(g, name, 13f, true) + Px(6f) + CW(g, lv, 11f, false) + Px(4f);
        heroW = Math.Min(heroW, Px(300f));
        int evW = rich ? Px(196f) : Px(170f), timeW = rich ? Px(96f) : 0, titleW = rich ? CW(g, "EmpyreanMU", 16f, true) + Px(48f) : 0;
        int n = bar.Count, bg = Px(6f), bh = rich ? Math.Min(chipH, Px(48f)) : chipH;
        int bw = rich && bh >= Px(44f) ? Px(72f) : Px(40f);
        bool showTime = rich, showTitle = rich, captions = bw >= Px(72f);
        // fit: drop the title, then the realm clock, then the captions, then narrow the event
        // rail, then hide buttons one at a time until the strip fits
        Func<int> needed = () => m + heroW + gap + evW + pad * 2 + (showTime ? gap + timeW + pad * 2 : 0) + (showTitle ? gap + titleW : 0) + gap + n * bw + (n - 1) * bg + (W - right);
        if (needed() > W) showTitle = false;
        if (needed() > W) showTime = false;
        if (needed() > W && captions) { captions = false; bw = Px(40f); }
        if (needed() > W) evW = Px(140f);
        while (n > 0 && needed() > W) n--;

        // Hero: medallion with the front view, the hero shot or the class portrait
        heroChip = new Rectangle(m, chipT, heroW, chipH);
        if (rich)
        {
            var med = new RectangleF(m, Px(9f), d, d);
            Image front = HeroFront(), shot = front == null ? HeroShot() : null;
            HeroMedallion(g, med, front ?? shot ?? Portrait(), shot != null, hHero, front != null);
            int tx = m + d + Px(12f), tw = heroW - d - Px(12f);
            Crisp(g, name, 16f, true, hHero ? hotText : TitleGold, tx, chipT + Px(1f), tw);
            int nw = CW(g, name, 16f, true);
            if (hc != null && nw + Px(8f) < tw) Crisp(g, hc, 10.5f, false, Sub, tx + nw + Px(8f), chipT + Px(6f), tw - nw - Px(8f));
            int sx = tx, sh = Px(18f);
            for (int i = 0; i < stats.Length; i += 2)
            {
                if (sx + CW(g, stats[i], 10.5f, true) + CW(g, stats[i + 1], 12.5f, true) + Px(14f) > tx + tw) break;
                sx += StatChip(g, sx, chipT + chipH - sh, sh, stats[i], stats[i + 1]) + Px(5f);
            }
        }
        else
        {
            int nw = Math.Min(CW(g, name, 13f, true), heroW - Px(10f));
            Crisp(g, name, 13f, true, hHero ? hotText : TitleGold, m, (TOP - CF(13f, true).Height) / 2, nw);
            Crisp(g, lv, 11f, false, Value, m + nw + Px(6f), (TOP - CF(11f, false).Height) / 2, heroW - nw - Px(6f));
        }

        // Event rail, or the toast in its place
        int x = heroChip.Right + gap;
        DateTime now = DateTime.UtcNow; int ei; bool live; TimeSpan rem;
        NextEvent(now, out ei, out live, out rem);
        string evName = EvName[ei][0] + EvName[ei].Substring(1).ToLowerInvariant().Replace(" m", " M");
        eventChip = new Rectangle(x, chipT, evW + pad * 2, chipH);
        ChipPanel(g, eventChip);
        int ex = x + pad + Px(4f), ew = evW - Px(4f);
        if (!rich)
        {
            string line = toast ?? (evName + (live ? "  LIVE " : "  in ") + Clock(rem));
            Crisp(g, line, 11.5f, true, toast == null && live ? Crystal : (hEv ? hotText : Value), ex, chipT + (chipH - CF(11.5f, true).Height) / 2, ew);
        }
        else if (toast != null)
        {
            Crisp(g, "EmpyreanMU", 13f, true, TitleGold, ex, chipT + Px(4f), ew);
            Crisp(g, toast, 11f, false, Value, ex, chipT + Px(24f), ew);
        }
        else
        {
            Crisp(g, live ? "LIVE NOW" : "Next event", 10f, true, live ? Crystal : Label, ex, chipT + Px(3f), ew);
            Crisp(g, evName, 15f, true, hEv ? hotText : TitleGold, ex, chipT + Px(16f), ew - Px(70f));
            Crisp(g, live ? Clock(rem) + " left" : "in " + Clock(rem), 12.5f, true, live ? Crystal : Value, ex, chipT + Px(18f), ew, true);
            // A live event fills by the share of its length that has passed; an upcoming one over
            // the 4 h cycle.
            double phase = Math.Max(0, Math.Min(1, live ? 1 - rem.TotalMinutes / EvMinutes[ei] : 1 - rem.TotalMinutes / 240.0));
            var track = new Rectangle(ex, chipT + chipH - Px(9f), ew, Math.Max(3, Px(4f)));
            using (var tb = new SolidBrush(Color.FromArgb(230, 6, 6, 6))) g.FillRectangle(tb, track);
            Color hi = live ? Crystal : MHi, lo = live ? Mix(Crystal, Color.Black, .5f) : MLo;
            using (var fill = new LinearGradientBrush(new Rectangle(track.Left, track.Top, track.Width, track.Height + 1), hi, lo, 90f))
                g.FillRectangle(fill, track.Left + 1, track.Top + 1, (int)((track.Width - 2) * phase), track.Height - 2);
            using (var pen = new Pen(ChipEdge)) g.DrawRectangle(pen, track.Left, track.Top, track.Width - 1, track.Height - 1);
        }

        // Realm clock (operator timezone)
        x = eventChip.Right + gap;
        if (showTime)
        {
            var time = new Rectangle(x, chipT, timeW + pad * 2, chipH);
            ChipPanel(g, time);
            TimeZoneInfo tz = Zone();
            DateTime realm = TimeZoneInfo.ConvertTimeFromUtc(now, tz);
            Crisp(g, "Realm time", 10f, true, Label, x + pad + Px(4f), chipT + Px(3f), timeW);
            Crisp(g, tz.Id == "UTC" ? "UTC" : (tz.IsDaylightSavingTime(realm) ? "PDT" : "PST"), 10f, false, Sub, x + pad, chipT + Px(3f), timeW, true);
            Crisp(g, realm.ToString("HH:mm:ss"), 15f, true, Value, x + pad + Px(4f), chipT + Px(18f), timeW);
            x = time.Right + gap;
        }

        // Title between the chips and the buttons, when it really fits
        int bx = right - (n * bw + Math.Max(0, n - 1) * bg);
        if (showTitle && bx - gap - x >= titleW)
            Crisp(g, "EmpyreanMU", 16f, true, TitleGold, x, (TOP - CF(16f, true).Height) / 2, bx - gap - x, false, true);

        int by = (TOP - bh) / 2;
        for (int k = 0; k < bar.Count; k++)
        {
            var b = bar[k];
            if (k >= n) { b.R = Rectangle.Empty; continue; }
            b.R = new Rectangle(bx + k * (bw + bg), by, bw, bh);
            RelicButton(g, b, hover == b.Id, captions);
        }
    }

    // The dark chip behind the event rail and the clock: the fill and hairline of StatChip.
    private void ChipPanel(Graphics g, Rectangle r)
    {
        using (var fill = new SolidBrush(Color.FromArgb(200, 0, 0, 0))) g.FillRectangle(fill, r);
        using (var edgePen = new Pen(ChipEdge)) g.DrawRectangle(edgePen, r.Left, r.Top, r.Width - 1, r.Height - 1);
    }

    // Stone window buttons: MU's button strip with a minimise bar, and MU's exit art.
    private void WindowButtonsV7(Graphics g)
    {
        bool hMin = hover == "min";
        MuButton(g, btnMin, hMin ? 1 : 0, null, 12.5f);
        using (var pen = new Pen(hMin ? MuGold : MuWhite, Math.Max(1.5f, S * 2f)))
        {
            int cx = btnMin.Left + btnMin.Width / 2, cy = btnMin.Top + btnMin.Height / 2, half = btnMin.Width / 4;
            g.DrawLine(pen, cx - half, cy + Px(3f), cx + half, cy + Px(3f));
        }
        // newui_exit_00 holds its states as 36:29 cells stacked downwards; hover shows the second.
        int cell = Math.Max(1, muExit.Width * 29 / 36), states = Math.Max(1, muExit.Height / cell);
        int row = hover == "close" && states > 1 ? 1 : 0;
        Art(g, muExit, new Rectangle(0, row * cell, muExit.Width, Math.Min(cell, muExit.Height)), btnClose);
    }

    // Metal window buttons: relic plates with the minimise bar and the close cross.
    private void WindowButtonsV8(Graphics g)
    {
        foreach (var b in new[] { new BarButton { Id = "min", R = btnMin }, new BarButton { Id = "close", R = btnClose } })
        {
            bool hot = hover == b.Id;
            RelicButton(g, b, hot, false);
            Rectangle r = b.R;
            int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2, x = Math.Max(2, r.Width / 5);
            using (var pen = new Pen(hot ? (SilverStyle ? Crystal : MHi) : Color.FromArgb(232, 228, 236), Math.Max(1.5f, S * 1.6f)))
            {
                if (b.Id == "close") { g.DrawLine(pen, cx - x, cy - x, cx + x, cy + x); g.DrawLine(pen, cx - x, cy + x, cx + x, cy - x); }
                else g.DrawLine(pen, cx - x, cy + x / 2, cx + x, cy + x / 2);
            }
        }
    }

    // ---- hero pictures: <root>\.empyrean\heroes\<name>.png (in world) and <name>.front.png
    private string HeroFile(string character, bool front)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) character = character.Replace(c, '_');
        return Path.Combine(root, ".empyrean", "heroes", character.ToLowerInvariant() + (front ? ".front.png" : ".png"));
    }

    // The picture on disk for the current hero, read again when the hero changes or after 30 s.
    private Image HeroPicture(bool front, ref Image img, ref string forName, ref DateTime readAt)
    {
        string who = status == null ? null : status.Character;
        if (string.IsNullOrEmpty(who)) return null;
        if (forName == who && (DateTime.UtcNow - readAt).TotalSeconds < 30) return img;
        forName = who; readAt = DateTime.UtcNow;
        if (img != null) { img.Dispose(); img = null; }
        try
        {
            string path = HeroFile(who, front);
            if (File.Exists(path)) using (var fs = File.OpenRead(path)) using (var src = Image.FromStream(fs)) img = new Bitmap(src);
        }
        catch (Exception ex) { MuFrame.Log(root, "frame: hero picture " + who + " failed " + ex.Message); }
        return img;
    }
    private Image HeroShot() { return HeroPicture(false, ref heroShot, ref heroShotFor, ref heroShotRead); }
    private Image HeroFront() { return HeroPicture(true, ref heroFront, ref heroFrontFor, ref heroFrontRead); }

    // A square around the hero, who stands at the centre of the game's picture; null when the game
    // is not on screen in front. Taken on the UI thread's word, copied on a worker.
    private Rectangle HeroArea()
    {
        if (dragging || releasing || gameHidden || MuFrameNative.IsIconic(game) || MuFrameNative.GetForegroundWindow() != game) return Rectangle.Empty;
        MuFrameNative.RECT cr; MuFrameNative.GetClientRect(game, out cr);
        MuFrameNative.POINT o = new MuFrameNative.POINT(); MuFrameNative.ClientToScreen(game, ref o);
        int side = Math.Min(cr.R, cr.B) * 2 / 5;
        if (side <= 0) return Rectangle.Empty;
        return new Rectangle(o.X + cr.R / 2 - side / 2, o.Y + cr.B / 2 - side / 2, side, side);
    }
    // Written beside and moved into place, so a reader never sees half a picture.
    private static void SavePicture(Bitmap bmp, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        bmp.Save(path + ".tmp", ImageFormat.Png);
        if (File.Exists(path)) File.Delete(path);
        File.Move(path + ".tmp", path);
    }
    private static Bitmap Grab(Rectangle r)
    {
        var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Left, r.Top, 0, 0, r.Size);
        return bmp;
    }

    // Takes the in-world hero shot: once a few seconds into the world when the hero has none yet
    // (retried every 30 s), or at once after a click on the hero chip.
    private void MaybeShootHero()
    {
        try
        {
            if (!inWorld || shooting || status == null || string.IsNullOrEmpty(status.Character)) return;
            DateTime now = DateTime.UtcNow;
            string who = status.Character, path = HeroFile(who, false);
            if (!forceShot && ((now - inWorldSince).TotalSeconds < 3 || (now - lastShotTry).TotalSeconds < 30 || File.Exists(path))) return;
            Rectangle area = HeroArea();
            if (area.IsEmpty) return;
            forceShot = false; lastShotTry = now; shooting = true;
            new Thread(delegate () {
                try
                {
                    using (var bmp = Grab(area)) SavePicture(bmp, path);
                    MuFrame.Log(root, "frame: hero shot " + who);
                    try { BeginInvoke((Action)delegate { heroShotFor = null; Invalidate(new Rectangle(0, 0, Width, TOP)); }); } catch { }
                }
                catch (Exception ex) { MuFrame.Log(root, "frame: hero shot failed " + ex.Message); }
                finally { shooting = false; }
            }) { IsBackground = true, Name = "frame-hero-shot" }.Start();
        }
        catch (Exception ex) { shooting = false; MuFrame.Log(root, "frame: hero shot failed " + ex.Message); }
    }

    // At character select the chosen hero faces the camera: keep a fresh picture of it every few
    // seconds, for SavePendingFront when that hero enters the world.
    private void MaybeShootFront()
    {
        try
        {
            DateTime now = DateTime.UtcNow;
            if (frontShooting || (now - lastFrontTry).TotalSeconds < 3) return;
            lastFrontTry = now;
            Rectangle area = HeroArea();
            if (area.IsEmpty) return;
            frontShooting = true;
            new Thread(delegate () {
                try
                {
                    Bitmap bmp = Grab(area);
                    BeginInvoke((Action)delegate {
                        if (pendingFront != null) pendingFront.Dispose();
                        pendingFront = bmp; pendingFrontAt = DateTime.UtcNow;
                    });
                }
                catch (Exception ex) { MuFrame.Log(root, "frame: front shot failed " + ex.Message); }
                finally { frontShooting = false; }
            }) { IsBackground = true, Name = "frame-front-shot" }.Start();
        }
        catch (Exception ex) { frontShooting = false; MuFrame.Log(root, "frame: front shot failed " + ex.Message); }
    }

    // On entering the world: the front picture taken at character select in the last minute becomes
    // this hero's.
    private void SavePendingFront(string character)
    {
        Bitmap shot = pendingFront; pendingFront = null;
        if (shot == null) return;
        try
        {
            if (string.IsNullOrEmpty(character) || (DateTime.UtcNow - pendingFrontAt).TotalSeconds > 60) return;
            SavePicture(shot, HeroFile(character, true));
            heroFrontFor = null;
            MuFrame.Log(root, "frame: front picture " + character);
        }
        catch (Exception ex) { MuFrame.Log(root, "frame: front picture failed " + ex.Message); }
        finally { shot.Dispose(); }
    }
}
