// accounts placeholders (EmpyreanLauncher.2.cs)
public class MeView{public string account;public System.Collections.Generic.Dictionary<string,object> jewel_bank;public MeCharacter[] characters;}
public class MeCharacter{public string name,map;public int level,master_level,@class;public int? resets,map_id,x,y;public bool online;public MeLive live;}
public class MeLive{public int hp,max_hp,mp,max_mp,sd,max_sd,ag,max_ag;public string updated_at;}
public class WarehouseView{public WarehouseItem[] items;}
public class WarehouseItem{public int page;}
public class CompanionAuthException:System.Exception{public CompanionAuthException(string m):base(m){}}
