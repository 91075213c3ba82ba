// Stands in for the companion account API (companion v1) that CompanionApi (src/EmpyreanLauncher.2.cs)
// signs in to; the real service cannot be had here. Serves loopback HTTP at
// http://127.0.0.1:<port>/companion/v1: POST /login (account + password -> bearer token),
// GET /me, GET /me/warehouse, POST /logout. Accounts (PBKDF2-SHA256 password hashes), characters,
// jewels and warehouse items come from companion-data.json, which ships beside it; sessions live
// in memory for 7 days.
// Run: CompanionService.exe [port (default 8123)] [data file]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class CompanionService : IDisposable {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1 << 20 };
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, Dictionary<string, object>> accounts = new Dictionary<string, Dictionary<string, object>>();
    readonly Dictionary<string, KeyValuePair<string, DateTime>> sessions = new Dictionary<string, KeyValuePair<string, DateTime>>();
    public readonly string Base;

    public static int Main(string[] args) {
        using (var s = new CompanionService(args.Length > 1 ? args[1] : null, args.Length > 0 ? int.Parse(args[0]) : 8123)) {
            Console.WriteLine("Companion stand-in: " + s.Base + "  (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    }

    // Port 0 picks a free loopback port.
    public CompanionService(string dataFile, int port) {
        var data = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "companion-data.json")));
        foreach (var a in List(data["accounts"])) accounts[(string)a["account"]] = a;
        Base = "http://127.0.0.1:" + LoopbackServer.Serve(listener, port, "/companion/v1", Handle) + "/companion/v1";
    }

    public void Dispose() { listener.Close(); }

    void Handle(HttpListenerContext c) {
        int status; object body;
        try { lock (sessions) status = Route(c.Request, out body); }
        catch (Exception) { status = 400; body = Error("Invalid request."); }
        var bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
        try {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        } catch { }
    }

    static IEnumerable<Dictionary<string, object>> List(object o) { return ((IEnumerable)o).Cast<Dictionary<string, object>>(); }
    static object Error(string text) { return new Dictionary<string, object> { { "error", text } }; }

    int Route(HttpListenerRequest req, out object body) {
        string path = req.Url.AbsolutePath.Substring("/companion/v1".Length);
        if (req.HttpMethod == "POST" && path == "/login") return Login(req, out body);
        if (!(path == "/me" && req.HttpMethod == "GET" || path == "/me/warehouse" && req.HttpMethod == "GET" || path == "/logout" && req.HttpMethod == "POST")) { body = Error("Not found."); return 404; }
        // Every call but /login carries the bearer token of a live session.
        string auth = req.Headers["Authorization"] ?? "", token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
        KeyValuePair<string, DateTime> s;
        if (!sessions.TryGetValue(token, out s) || s.Value < DateTime.UtcNow) { sessions.Remove(token); body = Error("Session ended."); return 401; }
        var a = accounts[s.Key];
        if (path == "/logout") { sessions.Remove(token); body = new Dictionary<string, object> { { "ok", true } }; return 200; }
        body = path == "/me" ? Me(a) : Warehouse(a);
        return 200;
    }

    int Login(HttpListenerRequest req, out object body) {
        if (req.ContentLength64 > 4096) { body = Error("Request too large."); return 413; }
        Dictionary<string, object> f;
        using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) f = Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
        string name = f["account"] as string, password = f["password"] as string;
        if (name == null || password == null) { body = Error("Enter your account and password."); return 400; }
        Dictionary<string, object> a;
        if (!accounts.TryGetValue(name, out a) || !PasswordMatches(a, password)) { body = Error("Wrong account or password."); return 401; }
        // 32 random bytes, base64url without padding: 43 characters of [A-Za-z0-9_-].
        var raw = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
        string token = Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        sessions[token] = new KeyValuePair<string, DateTime>(name, DateTime.UtcNow.AddDays(7));
        body = new Dictionary<string, object> { { "token", token }, { "account", name } };
        return 200;
    }

    static bool PasswordMatches(Dictionary<string, object> a, string password) {
        byte[] want = Convert.FromBase64String((string)a["hash"]), got;
        using (var k = new Rfc2898DeriveBytes(password, Convert.FromBase64String((string)a["salt"]), 10000, HashAlgorithmName.SHA256)) got = k.GetBytes(want.Length);
        int diff = 0;
        for (int i = 0; i < want.Length; i++) diff |= want[i] ^ got[i];
        return diff == 0;
    }

    static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"); }

    // /me: characters (live values only while online, at most 40), the jewel list with
    // item_type = group * 512 + index, and the bank totals of Bless (14/13) and Soul (14/14).
    static object Me(Dictionary<string, object> a) {
        var jewels = List(a["jewels"]).Select(j => new Dictionary<string, object> {
            { "item_type", (int)j["group"] * 512 + (int)j["index"] }, { "group", j["group"] }, { "index", j["index"] }, { "name", j["name"] }, { "balance", j["balance"] } }).ToList();
        Func<int, long> bank = t => jewels.Where(j => (int)j["item_type"] == t).Sum(j => Convert.ToInt64(j["balance"]));
        var characters = List(a["characters"]).Take(40).Select(ch => {
            var c = new Dictionary<string, object>(ch);
            var live = (bool)ch["online"] ? ch["live"] as Dictionary<string, object> : null;
            if (live != null) { live = new Dictionary<string, object>(live); live["updated_at"] = Now(); }
            c["live"] = live;
            return c;
        }).ToList();
        return new Dictionary<string, object> { { "account", a["account"] }, { "characters", characters },
            { "jewel_bank", new Dictionary<string, object> { { "bless", bank(7181) }, { "soul", bank(7182) } } }, { "jewels", jewels } };
    }

    // /me/warehouse: items of the 2 pages of 8 x 15 cells (at most 240); lines[0] is the item name
    // ahead of its tooltip lines.
    static object Warehouse(Dictionary<string, object> a) {
        var wh = (Dictionary<string, object>)a["warehouse"];
        var items = List(wh["items"]).Take(240).Select(it => {
            var i = new Dictionary<string, object>(it);
            i["lines"] = new[] { (string)it["name"] }.Concat(((IEnumerable)it["lines"]).Cast<string>()).ToArray();
            return i;
        }).ToList();
        return new Dictionary<string, object> { { "account", a["account"] }, { "pages", wh["pages"] }, { "items", items } };
    }
}
