/*
 * Stand-in for the interactive-desktop check, compiled only off Windows (see README): Mono always
 * answers false to System.Environment.UserInteractive, which would keep the tray from starting.
 * Here the desktop is interactive when an X display is set (Xvfb); the other members the host
 * reads are System.Environment's own.
 */
namespace CaltaTia.Host;

internal static class Environment
{
    public static bool UserInteractive => !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("DISPLAY"));

    public static string MachineName => System.Environment.MachineName;

    public static System.OperatingSystem OSVersion => System.Environment.OSVersion;

    public static string? GetEnvironmentVariable(string name) => System.Environment.GetEnvironmentVariable(name);

    public static string GetFolderPath(System.Environment.SpecialFolder folder) => System.Environment.GetFolderPath(folder);

    public static class SpecialFolder
    {
        public const System.Environment.SpecialFolder LocalApplicationData = System.Environment.SpecialFolder.LocalApplicationData;
    }
}
