/*
 * Ranks candidate native display-mode indices, fingerprints a driver's mode list, and runs a state
 * machine that tries those candidates one at a time. The ordered list from Build feeds the
 * NativeDisplayCalibrationCore constructor. The caller then loops: Next, then RegisterOwnedProcess
 * or LaunchFailed, then repeated Observe calls, then AcknowledgeRestoration, which returns the
 * core to Ready or ends it as Completed, Failed or Cancelled. A MeasuredNativeDisplayProfile is
 * created only once a window of the exact size was seen and the prior display state and file bytes
 * are confirmed restored. Profiles are then kept per context key in MeasuredNativeDisplayProfiles,
 * and the field-only classes at the end hold profile and probe-journal data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using SD = System.Drawing;
using SDI = System.Drawing.Imaging;
using SWF = System.Windows.Forms;

public static class NativeDisplayCandidateOrder {
    /// <summary>
    /// Order is driver hint, then distinct-size ordinal, then 0..maximumSearchIndex, with repeats
    /// and -1 dropped. For example, hint 5, ordinal 2 and maximum 3 give 5, 2, 0, 1, 3. At most 34
    /// entries result, which is the core's upper limit.
    /// </summary>
    public static ReadOnlyCollection<NativeDisplayCandidate> Build(int rawHint, int uniqueSizeOrdinal, int maximumSearchIndex) {
        if (rawHint < -1 || rawHint > 4095 || uniqueSizeOrdinal < -1 || uniqueSizeOrdinal > 4095 ||
            maximumSearchIndex < 0 || maximumSearchIndex > 31) throw new ArgumentException("Invalid bounded candidate hypotheses.");
        var result = new List<NativeDisplayCandidate>(); var used = new HashSet<int>();
        // The first kind added for an index wins, so a bounded-search pass never relabels a hint
        // that was already queued.
        Action<int, NativeCandidateKind> add = delegate(int i, NativeCandidateKind k) { if (i >= 0 && used.Add(i)) result.Add(new NativeDisplayCandidate(i, k)); };
        add(rawHint, NativeCandidateKind.DriverIndexHypothesis);
        add(uniqueSizeOrdinal, NativeCandidateKind.DistinctSizeOrdinalHypothesis);
        for (int i = 0; i <= maximumSearchIndex; i++) add(i, NativeCandidateKind.BoundedSearch);
        return result.AsReadOnly();
    }
    /// <summary>
    /// Hashes a versioned header plus one CSV row per mode, in the order given, into 64 lowercase
    /// hex characters. Reordering the same modes therefore changes the fingerprint.
    /// </summary>
    public static string Fingerprint(IEnumerable<CalibrationRawMode> modes) {
        var rows = ValidateModes(modes); var sb = new StringBuilder("EmpyreanModes/1\n");
        foreach (var m in rows) sb.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5}\n", m.DriverIndex, m.Width, m.Height, m.Frequency, m.Flags, m.BitDepth);
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(sb.ToString()))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Materializes the sequence once and requires 1 to 4096 non-null rows whose DriverIndex values
    /// are all unique.
    /// </summary>
    private static List<CalibrationRawMode> ValidateModes(IEnumerable<CalibrationRawMode> modes) {
        if (modes == null) throw new ArgumentNullException("modes");
        var rows = modes.ToList();
        if (rows.Count < 1 || rows.Count > 4096 ||
            rows.Any(m => m == null) || rows.Select(m => m.DriverIndex).Distinct().Count() != rows.Count) throw new ArgumentException("Invalid or duplicate raw display modes.");
        return rows;
    }
    /// <summary>
    /// The hint must name a 32-bit mode of exactly the chosen size, or the call throws. The size
    /// ordinal is the position of that size among distinct in-range 32-bit sizes, each taken at its
    /// first occurrence. For example, 1024x768@60, 1024x768@75 and 1920x1080 give sizes [1024x768,
    /// 1920x1080], so 1920x1080 has ordinal 1.
    /// </summary>
    public static ReadOnlyCollection<NativeDisplayCandidate> Build(IEnumerable<CalibrationRawMode> modes, int width, int height, int rawHint) {
        var rows = ValidateModes(modes);
        if (width < 800 || width > 7680 || height < 600 || height > 4320 || !rows.Any(m => m.DriverIndex == rawHint && m.Width == width && m.Height == height && m.BitDepth == 32))
            throw new ArgumentException("Selected dimensions do not match the supplied driver hint.");
        var result = new List<NativeDisplayCandidate>(); var used = new HashSet<int>();
        // Unlike the other overload, indices above 4095 are silently skipped here instead of
        // rejected up front.
        Action<int, NativeCandidateKind> add = delegate(int i, NativeCandidateKind k) { if (i >= 0 && i <= 4095 && used.Add(i)) result.Add(new NativeDisplayCandidate(i, k)); };
        add(rawHint, NativeCandidateKind.DriverIndexHypothesis);
        var sizes = rows.Where(m => m.BitDepth == 32 && m.Width >= 800 && m.Width <= 7680 && m.Height >= 600 && m.Height <= 4320)
            .GroupBy(m => m.Width.ToString(CultureInfo.InvariantCulture) + "x" + m.Height.ToString(CultureInfo.InvariantCulture)).Select(g => g.First()).ToList();
        add(sizes.FindIndex(m => m.Width == width && m.Height == height), NativeCandidateKind.DistinctSizeOrdinalHypothesis);
        // The bounded search always covers 0..31, so with the two hypotheses the list never
        // exceeds 34 entries.
        for (int i = 0; i < 32; i++) add(i, NativeCandidateKind.BoundedSearch);
        return result.AsReadOnly();
    }
}

/// <summary>
/// An immutable record of a successful measurement. Provenance is a fixed label, and
/// InternalBackbufferVerified is always false.
/// </summary>
public sealed class MeasuredNativeDisplayProfile {
    public readonly CalibrationContext Context; public readonly int NativeIndex; public readonly DateTime MeasuredAtUtc;
    public string Provenance { get { return "stable-client-window"; } } public bool InternalBackbufferVerified { get { return false; } }
    public MeasuredNativeDisplayProfile(CalibrationContext context, int nativeIndex, DateTime measuredAtUtc) {
        // Rejects non-UTC or MinValue timestamps and indices outside 0..4095.
        if (context == null || nativeIndex < 0 || nativeIndex > 4095 || measuredAtUtc.Kind != DateTimeKind.Utc || measuredAtUtc == DateTime.MinValue) throw new ArgumentException("Invalid measured native profile.");
        Context = context; NativeIndex = nativeIndex; MeasuredAtUtc = measuredAtUtc;
    }
}
/// <summary>
/// Holds at most 128 profiles keyed ordinally by context key. A duplicate key throws rather than
/// replacing the earlier profile.
/// </summary>
public sealed class MeasuredNativeDisplayProfiles {
    private readonly Dictionary<string, MeasuredNativeDisplayProfile> rows = new Dictionary<string, MeasuredNativeDisplayProfile>(StringComparer.Ordinal);
    public MeasuredNativeDisplayProfiles(IEnumerable<MeasuredNativeDisplayProfile> profiles) {
        if (profiles == null) throw new ArgumentNullException("profiles");
        // p.Context is never null here, because the profile constructor rejects a null context.
        foreach (var p in profiles) { if (p == null || rows.Count >= 128 || rows.ContainsKey(p.Context.Key)) throw new ArgumentException("Invalid, excessive or duplicate measured profiles."); rows.Add(p.Context.Key, p); }
    }
    public MeasuredNativeDisplayProfile Find(CalibrationContext context) {
        if (context == null) throw new ArgumentNullException("context");
        // Returns null when no profile was measured for this context.
        MeasuredNativeDisplayProfile p; return rows.TryGetValue(context.Key, out p) ? p : null;
    }
    /// <summary>
    /// Returns a snapshot copy, so later changes to the dictionary do not show through it.
    /// </summary>
    public ReadOnlyCollection<MeasuredNativeDisplayProfile> All { get { return rows.Values.ToList().AsReadOnly(); } }
}

/// <summary>
/// Number is the 1-based position in the candidate list. The core matches attempts by reference, so
/// only the instance returned by Next is accepted.
/// </summary>
public sealed class NativeCalibrationAttempt {
    public readonly NativeDisplayCandidate Candidate; public readonly int Number; public readonly DateTime RequestedAtUtc;
    internal NativeCalibrationAttempt(NativeDisplayCandidate candidate, int number, DateTime requested) { Candidate = candidate; Number = number; RequestedAtUtc = requested; }
}
public sealed class NativeCalibrationObservation {
    public readonly int ProcessId; public readonly int ClientWidth; public readonly int ClientHeight;
    public readonly DateTime ProcessCreatedUtc; public readonly DateTime AtUtc; public readonly bool WindowObserved; public readonly bool Exited;
    public NativeCalibrationObservation(int pid, DateTime created, DateTime at, int width, int height, bool windowObserved, bool exited) {
        // The observation time may not precede process creation, and client sizes are capped at
        // 16384 in each dimension.
        if (pid <= 0 || created.Kind != DateTimeKind.Utc || at.Kind != DateTimeKind.Utc || at < created || width < 0 || width > 16384 || height < 0 || height > 16384) throw new ArgumentException("Invalid owned-process observation.");
        ProcessId = pid; ProcessCreatedUtc = created; AtUtc = at; ClientWidth = width; ClientHeight = height; WindowObserved = windowObserved; Exited = exited;
    }
}
/// <summary>
/// States run Ready → AwaitingProcess → Observing → AwaitingRestoration → Ready, until Completed,
/// Failed or Cancelled. Every path out of an attempt passes through AwaitingRestoration, so a new
/// attempt cannot start before the prior one is confirmed undone.
/// </summary>
public sealed class NativeDisplayCalibrationCore {
    private readonly CalibrationContext context; private readonly NativeDisplayBeforeImage before;
    private readonly List<NativeDisplayCandidate> candidates; private readonly TimeSpan attemptTimeout = TimeSpan.FromSeconds(60);
    private readonly TimeSpan sessionTimeout = TimeSpan.FromMinutes(10); private readonly DateTime sessionStarted;
    /// <summary>
    /// These per-attempt fields are reset by Next. Of them, stableSince and matchedAt are
    /// meaningful only after a valid sample or a match.
    /// </summary>
    private int next, ownedPid, lastWidth, lastHeight, stableSamples; private DateTime ownedCreated, lastObserved, stableSince;
    private DateTime matchedAt; private bool provisionalMatch, cancelled, launchPending; private string reason;
    public NativeCalibrationState State { get; private set; }
    /// <summary>
    /// True whenever an attempt may still be holding changed display state or a live test process.
    /// </summary>
    public bool RestorationRequired { get { return State == NativeCalibrationState.AwaitingProcess || State == NativeCalibrationState.Observing || State == NativeCalibrationState.AwaitingRestoration; } }
    public int OwnedProcessId { get { return ownedPid; } }
    public DateTime OwnedProcessCreatedUtc { get { return ownedCreated; } }
    public string LastOutcome { get { return reason; } }
    public NativeCalibrationAttempt CurrentAttempt { get { return attempt; } }
    private NativeCalibrationAttempt attempt;
    public MeasuredNativeDisplayProfile Profile { get; private set; }
    public NativeDisplayCalibrationCore(CalibrationContext context, NativeDisplayBeforeImage before, IEnumerable<NativeDisplayCandidate> orderedCandidates, DateTime startedUtc) {
        if (context == null || before == null || orderedCandidates == null || startedUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("Calibration inputs are incomplete.");
        // The cap of 34 matches the largest list Build can produce, and indices must be unique so
        // each is tried once.
        candidates = orderedCandidates.ToList(); if (candidates.Count < 1 || candidates.Count > 34 || candidates.Any(c => c == null) || candidates.Select(c => c.NativeIndex).Distinct().Count() != candidates.Count) throw new ArgumentException("Invalid, excessive or duplicate candidate sequence.");
        this.context = context; this.before = before; sessionStarted = startedUtc; State = NativeCalibrationState.Ready;
    }
    private static void Utc(DateTime t) { if (t.Kind != DateTimeKind.Utc) throw new ArgumentException("UTC observation required."); }
    public NativeCalibrationAttempt Next(DateTime now) {
        Utc(now); if (State != NativeCalibrationState.Ready) throw new InvalidOperationException("Restore the prior attempt before starting another.");
        if (now < sessionStarted) throw new ArgumentException("Observation time moved backwards.");
        // Exhaustion is checked lazily here. A null return means the core is now Failed.
        if (next >= candidates.Count || (now - sessionStarted) >= sessionTimeout) { State = NativeCalibrationState.Failed; reason = "bounded-search-exhausted"; return null; }
        // Setting launchPending means exactly one RegisterOwnedProcess or LaunchFailed call is
        // accepted for this attempt.
        attempt = new NativeCalibrationAttempt(candidates[next], next + 1, now); next++; ownedPid = 0; ownedCreated = DateTime.MinValue; lastObserved = DateTime.MinValue; stableSamples = 0; lastWidth = lastHeight = 0; provisionalMatch = false; launchPending = true; reason = "awaiting-owned-process"; State = NativeCalibrationState.AwaitingProcess; return attempt;
    }
    public void RegisterOwnedProcess(NativeCalibrationAttempt plan, int pid, DateTime createdUtc, DateTime now) {
        // Covers a Cancel that arrived after Next but before the process was reported. The process
        // must still be registered so that restoration can wait for it to exit.
        Utc(createdUtc); Utc(now); bool cancelledLaunch = State == NativeCalibrationState.AwaitingRestoration && cancelled && ownedPid == 0 && launchPending;
        // The creation time must lie between the request and now, which rules out a process
        // started before this attempt.
        if ((State != NativeCalibrationState.AwaitingProcess && !cancelledLaunch) || !launchPending ||
            !object.ReferenceEquals(plan, attempt) || pid <= 0 || createdUtc < attempt.RequestedAtUtc || createdUtc > now)
            throw new InvalidOperationException("Only the freshly created owned test process may be registered.");
        ownedPid = pid; ownedCreated = createdUtc; lastObserved = createdUtc; launchPending = false;
        if (cancelledLaunch) { AwaitRestore("cancelled-owned-process-pending-restoration"); return; }
        if ((now - sessionStarted) >= sessionTimeout) { AwaitRestore("owned-window-timeout"); return; }
        State = NativeCalibrationState.Observing; reason = "observing-owned-process";
    }
    private void AwaitRestore(string outcome) { reason = outcome; State = NativeCalibrationState.AwaitingRestoration; }
    public void LaunchFailed(NativeCalibrationAttempt plan) {
        bool cancelledLaunch = State == NativeCalibrationState.AwaitingRestoration && cancelled && ownedPid == 0 && launchPending;
        if ((State != NativeCalibrationState.AwaitingProcess && !cancelledLaunch) || !launchPending ||
            !object.ReferenceEquals(plan, attempt)) throw new InvalidOperationException("No pending owned launch.");
        // A cancelled launch keeps the cancellation outcome, so the later acknowledgement ends the
        // core as Cancelled.
        launchPending = false; AwaitRestore(cancelled ? "cancelled-pending-restoration" : "owned-launch-failed");
    }
    public void Observe(NativeCalibrationObservation observation) {
        // Rejects reports for any other pid or creation time and reports older than the last
        // accepted one, so a reused pid or reordered samples cannot count.
        if (observation == null || State != NativeCalibrationState.Observing || observation.ProcessId != ownedPid ||
            observation.ProcessCreatedUtc != ownedCreated || observation.AtUtc < lastObserved) throw new InvalidOperationException("Stale or unowned process observation rejected.");
        lastObserved = observation.AtUtc;
        if (observation.Exited) { AwaitRestore("exited-before-match"); return; }
        if ((observation.AtUtc - sessionStarted) >= sessionTimeout || (observation.AtUtc - ownedCreated) >= attemptTimeout) { AwaitRestore("owned-window-timeout"); return; }
        // A missing window or one below 320x200 resets stability, so a splash or loading window
        // never builds toward a match.
        bool valid = observation.WindowObserved && observation.ClientWidth >= 320 && observation.ClientHeight >= 200;
        if (!valid) { stableSamples = 0; lastWidth = lastHeight = 0; return; }
        // A new size restarts the count at 1 and moves stableSince to this sample.
        if (observation.ClientWidth != lastWidth || observation.ClientHeight != lastHeight) { lastWidth = observation.ClientWidth; lastHeight = observation.ClientHeight; stableSamples = 1; stableSince = observation.AtUtc; }
        else stableSamples++;
        // For example, samples at 11s, 12s and 13s after creation, all 1920x1080, reach 3 samples
        // over 2s at 13s. That counts as stable, and also as a match because at least 10s have
        // passed.
        bool stable = stableSamples >= 2 && (observation.AtUtc - stableSince) >= TimeSpan.FromSeconds(2);
        bool exact = lastWidth == context.Width && lastHeight == context.Height;
        if (exact && stable && (observation.AtUtc - ownedCreated) >= TimeSpan.FromSeconds(10)) { provisionalMatch = true; matchedAt = observation.AtUtc; AwaitRestore("exact-window-match-pending-restoration"); return; }
        // A mismatch must hold until 20s after creation, giving a window that is still resizing
        // time to reach its final size before the attempt is abandoned.
        if (!exact && stable && (observation.AtUtc - ownedCreated) >= TimeSpan.FromSeconds(20)) AwaitRestore("observed-dimensions-differ");
    }
    /// <summary>
    /// Drops any provisional match. Unless nothing was started, the core still passes through
    /// AwaitingRestoration.
    /// </summary>
    public void Cancel() { if (State == NativeCalibrationState.Completed || State == NativeCalibrationState.Failed || State == NativeCalibrationState.Cancelled) return; cancelled = true; provisionalMatch = false; Profile = null; if (State == NativeCalibrationState.Ready) { State = NativeCalibrationState.Cancelled; reason = "cancelled-before-attempt"; } else AwaitRestore("cancelled-pending-restoration"); }
    /// <summary>
    /// Returns false without changing state whenever restoration is not yet proven, so the caller
    /// can retry. It throws only when no restoration is pending.
    /// </summary>
    public bool AcknowledgeRestoration(int pid, DateTime createdUtc, bool processExited, NativeDisplayBeforeImage actual, bool originalFileBytesRestored, DateTime now) {
        Utc(now);
        if (State != NativeCalibrationState.AwaitingRestoration) throw new InvalidOperationException("No restoration is pending.");
        if (launchPending) return false;
        if (now < sessionStarted || (lastObserved != DateTime.MinValue && now < lastObserved)) return false;
        // A registered process must be the same one, and it must have exited. With no registered
        // process, the caller must pass pid 0.
        if (ownedPid != 0 && (pid != ownedPid || createdUtc != ownedCreated || !processExited)) return false;
        if (ownedPid == 0 && pid != 0) return false;
        // The display state must compare equal to the before-image, and the original file bytes
        // must be back.
        if (!before.Same(actual) || !originalFileBytesRestored) return false;
        ownedPid = 0; ownedCreated = DateTime.MinValue;
        if (cancelled) { State = NativeCalibrationState.Cancelled; reason = "cancelled-and-restored"; return true; }
        // The profile keeps the time of the matching sample, not the time of acknowledgement.
        if (provisionalMatch) { Profile = new MeasuredNativeDisplayProfile(context, attempt.Candidate.NativeIndex, matchedAt); State = NativeCalibrationState.Completed; reason = "measured-and-restored"; return true; }
        // Exhaustion or session timeout is checked here as well as in Next, so the last candidate
        // ends as Failed without needing another Next call.
        if (next >= candidates.Count || (now - sessionStarted) >= sessionTimeout) { State = NativeCalibrationState.Failed; reason = "bounded-search-exhausted"; }
        else State = NativeCalibrationState.Ready;
        return true;
    }
}

/// <summary>
/// A field-only record in which MeasuredAtUtc is held as a string.
/// </summary>
public sealed class NativeProfileRow { public string MainSha256, ModeFingerprint, MeasuredAtUtc; public int Width, Height, NativeIndex; public bool Remote, Windowed; }
public sealed class NativeProfileFile { public int Schema = 1; public NativeProfileRow[] Profiles = new NativeProfileRow[0]; }
public sealed class NativeProbeTuple { public int Desktop, Remote, Window; }
/// <summary>
/// A field-only record. Schema defaults to 1 and the written arrays start empty, while Allowed, the
/// nullable registry values and the strings start null.
/// </summary>
public sealed class NativeProbeJournal { public int Schema = 1; public string OriginalFile; public string OriginalSha256; public int? RegistryDesktop, RegistryFull; public int[] WrittenDesktop = new int[0], WrittenFull = new int[0]; public NativeProbeTuple[] Allowed; public bool DesktopTouched; }
