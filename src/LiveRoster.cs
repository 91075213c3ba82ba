// GET /api/characters/live of the website account service (camelCase CharacterCard fields).
public class LiveRoster {
    public bool? accountOnline;
    public CharacterCard[] characters;
}
