/*
 * Handles the launcher's account sign-in form and account tab clicks, and runs an end-to-end check
 * of the update engine against a fixture folder. Submit validates both fields, logs in through the
 * owner's compApi, saves the session, switches the dashboard to the account heroes tab and then
 * refreshes account data. The owner's busy flag blocks overlapping sign-ins. Run drives Engine
 * through verification, install, caching, rollback, deletion and news checks in a fixed order,
 * because later steps reuse the installed client. It writes its lines to results.txt and returns 0
 * on success or 1 at the first failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms=System.Windows.Forms;
using MediaColor=System.Windows.Media.Color;
using Diagnostics=System.Drawing.Imaging;

public partial class Launcher:Window{
  sealed partial class ei{
    public async Task Submit(){
      // Returns at once while a sign-in is in flight, so a second click or Return press cannot
      // start another login.
      if(ako.compAuthBusy)return;
      string login=user.Text.Trim().ToLowerInvariant();
      // The login is trimmed and lowercased before the check, so " Hero01 " becomes "hero01" and
      // passes.
      if(!Regex.IsMatch(login,"^[a-z0-9]{4,10}$")){error.Text="Account: 4-10 letters or numbers.";user.Focus();return;}
      // The range 0x21-0x7e is printable ASCII without the space, so spaces and non-English
      // characters fail, as does any length outside 8 to 20.
      if(!Regex.IsMatch(pass.Password,"^[\\x21-\\x7e]{8,20}$")){error.Text="Password: 8-20 English characters, no spaces.";pass.Focus();return;}
      // The busy flag and the disabled button are set before the await. The catch resets both,
      // while success clears only the flag, after the session is saved.
      ako.compAuthBusy=true;submit.IsEnabled=false;error.Foreground=B(DMut,255);error.Text="Connecting securely…";
      try{
        await ako.compApi.Login(login,pass.Password);
        pass.Clear();
        CompanionSession.Save(ako.compApi.Token,ako.compApi.Account);
        // The error and page state must be set before compRelayout, so the rebuilt layout opens on
        // the heroes tab.
        ako.compAuthError=null;ako.compAuthBusy=false;ako.dashPage="account";ako.compAccountTab="heroes";
        ako.compRelayout();
        // A failure in the login, the save or this refresh all reach the catch, which shows the
        // exception message in the error colour.
        await ako.RefreshCompanionAccount(true);
      }catch(Exception ex){ako.compAuthBusy=false;pass.Clear();submit.IsEnabled=true;error.Foreground=B(MediaColor.FromRgb(255,150,165),255);error.Text=ex.Message;}
    }
    public async void SubmitClick(object o,RoutedEventArgs e){await go();}
    public async void SubmitKey(object o,KeyEventArgs e){if(e.Key==Key.Return) await go();}
  }
  /// <summary>
  /// Holds the owning window and the layout callback that every tab handler pointing at it shares.
  /// </summary>
  sealed class em{
    public Launcher owner;public Action layout;
    public em(){}
  }
  sealed class en{
    public em outer;public string key;
    /// <summary>
    /// The tab key is stored before layout runs, so the redraw shows the new tab. Only the
    /// warehouse tab fetches account data again.
    /// </summary>
    public async void OnTabClick(object o,MouseButtonEventArgs e){
      outer.owner.compAccountTab=key;
      outer.layout();
      if(key=="warehouse") await outer.owner.RefreshCompanionAccount(true);
    }
  }
  /// <summary>
  /// Adds a PASS or FAIL line and counts failures. The log list must be assigned before Record is
  /// called.
  /// </summary>
  sealed class et{ public List<string> log; public int fail; public void Record(string n,bool ok){log.Add((ok?"PASS ":"FAIL ")+n);if(!ok)fail++;} }
}
/// <summary>
/// Each check throws when it fails, so the catch records the first failing step and stops the run.
/// results.txt is written on both paths.
/// </summary>
public static class Integration{public static int Run(string fixture){var r=new List<string>();try{
  // Each of the four bad manifests counts as rejected only if Verify throws, for any reason.
  var json=File.ReadAllText(Path.Combine(fixture,"valid.json"));var m=Engine.Verify(json);r.Add("valid signed manifest accepted");foreach(var n in new[]{"expired","traversal","duplicate","tampered"}){var rejected=false;try{Engine.Verify(File.ReadAllText(Path.Combine(fixture,n+".json")));}catch{rejected=true;}if(!rejected)throw new Exception("Accepted "+n);r.Add(n+" rejected");}
  // A second argument one above the manifest's own version must make Verify throw.
  var downgrade=false;try{Engine.Verify(json,m.version+1);}catch{downgrade=true;}if(!downgrade)throw new Exception("Downgrade accepted");r.Add("downgrade rejected");
  // Payloads are staged under their sha256 names, where Install looks for them.
  var root=Path.Combine(fixture,"client");Directory.CreateDirectory(root);var staging=Path.Combine(Engine.State(root),"staging");Directory.CreateDirectory(staging);foreach(var f in m.files)File.Copy(Path.Combine(fixture,"payload",f.sha256),Path.Combine(staging,f.sha256),true);Engine.Install(root,json);
  foreach(var f in m.files)if(Engine.Hash(Engine.Safe(root,f.path))!=f.sha256)throw new Exception("Clean install mismatch");r.Add("clean install verified");Engine.Install(root,json);r.Add("no-op install verified");
  // The release notice must carry the digest of this exact manifest text, and checking it with 2
  // must fail.
  var head=File.ReadAllText(Path.Combine(fixture,"head.json"));var release=Engine.VerifyHead(head,1);if(release.manifestSha256!=Engine.Digest(json))throw new Exception("Release notice catalog digest mismatch");var expired=false;try{Engine.VerifyHead(File.ReadAllText(Path.Combine(fixture,"headexpired.json")),0);}catch{expired=true;}if(!expired)throw new Exception("Expired release notice accepted");var staleHead=false;try{Engine.VerifyHead(head,2);}catch{staleHead=true;}if(!staleHead)throw new Exception("Release notice downgrade accepted");r.Add("signed release notice binds catalog and rejects expiry/downgrade");
  // Deleting the cache file simulates a cold start, and the finally block restores it. With every
  // file locked, any hash read during three warm starts or the install would throw, and HashReads
  // must stay 0.
  var verifiedCachePath=Path.Combine(Engine.State(root),"verified-files.json");var cacheBackup=File.ReadAllText(verifiedCachePath);File.Delete(verifiedCachePath);Engine.HashReads=0;var untrustedMissingCache=Engine.CachedInstallReady(root,release);if(untrustedMissingCache)throw new Exception("Missing verification cache trusted");var coldPlan=Engine.Prepare(root,json,System.Threading.CancellationToken.None,(text,value)=>{},false).GetAwaiter().GetResult();if(coldPlan.Count!=0||Engine.HashReads==0)throw new Exception("Cold cache did not verify unchanged content");var cleanReady=Engine.CachedInstallReady(root,release);if(!cleanReady)throw new Exception("Fresh verified cache not ready");var healthyLocks=new List<FileStream>();try{foreach(var f in m.files)healthyLocks.Add(File.Open(Engine.Safe(root,f.path),FileMode.Open,FileAccess.Read,FileShare.None));Engine.HashReads=0;for(var startup=0;startup<3;startup++){var noOp=Engine.Prepare(root,json,System.Threading.CancellationToken.None,(text,value)=>{},false).GetAwaiter().GetResult();if(noOp.Count!=0)throw new Exception("No-op startup planned changes");}Engine.Install(root,json);if(Engine.HashReads!=0)throw new Exception("Repeated startup or no-op install hashed client files");}finally{foreach(var held in healthyLocks)held.Dispose();File.WriteAllText(verifiedCachePath,cacheBackup);}r.Add("cold cache verifies content once; three warm-cache starts with locked healthy files hash nothing; no-op install also skips all files");
  {var cache=Engine.Cache(root);var entry=m.files[0];var target=Engine.Safe(root,entry.path);if(!Engine.Cached(target,entry,cache))throw new Exception("Verified metadata was not saved");using(var locked=File.Open(target,FileMode.Open,FileAccess.Read,FileShare.None)){var noOp=Engine.Prepare(root,json,System.Threading.CancellationToken.None,(text,value)=>{}).GetAwaiter().GetResult();if(noOp.Count!=0)throw new Exception("No-op quick check scheduled downloads");var repairForced=false;try{Engine.Prepare(root,json,System.Threading.CancellationToken.None,(text,value)=>{},true).GetAwaiter().GetResult();}catch(IOException){repairForced=true;}if(!repairForced)throw new Exception("Repair did not force a hash scan");}r.Add("quick startup skips content reads; explicit Repair forces hashes");
    // A 5-second shift of the write time must make Cached false. The original time is restored so
    // later steps still treat the file as verified.
    var written=File.GetLastWriteTimeUtc(target);File.SetLastWriteTimeUtc(target,written.AddSeconds(5));if(Engine.Cached(target,entry,cache))throw new Exception("Changed metadata trusted");File.SetLastWriteTimeUtc(target,written);r.Add("changed timestamps invalidate cached verification");}
  // The update is verified against the current version and staged in the same way.
  var update=File.ReadAllText(Path.Combine(fixture,"update.json"));var um=Engine.Verify(update,m.version);foreach(var f in um.files)File.Copy(Path.Combine(fixture,"payload",f.sha256),Path.Combine(staging,f.sha256),true);
  // Hashes are taken before Lang.template is locked. Install must fail on that lock, and after
  // Recover every file must match its earlier hash.
  var lang=Engine.Safe(root,"Data/Local/Lang.template");var before=m.files.ToDictionary(f=>f.path,f=>Engine.Hash(Engine.Safe(root,f.path)));using(var locked=File.Open(lang,FileMode.Open,FileAccess.Read,FileShare.None)){var refused=false;try{Engine.Install(root,update);}catch{refused=true;}if(!refused)throw new Exception("Locked file accepted");}Engine.Recover(root);foreach(var f in m.files)if(Engine.Hash(Engine.Safe(root,f.path))!=before[f.path])throw new Exception("Rollback mismatch");r.Add("locked file fails safely; earlier replacements rolled back");
  Engine.Install(root,update);foreach(var f in um.files)if(Engine.Hash(Engine.Safe(root,f.path))!=f.sha256)throw new Exception("Update mismatch");r.Add("client and launcher self-update payloads installed");
  // A user-edited obsolete.dat must block the deletion and keep its text. Once it is rewritten as
  // "old", the same install must remove it.
  var del=File.ReadAllText(Path.Combine(fixture,"delete.json"));var obsolete=Engine.Safe(root,"obsolete.dat");File.WriteAllText(obsolete,"user modified");var modifiedDeleteRefused=false;try{Engine.Install(root,del);}catch{modifiedDeleteRefused=true;}if(!modifiedDeleteRefused||File.ReadAllText(obsolete)!="user modified")throw new Exception("Modified obsolete file lost");r.Add("modified managed deletion refused");File.WriteAllText(obsolete,"old");Engine.Install(root,del);if(File.Exists(obsolete))throw new Exception("Managed deletion failed");r.Add("signed managed deletion backed up and applied");
  // Twelve items go in and eight must come out. Three lookalike or wrong-channel links must be
  // refused, and a feed dated 31 days back must throw.
  var feed=new NewsFeed{updatedAt=DateTime.UtcNow.ToString("o"),items=Enumerable.Range(0,12).Select(i=>new NewsItem{headline="Preview dispatch "+i,summary="Plain text",url="https://discord.com/channels/100000000000000001/100000000000000002/"+(1000+i)}).ToArray()};var parsed=Launcher.ParseNews(Engine.Json.Serialize(feed));if(parsed.items.Length!=8)throw new Exception("News limit failed");if(Launcher.SafeNewsUrl("javascript:alert(1)")||Launcher.SafeNewsUrl("https://discord.com.evil/channels/1/2/3")||Launcher.SafeNewsUrl("https://discord.com/channels/100000000000000001/999/123"))throw new Exception("Unsafe news link accepted");feed.updatedAt=DateTime.UtcNow.AddDays(-31).ToString("o");var stale=false;try{Launcher.ParseNews(Engine.Json.Serialize(feed));}catch{stale=true;}if(!stale)throw new Exception("Stale snapshot accepted");r.Add("news count bounded; only configured public announcement URLs accepted; stale snapshots rejected");
  // PASS is added last, so its presence in results.txt marks a complete run.
  r.Add("PASS");File.WriteAllLines(Path.Combine(fixture,"results.txt"),r);return 0;}catch(Exception ex){r.Add("FAIL: "+ex);File.WriteAllLines(Path.Combine(fixture,"results.txt"),r);return 1;}}}
