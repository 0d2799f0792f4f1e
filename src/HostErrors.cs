/*
 * Log lines on standard error (standard output stays clean for --events-json) and the exception
 * types that Main maps to exit codes: authentication refused by the service (2), a fatal host
 * error with its own code, and a service error carrying the service's error code (1).
 */
namespace CaltaTia.Host;

internal static class HostLog
{
    public static void Error(string message) => Write("ERRORE", message);

    public static void Warn(string message) => Write("AVVISO", message);

    public static void Info(string message) => Write("INFO", message);

    private static void Write(string level, string message)
    {
        Console.Error.WriteLine($"[{level}] {message}");
    }
}

internal sealed class HostAuthenticationException : Exception
{
    public HostAuthenticationException(string message) : base(message)
    {
    }
}

internal sealed class HostFatalException : Exception
{
    public HostFatalException(int exitCode, string message) : base(message)
    {
        ExitCode = exitCode;
    }

    public int ExitCode { get; }
}

internal sealed class ApiException : Exception
{
    public ApiException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
