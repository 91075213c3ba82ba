using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// The stored companion sign-in: account and bearer token, sealed with DPAPI for the current
// Windows user in .empyrean beside the launcher. Nothing is stored in plain text; a file that
// does not unseal is refused and deleted.
public static class CompanionSession {
    // Null uses the default file; --companion-preview points it at a separate test file.
    public static string PathOverride;
    static string FilePath { get { return PathOverride ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".empyrean", "session.dat"); } }

    public static bool Load(out string account, out string token) {
        account = token = null;
        string path = FilePath;
        if (!File.Exists(path)) return false;
        try {
            var data = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            var d = Engine.Json.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(data));
            account = d["account"]; token = d["token"];
            return true;
        } catch {
            account = token = null;
            try { File.Delete(path); } catch { }
            return false;
        }
    }

    public static void Save(string token, string account) {
        string path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var plain = Encoding.UTF8.GetBytes(Engine.Json.Serialize(new Dictionary<string, string> { { "account", account }, { "token", token } }));
        File.WriteAllBytes(path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
    }

    public static void Clear() { if (File.Exists(FilePath)) File.Delete(FilePath); }
}
