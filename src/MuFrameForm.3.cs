using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed partial class MuFrameForm : Form
{
    private void HeroPanel(Graphics g, Rectangle r)
    {
        // The whole panel, including the brighter light pool, responds to hover only when the
        // hovered key is "hero".
        bool hot = hover == "hero";

        using (GraphicsPath p = Cut(r, Px(10)))
        {
            // glass floor, a touch richer than the console under it
            using (LinearGradientBrush floor = new LinearGradientBrush(r,
                Color.FromArgb(250, 40, 30, 92), Color.FromArgb(252, 9, 7, 26),
                90f))
            {
                floor.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Color.FromArgb(252, 52, 40, 112),
                                     Color.FromArgb(252, 24, 18, 60),
                                     Color.FromArgb(252, 9, 7, 26) },
                    Positions = new[] { 0f, 0.45f, 1f }
                };
                g.FillPath(floor, p);
            }
            // a cool light pooling under the avatar, like a lit stage
            using (PathGradientBrush pool = new PathGradientBrush(p))
            {
                // The light's centre is placed about half a height in from the left, over the
                // medallion rather than at the panel's centre.
                pool.CenterPoint = new PointF(
                    r.Left + r.Height * 0.55f, r.Top + r.Height / 2f);
                pool.CenterColor = Color.FromArgb(hot ? 110 : 70, 90, 235, 230);
                // A fully transparent surround makes the pool fade out toward the panel edge.
                pool.SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) };
                g.FillPath(pool, p);
            }
            // faint inlaid contours
            using (Pen contour = new Pen(Color.FromArgb(26, 232, 206, 140), 1))
            {
                for (int i = 1; i <= 3; i++)
                {
                    // The contours sit at a quarter, half and three quarters of the height. They
                    // start one panel height in, so they stay clear of the square medallion.
                    float y = r.Top + r.Height * i / 4f;
                    g.DrawBezier(contour,
                        r.Left + r.Height, y,
                        r.Left + r.Width * 0.45f, y - Px(6),
                        r.Left + r.Width * 0.70f, y + Px(6),
                        r.Right - Px(10), y);
                }
            }
            // The stroke width follows the scale S but never drops below 1.5 px.
            GoldPath(g, p, r, Math.Max(1.5f, 1.6f * S));
        }

        // inner dark ring just inside the gold
        using (GraphicsPath p = Cut(Rectangle.Inflate(r, -Px(3), -Px(3)), Px(8)))
        {
            using (Pen dark = new Pen(Color.FromArgb(150, 72, 50, 20), 1))
                g.DrawPath(dark, p);
            using (Pen glint = new Pen(Color.FromArgb(70, 255, 236, 190), 1))
                g.DrawLine(glint, r.Left + Px(11), r.Top + Px(3),
                    r.Right - Px(11), r.Top + Px(3));
        }

        // ---------- the jewel set into the right edge ----------
        Stud(g, r.Right - Px(4), r.Top + r.Height / 2f, Px(3.5f));

        // ---------- the medallion ----------
        float medSize = r.Height - Px(1);
        float medX = r.Left + Px(2);
        float medY = r.Top + Px(0.5f);
        RectangleF med = new RectangleF(medX, medY, medSize, medSize);
        // This records the medallion's bounds with 4 px of slack, so other code can use the area
        // around the glow.
        medallionRect = Rectangle.Inflate(Rectangle.Round(med), Px(4), Px(4));

        // the selecting glow, like a character picked on a world map
        double pulse = Pulse(2.6, 0);
        using (GraphicsPath halo = new GraphicsPath())
        {
            halo.AddEllipse(RectangleF.Inflate(med, Px(3), Px(3)));
            using (PathGradientBrush glow = new PathGradientBrush(halo))
            {
                glow.CenterColor = Color.FromArgb(
                    (int)(30 + 50 * pulse), 90, 235, 230);
                glow.SurroundColors = new[] { Color.FromArgb(0, 90, 235, 230) };
                g.FillPath(glow, halo);
            }
        }

        // the octagonal frame of the cell
        using (GraphicsPath oct = Octagon(med, medSize * 0.28f))
        {
            // The well is filled before the inner octagon is drawn, so it only shows as the band
            // between the two octagons.
            using (LinearGradientBrush well = new LinearGradientBrush(med,
                Color.FromArgb(30, 24, 70), Color.FromArgb(4, 4, 14),
                90f))
            g.FillPath(well, oct);

            RectangleF inner = RectangleF.Inflate(med, -Px(3.5f), -Px(3.5f));
            using (GraphicsPath ip = Octagon(inner, inner.Width * 0.26f))
            {
                // the hero -- the heroplate's portrait when we have one,
                // the empyrean gem until then
                Image portrait = Portrait();
                // The clip is saved here and restored further down, so only the portrait, gem and
                // sheen are cut to the inner octagon. The rim and gold that follow are drawn
                // unclipped.
                Region was = g.Clip;
                g.SetClip(ip, CombineMode.Intersect);
                if (portrait != null)
                {
                    // artwork carries its own halo; it nearly fills the cell
                    float pf = Math.Max(inner.Width / (float)portrait.Width,
                                        inner.Height / (float)portrait.Height)
                               * 1.04f;
                    // The image is centred across the cell but anchored 1 px above the top, so any
                    // overflow falls off the bottom edge.
                    float pw = portrait.Width * pf, ph = portrait.Height * pf;
                    g.DrawImage(portrait,
                        inner.Left + (inner.Width - pw) / 2f,
                        inner.Top - Px(1),
                        pw, ph);
                    // pulling the bust away from the name
                    using (PathGradientBrush shade
                            = new PathGradientBrush(ip))
                    {
                        shade.CenterColor = Color.FromArgb(0, 0, 0, 0);
                        shade.SurroundColors
                            = new[] { Color.FromArgb(150, 4, 4, 16) };
                        // Inside 55% of the path the shade stays clear, so only the outer ring
                        // darkens.
                        shade.FocusScales = new PointF(0.55f, 0.55f);
                        g.FillPath(shade, ip);
                    }
                }
                else
                {
                    using (LinearGradientBrush inside
                            = new LinearGradientBrush(inner,
                        Color.FromArgb(46, 36, 98),
                        Color.FromArgb(10, 8, 28), 90f))
                        g.FillPath(inside, ip);

                    // the gem, upon a velvet ground
                    float gs = inner.Width * 0.62f;
                    g.DrawImage(gem,
                        inner.Left + (inner.Width - gs) / 2f,
                        inner.Top + (inner.Height - gs) / 2f, gs, gs);
                }

                // specular -- it is glass
                using (LinearGradientBrush sheen = new LinearGradientBrush(
                    new RectangleF(inner.Left, inner.Top,
                        inner.Width, inner.Height * 0.5f + 1),
                    Color.FromArgb(60, 255, 255, 255),
                    Color.FromArgb(0, 255, 255, 255), 90f))
                    g.FillRectangle(sheen, inner.Left, inner.Top,
                        inner.Width, inner.Height * 0.5f);
                // This restores the caller's clip. The rim below must straddle the octagon's edge
                // and would be halved if the clip were still set.
                g.Clip = was; was.Dispose();

                using (Pen rim = new Pen(
                    Color.FromArgb(220, 20, 12, 4), 1.2f * S))
                    g.DrawPath(rim, ip);
            }

            // The gold frame is drawn after the portrait and rim, so it lies on top of their
            // edges.
            GoldPath(g, oct, Rectangle.Round(med), Math.Max(2f, 2.4f * S));

            // a gilt liner just inside the gold, sealing the well: the cell
            // reads as cast, not typed as a path.
            using (GraphicsPath liner = Octagon(
                RectangleF.Inflate(med, -Px(2.5f), -Px(2.5f)),
                (medSize - Px(5)) * 0.27f))
            using (Pen fineGold = new Pen(Color.FromArgb(140, 255, 236, 190), 1))
                g.DrawPath(fineGold, liner);
        }

        // the little gem laid at the base of the cell
        {
            float gcx = med.Left + medSize / 2f;
            float gsz = Px(13);
            g.DrawImage(gem, gcx - gsz / 2, med.Bottom - gsz * 0.62f, gsz, gsz);
            // and a studded capstone above it, like the frame's gold studs
            Stud(g, gcx, med.Top + Px(1), Px(3f));
        }

        // the green signal, on the crown of the frame rather than the well:
        // it has to outrank the medallion, and it has to stay legible
        {
            float ds = Px(9);
            // The lamp's top-right corner overhangs the medallion by 1 px, placing it on the
            // frame.
            float ddx = med.Right - ds + Px(1), ddy = med.Top + Px(1);
            using (SolidBrush aura = new SolidBrush(
                Color.FromArgb((int)(80 * pulse), 80, 240, 160)))
                g.FillEllipse(aura, ddx - Px(3), ddy - Px(3), ds + Px(6), ds + Px(6));
            using (LinearGradientBrush lamp = new LinearGradientBrush(
                new RectangleF(ddx, ddy, ds, ds),
                Color.FromArgb(150, 255, 190), Color.FromArgb(30, 170, 90), 90f))
                g.FillEllipse(lamp, ddx, ddy, ds, ds);
            // a ring in the frame's own colour, so it reads as part of it
            using (Pen rim = new Pen(Color.FromArgb(12, 8, 26), 1.4f * S))
                g.DrawEllipse(rim, ddx, ddy, ds, ds);
        }

        // ---------- identity ----------
        float tx = med.Right + Px(10);
        float rowW = r.Right - Px(12) - tx;
        string heroClass = HeroClass();
        // with the class line beneath it the name has to sit higher, so the
        // two lines do not grind into each other across the frame
        float nameY = r.Top + (heroClass != null ? Px(1) : Px(3));

        using (Font nameFont = F("Palatino Linotype", 17, FontStyle.Bold))
        {
            // The name falls back to "HERO" and is upper-cased before fitting, so the measured
            // width matches what is drawn.
            string nm = Fit(g, (status.Character ?? "HERO").ToUpperInvariant(),
                nameFont, (int)rowW, true);
            using (GraphicsPath text = new GraphicsPath())
            {
                // The name is drawn as a path so it can be stroked with a dark halo and then
                // filled with a gradient, halo first, so the fill covers the inner half of the
                // stroke.
                text.AddString(nm, nameFont.FontFamily, (int)nameFont.Style,
                    nameFont.Size, new PointF(tx, nameY),
                    StringFormat.GenericTypographic);
                RectangleF tb = text.GetBounds();
                using (Pen halo = new Pen(Color.FromArgb(230, 8, 4, 16),
                    2.6f * S) { LineJoin = LineJoin.Round })
                    g.DrawPath(halo, text);
                using (LinearGradientBrush gold = new LinearGradientBrush(
                    new RectangleF(tb.Left, tb.Top - 1, Math.Max(1, tb.Width),
                    tb.Height + 2),
                    GoldHi, GoldLo, 90f))
                {
                    gold.InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(255, 252, 232), GoldHi,
                                         GoldMid,
                                         Color.FromArgb(176, 128, 60) },
                        Positions = new[] { 0f, 0.35f, 0.62f, 1f }
                    };
                    g.FillPath(gold, text);
                }
            }
        }

        // class line beneath the name. It is optional: without a class
        // the stats row moves up to meet the name rather than standing open.
        float rankY = r.Top + r.Height * (heroClass != null ? 0.44f : 0.50f);
        if (heroClass != null)
        {
            using (Font cf = F("Segoe UI Semibold", 10, FontStyle.Regular))
            using (SolidBrush cs = new SolidBrush(Silver))
            using (StringFormat trim = new StringFormat(StringFormatFlags.NoWrap)
                    { Trimming = StringTrimming.EllipsisCharacter })
                g.DrawString(Spaced(heroClass.ToUpperInvariant()), cf, cs,
                    new RectangleF(tx + Px(1), rankY - Px(2), rowW, Px(13)), trim);
        }

        // stat chips in gilt frames
        float chipY = heroClass != null ? r.Bottom - Px(19) : rankY + Px(1);
        float chipH = Px(16);
        float ax = tx;
        string[] stats = HeroStats();
        using (StringFormat sf = new StringFormat(StringFormatFlags.NoWrap)
        {
            Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center
        })
        using (Font kf = F("Segoe UI", 9, FontStyle.Bold))
        using (Font vf = F("Segoe UI Semibold", 12.5f, FontStyle.Regular))
        using (SolidBrush kb = new SolidBrush(GoldMid))
        using (SolidBrush vb = new SolidBrush(Color.FromArgb(248, 246, 255)))
        {
            // Stats come in key/value pairs, stepping by two. An odd-length array would read past
            // its end at i + 1.
            for (int i = 0; i < stats.Length; i += 2)
            {
                float kw = g.MeasureString(stats[i], kf).Width;
                float vw = g.MeasureString(stats[i + 1], vf).Width;
                // The 10 px of padding covers the 4 px left inset of the key, the 3 px overlap
                // where the value starts, and the slack on the right.
                float cw = kw + vw + Px(10);
                // The first chip that would cross the right margin ends the row, so later stats
                // are dropped rather than wrapped.
                if (ax + cw > r.Right - Px(10)) break;

                RectangleF cr = new RectangleF(ax, chipY, cw, chipH);
                using (GraphicsPath cp = Octagon(cr, Px(4)))
                {
                    using (LinearGradientBrush cf2 = new LinearGradientBrush(cr,
                        Color.FromArgb(235, 30, 24, 70),
                        Color.FromArgb(240, 6, 5, 18), 90f))
                        g.FillPath(cf2, cp);
                    using (Pen gp = new Pen(Color.FromArgb(170, 222, 182, 104), 1))
                        g.DrawPath(gp, cp);
                    using (Pen glint = new Pen(Color.FromArgb(70, 255, 255, 255), 1))
                        g.DrawLine(glint, cr.Left + Px(4), cr.Top + 1,
                            cr.Right - Px(4), cr.Top + 1);
                }
                // the key and the value are packed tight; the chip's own
                // padding carries the breathing room
                g.DrawString(stats[i], kf, kb,
                    new RectangleF(cr.Left + Px(4), cr.Top, kw + Px(2), cr.Height), sf);
                g.DrawString(stats[i + 1], vf, vb,
                    new RectangleF(cr.Left + Px(3) + kw, cr.Top - Px(0.5f),
                        vw + Px(4), cr.Height), sf);
                // Each chip advances the pen by its width plus a 5 px gap. For example, kw 20 and
                // vw 30 at S = 1 give cw 40 and the next chip starts 45 px on.
                ax += cw + Px(5);
            }
        }
    }

    // The class of the hero, if we can say: the one the status carries,
    // else the one remembered for this character, looked up again at most
    // every 30 seconds. Null when there is no answer.
    private string HeroClass()
    {
        // Without a character there is nothing to look up, so no class is shown. A class carried
        // on the status always wins and is never cached.
        if (status == null || status.Character == null) return null;
        if (!String.IsNullOrEmpty(status.ClassName)) return status.ClassName;
        // The remembered class is reused only while the same character is shown and the lookup is
        // under 30 seconds old. A null result is cached too, so a missing class is not looked up
        // again on every paint.
        if (classFor == status.Character &&
            (DateTime.UtcNow - classCheckedAt).TotalSeconds < 30) return classCached;
        // The character and time are stored before the lookup, so a slow or empty answer still
        // holds off the next try for 30 seconds.
        classFor = status.Character;
        classCheckedAt = DateTime.UtcNow;
        classCached = MuFrame.RememberedClass(root, status.Character);
        return classCached;
    }
}
