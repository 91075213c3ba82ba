using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

/// <summary>
/// Reads a process's executable path through kernel32 (works for elevated processes as well).
/// </summary>
sealed class MuProcessImageQuery : IMuProcessImageQuery
{
    public bool TryGetImagePath(int processId, out string imagePath)
    {
        imagePath = null;
        if (processId <= 0) return false;
        try
        {
            IntPtr process = MuProcessIdentity.OpenProcess(MuProcessIdentity.QueryLimitedInformation, false, processId);
            if (process == IntPtr.Zero) return false;
            try
            {
                var buffer = new StringBuilder(32768); int size = buffer.Capacity;
                if (!QueryFullProcessImageName(process, 0, buffer, ref size)) return false;
                imagePath = buffer.ToString(0, size); return imagePath.Length != 0;
            }
            finally { MuProcessIdentity.CloseHandle(process); }
        }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
}

/// <summary>Identifies this install's main.exe processes, the launcher's elevation and process creation times.</summary>
public static class MuProcessIdentity
{
    internal const int QueryLimitedInformation = 0x1000;
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern IntPtr OpenProcess(int access, bool inherit, int processId);
    [DllImport("kernel32.dll")] internal static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returned);
    const int TokenElevation = 20;

    /// <summary>
    /// Match when the process runs this install root's main.exe, Other when it runs another image,
    /// Unknown when its image path cannot be read. A null query uses the Windows one.
    /// </summary>
    public static MuProcessIdentityResult Inspect(string root, int pid, IMuProcessImageQuery query)
    {
        if (pid <= 0) return MuProcessIdentityResult.Unknown;
        string image;
        if (!(query ?? new MuProcessImageQuery()).TryGetImagePath(pid, out image) || string.IsNullOrEmpty(image)) return MuProcessIdentityResult.Unknown;
        try
        {
            string expected = Path.GetFullPath(Engine.Safe(root, "main.exe", true));
            return string.Equals(Path.GetFullPath(image), expected, StringComparison.OrdinalIgnoreCase) ? MuProcessIdentityResult.Match : MuProcessIdentityResult.Other;
        }
        catch (ArgumentException) { return MuProcessIdentityResult.Other; }
        catch (NotSupportedException) { return MuProcessIdentityResult.Other; }
        catch (PathTooLongException) { return MuProcessIdentityResult.Other; }
    }

    /// <summary>True when the launcher runs with an elevated token; null when that cannot be read.</summary>
    public static bool? LauncherElevated()
    {
        try
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                int elevated, returned;
                if (!GetTokenInformation(identity.Token, TokenElevation, out elevated, sizeof(int), out returned)) return null;
                return elevated != 0;
            }
        }
        catch { return null; }
    }

    /// <summary>The process's creation time in UTC, read from Windows; false when it cannot be read.</summary>
    public static bool TryGetCreationTimeUtc(int pid, out DateTime utc)
    {
        utc = DateTime.MinValue;
        if (pid <= 0) return false;
        try
        {
            IntPtr process = OpenProcess(QueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero) return false;
            try
            {
                long creation, exit, kernel, user;
                if (!GetProcessTimes(process, out creation, out exit, out kernel, out user) || creation <= 0) return false;
                utc = DateTime.FromFileTimeUtc(creation); return true;
            }
            finally { CloseHandle(process); }
        }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }
}
