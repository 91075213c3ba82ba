/*
 * Defines platform interfaces and calibration enums, plus an HTTP client for the account companion
 * service. CompanionApi routes every request through Send, which checks the base address, attaches
 * the bearer token that Login stores, caps response size and turns failure status codes into
 * user-facing exceptions. Me and Warehouse bound the deserialized responses, and ToRoster converts
 * a MeView into a CharacterRoster. Logout always clears the local token and account, even when the
 * server call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

public interface IMuOptionRegistry {
    int? Read(string name);
    void Write(string name, int? value);
}

public interface IMuProcessImageQuery {
    bool TryGetImagePath(int processId, out string imagePath);
}

public interface IMuFontPlatform {
    string UserFontsDirectory { get; }
    string ReadRegistration();
    void WriteRegistration(string path);
    bool FamilyAvailable(string family);
    int AddPublicFont(string path);
    bool RemovePublicFont(string path);
    bool NotifyFontChange();
}

public enum MuProcessIdentityResult { Unknown, Other, Match }
public enum NativeCalibrationState {
    Ready, AwaitingProcess, Observing, AwaitingRestoration, Completed, Failed, Cancelled
}
public enum NativeCandidateKind {
    DriverIndexHypothesis,
    DistinctSizeOrdinalHypothesis,
    BoundedSearch,
    ConfiguredMapping,
    MeasuredMapping
}

public sealed class CompanionApi {
    public const string DefaultBase = "https://preview.companion-realm.example/companion/v1";
    public static string TestBase;
    /// <summary>
    /// TestBase, when set, replaces the default address for every request and also relaxes
    /// SafeBase.
    /// </summary>
    public static string Base { get { return TestBase ?? DefaultBase; } }
    public static bool SafeBase(string b) {
        Uri u;
        if (!Uri.TryCreate(b, UriKind.Absolute, out u)) return false;
        return u.Scheme == Uri.UriSchemeHttps ||
            (TestBase != null && u.IsLoopback && u.Scheme == Uri.UriSchemeHttp);
    }
    static readonly string[] Families = new[] {
        "Dark Wizard", "Dark Knight", "Fairy Elf", "Magic Gladiator",
        "Dark Lord", "Summoner", "Rage Fighter", "Grow Lancer",
        "Rune Wizard", "Slayer", "Gun Crusher", "Light Wizard",
        "Lemuria Mage", "Illusion Knight", "Alchemist", "Crusader"
    };
    public static string ClassName(int code) {
        // The family is the code shifted right by four bits. For example, 33 gives 2, which maps
        // to "Fairy Elf". Codes of 256 or more, and negative codes, fall outside the table and
        // give "Hero".
        int family = code >> 4;
        return family >= 0 && family < Families.Length ? Families[family] : "Hero";
    }
    readonly HttpClient http;
    public string Token, Account;

    public CompanionApi() {
        // With redirects disabled, a 3xx answer is not a success status, so it reaches the error
        // switch in Send instead of being followed. The client is reused across calls, so Token is
        // the only credential sent.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) {
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// The max argument limits the body length in characters. It is checked before the status code,
    /// so an oversized error body also throws the generic invalid-response error.
    /// </summary>
    async Task<string> Send(HttpMethod m, string path, object body, int max) {
        if (!SafeBase(Base)) throw new Exception("Account service must use HTTPS.");
        using (var req = new HttpRequestMessage(m, Base + path)) {
            // Login never carries the old token, so signing in again cannot send a stale session.
            if (Token != null && path != "/login")
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            if (body != null) req.Content = new StringContent(
                Engine.Json.Serialize(body), Encoding.UTF8, "application/json");
            using (var res = await http.SendAsync(req)) {
                var raw = await res.Content.ReadAsStringAsync();
                if (raw.Length > max) throw new Exception("Invalid account response");
                if (res.IsSuccessStatusCode) return raw;
                string err = null;
                // A non-JSON error body is ignored, and err stays null.
                try {
                    var o = Engine.Json.Deserialize<Dictionary<string, object>>(raw);
                    object v; if (o != null && o.TryGetValue("error", out v)) err = Convert.ToString(v);
                } catch { }
                switch ((int)res.StatusCode) {
                    case 401: throw new CompanionAuthException(path == "/login"
                        ? "Wrong account or password."
                        : "Your session ended. Please sign in again.");
                    case 429: throw new Exception("Too many attempts. Wait a few minutes and try again.");
                    case 503: throw new Exception("The realm is offline right now. Try again shortly.");
                    // Server error text is shown only when it is present and shorter than 120
                    // characters; otherwise the generic message is used.
                    default: throw new Exception(err != null && err.Length < 120
                        ? err : "Account service unavailable. Try again shortly.");
                }
            }
        }
    }
    public async Task Login(string account, string password) {
        var raw = await Send(HttpMethod.Post, "/login",
            new { account = account, password = password }, 4096);
        var o = Engine.Json.Deserialize<Dictionary<string, object>>(raw);
        var token = Convert.ToString(o["token"]);
        // The token must be 20 to 128 characters from letters, digits, underscore and hyphen. If
        // the check fails, the previous Token and Account stay unchanged.
        if (!Regex.IsMatch(token, @"^[A-Za-z0-9_-]{20,128}$")) throw new Exception("Invalid account response");
        Token = token;
        Account = Convert.ToString(o["account"]);
    }
    public async Task<MeView> Me() {
        var raw = await Send(HttpMethod.Get, "/me", null, 65536);
        var v = Engine.Json.Deserialize<MeView>(raw);
        // A roster with more than 40 characters is rejected.
        if (v == null || v.characters == null || v.characters.Length > 40) throw new Exception("Invalid account response");
        // An empty account name keeps the value set by Login.
        if (!string.IsNullOrEmpty(v.account)) Account = v.account;
        return v;
    }
    public async Task<WarehouseView> Warehouse() {
        var raw = await Send(HttpMethod.Get, "/me/warehouse", null, 262144);
        var v = Engine.Json.Deserialize<WarehouseView>(raw);
        if (v == null) throw new Exception("Invalid warehouse response");
        // A missing item list becomes an empty array, so callers can iterate without null checks.
        // More than 240 items is rejected.
        if (v.items == null) v.items = new WarehouseItem[0];
        if (v.items.Length > 240) throw new Exception("Invalid warehouse response");
        return v;
    }
    public async Task Logout() {
        // Without a token no request is sent. Any failure is swallowed so that the local fields
        // are still cleared.
        if (Token != null) try { await Send(HttpMethod.Post, "/logout", new { }, 4096); }
        catch { } // best-effort; never blocks local sign-out
        Token = null; Account = null;
    }
    // Adapt the me response to the existing roster contract.
    public static CharacterRoster ToRoster(MeView me) {
        // Totals stay 0 when jewel_bank is null or lacks a key.
        long blessTotal = 0, soulTotal = 0;
        object jv;
        if (me.jewel_bank != null) {
            if (me.jewel_bank.TryGetValue("bless", out jv)) blessTotal = Convert.ToInt64(jv);
            if (me.jewel_bank.TryGetValue("soul", out jv)) soulTotal = Convert.ToInt64(jv);
        }
        // mapId is -1 when map_id is absent. A negative map_id also drops the map name, while an
        // absent map_id keeps whatever c.map holds. Live stats are null when there is no live
        // sample.
        var cards = me.characters.Select(c => {
            var live = c.live; // nullable
            return new CharacterCard {
                name = c.name, level = c.level, masterLevel = c.master_level,
                resets = c.resets, classId = c.@class, className = ClassName(c.@class),
                onlineStatus = c.online ? "online" : "offline", source = live != null ? "live" : "api",
                mapId = c.map_id.HasValue ? c.map_id.Value : -1,
                map = c.map_id.HasValue && c.map_id.Value < 0 ? null : c.map,
                x = c.x, y = c.y,
                hp = live == null ? (int?)null : live.hp,
                maxHp = live == null ? (int?)null : live.max_hp,
                mp = live == null ? (int?)null : live.mp,
                maxMp = live == null ? (int?)null : live.max_mp,
                sd = live == null ? (int?)null : live.sd,
                maxSd = live == null ? (int?)null : live.max_sd,
                ag = live == null ? (int?)null : live.ag,
                maxAg = live == null ? (int?)null : live.max_ag,
                sampledAt = live == null ? null : live.updated_at,
            };
        }).ToArray();
        // accountOnline and onlineCount both come from the same online status string. asOf is the
        // current UTC time in round-trip format, not the sample time.
        return new CharacterRoster {
            characters = cards,
            accountOnline = cards.Any(c => c.onlineStatus == "online"),
            onlineCount = cards.Count(c => c.onlineStatus == "online"),
            // Jewel amounts are 64-bit; saturate at Int32.MaxValue instead of
            // narrowing with a checked cast.
            jewels = new JewelCount {
                bless = (int)Math.Min((long)int.MaxValue, blessTotal),
                soul = (int)Math.Min((long)int.MaxValue, soulTotal)
            },
            asOf = DateTime.UtcNow.ToString("o")
        };
    }
}
