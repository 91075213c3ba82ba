using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

public class AccountClient {
    public const string JewelBankPath = "/api/companion/jewel-bank";
    public const string WarehousePath = "/api/companion/warehouse";
    private readonly HttpClient client;
    public string Username;
    /// <summary>
    /// When set, this replaces the default base URL and also lets SafeBase accept plain HTTP on
    /// loopback hosts; it is static, so it affects every instance.
    /// </summary>
    public static string TestBase;
    public string Base { get { return TestBase ?? "https://account.example"; } }
    /// <summary>
    /// Accepts only absolute URIs: HTTPS always passes, and HTTP passes only when TestBase is set
    /// and the host is loopback. For example, a plain HTTP localhost URL returns true with TestBase
    /// set and false with it null.
    /// </summary>
    public static bool SafeBase(string b) { Uri u; if (!Uri.TryCreate(b, UriKind.Absolute, out u)) return false; return u.Scheme == Uri.UriSchemeHttps || (TestBase != null && u.IsLoopback && u.Scheme == Uri.UriSchemeHttp); }
    /// <summary>
    /// The constructor shares this jar with the handler, so cookies set by responses go out on
    /// later requests and ExportSession can read them back.
    /// </summary>
    private readonly CookieContainer jar = new CookieContainer();

    public AccountClient() {
        // Redirects are not followed, so a 3xx response reaches the callers as a non-success
        // status instead of being chased.
        client = new HttpClient(new HttpClientHandler { CookieContainer = jar, AllowAutoRedirect = false });
        client.Timeout = TimeSpan.FromSeconds(20);
    }

    void Guard() { if (!SafeBase(Base)) throw new Exception("Account service must use HTTPS."); }

    /// <summary>
    /// Collects only cookies whose name contains the fixed substring, compared case-insensitively,
    /// as name=value lines joined by newlines. It returns null when none match, so callers can tell
    /// a missing session from an empty one.
    /// </summary>
    public string ExportSession() { Guard(); var cookies = jar.GetCookies(new Uri(Base)); var parts = new List<string>(); foreach (Cookie c in cookies) { if (c.Name.IndexOf("empyrean", StringComparison.OrdinalIgnoreCase) >= 0) parts.Add(c.Name + "=" + c.Value); } return parts.Count == 0 ? null : string.Join("\n", parts.ToArray()); }

    /// <summary>
    /// Reads the newline-separated name=value format that ExportSession writes.
    /// </summary>
    public void ImportSession(string s) {
        Guard();
        // Input over 4096 characters is ignored whole rather than partly imported.
        if (string.IsNullOrEmpty(s) || s.Length > 4096) return;
        var u = new Uri(Base);
        foreach (var part in s.Split('\n')) {
            var i = part.IndexOf('=');
            // Lines without '=', or with '=' first and so an empty name, are skipped.
            if (i <= 0) continue;
            var n = part.Substring(0, i);
            var v = part.Substring(i + 1);
            // Values must be 16 to 256 characters of letters, digits or ._~-; any other value is
            // dropped silently, so a mangled entry never reaches the jar.
            if (!Regex.IsMatch(v, "^[A-Za-z0-9._~-]{16,256}$")) continue;
            // Secure follows the base scheme, so under an HTTP loopback test base the cookie is
            // still sent.
            jar.Add(u, new Cookie(n, v, "/", u.Host) { Secure = u.Scheme == Uri.UriSchemeHttps, HttpOnly = true });
        }
    }

    /// <summary>
    /// Expired cookies are no longer sent from the jar, and Username is cleared to match.
    /// </summary>
    public void ForgetSession() { foreach (Cookie c in jar.GetCookies(new Uri(Base))) c.Expired = true; Username = null; }

    /// <summary>
    /// Returns the body of a GET on Base plus path, or null on 404 so callers can treat the feature
    /// as absent. max caps the body in characters: with max 1000, a 1001-character body throws.
    /// </summary>
    public async Task<string> Feature(string path, int max) {
        Guard();
        using (var r = await client.GetAsync(Base + path)) {
            if (r.StatusCode == HttpStatusCode.NotFound) return null;
            // A 401 clears Username before throwing, so the signed-out state holds even if the
            // caller catches the exception.
            if (r.StatusCode == HttpStatusCode.Unauthorized) { Username = null; throw new UnauthorizedAccessException("Session expired. Please sign in again."); }
            if (!r.IsSuccessStatusCode) throw new Exception("Account service unavailable. Try again shortly.");
            var s = await r.Content.ReadAsStringAsync();
            if (s.Length > max) throw new Exception("Invalid account response");
            return s;
        }
    }

