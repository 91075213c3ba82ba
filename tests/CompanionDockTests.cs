/*
 * Checks the companion dock's placement math and the game-client scan signature against fixed
 * numbers.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;

public class CompanionDockTests
{
    /// <summary>
    /// First row: x = 1982 + 4 and y = 1440 - 308 - 4 = 1128. Third row: the 876-high window is
    /// taller than the 728-high work area, so the expected y is the top edge 0 rather than 728 -
    /// 876 - 4 = -152.
    /// </summary>
    [Theory]
    [InlineData(1982, 0, 4480, 1440, 274, 308, "left", 4, 1986, 1128)]
    [InlineData(-1600, 100, 0, 1000, 274, 308, "right", 4, -278, 688)]
    [InlineData(0, 0, 1366, 728, 464, 876, "right", 4, 898, 0)]
    public void PlaceDocksToTheBottomCornerOfTheWorkArea(int l, int t, int r, int b, int w, int h, string side, int margin, int x, int y)
    {
        Assert.Equal(new Point(x, y), CompanionDockMath.Place(Rectangle.FromLTRB(l, t, r, b), new Size(w, h), side, margin));
    }

    /// <summary>
    /// The window centre decides. 1400 + 137 = 1537 lies right of 960, the midpoint of 0..1920,
    /// while 2100 + 137 = 2237 lies left of 3231, the midpoint of 1982..4480.
    /// </summary>
    [Theory]
    [InlineData(0, 1920, 1400, "right")]
    [InlineData(1982, 4480, 2100, "left")]
    public void SideForFollowsTheWindowCentre(int left, int right, int x, string side)
    {
        Assert.Equal(side, CompanionDockMath.SideFor(Rectangle.FromLTRB(left, 0, right, 1032), new Rectangle(x, 300, 274, 308)));
    }

    [Fact]
    public void SignatureFollowsClientsAndTitleStateButNotWindowState()
    {
        var sig = GameClientScan.Signature(new List<GameClient> { new GameClient { Pid = 5 } });
        Assert.NotEqual(sig, GameClientScan.Signature(new List<GameClient> { new GameClient { Pid = 5, InWorld = true, Name = "Dark", Level = 1 } }));
        Assert.NotEqual(sig, GameClientScan.Signature(new List<GameClient> { new GameClient { Pid = 5 }, new GameClient { Pid = 6 } }));
        // Minimized, Fullscreen and Window all differ from the first client, yet the signature
        // must stay the same.
        Assert.Equal(sig, GameClientScan.Signature(new List<GameClient> { new GameClient { Pid = 5, Minimized = true, Fullscreen = true, Window = (System.IntPtr)42 } }));
    }
}
