/*
 * Runs live sessions against the test service: the host streams scaled frames and injects only the
 * input that consent allows, HostRuntime ends the service session on a graceful stop, and run
 * refuses bad options and unpaired configs with exit 1 and a message on stderr.
 */
namespace CaltaTia.Host.Tests;

public class SessionTests
{
    /// <summary>
    /// A log path unique to this test run; the static constructor publishes it in DORTAZA_INPUT_LOG
    /// before any test here runs, and the session test counts the file's lines as injected input.
    /// </summary>
    private static readonly string InputLog = Path.Combine(Path.GetTempPath(), "dortaza-input-" + Guid.NewGuid().ToString("N") + ".log");

    static SessionTests() => System.Environment.SetEnvironmentVariable("DORTAZA_INPUT_LOG", InputLog);

    /// <summary>
    /// S grants view and control, so input is applied; V grants only view, so nothing may be
    /// injected.
    /// </summary>
    [Theory]
    [InlineData("S\n", 7)]
    [InlineData("V\n", 0)]
    public void Run_session_streams_frames_and_applies_allowed_input(string consent, int injected)
    {
        var path = Harness.Enrolled();
        var session = Harness.Session(path, "view", "control");
        // Deleted first so only this run's lines are counted.
        File.Delete(InputLog);
        var run = Harness.Start(consent, "run", "--session", session, "--no-tray", "--fps", "2", "--max-width", "640", "--config", path);
        Harness.WaitFor(() => Harness.Operator("GET", "sessions/" + session).GetProperty("frames").GetInt32() > 0);
        var frame = Harness.Frame(session);
        // The frame must start with FF D8, the JPEG start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, frame.Take(2));
        var size = Harness.Operator("GET", "sessions/" + session).GetProperty("frame_size");
        // Scaling must respect --max-width 640, and the height must stay within 360.
        Assert.True(size[0].GetInt32() <= 640 && size[1].GetInt32() <= 360, size.ToString());
        // Of these 11 events, the four carrying 0x5B or 0x73 must leave no trace in the log, and
        // with full consent the log must hold 7 lines, matching the seven remaining events.
        Harness.Operator("POST", "sessions/" + session + "/input", new
        {
            events = new object[]
            {
                new { type = "mouse_move", x = 0.5, y = 0.5 },
                new { type = "mouse_down", x = 0.5, y = 0.5, button = "left" },
                new { type = "key_down", key_code = 0x41 }, new { type = "key_up", key_code = 0x41 },
                new { type = "key_down", key_code = 0x5B }, new { type = "key_up", key_code = 0x5B },
                new { type = "key_down", key_code = 0x12 }, new { type = "key_down", key_code = 0x73 },
                new { type = "key_up", key_code = 0x73 }, new { type = "key_up", key_code = 0x12 },
                new { type = "key_down", key_code = 0x41 },
            }
        });
        // Gives the host time to fetch and apply the input before the service ends the session.
        Thread.Sleep(1500);
        Harness.Operator("POST", "sessions/" + session + "/end");
        // Ending the session on the service side makes run return 0.
        Assert.Equal(0, run.GetAwaiter().GetResult().Code);
        // A missing log means nothing was injected.
        var lines = File.Exists(InputLog) ? File.ReadAllLines(InputLog) : Array.Empty<string>();
        Assert.Equal(injected, lines.Length);
        Assert.DoesNotContain(lines, line => line.Contains("vk=0x5b") || line.Contains("vk=0x73"));
    }

    [Fact]
    public void Stop_request_ends_the_session_on_the_service()
    {
        var path = Harness.Enrolled();
        var session = Harness.Session(path, "view");
        var config = HostConfig.Load(path);
        using var api = new ApiClient(config);
        // Consent goes straight through the API, since this test skips the run command and its
        // stdin prompt.
        api.SendConsentAsync(session, ConsentChoice.ViewOnly, new[] { "view" }, CancellationToken.None).GetAwaiter().GetResult();
        using var runtime = new HostRuntime(config, api, session);
        using var cancellation = new CancellationTokenSource();
        var run = runtime.RunAsync(cancellation.Token);
        Harness.WaitFor(() => Harness.Operator("GET", "sessions/" + session).GetProperty("frames").GetInt32() > 0);
        // A graceful stop is requested before cancelling; afterwards the exit code must be 0 and
        // the service must show the session as ended.
        runtime.RequestStop(gracefulSignaling: true);
        cancellation.Cancel();
        run.GetAwaiter().GetResult();
        Assert.Equal(0, runtime.ExitCode);
        Assert.Equal("ended", Harness.State(session));
    }

    [Theory]
    [InlineData("--fps 0", "--fps deve essere")]
    [InlineData("--max-width 100", "--max-width deve essere")]
    [InlineData("--session ses_ --fps 2", "session_id non valido")]
    [InlineData("--session ses_1 --auto-accept view", "--auto-accept richiede --watch")]
    [InlineData("--watch --auto-accept maybe", "--auto-accept accetta solo off, view o control.")]
    public void Run_refuses_bad_options(string options, string message)
    {
        var path = Harness.Enrolled();
        var args = new[] { "run", "--no-tray", "--config", path }.Concat(options.Split(' ')).ToList();
        // When neither mode flag is given a session is added, so the failure comes from the option
        // under test and not from the mode check.
        if (!options.Contains("--session") && !options.Contains("--watch"))
        {
            args.AddRange(new[] { "--session", "ses_1" });
        }
        var result = Harness.Run("", args.ToArray());
        Assert.Equal(1, result.Code);
        Assert.Contains(message, result.Err);
    }

    [Fact]
    public void Run_refuses_an_unpaired_config()
    {
        var path = Harness.TempConfig();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A config with no device id, keys or secret, written by hand; the directory is created
        // first because TempConfig leaves it missing.
        File.WriteAllText(path, "{\"version\":1,\"base_url\":\"https://localhost:8443/\",\"device_name\":\"PC\"}");
        var result = Harness.Run("", "run", "--session", "ses_1", "--no-tray", "--config", path);
        Assert.Equal(1, result.Code);
        Assert.Contains("Dispositivo non abbinato", result.Err);
    }
}