    /// <summary>
    /// Each call first fetches a fresh token and sends it as X-CSRF-Token with Base as Origin. The
    /// response JSON is parsed before the status check, so a server "error" field can become the
    /// exception message.
    /// </summary>
    public async Task<Dictionary<string, object>> Post(string route, object body) {
        Guard();
        var json = Engine.Json;
        var tokenJson = json.Deserialize<Dictionary<string, object>>(await client.GetStringAsync(Base + "/api/token"));
        using (var request = new HttpRequestMessage(HttpMethod.Post, Base + route)) {
            request.Headers.TryAddWithoutValidation("Origin", Base);
            request.Headers.TryAddWithoutValidation("X-CSRF-Token", Convert.ToString(tokenJson["token"]));
            request.Content = new StringContent(Engine.Json.Serialize(body), Encoding.UTF8, "application/json");
            using (var response = await client.SendAsync(request)) {
                var responseJson = Engine.Json;
                var data = responseJson.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode) throw new Exception(data.ContainsKey("error") ? Convert.ToString(data["error"]) : "Account service unavailable");
                // Exact route matches keep Username in step with login and logout.
                if (route == "/api/login") Username = Convert.ToString(data["username"]);
                if (route == "/api/logout") Username = null;
                return data;
            }
        }
    }

    public async Task<Dictionary<string, object>> Challenge(bool register) {
        Guard();
        // The register flag picks the purpose query value.
        string text = await client.GetStringAsync(Base + "/api/challenge?purpose=" + (register ? "register" : "login"));
        // Bodies over 65536 characters are rejected before parsing.
        if (text.Length > 65536) throw new Exception("Invalid security response");
        return Engine.Json.Deserialize<Dictionary<string, object>>(text);
    }

    // The security code of the full-art account screens: {svg: base64 SVG, codeId, expiresAt}.
    public async Task<Dictionary<string, object>> Captcha() {
        Guard();
        string text = await client.GetStringAsync(Base + "/api/captcha");
        if (text.Length > 65536) throw new Exception("Invalid security response");
        return Engine.Json.Deserialize<Dictionary<string, object>>(text);
    }

    // The code's expiry as sent by the server, in UTC.
    public DateTime Expires(string expiresAt) { return DateTime.Parse(expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); }

    /// <summary>
    /// A 401 or any other failure throws. A roster that fails to parse, has no characters array or
    /// lists more than 20 entries is rejected.
    /// </summary>
    public async Task<CharacterRoster> Characters() {
        using (var r = await client.GetAsync(Base + "/api/characters")) {
            if (r.StatusCode == HttpStatusCode.Unauthorized) { Username = null; throw new UnauthorizedAccessException("Session expired. Please sign in again."); }
            if (!r.IsSuccessStatusCode) throw new Exception("Character service unavailable. Please try again shortly.");
            string txt = await r.Content.ReadAsStringAsync();
            if (txt.Length > 32 * 1024) throw new Exception("Invalid character response");
            var roster = Engine.Json.Deserialize<CharacterRoster>(txt);
            if (roster == null || roster.characters == null || roster.characters.Length > 20) throw new Exception("Invalid character response");
            return roster;
        }
    }

    /// <summary>
    /// Unlike Characters, a 404 or any other non-success status except 401 returns null. A null
    /// roster, or one without characters, passes through; only more than 20 entries throw.
    /// </summary>
    public async Task<LiveRoster> LiveCharacters() {
        using (var r = await client.GetAsync(Base + "/api/characters/live")) {
            if (r.StatusCode == HttpStatusCode.NotFound) return null;
            if (r.StatusCode == HttpStatusCode.Unauthorized) { Username = null; throw new UnauthorizedAccessException("Session expired. Please sign in again."); }
            if (!r.IsSuccessStatusCode) return null;
            string txt = await r.Content.ReadAsStringAsync();
            if (txt.Length > 32 * 1024) throw new Exception("Invalid live response");
            var roster = Engine.Json.Deserialize<LiveRoster>(txt);
            if (roster != null && roster.characters != null && roster.characters.Length > 20) throw new Exception("Invalid live response");
            return roster;
        }
    }

    /// <summary>
    /// Any non-success status counts as signed out; on success, the username field of the account
    /// response becomes Username.
    /// </summary>
    public async Task<bool> Session() {
        Guard();
        using (var r = await client.GetAsync(Base + "/api/account")) {
            if (!r.IsSuccessStatusCode) { Username = null; return false; }
            var responseJson = Engine.Json;
            var data = responseJson.Deserialize<Dictionary<string, object>>(await r.Content.ReadAsStringAsync());
            Username = Convert.ToString(data["username"]);
            return true;
        }
    }

    // Returns process exit code; writes JSON {ok, challenge, error}.
    public static int Test(string output) {
        // Runs one login challenge fetch with a fresh client, decodes the image field from base64
        // and checks it has at least 8 bytes and two fixed leading byte values. Any exception,
        // including a missing field, is written out with exit code 1.
        try {
            var client = new AccountClient();
            var challenge = client.Challenge(false).GetAwaiter().GetResult();
            var image = Convert.FromBase64String(Convert.ToString(challenge["image"]));
            if (image.Length < 8 || image[0] != 137 || image[1] != 80) throw new Exception("Invalid challenge image");
            File.WriteAllText(output, Engine.Json.Serialize(new { ok = true, challenge = true }));
            return 0;
        } catch (Exception ex) { File.WriteAllText(output, Engine.Json.Serialize(new { ok = false, error = ex.Message })); return 1; }
    }
}
