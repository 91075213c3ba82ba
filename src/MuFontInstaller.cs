/*
 * Installs the catalog-listed Arial Unicode MS file for the current Windows user, builds a display
 * diagnostics report, and defines validated value types for display calibration. The installer
 * reads the font from the program root and requires its size and SHA-256 to match the previous
 * manifest. It checks the TrueType name table, then copies the file into the per-user font folder
 * under a hash-based name. It registers that file in the current user's Fonts key and, if needed,
 * loads it into the session through the platform interface. Any failure undoes the registration,
 * session load and copy it made, in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

/// <summary>
/// Outcome of one EnsureForLaunch call; AddedThisCall and AlreadyAvailable are set as opposites on
/// the installing path.
/// </summary>
public sealed class MuFontInstallResult {
    public string Family;
    public string Sha256;
    public string InstalledPath;
    public bool SourceVerified;
    public bool AlreadyAvailable;
    public bool ManagedUserRegistration;
    public bool AddedThisCall;
    public bool SessionAvailable;
    public bool NotificationSent;
}

/// <summary>
/// GDI, user32 and HKCU registry implementation of IMuFontPlatform used by the parameterless
/// EnsureForLaunch overload.
/// </summary>
public sealed class MuWindowsFontPlatform : IMuFontPlatform {
    public const string RegistryPath="Software\\Microsoft\\Windows NT\\CurrentVersion\\Fonts";
    public const string RegistryName="Arial Unicode MS (TrueType)";
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll",CharSet=CharSet.Unicode)] private static extern int EnumFontFamiliesEx(IntPtr dc,ref LOGFONT font,EnumFontProc callback,IntPtr data,uint flags);
    [DllImport("gdi32.dll",CharSet=CharSet.Unicode)] private static extern int AddFontResourceEx(string path,uint flags,IntPtr reserved);
    [DllImport("gdi32.dll",CharSet=CharSet.Unicode)] private static extern bool RemoveFontResourceEx(string path,uint flags,IntPtr reserved);
    [DllImport("user32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool SendNotifyMessage(IntPtr window,uint message,IntPtr wparam,IntPtr lparam);
    private delegate int EnumFontProc(IntPtr font,IntPtr metrics,uint type,IntPtr data);
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct LOGFONT {
        public int height,width,escapement,orientation,weight;
        public byte italic,underline,strikeout,charset,outPrecision,clipPrecision,quality,pitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string face;
    }
    /// <summary>
    /// Per-user font folder under the local application data directory, not the machine-wide Fonts
    /// folder.
    /// </summary>
    public string UserFontsDirectory {get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Microsoft\\Windows\\Fonts");}}
    /// <summary>
    /// Returns null when the key or value is absent, so the caller can tell "not registered" apart
    /// from a registered path.
    /// </summary>
    public string ReadRegistration() {
        using(RegistryKey key=Registry.CurrentUser.OpenSubKey(RegistryPath)) {
            if(key==null||!key.GetValueNames().Contains(RegistryName,StringComparer.OrdinalIgnoreCase))return null;
            RegistryValueKind kind=key.GetValueKind(RegistryName);
            // A registration of any non-string kind is refused rather than overwritten, so a
            // foreign value is left intact.
            if(kind!=RegistryValueKind.String&&kind!=RegistryValueKind.ExpandString)throw new InvalidDataException("Arial Unicode MS has an incompatible existing font registration.");
            // The value is returned unexpanded; SamePath expands environment variables before
            // comparing.
            return key.GetValue(RegistryName,null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        }
    }
    /// <summary>
    /// Passing null deletes the value and tolerates its absence, which is how rollback restores a
    /// missing registration.
    /// </summary>
    public void WriteRegistration(string path) {
        using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RegistryPath)) {
            if(path==null)key.DeleteValue(RegistryName,false); else key.SetValue(RegistryName,path,RegistryValueKind.String);
        }
    }
    /// <summary>
    /// Enumerates font families on a memory DC and reports whether a face with this name exists,
    /// compared case-insensitively.
    /// </summary>
    public bool FamilyAvailable(string family) {
        IntPtr dc=CreateCompatibleDC(IntPtr.Zero);
        if(dc==IntPtr.Zero)throw new IOException("Windows font enumeration is unavailable.");
        bool found=false;
        // The callback reads the LOGFONT at the start of each enumerated record and returns 0 to
        // stop enumeration at the first match.
        EnumFontProc callback=delegate(IntPtr font,IntPtr metrics,uint type,IntPtr data){
            LOGFONT log=(LOGFONT)Marshal.PtrToStructure(font,typeof(LOGFONT));
            if(String.Equals(log.face,family,StringComparison.OrdinalIgnoreCase)){found=true;return 0;}
            return 1;};
        try {
            // charset 1 is GDI's default charset, which enumerates the face in every character set
            // it has.
            LOGFONT query=new LOGFONT {charset=1,face=family};
            EnumFontFamiliesEx(dc,ref query,callback,IntPtr.Zero,0);
            // Keeps the delegate reachable until the native enumeration returns, since the
            // marshalled callback pointer does not keep it alive.
            GC.KeepAlive(callback);
            return found;
        } finally {DeleteDC(dc);}
    }
    /// <summary>
    /// AddFontResourceEx returns the number of fonts loaded, so 0 means failure; flags 0 makes the
    /// font visible to other processes in the session.
    /// </summary>
    public int AddPublicFont(string path){return AddFontResourceEx(path,0,IntPtr.Zero);}
    public bool RemovePublicFont(string path){return RemoveFontResourceEx(path,0,IntPtr.Zero);}
    /// <summary>
    /// Broadcasts a font-change message with SendNotifyMessage, which does not wait for windows to
    /// process it.
    /// </summary>
    public bool NotifyFontChange(){return SendNotifyMessage(new IntPtr(0xffff),0x001d,IntPtr.Zero,IntPtr.Zero);}
}

/// <summary>
/// The static Gate lock serializes concurrent EnsureForLaunch calls within the process.
/// </summary>
public static class MuFontInstaller {
    public const string SourcePath="ARIALUNI.TTF";
    public const string Family="Arial Unicode MS";
    private static readonly object Gate=new object();
    /// <summary>
    /// 32 MiB upper bound applied both to the catalog size and to the validated bytes.
    /// </summary>
    private const int MaximumBytes=32*1024*1024;
    /// <summary>
    /// Lowercase hex without dashes, 64 characters, matching the format CalibrationContext.Hash
    /// accepts.
    /// </summary>
    private static string Digest(byte[] bytes){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Big-endian reads as used by TrueType; any read past the array throws InvalidDataException
    /// instead of IndexOutOfRangeException.
    /// </summary>
    private static int U16(byte[] b,int p){if(p<0||p+2>b.Length)throw new InvalidDataException("Invalid MU font structure.");return (b[p]<<8)|b[p+1];}
    private static uint U32(byte[] b,int p){if(p<0||p+4>b.Length)throw new InvalidDataException("Invalid MU font structure.");return ((uint)b[p]<<24)|((uint)b[p+1]<<16)|((uint)b[p+2]<<8)|b[p+3];}
    /// <summary>
    /// Uses long arithmetic so an offset and length from 32-bit fields cannot overflow before the
    /// comparison.
    /// </summary>
    private static void Range(byte[] b,long p,long n){if(p<0||n<0||p+n>b.Length)throw new InvalidDataException("Invalid MU font table bounds.");}
    /// <summary>
    /// Checks only the table directory and name table, not glyph data, and throws
    /// InvalidDataException on any mismatch.
    /// </summary>
    public static void ValidateFont(byte[] bytes){
        // The first four bytes must be the TrueType sfnt version 0x00010000, so collections and
        // other outline formats are rejected.
        if(bytes==null||bytes.Length<64||bytes.Length>MaximumBytes||U32(bytes,0)!=0x00010000U)throw new InvalidDataException("MU requires the verified Arial Unicode MS TrueType font.");
        int tables=U16(bytes,4); if(tables<1||tables>256)throw new InvalidDataException("Invalid MU font table directory.");
        // The directory begins at byte 12 with 16-byte records; for example, 20 tables need bytes
        // 12 through 331 to exist.
        Range(bytes,12,tables*16L);
        int nameOffset=-1,nameLength=0; var seen=new HashSet<string>(StringComparer.Ordinal);
        for(int i=0;i<tables;i++){
            // Each record holds tag, checksum, offset and length; a repeated tag is rejected so
            // the name table cannot be chosen ambiguously.
            int e=12+i*16; string tag=Encoding.ASCII.GetString(bytes,e,4); if(!seen.Add(tag))throw new InvalidDataException("Duplicate MU font table.");
            // Every table's bounds are checked, not only the name table's, so the later int casts
            // of the offset and length fit the array.
            uint off=U32(bytes,e+8),len=U32(bytes,e+12); Range(bytes,off,len);
            if(tag=="name"){nameOffset=(int)off;nameLength=(int)len;}
        }
        // Six bytes is the minimum name header (format, count and string offset).
        if(nameOffset<0||nameLength<6)throw new InvalidDataException("MU font has no name table.");
        int format=U16(bytes,nameOffset),count=U16(bytes,nameOffset+2),strings=U16(bytes,nameOffset+4);
        // Name records are 12 bytes after the 6-byte header, and the string area must start after
        // them; with count 10, strings must be at least 126.
        if(format>1||count<1||count>4096||6L+count*12>nameLength||strings<6+count*12||strings>nameLength)throw new InvalidDataException("Invalid MU font names.");
        bool full=false,subfamily=false,full4=false,postscript=false;
        for(int i=0;i<count;i++){
            int r=nameOffset+6+i*12; int platform=U16(bytes,r),encoding=U16(bytes,r+2),language=U16(bytes,r+4),id=U16(bytes,r+6),length=U16(bytes,r+8),pos=U16(bytes,r+10);
            // Bounds are checked for every record before filtering, so a malformed record anywhere
            // rejects the file.
            if((long)strings+pos+length>nameLength)throw new InvalidDataException("Invalid MU font name bounds.");
            // Only Windows platform records with Unicode BMP or full-repertoire encoding, language
            // 0 or 0x0409, and name IDs 1, 2, 4 or 6 are examined.
            if(platform!=3||(encoding!=1&&encoding!=10)||(language!=0&&language!=0x0409)||(id!=1&&id!=2&&id!=4&&id!=6))continue;
            if(length%2!=0||length>1024)throw new InvalidDataException("Invalid Unicode MU font name.");
            // Decodes UTF-16 big-endian without a BOM and throws on invalid sequences.
            string value=new UnicodeEncoding(true,false,true).GetString(bytes,nameOffset+strings+pos,length);
            if(id==1&&value==Family)full=true;
            if(id==2&&value=="Regular")subfamily=true;
            if(id==4&&value==Family)full4=true;
            if(id==6&&value=="ArialUnicodeMS")postscript=true;
        }
        // All four names must match exactly and case-sensitively in at least one qualifying record
        // each.
        if(!full||!subfamily||!full4||!postscript)throw new InvalidDataException("The supplied font is not the expected Arial Unicode MS Regular face.");
    }
    /// <summary>
    /// Walks from the full path up to the root via GetDirectoryName, which returns null at the root
    /// and ends the loop. It rejects any existing component that is a reparse point.
    /// </summary>
    private static void NoLinks(string path){
        string full=Path.GetFullPath(path);
        for(string cur=full;!String.IsNullOrEmpty(cur);cur=Path.GetDirectoryName(cur)){
            if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked font installation paths are refused.");
        }
    }
    /// <summary>
    /// Checks links both before and after creating the directory, because CreateDirectory may
    /// create missing parents.
    /// </summary>
    private static void DirectorySafe(string path){NoLinks(path);if(File.Exists(path))throw new IOException("The user font directory is a file.");Directory.CreateDirectory(path);NoLinks(path);}
    /// <summary>
    /// Any exception from expansion or path normalization counts as not equal, as does a null or
    /// empty registered path.
    /// </summary>
    private static bool SamePath(string a,string b){try{return !String.IsNullOrEmpty(a)&&String.Equals(Path.GetFullPath(Environment.ExpandEnvironmentVariables(a)),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);}catch{return false;}}
    /// <summary>
    /// True only when a regular file exists with the exact length and SHA-256; a directory at the
    /// path throws instead of returning false.
    /// </summary>
    private static bool VerifiedFile(string path,string hash,int length){NoLinks(path);if(Directory.Exists(path))throw new IOException("A font installation path is a directory.");return File.Exists(path)&&new FileInfo(path).Length==length&&Digest(File.ReadAllBytes(path))==hash;}
    /// <summary>
    /// Returns the font bytes and their hash only if they agree with the single ARIALUNI.TTF entry
    /// in the catalog from Engine.Previous.
    /// </summary>
    private static byte[] SourceBytes(string root,out string hash){
        Manifest old=Engine.Previous(root); long trusted=Engine.Version(root);
        // The catalog must exist, carry a file list, and have a version not below
        // Engine.Version(root).
        if(old==null||old.version<trusted||old.files==null)throw new InvalidDataException("Verified MU font catalog is missing. Use Repair before starting MU.");
        Payload[] match=old.files.Where(delegate(Payload f){return String.Equals(f.path,SourcePath,StringComparison.OrdinalIgnoreCase);}).ToArray();
        if(match.Length!=1)throw new InvalidDataException("Verified MU font entry is missing or ambiguous. Use Repair.");
        Payload payload=match[0]; string src=Engine.Safe(root,SourcePath,true);
        if(payload.size<64||payload.size>MaximumBytes||!File.Exists(src))throw new InvalidDataException("The required MU font is missing. Use Repair.");
        // The size is checked against the catalog before reading, and the loop repeats Read until
        // the buffer is full because one Read may return fewer bytes.
        byte[] bytes;using(FileStream input=new FileStream(src,FileMode.Open,FileAccess.Read,FileShare.Read)){if(input.Length!=payload.size)throw new InvalidDataException("MU font does not match its signed catalog. Use Repair.");bytes=new byte[(int)input.Length];int offset=0,n;while(offset<bytes.Length&&(n=input.Read(bytes,offset,bytes.Length-offset))>0)offset+=n;if(offset!=bytes.Length)throw new IOException("MU font could not be read completely.");}
        // The hash is compared before structural validation, so ValidateFont only ever sees bytes
        // whose hash matches the catalog.
        hash=Digest(bytes); if(hash!=payload.sha256)throw new InvalidDataException("MU font does not match its signed catalog. Use Repair.");
        ValidateFont(bytes);return bytes;
    }
    /// <summary>
    /// Returns true only when this call created the target; an identical existing file returns
    /// false, and a different existing file throws and is left untouched.
    /// </summary>
    private static bool CreateOnly(string target,byte[] bytes,string hash){
        NoLinks(target);
        if(VerifiedFile(target,hash,bytes.Length))return false;
        if(File.Exists(target))throw new IOException("An existing font file conflicts with this installation. It was preserved.");
        // Writes to a unique sibling file first so the target appears only through a rename after
        // the bytes are flushed to disk.
        string temp=target+".init-"+Guid.NewGuid().ToString("N");
        try{
            using(FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                output.Write(bytes,0,bytes.Length); output.Flush(true);
            }
            NoLinks(target);
            // If the rename fails because another writer created the same file first, identical
            // content counts as not copied; other cases rethrow. The finally block removes any
            // leftover temporary file.
            try {File.Move(temp,target);return true;}
            catch(IOException) {if(VerifiedFile(target,hash,bytes.Length))return false;throw;}
        } finally {if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>Installs only the manifest-signed Arial Unicode MS family for the current Windows user and returns after Windows reports it usable for this session.</summary>
    public static MuFontInstallResult EnsureForLaunch(string root){return EnsureForLaunch(root,new MuWindowsFontPlatform());}
    /// <summary>
    /// All registry, GDI and notification work goes through platform, so the install steps run
    /// against whatever implementation is passed.
    /// </summary>
    public static MuFontInstallResult EnsureForLaunch(string root,IMuFontPlatform platform){
        if(platform==null)throw new ArgumentNullException("platform");
        lock(Gate){
            string hash;byte[] bytes=SourceBytes(root,out hash);
            string userRoot=platform.UserFontsDirectory;
            if(String.IsNullOrEmpty(userRoot)||!Path.IsPathRooted(userRoot))throw new IOException("Windows current-user font directory is unavailable.");
            string directory=Path.GetFullPath(userRoot);NoLinks(directory);
            // The name includes the content hash, so a different catalog font gets a new file and
            // never overwrites the previous one.
            string target=Path.Combine(directory,"GaldeDor-ArialUnicodeMS-"+hash+".ttf");NoLinks(target);
            // managed is true when the current registration already points at this exact file,
            // after environment expansion.
            string oldRegistration=platform.ReadRegistration();bool managed=SamePath(oldRegistration,target);
            var result=new MuFontInstallResult {Family=Family,Sha256=hash,SourceVerified=true};
            // A family already usable from another registration or a system install is used as is,
            // with nothing written.
            if(!managed&&platform.FamilyAvailable(Family)){result.AlreadyAvailable=true;result.SessionAvailable=true;return result;}
            // A registration that exists, points elsewhere and yields no usable family is
            // preserved; the call refuses instead of replacing it.
            if(oldRegistration!=null&&!managed)throw new IOException("Arial Unicode MS is already registered but unavailable. Repair that existing font; its registration was preserved.");
            DirectorySafe(directory);
            bool copied=false,added=false,changedRegistration=false;
            try{
                copied=CreateOnly(target,bytes,hash);
                // The file is re-hashed after copying, whether this call created it or found it.
                if(!VerifiedFile(target,hash,bytes.Length))throw new IOException("Installed MU font bytes could not be verified.");
                // Because of the check above, changedRegistration can only become true when there
                // was no prior registration.
                if(!managed){changedRegistration=true;platform.WriteRegistration(target);}
                // Reads the value back to confirm the write actually persisted.
                if(!SamePath(platform.ReadRegistration(),target))throw new IOException("Current-user font registration did not save.");
                bool available=platform.FamilyAvailable(Family);
                if(!available){
                    // Registration alone may not make the font visible in the running session, so
                    // the file is loaded directly when enumeration still misses it.
                    if(platform.AddPublicFont(target)<=0)throw new IOException("Windows could not load Arial Unicode MS for MU.");
                    added=true;available=platform.FamilyAvailable(Family);
                }
                if(!available)throw new IOException("Arial Unicode MS was not found in the Windows font table after installation.");
                // A final check that neither the file nor the registration changed during the
                // steps above.
                if(!VerifiedFile(target,hash,bytes.Length)||!SamePath(platform.ReadRegistration(),target))throw new IOException("MU font installation changed before verification.");
                // Example: file and registration already present and family visible gives copied,
                // changedRegistration and added all false, so AddedThisCall is false and no
                // notification is sent.
                result.ManagedUserRegistration=true;result.InstalledPath=target;result.AddedThisCall=copied||changedRegistration||added;result.AlreadyAvailable=!result.AddedThisCall;result.SessionAvailable=true;
                if(copied||changedRegistration||added)result.NotificationSent=platform.NotifyFontChange();
                return result;
            } catch(Exception ex){
                // Rollback runs in reverse order, and the copy is deleted only if both earlier
                // undo steps succeeded.
                var problems=new List<string>();bool safeToDelete=true;
                // Since changedRegistration implies no prior value, restoring writes null, which
                // deletes the value. A registration changed by someone else is left as is and
                // recorded as a problem.
                if(changedRegistration){try{string current=platform.ReadRegistration();if(SamePath(current,target))platform.WriteRegistration(oldRegistration);else if(current!=oldRegistration)throw new IOException();if(platform.ReadRegistration()!=oldRegistration)throw new IOException();}catch{safeToDelete=false;problems.Add("font registration");}}
                bool sessionRemoved=true;
                // A resource loaded by this call is unloaded before any file deletion is
                // attempted.
                if(added){try{if(!platform.RemovePublicFont(target))throw new IOException();}catch{sessionRemoved=false;problems.Add("temporary font resource");}}
                // The file is deleted only if it still has the expected hash, so a replaced file
                // is kept and reported.
                if(copied&&safeToDelete&&sessionRemoved){try{if(VerifiedFile(target,hash,bytes.Length))File.Delete(target);else throw new IOException();}catch{problems.Add("owned font copy");}}
                if(problems.Count>0)throw new IOException("Automatic font installation did not complete; recovery needs checking ("+String.Join(", ",problems)+"). Existing fonts were not replaced.",ex);
                throw new IOException("Automatic Arial Unicode MS installation failed. Check permission to install fonts for your Windows user, then retry. Existing fonts were preserved.",ex);
            }
        }
    }
}

/// <summary>
/// Collects launch and display settings into a JSON report; each source is read in its own try so
/// one unreadable source only adds an "unavailable" marker.
/// </summary>
public static class MuDisplayReport {
    // Report name, then the key the last-launch record (Launcher.WriteDisplayObservation) writes.
    private static readonly string[,] Metrics={{"Schema","schema"},{"RequestedWidth","requestedWidth"},{"RequestedHeight","requestedHeight"},{"ClientWidth","observedWidth"},{"ClientHeight","observedHeight"},{"PhysicalWidth","observedPhysicalWidth"},{"PhysicalHeight","observedPhysicalHeight"},{"WindowDpi","dpi"},{"DpiAwareness","awareness"},{"RequestedDesktopIndex","desktopIndex"},{"RequestedRemoteIndex","remoteIndex"}};
    public static string Create(string root,IMuOptionRegistry registry,bool remote){
        var values=new Dictionary<string,object>();
        values["Report"]="GaldeDor display v33";values["RemoteDesktop"]=remote;values["LauncherElevated"]=MuProcessIdentity.LauncherElevated();values["BackbufferVerified"]=false;
        // Reports only whether the recovery file exists, without reading it.
        values["CalibrationRecoveryPending"]=File.Exists(Engine.Safe(root,".empyrean/display-calibration-recovery.json",true));
        try{MuOptionDocument doc=new MuOptionDocument(File.ReadAllBytes(Engine.Safe(root,"LauncherOption.if",true)));values["NativeDesktopIndex"]=doc.DesktopIndex;values["NativeRemoteIndex"]=doc.RemoteIndex;values["Windowed"]=doc.WindowMode==1;}catch{values["NativeSettings"]="unavailable";}
        try{values["RegistryDesktopIndex"]=registry.Read("DisplayDeviceModeIndex");values["RegistryFullScreenMode"]=registry.Read("FullScreenMode");}catch{values["RegistrySettings"]="unavailable";}
        try{DisplayPreference pref=DisplayPreferences.Read(root);if(pref!=null){values["SavedWidth"]=pref.Width;values["SavedHeight"]=pref.Height;values["SavedWindowed"]=pref.Windowed;}}catch{values["SavedSettings"]="unavailable";}
        // The last-launch file is read only when it is 2 to 16384 bytes, not a reparse point, and
        // strict UTF-8. Integers outside -1..16384, unknown states and wrongly typed fields are
        // dropped. LastAttemptAtUtc falls back to the observation time when no start time is
        // recorded.
        try{string path=Engine.Safe(root,".empyrean/display-last-launch.json",true);var file=new FileInfo(path);if(file.Exists&&file.Length>1&&file.Length<=16384&&(file.Attributes&FileAttributes.ReparsePoint)==0){var m=Engine.Json.DeserializeObject(File.ReadAllText(path,new UTF8Encoding(false,true))) as Dictionary<string,object>;if(m!=null){object o;for(int i=0;i<Metrics.GetLength(0);i++){if(m.TryGetValue(Metrics[i,1],out o)&&o is int&&(int)o>=-1&&(int)o<=16384)values["Last"+Metrics[i,0]]=o;}if(m.TryGetValue("observedAtUtc",out o)&&o is string&&DateTime.TryParse((string)o,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var at))values["LastObservationAtUtc"]=at.ToUniversalTime().ToString("o");if(m.TryGetValue("launchStartedAtUtc",out o)&&o is string&&DateTime.TryParse((string)o,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var attempt))values["LastAttemptAtUtc"]=attempt.ToUniversalTime().ToString("o");else if(values.ContainsKey("LastObservationAtUtc"))values["LastAttemptAtUtc"]=values["LastObservationAtUtc"];if(m.TryGetValue("state",out o)&&o is string&&new[]{"preflight","preflight-failed","process-start-failed","companion-unavailable","observation-unavailable","starting","window-observed","window-size-differs","waiting-for-window","exited-before-window","exited-before-ready","closed"}.Contains((string)o))values["LastStartupState"]=o;if(m.TryGetValue("exitCode",out o)&&o is int)values["LastExitCode"]=o;foreach(string[] b in new[]{new[]{"WindowObserved","viewportObserved"},new[]{"DimensionMismatch","dimensionsDiffer"},new[]{"RequestedWindowed","requestedWindowed"},new[]{"RequestedRemoteDesktop","remoteList"}}){if(m.TryGetValue(b[1],out o)&&o is bool)values["Last"+b[0]]=o;}}}}catch{values["LastLaunch"]="unavailable";}
        // Compares saved and last requested sizes only when all four are present; for example,
        // saved 1280x720 and requested 1280x720 give true.
        if(values.TryGetValue("SavedWidth",out var width)&&values.TryGetValue("SavedHeight",out var height)&&values.TryGetValue("LastRequestedWidth",out var requestedWidth)&&values.TryGetValue("LastRequestedHeight",out var requestedHeight))values["LastRequestMatchesCurrentSize"]=(int)width==(int)requestedWidth&&(int)height==(int)requestedHeight;
        // A report longer than 8192 characters throws instead of being truncated.
        string json=Engine.Json.Serialize(values);if(json.Length>8192)throw new InvalidDataException("Display report is too large.");return json;
    }
}

/// <summary>
/// One driver-reported display mode; the constructor rejects indexes above 4095, sizes outside
/// 1..16384, refresh rates above 2000 and bit depths outside 1..128.
/// </summary>
public sealed class CalibrationRawMode {
    public readonly int DriverIndex,Width,Height,Frequency,Flags,BitDepth;
    public CalibrationRawMode(int index,int width,int height,int frequency,int flags,int bitDepth){if(index<0||index>4095||width<1||width>16384||height<1||height>16384||frequency<0||frequency>2000||bitDepth<1||bitDepth>128)throw new ArgumentException("Invalid raw display mode.");DriverIndex=index;Width=width;Height=height;Frequency=frequency;Flags=flags;BitDepth=bitDepth;}
}
/// <summary>
/// Identifies a calibration by executable hash, mode fingerprint, remote and windowed flags, and
/// size.
/// </summary>
public sealed class CalibrationContext {
    public readonly string MainSha256,ModeFingerprint;public readonly int Width,Height;public readonly bool Remote,Windowed;
    /// <summary>
    /// Both hashes must be 64 lowercase hex characters, and the size must be between 800x600 and
    /// 7680x4320.
    /// </summary>
    public CalibrationContext(string mainSha256,string modeFingerprint,int width,int height,bool remote,bool windowed){if(!Hash(mainSha256)||!Hash(modeFingerprint)||width<800||width>7680||height<600||height>4320)throw new ArgumentException("Invalid calibration identity.");MainSha256=mainSha256;ModeFingerprint=modeFingerprint;Width=width;Height=height;Remote=remote;Windowed=windowed;}
    /// <summary>
    /// Example: a desktop session, windowed, at 1920x1080 yields hash|fingerprint|D|W|1920x1080,
    /// with invariant-culture digits.
    /// </summary>
    public string Key {get{return MainSha256+"|"+ModeFingerprint+"|"+(Remote?"R":"D")+"|"+(Windowed?"W":"F")+"|"+Width.ToString(CultureInfo.InvariantCulture)+"x"+Height.ToString(CultureInfo.InvariantCulture);}}
    /// <summary>
    /// Uppercase hex is rejected, so hashes must use the lowercase form that Digest produces.
    /// </summary>
    public static bool Hash(string s){return s!=null&&s.Length==64&&s.All(delegate(char c){return (c>='0'&&c<='9')||(c>='a'&&c<='f');});}
}
/// <summary>
/// Snapshot of native option indexes, window mode and optional registry values taken before display
/// settings are changed.
/// </summary>
public sealed class NativeDisplayBeforeImage {
    public readonly int DesktopIndex,RemoteIndex,WindowMode;public readonly int? RegistryDesktopIndex,RegistryFullScreenMode;
    /// <summary>
    /// Registry values may be absent (null), but when present they obey the same ranges as the
    /// native values.
    /// </summary>
    public NativeDisplayBeforeImage(int desktop,int remote,int window,int? registryDesktop,int? registryFull){if(desktop<0||desktop>4095||remote<0||remote>4095||(window!=0&&window!=1)||(registryDesktop.HasValue&&(registryDesktop<0||registryDesktop>4095))||(registryFull.HasValue&&registryFull!=0&&registryFull!=1))throw new ArgumentException("Invalid display before-image.");DesktopIndex=desktop;RemoteIndex=remote;WindowMode=window;RegistryDesktopIndex=registryDesktop;RegistryFullScreenMode=registryFull;}
    /// <summary>
    /// Nullable comparisons treat two missing registry values as equal and a missing value against
    /// a present one as different.
    /// </summary>
    public bool Same(NativeDisplayBeforeImage b){return b!=null&&DesktopIndex==b.DesktopIndex&&RemoteIndex==b.RemoteIndex&&WindowMode==b.WindowMode&&RegistryDesktopIndex==b.RegistryDesktopIndex&&RegistryFullScreenMode==b.RegistryFullScreenMode;}
}
/// <summary>
/// A native mode index paired with a candidate kind.
/// </summary>
public sealed class NativeDisplayCandidate {
    public readonly int NativeIndex;public readonly NativeCandidateKind Kind;
    /// <summary>
    /// Enum.IsDefined rejects integers cast to NativeCandidateKind that name no declared member.
    /// </summary>
    public NativeDisplayCandidate(int index,NativeCandidateKind kind){if(index<0||index>4095||!Enum.IsDefined(typeof(NativeCandidateKind),kind))throw new ArgumentException("Invalid native candidate.");NativeIndex=index;Kind=kind;}
}
