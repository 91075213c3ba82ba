// THROWAWAY placeholders for other parts' types (dropped by the lead at merge).
using System; using System.Collections.Generic; using System.Threading.Tasks;
public class MuOptionDocument{public MuOptionDocument(byte[] d){} public int DesktopIndex{get{throw null;}} public int RemoteIndex{get{throw null;}} public int WindowMode{get{throw null;}} public string AccountId{get{throw null;}} public string Canonical(){throw null;} public byte[] WithDisplay(int d,int r,int w){throw null;} public byte[] WithAccountId(string id){throw null;} public byte[] MergePreferencesFrom(MuOptionDocument c){throw null;}}
public class MuDisplayMode{public int Width,Height,Index,Frequency,Flags;public int? ConfigIndex,RemoteIndex;public bool Recommended;}
public static class MuDisplayModes{public static bool Remote{get{throw null;}} public static List<MuDisplayMode> RawList(){throw null;} public static List<MuDisplayMode> RemoteList(){throw null;} public static Dictionary<string,int> VerifiedRemoteModes; public static List<MuDisplayMode> Curate(IEnumerable<MuDisplayMode> m,int k,int f){throw null;} public static IEnumerable<MuDisplayMode> WithNativeModes(IEnumerable<MuDisplayMode> m){throw null;} public static bool CurrentSize(out int w,out int h){throw null;}}
public sealed class MuOptionRegistry:IMuOptionRegistry{public int? Read(string n){throw null;} public void Write(string n,int? v){throw null;}}
// types helper
public class NewsItem{public string id,headline,summary,url,publishedAt;}
public class NewsFeed{public string updatedAt;public NewsItem[] items;}
public class GameClient{public int Pid;public IntPtr Window;public string Name;public int Level,MasterLevel,Resets;public bool InWorld,Minimized,Fullscreen;}
public static class GameClientScan{public static List<GameClient> Scan(){throw null;} public static string Signature(List<GameClient> c){throw null;}}
public static class CompanionNative{public struct RECT{public int Left,Top,Right,Bottom;}
 [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] public struct MONITORINFOEX{public int cbSize;public RECT rcMonitor;public RECT rcWork;public uint dwFlags;[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,SizeConst=32)] public string szDevice;}
 public static readonly IntPtr TopMost=new IntPtr(-1),NoTopMost=new IntPtr(-2);
 public static IntPtr MonitorFromWindow(IntPtr h,uint f){throw null;} public static bool Info(IntPtr m,out MONITORINFOEX i){throw null;} public static IntPtr Named(string d){throw null;}
 public static bool GetWindowRect(IntPtr h,out RECT r){throw null;} public static bool SetWindowPos(IntPtr h,IntPtr a,int x,int y,int cx,int cy,uint f){throw null;} public static IntPtr GetForegroundWindow(){throw null;}}
public static class CompanionDockMath{public static System.Drawing.Point Place(System.Drawing.Rectangle w,System.Drawing.Size s,string side,int m){throw null;} public static string SideFor(System.Drawing.Rectangle w,System.Drawing.Rectangle r){throw null;}}
public sealed class PendingEvent{public string name,category;}
public sealed class EventFeed{}
public sealed class EventOccurrence{public PendingEvent Event;public DateTime StartUtc,EndUtc,StartLocal;public bool Open(DateTime now){throw null;}}
public sealed class EventLoad{public EventFeed Feed;public string Status;public bool Cached;public bool Live{get{throw null;}}}
public static class EventSchedule{public static EventLoad Load(Func<string> f,string c){throw null;} public static List<EventOccurrence> Upcoming(EventFeed f,DateTime n,TimeZoneInfo z,int d,int m){throw null;} public static string Countdown(TimeSpan t){throw null;} public static string ShortZone(TimeZoneInfo z,DateTime n){throw null;}}
// accounts helper
public class LiveRoster{public CharacterCard[] characters;public bool? accountOnline;}
public class MeJewel{public int item_type;public long balance;public string name;}
public partial class MeView{public string account;public MeJewel[] jewels;}

