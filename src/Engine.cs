using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// The updater core: signed catalogs and release heads, path guards, the journalled install with
/// rollback, the verified-files cache, and the small helpers the launcher shares.
/// </summary>
public static class Engine
{
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    public static int HashReads;

    public static string Safe(string root, string relative, bool local = false) { throw new NotImplementedException(); }
    public static string State(string root) { throw new NotImplementedException(); }
    public static long Version(string root) { throw new NotImplementedException(); }
    public static Manifest Previous(string root) { throw new NotImplementedException(); }
    public static string Hash(string path) { throw new NotImplementedException(); }
    public static string Digest(string text) { throw new NotImplementedException(); }
    public static void Atomic(string path, string text) { throw new NotImplementedException(); }
    public static Manifest Verify(string json, long minimumVersion = 0, bool enforceExpiry = true) { throw new NotImplementedException(); }
    public static ReleaseHead VerifyHead(string json, long minimumVersion) { throw new NotImplementedException(); }
    public static void Install(string root, string json) { throw new NotImplementedException(); }
    public static void Recover(string root) { throw new NotImplementedException(); }
    public static Dictionary<string, Stamp> Cache(string root) { throw new NotImplementedException(); }
    public static bool Cached(string target, Payload entry, Dictionary<string, Stamp> cache) { throw new NotImplementedException(); }
    public static bool CachedInstallReady(string root, ReleaseHead head) { throw new NotImplementedException(); }
    public static Task<List<Payload>> Prepare(string root, string json, CancellationToken token, Action<string, double> progress, bool repair = false) { throw new NotImplementedException(); }
    public static bool Running(string root) { throw new NotImplementedException(); }
    public static void Link(string path) { throw new NotImplementedException(); }
}
