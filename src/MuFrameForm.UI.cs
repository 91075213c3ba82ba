/*
 * Paints the custom title bar of a frameless window and builds the bitmap drawn behind it.
 * PaintBarV7 places chips from left to right: the character profile, the event rail with its
 * progress bar, the realm clock and an optional centred title. It then right-aligns the button row
 * against btnMin and drops items until the strip fits W. It stores heroChip, eventChip and each
 * button's R on every pass. BackdropV8 draws stone, a veil, metal bevels, forged edges, tinted
 * corner art and branding into a new Bitmap that the caller must dispose. The metal colours are
 * recomputed on each access from Emp and the EMPYREAN_FRAME_STYLE environment variable.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

internal sealed partial class MuFrameForm : Form
{
    /// <summary>
    /// True only when Stone is set and EMPYREAN_FRAME_V7_BAR is not exactly "1". An unset variable
    /// yields null, which is not "1", so V8 is on by default whenever Stone holds.
    /// </summary>
    private bool V8 { get { return Stone && Environment.GetEnvironmentVariable("EMPYREAN_FRAME_V7_BAR") != "1"; } }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "Silver" does not select this style.
    /// </summary>
    private bool SilverStyle { get { return Environment.GetEnvironmentVariable("EMPYREAN_FRAME_STYLE") == "silver"; } }

    // ---- metallic stone frame (v8) -------------------------------------
    private Color MHi { get { return Emp ? EmpHi : (SilverStyle ? Color.FromArgb(252, 252, 255) : Color.FromArgb(255, 243, 200)); } }
    /// <summary>
    /// Emp takes priority over SilverStyle, and gold is the fallback. Every read of these
    /// properties calls GetEnvironmentVariable again.
    /// </summary>
    private Color MMid { get { return Emp ? EmpMid : (SilverStyle ? Color.FromArgb(178, 186, 206) : Color.FromArgb(222, 176, 92)); } }
    private Color MLo { get { return Emp ? EmpLo : (SilverStyle ? Color.FromArgb(62, 66, 84) : Color.FromArgb(104, 68, 24)); } }
    private Color MText { get { return Emp ? EmpText : (SilverStyle ? Color.FromArgb(236, 240, 255) : Color.FromArgb(255, 230, 170)); } }
    /// <summary>
    /// Ruby is used only for the default gold style.
    /// </summary>
    private Color GemColor { get { return (Emp || SilverStyle) ? Crystal : Ruby; } }

    // ---- drawing ---------------------------------------------------------
    // Bar: character profile, event rail, realm clock,
    // native controls - all in one calm strip.
    private void PaintBarV7(Graphics g, int W)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        bool compact = Compact;
        // m is the left margin, gap the space between chips and pad the inner horizontal padding,
        // which is zero in compact mode.
        int m = compact ? Px(8f) : Px(46f), gap = compact ? Px(8f) : Px(10f), pad = compact ? 0 : Px(9f);
        // Everything to the right of this (W - right) is reserved for the native window buttons,
        // and needed() counts it.
        int right = btnMin.Left - gap;
        int chipT = compact ? Px(3f) : Px(6f);
        // For example, with TOP = 72 and Px(6f) = 6, chipH = 72 - 12 - 2 = 58 in full mode.
        int chipH = TOP - chipT * 2 - (compact ? 0 : Px(2f));

        // Character profile
        string name = status.Character ?? "Hero";
        string hc = HeroClass();
        float nameW = TextW(g, name, "Segoe UI Semibold", compact ? 12.5f : 16f);
        var stats = HeroStats();
        float statsW = 0f;
        // stats holds label/value pairs, so its length must be even because stats[i + 1] is read.
        // Each pair costs label width + 3 + value width + 10, the same advances used when drawing.
        for (int i = 0; i < stats.Length; i += 2)
            statsW += TextW(g, stats[i], "Segoe UI", 10.5f) + Px(3f) + TextW(g, stats[i + 1], "Segoe UI Semibold", 12.5f) + Px(10f);
        // In compact mode this is the name plus the "Lv n" text. In full mode it is a square
        // portrait chipH wide, a 10 px spacer, the widest of the name, the stats row and the
        // class, then pad.
        int heroW = compact
            ? (int)(nameW + TextW(g, "Lv " + status.Level, "Segoe UI", 11f) + Px(6f))
            : chipH + Px(10f) + (int)Math.Max(nameW, Math.Max(statsW, hc == null ? 0f : TextW(g, hc, "Segoe UI", 11f))) + pad;
        int evW = compact ? Px(150f) : Px(196f);
        int timeW = compact ? 0 : Px(96f);
        int titleW = compact ? 0 : (int)TextW(g, "EmpyreanMU", "Segoe UI Semibold", 16f) + Px(48f);
        // fit: drop the title, then the realm clock, then shrink the buttons
        // and the event rail, then hide buttons one at a time until the strip fits
        int n = bar.Count;
        int bw = compact ? Px(62f) : Px(90f), bg = Px(6f);
        bool showTime = !compact, showTitle = !compact;
        bool iconsOnly = compact;
        // This local function captures the locals, so each call after a fallback sees the reduced
        // values. It sums the margin, hero, event rail with both paddings, optional clock and
        // title, the button row and the reserved right area.
        int needed() { return m + heroW + gap + evW + pad * 2 + (showTime ? gap + timeW + pad * 2 : 0) + (showTitle ? gap + titleW : 0) + gap + n * bw + (n - 1) * bg + (W - right); }
        if (needed() > W) showTitle = false;
        if (needed() > W) showTime = false;
        // Example: if the strip is still 40 px too wide after the title and clock are dropped, a
        // full-mode bw falls from 90 to 72. With three buttons that saves 54, so the rail and
        // button count stay as they are.
        if (needed() > W) { iconsOnly = true; bw = compact ? Px(54f) : Px(72f); }
        if (needed() > W) evW = Px(140f);
        while (n > 1 && needed() > W) n--;

        // Recomputed on every paint, so this field always matches the last drawn layout.
        heroChip = new Rectangle(m, chipT, heroW, chipH);
        bool hHero = hover == "hero";
        if (!compact)
        {
            // The portrait falls back to Portrait() when HeroShot() returns null.
            Slot(g, new Rectangle(m, chipT, chipH, chipH), HeroShot() ?? Portrait(), hHero);
            // The text box starts 6 px right of the square portrait and takes the rest of heroW.
            var box = new Rectangle(m + chipH + Px(6f), chipT, heroW - chipH - Px(6f), chipH);
            Inset(g, box);
            int tx = box.Left + Px(8f), tw = box.Width - Px(10f);
            MuText(g, name, "Segoe UI Semibold", 16f, hHero ? Color.FromArgb(255, 226, 150) : MuGold, tx, chipT + Px(1f), tw);
            if (hc != null) MuTextRight(g, hc, "Segoe UI", 10.5f, MuGrey, box.Right - Px(6f), chipT + Px(4f));
            // The stats row sits 19 px above the chip bottom. Each label is drawn 2 px lower than
            // its larger value text.
            float sx = tx; int ty = chipT + chipH - Px(19f);
            for (int i = 0; i < stats.Length; i += 2)
            {
                MuText(g, stats[i], "Segoe UI", 10.5f, MuGrey, sx, ty + Px(2f), Px(30f));
                sx += TextW(g, stats[i], "Segoe UI", 10.5f) + Px(3f);
                MuText(g, stats[i + 1], "Segoe UI Semibold", 12.5f, MuWhite, sx, ty, Px(60f));
                sx += TextW(g, stats[i + 1], "Segoe UI Semibold", 12.5f) + Px(10f);
            }
        }
        else
        {
            // Compact mode shows a single line, with the level placed 4 px after the measured
            // name.
            MuText(g, name, "Segoe UI Semibold", 12.5f, MuGold, m, chipT + Px(2f), nameW + Px(4f));
            MuText(g, "Lv " + status.Level, "Segoe UI", 11f, MuWhite, m + nameW + Px(4f), chipT + Px(3f), Px(80f));
        }

        // Event rail (compact mode: line only)
        int x = heroChip.Right + gap;
        DateTime now = DateTime.UtcNow; int ei; bool live; TimeSpan rem;
        // ei indexes both EvName and EvMinutes. rem is the time left in the live event or until
        // the next one.
        NextEvent(now, out ei, out live, out rem);
        // Keeps the first character, lowercases the rest, then capitalises words that start with
        // m. For example, "ABC MOON" becomes "Abc Moon". An empty name would throw on [0].
        string evName = EvName[ei][0] + EvName[ei].Substring(1).ToLowerInvariant().Replace(" m", " M");
        eventChip = new Rectangle(x, chipT, evW + pad * 2, chipH);
        if (compact)
        {
            // A toast replaces the event line. Teal is used only for a live event with no toast.
            MuText(g, toast ?? (evName + (live ? "  LIVE " : "  in ") + Clock(rem)),
                   "Segoe UI", 11.5f, toast == null && live ? MuTeal : MuWhite, x, chipT + Px(3f), evW);
        }
        else
        {
        Inset(g, eventChip);
        int exn = x + pad, exRight = x + pad + evW;
        bool hEv = hover == "event";
        // While a toast is set, the rail shows it instead of the event details.
        if (toast != null)
        {
            MuText(g, "EmpyreanMU", "Segoe UI Semibold", 13f, MuGold, exn, chipT + Px(3f), evW);
            MuText(g, toast, "Segoe UI", 11f, MuWhite, exn, chipT + Px(22f), evW);
        }
        else
        {
            MuText(g, live ? "LIVE NOW" : "Next event", "Segoe UI", 10f, live ? MuTeal : MuGrey, exn, chipT + Px(2f), evW);
            MuText(g, evName, "Segoe UI Semibold", 15f, hEv ? Color.FromArgb(255, 226, 150) : MuGold, exn, chipT + Px(14f), evW - Px(70f));
            MuTextRight(g, live ? Clock(rem) + " left" : "in " + Clock(rem), "Segoe UI Semibold", 12.5f,
                        live ? MuTeal : MuWhite, exRight, chipT + Px(16f));
            // phase is the fraction elapsed. Live: a 30 min event with 12 min left gives 1 - 12/30
            // = 0.6. Waiting: 60 min left gives 1 - 60/240 = 0.75. More than 240 min left goes
            // negative and is clamped to 0.
            double phase = live ? 1 - rem.TotalMinutes / EvMinutes[ei] : 1 - rem.TotalMinutes / 240.0;   // 4h cycle
            phase = Math.Max(0, Math.Min(1, phase));
            // The bar is at least 3 px tall.
            var bar = new Rectangle(exn, chipT + chipH - Px(8f), evW, Math.Max(3, Px(4f)));
            using (var track = new SolidBrush(Color.FromArgb(230, 6, 6, 6))) g.FillRectangle(track, bar);
            // The fill sits 1 px inside the track. Its width is (bar.Width - 2) × phase,
            // truncated, so phase 0 draws nothing.
            using (var fill = new LinearGradientBrush(new Rectangle(bar.Left, bar.Top, bar.Width, bar.Height + 1),
                                    live ? Color.FromArgb(150, 250, 240) : Color.FromArgb(250, 214, 120),
                                    live ? Color.FromArgb(40, 150, 145) : Color.FromArgb(150, 104, 30), 90f))
                g.FillRectangle(fill, bar.Left + 1, bar.Top + 1, (int)((bar.Width - 2) * phase), bar.Height - 2);
            using (var pen = new Pen(Color.FromArgb(150, 110, 110, 110), 1f)) g.DrawRectangle(pen, bar.Left, bar.Top, bar.Width - 1, bar.Height - 1);
        }
        }

        // Realm clock (operator timezone)
        x = eventChip.Right + gap;
        if (showTime)
        {
        var time = new Rectangle(x, chipT, timeW + pad * 2, chipH);
        Inset(g, time);
        // Converted from UTC with Zone() on every paint, so the clock shows the seconds at repaint
        // time.
        DateTime realm = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone());
        MuText(g, "Realm time", "Segoe UI", 10f, MuGrey, x + pad, chipT + Px(2f), timeW);
        MuText(g, realm.ToString("HH:mm:ss"), "Segoe UI Semibold", 15f, MuWhite, x + pad, chipT + Px(14f), timeW);
        // The suffix follows the DST flag of the converted time.
        MuTextRight(g, Zone().IsDaylightSavingTime(realm) ? "PDT" : "PST", "Segoe UI", 10f, MuGrey, time.Right - Px(6f), chipT + Px(2f));
        // x advances only when the clock is drawn, so the title's free span starts after whichever
        // chip came last.
        x = time.Right + gap;
        }

        // Native controls remain a native edge strip.
        int bx = right - (n * bw + (n - 1) * bg);
        // Compact buttons fill TOP minus 6. Full-mode buttons are 30 tall, centred and then nudged
        // up by 1.
        int bh = compact ? TOP - Px(6f) : Px(30f);
        int by = (TOP - bh) / 2 - (compact ? 0 : Px(1f));
        // needed() only estimates the layout, so the title is drawn only if the actual space
        // between x and the buttons still holds titleW.
        if (showTitle && bx - gap - x >= titleW)
        {
            // cxw is the midpoint of the free span and f the measured title width. The underline
            // reaches 22 px past each side of the text.
            int lx = x, rx2 = bx - gap, cxw = (lx + rx2) / 2, f = (int)TextW(g, "EmpyreanMU", "Segoe UI Semibold", 16f);
            using (var bb = new LinearGradientBrush(new Point(cxw - f / 2 - Px(22f), 0), new Point(cxw + f / 2 + Px(22f), 0),
                       Color.FromArgb(0, MuSlot), Color.FromArgb(0, MuSlot)))
            {
                // Alpha ramps 0 → 220 → 0, so the underline fades out at both ends.
                bb.InterpolationColors = new ColorBlend { Colors = new[] { Color.FromArgb(0, MuSlot), Color.FromArgb(220, MuSlot), Color.FromArgb(0, MuSlot) }, Positions = new[] { 0f, 0.5f, 1f } };
                using (var xp = new Pen(bb, 1f)) g.DrawLine(xp, cxw - f / 2 - Px(22f), TOP / 2 + Px(11f), cxw + f / 2 + Px(22f), TOP / 2 + Px(11f));
            }
            MuText(g, "EmpyreanMU", "Segoe UI Semibold", 16f, MuGold, lx, TOP / 2 - Px(14f), rx2 - lx, true);
        }
        bool iconMode = iconsOnly;
        for (int k = 0; k < bar.Count; k++)
        {
            var b = bar[k];
            // Buttons beyond n get Rectangle.Empty, which contains no point, so they are hidden
            // and match no position.
            if (k >= n) { b.R = Rectangle.Empty; continue; }
            b.R = new Rectangle(bx + k * (bw + bg), by, bw, bh);
            MuButton(g, b.R, hover == b.Id ? 1 : 0, NiceLabel(b.Label, iconMode), compact ? 11f : 12.5f);
        }
        // An engraved vertical divider sits midway in the gap between the chips and the buttons.
        Engrave(g, right + gap / 2, chipT + Px(6f), right + gap / 2, TOP - chipT - Px(6f));
    }


    // ---- metallic / silver backdrop (v4) ---------------------------------
    // Tints greyscale metal art with the theme's mid tone.
    private System.Drawing.Imaging.ImageAttributes MetalTint()
    {
        // Each channel is scaled by MMid / 160, so a grey of 160 maps exactly to MMid. With the
        // gold mid tone (222, 176, 92), tr is 1.3875.
        float tr = MMid.R / 160f, tg = MMid.G / 160f, tb = MMid.B / 160f;
        // Rows are the input R, G, B, A and offset. Each output channel is the luminance 0.30R +
        // 0.59G + 0.11B times that channel's factor, so grey 160 becomes R = 222 in gold. Alpha
        // passes through unchanged.
        var m = new System.Drawing.Imaging.ColorMatrix(new float[][] {
            new float[]{0.30f * tr,0.30f * tg,0.30f * tb,0,0},
            new float[]{0.59f * tr,0.59f * tg,0.59f * tb,0,0},
            new float[]{0.11f * tr,0.11f * tg,0.11f * tb,0,0},
            new float[]{0,0,0,1,0},
            new float[]{0,0,0,0,1} });
        // The caller owns the returned attributes. TintArt disposes them with using.
        var ia = new System.Drawing.Imaging.ImageAttributes();
        ia.SetColorMatrix(m);
        return ia;
    }
    private void TintArt(Graphics g, Bitmap src, Rectangle s, RectangleF d, bool flipX = false)
    {
        using (var ia = MetalTint())
        {
            // With three points, DrawImage maps to the upper-left, upper-right and lower-left
            // corners. Swapping left and right mirrors the art horizontally.
            var dest = flipX
                ? new[] { new PointF(d.Right, d.Top), new PointF(d.Left, d.Top), new PointF(d.Right, d.Bottom) }
                : new[] { new PointF(d.Left, d.Top), new PointF(d.Right, d.Top), new PointF(d.Left, d.Bottom) };
            g.DrawImage(src, dest, s, GraphicsUnit.Pixel, ia);
        }
    }

    // Draw discipline: shadow, vertical metal gradient, thin highlight.
    private void MetalStroke(Graphics g, GraphicsPath p, RectangleF box, float w)
    {
        // The shadow pen is 2 px wider than the metal pen, so a 1 px dark rim shows on each side
        // of the stroke.
        using (var shadow = new Pen(Color.FromArgb(230, 0, 0, 0), w + 2f) { LineJoin = LineJoin.Round }) g.DrawPath(shadow, p);
        // The brush rectangle is padded by 1 px vertically and kept at least 1 wide, because a
        // zero-size gradient rectangle throws.
        using (var grad = new LinearGradientBrush(new RectangleF(box.Left, box.Top - 1, Math.Max(1, box.Width), box.Height + 2),
                                                  MHi, MLo, LinearGradientMode.Vertical))
        {
            // The bright, mid, dark, mid, bright ramp gives the stroke a rounded, forged look.
            grad.InterpolationColors = new ColorBlend { Colors = new[] { MHi, MMid, MLo, MMid, MHi }, Positions = new[] { 0f, 0.25f, 0.55f, 0.8f, 1f } };
            using (var pen = new Pen(grad, w) { LineJoin = LineJoin.Round }) g.DrawPath(pen, p);
        }
        // The highlight is a quarter of the stroke width, with a minimum of 1 px.
        using (var hot = new Pen(Color.FromArgb(120, 255, 255, 255), Math.Max(1f, w / 4f))) g.DrawPath(hot, p);
    }

    // a faceted gem with a soft glow
    private void Jewel(Graphics g, float cx, float cy, float rr, Color c)
    {
        using (var glow = new System.Drawing.Drawing2D.GraphicsPath())
        {
            // The glow radius is 2.2 × rr, fading from alpha 110 at the centre to transparent at
            // the edge.
            glow.AddEllipse(cx - rr * 2.2f, cy - rr * 2.2f, rr * 4.4f, rr * 4.4f);
            using (var pb = new PathGradientBrush(glow) { CenterColor = Color.FromArgb(110, c), SurroundColors = new[] { Color.FromArgb(0, c) } })
                g.FillPath(pb, glow);
        }
        // A diamond whose four tips lie rr from the centre.
        var gem = new[] { new PointF(cx, cy - rr), new PointF(cx + rr, cy), new PointF(cx, cy + rr), new PointF(cx - rr, cy) };
        using (var gb = new LinearGradientBrush(new RectangleF(cx - rr, cy - rr, rr * 2, rr * 2), ControlPaint.Light(c, 0.6f), ControlPaint.Dark(c, 0.35f), 60f))
            g.FillPolygon(gb, gem);
        // A small white facet near the top tip.
        using (var hi = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
            g.FillPolygon(hi, new[] { new PointF(cx, cy - rr), new PointF(cx + rr * 0.4f, cy - rr * 0.15f), new PointF(cx, cy - rr * 0.05f), new PointF(cx - rr * 0.4f, cy - rr * 0.15f) });
        using (var gp = new Pen(Color.FromArgb(220, MHi), 1f)) g.DrawPolygon(gp, gem);
    }

    private static Color Mix(Color a, Color b, float t)
    {
        // Interpolates each channel, alpha included, and truncates. Mixing 0 and 200 at t = 0.25
        // gives 50. A t outside 0..1 can push a channel outside 0..255, which Color.FromArgb
        // rejects.
        return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }

    // serif caption: dark drop shadow, then a white-to-colour sweep
    private void Serif(Graphics g, string s, float px, Color c, RectangleF r, StringAlignment al, bool bold = true)
    {
        // The gradient rectangle is at least 1 wide and 2 tall, so empty layout rectangles still
        // make a valid brush.
        using (var f = F("Palatino Linotype", px, bold ? FontStyle.Bold : FontStyle.Regular))
        using (var shadow = new SolidBrush(Color.FromArgb(230, 0, 0, 0)))
        using (var grad = new LinearGradientBrush(new RectangleF(r.Left, r.Top, Math.Max(1, r.Width), Math.Max(2, f.Height)), Color.White, c, 90f))
        using (var sfm = new StringFormat(StringFormatFlags.NoWrap) { Alignment = al, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter })
        {
            // The shadow is offset 1 right and 1.5 down and drawn first, so the gradient text
            // covers it.
            var r2 = r; r2.Offset(1, 1.5f);
            g.DrawString(s, f, shadow, r2, sfm);
            g.DrawString(s, f, grad, r, sfm);
        }
    }

    private Bitmap BackdropV8(int W, int H)
    {
        // The size is at least 1×1, because a Bitmap or a gradient brush cannot be created with zero
        // width or height.
        W = Math.Max(1, W); H = Math.Max(1, H);
        var bmp = new Bitmap(W, H);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            StoneFill(g, new Rectangle(0, 0, W, H), 120);
            if (Emp) { using (var veil = new SolidBrush(Color.FromArgb(150, EmpNavy))) g.FillRectangle(veil, 0, 0, W, H); }
            // Darkens the bar band from a faint white at the top to a strong black at TOP.
            using (var sh = new LinearGradientBrush(new Rectangle(0, 0, W, TOP), Color.FromArgb(28, 255, 255, 255), Color.FromArgb(160, 0, 0, 0), 90f))
                g.FillRectangle(sh, 0, 0, W, TOP);
            using (var hp = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // The ellipse spans -TOP/2 to 3·TOP/2, so its centre, the brightest point, sits on
                // the bar's vertical middle.
                hp.AddEllipse(W / 2 - Px(260f), -TOP / 2, Px(520f), TOP * 2);
                // The centre alpha is 90 for Emp, 70 for silver and 60 for gold.
                using (var pb = new PathGradientBrush(hp) { CenterColor = Color.FromArgb(Emp ? 90 : (SilverStyle ? 70 : 60), Emp ? EmpViolet : (SilverStyle ? Crystal : MMid)), SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) } })
                    g.FillPath(pb, hp);
            }
            // double border: dark outline, metal bevel, inner shadow line
            using (var bd = new Pen(Color.Black, 1f)) g.DrawRectangle(bd, 0, 0, W - 1, H - 1);
            // A 2 px pen at offset 1.5 covers pixel rows 1–2, just inside the black outline. The
            // inner shadow follows at 3.
            using (var bg = new LinearGradientBrush(new Rectangle(0, 0, W, H), MHi, MLo, 90f))
            using (var bev = new Pen(bg, 2f)) g.DrawRectangle(bev, 1.5f, 1.5f, W - 3, H - 3);
            using (var drop = new Pen(Color.FromArgb(220, 0, 0, 0), 1f)) g.DrawRectangle(drop, 3, 3, W - 7, H - 7);

            // bright forged edges along the top and the bottom of the bar
            using (var path = new GraphicsPath())
            {
                // The top edge is inset 40 px from each side. Its width scales with S but never
                // drops below 1.5.
                path.AddLine(Px(40f), Px(3f), W - Px(40f), Px(3f));
                MetalStroke(g, path, new RectangleF(0, Px(2f), W, Px(3f)), Math.Max(1.5f, S * 1.5f));
            }
            using (var path = new GraphicsPath())
            {
                // The bottom edge runs almost the full width, 3 px above TOP.
                path.AddLine(4, TOP - Px(3f), W - 4, TOP - Px(3f));
                MetalStroke(g, path, new RectangleF(0, TOP - Px(5f), W, Px(5f)), Math.Max(2f, S * 2.2f));
            }

            // tinted corner ornaments, only when the bar is not compact
            if (!Compact)
            {
                // medScale is 0.95·S, reduced in proportion when TOP is under 72·S. For example, S
                // = 1 and TOP = 60 gives 0.95 × 60/72 ≈ 0.79.
                float medScale = 0.95f * S * Math.Min(1f, TOP / (72f * S));
                TintArt(g, muTop,    new Rectangle(0, 0, 58, COMPACT_TOP),  new RectangleF(0, 0, 58 * medScale, 30 * medScale));
                // The right-hand corners crop the same widths from the right edge of each source
                // image.
                TintArt(g, muTop,    new Rectangle(muTop.Width - 58, 0, 58, COMPACT_TOP), new RectangleF(W - 58 * medScale, 0, 58 * medScale, 30 * medScale));
                TintArt(g, muBottom, new Rectangle(0, 24, 46, 26), new RectangleF(0, TOP - 26 * medScale, 46 * medScale, 26 * medScale));
                TintArt(g, muBottom, new Rectangle(muBottom.Width - 46, 24, 46, 26), new RectangleF(W - 46 * medScale, TOP - 26 * medScale, 46 * medScale, 26 * medScale));
            }
            // Branding is drawn only when inWorld is false.
            if (!inWorld)
            {
                int logoH = TOP - Px(8f);
                // Keeps the logo's aspect ratio at logoH height, using integer arithmetic.
                int logw = logo.Width * logoH / logo.Height;
                if (Emp && !Compact)
                {
                    // The emblem is capped at 330 px and at W - 420. Below 160 it is skipped and
                    // logw becomes 0, so the captions meet at the centre.
                    logw = Math.Min(Px(330f), W - Px(420f));
                    if (logw >= Px(160f)) Emblem(g, W / 2, logw);
                    else logw = 0;
                }
                else
                    g.DrawImage(logo, W / 2 - logw / 2, Px(3f), logw, logoH);
                // In full Emp mode, captions appear only if their space beside the emblem, less
                // 110, is at least 190.
                if (!Emp || Compact || W / 2 - logw / 2 - Px(110f) >= Px(190f))
                {
                    // Both captions are W/2 - logw/2 - 80 wide. The left one is right-aligned
                    // toward the logo and the right one left-aligned.
                    Serif(g, "Enter the Empyrean", Compact ? 12f : 15f, MText,
                          new RectangleF(Px(60f), TOP / 2 - Px(11f), W / 2 - logw / 2 - Px(80f), Px(24f)), StringAlignment.Far);
                    Serif(g, "Your next legend awaits", Compact ? 12f : 15f, MText,
                          new RectangleF(W / 2 + logw / 2 + Px(20f), TOP / 2 - Px(11f), W / 2 - logw / 2 - Px(80f), Px(24f)), StringAlignment.Near);
                }
            }
        }
        return bmp;
    }

    private static Bitmap Wordmark()
    {
        // The flag is set before loading, so a failed load is never retried and wordmark stays
        // null. These static fields are shared by all instances.
        if (wordmarkTried) return wordmark;
        wordmarkTried = true;
        try
        {
            // A missing resource returns a null stream, which makes Image.FromStream throw. The
            // empty catch turns that into a null result.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DashLogo"))
            using (var decoded = Image.FromStream(s))
            using (var full = new Bitmap(decoded))
            {
                var r = new Rectangle(12, 2, 386, 128);
                // 32-bit ARGB keeps an alpha channel, so the cleared pixels below can be
                // transparent.
                var bmp = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp)) g.DrawImage(full, new Rectangle(0, 0, r.Width, r.Height), r, GraphicsUnit.Pixel);
                // Two fixed rectangles of the crop are cleared to transparent, pixel by pixel.
                for (int y = 0; y < 26; y++) for (int x = 80; x < 205; x++) bmp.SetPixel(x, y, Color.Transparent);
                for (int y = 84; y < bmp.Height; y++) for (int x = 326; x < bmp.Width; x++) bmp.SetPixel(x, y, Color.Transparent);
                wordmark = bmp;
            }
        }
        catch { }
        return wordmark;
    }
}
