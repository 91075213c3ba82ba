// Stand-in for the update server, which cannot be had. It holds the stand-in signing key (the
// private half of Engine's public key) and turns a folder of client files into what the launcher
// consumes: a signed catalog (Manifest), a signed release head (ReleaseHead) bound to it by
// Engine.Digest of the exact catalog text, and payload/<sha256>.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class UpdateSigner
{
    const string PrivateKey = "<RSAKeyValue><Modulus>szOfXuilqdC+7RuZup3kxvbROlDAKbokJ7/645WWG/DNAIo+H1Gn/AIh0TI6U4/9uCmn8rkLUz8XuwhZ5YSF/xZW+7JpkVbzkmreMBsYXrqMumpfizb3imisoCjUhlFQQ8NVzcITFoCWZkser5bTaGpNFtn0j9nI1uNZFso6jPe6n5NQwuvrVsdngxQhu4KC5JX39O+ANZcorvkZf/H6ofcmUeHAbsYXDEZGgzVMhtGR2zbSsJtnkOHyo2yWM8VV0v1mOYSLbgM/b9hiBhjjKZvtcCvdamMpYpzfGBjjWGXXz4c7rxYJNHvWln89wfapurIlgQzwYiHjWdcVcFysTw==</Modulus><Exponent>AQAB</Exponent><P>zcKH74/pRDP4O9xRHhBQMSm2xD4AwJAr5rQ/YWgqrbQADjpdFo2m7+g7yifAVVlS0rgRC+rxZyLWaKCaQxH+qpEWgNDFUNZ/s/1mhDcRt0OSaohTI1St+Rd75S0oUeA9b/etKY2HdGERopkFxlHCq7NMyclFZ3ZC7PdJOiLwpe0=</P><Q>3vUC4eCgm8z22GP//ILxUTd1KbNibJNHQi4h2eLipSuxRdoGKwRaAtDew+W0xFZwbx0WA5NC30VEXaHU8eMb0yhiEA1SjMXdFlbB8mPuvzD34K4RKDw8KzTZqQVLDs+l94wwciuIBsSPzoMYoOftYh9S4KS6VnJQF7ObIOjaU6s=</Q><DP>IKri9CjwCxEJN0/KXTCP2s5ZoxyI+AmrvqwdZ/Sm2f87BwdDIkKJH4vKelUHV0WgPa5VnoPFoe9JBUGCXGWt/hyc6wS6XxQ/IC96KEGqAWOsClfsgy59lI+i7wbVYPJuLqmvB2rd9581spAC97KhaqtD5MGc0ElZZM/6A03q0R0=</DP><DQ>U+yMKjQgoKTVYfy6VfWAGp8ydgD1EoOZthqhWV/jCmNY9j8sRTL9IsQ2piyoD6Ot7NVY/P2IlXyAUHJjMq3XQnOX/gzVvvGX2BnOJYxiSQuIssUy5h9OUsExEUNRzoBxK65UahVivZFtxEFqmt7SZzX9P1wiW/nplhJgWVHtJMM=</DQ><InverseQ>u2FLtUyu68id27Xtsh5WbHoRAg2w53wZem8ihWPG4HTTk+z79LjPf1W+KzivoWmtz7E22Bbmpy4I0VlhWmpQBkkfxq4VX1/vIW3QTnHP88Td1P1whPp5zlz8L9+YFRilxq4I8AOb364excRUaRAtWxdPP54iS53sNMsucp/Ji8Q=</InverseQ><D>SyavA0JVly2vpAgbJCPrOXVwsSAENnuVhgYA1Uh6NyV5E2zmOIQqColqXSzPQRP1tzHg+O2ZTkP7U7hg2twExcE8oTllBEqOwyyGGW6DfdaGBfduMhfPIABdxJza46leG8zjQvLMxncOm7+NEt4RsoxB3/9vjJQsodGeHuyYOV1G37QQkSAE2O9rm2fmrH72FCZ4JJzIiacHM2nNCimKIPLfBGL0GOmkHi0LonYD3CRocuJRXeXaBhvhBJu+GGXVUn5ea4TcMDu6iO3xsGwByr2mZszG4YjbFUi7KFOMw9ZP+asdJjQBh0EXpYbO8T+LSnvVmVvDey7rPDsW5+4iIQ==</D></RSAKeyValue>";

    /// <summary>Serializes the document and wraps it in the signed envelope {payload, signature} (RSA, SHA-256, PKCS#1 v1.5).</summary>
    public static string Sign(object document)
    {
        var data = new UTF8Encoding(false).GetBytes(Engine.Json.Serialize(document));
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(PrivateKey);
            return Engine.Json.Serialize(new Envelope { payload = Convert.ToBase64String(data), signature = Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        }
    }
    public static string Expires(DateTime utc) { return utc.ToUniversalTime().ToString("o"); }

    /// <summary>Catalogs every file under the client folder ('/' paths, ordinal order) and, when a payload folder is given, copies each file there as &lt;sha256&gt;.</summary>
    public static Manifest Catalog(string clientFolder, long version, DateTime expiresUtc, string payloadFolder = null, params string[] remove)
    {
        var rootPath = Path.GetFullPath(clientFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (payloadFolder != null) Directory.CreateDirectory(payloadFolder);
        var files = Directory.GetFiles(rootPath, "*", SearchOption.AllDirectories)
            .Select(full => new { full, path = full.Substring(rootPath.Length).Replace(Path.DirectorySeparatorChar, '/') })
            .Where(x => !x.path.StartsWith(".empyrean/", StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.path, StringComparer.Ordinal)
            .Select(x =>
            {
                var p = new Payload { path = x.path, sha256 = Engine.Hash(x.full), size = new FileInfo(x.full).Length };
                if (payloadFolder != null) File.Copy(x.full, Path.Combine(payloadFolder, p.sha256), true);
                return p;
            }).ToArray();
        return new Manifest { schema = 1, version = version, expires = Expires(expiresUtc), files = files, remove = remove };
    }
    /// <summary>A release head for the exact signed catalog text.</summary>
    public static ReleaseHead Head(string catalogText, long version, DateTime expiresUtc)
    {
        return new ReleaseHead { schema = 1, version = version, expires = Expires(expiresUtc), manifestSha256 = Engine.Digest(catalogText) };
    }
    /// <summary>Writes manifest.json, release.json and payload/ for a client folder, with remove as the catalog's managed deletes; returns the catalog text.</summary>
    public static string Publish(string clientFolder, string outFolder, long version, double daysValid, params string[] remove)
    {
        Directory.CreateDirectory(outFolder); var until = DateTime.UtcNow.AddDays(daysValid);
        var catalog = Sign(Catalog(clientFolder, version, until, Path.Combine(outFolder, "payload"), remove));
        File.WriteAllText(Path.Combine(outFolder, "manifest.json"), catalog);
        File.WriteAllText(Path.Combine(outFolder, "release.json"), Sign(Head(catalog, version, until)));
        return catalog;
    }
}
