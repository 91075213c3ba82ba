using System.Collections.Generic;

// GET /me of the companion API (snake_case JSON); CompanionApi.ToRoster turns it into a roster.
// live, map_id/map/x/y and jewels are the optional v1.1 fields.
public class MeView {
    public string account;
    public MeCharacter[] characters;
    public Dictionary<string, object> jewel_bank;
    public MeJewel[] jewels;
}

public class MeCharacter {
    public string name;
    public int @class, level, master_level, resets;
    public bool online;
    public int? map_id, x, y;
    public string map;
    public MeLive live;
}

public class MeLive {
    public int hp, max_hp, mp, max_mp, sd, max_sd, ag, max_ag;
    public string updated_at;
}

// One jewel of the account's jewel bank; item_type = group * 512 + index (Bless 7181, Soul 7182).
public class MeJewel {
    public int item_type;
    public string name;
    public long balance;
}
