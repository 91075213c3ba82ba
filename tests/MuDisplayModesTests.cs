/*
 * Checks the display-mode rules. Curate reduces a mode list to one mode per size, ordered from
 * small to large, and MuAspect.Recommend picks the listed mode whose shape matches the monitor.
 */
using Xunit;

// Mode-list rules the settings dialog and Apply rest on: Curate and MuAspect.
public class MuDisplayModesTests
{
    [Fact]
    public void CurateKeepsOneInputModePerSizePreferringTheKeptIndexThenNonInterlaced60Hz()
    {
        var m60 = new MuDisplayMode { Index = 0, Width = 1280, Height = 720, Frequency = 60 };
        var m75 = new MuDisplayMode { Index = 1, Width = 1280, Height = 720, Frequency = 75 };
        var interlaced = new MuDisplayMode { Index = 2, Width = 1920, Height = 1080, Frequency = 60, Flags = 2 };
        var plain = new MuDisplayMode { Index = 3, Width = 1920, Height = 1080, Frequency = 50 };
        var small = new MuDisplayMode { Index = 4, Width = 800, Height = 600, Frequency = 60 };
        var all = new[] { m60, m75, interlaced, plain, small };
        // With no kept index (-1), 1280x720 keeps 60 Hz over 75 Hz, and 1920x1080 takes the 50 Hz
        // mode over the one with Flags 2. Sizes come out smallest first.
        Assert.Equal(new[] { small, m60, plain }, MuDisplayModes.Curate(all, -1, 60));
        // A kept index of 1 wins over the 60 Hz mode of the same size.
        Assert.Same(m75, MuDisplayModes.Curate(all, 1, 60)[1]);
    }

    [Fact]
    public void RecommendReturnsTheListedModeOfTheMonitorsFamily()
    {
        var wide = new MuDisplayMode { Width = 1280, Height = 720 };
        var big43 = new MuDisplayMode { Width = 1280, Height = 960 };
        // A 1920x1080 monitor is 16:9 and gets 1280x720; a 1600x1200 monitor is 4:3 and gets
        // 1280x960.
        Assert.Same(wide, MuAspect.Recommend(new[] { big43, wide }, 1920, 1080, false));
        Assert.Same(big43, MuAspect.Recommend(new[] { big43, wide }, 1600, 1200, false));
    }
}
