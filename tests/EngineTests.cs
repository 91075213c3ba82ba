/*
 * Exercises the update engine against a temporary client root. Each test writes source files and
 * turns them into a signed catalog whose payloads land in the engine's staging folder. It then
 * installs, prepares, recovers or verifies against Root. Root and Staging both derive from the
 * per-instance temp dir, which Dispose deletes, so every test starts from nothing. HashReads is
 * reset before a measured step and read after it, which is why the assembly runs tests one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Engine.HashReads is one process-wide counter, so no other test may hash while these count.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the fresh GUID gives each test its own tree
    /// and Dispose removes only that tree.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "EngineTests-" + Guid.NewGuid().ToString("N"));
    string Root => Path.Combine(dir, "client");
    /// <summary>
    /// Catalog passes this folder as the payload destination, so installs read payloads from where
    /// the signer wrote them.
    /// </summary>
    string Staging => Path.Combine(Engine.State(Root), "staging");
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    // Signs a catalog of the given client files through the stand-in; payloads go to staging.
    string Catalog(long version, Dictionary<string, string> files, params string[] remove)
    {
        // Each catalog gets its own source folder, so files from an earlier version never leak
        // into a later one. The parent folder is created first because keys such as Data/b.txt
        // need Data to exist.
        var src = Path.Combine(dir, "src" + Guid.NewGuid().ToString("N"));
        foreach (var f in files) { var p = Path.Combine(src, f.Key); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, f.Value); }
        // Expiry is one day ahead, so the catalog stays valid for the test. The remove paths are
        // the ones the new version asks the engine to delete, as ManagedDeleteRefusesModifiedFile
        // uses.
        return UpdateSigner.Sign(UpdateSigner.Catalog(src, version, DateTime.UtcNow.AddDays(1), Staging, remove));
    }
    /// <summary>
    /// Resolves a catalog path under Root with Engine.Safe before reading it.
    /// </summary>
    string Read(string path) => File.ReadAllText(Engine.Safe(Root, path));
    /// <summary>
    /// Blocks on the async Prepare with no cancellation and an empty progress callback. The tests
    /// expect an empty list when the tree already matches the catalog, and one entry for each file
    /// that needs work.
    /// </summary>
    List<Payload> Prepare(string json, bool repair = false) => Engine.Prepare(Root, json, CancellationToken.None, (s, v) => { }, repair).GetAwaiter().GetResult();

    [Fact]
    public void InstallThenUpdate()
    {
        var v1 = Catalog(1, new Dictionary<string, string> { { "a.txt", "a1" }, { "Data/b.txt", "b1" } });
        Engine.Install(Root, v1);
        // v2 changes a.txt and its size, keeps b.txt as is and adds new.txt, so one install covers
        // replace, keep and add.
        var v2 = Catalog(2, new Dictionary<string, string> { { "a.txt", "a2, longer" }, { "Data/b.txt", "b1" }, { "new.txt", "n" } });
        Engine.Install(Root, v2);
        Assert.Equal(new[] { "a2, longer", "b1", "n" }, new[] { Read("a.txt"), Read("Data/b.txt"), Read("new.txt") });
        Assert.Equal(2, Engine.Version(Root));
        Assert.Equal(v2, File.ReadAllText(Path.Combine(Engine.State(Root), "installed.json")));
        // Previous reads back the installed catalog, here v2 with its three files.
        Assert.Equal(3, Engine.Previous(Root).files.Length);
        // Installing v1 over v2 must throw, so the installed version never moves backward.
        Assert.ThrowsAny<Exception>(() => Engine.Install(Root, v1));
    }

    [Fact]
    public void LockedFileStopsInstallAndRecoverRollsBack()
    {
        Engine.Install(Root, Catalog(1, new Dictionary<string, string> { { "a.txt", "a1" }, { "b.txt", "b1" } }));
        var v2 = Catalog(2, new Dictionary<string, string> { { "a.txt", "a2, longer" }, { "b.txt", "b2, longer" } });
        // Holding b.txt with FileShare.None makes the install fail after a.txt has already been
        // replaced, as the next assert shows.
        using (File.Open(Engine.Safe(Root, "b.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.ThrowsAny<IOException>(() => Engine.Install(Root, v2));
        Assert.Equal("a2, longer", Read("a.txt"));
        // Recover must put back both version-1 contents and the version number. Once the lock is
        // gone, the same v2 then installs normally.
        Engine.Recover(Root);
        Assert.Equal(new[] { "a1", "b1" }, new[] { Read("a.txt"), Read("b.txt") });
        Assert.Equal(1, Engine.Version(Root));
        Engine.Install(Root, v2);
        Assert.Equal("b2, longer", Read("b.txt"));
    }

    [Fact]
    public void ManagedDeleteRefusesModifiedFile()
    {
        Engine.Install(Root, Catalog(1, new Dictionary<string, string> { { "a.txt", "a" }, { "obsolete.dat", "old" } }));
        var v2 = Catalog(2, new Dictionary<string, string> { { "a.txt", "a" } }, "obsolete.dat");
        // After this edit the file's content no longer matches what v1 recorded. The delete must
        // be refused with InvalidDataException, and both the file and the version stay as they
        // were.
        File.WriteAllText(Engine.Safe(Root, "obsolete.dat"), "user modified");
        Assert.ThrowsAny<InvalidDataException>(() => Engine.Install(Root, v2));
        Assert.Equal("user modified", Read("obsolete.dat"));
        Assert.Equal(1, Engine.Version(Root));
        // Restoring the recorded text lets the same v2 remove the file.
        File.WriteAllText(Engine.Safe(Root, "obsolete.dat"), "old");
        Engine.Install(Root, v2);
        Assert.False(File.Exists(Engine.Safe(Root, "obsolete.dat")));
    }

    [Theory]
    [InlineData("LauncherOption.if")]
    [InlineData("Data/Sound/Option.ini")]
    public void CatalogRemovalLeavesUserOwnedFile(string path)
    {
        // The option file is first a catalog entry, then v2 lists it for removal. Whether at the
        // root or in a subfolder, it must survive while the install still completes at version 2.
        Engine.Install(Root, Catalog(1, new Dictionary<string, string> { { "a.txt", "a" }, { path, "DevModeIndex:1\r\nRDevModeIndex:0\r\nWindowMode:1\r\nID:\r\nVolume:5\r\n" } }));
        Engine.Install(Root, Catalog(2, new Dictionary<string, string> { { "a.txt", "a2" } }, path));
        Assert.True(File.Exists(Engine.Safe(Root, path)));
        Assert.Equal(2, Engine.Version(Root));
    }

    [Fact]
    public void WarmCacheReadsNothingAndRepairHashesEverything()
    {
        var v1 = Catalog(1, new Dictionary<string, string> { { "a.txt", "a" }, { "b.txt", "b" } });
        Engine.Install(Root, v1);
        // The signed head points at v1 with version 1. The final assert shows that
        // CachedInstallReady depends on verified-files.json in the state folder.
        var head = Engine.VerifyHead(UpdateSigner.Sign(UpdateSigner.Head(v1, 1, DateTime.UtcNow.AddDays(1))), 1);
        Assert.True(Engine.CachedInstallReady(Root, head));
        // Both client files are held open exclusively, so any attempt to hash them fails with
        // IOException.
        var locks = new[] { "a.txt", "b.txt" }.Select(p => File.Open(Engine.Safe(Root, p), FileMode.Open, FileAccess.Read, FileShare.None)).ToList();
        try
        {
            // While the files are locked, plain Prepare and a re-install of v1 must succeed and
            // leave HashReads at 0, so the warm cache read no content. Repair mode must hash, and
            // so it hits the lock.
            Engine.HashReads = 0;
            Assert.Empty(Prepare(v1));
            Engine.Install(Root, v1);
            Assert.Equal(0, Engine.HashReads);
            Assert.ThrowsAny<IOException>(() => Prepare(v1, true));
        }
        finally { locks.ForEach(l => l.Dispose()); }
        // Once unlocked, repair hashes each of the two files once, so HashReads ends at 2.
        Engine.HashReads = 0;
        Assert.Empty(Prepare(v1, true));
        Assert.Equal(2, Engine.HashReads);
        File.Delete(Path.Combine(Engine.State(Root), "verified-files.json"));
        Assert.False(Engine.CachedInstallReady(Root, head));
    }

    [Fact]
    public void RepairFindsDamageThatTheCacheHides()
    {
        var v1 = Catalog(1, new Dictionary<string, string> { { "a.txt", "a" }, { "b.txt", "b" } });
        Engine.Install(Root, v1);
        // Same size and write time (a whole second, which every file system keeps, stamped by the
        // first check): only hashing the content shows the damage.
        var b = Engine.Safe(Root, "b.txt"); var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(b, written);
        Assert.Empty(Prepare(v1));
        // "B" has the same one-byte length as "b", and resetting the time makes size and time
        // match again. Plain Prepare therefore still reports nothing, while repair returns b.txt.
        File.WriteAllText(b, "B");
        File.SetLastWriteTimeUtc(b, written);
        Assert.Empty(Prepare(v1));
        Assert.Equal("b.txt", Assert.Single(Prepare(v1, true)).path);
    }

    [Fact]
    public void OptionFileKeepsPlayerDisplayChoicesAcrossUpdates()
    {
        var v1 = Catalog(1, new Dictionary<string, string> { { "LauncherOption.if", "DevModeIndex:1\r\nRDevModeIndex:0\r\nWindowMode:1\r\nID:\r\nVolume:5\r\n" } });
        Engine.Install(Root, v1);
        // The player changes the display index, window mode and ID. Prepare against v1 still
        // reports nothing, so those lines do not count as damage.
        File.WriteAllText(Engine.Safe(Root, "LauncherOption.if"), "DevModeIndex:3\r\nRDevModeIndex:0\r\nWindowMode:0\r\nID:player1\r\nVolume:5\r\n");
        Assert.Empty(Prepare(v1));
        var v2 = Catalog(2, new Dictionary<string, string> { { "LauncherOption.if", "DevModeIndex:1\r\nRDevModeIndex:0\r\nWindowMode:1\r\nID:\r\nVolume:7\r\n" } });
        // v2 differs from v1 only in Volume, so the option file is the one payload. After install
        // the player's DevModeIndex, WindowMode and ID remain, Volume takes v2's 7, and a later
        // Prepare finds the file matching.
        Assert.Single(Prepare(v2));
        Engine.Install(Root, v2);
        Assert.Equal("DevModeIndex:3\r\nRDevModeIndex:0\r\nWindowMode:0\r\nID:player1\r\nVolume:7\r\n", Read("LauncherOption.if"));
        Assert.Empty(Prepare(v2));
    }

    [Theory]
    [InlineData(null, -1)]                          // expired
    [InlineData("Data/../../x", 60)]                // traversal
    [InlineData(".empyrean/installed.json", 60)]    // launcher state
    [InlineData("DATA/A.TXT", 60)]                  // duplicate, by case
    public void VerifyRefuses(string extraPath, int minutesValid)
    {
        // The engine only verifies here, so no payload bytes exist. Each entry is just a
        // 64-character hash with size 1.
        var files = new[] { new Payload { path = "Data/a.txt", sha256 = new string('a', 64), size = 1 } };
        // sign appends one entry with path p, or none when p is null, and sets expiry that many
        // minutes from now. So null with -1 gives a catalog that expired a minute ago.
        Func<string, int, string> sign = (p, minutes) => UpdateSigner.Sign(new Manifest { schema = 1, version = 2, expires = UpdateSigner.Expires(DateTime.UtcNow.AddMinutes(minutes)), files = files.Concat(p == null ? new Payload[0] : new[] { new Payload { path = p, sha256 = files[0].sha256, size = 1 } }).ToArray() });
        // The base catalog must pass at version 2, so each refusal below comes from the extra
        // entry or the expiry alone.
        Engine.Verify(sign(null, 60), 2);
        Assert.Throws<InvalidDataException>(() => Engine.Verify(sign(extraPath, minutesValid)));
    }
}