// frame helper
public class MuFrameStatus{public bool InWorld;public string Character,Map,ClassName;public int? X,Y;public int Level,MasterLevel,Resets;public static MuFrameStatus FromTitle(string t){throw null;} public static MuFrameStatus Read(string r){throw null;} public static void Write(string r,MuFrameStatus s){throw null;}}
public static class MuAspect{public static string Label(int w,int h){throw null;} public static MuDisplayMode Recommend(IEnumerable<MuDisplayMode> m,int w,int h,bool win){throw null;}}
public static class MuProcessIdentity{public static MuProcessIdentityResult Inspect(string r,int p,IMuProcessImageQuery q){throw null;} public static bool? LauncherElevated(){throw null;} public static bool TryGetCreationTimeUtc(int p,out DateTime t){throw null;}}
public static class CompanionSession{public static string PathOverride; public static bool Load(out string account,out string token){throw null;} public static void Save(string token,string account){throw null;} public static void Clear(){throw null;}}
public class CompanionAuthException:Exception{public CompanionAuthException(string m):base(m){}}
public class MeLive{public int? hp,max_hp,mp,max_mp,sd,max_sd,ag,max_ag;public string updated_at;}
public class MeCharacter{public string name,map;public int @class,level,master_level,grand_resets;public int? resets,map_id,x,y;public bool online;public MeLive live;}
public partial class MeView{public MeCharacter[] characters;public Dictionary<string,object> jewel_bank;}
public class WarehouseItem{public int slot,page,x,y,w,h,group,index,durability;public string name,serial;public bool stackable,excellent;public Dictionary<string,object> opts;public string[] lines;}
public partial class WarehouseView{public string account,read_at;public int record_size,pages;public WarehouseItem[] items;}
public static class PendingAccountClient{public static Task<Dictionary<string,object>> Captcha(this AccountClient c){throw null;} public static DateTime Expires(this AccountClient c,string s){throw null;}}
public class MuFrameState{public int ProcessId;public long Window,Style,ExStyle;public string At;}
public static class MuFrameNative{public struct RECT{public int L,T,R,B;} public struct POINT{public int X,Y;} public delegate bool EnumWindowsProc(IntPtr h,IntPtr l);
 public static bool EnumWindows(EnumWindowsProc cb,IntPtr l){throw null;} public static uint GetWindowThreadProcessId(IntPtr h,out uint pid){throw null;} public static bool IsWindowVisible(IntPtr h){throw null;}
 public static bool GetClientRect(IntPtr h,out RECT r){throw null;} public static bool GetWindowRect(IntPtr h,out RECT r){throw null;} public static bool ClientToScreen(IntPtr h,ref POINT p){throw null;}
 public static int GetClassName(IntPtr h,System.Text.StringBuilder s,int n){throw null;} public static int GetWindowText(IntPtr h,System.Text.StringBuilder s,int n){throw null;} public static IntPtr GetWindow(IntPtr h,uint c){throw null;} public const uint GW_OWNER=4;
 public static bool PostMessage(IntPtr h,uint m,IntPtr w,IntPtr l){throw null;} public const uint WM_CLOSE=0x10; public static IntPtr PerMonitor(){throw null;} public static void RestoreDpi(IntPtr p){throw null;} public static bool IsWindow(IntPtr h){throw null;}
 public static IntPtr SetWindowLongPtr(IntPtr h,int i,IntPtr v){throw null;} public const int GWL_STYLE=-16,GWL_EXSTYLE=-20,GWL_HWNDPARENT=-8,GWLP_HWNDPARENT=-8; public static long Style(IntPtr h){throw null;} public static long ExStyle(IntPtr h){throw null;} public const long WS_CAPTION=0xC00000;
 public static bool AdjustWindowRectEx(ref RECT r,uint s,bool m,uint e){throw null;} public static bool SetWindowPos(IntPtr h,IntPtr a,int x,int y,int cx,int cy,uint f){throw null;} public const uint SWP_NOMOVE=2,SWP_NOZORDER=4,SWP_NOACTIVATE=0x10,SWP_FRAMECHANGED=0x20;
 public static int SetWindowRgn(IntPtr h,IntPtr r,bool d){throw null;} public static IntPtr CreateRectRgn(int a,int b,int c,int d){throw null;} public static uint GetDpiForWindow(IntPtr h){throw null;} public static bool SetForegroundWindow(IntPtr h){throw null;} public static IntPtr GetForegroundWindow(){throw null;}
 public static bool IsIconic(IntPtr h){throw null;} public static bool IsHungAppWindow(IntPtr h){throw null;} public static bool ShowWindowAsync(IntPtr h,int c){throw null;} public const int SW_MINIMIZE=6; public static uint MapVirtualKey(uint c,uint t){throw null;} public static void keybd_event(byte v,byte s,uint f,UIntPtr e){throw null;} public const uint KEYEVENTF_KEYUP=2;}
internal sealed partial class MuFrameForm{static bool Emp{get{throw null;}} void PaintBarV8(System.Drawing.Graphics g,int W){throw null;} void WindowButtonsV8(System.Drawing.Graphics g){throw null;} void WindowButtonsV7(System.Drawing.Graphics g){throw null;} void Crest9(System.Drawing.Graphics g,int cx,int w){throw null;} System.Drawing.Image HeroShot(){throw null;} void MaybeShootHero(){throw null;} void MaybeShootFront(){throw null;} void SavePendingFront(string c){throw null;}}
