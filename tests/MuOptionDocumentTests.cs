/*
 * Checks MuOptionDocument, which parses option-file bytes into two display indices, a window mode
 * and an account ID. WithDisplay and WithAccountId return new bytes that change only those lines.
 * Canonical ignores those values, so it compares everything else, and MergePreferencesFrom carries
 * a player's values into a template.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class MuOptionDocumentTests
{
    /// <summary>
    /// CRLF text that the launch tests also use as the option template.
    /// </summary>
    internal const string Sample = "DevModeIndex:3\r\nRDevModeIndex:0\r\nWindowMode:1\r\nID:\r\nLangSelection:Eng\r\nVolumeLevel:5\r\n";
    static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public void RoundTripsDisplayAndIdKeepingOtherBytes()
    {
        var doc = new MuOptionDocument(B(Sample));
        Assert.Equal(new[] { 3, 0, 1 }, new[] { doc.DesktopIndex, doc.RemoteIndex, doc.WindowMode });
        Assert.Equal("", doc.AccountId);
        // Writing back the same values returns byte-identical output.
        Assert.Equal(B(Sample), doc.WithDisplay(3, 0, 1));
        var changed = new MuOptionDocument(doc.WithDisplay(6, 2, 0));
        var named = new MuOptionDocument(changed.WithAccountId("darklord7"));
        Assert.Equal(new[] { 6, 2, 0 }, new[] { named.DesktopIndex, named.RemoteIndex, named.WindowMode });
        Assert.Equal("darklord7", named.AccountId);
        // Canonical stays equal after the display and ID changes, but a LangSelection change
        // alters it.
        Assert.Equal(doc.Canonical(), named.Canonical());
        Assert.Equal(Sample.Replace("DevModeIndex:3", "DevModeIndex:6").Replace("RDevModeIndex:0", "RDevModeIndex:2").Replace("WindowMode:1", "WindowMode:0").Replace("ID:", "ID:darklord7"),
            Encoding.UTF8.GetString(named.WithAccountId("darklord7")));
        Assert.Equal("", new MuOptionDocument(named.WithAccountId("")).AccountId);
        Assert.NotEqual(doc.Canonical(), new MuOptionDocument(B(Sample.Replace("Eng", "Kor"))).Canonical());
    }

    [Fact]
    public void MergeCarriesPlayerValuesIntoTemplate()
    {
        // The template differs in VolumeLevel and the player in DevModeIndex and ID. The merge
        // keeps the template's other lines and takes the player's values.
        var template = new MuOptionDocument(B(Sample.Replace("VolumeLevel:5", "VolumeLevel:7")));
        var current = new MuOptionDocument(B(Sample.Replace("DevModeIndex:3", "DevModeIndex:5").Replace("ID:", "ID:Seraph")));
        var merged = new MuOptionDocument(template.MergePreferencesFrom(current));
        Assert.Equal(5, merged.DesktopIndex);
        Assert.Equal("Seraph", merged.AccountId);
        Assert.Equal(template.Canonical(), merged.Canonical());
    }

    /// <summary>
    /// Also refused: WindowMode 2, a repeated key, and a negative index.
    /// </summary>
    [Theory]
    [InlineData("RDevModeIndex:0\nWindowMode:1\n")]               // no desktop line
    [InlineData("DevModeIndex:3\nRDevModeIndex:0\nWindowMode:2\n")]
    [InlineData("DevModeIndex:3\nDevModeIndex:4\nRDevModeIndex:0\nWindowMode:1\n")]
    [InlineData("DevModeIndex:-1\nRDevModeIndex:0\nWindowMode:1\n")]
    public void MalformedFilesThrowInvalidData(string text)
    {
        Assert.Throws<InvalidDataException>(() => new MuOptionDocument(B(text)));
    }

    [Fact]
    public void BadBytesAndBadIdsAreRefused()
    {
        // Invalid UTF-8 and a 65537-byte input fail as InvalidDataException. An ID containing a
        // space or ! fails as ArgumentException.
        Assert.Throws<InvalidDataException>(() => new MuOptionDocument(new byte[] { 0x44, 0xC3, 0x28 }));
        Assert.Throws<InvalidDataException>(() => new MuOptionDocument(new byte[65537]));
        Assert.Throws<ArgumentException>(() => new MuOptionDocument(B(Sample)).WithAccountId("bad id!"));
    }

    [Fact]
    public void MissingIdLineIsAppended()
    {
        // With no trailing newline and no ID line, WithAccountId first ends the last line, then
        // appends the ID line with LF like the rest of the file.
        var doc = new MuOptionDocument(B("DevModeIndex:3\nRDevModeIndex:0\nWindowMode:1"));
        Assert.Equal("DevModeIndex:3\nRDevModeIndex:0\nWindowMode:1\nID:Seraph\n", Encoding.UTF8.GetString(doc.WithAccountId("Seraph")));
    }
}
