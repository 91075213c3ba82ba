using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// The updater core: signed catalogs and release heads, path guards, the journalled install with
/// rollback, the verified-files cache, and the small helpers the launcher shares.
/// </summary>
public static class Engine
{
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    public static int HashReads;

    const string Site = "https://empyreanmu.example";
    // Public half of the update signing key (RSA 2048, SHA-256, PKCS#1 v1.5). Catalogs and release
    // heads are signed over the UTF-8 bytes of their JSON.
    const string PublicKey = "<RSAKeyValue><Modulus>szOfXuilqdC+7RuZup3kxvbROlDAKbokJ7/645WWG/DNAIo+H1Gn/AIh0TI6U4/9uCmn8rkLUz8XuwhZ5YSF/xZW+7JpkVbzkmreMBsYXrqMumpfizb3imisoCjUhlFQQ8NVzcITFoCWZkser5bTaGpNFtn0j9nI1uNZFso6jPe6n5NQwuvrVsdngxQhu4KC5JX39O+ANZcorvkZf/H6ofcmUeHAbsYXDEZGgzVMhtGR2zbSsJtnkOHyo2yWM8VV0v1mOYSLbgM/b9hiBhjjKZvtcCvdamMpYpzfGBjjWGXXz4c7rxYJNHvWln89wfapurIlgQzwYiHjWdcVcFysTw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    static readonly HashSet<string> Devices = new HashSet<string>(new[] { "CON", "PRN", "AUX", "NUL" }.Concat(Enumerable.Range(1, 9).SelectMany(i => new[] { "COM" + i, "LPT" + i })), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Checks a '/'-separated relative path by explicit string rules (the same on every platform)
    /// and returns the absolute path under root. Catalog paths (local false) may not reach into the
    /// launcher's own .empyrean folder; launcher-local access (local true) may.
    /// </summary>
    public static string Safe(string root, string relative, bool local = false)
    {
        var full = Path.GetFullPath(root);
        foreach (var part in Parts(relative, local)) full = Path.Combine(full, part);
        return full;
    }
    static string[] Parts(string relative, bool local)
    {
        if (string.IsNullOrEmpty(relative)) throw new InvalidDataException("Empty path.");
        if (relative.Any(c => c < 32 || "\\:*?\"<>|".IndexOf(c) >= 0)) throw new InvalidDataException("Unsafe path: " + relative);
        var parts = relative.Split('/');
        foreach (var p in parts)
        {
            // Covers rooted paths and "//", ".", ".." and Windows' silent trimming of a trailing dot or space.
            if (p.Length == 0 || p.EndsWith(".") || p.EndsWith(" ")) throw new InvalidDataException("Unsafe path: " + relative);
            if (Devices.Contains(p.Split('.')[0].TrimEnd(' '))) throw new InvalidDataException("Reserved device name: " + relative);
        }
        if (!local && string.Equals(parts[0], ".empyrean", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Catalog path reaches launcher state: " + relative);
        return parts;
    }

    public static string State(string root) { var s = Path.Combine(Path.GetFullPath(root), ".empyrean"); Directory.CreateDirectory(s); return s; }
    public static long Version(string root) { var p = Path.Combine(State(root), "version"); return File.Exists(p) ? long.Parse(File.ReadAllText(p).Trim(), CultureInfo.InvariantCulture) : 0; }
    /// <summary>The last installed catalog, re-verified without expiry or floor; null when none is recorded.</summary>
    public static Manifest Previous(string root) { var p = Path.Combine(State(root), "installed.json"); return File.Exists(p) ? Verify(File.ReadAllText(p), 0, false) : null; }
    public static string Hash(string path) { using (var fs = File.OpenRead(path)) using (var sha = SHA256.Create()) { Interlocked.Increment(ref HashReads); return Hex(sha.ComputeHash(fs)); } }
    public static string Digest(string text) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(new UTF8Encoding(false).GetBytes(text))); }
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    public static void Atomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)); var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var bytes = new UTF8Encoding(false).GetBytes(text); output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
        catch { if (File.Exists(tmp)) File.Delete(tmp); throw; }
    }

    /// <summary>Checks the envelope's signature over the decoded payload bytes and only then returns the JSON text.</summary>
    static string Open(string json)
    {
        var e = Json.Deserialize<Envelope>(json);
        if (e == null || e.payload == null || e.signature == null) throw new InvalidDataException("Unsigned update data.");
        var data = Convert.FromBase64String(e.payload); var signature = Convert.FromBase64String(e.signature);
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(PublicKey);
            if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("Update signature is invalid.");
        }
        return new UTF8Encoding(false, true).GetString(data);
    }
    static void Check(int schema, string expires, long version, long minimumVersion, bool enforceExpiry)
    {
        if (schema != 1 || expires == null) throw new InvalidDataException("Unsupported update data.");
        var until = DateTime.Parse(expires, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        if (enforceExpiry && until <= DateTime.UtcNow) throw new InvalidDataException("Signed update data has expired.");
        if (version < minimumVersion) throw new InvalidDataException("Signed update data is older than the installed version.");
    }
    static bool Sha(string s) { return s != null && s.Length == 64 && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }

    public static Manifest Verify(string json, long minimumVersion = 0, bool enforceExpiry = true)
    {
        var m = Json.Deserialize<Manifest>(Open(json));
        if (m == null || m.files == null) throw new InvalidDataException("Unsupported update catalog.");
        Check(m.schema, m.expires, m.version, minimumVersion, enforceExpiry);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.files)
        {
            if (f == null || !Sha(f.sha256) || f.size < 0) throw new InvalidDataException("Malformed catalog entry.");
            Parts(f.path, false); if (!seen.Add(f.path)) throw new InvalidDataException("Duplicate catalog path: " + f.path);
        }
        foreach (var p in m.remove ?? new string[0]) { Parts(p, false); if (!seen.Add(p)) throw new InvalidDataException("Duplicate catalog path: " + p); }
        return m;
    }
    public static ReleaseHead VerifyHead(string json, long minimumVersion)
    {
        var h = Json.Deserialize<ReleaseHead>(Open(json));
        if (h == null || !Sha(h.manifestSha256)) throw new InvalidDataException("Unsupported release notice.");
        Check(h.schema, h.expires, h.version, minimumVersion, true);
        return h;
    }

    /// <summary>
    /// Installs a verified catalog from State/staging/&lt;sha256&gt;. Everything that can refuse the
    /// install (staged size and hash, a managed delete of a modified file) is checked before the
    /// first change; each change is journalled with a backup under State/rollback so Recover can
    /// undo an interrupted install.
    /// </summary>
    public static void Install(string root, string json)
    {
        var m = Verify(json, Version(root), false); var state = State(root);
        if (File.Exists(Path.Combine(state, "journal.json"))) Recover(root);
        var cache = Cache(root); var prev = Previous(root);
        var staging = Path.Combine(state, "staging"); var work = new List<Payload>(); var removals = new List<string>();
        foreach (var f in m.files)
        {
            var target = Safe(root, f.path);
            if (GameOptions.Target(f.path) ? GameOptions.Accept(root, f, cache) : Cached(target, f, cache)) continue;
            if (!GameOptions.Target(f.path) && File.Exists(target) && new FileInfo(target).Length == f.size && Stamped(cache, f.path, target) == f.sha256) continue;
            var staged = Path.Combine(staging, f.sha256);
            if (!File.Exists(staged) || new FileInfo(staged).Length != f.size || Hash(staged) != f.sha256) throw new InvalidDataException("Staged update file is missing or damaged: " + f.path);
            work.Add(f);
        }
        // Only files the previous signed catalog managed are deleted, and only while unchanged; the
        // player's own option files are never deleted.
        foreach (var p in m.remove ?? new string[0])
        {
            var target = Safe(root, p); var old = prev == null ? null : prev.files.FirstOrDefault(x => string.Equals(x.path, p, StringComparison.OrdinalIgnoreCase));
            if (!File.Exists(target) || old == null || GameOptions.Target(p) || string.Equals(p, SoundPreferences.LocalPath, StringComparison.OrdinalIgnoreCase)) continue;
            if (!Cached(target, old, cache) && Hash(target) != old.sha256) throw new InvalidDataException("A file the update would delete was modified; it was left in place: " + p);
            removals.Add(p);
        }
        var installed = Path.Combine(state, "installed.json"); var version = Path.Combine(state, "version"); var rollback = Path.Combine(state, "rollback");
        if (Directory.Exists(rollback)) Directory.Delete(rollback, true);
        var journal = new Journal { state = "applying", priorManifest = File.Exists(installed) ? File.ReadAllText(installed) : null, priorVersion = File.Exists(version) ? File.ReadAllText(version) : null };
        journal.operations.AddRange(work.Select(f => f.path).Concat(removals).Select(p => new Operation { path = p, existed = File.Exists(Safe(root, p)) }));
        var journalPath = Path.Combine(state, "journal.json"); Atomic(journalPath, Json.Serialize(journal));
        foreach (var op in journal.operations)
        {
            var target = Safe(root, op.path); var f = work.FirstOrDefault(x => x.path == op.path);
            // The backup is a copy, which opens the target, so a file held by another process stops the
            // install here (a rename would pass a lock on some platforms).
            if (op.existed) { var saved = Safe(rollback, op.path); Directory.CreateDirectory(Path.GetDirectoryName(saved)); File.Copy(target, saved + ".tmp", true); File.Move(saved + ".tmp", saved); }
            if (f == null) File.Delete(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)); var tmp = target + ".empyrean-new"; var staged = Path.Combine(staging, f.sha256);
                if (GameOptions.Target(f.path)) { if (File.Exists(tmp)) File.Delete(tmp); GameOptions.StageInstall(root, f, staged, tmp); } else File.Copy(staged, tmp, true);
                if (File.Exists(target)) File.Replace(tmp, target, null); else File.Move(tmp, target);
                var fi = new FileInfo(target); cache[f.path] = new Stamp { hash = f.sha256, size = fi.Length, ticks = fi.LastWriteTimeUtc.Ticks, optionTemplate = GameOptions.Target(f.path) ? f.sha256 : null };
            }
            op.done = true;
        }
        journal.metadataSaved = true; Atomic(journalPath, Json.Serialize(journal));
        // The catalog is saved before the version, as the exact signed text, so Digest matches the head.
        Atomic(installed, json); Atomic(version, m.version.ToString(CultureInfo.InvariantCulture));
        foreach (var p in removals) cache.Remove(p);
        SaveCache(root, cache);
        File.Delete(journalPath); if (Directory.Exists(rollback)) Directory.Delete(rollback, true);
        foreach (var f in work) File.Delete(Path.Combine(staging, f.sha256));
    }
    /// <summary>Rolls back an interrupted install recorded in State/journal.json from State/rollback.</summary>
    public static void Recover(string root)
    {
        var state = State(root); var journalPath = Path.Combine(state, "journal.json"); var rollback = Path.Combine(state, "rollback");
        if (!File.Exists(journalPath)) return;
        var journal = Json.Deserialize<Journal>(File.ReadAllText(journalPath));
        if (journal != null && journal.state == "applying")
        {
            var cache = Cache(root);
            foreach (var op in journal.operations ?? new List<Operation>())
            {
                var target = Safe(root, op.path); var saved = Safe(rollback, op.path);
                // An operation is undone whether or not it was marked done: the backup is the old file.
                if (op.existed) { if (File.Exists(saved)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(saved, target, true); } }
                else if (File.Exists(target)) File.Delete(target);
                cache.Remove(op.path);
            }
            if (journal.metadataSaved)
            {
                Restore(Path.Combine(state, "installed.json"), journal.priorManifest);
                Restore(Path.Combine(state, "version"), journal.priorVersion);
            }
            SaveCache(root, cache);
        }
        File.Delete(journalPath);
        if (Directory.Exists(rollback)) Directory.Delete(rollback, true);
    }
    static void Restore(string path, string text) { if (text == null) { if (File.Exists(path)) File.Delete(path); } else Atomic(path, text); }

    /// <summary>State/verified-files.json: manifest path to the size, write time and content hash last seen.</summary>
    public static Dictionary<string, Stamp> Cache(string root)
    {
        var p = Path.Combine(State(root), "verified-files.json");
        try { if (File.Exists(p)) return Json.Deserialize<Dictionary<string, Stamp>>(File.ReadAllText(p)) ?? new Dictionary<string, Stamp>(); } catch { }
        return new Dictionary<string, Stamp>();
    }
    static void SaveCache(string root, Dictionary<string, Stamp> cache) { Atomic(Path.Combine(State(root), "verified-files.json"), Json.Serialize(cache)); }
    /// <summary>True when the stamp for this entry still matches the file's size and write time; reads no content.</summary>
    public static bool Cached(string target, Payload entry, Dictionary<string, Stamp> cache)
    {
        Stamp s; var fi = new FileInfo(target);
        return cache != null && cache.TryGetValue(entry.path, out s) && s != null && fi.Exists && s.hash == entry.sha256 && s.size == entry.size && fi.Length == entry.size && s.ticks == fi.LastWriteTimeUtc.Ticks;
    }
    // Records what a hash found, taking the size and write time before the read so a concurrent
    // change leaves a stale stamp rather than a false one.
    static string Stamped(Dictionary<string, Stamp> cache, string path, string target) { var fi = new FileInfo(target); var s = new Stamp { size = fi.Length, ticks = fi.LastWriteTimeUtc.Ticks, hash = Hash(target) }; cache[path] = s; return s.hash; }
    /// <summary>Up to date without reading content: the installed catalog is the head's and every file is stamped.</summary>
    public static bool CachedInstallReady(string root, ReleaseHead head)
    {
        try
        {
            var state = State(root); var installed = Path.Combine(state, "installed.json");
            if (head == null || !File.Exists(installed) || !File.Exists(Path.Combine(state, "verified-files.json"))) return false;
            var text = File.ReadAllText(installed);
            if (Digest(text) != head.manifestSha256 || Version(root) != head.version) return false;
            var m = Verify(text, 0, false); var cache = Cache(root);
            return m.files.All(f => GameOptions.Target(f.path) ? GameOptions.Accept(root, f, cache) : Cached(Safe(root, f.path), f, cache));
        }
        catch { return false; }
    }
    /// <summary>
    /// Plans an install: the catalog's files whose content differs. A warm cache reads nothing; an
    /// unstamped file is hashed and stamped; repair ignores the cache and hashes every file, so a
    /// file that cannot be read fails the repair.
    /// </summary>
    public static Task<List<Payload>> Prepare(string root, string json, CancellationToken token, Action<string, double> progress, bool repair = false)
    {
        return Task.Run(() =>
        {
            var m = Verify(json, Version(root), false); var cache = Cache(root); var changes = new List<Payload>(); var hashed = false;
            for (var i = 0; i < m.files.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                var f = m.files[i]; var target = Safe(root, f.path);
                if (progress != null) progress("Checking " + f.path, (double)i / m.files.Length);
                if (GameOptions.Target(f.path)) { if (!GameOptions.Accept(root, f, repair ? null : cache)) changes.Add(f); continue; }
                if (!repair && Cached(target, f, cache)) continue;
                var fi = new FileInfo(target);
                if (!fi.Exists || fi.Length != f.size) { changes.Add(f); continue; }
                hashed = true; if (Stamped(cache, f.path, target) != f.sha256) changes.Add(f);
            }
            if (hashed) SaveCache(root, cache);
            if (progress != null) progress("Checked " + m.files.Length + " files", 1);
            return changes;
        }, token);
    }

    /// <summary>True when an MU client started from this install root's main.exe is running.</summary>
    public static bool Running(string root)
    {
        foreach (var p in Process.GetProcessesByName("main")) using (p) if (MuProcessIdentity.Inspect(root, p.Id, null) == MuProcessIdentityResult.Match) return true;
        return false;
    }
    public static void Link(string path) { using (Process.Start(new ProcessStartInfo(Site + path) { UseShellExecute = true })) { } }
}
