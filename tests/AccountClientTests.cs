using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

// AccountClient against the website account service stand-in, and the saved account names.
[Collection("accounts")]
public class AccountClientTests : IDisposable
{
    /// <summary>
    /// Port 0 gives each instance its own free port, and xUnit builds a new instance for every
    /// test, so no two tests share a service.
    /// </summary>
    readonly AccountService service = new AccountService(null, 0);
    /// <summary>
    /// TestBase is static, so the shared "accounts" collection keeps this class from running in
    /// parallel with the other classes in it.
    /// </summary>
    public AccountClientTests() { AccountClient.TestBase = service.Base; }
    public void Dispose() { AccountClient.TestBase = null; service.Dispose(); }

    [Fact]
    public void AuthTestReportsTheChallengeAndAStoppedService()
    {
        string file = Path.GetTempFileName();
        try
        {
            Assert.Equal(0, AccountClient.Test(file));
            Assert.Equal("{\"ok\":true,\"challenge\":true}", File.ReadAllText(file));
            // Stopping the service partway through makes the same call fail: exit code 1 and a
            // JSON report with ok false and a non-empty error.
            service.Dispose();
            Assert.Equal(1, AccountClient.Test(file));
            var r = Engine.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            Assert.Equal(false, r["ok"]);
            Assert.False(string.IsNullOrEmpty((string)r["error"]));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task SignInWithSecurityCodeReadsCharactersThenSignsOut()
    {
        var c = new AccountClient();
        var code = await c.Captcha();
        string id = (string)code["codeId"], answer = service.Answer(id);
        Func<string, string, Task> login = (cid, a) => c.Post("/api/login", new { u = "qatest01", p = "qa-Pass-2026", codeId = cid, a = a });
        // Any wrong answer will do; picking between two fixed six-digit strings guarantees the
        // sent one differs from the real answer.
        var e = await Assert.ThrowsAsync<Exception>(() => login(id, answer == "000000" ? "111111" : "000000"));
        Assert.Equal("Security code is wrong or expired. Enter the fresh code.", e.Message);
        // A new code id is fetched and solved before the real sign-in attempt.
        id = (string)(await c.Captcha())["codeId"];
        answer = service.Answer(id);
        await login(id, answer);
        Assert.Equal("qatest01", c.Username);
        Assert.True(await c.Session());
        Assert.Equal(3, (await c.Characters()).characters.Length);
        Assert.Equal(3, (await c.LiveCharacters()).characters.Length);
        await c.Post("/api/logout", new { });
        // Logout clears the client's own username and session, and the next Characters call raises
        // UnauthorizedAccessException carrying the expired-session text.
        Assert.Null(c.Username);
        Assert.False(await c.Session());
        var x401 = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => c.Characters());
        Assert.Equal("Session expired. Please sign in again.", x401.Message);
    }

    [Fact]
    public async Task RegisterReturnsTheDeletionPin()
    {
        var c = new AccountClient();
        string id = (string)(await c.Captcha())["codeId"];
        var r = await c.Post("/api/register", new { u = "newhero1", p = "Fresh-pass1", c = "Fresh-pass1", e = "new@example.com", codeId = id, a = service.Answer(id) });
        Assert.True(r.ContainsKey("deletionPin"));
        // Registration hands back a deletion PIN but does not sign the client in.
        Assert.Null(c.Username);
    }

    [Fact]
    public void AccountsTestSwitchPasses()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            Directory.CreateDirectory(dir);
            string sample = Path.Combine(dir, "LauncherOption.if");
            // A minimal option file whose ID line is empty; the self-test writes its report into
            // the same folder.
            File.WriteAllText(sample, "DevModeIndex:3\r\nRDevModeIndex:0\r\nWindowMode:1\r\nID:\r\nVolume:5\r\n");
            Assert.Equal(0, SavedAccountStore.Test(dir, sample));
            // Every line of the report must start with PASS, not just the first.
            Assert.All(File.ReadAllLines(Path.Combine(dir, "saved-accounts-test.txt")), l => Assert.StartsWith("PASS", l));
        }
        finally { Directory.Delete(dir, true); }
    }
}
