/*
 * Draws the launcher's ornamental pieces with GDI+ onto a supplied Graphics: the top emblem plate,
 * ringed portraits, the hero medallion, relic buttons with vector glyphs, stat chips and shadowed
 * single-line text. Sizes pass through Px and S so every piece follows the current design scale,
 * and text goes through a font cache keyed on that scale, so measuring with CW and drawing with
 * Crisp agree. Routines that narrow the clip or move the transform save and restore it around
 * their own drawing. Colour choices switch on Emp through TitleGold, Label and ChipEdge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// The launcher chrome, drawn natively at the current design scale.
internal sealed partial class MuFrameForm : Form
{
    // Octagonal emblem plate with tinted side wings, logotype centred and a gem jewel at each side.
    private void Emblem(Graphics g, int cx, int w)
    {
        // The plate spans from Px(4) down to Px(6) above TOP.
        int h = TOP - Px(10f), y = Px(4f);
        var rect = new RectangleF(cx - w / 2f, y, w, h);
        float wing = Px(56f);
        // Both wings use the same source region of muBottom. The left wing is placed so 82% of its
        // width sticks out past the plate's left edge, and the right wing starts 18% inside the
        // right edge. Vertically each wing covers 30% to 92% of the plate height.
        TintArt(g, muBottom, new Rectangle(0, 24, 46, 26), new RectangleF(rect.Left - wing * .82f, y + h * .3f, wing, h * .62f), true);
        TintArt(g, muBottom, new Rectangle(0, 24, 46, 26), new RectangleF(rect.Right - wing * .18f, y + h * .3f, wing, h * .62f), false);
        using (var path = new GraphicsPath())
        {
            // The outline has six vertices, pointed at mid-height on both sides. With h = 60 the
            // inset is 22.8, so the slanted edges run from 22.8 px in along the top and bottom to
            // the side midpoints.
            float o = h * .38f; // octagon insets
            path.AddLines(new[] { new PointF(rect.Left + o, rect.Top), new PointF(rect.Right - o, rect.Top), new PointF(rect.Right, rect.Top + h / 2f), new PointF(rect.Right - o, rect.Bottom), new PointF(rect.Left + o, rect.Bottom), new PointF(rect.Left, rect.Top + h / 2f) });
            path.CloseFigure();
            // An opaque dark fill goes down first, then a translucent MMid glow fading to
            // transparent toward the bottom. The metal stroke comes last so neither fill covers
            // it.
            using (var fill = new LinearGradientBrush(rect, Color.FromArgb(250, 30, 26, 34), Color.FromArgb(250, 6, 6, 10), 90f)) g.FillPath(fill, path);
            using (var glow = new LinearGradientBrush(rect, Color.FromArgb(70, MMid), Color.FromArgb(0, MMid), 90f)) g.FillPath(glow, path);
            MetalStroke(g, path, rect, Math.Max(2f, S * 2.2f));
        }
        // If Wordmark returns null, the logo image is used instead.
        var wm = Wordmark() ?? (Bitmap)logo;
        {
        // The art is fitted to 92% of the plate height with its aspect ratio kept. If that is
        // wider than w minus Px(40), the width is clamped and the height recomputed. Example: a
        // 400x100 image with h = 60 gives 55 high by 220 wide; with w = 200 and Px(40) = 40 it
        // becomes 160 by 40.
        var artH = (int)(h * .92f);
        var artW = wm.Width * artH / wm.Height;
        if (artW > w - Px(40f)) { artW = w - Px(40f); artH = wm.Height * artW / wm.Width; }
        g.DrawImage(wm, cx - artW / 2, y + (h - artH) / 2, artW, artH);
        // The jewels sit Px(7) inside the two pointed ends, at vertical centre.
        Jewel(g, rect.Left + Px(7f), y + h / 2f, Px(4f), GemColor);
        Jewel(g, rect.Right - Px(7f), y + h / 2f, Px(4f), GemColor);
        }
    }

    // Portrait in a metal ring with a glow halo and gem jewels at 12, 9 and 3 o'clock.
    private void RingPortrait(Graphics g, RectangleF r, Image img, bool own, bool hot)
    {
        // The dark disc shows through transparent parts of the image, and fills the ring when
        // there is no image.
        using (var dark = new SolidBrush(Color.FromArgb(255, 8, 8, 10))) g.FillEllipse(dark, r);
        if (img != null)
        {
            // The clip is narrowed to a disc inset Px(3) so the image stays inside the ring
            // stroke. Intersect keeps any clip the caller already set, and the saved clip is put
            // back afterwards.
            var saved = g.Clip;
            using (var disc = new GraphicsPath())
            {
                disc.AddEllipse(r.Left + Px(3f), r.Top + Px(3f), r.Width - Px(6f), r.Height - Px(6f));
                g.SetClip(disc, CombineMode.Intersect);
            }
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // For own images, only the centre 70% of the width and the top 70% of the height are
            // used; other images are drawn whole.
            var src = own
                ? new RectangleF(img.Width * .15f, 0, img.Width * .7f, img.Height * .7f)
                : new RectangleF(0, 0, img.Width, img.Height);
            g.DrawImage(img, r, src, GraphicsUnit.Pixel);
            g.Clip = saved; saved.Dispose();
        }
        else if (gem != null)
        {
            // With no image, the gem is drawn at 60% of the ring size, centred.
            g.DrawImage(gem, r.Left + r.Width * .2f, r.Top + r.Height * .2f, r.Width * .6f, r.Height * .6f);
        }
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(r);
            // The path gradient runs from transparent at the centre to 150-alpha black at the
            // edge, darkening the rim of the portrait.
            using (var grounding = new PathGradientBrush(path) { CenterColor = Color.FromArgb(0, 0, 0, 0), SurroundColors = new[] { Color.FromArgb(150, 0, 0, 0) } })
                g.FillPath(grounding, path);
        }
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(r); MetalStroke(g, path, r, Math.Max(3f, S * 3.4f));
        }
        using (var halo = new GraphicsPath())
        {
            // The halo is a 1 px line Px(3) outside the ring, brighter when hot (alpha 230 against
            // 140).
            var card = r; card.Inflate(Px(3f), Px(3f));
            halo.AddEllipse(card);
            using (var glow = new Pen(Color.FromArgb(hot ? 230 : 140, MMid), 1f)) g.DrawPath(glow, halo);
        }
        float cx = r.Left + r.Width / 2f, cy = r.Top + r.Height / 2f;
        // The jewels sit just outside the ring edge, and the top one is larger than the side pair.
        Jewel(g, cx, r.Top - Px(1f), Px(3.2f), GemColor);     // 12 o'clock
        Jewel(g, r.Left - Px(1f), cy, Px(2.4f), GemColor);    // 9
        Jewel(g, r.Right + Px(1f), cy, Px(2.4f), GemColor);   // 3
    }

    // Dark button with metal stroke, corner jewels and a glyph; optional caption label and top glow on hover.
    private void RelicButton(Graphics g, BarButton b, bool hot, bool caption)
    {
        // b.R is an integer rectangle, and rf is the float copy the gradient brushes need.
        var box = b.R;
        var rf = new RectangleF(box.Left, box.Top, box.Width, box.Height);
        using (var fill = new LinearGradientBrush(rf, Color.FromArgb(255, 34, 32, 38), Color.FromArgb(255, 6, 6, 8), 90f))
            g.FillRectangle(fill, box);
        if (hot) // radial top glow
        {
            using (var ell = new GraphicsPath())
            {
                // The glow ellipse is 1.4 times the button width, centred horizontally, and starts
                // at the top edge. Clipping to box keeps only the part inside the button. It uses
                // Crystal in SilverStyle and MMid otherwise.
                ell.AddEllipse(rf.Left - rf.Width * .2f, rf.Top, rf.Width * 1.4f, rf.Height * 1.3f);
                using (var glow = new PathGradientBrush(ell) { CenterColor = Color.FromArgb(120, SilverStyle ? Crystal : MMid), SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) } })
                { var save = g.Clip; g.SetClip(box, CombineMode.Intersect); g.FillPath(glow, ell); g.Clip = save; save.Dispose(); }
            }
        }
        using (var path = new GraphicsPath())
        {
            // The half-pixel inset, with 1 taken off each size, keeps the stroke centred on pixels
            // inside the box.
            path.AddRectangle(new RectangleF(box.Left + .5f, box.Top + .5f, box.Width - 1, box.Height - 1));
            MetalStroke(g, path, rf, Math.Max(1.6f, S * 1.8f));
        }
        // DrawRectangle covers width+1 pixels, hence the extra -1 so the inner black frame sits
        // Px(3) in on every side.
        using (var inner = new Pen(Color.FromArgb(200, 0, 0, 0))) g.DrawRectangle(inner, box.Left + Px(3f), box.Top + Px(3f), box.Width - Px(6f) - 1, box.Height - Px(6f) - 1);
        // Small MHi dots are centred on the four corners of the inner frame, with a diameter of
        // max(2, 2S).
        foreach (var c in new[] { new PointF(box.Left + Px(3f), box.Top + Px(3f)), new PointF(box.Right - Px(3f), box.Top + Px(3f)), new PointF(box.Left + Px(3f), box.Bottom - Px(3f)), new PointF(box.Right - Px(3f), box.Bottom - Px(3f)) })
            using (var j = new SolidBrush(Color.FromArgb(230, MHi))) g.FillEllipse(j, c.X - Math.Max(1f, S), c.Y - Math.Max(1f, S), Math.Max(2f, S * 2f), Math.Max(2f, S * 2f));
        // With a caption, the glyph centre rises to 40% of the height, leaving the bottom for the
        // label.
        int cx = box.Left + box.Width / 2, cy = caption ? box.Top + (int)(box.Height * .4f) : box.Top + box.Height / 2;
        // The glyph is drawn in unit coordinates around the origin, reaching about ±11.
        // Translating to the centre and scaling by S puts it in place, and Save/Restore stops the
        // transform from leaking to later drawing.
        var st = g.Save();
        g.TranslateTransform(cx, cy); float sc = S * (caption ? 1.05f : 1.15f); g.ScaleTransform(sc, sc);
        Glyph8(g, b.Id, hot ? (SilverStyle ? Crystal : MHi) : Color.FromArgb(232, 228, 236));
        g.Restore(st);
        // The caption is centred across the box widened by Px(4) on each side, starting Px(15)
        // above the bottom, and turns pale gold when hot.
        if (caption) Crisp(g, b.Label, 9f, true, hot ? Color.FromArgb(255, 236, 170) : Label, box.Left - Px(4f), box.Bottom - Px(15f), box.Width + Px(8f), false, true);
    }

    // Glyphs drawn around the origin at unit scale: menu = star sigil in a ring, atlas = folded map
    private static void Glyph8(Graphics g, string id, Color c)
    {
        // The menu glyph is a ring of radius 8 with an eight-point star whose outer points reach
        // 11 and inner points 2.6, plus a dark centre dot.
        if (id == "menu")
        {
            using (var pen = new Pen(c, 1.6f)) g.DrawEllipse(pen, -8, -8, 16, 16);
            using (var fill = new SolidBrush(c)) g.FillPolygon(fill, new[] { new PointF(0, -11), new PointF(2.6f, -2.6f), new PointF(11, 0), new PointF(2.6f, 2.6f), new PointF(0, 11), new PointF(-2.6f, 2.6f), new PointF(-11, 0), new PointF(-2.6f, -2.6f) });
            using (var center = new SolidBrush(Color.FromArgb(255, 12, 12, 14))) g.FillEllipse(center, -2.2f, -2.2f, 4.4f, 4.4f);
            return;
        }
        // The atlas glyph is a zigzag-edged map outline with fold lines at x = -3 and x = 3. Any
        // other id goes to Glyph, drawn at the origin.
        if (id == "atlas")
        {
            using (var pen = new Pen(c, 1.5f) { LineJoin = LineJoin.Round })
            {
                g.DrawPolygon(pen, new[] { new PointF(-9, -6), new PointF(-3, -8), new PointF(3, -6), new PointF(9, -8), new PointF(9, 6), new PointF(3, 8), new PointF(-3, 6), new PointF(-9, 8) });
                g.DrawLine(pen, -3, -8, -3, 6); g.DrawLine(pen, 3, -6, 3, 8);
            }
            return;
        }
        Glyph(g, id, 0, 0, c);
    }

    // Tahoma fonts cached per size, weight and current scale.
    private Font CF(float px, bool bold)
    {
        // The key joins size, a weight letter and the scale: 9px bold at S = 1.5 gives "9b1.5".
        // The pixel size is rounded, so 13.5 becomes 14, and each font stays in crispFonts for
        // reuse.
        var key = px + (bold ? "b" : "r") + S;
        Font f;
        if (!crispFonts.TryGetValue(key, out f))
            crispFonts[key] = f = new Font("Tahoma", (float)Math.Round(px * S), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        return f;
    }

    // Text width at crisp scale.
    private int CW(Graphics g, string s, float px, bool bold)
    {
        // The flags match Crisp's, minus alignment, so measured widths fit the drawn text. The
        // 4000x200 bound is only a limit for one line.
        return TextRenderer.MeasureText(g, s, CF(px, bold), new Size(4000, 200), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding).Width;
    }

    // Single-line text with a black shadow offset by one pixel.
    private void Crisp(Graphics g, string s, float px, bool bold, Color c, int x, int y, int w, bool right = false, bool center = false)
    {
        var f = CF(px, bold);
        // The line box is the font height plus 2. If both right and center are set, right wins.
        var lh = f.Height + 2;
        var fl = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding | (right ? TextFormatFlags.Right : center ? TextFormatFlags.HorizontalCenter : 0);
        // A black copy is drawn first at +1,+1, then the coloured text on top. Both use the same
        // flags, so any ellipsis cuts them alike.
        TextRenderer.DrawText(g, s, f, new Rectangle(x + 1, y + 1, w, lh), Color.FromArgb(0, 0, 0), fl);
        TextRenderer.DrawText(g, s, f, new Rectangle(x, y, w, lh), c, fl);
    }

    private Color TitleGold => Emp ? EmpText : Color.FromArgb(246, 206, 112);
    private Color Label => Emp ? EmpLabel : Color.FromArgb(196, 160, 92);
    private Color ChipEdge => Emp ? Color.FromArgb(160, 150, 130, 230) : Color.FromArgb(150, 196, 160, 92);

    // Hero portrait inside a double metal ring with gem jewels; outside the Empyrean style a
    // level badge sits in the bottom of the ring.
    private void HeroMedallion(Graphics g, RectangleF r, Image img, bool own, bool hot, bool front = false)
    {
        // grounding art under the medallion
        var ground = r.Height * .62f;
        // Only a left-side wing is drawn here. Its width is 62% of the medallion height and it
        // starts 78% of that width to the left of the ring.
        TintArt(g, muBottom, new Rectangle(0, 24, 46, 26), new RectangleF(r.Left - ground * .78f, r.Top + r.Height * .36f, ground, ground * .56f), true);
        using (var grounding = new GraphicsPath())
        {
            // A black shade, 200 alpha at the centre and fading outward, reaches Px(4) beyond the
            // rim behind the disc.
            var rim = r; rim.Inflate(Px(4f), Px(4f));
            grounding.AddEllipse(rim);
            using (var shade = new PathGradientBrush(grounding) { CenterColor = Color.FromArgb(200, 0, 0, 0), SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) } })
                g.FillPath(shade, grounding);
        }
        using (var dark = new SolidBrush(Color.FromArgb(255, 10, 9, 8))) g.FillEllipse(dark, r);
        if (img != null)
        {
            var saved = g.Clip;
            using (var disc = new GraphicsPath())
            {
                // The clip inset is Px(4), and the saved clip is restored after the draw.
                disc.AddEllipse(r.Left + Px(4f), r.Top + Px(4f), r.Width - Px(8f), r.Height - Px(8f));
                g.SetClip(disc, CombineMode.Intersect);
            }
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // front takes precedence over own. front uses a top-centred 64% crop, own a 62% crop
            // offset 19% and 8%, and others 88% of the image.
            var src = front
                ? new RectangleF(img.Width * .18f, 0, img.Width * .64f, img.Height * .64f)
                : own
                    ? new RectangleF(img.Width * .19f, img.Height * .08f, img.Width * .62f, img.Height * .62f)
                    : new RectangleF(img.Width * .06f, img.Height * .04f, img.Width * .88f, img.Height * .88f);
            g.DrawImage(img, r, src, GraphicsUnit.Pixel);
            g.Clip = saved; saved.Dispose();
        }
        else if (gem != null)
        {
            g.DrawImage(gem, r.Left + r.Width * .2f, r.Top + r.Height * .2f, r.Width * .6f, r.Height * .6f);
        }
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(r);
            // FocusScales of .72 keeps the inner 72% clear, so only the outer band darkens.
            using (var shade = new PathGradientBrush(path)
            {
                CenterColor = Color.FromArgb(0, 0, 0, 0),
                SurroundColors = new[] { Color.FromArgb(170, 0, 0, 0) },
                FocusScales = new PointF(.72f, .72f)
            }) g.FillPath(shade, path); // darkens towards the rim
        }
        using (var path = new GraphicsPath())
        {
            var card = r; card.Inflate(Px(3f), Px(3f));
            path.AddEllipse(card);
            // The outer ring lies Px(3) outside r and the inner ring on r; when hot, a pale gold
            // line is added Px(2) further out.
            MetalStroke(g, path, card, Math.Max(2.4f, S * 2.6f)); // outer ring
            using (var path2 = new GraphicsPath())
            {
                path2.AddEllipse(r);
                MetalStroke(g, path2, r, Math.Max(2f, S * 2.2f)); // inner ring
                if (hot) using (var glow = new Pen(Color.FromArgb(200, 255, 236, 170), Math.Max(1f, S)))
                { var gr = card; gr.Inflate(Px(2f), Px(2f)); g.DrawEllipse(glow, gr); }
                float cx = r.Left + r.Width / 2f;
                Jewel(g, cx, card.Top - Px(1f), Px(4.5f), GemColor);
                Jewel(g, card.Left, r.Top + r.Height / 2f, Px(3f), GemColor);
                Jewel(g, card.Right, r.Top + r.Height / 2f, Px(3f), GemColor);
                // In the Emp style, drawing ends after the jewels, so no level badge is drawn.
                if (Emp) return;
                // level badge at the bottom of the ring
                var lvl = status.Level.ToString();
                // The badge is the text width plus Px(16), is Px(15) tall and is centred. Its
                // bottom edge sits Px(4) below the outer ring, so it overlaps the ring.
                var bw = CW(g, lvl, 11f, true) + Px(16f);
                var bh = Px(15f);
                var badge = new Rectangle((int)(cx - bw / 2f), (int)(card.Bottom - bh + Px(4f)), bw, bh);
                using (var plate = new GraphicsPath())
                {
                    // A cut of half the height, using integer division, gives pointed ends like
                    // the emblem plate.
                    int cut = bh / 2;
                    plate.AddLines(new[] { new Point(badge.Left + cut, badge.Top), new Point(badge.Right - cut, badge.Top), new Point(badge.Right, badge.Top + cut), new Point(badge.Right - cut, badge.Bottom), new Point(badge.Left + cut, badge.Bottom), new Point(badge.Left, badge.Top + cut) });
                    plate.CloseFigure();
                    using (var fill = new LinearGradientBrush(badge, Color.FromArgb(255, 48, 36, 18), Color.FromArgb(255, 8, 6, 4), 90f)) g.FillPath(fill, plate);
                    MetalStroke(g, plate, badge, Math.Max(1.3f, S * 1.3f));
                }
                // The top offset centres the font's line height within the badge.
                Crisp(g, lvl, 11f, true, Value,
                    badge.Left, badge.Top + (bh - CF(11f, true).Height) / 2, badge.Width, false, true);
            }
        }
    }

    /// <summary>
    /// Returns the chip width so the caller can place the next chip. The width is the label and
    /// value widths plus Px(14): Px(5) left padding, a Px(4) gap and Px(5) right. Example: with S =
    /// 1, widths 30 and 40 give 84.
    /// </summary>
    private int StatChip(Graphics g, int x, int y, int h, string label, string value)
    {
        // Compact chip: black fill, hairline edge, label then value
        var dimSz = CW(g, label, 10.5f, true);
        var valSz = CW(g, value, 12.5f, true);
        var w = dimSz + valSz + Px(14f);
        var rect = new Rectangle(x, y, w, h);
        using (var fill = new SolidBrush(Color.FromArgb(200, 0, 0, 0))) g.FillRectangle(fill, rect);
        using (var edgePen = new Pen(ChipEdge)) g.DrawRectangle(edgePen, rect.Left, rect.Top, rect.Width - 1, rect.Height - 1);
        // Each text box leaves Px(2) of slack over its measured width. The label gets a 1 px nudge
        // down against the larger value font.
        Crisp(g, label, 10.5f, true, Label, x + Px(5f), y + (h - CF(10.5f, true).Height) / 2 + 1, dimSz + Px(2f));
        Crisp(g, value, 12.5f, true, Value, x + Px(5f) + dimSz + Px(4f), y + (h - CF(12.5f, true).Height) / 2, valSz + Px(2f));
        return w;
    }
}
