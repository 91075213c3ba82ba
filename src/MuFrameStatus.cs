using System;
using System.IO;
using System.Text.RegularExpressions;

// The game status shown in the frame's bar. The launcher's live poll writes it to
// <root>\.empyrean\frame-status.json; the frame reads that file and the game window's title.
public class MuFrameStatus
{
    public bool InWorld;
    public string Character, Map, ClassName;
    public int? X, Y;
    public int Level, MasterLevel, Resets;

    public static string StatusPath(string root) { return Path.Combine(root, ".empyrean", "frame-status.json"); }

    // Null when the file is missing or unreadable. Never throws: the frame reads it in its tick.
    public static MuFrameStatus Read(string root)
    {
        try { return Engine.Json.Deserialize<MuFrameStatus>(File.ReadAllText(StatusPath(root))); }
        catch { return null; }
    }

    // Written atomically, so the frame never reads half a file.
    public static void Write(string root, MuFrameStatus s) { Engine.Atomic(StatusPath(root), Engine.Json.Serialize(s)); }

    // The in-world title reads "<name> - Name: [Hero] Level: [400] Master Level: [1400] Resets: [70]"
    // (Master Level and Resets optional); the bare title means login or character select. Null when
    // the title gives no readable state. Never throws: the frame calls it in its tick.
    public static MuFrameStatus FromTitle(string title)
    {
        if (string.IsNullOrEmpty(title)) return null;
        Match name = Regex.Match(title, @"Name:\s*\[([^\]]*)\]");
        if (!name.Success) return new MuFrameStatus { InWorld = false };
        int level;
        if (name.Groups[1].Value.Trim().Length == 0 || !Number(title, @"(?<!Master )Level:\s*\[(\d+)\]", out level)) return null;
        MuFrameStatus s = new MuFrameStatus { InWorld = true, Character = name.Groups[1].Value.Trim(), Level = level };
        Number(title, @"Master Level:\s*\[(\d+)\]", out s.MasterLevel);
        Number(title, @"Resets:\s*\[(\d+)\]", out s.Resets);
        return s;
    }

    static bool Number(string title, string pattern, out int value)
    {
        Match m = Regex.Match(title, pattern);
        value = 0;
        return m.Success && int.TryParse(m.Groups[1].Value, out value);
    }
}
