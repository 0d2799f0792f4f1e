/*
 * Local protection of the host's secrets with DPAPI for the current user (Base64 text in host.json),
 * the paired-state rule of a config, and per-monitor DPI awareness for the process.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace CaltaTia.Host;

internal static class ProtectedStore
{
    public static string Protect(byte[] plaintext)
    {
        return Convert.ToBase64String(ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Unreadable text or a blob of another user becomes InvalidDataException, the type the
    /// callers report as unreadable credentials.
    /// </summary>
    public static byte[] Unprotect(string protectedText)
    {
        try
        {
            return ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new InvalidDataException("Dato protetto non leggibile: " + ex.Message, ex);
        }
    }
}

internal static class PairingState
{
    public static bool IsPaired(HostConfig config)
    {
        return !string.IsNullOrWhiteSpace(config.DeviceId) &&
               !string.IsNullOrWhiteSpace(config.PublicKeySpki) &&
               !string.IsNullOrWhiteSpace(config.ProtectedPrivateKeySeed) &&
               !string.IsNullOrWhiteSpace(config.ProtectedHostSecret);
    }
}

internal static class DpiAwareness
{
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);

    public static void Enable()
    {
        try
        {
            SetProcessDpiAwarenessContext(PerMonitorAwareV2);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
}
