/*
 * Draws the parts of the top band with GDI+: a class portrait, an event countdown ring, a realm
 * clock, a breathing halo and orbiting star around the centre gem, and the chips and app buttons.
 * PaintBar is the entry point. It can hand off to another bar painter; otherwise it uses BarZones
 * to split the width, places the hero and event chips, then sizes the buttons and stores each
 * button's rectangle in b.R. Chip, EventChip and BarPlate all paint the same octagonal Plate built
 * by Cut. Text widths go through Fit, which tries a letter-spaced caption, then plain text, then a
 * shorter head.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

// The Empyrean Frame: a thin band along the top of the game window with
// chips (hero, event countdown) and the buttons that open the suite's apps.
internal sealed partial class MuFrameForm : Form
{
  /// <summary>
  /// Yields null when HeroClass has none, so the caller can show the crest instead; each class
  /// image is loaded once and then served from portraits.
  /// </summary>
  Image Portrait()
  {
    string cls = HeroClass(); if (cls == null) return null;
    // Lowercases and turns each run of characters other than a–z and 0–9 into one dash, then trims
    // outer dashes, so " Blade Master " becomes "blade-master".
    string key = System.Text.RegularExpressions.Regex.Replace(cls.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    Image img;
    // On a miss, TryGetValue leaves img null, which is what gets cached if neither source below
    // yields an image.
    if (portraits.TryGetValue(key, out img)) return img;
    try
    {
      // dev escape hatch — a folder of portraits beats a rebuild while the art is still changing
      string dir = Environment.GetEnvironmentVariable("EMPYREAN_FRAME_PORTRAITS");
      // The environment folder is checked before the embedded "Portrait." resource; a folder with
      // no file for this key falls through to the resource.
      if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, key + ".png")))
        using (var fs = File.OpenRead(Path.Combine(dir, key + ".png"))) using (var decoded = Image.FromStream(fs)) img = new Bitmap(decoded);
      else
      using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Portrait." + key))
        if (s != null) using (var decoded = Image.FromStream(s)) img = new Bitmap(decoded);   // copy past the stream's lifetime
    }
    catch (Exception ex) { MuFrame.Log(root, "frame: portrait " + key + " failed " + ex.Message); }
    portraits[key] = img;  // cache the miss too — a class without art falls back to the crest
    // This logs only on a cache miss, so it appears once per key.
    MuFrame.Log(root, "frame: portrait " + key + (img == null ? " not available (crest shown)" : " " + img.Width + "x" + img.Height));
    return img;
  }

  void EventChip(Graphics g, Rectangle r, bool hot)
  {
    // NextEvent supplies the event index, whether it is running now, and the time remaining or the
    // time until it starts.
    int idx; bool live; TimeSpan rem; NextEvent(DateTime.UtcNow, out idx, out live, out rem);

    Plate(g, r, hot, live);
    // A live 15-minute event with 5 left gives 1 - 5/15 = 0.667, shown as "67". An event starting
    // in 60 minutes gives 1 - 60/240 = 0.75. Anything over 240 minutes away goes negative and is
    // clamped to 0.
    double frac = live ? 1 - rem.TotalMinutes / EvMinutes[idx] : 1 - rem.TotalMinutes / 240.0;  // upcoming: over a 4h span
    frac = Math.Max(0, Math.Min(1, frac));

    // The ring diameter is the chip height less 8. ringRect keeps the ring's box with a 2px
    // margin.
    int sz = r.Height - 8;
    int x = r.Left + 6, y = r.Top + 4;
    ringRect = new Rectangle(x - 2, y - 2, sz + 4, sz + 4);
    Color eCol = live ? Teal : Gold;
    using (Pen track = new Pen(Color.FromArgb(60, 200, 190, 240), 2.5f)) g.DrawEllipse(track, x, y, sz, sz);
    // Under 0.2% no arc is drawn, and only the faint track shows.
    if (frac > 0.002)
      using (Pen arc = new Pen(eCol, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        g.DrawArc(arc, x, y, sz, sz, -90, (float)(360 * frac));

    // The marker follows the arc's end: frac 0 sits at the top (-90°), and 0.25 gives 0°, the
    // right-hand edge.
    double pa = (-90 + 360 * frac) * Math.PI / 180;
    float px = x + sz / 2f + (float)Math.Cos(pa) * sz / 2f, py = y + sz / 2f + (float)Math.Sin(pa) * sz / 2f;
    double tk = Pulse(live ? 1.2 : 2.4, 0);
    using (SolidBrush a1 = new SolidBrush(Color.FromArgb((int)(90 * tk), eCol))) g.FillEllipse(a1, px - 4, py - 4, 8, 8);
    using (SolidBrush a2 = new SolidBrush(Color.FromArgb(255, 255, 255))) g.FillEllipse(a2, px - 1.6f, py - 1.6f, 3.2f, 3.2f);

    using (Font p = F("Palatino Linotype", 8.67f, FontStyle.Bold))
      using (SolidBrush bl = new SolidBrush(eCol))
      using (StringFormat mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        g.DrawString(((int)Math.Round(frac * 100)).ToString(), p, bl, new RectangleF(x - 4, y, sz + 8, sz), mid);

    // The text column starts 6px past the ring and stops 4px short of the chip's right edge.
    Rectangle txt = new Rectangle(x + sz + 6, r.Top, r.Right - (x + sz + 6) - 4, r.Height);
    using (StringFormat far = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
      using (Font sub = F("Palatino Linotype", 8.67f, FontStyle.Bold))
      using (Font big = F("Palatino Linotype", 11.67f, FontStyle.Regular))
      using (SolidBrush eyeBrush = new SolidBrush(live ? Teal : Gold))
      using (SolidBrush ink = new SolidBrush(Color.FromArgb(244, 240, 255)))
      {
        // The two spaces after LIVE/NEXT let Fit drop the event name and keep just "LIVE" or
        // "NEXT" when even the plain line is too wide.
        g.DrawString(Fit(g, (live ? "LIVE  " : "NEXT  ") + EvName[idx], sub, txt.Width, true), sub, eyeBrush,
          new RectangleF(txt.Left, txt.Top + 1, txt.Width, 13), far);
        g.DrawString(live ? Clock(rem) + " left" : "starts in " + Clock(rem), big, ink,
          new RectangleF(txt.Left, txt.Top + 12, txt.Width, txt.Height - 13), far);
      }
  }

  void ClockChip(Graphics g, Rectangle r)
  {
    // REALM TIME, not the wrist's: the realm's zone, shown as UTC or Pacific time.
    TimeZoneInfo tz = Zone();
    DateTime now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
    // Only a zone whose Id is exactly "UTC" is labelled UTC; any other zone is labelled PDT or PST
    // according to its own daylight-saving state at the converted time.
    string zn = tz.Id == "UTC" ? "UTC" : (tz.IsDaylightSavingTime(now) ? "PDT" : "PST");
    Chip(g, r, "REALM TIME", now.ToString("HH:mm:ss") + "  " + zn, false, false);
  }

  // One light-breath behind the center gem — drawn with the band.
  void GemGlow(Graphics g, int W)
  {
    // The halo is sized from the band height: with TOP 40, H is 42 and the glow circle's radius is
    // 21 + 7 = 28.
    int H = TOP + 2;
    double b = Pulse(3.2, 0);
    float cx = W / 2f, cy = H / 2f - 1;

    // pulse field around the gem, fading to transparent at both edges
    float half = H / 2f + 7;
    using (GraphicsPath path = new GraphicsPath())
    {
      path.AddEllipse(cx - half, cy - half, half * 2, half * 2);
      // In a path gradient's blend, position 0 is the outer edge and 1 is the centre. Alpha is
      // therefore zero at both, with a peak of 30 + 70·b at 35% of the way in, all in one teal
      // colour.
      using (PathGradientBrush glow = new PathGradientBrush(path)
      {
        CenterColor = Color.FromArgb(0, 90, 235, 230),
        SurroundColors = new[] { Color.FromArgb(0, 90, 235, 230) },
        // Keep the gradient inside the gem so its soft outer ring cannot draw a visible circle on the window.
        FocusScales = new PointF(0.62f, 0.62f),
        InterpolationColors = new ColorBlend
        {
          Colors = new[] {
            Color.FromArgb(0, 90, 235, 230),
            Color.FromArgb((int)(30 + 70 * b), 90, 235, 230),
            Color.FromArgb(0, 90, 235, 230)
          },
          Positions = new[] { 0f, 0.35f, 1f }
        }
      })
      {
        // Graphics.Clip hands back a copy, so the prior clip is kept here and put back after the
        // fill.
        using (Region clip = g.Clip)
        using (Region gemGlobe = new Region(path))
        using (GraphicsPath cover = new GraphicsPath())
        {
          // paint only the halo, never the opaque gem it surrounds
          cover.AddEllipse(cx - H / 2f + 3, cy - H / 2f + 3, H - 6, H - 6);
          // The clip becomes a ring: the glow circle minus an ellipse 3px inside the gem's H-sized
          // circle.
          gemGlobe.Exclude(cover);
          g.Clip = gemGlobe;
          g.FillPath(glow, path);
          g.Clip = clip;
        }
      }
    }

    // a small four-pointed star orbiting the gem — two thin diamonds crossed, white
    double angle = Environment.TickCount / 1000.0 * 1.3;
    float orb = H / 2f + 1;
    float ox = cx + (float)Math.Cos(angle) * orb, oy = cy + (float)Math.Sin(angle) * orb * 0.9f;
    // Each diamond is 4u (8.8px) long and 0.9u wide; the two are crossed at right angles, and
    // their alpha breathes with b between 140 and 240.
    float u = 2.2f;
    using (SolidBrush star = new SolidBrush(Color.FromArgb((int)(140 + 100 * b), 255, 255, 255)))
    {
      g.FillPolygon(star, new PointF[] { new PointF(ox, oy - u * 2), new PointF(ox + u * 0.45f, oy), new PointF(ox, oy + u * 2), new PointF(ox - u * 0.45f, oy) });
      g.FillPolygon(star, new PointF[] { new PointF(ox - u * 2, oy), new PointF(ox, oy + u * 0.45f), new PointF(ox + u * 2, oy), new PointF(ox, oy - u * 0.45f) });
    }
  }

  void PaintBar(Graphics g, int W)
  {
    // The V8 and Stone painters are used only once status exists; without it the code falls
    // through to the later checks.
    if (V8 && status != null) { PaintBarV8(g, W); return; }
    if (Stone && status != null) { PaintBarV7(g, W); return; }              // v7 classic: its own check must precede the v5 path
    if (HeroPanelMode) { PaintBarV5(g, W); return; }
    int area0, area1, bx, ww; BarZones(W, out area0, out area1, out bx, out ww);
    int span = area1 - area0;

    // two chips for hero+event; a narrow span keeps only the event chip.
    int g8 = Compact ? 4 : 7, cy = Compact ? TOP - 9 : TOP - 15;
    // Both rectangles are cleared first so a layout with less room leaves no rectangle from an
    // earlier paint.
    heroChip = eventChip = Rectangle.Empty;
    // A span of 250 gives half = 122: hero at area0, 122 wide, and event at area0 + 128, also 122
    // wide. A span of 90 to 189 holds only the event chip, and under 90 holds neither.
    if (span >= 190)
    {
      int half = (span - 6) / 2;
      heroChip = new Rectangle(area0, g8, half, cy);
      eventChip = new Rectangle(area0 + half + 6, g8, span - half - 6, cy);
    }
    else if (span >= 90)
    {
      eventChip = new Rectangle(area0, g8, span, cy);
    }

    // A toast wins over hero data. With no toast and no status, the hero rectangle stays set but
    // nothing is drawn in it.
    if (!heroChip.IsEmpty)
    {
      if (toast != null) Chip(g, heroChip, "EMPYREAN", toast, false, false);
      else if (status != null && Compact) Chip(g, heroChip, status.Character ?? "Hero", status.Map ?? HeroLine(status), false, hover == "hero");
      else if (status != null) Chip(g, heroChip, (status.Character ?? "HERO").ToUpperInvariant(),
        status.Map != null ? status.Map + (status.X.HasValue ? "  " + status.X + "," + status.Y : "") : HeroLine(status), false, hover == "hero");
    }
    else if (toast != null && !eventChip.IsEmpty) { Chip(g, eventChip, "EMPYREAN", toast, false, false); eventChip = Rectangle.Empty; }
    // When a toast took the event slot above, eventChip was emptied, so this block is skipped.
    if (!eventChip.IsEmpty)
    {
      int idx; bool live; TimeSpan rem; NextEvent(DateTime.UtcNow, out idx, out live, out rem);
      // The compact name keeps its first letter, lowercases the rest and capitalises words
      // starting with m, so "GOLDEN MOB" becomes "Golden Mob".
      if (Compact) Chip(g, eventChip, EvName[idx][0] + EvName[idx].Substring(1).ToLowerInvariant().Replace(" m", " M"), (live ? "live " : "in ") + Clock(rem), live, hover == "event");
      else Chip(g, eventChip, EvName[idx], live ? "LIVE  " + Clock(rem) + " left" : "in " + Clock(rem), live, hover == "event");
    }

    int n = bar.Count, gap = 4, w = 0;
    // Starting from every button, the count drops until the share of ww - bx, after 4px gaps,
    // reaches COMPACT_TOP. If none fits, n ends at 0 and every button is emptied.
    for (; n > 0; n--) { w = (ww - bx - gap * (n - 1)) / n; if (w >= COMPACT_TOP) break; }
    // Below 52px a cell carries its LOGO alone.
    bool labels = w >= 52 && !Compact;
    for (int i = 0; i < bar.Count; i++)
    {
      BarButton b = bar[i];
      // Buttons that did not fit get an empty rectangle and are not drawn.
      if (i >= n) { b.R = Rectangle.Empty; continue; }
      b.R = Compact ? new Rectangle(bx + i * (w + gap), 4, w, TOP - 9) : new Rectangle(bx + i * (w + gap), 6, w, TOP - 13);
      BarPlate(g, b, hover == b.Id, labels);
    }
  }

  /// <summary>
  /// Each corner is cut back c pixels along both edges, giving eight points joined into a closed
  /// octagon.
  /// </summary>
  static GraphicsPath Cut(Rectangle r, int c) // bevel c: octagon
  {
    GraphicsPath gp = new GraphicsPath();
    gp.AddLines(new Point[] { new Point(r.Left + c, r.Top), new Point(r.Right - c, r.Top), new Point(r.Right, r.Top + c),
      new Point(r.Right, r.Bottom - c), new Point(r.Right - c, r.Bottom), new Point(r.Left + c, r.Bottom), new Point(r.Left, r.Bottom - c), new Point(r.Left, r.Top + c) });
    gp.CloseFigure();
    return gp;
  }

  // a hull plate: dark violet fill, hairline strake — the joined frame segment
  static void Plate(Graphics g, Rectangle r, bool hot, bool live)
  {
    using (GraphicsPath gp = Cut(r, 6))
    {
      // The fill runs top to bottom (90°) from violet, lighter when hot, to near black.
      using (LinearGradientBrush fill = new LinearGradientBrush(r,
        hot ? Color.FromArgb(235, 44, 38, 96) : Color.FromArgb(225, 26, 22, 62), Color.FromArgb(235, 8, 8, 26), 90f))
        g.FillPath(fill, gp);
      // The glow pen is 3px wide and is stronger when hovered (alpha 120) than when only live
      // (70).
      if (hot || live) using (Pen glowPen = new Pen(Color.FromArgb(hot ? 120 : 70, Teal), 3)) g.DrawPath(glowPen, gp);
      using (LinearGradientBrush strake = new LinearGradientBrush(r, hot || live ? Teal : Pearl, Color.FromArgb(110, 90, 170), 90f))
      using (Pen hairline = new Pen(strake, 1)) g.DrawPath(hairline, gp);
      // The highlight line is inset 7px, just past the 6px corner cut, so it stays on the flat top
      // edge.
      using (Pen bevel = new Pen(Color.FromArgb(hot ? 110 : 60, 255, 255, 255), 1)) g.DrawLine(bevel, r.Left + 7, r.Top + 1, r.Right - 7, r.Top + 1);
    }
  }

  // chips share that one hull
  void Chip(Graphics g, Rectangle r, string label, string value, bool live, bool hot)
  {
    Plate(g, r, hot, live);

    if (Compact)
    {
      using (StringFormat cf = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
      using (Font f = F("Palatino Linotype", 10.67f, FontStyle.Regular))
      using (SolidBrush vb = new SolidBrush(live ? Teal : Pearl))
      {
        // one centered sentence — label and value joined if they fit, else the value alone
        string s = value;
        // The separated form is tried before the plain space. When neither fits within the width
        // less 6, only the value is drawn.
        foreach (string t in new[] { label + " · " + value, label + " " + value })
          if (g.MeasureString(t, f).Width <= r.Width - 6) { s = t; break; }
        g.DrawString(Fit(g, s, f, r.Width - 6, false), f, vb, new RectangleF(r.Left + 3, r.Top, r.Width - 6, r.Height), cf);
      }
      return;
    }

    using (StringFormat cf = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
    using (Font lf = F("Palatino Linotype", 8.67f, FontStyle.Bold))
    using (Font vf = F("Palatino Linotype", 11.67f, FontStyle.Regular))
    using (SolidBrush lb = new SolidBrush(live ? Teal : Gold))
    using (LinearGradientBrush vb = new LinearGradientBrush(new Rectangle(r.Left, r.Top + 12, r.Width, 14), Color.FromArgb(250, 248, 255), Pearl, 90f))
    {
      // Labels go through Fit's spaced path, values do not. Any text still too wide is cut with an
      // ellipsis by the StringFormat.
      g.DrawString(Fit(g, label, lf, r.Width - 8, true), lf, lb, new RectangleF(r.Left + 3, r.Top + 1, r.Width - 6, 13), cf);
      g.DrawString(Fit(g, value, vf, r.Width - 8, false), vf, vb, new RectangleF(r.Left + 3, r.Top + 12, r.Width - 6, r.Height - 13), cf);
    }
  }

  // Try the spaced caption, then the plain sentence, then trim the DETAIL side
  // after the last double space. Measured, because the span is any size.
  static string Fit(Graphics g, string s, Font f, int width, bool spaced)
  {
    // Fit returns the first candidate that measures within width. When none does, it returns s
    // unchanged and leaves trimming to the caller's StringFormat.
    if (spaced) { string sp = Spaced(s); if (g.MeasureString(sp, f).Width <= width) return sp; }
    if (g.MeasureString(s, f).Width <= width) return s;
    // d > 0 ignores a double space at the very start, so "LIVE  Blood Castle" can shorten to
    // "LIVE".
    int d = s.LastIndexOf("  ");
    if (d > 0 && g.MeasureString(s.Substring(0, d), f).Width <= width) return s.Substring(0, d);
    return s;
  }

  // every letter opens up — letters single-spaced, words double-spaced
  static string Spaced(string s)
  {
    StringBuilder o = new StringBuilder();
    // Each letter after the first is preceded by one space, and each space becomes two, so "AB C"
    // becomes "A B   C".
    foreach (char c in s) { if (o.Length > 0) o.Append(c == ' ' ? "  " : " "); if (c != ' ') o.Append(c); }
    return o.ToString();
  }

  // the emblem: a badge with an engraved glyph and, given room, its label
  void BarPlate(Graphics g, BarButton b, bool hot, bool labels)
  {
    Rectangle r = b.R;
    Plate(g, r, hot, false);

    // With labels, the glyph sits Px(14) below the top and the label band uses the bottom Px(15).
    // Without labels, the glyph is centred vertically.
    int cx = r.Left + r.Width / 2, gy = labels ? r.Top + Px(14) : r.Top + r.Height / 2;
    // Save and Restore keep the glyph's translate and scale from reaching the label text and later
    // plates.
    GraphicsState save = g.Save();
    g.TranslateTransform(cx, gy);
    g.ScaleTransform(S * (Compact ? 1f : 1.15f), S * (Compact ? 1f : 1.15f));
    Glyph(g, b.Id, 0, 0, hot ? Teal : Pearl);
    g.Restore(save);

    if (labels)
    {
      using (Font lf = F("Palatino Linotype", 8.67f, FontStyle.Bold))
      using (SolidBrush lb = new SolidBrush(hot ? Teal : Gold))
      using (StringFormat mid = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        g.DrawString(Fit(g, b.Label, lf, r.Width - 4, true), lf, lb, new RectangleF(r.Left, r.Bottom - Px(15), r.Width, Px(13)), mid);
    }
  }

  /// <summary>
  /// Shapes are drawn within about ±9 units of (cx, cy), which BarPlate passes as the origin after
  /// scaling. An id not listed draws nothing.
  /// </summary>
  static void Glyph(Graphics g, string id, int cx, int cy, Color c)
  {
    using (Pen ink = new Pen(c, 1.5f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
    using (SolidBrush dot = new SolidBrush(c))
    {
      if (id == "atlas") // compass rose
      {
        g.DrawEllipse(ink, cx - 7, cy - 7, 14, 14);
        g.FillPolygon(dot, new[] { new PointF(cx, cy - 9), new PointF(cx + 2.2f, cy - 2.2f), new PointF(cx + 9, cy), new PointF(cx + 2.2f, cy + 2.2f),
          new PointF(cx, cy + 9), new PointF(cx - 2.2f, cy + 2.2f), new PointF(cx - 9, cy), new PointF(cx - 2.2f, cy - 2.2f) });
      }
      else if (id == "snap") // parchment scroll w/ seal
      {
        using (GraphicsPath body = Cut(new Rectangle(cx - 8, cy - 4, 16, 11), 2)) g.DrawPath(ink, body);
        g.DrawLine(ink, cx - 3, cy - 4, cx - 1, cy - 7); g.DrawLine(ink, cx - 1, cy - 7, cx + 3, cy - 7); g.DrawLine(ink, cx + 3, cy - 7, cx + 4, cy - 4);
        g.DrawEllipse(ink, cx - 3, cy - 2, 6, 6);
      }
      else if (id == "discord") // speech bubble
      {
        using (GraphicsPath body = Cut(new Rectangle(cx - 8, cy - 7, 16, 11), 3)) g.DrawPath(ink, body);
        g.DrawLine(ink, cx - 3, cy + 4, cx - 5, cy + 8); g.DrawLine(ink, cx - 5, cy + 8, cx + 1, cy + 4);
        g.FillEllipse(dot, cx - 4, cy - 3, 3, 3); g.FillEllipse(dot, cx + 1, cy - 3, 3, 3);
      }
      else if (id == "account") // masked helm
      {
        g.DrawPolygon(ink, new[] { new PointF(cx, cy - 8), new PointF(cx + 7, cy - 5), new PointF(cx + 6, cy + 2), new PointF(cx, cy + 8), new PointF(cx - 6, cy + 2), new PointF(cx - 7, cy - 5) });
        g.FillPolygon(dot, new[] { new PointF(cx, cy - 4), new PointF(cx + 2.5f, cy), new PointF(cx, cy + 4), new PointF(cx - 2.5f, cy) });
      }
    }
  }
}
