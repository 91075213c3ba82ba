/*
 * Tracks a launched process's window until it is judged ready, and declares plain data types for
 * launch attempts, release metadata, file manifests, signed envelopes and an operation journal.
 * MuStartupWatch keeps state across repeated Observe calls. Each call takes the current time, an
 * exit flag and the window size, and returns a new MuStartupResult for that poll. The readiness
 * and timeout flags latch, so they are reported once as first events and then persist.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public sealed class MuStartupResult
{
    public string State;
    public bool Ready;
    public bool FirstReady;
    public bool Closed;
    public bool ClosedBeforeReady;
    public bool FirstTimeout;
    public bool DimensionsDiffer;
    public bool WindowEverObserved;
}

public sealed class MuStartupWatch
{
    readonly DateTime startedAt;
    int lastWidth;
    int lastHeight;
    int stable;
    bool ready;
    bool timedOut;
    bool windowEverObserved;
    public MuStartupWatch(DateTime startedAt)
    {
        this.startedAt = startedAt;
    }

    /// <summary>
    /// Ready needs a valid size that is the same on at least two consecutive polls, plus at least
    /// 10 seconds since start. For example, 1024x768 seen at 4s and 6s gives stable 2 but not
    /// ready. The first later poll at 10s or more with that same size sets ready.
    /// </summary>
    public MuStartupResult Observe(DateTime now, bool exited, int width, int height, int wantedWidth, int wantedHeight)
    {
        var r = new MuStartupResult();
        r.WindowEverObserved = windowEverObserved;
        if (exited)
        {
            // Exit is classified three ways: after readiness, after a valid window was seen, or
            // before any valid window appeared.
            r.State = ready ? "closed" : (windowEverObserved ? "exited-before-ready" : "exited-before-window");
            r.Closed = true;
            r.ClosedBeforeReady = !ready;
            r.Ready = ready;
            return r;
        }
        // A size outside 320x200 to 16384x16384 counts as no window and resets the stability
        // count. The same-size check must then start over.
        bool validWindow = width >= 320 && height >= 200 && width <= 16384 && height <= 16384;
        if (validWindow)
        {
            windowEverObserved = true;
            r.WindowEverObserved = true;
            if (width == lastWidth && height == lastHeight) stable++;
            else
            {
                lastWidth = width;
                lastHeight = height;
                stable = 1;
            }
        }
        else
        {
            stable = 0;
            lastWidth = lastHeight = 0;
        }
        if (!ready && validWindow && stable >= 2 && (now - startedAt).TotalSeconds >= 10)
        {
            ready = true;
            r.FirstReady = true;
        }
        r.Ready = ready;
        // A size mismatch is reported only after readiness, and only when both wanted dimensions
        // are positive.
        r.DimensionsDiffer = ready && validWindow && wantedWidth > 0 && wantedHeight > 0 && (width != wantedWidth || height != wantedHeight);
        if (ready)
        {
            r.State = r.DimensionsDiffer ? "window-size-differs" : "window-observed";
            return r;
        }
        // FirstTimeout is set on a single poll, the first non-ready one at 90 seconds or later.
        // After that the state reads waiting-for-window until readiness or exit.
        if ((now - startedAt).TotalSeconds >= 90 && !timedOut)
        {
            timedOut = true;
            r.FirstTimeout = true;
        }
        r.State = timedOut ? "waiting-for-window" : "starting";
        return r;
    }
}

public sealed class MuLaunchAttempt
{
    public readonly DateTime StartedAtUtc;
    public DisplayPreference Selection;
    public MuOptionDocument Options;
    public bool Remote;
    public MuLaunchAttempt(DateTime startedAtUtc)
    {
        StartedAtUtc = startedAtUtc;
    }
}

public class ReleaseHead
{
    public int schema;
    public long version;
    public string expires;
    public string manifestSha256;
}
public class UpdatePlan
{
    public string manifest;
    public string[] paths;
}
public class Stamp
{
    public string hash;
    public long size;
    public long ticks;
    public string optionTemplate;
}
public class Payload
{
    public string path;
    public string sha256;
    public long size;
}
public class Manifest
{
    public int schema;
    public long version;
    public string expires;
    public Payload[] files;
    public string[] remove;
}
public class Envelope
{
    public string payload;
    public string signature;
}
public class Operation
{
    public string path;
    public bool existed;
    public bool done;
}
public class Journal
{
    public List<Operation> operations = new List<Operation>();
    public bool metadataSaved;
    public string priorManifest;
    public string priorVersion;
    public string state;
}
