using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// CompanionApi against the companion stand-in, and the DPAPI-sealed CompanionSession.
[Collection("accounts")]
public class CompanionTests : IDisposable
{
    readonly CompanionService service = new CompanionService(null, 0);
    public CompanionTests() { CompanionApi.TestBase = service.Base; }
    public void Dispose() { CompanionApi.TestBase = null; CompanionSession.PathOverride = null; service.Dispose(); }

    [Fact]
    public async Task SignInReadsRosterAndWarehouseThenSignsOut()
    {
        var api = new CompanionApi();
        await api.Login("qatest01", "qa-Pass-2026");
        var roster = CompanionApi.ToRoster(await api.Me());
        Assert.Equal("qatest01", api.Account);
        Assert.Equal(new[] { "Dark Knight", "Fairy Elf", "Dark Wizard" }, roster.characters.Select(c => c.className));
        Assert.Equal(new int?[] { 15200, null, null }, roster.characters.Select(c => c.hp));
        Assert.True(roster.onlineCount == 1 && roster.jewels.bless == 120 && roster.jewels.soul == 35 && roster.characters[2].map == null);
        Assert.Equal(3, (await api.Warehouse()).items.Length);
        string ended = api.Token;
        // Logout clears the client's token, and the old token is kept to show the service no
        // longer accepts it.
        await api.Logout();
        Assert.Null(api.Token);
        // The service ended the token: the next call reports it.
        var e = await Assert.ThrowsAsync<CompanionAuthException>(() => new CompanionApi { Token = ended }.Me());
        Assert.Equal("Your session ended. Please sign in again.", e.Message);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var e = await Assert.ThrowsAsync<CompanionAuthException>(() => new CompanionApi().Login("qatest01", "wrong-pass1"));
        // Here the service's 401 text reaches the caller unchanged.
        Assert.Equal("Wrong account or password.", e.Message);
    }

    [Fact]
    public async Task PlainHttpToAnotherHostIsRefused()
    {
        // A plain-http base on a non-loopback host makes Login fail with the HTTPS message.
        CompanionApi.TestBase = "http://example.com/companion/v1";
        var e = await Assert.ThrowsAsync<Exception>(() => new CompanionApi().Login("qatest01", "qa-Pass-2026"));
        Assert.Equal("Account service must use HTTPS.", e.Message);
        Assert.True(CompanionApi.SafeBase(service.Base) && CompanionApi.SafeBase("https://example.com/companion/v1"));
    }

    [Fact]
    public void StoredSessionIsSealedAndATamperedFileIsDeleted()
    {
        // The session file sits under a .empyrean folder in a random temp directory, which the
        // finally block removes.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), file = Path.Combine(dir, ".empyrean", "session.dat");
        CompanionSession.PathOverride = file;
        try
        {
            Assert.False(CompanionSession.Load(out _, out _));
            CompanionSession.Save("TESTtoken_0123456789abcdef", "qatest01");
            byte[] stored = File.ReadAllBytes(file);
            // Decoding the bytes as both UTF-8 and UTF-16 checks that neither the token nor the
            // account appears as plain text in either encoding.
            string text = Encoding.UTF8.GetString(stored) + Encoding.Unicode.GetString(stored);
            Assert.True(text.IndexOf("TESTtoken") < 0 && text.IndexOf("qatest01") < 0);
            Assert.True(CompanionSession.Load(out string account, out string token));
            Assert.Equal(new[] { "qatest01", "TESTtoken_0123456789abcdef" }, new[] { account, token });
            // XOR with 0x55 flips four bits of the middle byte; Load must then fail and delete the
            // file.
            stored[stored.Length / 2] ^= 0x55;
            File.WriteAllBytes(file, stored);
            Assert.False(CompanionSession.Load(out _, out _));
            Assert.False(File.Exists(file));
            CompanionSession.Save("TESTtoken_0123456789abcdef", "qatest01");
            // Clear removes a freshly saved file.
            CompanionSession.Clear();
            Assert.False(File.Exists(file));
        }
        finally { Directory.Delete(dir, true); }
    }
}
