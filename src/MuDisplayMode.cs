/// <summary>
/// One display mode. Index is the position in the Windows mode enumeration (-1 for a native
/// config-table entry, whose row is ConfigIndex); RemoteIndex is set only on Remote Desktop modes.
/// </summary>
public sealed class MuDisplayMode
{
    public int Width, Height, Index, Frequency, Flags;
    public int? ConfigIndex, RemoteIndex;
    public bool Recommended;
    // Example: "1440 × 900  ·  16:10  ·  Recommended".
    public override string ToString()
    {
        string label = MuAspect.Label(Width, Height);
        return Width + " × " + Height + (label == null ? "" : "  ·  " + label) + (Recommended ? "  ·  Recommended" : "");
    }
}
