using System;
using System.Drawing;

// Where the companion sits in a monitor's work area (physical pixels, global coordinates).
public static class CompanionDockMath
{
    // Bottom corner of the chosen side, margin pixels in from the edges. A card taller than the
    // work area is pinned to its top instead of running off above it.
    public static Point Place(Rectangle work, Size size, string side, int margin)
    {
        int x = side == "left" ? work.Left + margin : work.Right - size.Width - margin;
        return new Point(x, Math.Max(work.Top, work.Bottom - size.Height - margin));
    }

    // The side of the work area that holds the window's centre.
    public static string SideFor(Rectangle work, Rectangle window)
    {
        return window.Left + window.Width / 2 < work.Left + work.Width / 2 ? "left" : "right";
    }
}
