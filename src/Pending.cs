public class DisplayPreference{}
// Placeholders for the display helper's MuProcessIdentity and for the
// interfaces in EmpyreanLauncher.2.cs (not yet in the build), so GameOptions.cs and Engine compile.
public interface IMuOptionRegistry{int? Read(string name);void Write(string name,int? value);}
public interface IMuProcessImageQuery{bool TryGetImagePath(int processId,out string imagePath);}
public enum MuProcessIdentityResult{Unknown,Other,Match}
public static class MuProcessIdentity{public static MuProcessIdentityResult Inspect(string root,int pid,IMuProcessImageQuery query){throw new System.NotImplementedException();}}
