/*
 * Verifies one native display-mode index for the MU client and caches verified results in a JSON
 * profile file. It writes a recovery journal first. It then writes the test mode into
 * LauncherOption.if and two registry values, launches main.exe, watches the viewport and restores
 * the prior state. RestoreUnlocked undoes the files and registry from that journal, and
 * RecoverPending and Run call it while holding the same named mutex. Profile lookups are keyed by
 * a context made from the manifest-verified main.exe hash and a fingerprint of the current raw
 * mode list, so cached mappings stop matching when either changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
public static class MuNativeDisplayCalibration
{
    /// <summary>
    /// Both paths are relative to the client root and are always resolved through FilePath before
    /// use.
    /// </summary>
    public const string ProfilePath = ".empyrean/native-display-calibration.json";
    public const string JournalPath = ".empyrean/display-calibration-recovery.json";
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current session. Run and RecoverPending both
    /// take it without waiting, so a test and a recovery cannot overlap.
    /// </summary>
    const string LockName = "Local\\EmpyreanMU-NativeDisplayCalibration-v1";
    /// <summary>
    /// Builds the list that Context fingerprints. Remote lists carry each mode's RemoteIndex, and
    /// local lists carry Index.
    /// </summary>
    static System.Collections.Generic.List<CalibrationRawMode> Raw(bool remote){
        return (remote ? MuDisplayModes.RemoteList() : MuDisplayModes.RawList()).Select(m=>new CalibrationRawMode(remote ? m.RemoteIndex.Value : m.Index,m.Width,m.Height,m.Frequency,m.Flags,32)).ToList();
    }
    /// <summary>
    /// Run calls this with index -16 (GWL_STYLE) to read the test window's style bits.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetWindowLong(IntPtr window,int index);
    static string FilePath(string root,string relative){return Engine.Safe(root,relative,true);}
    /// <summary>
    /// Returns null only when the file is absent, which callers read as "no state". Files shorter
    /// than 2 bytes or longer than the limit, reparse points, and invalid UTF-8 all throw instead.
    /// </summary>
    static string ReadBounded(string path,int limit){
        var info=new FileInfo(path);if(!info.Exists)return null;
        if(info.Length<2||info.Length>limit||(info.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Display calibration state needs recovery.");
        return File.ReadAllText(path,new System.Text.UTF8Encoding(false,true));
    }
    /// <summary>
    /// Validates a parsed journal and returns the backed-up option bytes. The 90000-character cap
    /// fits the 65536-byte limit, since 65536 bytes encode to 87384 base64 characters. The decoded
    /// text must hash to OriginalSha256. The MuOptionDocument and before-image objects are built
    /// only so their constructors check the data, and are then discarded.
    /// </summary>
    static byte[] Decode(NativeProbeJournal j)
    {
        if(j==null || j.Schema!=1 || j.OriginalFile==null || j.OriginalFile.Length>90000 || !CalibrationContext.Hash(j.OriginalSha256) || j.Allowed==null || j.Allowed.Length<1 || j.Allowed.Length>36)throw new InvalidDataException("Invalid display-test recovery record.");
        var data=Convert.FromBase64String(j.OriginalFile);
        if(data.Length>65536 || Engine.Digest(new System.Text.UTF8Encoding(false,true).GetString(data))!=j.OriginalSha256)throw new InvalidDataException("Display-test backup checksum failed.");
        new MuOptionDocument(data);
        foreach(var t in j.Allowed)new NativeDisplayBeforeImage(t.Desktop,t.Remote,t.Window,j.RegistryDesktop,j.RegistryFull);
        return data;
    }
    static NativeDisplayBeforeImage Image(MuOptionDocument d,IMuOptionRegistry r){return new NativeDisplayBeforeImage(d.DesktopIndex,d.RemoteIndex,d.WindowMode,r.Read("DisplayDeviceModeIndex"),r.Read("FullScreenMode"));}
    static NativeProbeTuple Tuple(MuOptionDocument d){
        return new NativeProbeTuple{Desktop=d.DesktopIndex,Remote=d.RemoteIndex,Window=d.WindowMode};
    }
    /// <summary>
    /// A tuple matches only when desktop index, remote index and window mode are all equal.
    /// </summary>
    static bool SameTuple(NativeProbeTuple t,MuOptionDocument d){
        return t.Desktop==d.DesktopIndex&&t.Remote==d.RemoteIndex&&t.Window==d.WindowMode;
    }
    /// <summary>
    /// Reports true if any process named "main" or "Mu" is alive. If HasExited throws, for example
    /// on access denial, the process counts as running.
    /// </summary>
    static bool AnyNativeRunning()
    {
        foreach(var name in new[]{"main","Mu"})foreach(var p in System.Diagnostics.Process.GetProcessesByName(name))using(p){try{if(!p.HasExited)return true;}catch{return true;}}
        return false;
    }
    /// <summary>
    /// Checks the raw JSON shape before typed deserialization. It needs exactly the nine named keys
    /// with the expected types, and three int fields in each Allowed tuple. Each registry history
    /// holds at most 36 values, within 0–4095 for desktop and 0–1 for full screen.
    /// </summary>
    static NativeProbeJournal Journal(string raw)
    {
        var d=Engine.Json.DeserializeObject(raw) as System.Collections.Generic.Dictionary<string,object>;
        var names=new[]{"Schema","OriginalFile","OriginalSha256","RegistryDesktop","RegistryFull","Allowed","DesktopTouched","WrittenDesktop","WrittenFull"};
        if(d==null||d.Count!=names.Length||names.Any(k=>!d.ContainsKey(k))||!(d["Schema"] is int)||(int)d["Schema"]!=1||!(d["OriginalFile"] is string)||!(d["OriginalSha256"] is string)||!(d["DesktopTouched"] is bool)||(d["RegistryDesktop"]!=null&&!(d["RegistryDesktop"] is int))||(d["RegistryFull"]!=null&&!(d["RegistryFull"] is int))||!(d["Allowed"] is object[])||!(d["WrittenDesktop"] is object[])||!(d["WrittenFull"] is object[]))throw new InvalidDataException("Invalid display-test recovery record.");
        foreach(var value in (object[])d["Allowed"])
        {
            var t=value as System.Collections.Generic.Dictionary<string,object>;
            if(t==null||t.Count!=3||new[]{"Desktop","Remote","Window"}.Any(k=>!t.ContainsKey(k)||!(t[k] is int)))throw new InvalidDataException("Invalid display-test recovery tuple.");
        }
        foreach(var key in new[]{"WrittenDesktop","WrittenFull"}){
            var values=(object[])d[key]; if(values.Length>36||values.Any(v=>!(v is int)||(int)v<0||(int)v>(key=="WrittenFull"?1:4095)))throw new InvalidDataException("Invalid display-test registry history.");
        }
        return Engine.Json.Deserialize<NativeProbeJournal>(raw);
    }
    /// <summary>
    /// Callers must hold the mutex. A missing journal means nothing to restore. Every consistency
    /// check runs before any write, so a failed check leaves the current settings untouched and
    /// keeps the journal.
    /// </summary>
    static void RestoreUnlocked(string root,IMuOptionRegistry registry)
    {
        string journalFile=FilePath(root,JournalPath);
        string raw=ReadBounded(journalFile,131072);if(raw==null)return;
        if(AnyNativeRunning())throw new InvalidOperationException("Close MU clients before restoring display-test settings.");
        NativeProbeJournal j=Journal(raw);
        byte[] before=Decode(j);MuOptionDocument beforeDoc=new MuOptionDocument(before);
        string file=FilePath(root,"LauncherOption.if");
        byte[] currentBytes=File.ReadAllBytes(file);MuOptionDocument current=new MuOptionDocument(currentBytes);
        // The file counts as the test's own when it equals the backup, or equals the backup with
        // only the current display fields put in. Any other edit during the test fails this check.
        bool owned=currentBytes.SequenceEqual(before)||currentBytes.SequenceEqual(beforeDoc.WithDisplay(current.DesktopIndex,current.RemoteIndex,current.WindowMode));
        if(!owned||!j.Allowed.Any(t=>SameTuple(t,current)))throw new System.IO.IOException("Display settings changed during the test. Your current settings were preserved; staff must review recovery.");
        int? desktop=registry.Read("DisplayDeviceModeIndex");
        int? full=registry.Read("FullScreenMode");
        // A changed desktop registry value is accepted only if this test wrote that field and the
        // value appears in WrittenDesktop. Remote-only tests never set DesktopTouched.
        if((desktop!=j.RegistryDesktop)&&(!j.DesktopTouched||!j.WrittenDesktop.Any(v=>desktop==v)))throw new System.IO.IOException("Another launcher changed the display registry during testing. Current settings were preserved.");
        if(full!=j.RegistryFull&&!j.WrittenFull.Any(v=>full==v))throw new System.IO.IOException("Display registry recovery requires review.");
        // Writes happen only where values differ, so a state that is already restored gives a pure
        // verification pass.
        if(!currentBytes.SequenceEqual(before))GameOptions.AtomicBytes(file,before);
        if(desktop!=j.RegistryDesktop)registry.Write("DisplayDeviceModeIndex",j.RegistryDesktop);
        if(full!=j.RegistryFull)registry.Write("FullScreenMode",j.RegistryFull);
        // Re-reads the file and both registry values after writing rather than trusting the
        // writes.
        bool verified=File.ReadAllBytes(file).SequenceEqual(before)&&registry.Read("DisplayDeviceModeIndex")==j.RegistryDesktop&&registry.Read("FullScreenMode")==j.RegistryFull;
        if(!verified)throw new System.IO.IOException("Display-test restoration could not be verified.");
        // The journal is deleted only after verification succeeds. Any earlier throw leaves it in
        // place for the next RecoverPending or Run.
        File.Delete(journalFile);
    }
    public static void RecoverPending(string root)
    {
        using(var mutex=new Mutex(false,LockName))
        {
            // WaitOne(0) does not block. An abandoned mutex means a previous holder died, and
            // ownership still passes to this thread, which then performs the restore.
            bool owned=false;try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
            if(!owned)throw new InvalidOperationException("A display test is already running. Wait for it to finish.");
            // ReleaseMutex runs in finally, so a failed restore still frees the lock.
            try{RestoreUnlocked(root,new MuOptionRegistry());}finally{mutex.ReleaseMutex();}
        }
    }
    /// <summary>
    /// Refuses to build a context unless main.exe exists and matches the single main.exe entry of
    /// the previous manifest in both size and hash.
    /// </summary>
    public static CalibrationContext Context(string root,int width,int height,bool remote,bool windowed)
    {
        var manifest=Engine.Previous(root);
        var main=manifest==null||manifest.files==null?null:manifest.files.SingleOrDefault(f=>f.path.Equals("main.exe",StringComparison.OrdinalIgnoreCase));
        string mainPath=FilePath(root,"main.exe");
        if(main==null||!File.Exists(mainPath)||new FileInfo(mainPath).Length!=main.size||Engine.Hash(mainPath)!=main.sha256)throw new InvalidDataException("Finish the signed client update before testing display modes.");
        return new CalibrationContext(main.sha256,NativeDisplayCandidateOrder.Fingerprint(contextModes(remote)),width,height,remote,windowed);
    }
    /// <summary>
    /// Validates the raw JSON first. It needs exactly the keys Schema (int 1) and Profiles (array),
    /// and each row needs exactly the eight listed keys with their types. After typed
    /// deserialization the array may hold at most 128 rows.
    /// </summary>
    static System.Collections.Generic.List<MeasuredNativeDisplayProfile> Profiles(string root)
    {
        string raw=ReadBounded(FilePath(root,ProfilePath),131072);
        if(raw==null)return new System.Collections.Generic.List<MeasuredNativeDisplayProfile>();
        var root0=Engine.Json.DeserializeObject(raw) as System.Collections.Generic.Dictionary<string,object>;
        object schema,array;if(root0==null||root0.Count!=2||!root0.TryGetValue("Schema",out schema)||!(schema is int)||(int)schema!=1||!root0.TryGetValue("Profiles",out array)||!(array is object[]))throw new InvalidDataException("Invalid display calibration cache.");
        string[] rowKeys={"MainSha256","ModeFingerprint","MeasuredAtUtc","Width","Height","NativeIndex","Remote","Windowed"};
        foreach(var value in (object[])array)
        {
            var row=value as System.Collections.Generic.Dictionary<string,object>;
            if(row==null||row.Count!=rowKeys.Length||rowKeys.Any(n=>!row.ContainsKey(n))||!(row["MainSha256"] is string)||!(row["ModeFingerprint"] is string)||!(row["MeasuredAtUtc"] is string)||!(row["Width"] is int)||!(row["Height"] is int)||!(row["NativeIndex"] is int)||!(row["Remote"] is bool)||!(row["Windowed"] is bool))throw new InvalidDataException("Incomplete display measurement.");
        }
        var file=Engine.Json.Deserialize<NativeProfileFile>(raw);
        if(file==null||file.Schema!=1||file.Profiles==null||file.Profiles.Length>128)throw new InvalidDataException("Invalid display calibration cache.");
        var profiles=file.Profiles.Select(p=>
        {
            DateTime measured;
            // Timestamps are parsed round-trip and invariant. The serializer writes them with the
            // "o" format, and they are normalized to UTC.
            if(p==null||!DateTime.TryParse(p.MeasuredAtUtc,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out measured))
                throw new InvalidDataException("Invalid display measurement.");
            return new MeasuredNativeDisplayProfile(
                new CalibrationContext(p.MainSha256,p.ModeFingerprint,p.Width,p.Height,p.Remote,p.Windowed),
                p.NativeIndex,
                measured.ToUniversalTime());
        }).ToList();
        return new System.Collections.Generic.List<MeasuredNativeDisplayProfile>(new MeasuredNativeDisplayProfiles(profiles).All);
    }
    /// <summary>
    /// Returns null before calling Context when no cache file exists, so main.exe is not hashed in
    /// that case. With a cache present, Context throws if main.exe fails verification.
    /// </summary>
    public static int? FindIndex(string root,int width,int height,bool remote,bool windowed)
    {
        if(!File.Exists(FilePath(root,ProfilePath)))return null;
        var context=Context(root,width,height,remote,windowed);
        var measured=new MeasuredNativeDisplayProfiles(Profiles(root)).Find(context);
        return measured==null?(int?)null:measured.NativeIndex;
    }
    /// <summary>
    /// Candidate order is a measured mapping first. After that, remote sessions use the verified
    /// remote table keyed like "1024x768", and local ones use the configured native table. A size
    /// found in neither throws rather than searching indexes.
    /// </summary>
    public static NativeDisplayCandidate VerificationCandidate(string root,MuDisplayMode selected,bool windowed,bool remote)
    {
        if(selected==null)throw new InvalidOperationException("Choose a supported mode first.");
        int? measured=FindIndex(root,selected.Width,selected.Height,remote,windowed);
        if(measured!=null)return new NativeDisplayCandidate(measured.Value,NativeCandidateKind.MeasuredMapping);
        int? configured=null;
        if(remote){
            int firstRemote;
            if(MuDisplayModes.VerifiedRemoteModes.TryGetValue(string.Concat(selected.Width,"x",selected.Height),out firstRemote))
                configured=firstRemote;
        }else configured=MuNativeConfigTable.ConfiguredIndex(root,selected.Width,selected.Height);
        if(configured==null)throw new InvalidOperationException("This size has no saved or configured native mapping. Choose a supported mode; no index search will run.");
        return new NativeDisplayCandidate(configured.Value,NativeCandidateKind.ConfiguredMapping);
    }
    public static System.Collections.Generic.HashSet<string> MeasuredSizes(string root,bool remote,bool windowed)
    {
        var measured=new System.Collections.Generic.HashSet<string>();
        if(!File.Exists(FilePath(root,ProfilePath)))return measured;
        // 800x600 is used only to get the hash and mode fingerprint. Width and height are not
        // compared below, so every cached size for this client, mode list, remote and windowed
        // flag is returned as "WxH".
        var context=Context(root,800,600,remote,windowed);
        foreach(var p in Profiles(root))if(p.Context.MainSha256==context.MainSha256&&p.Context.ModeFingerprint==context.ModeFingerprint&&p.Context.Remote==remote&&p.Context.Windowed==windowed)measured.Add(p.Context.Width+"x"+p.Context.Height);
        return measured;
    }
    /// <summary>
    /// Remote lists pass through unfiltered. Local modes are kept only when the configured table
    /// knows the size or a measurement exists for it.
    /// </summary>
    public static System.Collections.Generic.List<MuDisplayMode> SupportedChoices(string root,System.Collections.Generic.IEnumerable<MuDisplayMode> raw,bool remote,bool windowed)
    {
        if(remote)return raw.ToList();
        var measured=MeasuredSizes(root,false,windowed);
        return MuDisplayModes.WithNativeModes(raw).Where(m=>MuNativeConfigTable.KnownSize(m.Width,m.Height)||measured.Contains(m.Width+"x"+m.Height)).ToList();
    }
    static void SaveProfile(string root,MeasuredNativeDisplayProfile measured)
    {
        // Rebuilds the context and compares keys. If main.exe or the mode list changed while the
        // test ran, nothing is saved.
        if(Context(root,measured.Context.Width,measured.Context.Height,measured.Context.Remote,measured.Context.Windowed).Key!=measured.Context.Key)throw new System.IO.IOException("Display or client changed during testing. No mapping was saved.");
        // Replaces any entry with the same key, keeps the 127 newest others and adds the new one.
        // The file therefore never exceeds the 128-row limit that Profiles enforces.
        var profiles=Profiles(root).Where(p=>p.Context.Key!=measured.Context.Key).OrderByDescending(p=>p.MeasuredAtUtc).Take(127).ToList();profiles.Add(measured);
        var file=new NativeProfileFile{Profiles=profiles.Select(p=>new NativeProfileRow{MainSha256=p.Context.MainSha256,ModeFingerprint=p.Context.ModeFingerprint,Width=p.Context.Width,Height=p.Context.Height,Remote=p.Context.Remote,Windowed=p.Context.Windowed,NativeIndex=p.NativeIndex,MeasuredAtUtc=p.MeasuredAtUtc.ToString("o")}).ToArray()};
        GameOptions.AtomicBytes(FilePath(root,ProfilePath),new System.Text.UTF8Encoding(false).GetBytes(Engine.Json.Serialize(file)));
        // Reads the saved mapping back through the normal lookup path to confirm it round-trips.
        var persisted=FindIndex(root,measured.Context.Width,measured.Context.Height,measured.Context.Remote,measured.Context.Windowed);
        if(persisted!=measured.NativeIndex)throw new System.IO.IOException("Display calibration was not saved correctly.");
    }
    /// <summary>
    /// First checks that the process ID still belongs to the launched process by comparing creation
    /// time. It then asks the window to close and polls 150 times at 200 ms, about 30 seconds. It
    /// repeats the close request every fifth poll (about every second) and shows the user prompt
    /// once, on the fifteenth poll (about 3 seconds).
    /// </summary>
    static void StopRequest(Process p,DateTime created,IProgress<string> progress)
    {
        if(p==null||p.HasExited)return;
        DateTime current;
        if(!MuProcessIdentity.TryGetCreationTimeUtc(p.Id,out current)||current!=created)throw new System.IO.IOException("Display-test process identity changed.");
        try{p.Refresh();p.CloseMainWindow();}catch{}
        for(int i=0;i<150;i++){if(p.WaitForExit(200))return;if(i%5==4)try{p.Refresh();p.CloseMainWindow();}catch{}if(i==14&&progress!=null)progress.Report("Close the MU test window to finish restoring settings.");}
        throw new System.IO.IOException("Close the MU test window, then reopen Settings. The display test has not changed your saved selection.");
    }
    /// <summary>
    /// Runs the whole test on a thread-pool thread. Progress and cancellation are passed through.
    /// </summary>
    public static System.Threading.Tasks.Task<MeasuredNativeDisplayProfile> RunAsync(string root,MuDisplayMode selected,bool windowed,bool remote,IProgress<string> progress,CancellationToken cancel,System.Collections.Generic.IEnumerable<NativeDisplayCandidate> testCandidates=null)
    {
        return System.Threading.Tasks.Task.Run(()=>Run(root,selected,windowed,remote,progress,cancel,testCandidates));
    }
    static MeasuredNativeDisplayProfile Run(string root,MuDisplayMode selected,bool windowed,bool remote,IProgress<string> progress,CancellationToken cancel,System.Collections.Generic.IEnumerable<NativeDisplayCandidate> testCandidates)
    {
        if(selected==null)throw new InvalidOperationException("Choose a resolution first.");
        using(var mutex=new Mutex(false,LockName))
        {
            bool owned=false;Process process=null;DateTime created=DateTime.MinValue;
            var registry=new MuOptionRegistry();
            try
            {
                try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
                if(!owned)throw new InvalidOperationException("Another display test is running.");
                // Leftovers from an interrupted test are undone first, so the "before" snapshot
                // taken below is the real user state.
                RestoreUnlocked(root,registry);
                if(Engine.Running(root)||AnyNativeRunning())throw new InvalidOperationException("Close running MU clients before testing display modes.");
                cancel.ThrowIfCancellationRequested();
                var context=Context(root,selected.Width,selected.Height,remote,windowed);
                SoundPreferences.EnsureForLaunch(root);
                MuFontInstaller.EnsureForLaunch(root);
                string option=FilePath(root,"LauncherOption.if");
                byte[] before=File.ReadAllBytes(option);
                var beforeDoc=new MuOptionDocument(before);
                var beforeImage=Image(beforeDoc,registry);
                var candidates=testCandidates==null
                    ? new System.Collections.Generic.List<NativeDisplayCandidate>{VerificationCandidate(root,selected,windowed,remote)}
                    : testCandidates.ToList();
                // Exactly one candidate is allowed. An injected list of any other length is
                // rejected.
                if(candidates.Count!=1)throw new InvalidOperationException("Only one selected mode can be verified per test. Automatic index search is disabled.");
                var journal=new NativeProbeJournal
                {
                    OriginalFile=Convert.ToBase64String(before),
                    OriginalSha256=Engine.Digest(new System.Text.UTF8Encoding(false,true).GetString(before)),
                    RegistryDesktop=beforeImage.RegistryDesktopIndex,
                    RegistryFull=beforeImage.RegistryFullScreenMode,
                    Allowed=new[]{Tuple(beforeDoc)},
                    DesktopTouched=!remote
                };
                // The journal is persisted before any setting is changed. A crash after this point
                // can always be rolled back.
                GameOptions.AtomicBytes(FilePath(root,JournalPath),new System.Text.UTF8Encoding(false).GetBytes(Engine.Json.Serialize(journal)));
                var core=new NativeDisplayCalibrationCore(context,beforeImage,candidates,DateTime.UtcNow);
                int invalid=0;
                while(core.State==NativeCalibrationState.Ready){
                    if(cancel.IsCancellationRequested){core.Cancel();break;}
                    var attempt=core.Next(DateTime.UtcNow);if(attempt==null)break;
                    // A remote test puts the candidate into the remote index and keeps the desktop
                    // index, and a local test does the reverse. Window mode becomes 1 for windowed
                    // and 0 otherwise.
                    var bytes=beforeDoc.WithDisplay(remote?beforeDoc.DesktopIndex:attempt.Candidate.NativeIndex,remote?attempt.Candidate.NativeIndex:beforeDoc.RemoteIndex,windowed?1:0);
                    var testDoc=new MuOptionDocument(bytes);
                    // The journal records the test tuple and the registry values to be written
                    // before the option file and registry change. Recovery can then recognize them
                    // as the test's own.
                    journal.Allowed=journal.Allowed.Concat(new[]{Tuple(testDoc)}).ToArray();
                    if(!remote)journal.WrittenDesktop=journal.WrittenDesktop.Concat(new[]{attempt.Candidate.NativeIndex}).Distinct().ToArray();
                    journal.WrittenFull=journal.WrittenFull.Concat(new[]{windowed?0:1}).Distinct().ToArray();
                    GameOptions.AtomicBytes(FilePath(root,JournalPath),new System.Text.UTF8Encoding(false).GetBytes(Engine.Json.Serialize(journal)));
                    GameOptions.AtomicBytes(option,bytes);
                    if(!remote)registry.Write("DisplayDeviceModeIndex",attempt.Candidate.NativeIndex);
                    registry.Write("FullScreenMode",windowed?0:1);
                    // Cancellation after the writes restores at once and reports the restoration
                    // to the core before throwing.
                    if(cancel.IsCancellationRequested){core.Cancel();core.LaunchFailed(attempt);RestoreUnlocked(root,registry);
                        core.AcknowledgeRestoration(0,DateTime.MinValue,true,Image(new MuOptionDocument(File.ReadAllBytes(option)),registry),File.ReadAllBytes(option).SequenceEqual(before),DateTime.UtcNow);
                        cancel.ThrowIfCancellationRequested();
                    }
                    if(progress!=null)progress.Report("Verifying "+selected.Width+" x "+selected.Height+" only. Do not log in.");
                    bool observed=false;
                    try{
                        var psi=new ProcessStartInfo(FilePath(root,"main.exe"));psi.WorkingDirectory=root;psi.UseShellExecute=true;process=System.Diagnostics.Process.Start(psi);if(process==null)throw new System.IO.IOException("MU did not return a test process.");
                    if(!MuProcessIdentity.TryGetCreationTimeUtc(process.Id,out created))throw new System.IO.IOException("The test process could not be identified. Close its window.");
                    core.RegisterOwnedProcess(attempt,process.Id,created,DateTime.UtcNow);
                        while(core.State==NativeCalibrationState.Observing){
                            if(cancel.IsCancellationRequested){core.Cancel();break;}
                            process.Refresh();bool exited=process.HasExited;
                            MuViewportSnapshot viewport=exited?null:MuViewport.Read(root,process.Id);
                            if(viewport!=null){
                                // WS_CAPTION (0x00C00000) marks a captioned window. If the
                                // captioned state differs from the requested window mode, the
                                // viewport is discarded as a non-match.
                                var style=GetWindowLong(process.MainWindowHandle,-16);const int WindowCaption=0x00C00000;
                                bool actualWindowed=(style&WindowCaption)!=0;
                                if(actualWindowed!=windowed)viewport=null;
                            }
                            // Re-checks exit after reading the viewport, so a size read from a
                            // dying process is not counted.
                            if(process.HasExited){exited=true;viewport=null;}
                            observed|=viewport!=null;
                            core.Observe(new NativeCalibrationObservation(process.Id,created,DateTime.UtcNow,viewport==null?0:viewport.Width,viewport==null?0:viewport.Height,viewport!=null,exited));
                            if(core.State==NativeCalibrationState.Observing)Thread.Sleep(200);
                        }
                    }catch{if(core.OwnedProcessId==0)core.LaunchFailed(attempt);throw;}
                    if(progress!=null)progress.Report(core.LastOutcome=="exact-window-match-pending-restoration"?"Resolution matched. Finishing the test...":"Selected mode did not match. Restoring settings...");
                    // The process is stopped before restoring, so the client cannot rewrite the
                    // option file after restoration.
                    int exitedProcess=process.Id;StopRequest(process,created,progress);process.Dispose();process=null;RestoreUnlocked(root,registry);
                    var restoredDoc=new MuOptionDocument(File.ReadAllBytes(option));
                    var restored=Image(restoredDoc,registry);
                    if(!core.AcknowledgeRestoration(exitedProcess,created,true,restored,File.ReadAllBytes(option).SequenceEqual(before),DateTime.UtcNow))throw new System.IO.IOException("Display-test restoration was not confirmed.");
                    if(core.State==NativeCalibrationState.Completed){SaveProfile(root,core.Profile);return core.Profile;}
                    // Three attempts in a row without any measurable viewport abort the run. An
                    // attempt that was observed resets the counter to 0.
                    if(!observed&&++invalid>=3)throw new System.IO.IOException("MU exited before a measurable test window. Copy the display report for staff; no mapping was saved.");
                    if(observed)invalid=0;
                    // The file is back to its original bytes, so the journal's allowed tuples
                    // shrink back to the original before the next attempt.
                    if(core.State==NativeCalibrationState.Ready){journal.Allowed=new[]{Tuple(beforeDoc)};GameOptions.AtomicBytes(FilePath(root,JournalPath),new System.Text.UTF8Encoding(false).GetBytes(Engine.Json.Serialize(journal)));}
                }
                cancel.ThrowIfCancellationRequested();
                throw new System.IO.IOException("The selected mode could not be verified. Previous settings were restored; no other resolution was tried.");
            }
            finally
            {
                // When this call owns the mutex, any still-tracked process is stopped and settings
                // are restored on every exit path. The inner finally releases the mutex even if
                // that cleanup throws.
                try{if(owned){StopRequest(process,created,progress);if(process!=null)process.Dispose();RestoreUnlocked(root,registry);}}
                finally{if(owned)mutex.ReleaseMutex();}
            }
        }
    }
    /// <summary>
    /// Context reads its mode list through this static delegate, which defaults to Raw. Reassigning
    /// it changes the fingerprint for every caller.
    /// </summary>
    static Func<bool,System.Collections.Generic.List<CalibrationRawMode>> contextModes=Raw;
}
