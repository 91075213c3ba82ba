/*
 * Tests launch-time preparation against a temporary client built by DisplayRoot. Installed signs a
 * catalog with the current hash and size of chosen files, and each test checks that sound
 * defaults, the game font and the option file are only used while they still match it. The font
 * test builds a minimal TrueType file and drives the installer through FakeFonts, which records
 * registration and loading instead of calling the system. The last test decides a process's
 * identity through a supplied image-path lookup.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// What Launch prepares besides the display: sound defaults, the game font, and the option-file
// tamper check, each against a catalog signed by the stand-in update service.
public class LaunchPreparationTests
{
    /// <summary>
    /// Hashes each listed file as it is now and writes the signed manifest to
    /// .empyrean/installed.json, so any later edit to those files breaks the match.
    /// </summary>
    static void Installed(DisplayRoot r, params string[] paths)
    {
        var files = paths.Select(p => new Payload { path = p, sha256 = Engine.Hash(r.File(p)), size = new FileInfo(r.File(p)).Length }).ToArray();
        r.Write(".empyrean/installed.json", UpdateSigner.Sign(new Manifest { schema = 1, version = 1, expires = UpdateSigner.Expires(DateTime.UtcNow.AddDays(30)), files = files }));
    }

    const string Sound = "{\"MasterMute\":false,\"MasterVolume\":0.8,\"ChannelMutes\":[false,false,true],\"ChannelVolumes\":[1,0.5,0]}";

    [Fact]
    public void SoundSettingsAreCreatedOnceFromTheSignedDefaults()
    {
        using (var r = new DisplayRoot())
        {
            r.Write(SoundPreferences.DefaultPath, Sound);
            Installed(r, SoundPreferences.DefaultPath);
            // The first call copies the signed default to LocalPath and returns true. The next
            // call returns false and leaves the player's own text alone.
            Assert.True(SoundPreferences.EnsureForLaunch(r.Path));
            Assert.Equal(Sound, r.Read(SoundPreferences.LocalPath));
            r.Write(SoundPreferences.LocalPath, "player's own");
            Assert.False(SoundPreferences.EnsureForLaunch(r.Path));
            Assert.Equal("player's own", r.Read(SoundPreferences.LocalPath));
            File.Delete(r.File(SoundPreferences.LocalPath));
            // Editing the default after it was catalogued breaks its hash match, so
            // EnsureForLaunch throws and creates no local file.
            r.Write(SoundPreferences.DefaultPath, Sound.Replace("0.8", "0.9"));
            Assert.Throws<InvalidDataException>(() => SoundPreferences.EnsureForLaunch(r.Path));
            Assert.False(File.Exists(r.File(SoundPreferences.LocalPath)));
        }
    }

    /// <summary>
    /// Refused shapes: a master volume of 1.5, a volume written as a string, two channels instead
    /// of three, and an extra key.
    /// </summary>
    [Theory]
    [InlineData("{\"MasterMute\":false,\"MasterVolume\":1.5,\"ChannelMutes\":[false,false,false],\"ChannelVolumes\":[1,1,1]}")]
    [InlineData("{\"MasterMute\":false,\"MasterVolume\":\"0.5\",\"ChannelMutes\":[false,false,false],\"ChannelVolumes\":[1,1,1]}")]
    [InlineData("{\"MasterMute\":false,\"MasterVolume\":1,\"ChannelMutes\":[false,false],\"ChannelVolumes\":[1,1]}")]
    [InlineData("{\"MasterMute\":false,\"MasterVolume\":1,\"ChannelMutes\":[false,false,false],\"ChannelVolumes\":[1,1,1],\"Extra\":1}")]
    public void InvalidSoundDefaultsAreRefused(string json)
    {
        Assert.Throws<InvalidDataException>(() => SoundPreferences.ValidateDefaults(Encoding.UTF8.GetBytes(json)));
    }

    [Fact]
    public void SavingRefusesAnOptionFileChangedBeyondTheDisplayValues()
    {
        using (var r = new DisplayRoot())
        {
            r.Write(".empyrean/game-options-template.if", MuOptionDocumentTests.Sample);
            // The catalog names the template bytes under the option file's own path.
            var entry = new Payload { path = GameOptions.FileName, sha256 = Engine.Hash(r.File(".empyrean/game-options-template.if")), size = MuOptionDocumentTests.Sample.Length };
            r.Write(".empyrean/installed.json", UpdateSigner.Sign(new Manifest { schema = 1, version = 1, expires = UpdateSigner.Expires(DateTime.UtcNow.AddDays(30)), files = new[] { entry } }));
            // This file differs from the template only in window mode and ID, so Save accepts it.
            // Called with 3, 0 and true, it leaves WindowMode reading 1 where the file had 0.
            r.Write("LauncherOption.if", MuOptionDocumentTests.Sample.Replace("WindowMode:1", "WindowMode:0").Replace("ID:", "ID:Seraph"));
            var reg = new FakeRegistry();
            GameOptions.Save(r.Path, 3, 0, true, reg, false);
            Assert.Equal(1, r.Options.WindowMode);
            // VolumeLevel lies outside the display values, so Save throws and the file keeps the
            // edit untouched.
            r.Write("LauncherOption.if", MuOptionDocumentTests.Sample.Replace("VolumeLevel:5", "VolumeLevel:9"));
            Assert.Throws<InvalidDataException>(() => GameOptions.Save(r.Path, 3, 0, false, reg, false));
            Assert.Contains("VolumeLevel:9", r.Read("LauncherOption.if"));
        }
    }

    // The smallest TrueType file ValidateFont accepts: one name table with the four Windows names.
    static byte[] Font()
    {
        // Name IDs 1, 2, 4 and 6 are the family, subfamily, full and PostScript names the TrueType
        // name table defines.
        var names = new[] { Tuple.Create(1, "Arial Unicode MS"), Tuple.Create(2, "Regular"), Tuple.Create(4, "Arial Unicode MS"), Tuple.Create(6, "ArialUnicodeMS") };
        var strings = new MemoryStream(); var table = new MemoryStream();
        Action<MemoryStream, int> u16 = (s, v) => { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); };
        // Name table header: format 0, record count, and string offset 6 + 12 per record, which is
        // 54 for four records.
        u16(table, 0); u16(table, names.Length); u16(table, 6 + names.Length * 12);
        foreach (var n in names)
        {
            var text = Encoding.BigEndianUnicode.GetBytes(n.Item2);
            // Each 12-byte record holds the Windows platform, Unicode encoding, US English
            // language, name ID, byte length, and offset into the string pool.
            foreach (var v in new[] { 3, 1, 0x409, n.Item1, text.Length, (int)strings.Length }) u16(table, v);
            strings.Write(text, 0, text.Length);
        }
        strings.WriteTo(table);
        var file = new MemoryStream();
        // Offset table: version 1.0 as two halves, one table, then searchRange 16, entrySelector 0
        // and rangeShift 0, the values for a single table.
        u16(file, 1); u16(file, 0); u16(file, 1); u16(file, 16); u16(file, 0); u16(file, 0);
        file.Write(Encoding.ASCII.GetBytes("name"), 0, 4);
        // Table record after the "name" tag: checksum 0, offset 28 (12-byte header plus one
        // 16-byte record) and length. Each 32-bit value is written as two 16-bit halves, high half
        // 0.
        foreach (var v in new[] { 0, 0, 0, 28, 0, (int)table.Length }) u16(file, v);
        table.WriteTo(file);
        return file.ToArray();
    }

    /// <summary>
    /// Loadable decides whether AddPublicFont makes the family available. Removed counts removals,
    /// and Registration holds the last path written.
    /// </summary>
    sealed class FakeFonts : IMuFontPlatform
    {
        public string Dir, Registration; public bool Loadable = true, Loaded; public int Removed;
        public string UserFontsDirectory => Dir;
        public string ReadRegistration() => Registration;
        public void WriteRegistration(string path) => Registration = path;
        public bool FamilyAvailable(string family) => Loaded;
        public int AddPublicFont(string path) { Loaded = Loadable; return 1; }
        public bool RemovePublicFont(string path) { Removed++; Loaded = false; return true; }
        public bool NotifyFontChange() => true;
    }

    [Fact]
    public void GameFontIsInstalledForTheUserOnceAndRolledBackWhenWindowsCannotUseIt()
    {
        using (var r = new DisplayRoot())
        {
            File.WriteAllBytes(r.File(MuFontInstaller.SourcePath), Font());
            Installed(r, MuFontInstaller.SourcePath);
            var fonts = new FakeFonts { Dir = r.File("fonts") };
            // A first call copies the font into Dir, registers the copy and loads it for this
            // session. A second call finds the family already available and adds nothing.
            var first = MuFontInstaller.EnsureForLaunch(r.Path, fonts);
            Assert.True(first.AddedThisCall && first.NotificationSent && first.SessionAvailable);
            Assert.Equal(first.InstalledPath, fonts.Registration);
            Assert.Equal(Font(), File.ReadAllBytes(first.InstalledPath));
            var again = MuFontInstaller.EnsureForLaunch(r.Path, fonts);
            Assert.True(again.AlreadyAvailable && !again.AddedThisCall);

            // If loading does not make the family available, the installer removes the font once,
            // clears the registration and deletes the copy, then throws.
            var broken = new FakeFonts { Dir = r.File("fonts2"), Loadable = false };
            Assert.Throws<IOException>(() => MuFontInstaller.EnsureForLaunch(r.Path, broken));
            Assert.True(broken.Registration == null && broken.Removed == 1 && Directory.GetFiles(broken.Dir).Length == 0);
            // A registration pointing elsewhere is left unchanged and the call throws.
            var foreign = new FakeFonts { Dir = r.File("fonts3"), Registration = "C:/elsewhere/arialuni.ttf" };
            Assert.Throws<IOException>(() => MuFontInstaller.EnsureForLaunch(r.Path, foreign));
            Assert.Equal("C:/elsewhere/arialuni.ttf", foreign.Registration);
        }
    }
    /// <summary>
    /// Answers every process id with one path. A null Path makes the lookup fail.
    /// </summary>
    sealed class Images : IMuProcessImageQuery
    {
        public string Path;
        public bool TryGetImagePath(int processId, out string imagePath) { imagePath = Path; return Path != null; }
    }

    [Fact]
    public void AProcessIsThisClientOnlyWhenItRunsThisRootsMainExe()
    {
        using (var r = new DisplayRoot())
        {
            // Only main.exe directly in the root is a Match. The same name in a subfolder is
            // Other, and a failed lookup is Unknown.
            Assert.Equal(MuProcessIdentityResult.Match, MuProcessIdentity.Inspect(r.Path, 7, new Images { Path = r.File("main.exe") }));
            Assert.Equal(MuProcessIdentityResult.Other, MuProcessIdentity.Inspect(r.Path, 7, new Images { Path = r.File("other/main.exe") }));
            Assert.Equal(MuProcessIdentityResult.Unknown, MuProcessIdentity.Inspect(r.Path, 7, new Images()));
        }
    }
}
