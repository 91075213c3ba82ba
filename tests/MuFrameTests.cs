/*
 * Checks MuFrame's files under the root's .empyrean folder: a per-pid result record that
 * UnavailableReason reads, a remembered name-to-class map, a log capped in size, and RunHost's
 * early exit when the game process is already gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class MuFrameTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "frame-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void UnavailableReasonReadsTheLastFailureForThatPid()
    {
        Assert.Null(MuFrame.UnavailableReason(root, 42));
        // A failure for pid 42 is reported only for 42. A later success clears it, and a corrupt
        // result file reads as null.
        MuFrame.Result(root, 42, false, "game window not found");
        Assert.Equal("game window not found", MuFrame.UnavailableReason(root, 42));
        Assert.Null(MuFrame.UnavailableReason(root, 43));
        MuFrame.Result(root, 42, true, "");
        Assert.Null(MuFrame.UnavailableReason(root, 42));
        File.WriteAllText(MuFrame.ResultPath(root), "{\"pid\":42,");
        Assert.Null(MuFrame.UnavailableReason(root, 42));
    }

    [Fact]
    public void RememberedClassesMatchNamesIgnoringCase()
    {
        Assert.Null(MuFrame.RememberedClass(root, "Dark"));
        // Two calls merge rather than replace, since both Dark and Mage are found afterwards.
        // Lookups ignore case, and an empty class gives no answer.
        MuFrame.RememberClasses(root, new[] { new KeyValuePair<string, string>("Dark", "Dark Knight"), new KeyValuePair<string, string>("Elfy", "") });
        MuFrame.RememberClasses(root, new[] { new KeyValuePair<string, string>("Mage", "Dark Wizard") });
        Assert.Equal("Dark Knight", MuFrame.RememberedClass(root, "DARK"));
        Assert.Equal("Dark Wizard", MuFrame.RememberedClass(root, "mage"));
        Assert.Null(MuFrame.RememberedClass(root, "Elfy"));
    }

    [Fact]
    public void LogStartsOverPast256KB()
    {
        string log = Path.Combine(root, ".empyrean", "window-frame.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        // One byte over 256 KB, so the next Log call starts the file over with only the new line.
        File.WriteAllText(log, new string('x', 256 * 1024 + 1));
        MuFrame.Log(root, "after the cap");
        Assert.EndsWith("after the cap" + Environment.NewLine, File.ReadAllText(log));
        Assert.True(new FileInfo(log).Length < 100);
    }

    [Fact]
    public void HostForAGoneGameReturns2AndRestoresNothing()
    {
        int pid = int.MaxValue; // never a running process
        string state = Path.Combine(root, ".empyrean", "window-frame-" + pid + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(state));
        // A saved frame state for the gone pid. RunHost must return 2 without restoring anything:
        // the state file stays, the log has no restore entry, and the result records why the frame
        // is unavailable.
        File.WriteAllText(state, "{\"ProcessId\":" + pid + ",\"Window\":4660,\"Style\":348782592,\"ExStyle\":256}");
        Assert.Equal(2, MuFrame.RunHost(root, pid));
        Assert.True(File.Exists(state));
        Assert.DoesNotContain("restore", File.ReadAllText(Path.Combine(root, ".empyrean", "window-frame.log")));
        Assert.Equal("game closed before the frame started", MuFrame.UnavailableReason(root, pid));
    }
}
