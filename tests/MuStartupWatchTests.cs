/*
 * Drives MuStartupWatch with timed samples from a fixed start and checks the state label and
 * one-shot flags that each Observe returns. Each call passes the sample time, whether the process
 * has exited, and the measured size followed by the expected size.
 */
using System;
using Xunit;

// MuStartupWatch (EmpyreanLauncher.cs): how a launched client's window is judged during startup.
public class MuStartupWatchTests
{
    static readonly DateTime T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ReadyAfterTwoStableSamplesAndTenSecondsThenSizeMismatchAndClose()
    {
        var w = new MuStartupWatch(T0);
        Assert.Equal("starting", w.Observe(T0.AddSeconds(1), false, 0, 0, 1280, 720).State);
        Assert.False(w.Observe(T0.AddSeconds(3), false, 1280, 720, 1280, 720).Ready);
        Assert.False(w.Observe(T0.AddSeconds(5), false, 1280, 720, 1280, 720).Ready); // stable but too early
        // Readiness needs two matching samples and ten elapsed seconds. The 3s sample starts the
        // count and the 5s one is too early, so FirstReady fires at 11s and is cleared again by
        // the 12s sample.
        var ready = w.Observe(T0.AddSeconds(11), false, 1280, 720, 1280, 720);
        Assert.True(ready.FirstReady && ready.Ready);
        Assert.Equal("window-observed", ready.State);
        Assert.False(w.Observe(T0.AddSeconds(12), false, 1280, 720, 1280, 720).FirstReady);
        var differs = w.Observe(T0.AddSeconds(13), false, 1024, 768, 1280, 720);
        Assert.True(differs.DimensionsDiffer);
        Assert.Equal("window-size-differs", differs.State);
        var closed = w.Observe(T0.AddSeconds(14), true, 0, 0, 1280, 720);
        Assert.Equal("closed", closed.State);
        Assert.True(closed.Closed && !closed.ClosedBeforeReady);
    }

    [Fact]
    public void EarlyExitsAndTheTimeoutAreTold()
    {
        // A process that exits before any window was seen reports exited-before-window. One that
        // first showed an 800x600 window reports exited-before-ready instead.
        Assert.Equal("exited-before-window", new MuStartupWatch(T0).Observe(T0.AddSeconds(2), true, 0, 0, 0, 0).State);
        var seen = new MuStartupWatch(T0);
        seen.Observe(T0.AddSeconds(1), false, 800, 600, 0, 0);
        var exit = seen.Observe(T0.AddSeconds(2), true, 0, 0, 0, 0);
        Assert.Equal("exited-before-ready", exit.State);
        Assert.True(exit.ClosedBeforeReady);
        var slow = new MuStartupWatch(T0);
        // At 90s without readiness, FirstTimeout is raised once, and the 91s sample goes back to
        // waiting-for-window.
        Assert.True(slow.Observe(T0.AddSeconds(90), false, 100, 100, 0, 0).FirstTimeout);
        var after = slow.Observe(T0.AddSeconds(91), false, 100, 100, 0, 0);
        Assert.False(after.FirstTimeout);
        Assert.Equal("waiting-for-window", after.State);
    }
}
