/*
 * Offline checks of the host's own rules, one line each (OK / ERRORE) and a summary: the pair
 * deadline, the watch policy, the HTTPS-only base URL, the Ed25519 public key of RFC 8032's first
 * test vector and a DPAPI round trip. Returns 0 when all pass, 1 otherwise.
 */
namespace CaltaTia.Host;

/// <summary>
/// Runs a fixed table of offline predicates; the command tests expect the table to hold twelve
/// entries, so adding or removing a check changes the summary they assert.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Prints one line per check and a summary, and returns 0 only when none failed; a check fails
    /// when it returns false or throws anything.
    /// </summary>
    public static int RunAll()
    {
        // A fixed UTC noon, so the pair-deadline checks compare exact instants instead of
        // depending on the clock.
        var noon = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        // A pending session asking only for view; the two `with` copies below change nothing but
        // RequestedPermissions.
        var view = new SessionSnapshot("ses_1", "pending", "dev_1", new[] { "view" }, null, null);
        var viewControl = view with { RequestedPermissions = new[] { "view", "control" } };
        var viewAudio = view with { RequestedPermissions = new[] { "view", "audio" } };
        var checks = new (string Name, Func<bool> Check)[]
        {
            ("Scadenza pair limitata a 10 minuti", () => Program.ComputePairDeadline(noon.AddMinutes(15), noon) == noon.AddMinutes(10)),
            ("Scadenza pair del server se precedente", () => Program.ComputePairDeadline(noon.AddMinutes(5), noon) == noon.AddMinutes(5)),
            ("Auto-accept: off/view/control", () => HostPolicy.ParseAutoAccept(" View ") == AutoAcceptPolicy.View && HostPolicy.ParseAutoAccept(null) == AutoAcceptPolicy.Off && Throws(() => HostPolicy.ParseAutoAccept("maybe"))),
            ("Auto-accept view concede solo view", () => HostPolicy.PermissionsFor(AutoAcceptPolicy.View, viewControl).SequenceEqual(new[] { "view" })),
            ("Auto-accept control concede view e control", () => HostPolicy.PermissionsFor(AutoAcceptPolicy.Control, viewControl).SequenceEqual(new[] { "view", "control" })),
            ("Permesso sconosciuto: nessuna concessione automatica", () => HostPolicy.PermissionsFor(AutoAcceptPolicy.Control, viewAudio).Count == 0 && HostPolicy.PermissionsFor(AutoAcceptPolicy.Off, view).Count == 0),
            ("Consenso S/V/N", () => HostPolicy.ParseConsentChoice("s", true) == ConsentChoice.Full && HostPolicy.ParseConsentChoice("S", false) == ConsentChoice.ViewOnly && HostPolicy.ParseConsentChoice("v", true) == ConsentChoice.ViewOnly && HostPolicy.ParseConsentChoice("", true) == ConsentChoice.Reject),
            ("Poll watch tra 1 e 10 secondi", () => HostPolicy.ClampWatchPollMs(10) == 1_000 && HostPolicy.ClampWatchPollMs(60_000) == 10_000 && HostPolicy.ClampWatchPollMs(2_500) == 2_500),
            ("--watch e --session alternativi", () => HostPolicy.ValidateMode(true, false) == RunMode.Watch && HostPolicy.ValidateMode(false, true) == RunMode.Session && Throws(() => HostPolicy.ValidateMode(true, true)) && Throws(() => HostPolicy.ValidateMode(false, false))),
            ("Base URL solo HTTPS", () => HostConfig.NormalizeBaseUrl("https://example.test/api//") == "https://example.test/api/" && Throws(() => HostConfig.NormalizeBaseUrl("http://example.test"))),
            ("Ed25519 RFC 8032 vettore 1", () => Convert.ToHexString(Ed25519Identity.FromSeed(Convert.FromHexString("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60")).PublicKeySpki).EndsWith("D75A980182B10AB7D54BFED3C964073A0EE172F3DAA62325AF021A68F707511A", StringComparison.Ordinal)),
            ("DPAPI protect/unprotect", () => ProtectedStore.Unprotect(ProtectedStore.Protect(new byte[] { 1, 2, 3 })).SequenceEqual(new byte[] { 1, 2, 3 })),
        };
        var failed = 0;
        foreach (var (name, check) in checks)
        {
            bool ok;
            try
            {
                ok = check();
            }
            catch (Exception ex)
            {
                ok = false;
                // The message is logged and the check counts as failed, so one broken check does
                // not stop the rest.
                HostLog.Error(name + ": " + ex.Message);
            }
            // Both prefixes are seven characters wide, so the names line up in a column.
            Console.Out.WriteLine((ok ? "OK     " : "ERRORE ") + name);
            failed += ok ? 0 : 1;
        }
        Console.Out.WriteLine($"Self-test: {checks.Length - failed} superati, {failed} falliti.");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// True only for the argument, data and URI format exceptions the parsers raise on bad input;
    /// no exception gives false, and any other exception escapes to RunAll, which logs it and fails
    /// the check.
    /// </summary>
    private static bool Throws(Action action)
    {
        try
        {
            action();
            return false;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or UriFormatException)
        {
            return true;
        }
    }
}
