/*
 * Checks how game state is read. FromTitle parses a window title into character name, levels and
 * resets, or gives null when the title can't be read. Read loads a status file under the root and
 * gives null when it is missing or not valid JSON.
 */
using System;
using System.IO;
using Xunit;

public class MuFrameStatusTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "frame-status-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Theory]
    [InlineData("EmpyreanMU - Name: [Dark] Level: [400] Master Level: [1400] Resets: [70]", true, "Dark", 400, 1400, 70)]
    [InlineData("EmpyreanMU - Powered by IGCN", false, null, 0, 0, 0)]
    public void TitleFormsGiveTheState(string title, bool inWorld, string name, int level, int ml, int resets)
    {
        // A title with the bracketed fields means in world. A title without them is still a
        // status, not null: out of world with empty fields.
        MuFrameStatus s = MuFrameStatus.FromTitle(title);
        Assert.Equal(new object[] { inWorld, name, level, ml, resets }, new object[] { s.InWorld, s.Character, s.Level, s.MasterLevel, s.Resets });
    }

    /// <summary>
    /// An empty title, a level too large for an int, and an empty name all give null rather than a
    /// partial status.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("EmpyreanMU - Name: [Dark] Level: [99999999999]")]
    [InlineData("EmpyreanMU - Name: [] Level: [4]")]
    public void UnreadableTitleIsUnknown(string title) { Assert.Null(MuFrameStatus.FromTitle(title)); }

    [Fact]
    public void MissingOrBrokenFileReadsNull()
    {
        Assert.Null(MuFrameStatus.Read(root));
        Directory.CreateDirectory(Path.GetDirectoryName(MuFrameStatus.StatusPath(root)));
        // Truncated JSON must read as null instead of throwing.
        File.WriteAllText(MuFrameStatus.StatusPath(root), "{\"InWorld\":tr");
        Assert.Null(MuFrameStatus.Read(root));
    }
}
