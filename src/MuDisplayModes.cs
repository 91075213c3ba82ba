using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// Sources of display modes: the Windows mode enumeration of the primary display, the Remote
/// Desktop list, the native config-table sizes, and the curated list the settings dialog shows.
/// </summary>
public static class MuDisplayModes
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE devMode);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    const int EnumCurrentSettings = -1, SmRemoteSession = 0x1000, MaxModes = 4096;

    /// <summary>True in a Remote Desktop session.</summary>
    public static bool Remote { get { try { return GetSystemMetrics(SmRemoteSession) != 0; } catch { return false; } } }

    static DEVMODE NewMode() { var m = new DEVMODE(); m.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)); return m; }

    /// <summary>
    /// The 32-bit modes the primary display's driver reports. Index is the driver's enumeration
    /// index (0..4095), so every entry's index is unique.
    /// </summary>
    public static List<MuDisplayMode> RawList()
    {
        var list = new List<MuDisplayMode>();
        for (int i = 0; i < MaxModes; i++)
        {
            var m = NewMode();
            if (!EnumDisplaySettings(null, i, ref m)) break;
            if (m.dmBitsPerPel != 32 || m.dmPelsWidth < 1 || m.dmPelsHeight < 1 || m.dmPelsWidth > 16384 || m.dmPelsHeight > 16384 || m.dmDisplayFrequency < 0 || m.dmDisplayFrequency > 2000) continue;
            list.Add(new MuDisplayMode { Index = i, Width = m.dmPelsWidth, Height = m.dmPelsHeight, Frequency = m.dmDisplayFrequency, Flags = m.dmDisplayFlags });
        }
        return list;
    }

    /// <summary>
    /// The modes the client offers in a Remote Desktop session: its remote index selects a row of
    /// the native size table.
    /// </summary>
    public static List<MuDisplayMode> RemoteList()
    {
        var list = new List<MuDisplayMode>();
        int w, h;
        for (int i = 0; MuNativeConfigTable.TrySize(i, out w, out h); i++)
            list.Add(new MuDisplayMode { Index = -1, RemoteIndex = i, Width = w, Height = h, Frequency = 60 });
        return list;
    }

    /// <summary>"WxH" to the remote index known to give that size.</summary>
    public static readonly IReadOnlyDictionary<string, int> VerifiedRemoteModes = RemoteList().ToDictionary(m => m.Width + "x" + m.Height, m => m.RemoteIndex.Value);

    /// <summary>
    /// Adds the seven native config-table sizes (Index -1, ConfigIndex = row), so a saved native
    /// size stays usable when the driver does not report it.
    /// </summary>
    public static List<MuDisplayMode> WithNativeModes(IEnumerable<MuDisplayMode> modes)
    {
        var list = modes.ToList();
        int w, h;
        for (int i = 0; MuNativeConfigTable.TrySize(i, out w, out h); i++)
            list.Add(new MuDisplayMode { Index = -1, ConfigIndex = i, Width = w, Height = h });
        return list;
    }

    /// <summary>
    /// One mode per size, smallest first: the mode whose Index is keepIndex, else a
    /// non-interlaced one, at preferredFrequency, from the enumeration, with the lowest index.
    /// Returns the given objects themselves.
    /// </summary>
    public static List<MuDisplayMode> Curate(IEnumerable<MuDisplayMode> modes, int keepIndex, int preferredFrequency)
    {
        return modes.Where(m => m != null).GroupBy(m => new { m.Width, m.Height })
            .Select(g => g.OrderBy(m => m.Index == keepIndex ? 0 : 1)
                .ThenBy(m => (m.Flags & 2) == 0 ? 0 : 1)
                .ThenBy(m => m.Frequency == preferredFrequency ? 0 : 1)
                .ThenBy(m => m.Index >= 0 ? 0 : 1)
                .ThenBy(m => m.Index).First())
            .OrderBy(m => m.Width).ThenBy(m => m.Height).ToList();
    }

    /// <summary>The primary display's current resolution; false when it cannot be read.</summary>
    public static bool CurrentSize(out int width, out int height)
    {
        width = height = 0;
        try
        {
            var m = NewMode();
            if (!EnumDisplaySettings(null, EnumCurrentSettings, ref m) || m.dmPelsWidth <= 0 || m.dmPelsHeight <= 0) return false;
            width = m.dmPelsWidth; height = m.dmPelsHeight; return true;
        }
        catch { return false; }
    }
}
