/*
 * Watch mode: polls the service for sessions waiting for this device, reports each request, decides
 * consent by the auto-accept policy or asks (tray dialog, or a line S/V/N on stdin), sends the answer
 * and runs each accepted session through HostRuntime until it ends, then keeps watching. Cancellation
 * ends the loop with 0. WatchControl lets the tray end the current session while watching goes on.
 */
namespace CaltaTia.Host;

internal static class HostWatch
{
    public static async Task<int> RunAsync(HostConfig config, ApiClient api, AutoAcceptPolicy autoAccept, TrayApp? tray, bool stdinConsent, WatchControl? control, WatchEventSink? events, CancellationToken cancellationToken)
    {
        var interval = TimeSpan.FromMilliseconds(HostPolicy.ClampWatchPollMs(config.WatchPollMs));
        var handled = new HashSet<string>(StringComparer.Ordinal);
        HostLog.Info("In ascolto delle richieste di sessione (auto-accept " + HostPolicy.FormatAutoAccept(autoAccept) + ").");
        try
        {
            while (true)
            {
                foreach (var session in await api.GetPendingSessionsAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (!handled.Add(session.Id))
                    {
                        continue;
                    }
                    try
                    {
                        await HandleAsync(config, api, autoAccept, tray, stdinConsent, control, events, session, cancellationToken).ConfigureAwait(false);
                    }
                    catch (ApiException ex)
                    {
                        // A request withdrawn or ended meanwhile costs only that session.
                        HostLog.Warn($"Sessione {session.Id}: {ex.Code}: {ex.Message}");
                    }
                }
                tray?.SetStatus("Host in ascolto...");
                await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return 0;
        }
    }

    /// <summary>
    /// Asks S/V/N on the console for one session; the question goes to standard error so that
    /// standard output keeps only events. End of input rejects.
    /// </summary>
    internal static async Task<ConsentChoice> ReadConsentStdinAsync(SessionSnapshot session, CancellationToken cancellationToken)
    {
        var control = session.Requested("control");
        Console.Error.WriteLine($"Richiesta di sessione {session.Id}: {string.Join(", ", session.RequestedPermissions)}" + (string.IsNullOrWhiteSpace(session.Note) ? "" : " - " + session.Note));
        Console.Error.WriteLine(control ? "Consenti? S = visione e controllo, V = solo visione, N = rifiuta" : "Consenti? S o V = visione, N = rifiuta");
        var line = await Console.In.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        return HostPolicy.ParseConsentChoice(line, control);
    }

    private static async Task HandleAsync(HostConfig config, ApiClient api, AutoAcceptPolicy autoAccept, TrayApp? tray, bool stdinConsent, WatchControl? control, WatchEventSink? events, SessionSnapshot session, CancellationToken cancellationToken)
    {
        events?.ConsentRequired(session);
        var granted = HostPolicy.PermissionsFor(autoAccept, session);
        ConsentChoice choice;
        if (granted.Count > 0)
        {
            choice = granted.Contains("control") ? ConsentChoice.Full : ConsentChoice.ViewOnly;
            HostLog.Info($"Sessione {session.Id} accettata automaticamente: {string.Join(", ", granted)}.");
        }
        else
        {
            if (tray != null)
            {
                choice = await tray.AskConsentAsync(session, cancellationToken).ConfigureAwait(false);
            }
            else if (stdinConsent)
            {
                choice = await ReadConsentStdinAsync(session, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                HostLog.Warn($"Sessione {session.Id}: nessun modo di chiedere il consenso (usa --stdin-consent o il tray), rifiutata.");
                choice = ConsentChoice.Reject;
            }
            granted = HostRuntime.GrantedFor(choice, session);
        }
        var answered = await api.SendConsentAsync(session.Id, choice, granted, cancellationToken).ConfigureAwait(false);
        events?.Status(answered.State, session.Id, choice == ConsentChoice.Reject ? "Sessione rifiutata." : "Consenso dato: " + string.Join(", ", granted) + ".");
        if (choice == ConsentChoice.Reject)
        {
            return;
        }
        using var runtime = new HostRuntime(config, api, session.Id, tray);
        control?.Attach(runtime);
        try
        {
            await runtime.RunAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            control?.Attach(null);
        }
        events?.Status("ended", session.Id, "Sessione terminata.");
    }
}

internal sealed class WatchControl
{
    private HostRuntime? _current;

    public void StopCurrent() => Volatile.Read(ref _current)?.RequestStop(gracefulSignaling: true);

    internal void Attach(HostRuntime? runtime) => Volatile.Write(ref _current, runtime);
}
