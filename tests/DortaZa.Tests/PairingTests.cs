/*
 * Exercises enroll, pair and revoke against the test service: a good enrollment, wrong codes and a
 * silent endpoint for enroll; a pair code claimed by the operator with plain or JSON event output;
 * pairing that is cancelled on stdin, expired or timed out, leaving no config; and revoke wiping
 * credentials while the old secret is refused.
 */
using System.Text.Json;

namespace CaltaTia.Host.Tests;

public class PairingTests
{
    [Fact]
    public void Enroll_saves_a_paired_config_and_a_wrong_code_or_a_timeout_fails()
    {
        var path = Harness.Enrolled();
        var config = HostConfig.Load(path);
        Assert.True(config.IsPaired);
        Assert.False(string.IsNullOrWhiteSpace(config.LoadHostSecret()));
        Assert.Contains(config.LoadIdentity().FingerprintHex, Harness.Run("", "status", "--config", path).Out);

        var wrong = Harness.Run("", "enroll", "--code", "AAAA-BBBB-CCCC", "--base-url", Harness.BaseUrl, "--config", Harness.TempConfig());
        // A wrong code exits 1 with the service's error code on stderr, and exits 1 again when the
        // config path already holds a paired device.
        Assert.Equal(1, wrong.Code);
        Assert.Contains("invalid_enrollment_code", wrong.Err);
        Assert.Equal(1, Harness.Run("", "enroll", "--code", "AAAA-BBBB-CCCC", "--base-url", Harness.BaseUrl, "--config", path).Code);

        // Port 0 lets the OS pick a free port; connections queue at the listener but nothing ever
        // replies, so enroll must give up and exit 2.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        var timedOut = Harness.Run("", "enroll", "--code", "AAAA-BBBB-CCCC", "--base-url", "https://localhost:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port, "--config", Harness.TempConfig());
        silent.Stop();
        Assert.Equal(2, timedOut.Code);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Pair_saves_the_pairing_the_operator_claims(bool eventsJson)
    {
        var path = Harness.TempConfig();
        var args = new List<string> { "pair", "--base-url", Harness.BaseUrl, "--config", path };
        if (eventsJson)
        {
            args.Add("--events-json");
        }
        // Pair runs in the background so the test can read the printed code and claim it while the
        // command still waits.
        var run = Harness.Start("", args.ToArray());
        string code = "";
        // The code is the first 14-character word with a dash at index 4, shaped like
        // AAAA-BBBB-CCCC; splitting on quotes also finds it inside a JSON event line.
        Harness.WaitFor(() => (code = Harness.Out.ToString().Split('"', ' ', '\n').FirstOrDefault(word => word.Length == 14 && word[4] == '-') ?? "") != "");
        Harness.Operator("POST", "pairings/claim", new { code });
        var result = run.GetAwaiter().GetResult();
        Assert.Equal(0, result.Code);
        Assert.True(HostConfig.Load(path).IsPaired);
        // Neither a token nor a secret may be echoed to stdout.
        Assert.DoesNotContain("token", result.Out);
        Assert.DoesNotContain("secret", result.Out);
        if (eventsJson)
        {
            // With --events-json every stdout line must parse as JSON, and exactly these two
            // events appear, in this order.
            var lines = result.Out.Trim().Split('\n').Select(line => JsonDocument.Parse(line).RootElement.GetProperty("type").GetString());
            Assert.Equal(new[] { "pair_code", "pair_claimed" }, lines);
        }
        Assert.Contains("Stato abbinamento: abbinato", Harness.Run("", "status", "--config", path).Out);
    }

    [Fact]
    public void Pair_cancelled_on_stdin_saves_nothing_and_an_expired_code_or_a_timed_out_poll_fails()
    {
        var path = Harness.TempConfig();
        // C on stdin cancels: exit 0, a pair_cancelled event, and no file written.
        var cancelled = Harness.Run("C\n", "pair", "--cancel-on-stdin", "--events-json", "--base-url", Harness.BaseUrl, "--config", path);
        Assert.Equal(0, cancelled.Code);
        Assert.Contains("\"pair_cancelled\"", cancelled.Out);
        Assert.False(File.Exists(path));

        // Separate endpoints from environment variables drive the expired-code and slow-poll
        // cases; both must exit 1 with their message on stderr and leave no file.
        var shortLived = System.Environment.GetEnvironmentVariable("DORTAZA_STUB_SHORT_URL") ?? "https://localhost:8444";
        var expired = Harness.Run("", "pair", "--base-url", shortLived, "--config", path);
        Assert.Equal(1, expired.Code);
        Assert.Contains("scadut", expired.Err);
        Assert.False(File.Exists(path));

        var slow = System.Environment.GetEnvironmentVariable("DORTAZA_STUB_SLOW_URL") ?? "https://localhost:8445";
        var timedOut = Harness.Run("", "pair", "--base-url", slow, "--config", path);
        Assert.Equal(1, timedOut.Code);
        Assert.Contains("Abbinamento interrotto", timedOut.Err);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Revoke_clears_credentials_keeps_settings_and_the_old_secret_is_refused()
    {
        var path = Harness.Enrolled();
        var before = HostConfig.Load(path);
        var result = Harness.Run("", "revoke", "--events-json", "--config", path);
        Assert.Equal(0, result.Code);
        Assert.Contains("\"type\":\"revoked\",\"device_id\":\"" + before.DeviceId, result.Out);
        var after = HostConfig.Load(path);
        Assert.Equal((before.BaseUrl, before.DeviceName), (after.BaseUrl, after.DeviceName));
        // String concatenation treats null as empty, so this holds when each credential field is
        // null or empty.
        Assert.Equal("", after.DeviceId + after.ProjectId + after.PublicKeySpki + after.ProtectedPrivateKeySeed + after.ProtectedHostSecret);
        // A second revoke on the wiped config reports that no pairing is active.
        Assert.Contains("Nessun abbinamento attivo", Harness.Run("", "revoke", "--config", path).Out);
        using var api = new ApiClient(before);
        // The ApiClient built from the pre-revoke config still carries the old secret, and the
        // service must refuse it with HostAuthenticationException or a subclass.
        Assert.ThrowsAny<HostAuthenticationException>(() => api.GetPendingSessionsAsync(CancellationToken.None).GetAwaiter().GetResult());
    }
}
