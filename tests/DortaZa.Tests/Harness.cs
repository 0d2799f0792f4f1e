/*
 * Test helpers: runs Program.Main in process with captured console and given stdin, and talks to
 * the stand-in service's operator endpoints (tests/run.sh starts it and sets GARNEZA_RD_BASE_URL).
 */
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaltaTia.Host.Tests;

/// <summary>
/// Exit code of Main plus everything it wrote to stdout and stderr.
/// </summary>
internal sealed record RunResult(int Code, string Out, string Err);

internal static class Harness
{
    /// <summary>
    /// Service URL from GARNEZA_RD_BASE_URL, falling back to a local HTTPS port.
    /// </summary>
    public static readonly string BaseUrl = System.Environment.GetEnvironmentVariable("GARNEZA_RD_BASE_URL") ?? "https://localhost:8443";
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Points at the writer of the latest Start, so a test polling it while Main runs sees partial
    /// output; each Start replaces it.
    /// </summary>
    public static StringWriter Out { get; private set; } = new();

    public static RunResult Run(string stdin, params string[] args) => Start(stdin, args).GetAwaiter().GetResult();

    /// <summary>Starts Main on a worker thread; Out shows its output while it runs.</summary>
    public static Task<RunResult> Start(string stdin, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        Out = output;
        // Console redirection is process-wide, which is why the assembly disables test
        // parallelization; the synchronized wrappers let the worker thread write while the test
        // thread reads Out.
        Console.SetOut(TextWriter.Synchronized(output));
        Console.SetError(TextWriter.Synchronized(error));
        // Main reads the given text and then end of input.
        Console.SetIn(new StringReader(stdin));
        // The output strings are taken only after Main returns.
        return Task.Run(() => new RunResult(Program.Main(args), output.ToString(), error.ToString()));
    }

    /// <summary>
    /// A unique directory per call, which is not created here.
    /// </summary>
    public static string TempConfig() => Path.Combine(Path.GetTempPath(), "dortaza-" + Guid.NewGuid().ToString("N"), "host.json");

    public static JsonElement Operator(string method, string path, object? body = null)
    {
        // TrimEnd keeps a trailing slash in BaseUrl from doubling the separator.
        using var request = new HttpRequestMessage(new HttpMethod(method), BaseUrl.TrimEnd('/') + "/operator/" + path);
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        using var response = Http.SendAsync(request).GetAwaiter().GetResult();
        var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Any non-success status fails the test with the response body as the message.
        Assert.True(response.IsSuccessStatusCode, text);
        // Clone detaches the element from the parsed document.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    public static byte[] Frame(string sessionId) => Http.GetByteArrayAsync(BaseUrl.TrimEnd('/') + "/operator/sessions/" + sessionId + "/frame").GetAwaiter().GetResult();

    public static string State(string sessionId) => Operator("GET", "sessions/" + sessionId).GetProperty("state").GetString()!;

    /// <summary>Enrolls a new device through the enroll command and returns its config path.</summary>
    public static string Enrolled()
    {
        var path = TempConfig();
        var code = Operator("POST", "enrollment-codes").GetProperty("code").GetString()!;
        Assert.Equal(0, Run("", "enroll", "--code", code, "--base-url", BaseUrl, "--config", path).Code);
        return path;
    }

    /// <summary>
    /// The anonymous object's property names become the JSON field names exactly as written.
    /// </summary>
    public static string Session(string configPath, params string[] permissions) =>
        Operator("POST", "sessions", new { device_id = HostConfig.Load(configPath).DeviceId, permissions, note = "Test" }).GetProperty("id").GetString()!;

    /// <summary>
    /// Polls every 200 ms; once the deadline passes with the condition still false the assertion
    /// fails the test, and exceptions from the condition propagate.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "Condizione non raggiunta in tempo.");
            Thread.Sleep(200);
        }
    }
}
