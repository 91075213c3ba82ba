/*
 * Holds the caption-bar pieces of the frame window: a small event table, a shared colour palette,
 * a button record, the minimize and close glyph painter, and handlers that react to the mouse and
 * to window state. The handlers work from the shared dragging and releasing flags: placement is
 * skipped while a drag or release is under way, and a drag is ended once the form loses mouse
 * capture. After a resize or a restore, the window is placed again and the game window is brought
 * to the front.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed partial class MuFrameForm : Form
{
    /// <summary>
    /// The three event arrays line up by index, so entry 0 pairs "BLOOD MOON" with 0 and 20, and
    /// entry 1 pairs "SURGE" with 2 and 60; all three must stay the same length.
    /// </summary>
    private static readonly string[] EvName = { "BLOOD MOON", "SURGE" };
    private static readonly int[] EvFirst = { 0, 2 };
    private static readonly int[] EvMinutes = { 20, 60 };

    private static readonly Color GoldHi = Color.FromArgb(255, 241, 196);
    private static readonly Color GoldMid = Color.FromArgb(222, 182, 104);
    private static readonly Color GoldLo = Color.FromArgb(120, 82, 34);
    private static readonly Color Silver = Color.FromArgb(206, 212, 230);
    private static readonly Color Pearl = Color.FromArgb(214, 204, 246);
    private static readonly Color Mist = Color.FromArgb(150, 140, 196);
    private static readonly Color Teal = Color.FromArgb(90, 235, 230);
    private static readonly Color Gold = Color.FromArgb(232, 206, 140);
    private static readonly Color MuGold = Color.FromArgb(240, 200, 104);
    private static readonly Color MuWhite = Color.FromArgb(236, 236, 236);
    private static readonly Color MuGrey = Color.FromArgb(150, 150, 150);
    private static readonly Color MuTeal = Color.FromArgb(96, 226, 216);
    private static readonly Color MuSlot = Color.FromArgb(200, 158, 66);
    private static readonly Color Crystal = Color.FromArgb(70, 236, 226);
    private static readonly Color Ruby = Color.FromArgb(226, 44, 70);
    private static readonly Color Sapphire = Color.FromArgb(70, 120, 255);
    private static readonly Color Value = Color.FromArgb(242, 242, 242);
    private static readonly Color Sub = Color.FromArgb(168, 168, 168);
    private static readonly Color EmpHi = Color.FromArgb(248, 244, 255);
    private static readonly Color EmpMid = Color.FromArgb(184, 166, 236);
    private static readonly Color EmpLo = Color.FromArgb(48, 34, 96);
    private static readonly Color EmpText = Color.FromArgb(238, 232, 255);
    private static readonly Color EmpLabel = Color.FromArgb(166, 150, 224);
    private static readonly Color EmpNavy = Color.FromArgb(10, 10, 34);
    private static readonly Color EmpViolet = Color.FromArgb(124, 82, 230);

    /// <summary>
    /// One clickable caption-bar entry: R is its hit and paint area, and Run is the action invoked
    /// for it.
    /// </summary>
    private sealed class BarButton
    {
        public string Id;
        public string Label;
        public string Tip;
        public Rectangle R;
        public Action Run;
    }

    // Minimize or close glyph; hot buttons get a tinted background.
    private void Button(Graphics g, Rectangle r, bool hot, bool close)
    {
        // The hot fill is more opaque for close (alpha 70) than for minimize (alpha 55).
        if (hot)
        {
            using (var fill = new SolidBrush(Color.FromArgb(close ? 70 : 55, close ? 180 : 64,
                                                            close ? 60 : 224, close ? 110 : 220)))
                g.FillRectangle(fill, r);
        }
        using (var pen = new Pen(hot ? Color.FromArgb(150, 245, 240) : Color.FromArgb(222, 218, 240), 2f))
        {
            // Both glyphs are centred on r: for r = (0,0,30,20), the centre is (15,10).
            int cx = r.Left + r.Width / 2;
            int cy = r.Top + r.Height / 2;
            int x = Px(6f);
            int half = Px(7f);
            if (close)
            {
                // The two diagonals each run x pixels out from the centre in all four directions,
                // forming the close cross.
                g.DrawLine(pen, cx - x, cy - x, cx + x, cy + x);
                g.DrawLine(pen, cx - x, cy + x, cx + x, cy - x);
            }
            else
            {
                // The minimize bar spans 2*half pixels, one pixel below the centre line.
                g.DrawLine(pen, cx - half, cy + 1, cx + half, cy + 1);
            }
        }
    }

    private void PressF1()
    {
        SendKey(0x70);
    }

    private void PressF7()
    {
        SendKey(0x76);
    }

    private void OpenDiscord()
    {
        Open("https://discord.gg/example");
    }

    private void OpenAccountPage()
    {
        Open("https://portal.example/account.html");
    }

    private void OnBarMouseLeave(object s, EventArgs e)
    {
        // An empty id clears the hover highlight once the pointer leaves the bar.
        SetHover("");
    }

    private void OnCaptureCheck(object s, EventArgs e)
    {
        // If capture was lost mid-drag, the drag is ended here so the window does not stay in drag
        // mode.
        if (dragging && !Capture) EndDrag();
    }

    private void PlaceWhenIdle(object s, EventArgs e)
    {
        if (!dragging && !releasing) Place();
    }

    private void FocusGameLater(object s, EventArgs e)
    {
        // BeginInvoke defers the focus change until the current message has been handled.
        BeginInvoke(new Action(() => MuFrameNative.SetForegroundWindow(game)));
    }

    private void OnResizeEnded(object s, EventArgs e)
    {
        // Minimized or maximized states are skipped, so only a normal-sized window is placed.
        if (WindowState == FormWindowState.Normal)
        {
            Place();
            MuFrameNative.SetForegroundWindow(game);
        }
    }

    private void RestoreAndFocus(object s, EventArgs e)
    {
        // The window is restored first, so that Place works on a normal window before focus goes
        // back to the game.
        if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        Place();
        MuFrameNative.SetForegroundWindow(game);
    }
}
