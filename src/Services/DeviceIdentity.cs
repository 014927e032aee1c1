using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BranoMex.Services;

/// <summary>
/// A stable identifier of this machine that the relay uses to recognise it.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>
    /// Hex SHA-256 of the Windows machine GUID (HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid),
    /// the same on every call and run. The 64-bit registry view is read so that a 32-bit process
    /// finds the value too. Without the value, the machine name is hashed instead.
    /// </summary>
    public static string GetDeviceHash()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        string id = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
    }
}
