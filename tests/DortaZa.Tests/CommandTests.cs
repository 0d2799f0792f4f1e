/*
 * End-to-end checks of the command line through Harness.Run: help, version and unknown commands,
 * the self-test summary, and status on missing, paired and unreadable configs, plus how IsPaired
 * and LoadHostSecret behave on a half-filled config.
 */
namespace CaltaTia.Host.Tests;

public class CommandTests
{
    [Theory]
    [InlineData("help", 0, "Uso:")]
    [InlineData("version", 0, "DortaZa 0.1.0")]
    [InlineData("foo", 64, "Comando sconosciuto: foo")]
    public void Commands_answer_with_usage_version_or_error(string command, int code, string text)
    {
        var result = Harness.Run("", command);
        Assert.Equal(code, result.Code);
        // Text may land on either stream, so stdout and stderr are searched together; an unknown
        // command must exit 64.
        Assert.Contains(text, result.Out + result.Err);
    }

    [Fact]
    public void Self_test_passes_every_check()
    {
        var result = Harness.Run("", "self-test");
        Assert.Equal(0, result.Code);
        // Twelve matches the number of entries in the self-test check table.
        Assert.Contains("12 superati, 0 falliti", result.Out);
        Assert.DoesNotContain("ERRORE", result.Out);
    }

    [Fact]
    public void Status_shows_missing_paired_and_unreadable_configs()
    {
        var path = Harness.TempConfig();
        // TempConfig only builds a path in a fresh directory, so status finds no file.
        Assert.Contains("non abbinato", Harness.Run("", "status", "--config", path).Out);
        var config = new HostConfig { BaseUrl = "https://example.test/", DeviceId = "dev_1", DeviceName = "PC" };
        var identity = Ed25519Identity.Generate();
        config.SetIdentity(identity);
        config.SetHostSecret("segreto");
        config.Save(path);
        var paired = Harness.Run("", "status", "--config", path);
        Assert.Equal(0, paired.Code);
        Assert.Contains("Stato abbinamento: abbinato", paired.Out);
        Assert.Contains(identity.FingerprintHex, paired.Out);
        // The plain host secret must never appear in status output.
        Assert.DoesNotContain("segreto", paired.Out);
        File.WriteAllText(path, "{ non json");
        // Unparseable JSON makes status exit 1 instead of reporting unpaired.
        Assert.Equal(1, Harness.Run("", "status", "--config", path).Code);
    }

    [Fact]
    public void Half_filled_config_is_not_paired_and_foreign_secrets_are_unreadable()
    {
        var config = new HostConfig { DeviceId = "dev_1" };
        config.SetIdentity(Ed25519Identity.Generate());
        Assert.False(config.IsPaired);
        // IsPaired turns true once any protected secret string is present, yet four bytes that
        // Protect did not produce make LoadHostSecret throw InvalidDataException.
        config.ProtectedHostSecret = Convert.ToBase64String(new byte[] { 1, 2, 3, 4 });
        Assert.True(config.IsPaired);
        Assert.Throws<InvalidDataException>(() => config.LoadHostSecret());
    }
}
