public class DisplayPreference{} public class MuOptionDocument{}
// types placeholder (frame part: MuFrameStatus.cs)
public class MuFrameStatus{public bool InWorld;public string Character;public int Level,MasterLevel,Resets;public static MuFrameStatus FromTitle(string title){return null;}}
