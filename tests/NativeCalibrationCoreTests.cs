/*
 * Exercises NativeDisplayCalibrationCore, which hands out attempts for display candidates, watches
 * the owned process's window and settles only after restoration is acknowledged. Start builds a
 * core with ConfiguredMapping candidates, takes the first attempt and registers process 42 with
 * its creation time. See then feeds samples tied to that process. The tests check that a profile
 * appears only after a stable exact-size window plus an accepted acknowledgment, and that failures
 * and cancellation also pass through AwaitingRestoration. They also check that foreign samples and
 * out-of-order calls throw.
 */
using System;
using Xunit;

// The calibration state machine (launcher.13.cs) that VERIFY MODE drives.
public class NativeCalibrationCoreTests
{
    static readonly DateTime T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    static readonly string Sha = new string('a', 64), Modes = new string('b', 64);
    /// <summary>
    /// This is the image that restoration acknowledgments are compared with. A later image that
    /// differs in its fourth field is refused.
    /// </summary>
    static NativeDisplayBeforeImage Before() => new NativeDisplayBeforeImage(3, 0, 1, null, null);

    static NativeDisplayCalibrationCore Start(out NativeCalibrationAttempt attempt, out DateTime created, params int[] indexes)
    {
        var candidates = Array.ConvertAll(indexes, i => new NativeDisplayCandidate(i, NativeCandidateKind.ConfiguredMapping));
        var core = new NativeDisplayCalibrationCore(new CalibrationContext(Sha, Modes, 1280, 720, false, true), Before(), candidates, T0);
        attempt = core.Next(T0.AddSeconds(1));
        created = T0.AddSeconds(2);
        core.RegisterOwnedProcess(attempt, 42, created, created);
        return core;
    }

    /// <summary>
    /// The sample time is an offset from the creation time, and the alive flag is the inverse of
    /// exited, so one bool sets both.
    /// </summary>
    static void See(NativeDisplayCalibrationCore core, DateTime created, double seconds, int w, int h, bool exited = false) =>
        core.Observe(new NativeCalibrationObservation(42, created, created.AddSeconds(seconds), w, h, !exited, exited));

    [Fact]
    public void StableExactWindowGivesProfileOnlyAfterRestoration()
    {
        var core = Start(out var attempt, out var created, 3);
        Assert.Equal(NativeCalibrationState.Observing, core.State);
        // A single matching sample at 11s leaves the core observing. The second at 13s produces
        // the pending-restoration outcome.
        See(core, created, 11, 1280, 720);
        Assert.Equal(NativeCalibrationState.Observing, core.State);
        See(core, created, 13, 1280, 720);
        Assert.Equal("exact-window-match-pending-restoration", core.LastOutcome);
        // Not restored yet (registry differs), and the process must have exited.
        Assert.False(core.AcknowledgeRestoration(42, created, true, new NativeDisplayBeforeImage(3, 0, 1, 3, null), true, created.AddSeconds(14)));
        Assert.False(core.AcknowledgeRestoration(42, created, false, Before(), true, created.AddSeconds(14)));
        Assert.True(core.AcknowledgeRestoration(42, created, true, Before(), true, created.AddSeconds(14)));
        Assert.Equal(NativeCalibrationState.Completed, core.State);
        Assert.Equal(3, core.Profile.NativeIndex);
        // The profile keeps the time of the confirming 13s sample, not the acknowledgment time.
        Assert.Equal(created.AddSeconds(13), core.Profile.MeasuredAtUtc);
    }

    [Theory]
    [InlineData("differs", 1, NativeCalibrationState.Failed)]
    [InlineData("differs", 2, NativeCalibrationState.Ready)]
    [InlineData("exited", 1, NativeCalibrationState.Failed)]
    [InlineData("cancelled", 1, NativeCalibrationState.Cancelled)]
    public void FailedOrCancelledAttemptsNeverGiveAProfile(string how, int candidates, NativeCalibrationState end)
    {
        var core = Start(out var attempt, out var created, candidates == 1 ? new[] { 3 } : new[] { 3, 4 });
        // Two mismatched 1024x768 samples end the attempt. With a second candidate the core
        // returns to Ready instead of Failed.
        if (how == "differs") { See(core, created, 18, 1024, 768); See(core, created, 21, 1024, 768); }
        if (how == "exited") See(core, created, 5, 0, 0, true);
        if (how == "cancelled") { See(core, created, 11, 1280, 720); See(core, created, 13, 1280, 720); core.Cancel(); }
        Assert.Equal(NativeCalibrationState.AwaitingRestoration, core.State);
        Assert.True(core.AcknowledgeRestoration(42, created, true, Before(), true, created.AddSeconds(30)));
        Assert.Equal(end, core.State);
        Assert.Null(core.Profile);
    }

    [Fact]
    public void StaleOrForeignObservationsAndBadSequencesAreRefused()
    {
        var core = Start(out var attempt, out var created, 3);
        // Process 43 is not the registered owner, so its sample is rejected. Next and LaunchFailed
        // are also refused while the registered attempt is in progress.
        Assert.Throws<InvalidOperationException>(() => core.Observe(new NativeCalibrationObservation(43, created, created.AddSeconds(1), 1280, 720, true, false)));
        Assert.Throws<InvalidOperationException>(() => core.Next(created.AddSeconds(1)));
        Assert.Throws<InvalidOperationException>(() => core.LaunchFailed(attempt));
        // Candidates must have distinct native indexes even when their kinds differ.
        Assert.Throws<ArgumentException>(() => new NativeDisplayCalibrationCore(new CalibrationContext(Sha, Modes, 1280, 720, false, true), Before(),
            new[] { new NativeDisplayCandidate(3, NativeCandidateKind.ConfiguredMapping), new NativeDisplayCandidate(3, NativeCandidateKind.MeasuredMapping) }, T0));
    }
}
