using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Aspect-ratio labels and the best-size recommendation for a monitor.</summary>
public static class MuAspect
{
    // A size carries a label when its ratio is within 3% of it, so 1366x768 counts as 16:9 and
    // 3440x1440 or 3840x1600 as 21:9, while 1584x861 has none.
    static readonly string[] Labels = { "16:9", "16:10", "21:9", "4:3", "5:4" };
    static readonly double[] Ratios = { 16.0 / 9, 16.0 / 10, 21.0 / 9, 4.0 / 3, 5.0 / 4 };
    const double Tolerance = 0.03;
    // Room left for the title bar and borders when a windowed size must fit on the monitor.
    const int WindowReserve = 80;

    public static string Label(int width, int height)
    {
        if (width <= 0 || height <= 0) return null;
        double ratio = (double)width / height, best = double.MaxValue; string label = null;
        for (int i = 0; i < Ratios.Length; i++)
        {
            double off = Math.Abs(ratio / Ratios[i] - 1);
            if (off <= Tolerance && off < best) { best = off; label = Labels[i]; }
        }
        return label;
    }

    // 21:9 monitors are served by 16:9 sizes, because the client has no 21:9 size.
    static string Family(int width, int height)
    {
        string label = Label(width, height);
        return label == "21:9" ? "16:9" : label;
    }

    /// <summary>
    /// Returns the largest mode that fits the monitor (windowed also leaves room for the title
    /// bar), preferring the monitor's aspect family; null when nothing fits.
    /// </summary>
    public static MuDisplayMode Recommend(IEnumerable<MuDisplayMode> modes, int monitorWidth, int monitorHeight, bool windowed)
    {
        if (modes == null) return null;
        int maxHeight = monitorHeight - (windowed ? WindowReserve : 0);
        var fits = modes.Where(m => m != null && m.Width > 0 && m.Height > 0 && m.Width <= monitorWidth && m.Height <= maxHeight).ToList();
        string family = Family(monitorWidth, monitorHeight);
        var same = family == null ? new List<MuDisplayMode>() : fits.Where(m => Family(m.Width, m.Height) == family).ToList();
        var pool = same.Count > 0 ? same : fits;
        MuDisplayMode best = null;
        foreach (var m in pool) if (best == null || (long)m.Width * m.Height > (long)best.Width * best.Height) best = m;
        return best;
    }
}
