using System.Security.Cryptography;
using System.Text;

namespace DaltaNex.Services.Licensing;

/// <summary>
/// This PC to the licence server: a stable id derived from the machine's own id (hashed, so the
/// machine id itself never leaves it), and its name for the user to recognise.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>The PC's name, e.g. "DESKTOP-4F2K".</summary>
    public static string DeviceLabel => Environment.MachineName;

    /// <summary>The same for this PC on every run; 32 hex digits.</summary>
    public static string DeviceId { get; } = Compute();

    private static string Compute()
    {
        var raw = MachineId() ?? SavedId();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("daltanex-device|" + raw)))[..32].ToLowerInvariant();
    }

    /// <summary>Windows' MachineGuid, or the machine-id of a Linux system; null when neither is there.</summary>
    private static string? MachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } id) return id;
        }
        catch { }
        return null;
    }

    /// <summary>A random id kept in the data folder, for a system without a machine id.</summary>
    private static string SavedId()
    {
        var file = Path.Combine(CookieStore.DataDir, "device-id.txt");
        try
        {
            if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } saved) return saved;
            var made = Guid.NewGuid().ToString("N");
            File.WriteAllText(file, made);
            return made;
        }
        catch { return Environment.MachineName; }
    }
}
