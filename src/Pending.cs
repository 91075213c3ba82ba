// Throwaway placeholders for the accounts part's types that EmpyreanLauncher.2.cs uses.
public class MeView{public string account;public MeCharacter[] characters;public System.Collections.Generic.Dictionary<string,object> jewel_bank;}
public class MeCharacter{public string name;public int @class,level,master_level,resets;public bool online;public int? map_id,x,y;public string map;public MeLive live;}
public class MeLive{public int hp,max_hp,mp,max_mp,sd,max_sd,ag,max_ag;public string updated_at;}
public class WarehouseView{public WarehouseItem[] items;} public class WarehouseItem{}
public class CompanionAuthException:System.Exception{public CompanionAuthException(string m):base(m){}}
// The frame part owns MuFrame (MuFrame.cs); DisplayPreferences.cs calls FindGameWindow.
public static class MuFrame{public static System.IntPtr FindGameWindow(int pid){throw new System.NotImplementedException();}}
