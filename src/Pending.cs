public class DisplayPreference{}
// Placeholder for the display helper's MuProcessIdentity, so Engine compiles.
public static class MuProcessIdentity{public static MuProcessIdentityResult Inspect(string root,int pid,IMuProcessImageQuery query){throw new System.NotImplementedException();}}
