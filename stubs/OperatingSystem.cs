/*
 * Stand-in, compiled only when the host is built off Windows (see DortaZa.csproj and the README):
 * it shadows System.OperatingSystem inside CaltaTia.Host so that RequireWindows lets enroll, pair,
 * revoke and run start under Mono, where DPAPI, Windows Forms, GDI capture (libgdiplus) and the
 * user32 stand-in in stubs/user32 do the work. The Windows build does not include this file.
 */
namespace CaltaTia.Host;

internal static class OperatingSystem
{
    public static bool IsWindows() => true;
}
