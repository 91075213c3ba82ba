using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

// Client-side account ids:
//   - The list of typed account names, stored in LOCALAPPDATA\EmpyreanMU\saved-accounts.json as
//     {"accounts":["Seraph","OtherOne"],"selected":"Seraph"} - names only, never a password or
//     session value - and written through a temp file, then File.Replace.
//   - Hostile on load: any entry that is not 1..10 ASCII letters or digits (no space or symbol)
//     is dropped, duplicates are dropped ignoring case (the first spelling wins, the rest are
//     removed), capped at Max.  A file over 16 KB is not read and loads as an empty list.
//   - Add appends and selects an entry; Remove forgets it; Selected never names an account the
//     list no longer holds, so deleting a name cannot leave a dangling highlight.

public sealed class SavedAccountStore
{
    /// <summary>
    /// Shared cap: Load and Save trim to it with Take, and Add refuses a new name once the list
    /// holds this many.
    /// </summary>
    public const int Max = 8;

    // 1..10 ASCII letters or digits: empty is never a valid account.
    private static readonly Regex Name = new Regex(
        "^[A-Za-z0-9]{1,10}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A null string is rejected here instead of reaching the regex.
    /// </summary>
    public static bool Valid(string s) => s != null && Name.IsMatch(s);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EmpyreanMU", "saved-accounts.json");

    public List<string> accounts = new List<string>();
    public string selected;

    public static SavedAccountStore Load(string path)
    {
        try
        {
            // The size is checked before any read, so an oversized file is never loaded into
            // memory.
            if (!File.Exists(path) ||
                new FileInfo(path).Length > 16 * 1024) return new SavedAccountStore();

            var s = Engine.Json.Deserialize<SavedAccountStore>(File.ReadAllText(path)) ??
                    new SavedAccountStore();
            // Order matters: invalid entries are filtered first so they take no slot, Distinct
            // keeps the first spelling of a name, and only then is the list cut to Max.
            s.accounts = (s.accounts ?? new List<string>())
                .Where(Valid)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(Max)
                .ToList();
            // The match ignores case, so a selection stored as "seraph" still stands against
            // "Seraph". A null or missing selection never matches and stays null.
            if (!s.accounts.Any(a => a.Equals(s.selected, StringComparison.OrdinalIgnoreCase)))
                s.selected = null;
            return s;
        }
        catch
        {
            // Corrupt, unreadable or oversized: recover to an empty list.  The next save
            // rewrites the file whole, so a bad one heals itself.
            return new SavedAccountStore();
        }
    }

    public void Save(string path)
    {
        // The folder under LocalApplicationData may not exist on first run.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Only the two known fields are copied, so unknown fields from a loaded file are never
        // written back. Invalid names are filtered here as well.
        var clean = new SavedAccountStore {
            accounts = accounts.Where(Valid).Take(Max).ToList(),
            selected = Valid(selected) ? selected : null,
        };
        // The full text goes to a side file first, so a failed write leaves the old file
        // untouched.
        string tmp = path + ".new";
        File.WriteAllText(tmp, Engine.Json.Serialize(clean));
        // File.Replace needs an existing destination, so the first save moves the temp file into
        // place.
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    // Null when the name is usable and is now selected; the reason when it is not.  Adding an
    // existing name (any case) selects its stored spelling instead of adding a second copy.
    public string Add(string name)
    {
        // Surrounding spaces are trimmed, so " Seraph " is accepted as "Seraph". Null becomes
        // empty and is then refused.
        name = (name ?? "").Trim();
        if (!Valid(name)) return "Use 1-10 letters or digits.";
        var dup = accounts.FirstOrDefault(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (dup != null) { selected = dup; return null; }
        // This is checked after the duplicate test, so a full list can still re-select a name it
        // already holds.
        if (accounts.Count >= SavedAccountStore.Max)
            return "Up to " + SavedAccountStore.Max + " accounts.";
        accounts.Add(name);
        selected = name;
        return null;
    }

    public void Remove(string name)
    {
        // Every case variant is removed, matching how Add and Load treat duplicates.
        accounts.RemoveAll(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Clearing the selection keeps it pointing only at a name still in the list.
        if (name.Equals(selected, StringComparison.OrdinalIgnoreCase)) selected = null;
    }

    // Self-tests: PASS/FAIL lines into saved-accounts-test.txt, returns 0 only on all-pass.
    public static int Test(string dir, string sampleOptionFile)
    {
        var log = new List<string>();
        bool ok = true;
        // ok stays false after any single failure, and every check is still logged.
        Action<bool, string> check = (c, m) => { log.Add((c ? "PASS " : "FAIL ") + m); ok &= c; };
        Directory.CreateDirectory(dir);
        string p = Path.Combine(dir, "saved-accounts.json");
        // Deleting the file first makes the first Load exercise the missing-file path.
        if (File.Exists(p)) File.Delete(p);

        var s = SavedAccountStore.Load(p);
        check(s.accounts.Count == 0, "empty store loads");

        check(s.Add("Seraph") == null && s.Add("darklord7") == null && s.selected == "darklord7",
              "add selects newest");
        check(s.Add("bad name!") != null && s.Add("ElevenChars") != null && s.Add("") != null,
              "invalid names refused (space/symbol, >10, empty)");
        check(s.Add("seraph") == null && s.accounts.Count == 2 && s.selected == "Seraph",
              "duplicate (any case) re-selects, no copy");
        // Ten adds are attempted but only six fit (2 + 6 = 8), which exercises the Max refusal.
        for (int i = 0; i < 10; i++) s.Add("alt" + i);
        check(s.accounts.Count == SavedAccountStore.Max, "max " + SavedAccountStore.Max);

        s.Save(p);
        string written = File.ReadAllText(p);
        var back = SavedAccountStore.Load(p);
        check(back.accounts.SequenceEqual(s.accounts) && back.selected == s.selected,
              "save/load round trip");
        // A loose case-insensitive scan: any credential-like word in the written JSON fails the
        // check.
        check(!Regex.IsMatch(written, "(?i)pass|pwd|secret|token"),
              "file holds names only: " + written.Length + " bytes");

        // Tampered file: valid entries survive, bad ones and unknown fields do not.
        File.WriteAllText(p,
            "{\"accounts\":[\"ok1\",\"x y\",\"waytoolongname\",\"OK1\"],\"selected\":\"x y\",\"password\":\"hunter2\"}");
        // Expected result: "ok1" kept, "OK1" dropped as a case duplicate, "x y" and
        // "waytoolongname" invalid, so one entry. The selection "x y" is not in the list, so it
        // becomes null.
        var t = SavedAccountStore.Load(p);
        check(t.accounts.Count == 1 && t.selected == null,
              "tampered file: invalid names, duplicates and extra fields dropped");
        // Save writes only accounts and selected, so the extra "password" field does not survive.
        t.Save(p);
        check(!File.ReadAllText(p).Contains("hunter2"), "re-save drops unknown fields");

        back.Remove("Seraph");
        check(!back.accounts.Contains("Seraph") && back.selected != "Seraph" ||
              back.selected == null, "remove");

        // The option-file write: WithAccountId must leave the canonical form unchanged, so the
        // updater still accepts a player's file and nothing is re-downloaded.
        if (sampleOptionFile != null && File.Exists(sampleOptionFile))
        {
            byte[] raw = File.ReadAllBytes(sampleOptionFile);
            var doc = new MuOptionDocument(raw);
            var withId = new MuOptionDocument(doc.WithAccountId("darklord7"));
            check(withId.AccountId == "darklord7", "ID: line written");
            check(withId.DesktopIndex == doc.DesktopIndex && withId.RemoteIndex == doc.RemoteIndex &&
                  withId.WindowMode == doc.WindowMode, "display lines unchanged");
            check(withId.Canonical() == doc.Canonical(),
                  "canonical form unchanged (updater still accepts the file, no re-download)");
            check(new MuOptionDocument(doc.WithAccountId("")).AccountId == "", "clear ID");
            bool refused = false;
            try { doc.WithAccountId("bad id!"); }
            catch (ArgumentException) { refused = true; }
            check(refused, "invalid ID refused");
        }
        else log.Add("SKIP option-file checks (no sample)");

        File.WriteAllLines(Path.Combine(dir, "saved-accounts-test.txt"), log);
        // 0 only when every check passed, usable as a process exit code.
        return ok ? 0 : 1;
    }
}
