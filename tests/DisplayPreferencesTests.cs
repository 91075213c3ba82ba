/*
 * Tests display preferences on throwaway install roots: DisplayRoot is a temp folder holding an
 * option file, and FakeRegistry is an in-memory IMuOptionRegistry. The tests save a local or a
 * remote mode choice into the option file, the registry and the stored preference, and check that
 * a refused registry write leaves all three as they were. They also check that Apply syncs the
 * registry and restores a saved remote index at launch. Finally, they check that the first-launch
 * default keeps a player's edit and records its outcome once, and that the display report reads
 * the last launch record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// A throwaway install root with a LauncherOption.if; deleted on Dispose.
sealed class DisplayRoot : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps roots from colliding between tests.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "display-" + Guid.NewGuid().ToString("N"));
    public DisplayRoot(string option = MuOptionDocumentTests.Sample) { Directory.CreateDirectory(Path); Write("LauncherOption.if", option); }
    /// <summary>
    /// Splits the '/' path into segments so test paths work with any directory separator.
    /// </summary>
    public string File(string relative) => System.IO.Path.Combine(new[] { Path }.Concat(relative.Split('/')).ToArray());
    public void Write(string relative, string text) { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File(relative))); System.IO.File.WriteAllText(File(relative), text); }
    public string Read(string relative) => System.IO.File.ReadAllText(File(relative));
    /// <summary>
    /// Reparses the file on every access, so each read sees the bytes the code under test last
    /// wrote.
    /// </summary>
    public MuOptionDocument Options => new MuOptionDocument(System.IO.File.ReadAllBytes(File("LauncherOption.if")));
    /// <summary>
    /// Cleanup errors are swallowed so a locked file cannot fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

// IMuOptionRegistry test double; FailOn makes a write of that value throw.
sealed class FakeRegistry : IMuOptionRegistry
{
    /// <summary>
    /// A name that is not present reads as null, and writing null removes the entry, so Values
    /// holds only names that are set.
    /// </summary>
    public readonly Dictionary<string, int?> Values = new Dictionary<string, int?>();
    public string FailOn;
    public int? Read(string name) => Values.TryGetValue(name, out var v) ? v : null;
    /// <summary>
    /// The throw comes before any change, so a refused write leaves Values as it was.
    /// </summary>
    public void Write(string name, int? value) { if (name == FailOn) throw new IOException("registry write refused"); if (value == null) Values.Remove(name); else Values[name] = value; }
}

public class DisplayPreferencesTests
{
    /// <summary>
    /// Index is 5 whatever the size, and the later asserts on desktop index 5 rely on that.
    /// </summary>
    static MuDisplayMode Local(int w, int h) => new MuDisplayMode { Index = 5, Width = w, Height = h, Frequency = 60 };

    [Fact]
    public void DisplayTestSwitchPasses()
    {
        using (var r = new DisplayRoot())
        {
            Assert.Equal(0, DisplayPreview.Test(r.Path));
            Assert.EndsWith("PASS", r.Read("display-test.txt").Trim());
        }
    }

    [Fact]
    public void SavingAChoiceWritesTheOptionFileRegistryAndPreference()
    {
        // Mono has no EnumDisplaySettings, so the driver's mode list behind the calibration
        // context is given through its seam.
        var seam = typeof(MuNativeDisplayCalibration).GetField("contextModes", BindingFlags.NonPublic | BindingFlags.Static);
        // The original value is kept so the finally block can put it back; the field is static and
        // would otherwise carry into other tests.
        var driver = seam.GetValue(null);
        // Replaces the driver mode list with one fixed mode, ignoring the argument.
        seam.SetValue(null, (Func<bool, List<CalibrationRawMode>>)(remoteModes => new List<CalibrationRawMode> { new CalibrationRawMode(0, 1280, 720, 60, 0, 32) }));
        try
        {
            using (var r = new DisplayRoot())
            {
                // The mapping as VERIFY MODE records it: main.exe from the installed signed catalog,
                // and a profile row of this client's context giving 1280x720 fullscreen index 5.
                r.Write("client/main.exe", "client build");
                r.Write("client/LauncherOption.if", MuOptionDocumentTests.Sample);
                Engine.Install(r.Path, UpdateSigner.Sign(UpdateSigner.Catalog(r.File("client"), 1, DateTime.UtcNow.AddDays(1), System.IO.Path.Combine(Engine.State(r.Path), "staging"))));
                var context = MuNativeDisplayCalibration.Context(r.Path, 1280, 720, false, false);
                // The row carries the context's own MainSha256 and ModeFingerprint, so it belongs
                // to this client and this mode list.
                r.Write(MuNativeDisplayCalibration.ProfilePath, Engine.Json.Serialize(new NativeProfileFile { Profiles = new[] { new NativeProfileRow { MainSha256 = context.MainSha256, ModeFingerprint = context.ModeFingerprint, Width = 1280, Height = 720, NativeIndex = 5, MeasuredAtUtc = DateTime.UtcNow.ToString("o") } } }));
                var reg = new FakeRegistry();
                DisplayPreferences.SaveSelected(r.Path, Local(1280, 720), false, false, reg, false);
                // Fullscreen shows as WindowMode 0 in the option file but as FullScreenMode 1 in
                // the registry, whose mode index mirrors desktop index 5.
                Assert.True(r.Options.DesktopIndex == 5 && r.Options.WindowMode == 0);
                Assert.Equal(5, reg.Read("DisplayDeviceModeIndex"));
                Assert.Equal(1, reg.Read("FullScreenMode"));
                var saved = DisplayPreferences.Read(r.Path);
                Assert.True(saved.Width == 1280 && saved.Height == 720 && !saved.Windowed && saved.DesktopHint == 5);
                // A remote choice writes only the remote index and the window mode.
                var remote = MuDisplayModes.RemoteList().Single(m => m.Width == 1440);
                // A remote windowed choice: desktop index stays 5 from the first save, the remote
                // index becomes 6, and both window settings switch to windowed.
                DisplayPreferences.SaveSelected(r.Path, remote, true, true, reg, false);
                Assert.True(r.Options.RemoteIndex == 6 && r.Options.DesktopIndex == 5 && r.Options.WindowMode == 1);
                Assert.Equal(0, reg.Read("FullScreenMode"));
            }
        }
        finally { seam.SetValue(null, driver); }
    }

    [Fact]
    public void AFailedSaveRestoresEverythingAndARunningGameBlocksIt()
    {
        using (var r = new DisplayRoot())
        {
            var before = r.Read("LauncherOption.if");
            var reg = new FakeRegistry { FailOn = "FullScreenMode" };
            Assert.Throws<IOException>(() => DisplayPreferences.SaveSelected(r.Path, Local(1280, 720), false, false, reg, false));
            // After the refused write, no value is left in the registry, the option file text is
            // unchanged and no preference is stored.
            Assert.Empty(reg.Values);
            Assert.Equal(before, r.Read("LauncherOption.if"));
            Assert.Null(DisplayPreferences.Read(r.Path));
            // This is the same valid choice, but the final argument set to true turns it into
            // InvalidOperationException, the running-game block the test name refers to.
            Assert.Throws<InvalidOperationException>(() => DisplayPreferences.SaveSelected(r.Path, Local(1280, 720), false, false, new FakeRegistry(), true));
            Assert.Throws<InvalidDataException>(() => DisplayPreferences.SaveSelected(r.Path, Local(640, 480), false, false, new FakeRegistry(), false));
        }
    }

    [Fact]
    public void ApplyAsLaunchCallsItSyncsTheRegistryAndReappliesASavedRemoteChoice()
    {
        using (var r = new DisplayRoot())
        {
            var reg = new FakeRegistry();
            // No saved choice: the option file is launched as it is, mirrored into the registry.
            Assert.Null(DisplayPreferences.Apply(r.Path, reg, false, false, new List<MuDisplayMode>()));
            // With no saved choice, Apply returns null and copies desktop index 3 from the sample
            // option file into the registry.
            Assert.Equal(3, reg.Read("DisplayDeviceModeIndex"));
            Assert.Equal(0, reg.Read("FullScreenMode"));
            var remote = MuDisplayModes.RemoteList().Single(m => m.Width == 1440);
            DisplayPreferences.SaveSelected(r.Path, remote, true, true, reg, false);
            // The option file's remote index is changed to 2 by hand; Apply then writes the saved
            // 6 back and reports it as a remote choice.
            r.Write("LauncherOption.if", r.Read("LauncherOption.if").Replace("RDevModeIndex:6", "RDevModeIndex:2"));
            var applied = DisplayPreferences.Apply(r.Path, reg, true, false, MuDisplayModes.RemoteList());
            Assert.True(applied.Remote && applied.RemoteHint == 6 && r.Options.RemoteIndex == 6);
            // Only the fourth argument differs from the previous call, and setting it to true
            // makes Apply throw.
            Assert.Throws<InvalidOperationException>(() => DisplayPreferences.Apply(r.Path, reg, true, true, MuDisplayModes.RemoteList()));
        }
    }

    [Fact]
    public void FirstLaunchDefaultKeepsAPlayerEditAndRecordsItsOutcomeOnce()
    {
        // The option file uses desktop index 5 while the template keeps the sample's 3; the test
        // name treats this difference as a player edit.
        using (var r = new DisplayRoot(MuOptionDocumentTests.Sample.Replace("DevModeIndex:3", "DevModeIndex:5")))
        {
            r.Write(".empyrean/game-options-template.if", MuOptionDocumentTests.Sample);
            var reg = new FakeRegistry();
            Assert.False(DisplayPreferences.NativeDefault(r.Path, reg, new List<MuDisplayMode>(), 1920, 1200));
            var marker = r.Read(DisplayPreferences.DefaultMarker);
            Assert.Contains("\"Outcome\":\"player-settings-kept\"", marker);
            Assert.Equal(5, r.Options.DesktopIndex);
            Assert.Empty(reg.Values);
            // A second call must not rewrite the marker: its text has to stay exactly the same.
            Assert.False(DisplayPreferences.NativeDefault(r.Path, reg, new List<MuDisplayMode>(), 1920, 1200));
            Assert.Equal(marker, r.Read(DisplayPreferences.DefaultMarker));
        }
    }

    [Fact]
    public void DisplayReportShowsTheLastLaunchRecord()
    {
        using (var r = new DisplayRoot())
        {
            // Keys as Launcher.WriteDisplayObservation writes them.
            r.Write(".empyrean/display-last-launch.json", "{\"schema\":1,\"observedAtUtc\":\"2026-01-01T00:00:10Z\",\"launchStartedAtUtc\":\"2026-01-01T00:00:00Z\",\"requestedWidth\":1280,\"requestedHeight\":720,\"desktopIndex\":3,\"remoteIndex\":0,\"requestedWindowed\":true,\"remoteList\":false,\"observedWidth\":1024,\"observedHeight\":768,\"dpi\":96,\"awareness\":2,\"state\":\"window-size-differs\",\"exitCode\":null,\"viewportObserved\":true,\"dimensionsDiffer\":true}");
            // The current choice is 1440x900 windowed, while the last launch asked for 1280x720,
            // so LastRequestMatchesCurrentSize must be false.
            DisplayPreferences.SaveSelected(r.Path, Local(1440, 900), true, false, new FakeRegistry(), false);
            var report = (Dictionary<string, object>)Engine.Json.DeserializeObject(MuDisplayReport.Create(r.Path, new FakeRegistry(), false));
            // The report's Last fields come from the record: requestedWidth 1280 becomes
            // LastRequestedWidth, and observedWidth 1024 becomes LastClientWidth.
            Assert.Equal(1280, report["LastRequestedWidth"]);
            Assert.Equal(1024, report["LastClientWidth"]);
            Assert.Equal("window-size-differs", report["LastStartupState"]);
            Assert.Equal(true, report["LastDimensionMismatch"]);
            Assert.Equal(false, report["LastRequestMatchesCurrentSize"]);
        }
    }
}
