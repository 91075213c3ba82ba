using System.IO;
using Microsoft.Win32;

/// <summary>
/// The MU client's per-user registry settings (HKCU\Software\Webzen\Mu\Config), read and written
/// as DWORD values. Writing null deletes the value, so a later Read returns null again.
/// </summary>
public sealed class MuOptionRegistry : IMuOptionRegistry
{
    const string KeyPath = "Software\\Webzen\\Mu\\Config";

    public int? Read(string name)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
        {
            object value = key == null ? null : key.GetValue(name);
            if (value == null) return null;
            if (!(value is int)) throw new InvalidDataException("MU registry value " + name + " is not a number.");
            return (int)value;
        }
    }

    public void Write(string name, int? value)
    {
        if (value == null)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath, true)) { if (key != null) key.DeleteValue(name, false); }
            return;
        }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath)) key.SetValue(name, value.Value, RegistryValueKind.DWord);
    }
}
