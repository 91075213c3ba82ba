public class DisplayPreference{}
// Placeholders for the display helper's MuOptionDocument and MuProcessIdentity and for the
// interfaces in EmpyreanLauncher.2.cs (not yet in the build), so GameOptions.cs and Engine compile.
public class MuOptionDocument{public MuOptionDocument(byte[] b){}public int DesktopIndex,RemoteIndex,WindowMode;public string Canonical(){throw new System.NotImplementedException();}public byte[] MergePreferencesFrom(MuOptionDocument d){throw new System.NotImplementedException();}public byte[] WithDisplay(int d,int r,int w){throw new System.NotImplementedException();}}
public interface IMuOptionRegistry{int? Read(string name);void Write(string name,int? value);}
public interface IMuProcessImageQuery{bool TryGetImagePath(int processId,out string imagePath);}
public enum MuProcessIdentityResult{Unknown,Other,Match}
public static class MuProcessIdentity{public static MuProcessIdentityResult Inspect(string root,int pid,IMuProcessImageQuery query){throw new System.NotImplementedException();}}
