/*
 * Creates the game's sound options file on first launch by copying a default file, but only when
 * that default matches its manifest entry and parses to the expected JSON shape. The copy goes to
 * a uniquely named temp file, which is then moved into place, and an existing options file is
 * never overwritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

public static class SoundPreferences
{
    public const string LocalPath = "Data/Sound/Option.ini";
    public const string DefaultPath = "Data/Sound/Option.defaults.ini";

    public static void ValidateDefaults(byte[] data)
    {
        // Accepts 1 to 65536 bytes, the same cap given to the serializer below.
        if (data == null || data.Length == 0 || data.Length > 65536)
            throw new InvalidDataException("Invalid sound defaults.");
        string text = new UTF8Encoding(false, true).GetString(data);
        var json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };
        var root = json.DeserializeObject(text) as Dictionary<string, object>;
        // Exactly four keys. ChannelMutes must hold three booleans and ChannelVolumes three
        // numbers, for example
        // {"MasterMute":false,"MasterVolume":0.8,"ChannelMutes":[false,false,false],"ChannelVolumes":[1,1,0.5]}.
        if (root == null || root.Count != 4 || !root.ContainsKey("MasterMute") || !root.ContainsKey("MasterVolume") || !root.ContainsKey("ChannelMutes") || !root.ContainsKey("ChannelVolumes") || !(root["MasterMute"] is bool))
            throw new InvalidDataException("Unsupported sound defaults.");
        var mutes = root["ChannelMutes"] as object[];
        var volumes = root["ChannelVolumes"] as object[];
        if (mutes == null || volumes == null || mutes.Length != 3 || volumes.Length != 3 || mutes.Any(x => !(x is bool)))
            throw new InvalidDataException("Invalid sound channels.");
        CheckVolume(root["MasterVolume"]);
        foreach (object volume in volumes) CheckVolume(volume);
    }

    private static void CheckVolume(object value)
    {
        // Accepts int, long, decimal or double within 0..1 inclusive, so 0 and 1 pass while 1.2
        // fails.
        if (!(value is int) && !(value is long) && !(value is decimal) && !(value is double))
            throw new InvalidDataException("Invalid sound volume.");
        double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        if (double.IsNaN(number) || double.IsInfinity(number) || number < 0 || number > 1)
            throw new InvalidDataException("Invalid sound volume.");
    }

    // Returns true only when this call created a launcher-verified settings file.
    public static bool EnsureForLaunch(string root)
    {
        string target = Engine.Safe(root, LocalPath, true);
        // An existing file is never touched and reports false.
        if (File.Exists(target)) return false;
        var manifest = Engine.Previous(root);
        var owned = manifest == null ? null : manifest.files.FirstOrDefault(f => f.path.Equals(DefaultPath, StringComparison.OrdinalIgnoreCase));
        string defaultPath = Engine.Safe(root, DefaultPath, true);
        // Size is compared before the costlier hash.
        if (owned == null || !File.Exists(defaultPath) || new FileInfo(defaultPath).Length != owned.size || Engine.Hash(defaultPath) != owned.sha256)
            throw new InvalidDataException("Sound defaults are missing or unverified. Use Repair before starting MU.");
        var data = File.ReadAllBytes(defaultPath);
        ValidateDefaults(data);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // The random suffix and FileMode.CreateNew keep this write from reusing or truncating
        // another file.
        string temp = target + ".init-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data, 0, data.Length);
                // Flush(true) forces the bytes to disk before the move publishes them.
                stream.Flush(true);
            }
            try
            {
                // File.Move throws IOException when the target already exists, so a file created
                // in between is not overwritten.
                File.Move(temp, target);
                return true;
            }
            catch (IOException)
            {
                // A game/client created the file after our missing check.  Keep it.
                if (File.Exists(target)) return false;
                throw;
            }
        }
        finally
        {
            // Removes the temp file when the move did not happen or failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
