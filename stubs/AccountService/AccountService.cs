// Stands in for the website account service that AccountClient (src/AccountClient.cs) talks to;
// the real service cannot be had here. Serves loopback HTTP at http://127.0.0.1:<port>/api/...:
// token (CSRF token tied to the session cookie, checked with Origin on every POST), login,
// register (returns the deletion PIN once), logout, challenge (PNG of a 6-digit code), captcha
// (the same code as SVG), account, characters and characters/live. Accounts (PBKDF2-SHA256
// password hashes) and characters come from account-data.json, which ships beside it; sessions,
// codes and accounts registered while it runs live in memory.
// Run: AccountService.exe [port (default 8124)] [data file]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Every request runs Route inside one lock on the sessions dictionary, which also guards accounts
/// and codes, and any exception thrown there becomes a 400 "Invalid request." JSON reply. A client
/// first GETs /api/token to get a session cookie and CSRF token, then fetches a challenge or
/// captcha, whose code id and digits it sends with the POST as codeId and a. Each code is removed
/// at its first check, right or wrong, and expired codes are swept whenever a new one is made.
/// Signing in replaces the anonymous session with a new id, and sessions last 12 hours.
/// </summary>
public sealed class AccountService : IDisposable {
    const string CookieName = "empyrean_session";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1 << 20 };
    static readonly string[] Families = { "Dark Wizard", "Dark Knight", "Fairy Elf", "Magic Gladiator", "Dark Lord", "Summoner", "Rage Fighter", "Grow Lancer",
        "Rune Wizard", "Slayer", "Gun Crusher", "Light Wizard", "Lemuria Mage", "Illusion Knight", "Alchemist", "Crusader" };
    // Seven-segment digits, segments a b c d e f g.
    static readonly string[] Segments = { "1111110", "0110000", "1101101", "1111001", "0110011", "1011011", "1011111", "1110000", "1111111", "1111011" };
    sealed class Session { public string Csrf, User; public DateTime Expires; }
    sealed class Code { public string Answer, Purpose; public DateTime Expires; }
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, Dictionary<string, object>> accounts = new Dictionary<string, Dictionary<string, object>>();
    readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
    readonly Dictionary<string, Code> codes = new Dictionary<string, Code>();
    readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
    readonly Random jitter = new Random();
    public readonly string Base;

    public static int Main(string[] args) {
        using (var s = new AccountService(args.Length > 1 ? args[1] : null, args.Length > 0 ? int.Parse(args[0]) : 8124)) {
            Console.WriteLine("Account service stand-in: " + s.Base + "  (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    }

    // Port 0 picks a free loopback port.
    public AccountService(string dataFile, int port) {
        var data = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account-data.json")));
        foreach (var a in List(data["accounts"])) accounts[(string)a["username"]] = a;
        Base = "http://127.0.0.1:" + LoopbackServer.Serve(listener, port, "", Handle);
    }

    public void Dispose() { listener.Close(); }

    // The answer of a code, for a test running the stand-in in its own process; never served.
    public string Answer(string codeId) { lock (sessions) return codes[codeId].Answer; }

    static IEnumerable<Dictionary<string, object>> List(object o) { return ((IEnumerable)o).Cast<Dictionary<string, object>>(); }
    static Dictionary<string, object> Obj(params object[] kv) { var d = new Dictionary<string, object>(); for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
    static object Error(string text) { return Obj("error", text); }
    static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"); }

    void Handle(HttpListenerContext c) {
        int status; object body;
        try { lock (sessions) status = Route(c.Request, c.Response, out body); }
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

    int Route(HttpListenerRequest req, HttpListenerResponse res, out object body) {
        string path = req.Url.AbsolutePath, method = req.HttpMethod, sid = null;
        foreach (var part in (req.Headers["Cookie"] ?? "").Split(';')) { var kv = part.Trim().Split(new[] { '=' }, 2); if (kv.Length == 2 && kv[0] == CookieName) sid = kv[1]; }
        Session s;
        if (sid == null || !sessions.TryGetValue(sid, out s) || s.Expires < DateTime.UtcNow) { if (sid != null) sessions.Remove(sid); s = null; }
        if (method == "GET") {
            switch (path) {
                case "/api/token":
                    // An anonymous session is opened for a first visitor, so the token can be tied to its cookie.
                    if (s == null) s = Open(res, null);
                    body = Obj("token", s.Csrf); return 200;
                case "/api/challenge":
                    string purpose = req.QueryString["purpose"];
                    if (purpose != "login" && purpose != "register") { body = Error("Unknown purpose."); return 400; }
                    string id; var strokes = NewCode(purpose, out id);
                    body = Obj("id", id, "image", Convert.ToBase64String(Png(strokes)), "expiresIn", 120); return 200;
                case "/api/captcha":
                    string codeId; var lines = NewCode(null, out codeId);
                    body = Obj("svg", Convert.ToBase64String(Encoding.UTF8.GetBytes(Svg(lines))), "codeId", codeId, "expiresAt", codes[codeId].Expires.ToString("yyyy-MM-ddTHH:mm:ssZ")); return 200;
                case "/api/account": case "/api/characters": case "/api/characters/live":
                    if (s == null || s.User == null) { body = Error("Sign in first."); return 401; }
                    var a = accounts[s.User];
                    body = path == "/api/account" ? Obj("username", s.User) : path == "/api/characters" ? Roster(a) : Live(a);
                    return 200;
            }
        } else if (method == "POST" && (path == "/api/login" || path == "/api/register" || path == "/api/logout")) {
            // Only a request from the service's own origin with the token of its own session passes.
            if (s == null || req.Headers["Origin"] != Base || !Same(req.Headers["X-CSRF-Token"] ?? "", s.Csrf)) { body = Error("Request refused. Reload the page and try again."); return 403; }
            if (req.ContentLength64 > 4096) { body = Error("Request too large."); return 413; }
            Dictionary<string, object> f;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) f = Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
            Func<string, string> field = k => { object v; return f.TryGetValue(k, out v) ? v as string : null; };
            if (path == "/api/logout") { sessions.Remove(sid); res.AppendHeader("Set-Cookie", CookieName + "=; Path=/; Max-Age=0; HttpOnly; SameSite=Strict"); body = Obj("ok", true); return 200; }
            if (!UseCode(field("codeId"), field("a"), path == "/api/login" ? "login" : "register")) { body = Error("Security code is wrong or expired. Enter the fresh code."); return 400; }
            string u = field("u") ?? "", p = field("p") ?? "";
            if (path == "/api/login") {
                Dictionary<string, object> a;
                if (!accounts.TryGetValue(u, out a) || !Same(Hash(p, (string)a["salt"]), (string)a["hash"])) { body = Error("Wrong account or password."); return 401; }
                // A new session id at sign-in; the anonymous one ends.
                sessions.Remove(sid); Open(res, u);
                body = Obj("username", u); return 200;
            }
            if (!Regex.IsMatch(u, "^[a-z0-9]{4,10}$")) { body = Error("Account: use 4–10 lowercase letters or numbers."); return 400; }
            if (!Regex.IsMatch(p, "^[\\x21-\\x7e]{8,20}$")) { body = Error("Password: 8–20 English characters without spaces."); return 400; }
            if (field("c") != p) { body = Error("Passwords do not match."); return 400; }
            if (!Regex.IsMatch(field("e") ?? "", "^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$")) { body = Error("Enter a valid email address."); return 400; }
            if (accounts.ContainsKey(u)) { body = Error("That account name is taken."); return 409; }
            string salt = Salt(), pin = Digits(8), pinSalt = Salt();
            accounts[u] = Obj("username", u, "email", field("e"), "salt", salt, "hash", Hash(p, salt), "pinSalt", pinSalt, "pinHash", Hash(pin, pinSalt),
                "jewels", Obj("bless", 0, "soul", 0), "characters", new ArrayList());
            body = Obj("deletionPin", pin); return 200;
        }
        body = Error("Not found."); return 404;
    }

    Session Open(HttpListenerResponse res, string user) {
        string id = Token();
        var s = new Session { Csrf = Token(), User = user, Expires = DateTime.UtcNow.AddHours(12) };
        sessions[id] = s;
        // Not Secure: the stand-in serves plain HTTP on loopback only.
        res.AppendHeader("Set-Cookie", CookieName + "=" + id + "; Path=/; HttpOnly; SameSite=Strict");
        return s;
    }

    // A code is checked once: it is removed whether the answer is right or wrong.
    bool UseCode(string id, string answer, string purpose) {
        Code c;
        if (id == null || !codes.TryGetValue(id, out c)) return false;
        codes.Remove(id);
        return c.Expires > DateTime.UtcNow && (c.Purpose == null || c.Purpose == purpose) && Same(answer ?? "", c.Answer);
    }

    // A new 6-digit code valid for 120 s, with the strokes that draw it (x1, y1, x2, y2; noise first).
    List<float[]> NewCode(string purpose, out string id) {
        foreach (var k in codes.Where(x => x.Value.Expires < DateTime.UtcNow).Select(x => x.Key).ToList()) codes.Remove(k);
        var b = new byte[24]; rng.GetBytes(b);
        id = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        string answer = Digits(6);
        codes[id] = new Code { Answer = answer, Purpose = purpose, Expires = DateTime.UtcNow.AddSeconds(120) };
        var lines = new List<float[]>();
        for (int i = 0; i < 4; i++) lines.Add(new float[] { 0, jitter.Next(4, 31), 148, jitter.Next(4, 31) });
        for (int i = 0; i < 6; i++) {
            float x = 12 + i * 22 + jitter.Next(-2, 3), y = 6 + jitter.Next(0, 4), w = 12, h = 22, slant = (float)(jitter.NextDouble() * 0.4 - 0.15);
            Func<float, float, float[]> pt = (px, py) => new[] { x + px + (h - py) * slant, y + py };
            var corner = new[] { pt(0, 0), pt(w, 0), pt(0, h / 2), pt(w, h / 2), pt(0, h), pt(w, h) };
            int[,] seg = { { 0, 1 }, { 1, 3 }, { 3, 5 }, { 4, 5 }, { 2, 4 }, { 0, 2 }, { 2, 3 } };
            string on = Segments[answer[i] - '0'];
            for (int g = 0; g < 7; g++) if (on[g] == '1') lines.Add(corner[seg[g, 0]].Concat(corner[seg[g, 1]]).ToArray());
        }
        return lines;
    }

    static byte[] Png(List<float[]> lines) {
        using (var bmp = new Bitmap(148, 35))
        using (var g = Graphics.FromImage(bmp))
        using (var noise = new Pen(Color.FromArgb(0x56, 0x60, 0x9a), 1))
        using (var ink = new Pen(Color.FromArgb(0xf2, 0xe3, 0xb3), 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        using (var ms = new MemoryStream()) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.FromArgb(0x14, 0x1a, 0x33));
            for (int i = 0; i < lines.Count; i++) g.DrawLine(i < 4 ? noise : ink, lines[i][0], lines[i][1], lines[i][2], lines[i][3]);
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
    }

    // Only rect and path elements with M/L path data, so a plain path parser can draw it.
    static string Svg(List<float[]> lines) {
        Func<float[], string> d = l => string.Format(CultureInfo.InvariantCulture, "M{0:0.#} {1:0.#} L{2:0.#} {3:0.#}", l[0], l[1], l[2], l[3]);
        return "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"148\" height=\"35\" viewBox=\"0 0 148 35\"><rect width=\"148\" height=\"35\" fill=\"#141a33\"/>" +
            "<path d=\"" + string.Join(" ", lines.Take(4).Select(d)) + "\" stroke=\"#56609a\" stroke-width=\"1\" fill=\"none\"/>" +
            "<path d=\"" + string.Join(" ", lines.Skip(4).Select(d)) + "\" stroke=\"#f2e3b3\" stroke-width=\"2.4\" stroke-linecap=\"round\" fill=\"none\"/></svg>";
    }

    // The saved roster in the launcher's CharacterRoster shape; live vitals only while online.
    static object Roster(Dictionary<string, object> a) {
        var cards = List(a["characters"]).Take(20).Select(ch => {
            var live = (bool)ch["online"] ? ch["live"] as Dictionary<string, object> : null;
            Func<string, object> v = k => live == null ? null : live[k];
            return Obj("name", ch["name"], "level", ch["level"], "masterLevel", ch["masterLevel"], "classId", ch["classId"], "className", ClassName((int)ch["classId"]),
                "mapId", ch["mapId"], "map", ch["map"], "x", ch["x"], "y", ch["y"], "resets", ch["resets"],
                "hp", v("hp"), "maxHp", v("maxHp"), "mp", v("mp"), "maxMp", v("maxMp"), "sd", v("sd"), "maxSd", v("maxSd"), "ag", v("ag"), "maxAg", v("maxAg"),
                "online", ch["online"], "onlineStatus", (bool)ch["online"] ? "online" : "offline", "source", live != null ? "live" : "saved", "sampledAt", live != null ? Now() : null);
        }).ToList();
        int online = cards.Count(c => (bool)c["online"]);
        return Obj("characters", cards, "accountOnline", online > 0, "onlineCount", online, "jewels", a["jewels"], "asOf", Now());
    }

    // Live status of every character: position and vitals of those in game.
    static object Live(Dictionary<string, object> a) {
        var cards = List(a["characters"]).Take(20).Select(ch => {
            bool on = (bool)ch["online"];
            var live = on ? ch["live"] as Dictionary<string, object> : null;
            var c = Obj("name", ch["name"], "online", on, "onlineStatus", on ? "online" : "offline", "level", ch["level"], "masterLevel", ch["masterLevel"], "resets", ch["resets"]);
            if (on) { c["map"] = ch["map"]; c["x"] = ch["x"]; c["y"] = ch["y"]; }
            if (live != null) foreach (var k in live) c[k.Key] = k.Value;
            return c;
        }).ToList();
        return Obj("accountOnline", cards.Any(c => (bool)c["online"]), "characters", cards);
    }

    static string ClassName(int code) { int f = code >> 4; return f >= 0 && f < Families.Length ? Families[f] : "Hero"; }

    static string Hash(string secret, string salt) {
        using (var k = new Rfc2898DeriveBytes(secret, Convert.FromBase64String(salt), 10000, HashAlgorithmName.SHA256)) return Convert.ToBase64String(k.GetBytes(32));
    }

    static bool Same(string a, string b) {
        int diff = a.Length ^ b.Length;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    // 32 random bytes, base64url without padding: 43 characters, for session ids and CSRF tokens.
    string Token() { var b = new byte[32]; rng.GetBytes(b); return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    string Salt() { var b = new byte[16]; rng.GetBytes(b); return Convert.ToBase64String(b); }

    string Digits(int n) {
        var b = new byte[n]; rng.GetBytes(b);
        return new string(b.Select(x => (char)('0' + x % 10)).ToArray());
    }
}
