// Stand-in for the update server, which cannot be had: writes the signed fixture folder that
// `EmpyreanLauncher.exe --integration <folder>` (Integration.Run) reads, from small client trees.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class Fixtures
{
    /// <summary>valid, expired, traversal, duplicate, tampered, head, headexpired, update and delete .json plus payload/.</summary>
    public static void Write(string outFolder)
    {
        Directory.CreateDirectory(outFolder); var payload = Path.Combine(outFolder, "payload");
        var until = DateTime.UtcNow.AddDays(30); var past = DateTime.UtcNow.AddDays(-1);
        var v1 = new Dictionary<string, string> { { "Data/Interface/Login.ozj", "login screen v1" }, { "Data/Local/Lang.template", "lang=en\nversion=1\n" }, { "main.exe", "MZ stand-in client" } };
        // The update changes Login.ozj before Lang.template (ordinal order) so a lock on the language
        // file stops the install partway; it adds the launcher's self-update payload and obsolete.dat.
        var v2 = new Dictionary<string, string> { { "Data/Interface/Login.ozj", "login screen v2, updated" }, { "Data/Local/Lang.template", "lang=en\nversion=2\nnews=on\n" }, { "main.exe", "MZ stand-in client" }, { "EmpyreanLauncher.exe", "MZ stand-in launcher v2" }, { "obsolete.dat", "old" } };
        var valid = UpdateSigner.Catalog(Tree(v1), 1, until, payload);
        var validText = UpdateSigner.Sign(valid);
        Save(outFolder, "valid", validText);
        Save(outFolder, "expired", UpdateSigner.Sign(UpdateSigner.Catalog(Tree(v1), 1, past)));
        Save(outFolder, "traversal", UpdateSigner.Sign(With(valid, valid.files.Concat(new[] { new Payload { path = "../outside.dat", sha256 = valid.files[0].sha256, size = valid.files[0].size } }).ToArray(), valid.remove)));
        Save(outFolder, "duplicate", UpdateSigner.Sign(With(valid, valid.files.Concat(new[] { new Payload { path = valid.files[0].path.ToUpperInvariant(), sha256 = valid.files[0].sha256, size = valid.files[0].size } }).ToArray(), valid.remove)));
        // Tampered: the payload is changed after signing and the old signature kept.
        var envelope = Engine.Json.Deserialize<Envelope>(validText);
        var text = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)).Replace("\"version\":1,", "\"version\":7,");
        envelope.payload = Convert.ToBase64String(new UTF8Encoding(false).GetBytes(text));
        Save(outFolder, "tampered", Engine.Json.Serialize(envelope));
        Save(outFolder, "head", UpdateSigner.Sign(UpdateSigner.Head(validText, 1, until)));
        Save(outFolder, "headexpired", UpdateSigner.Sign(UpdateSigner.Head(validText, 1, past)));
        var update = UpdateSigner.Catalog(Tree(v2), 2, until, payload);
        Save(outFolder, "update", UpdateSigner.Sign(update));
        v2.Remove("obsolete.dat");
        Save(outFolder, "delete", UpdateSigner.Sign(UpdateSigner.Catalog(Tree(v2), 3, until, payload, "obsolete.dat")));
    }
    static Manifest With(Manifest m, Payload[] files, string[] remove) { return new Manifest { schema = m.schema, version = m.version, expires = m.expires, files = files, remove = remove }; }
    static void Save(string folder, string name, string text) { File.WriteAllText(Path.Combine(folder, name + ".json"), text); }
    // Writes a client tree into a fresh temp folder; the folder is removed when the process exits.
    static string Tree(Dictionary<string, string> files)
    {
        var dir = Path.Combine(Path.GetTempPath(), "UpdateService-" + Guid.NewGuid().ToString("N"));
        foreach (var f in files) { var p = Path.Combine(new[] { dir }.Concat(f.Key.Split('/')).ToArray()); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, f.Value); }
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(dir, true); } catch { } };
        return dir;
    }
}
