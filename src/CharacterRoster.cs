/// <summary>
/// Field-only data shapes for a character roster, which holds two jewel counts, the account's
/// online state and an array of character cards.
/// </summary>
public class JewelCount{public int? bless,soul,minLevel;}
/// <summary>
/// Nullable fields stay null when unset, while level, class and map numbers default to zero.
/// </summary>
public class CharacterCard{public bool? online;public string name;public int level,masterLevel,classId;public string className;public int mapId;public string map;public int? x,y,resets,hp,maxHp,mp,maxMp,sd,maxSd,ag,maxAg;public string source,onlineStatus,sampledAt;}
public class CharacterRoster{public JewelCount jewels,resetCost;public string asOf;public bool accountOnline;public int onlineCount;public CharacterCard[] characters;}
