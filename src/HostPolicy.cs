/*
 * Turns auto-accept settings and command-line flags into decisions: text is parsed and formatted
 * as canonical lower-case words, a command-line value overrides the saved one, poll intervals are
 * clamped, and --watch and --session must be used one at a time. PermissionsFor and
 * ParseConsentChoice decide what a session receives automatically or from a typed answer.
 * WatchEventSink reports status and consent requests as one JSON object per line on standard
 * output.
 */
using System.Text.Json;

namespace CaltaTia.Host;
internal static class HostPolicy
{
    /// <summary>
    /// The default lies inside the 1–10 second range that ClampWatchPollMs enforces.
    /// </summary>
    public const int DefaultWatchPollMs = 2_000;
    public const int MinWatchPollMs = 1_000;
    public const int MaxWatchPollMs = 10_000;

    public static AutoAcceptPolicy ParseAutoAccept(string? value)
    {
        // Only null maps to Off; an empty or whitespace string trims to "" and throws, like any
        // other word.
        return value?.Trim().ToLowerInvariant() switch
        {
            null => AutoAcceptPolicy.Off,
            "off" => AutoAcceptPolicy.Off,
            "view" => AutoAcceptPolicy.View,
            "control" => AutoAcceptPolicy.Control,
            _ => throw new ArgumentException("--auto-accept accetta solo off, view o control.")
        };
    }

    public static string FormatAutoAccept(AutoAcceptPolicy policy)
    {
        // Enum values outside the three names fall back to "off".
        return policy switch
        {
            AutoAcceptPolicy.Off => "off",
            AutoAcceptPolicy.View => "view",
            AutoAcceptPolicy.Control => "control",
            _ => "off"
        };
    }

    public static AutoAcceptPolicy ResolveAutoAccept(string? commandLineValue, string persistedValue)
    {
        // Any non-null command-line value wins, including an empty one, which then throws instead
        // of falling back to the saved value.
        return ParseAutoAccept(commandLineValue ?? persistedValue);
    }

    public static int ClampWatchPollMs(int value)
    {
        return Math.Clamp(value, MinWatchPollMs, MaxWatchPollMs);
    }

    public static RunMode ValidateMode(bool watch, bool hasSession)
    {
        if (watch && hasSession)
        {
            throw new ArgumentException("--watch e --session sono alternativi: non puoi usarli insieme.");
        }

        if (!watch && !hasSession)
        {
            throw new ArgumentException("Specifica --session ses_... oppure --watch.");
        }

        return watch ? RunMode.Watch : RunMode.Session;
    }

    /// <summary>
    /// Consenso automatico volutamente conservativo: concede "view" solo se richiesto
    /// e se non compaiono permessi sconosciuti; "control" solo con la policy Control
    /// e se richiesto.
    /// </summary>
    public static IReadOnlyList<string> PermissionsFor(AutoAcceptPolicy policy, SessionSnapshot session)
    {
        // Nothing is granted unless the policy allows something and view was asked for.
        if (policy == AutoAcceptPolicy.Off || !session.Requested("view"))
        {
            return Array.Empty<string>();
        }

        // One requested name other than exactly "view" or "control" (ordinal, case-sensitive)
        // cancels the whole automatic grant: View with [view, audio] yields nothing, View with
        // [view, control] yields [view], and Control with the same yields both.
        foreach (string requested in session.RequestedPermissions)
        {
            if (!string.Equals(requested, "view", StringComparison.Ordinal) &&
                !string.Equals(requested, "control", StringComparison.Ordinal))
            {
                return Array.Empty<string>();
            }
        }

        var granted = new List<string> { "view" };
        if (policy == AutoAcceptPolicy.Control && session.Requested("control"))
        {
            granted.Add("control");
        }

        return granted;
    }

    public static ConsentChoice ParseConsentChoice(string? value, bool controlRequested)
    {
        // Case-insensitive: "s" gives Full only when control was requested and otherwise ViewOnly,
        // "v" gives ViewOnly, and null, empty or anything else rejects.
        return value?.Trim().ToUpperInvariant() switch
        {
            "S" when controlRequested => ConsentChoice.Full,
            "S" => ConsentChoice.ViewOnly,
            "V" => ConsentChoice.ViewOnly,
            _ => ConsentChoice.Reject
        };
    }
}
internal sealed class WatchEventSink
{
    /// <summary>
    /// CamelCase only lowercases a leading capital, so names like device_id and
    /// requested_permissions pass through unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    /// <summary>
    /// Serializing happens outside the lock; only the write and flush are inside, so lines from
    /// concurrent callers never interleave.
    /// </summary>
    private readonly object _gate = new();

    public void Status(string state, string sessionId, string message)
    {
        Emit(new
        {
            type = "status",
            state,
            session = sessionId,
            message
        });
    }

    public void ConsentRequired(SessionSnapshot session)
    {
        Emit(new
        {
            type = "consent_required",
            session = new
            {
                id = session.Id,
                state = session.State,
                device_id = session.DeviceId,
                requested_permissions = session.RequestedPermissions,
                note = session.Note
            }
        });
    }
    internal void Emit(object payload)
    {
        string line = JsonSerializer.Serialize(payload, SerializerOptions);
        lock (_gate)
        {
            try
            {
                // Flushing after each line lets a reader consume events as they happen; write
                // failures are swallowed, dropping the event instead of crashing when the output
                // is gone.
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
            catch (IOException)
            {
                // Shell chiusa.
            }
            catch (ObjectDisposedException)
            {
                // Shell chiusa.
            }
        }
    }
}
