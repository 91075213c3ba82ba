public class DisplayPreference{} public class MuOptionDocument{}
// types placeholders (frame part: MuFrameStatus.cs, MuFrame.cs)
public static class MuFrame{public static System.IntPtr FindGameWindow(int pid){return System.IntPtr.Zero;}}
public class MuFrameStatus{public bool InWorld;public string Character;public int Level,MasterLevel,Resets;public static MuFrameStatus FromTitle(string title){return null;}}
