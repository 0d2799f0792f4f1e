/*
 * Implements the command-line entry point of the Windows host: it parses a subcommand and its
 * options, then links the PC to a project (enroll with a code, or pair by showing a code and
 * polling until it is claimed), unlinks it (revoke), prints the stored state (status), or runs a
 * support host for one session or in watch mode. Every command reads or writes one host config
 * file, defaulting to HostConfig.DefaultPath and overridable with --config, and the paired state
 * in that file decides which commands may proceed. Run and watch either block on the console with
 * Ctrl+C wired to cancellation, or start a Windows Forms tray loop with the host work on a
 * background task. Failures become process exit codes: Main maps exception types to 0, 1, 2 or a
 * custom code, and the subcommands return 1 for handled errors and 64 for an unknown command.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace CaltaTia.Host;

internal static class Program
{
    /// <summary>
    /// Last fallback for the server address: --base-url wins, then the environment variable read in
    /// enroll and pair, then this; the chosen value always goes through
    /// HostConfig.NormalizeBaseUrl.
    /// </summary>
    private const string DefaultBaseUrl = "https://remote-desktop.example";
    /// <summary>
    /// Accepts "ses_" followed by 1 to 190 characters from letters, digits and . _ : -, so the
    /// longest accepted id is 194 characters; anchors reject any surrounding text or spaces.
    /// </summary>
    private static readonly Regex SessionIdPattern = new("^ses_[A-Za-z0-9._:-]{1,190}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Pair waits this long before each status poll, so the first poll happens about 2 seconds
    /// after the pairing is created.
    /// </summary>
    private static readonly TimeSpan PairPollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Upper bound on the pair wait even if the server grants a later expiry; combined with the
    /// server value in ComputePairDeadline.
    /// </summary>
    private static readonly TimeSpan PairMaxWait = TimeSpan.FromMinutes(10);

    /// <summary>
    /// STAThread puts the main thread in a single-threaded COM apartment, which Windows Forms
    /// requires.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Done before any window or tray icon is created.
        DpiAwareness.Enable();
        try
        {
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, so the typed catch clauses below can match it.
            return RunAsync(args).GetAwaiter().GetResult();
        }
        catch (HostAuthenticationException ex)
        {
            HostLog.Error(ex.Message);
            // Authentication failures exit with 2, the same code the host uses for fatal
            // enrollment and duplicate-process errors.
            return 2;
        }
        catch (HostFatalException ex)
        {
            HostLog.Error(ex.Message);
            // The exception carries its own exit code, e.g. 2 for a failed enrollment or a second
            // host process for the same device.
            return ex.ExitCode;
        }
        catch (ApiException ex)
        {
            // API errors that no subcommand handled itself end here with exit code 1.
            HostLog.Error($"Errore API {ex.Code}: {ex.Message}");
            return 1;
        }
        catch (OperationCanceledException)
        {
            // A cancelled operation that reaches Main counts as a normal end and exits with 0.
            HostLog.Info("Operazione annullata.");
            return 0;
        }
        catch (Exception ex)
        {
            // Catches everything else, including ArgumentException from option parsing,
            // InvalidOperationException from validation and PlatformNotSupportedException from
            // RequireWindows; all exit with 1.
            HostLog.Error(ex.Message);
            return 1;
        }
    }

    private static async Task<int> RunAsync(string[] args)
    {
        // The help match is case-sensitive and runs before lowercasing, so "HELP" or "-H" falls
        // through to UnknownCommand, which still prints help but returns 64.
        if (args.Length == 0 || args[0] is "--help" or "-h" or "help")
        {
            PrintHelp();
            return 0;
        }

        var command = args[0].ToLowerInvariant();
        // Each subcommand gets only the arguments after the command word; version and self-test
        // ignore any extra arguments.
        return command switch
        {
            "--version" or "version" => PrintVersion(),
            "self-test" or "--self-test" => SelfTest.RunAll(),
            "enroll" => await EnrollAsync(args.Skip(1).ToArray()).ConfigureAwait(false),
            "pair" => await PairCommandAsync(args.Skip(1).ToArray()).ConfigureAwait(false),
            "revoke" => await RevokeCommandAsync(args.Skip(1).ToArray()).ConfigureAwait(false),
            "status" => Status(args.Skip(1).ToArray()),
            "run" => await RunHostAsync(args.Skip(1).ToArray()).ConfigureAwait(false),
            _ => UnknownCommand(command)
        };
    }

    /// <summary>
    /// Creates a new device identity, registers it with the enrollment code, and saves the
    /// resulting ids and encrypted secrets to the config file; exits 0 on success and throws on
    /// failure.
    /// </summary>
    private static async Task<int> EnrollAsync(string[] args)
    {
        RequireWindows("enroll");
        // Unknown options, repeated options or missing values throw ArgumentException, which Main
        // turns into exit code 1.
        var options = ParseOptions(args, valueOptions: new[] { "code", "base-url", "name", "config" }, flags: new[] { "force" });
        var path = Get(options, "config") ?? HostConfig.DefaultPath;
        path = Path.GetFullPath(path);
        // An existing file, paired or not, blocks enrollment unless --force is given; with --force
        // the file is replaced by a new config object and prior settings are not carried over.
        if (File.Exists(path) && !HasFlag(options, "force"))
        {
            throw new InvalidOperationException($"Esiste già una configurazione in {path}. Non la sovrascrivo: usa --force solo per un nuovo enrollment consapevole.");
        }

        var baseUrl = Get(options, "base-url") ?? Environment.GetEnvironmentVariable("GARNEZA_RD_BASE_URL") ?? DefaultBaseUrl;
        baseUrl = HostConfig.NormalizeBaseUrl(baseUrl);
        var deviceName = Get(options, "name") ?? Environment.MachineName;
        var code = Get(options, "code");
        // The code is prompted for only on an interactive console; with redirected input a missing
        // --code is an error instead of a blocking read.
        if (string.IsNullOrWhiteSpace(code))
        {
            if (Console.IsInputRedirected)
            {
                throw new InvalidOperationException("Codice di enrollment mancante.");
            }
            Console.Out.Write("Codice di enrollment: ");
            code = Console.ReadLine();
        }
        // Checked again because ReadLine returns null at end of input, or the user may enter only
        // spaces.
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new InvalidOperationException("Codice di enrollment mancante.");
        }

        EnrollResult? result = null;
        Ed25519Identity? identity = null;
        // At most two attempts, each with a freshly generated key. A duplicate-key error on
        // attempt 1 is logged and retried; on attempt 2 the filter does not match, so the
        // ApiException reaches Main (exit 1). Any other error also escapes on the first attempt.
        for (var attempt = 1; attempt <= 2 && result == null; attempt++)
        {
            identity = Ed25519Identity.Generate();
            try
            {
                result = await ApiClient.EnrollAsync(baseUrl, code.Trim(), deviceName, identity, CancellationToken.None).ConfigureAwait(false);
            }
            catch (ApiException ex) when (ex.Code == "device_key_duplicate" && attempt == 1)
            {
                HostLog.Warn("Chiave Ed25519 già registrata: genero una nuova chiave e riprovo una volta.");
            }
            catch (OperationCanceledException)
            {
                // Nothing cancels this token, so the request timed out: no result, and the
                // enrollment fails below.
                break;
            }
        }
        // Treats any path that left no result as a fatal enrollment error with exit code 2.
        if (result == null || identity == null)
        {
            throw new HostFatalException(2, "Enrollment non riuscito.");
        }

        // A null project id from the server is stored as an empty string, and status later shows
        // it as "n/d".
        var config = new HostConfig
        {
            BaseUrl = baseUrl,
            ProjectId = result.ProjectId ?? string.Empty,
            DeviceId = result.DeviceId,
            DeviceName = deviceName,
        };
        // Identity and host secret are set on the object before Save, so the file is written in
        // one call with both included.
        config.SetIdentity(identity);
        config.SetHostSecret(result.HostSecret);
        config.Save(path);
        Console.Out.WriteLine("Enrollment completato.");
        Console.Out.WriteLine("  Configurazione: " + Path.GetFullPath(path));
        Console.Out.WriteLine("  Device ID: " + result.DeviceId);
        Console.Out.WriteLine("  Project ID: " + (string.IsNullOrEmpty(result.ProjectId) ? "n/d" : result.ProjectId));
        Console.Out.WriteLine("  Base URL: " + baseUrl);
        Console.Out.WriteLine("  Fingerprint Ed25519: " + identity.FingerprintHex);
        Console.Out.WriteLine("  Il segreto host è stato cifrato con DPAPI per l'utente Windows corrente.");
        return 0;
    }

    /// <summary>
    /// Reports the paired state and settings of the config file without requiring Windows and
    /// without decrypting stored secrets. It returns 0 for an unpaired or missing config and 1 for
    /// an invalid path or unreadable file.
    /// </summary>
    private static int Status(string[] args)
    {
        var options = ParseOptions(args, valueOptions: new[] { "config" }, flags: Array.Empty<string>());
        string path;
        try
        {
            // GetFullPath resolves a relative --config value against the current directory; the
            // listed exception types cover malformed paths.
            path = Path.GetFullPath(Get(options, "config") ?? HostConfig.DefaultPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Console.Error.WriteLine($"Percorso configurazione non valido: {ex.Message}");
            return 1;
        }

        // A missing file is a normal state, "not paired", and not an error.
        if (!File.Exists(path))
        {
            Console.Out.WriteLine("Configurazione host CaltaTia");
            Console.Out.WriteLine($"  File: {path}");
            Console.Out.WriteLine("  Stato abbinamento: non abbinato");
            Console.Out.WriteLine("  Esegui 'DortaZa pair' o 'DortaZa enroll' per abbinare questo PC.");
            return 0;
        }

        HostConfig config;
        try
        {
            config = HostConfig.Load(path);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Configurazione host non leggibile: {ex.Message}");
            return 1;
        }

        Console.Out.WriteLine("Configurazione host CaltaTia");
        Console.Out.WriteLine($"  File: {config.ConfigPath}");
        Console.Out.WriteLine("  Stato abbinamento: " + (config.IsPaired ? "abbinato" : "non abbinato"));
        Console.Out.WriteLine("  Base URL: " + config.BaseUrl);
        Console.Out.WriteLine("  Device ID: " + (string.IsNullOrEmpty(config.DeviceId) ? "n/d" : config.DeviceId));
        Console.Out.WriteLine("  Nome: " + config.DeviceName);
        Console.Out.WriteLine("  Project ID: " + (string.IsNullOrEmpty(config.ProjectId) ? "n/d" : config.ProjectId));
        // The fingerprint is shown only for a paired config and is computed from the stored public
        // key alone.
        if (config.IsPaired)
        {
            var fingerprint = TryPublicKeyFingerprint(config.PublicKeySpki);
            Console.Out.WriteLine("  Fingerprint Ed25519: " + (fingerprint ?? "n/d (chiave pubblica non leggibile)"));
            Console.Out.WriteLine("  Segreti locali: presenti in forma protetta (status non li decifra)");
        }
        Console.Out.WriteLine($"  FPS massimi: {config.FramesPerSecond}");
        Console.Out.WriteLine($"  Cattura: {config.MaxCaptureWidth}x{config.MaxCaptureHeight}, tutti i monitor={config.CaptureAllMonitors}, cursore={config.CaptureCursor}");
        Console.Out.WriteLine($"  Limite frame: {config.MaxFrameBytes} byte");
        Console.Out.WriteLine("  Auto-accept watch: " + config.AutoAccept);
        Console.Out.WriteLine($"  Poll watch: {config.WatchPollMs} ms");
        return 0;
    }

    /// <summary>
    /// Returns the SHA-256 of the decoded SPKI bytes as 64 lowercase hex characters, or null when
    /// the stored text is not valid Base64.
    /// </summary>
    private static string? TryPublicKeyFingerprint(string publicKeySpki)
    {
        try
        {
            var spki = Convert.FromBase64String(publicKeySpki);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(spki)).ToLowerInvariant();
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs the host in single-session mode (--session) or watch mode (--watch). It validates
    /// option combinations before loading the config, holds a per-device mutex so only one host
    /// runs per device, and then picks a console or tray front end.
    /// </summary>
    private static async Task<int> RunHostAsync(string[] args)
    {
        RequireWindows("run");
        var options = ParseOptions(args,
            valueOptions: new[] { "session", "config", "fps", "max-width", "auto-accept" },
            flags: new[] { "tray", "no-tray", "watch", "events-json", "stdin-consent" });
        var watch = HasFlag(options, "watch");
        var sessionId = Get(options, "session");
        // The result decides Session or Watch mode based on whether --watch was given and whether a
        // session id was supplied.
        var mode = HostPolicy.ValidateMode(watch, sessionId != null);
        // In session mode the session id must match SessionIdPattern, e.g. "ses_abc.1" passes but
        // "ses_" or "ses abc" does not.
        if (mode == RunMode.Session && !SessionIdPattern.IsMatch(sessionId!))
        {
            throw new InvalidOperationException("session_id non valido. Atteso un identificativo ses_... del progetto.");
        }
        var autoAcceptArg = Get(options, "auto-accept");
        var eventsJson = HasFlag(options, "events-json");
        var stdinConsent = HasFlag(options, "stdin-consent");
        // --auto-accept, --events-json and --stdin-consent are rejected outside watch mode before
        // any file is read.
        if (mode == RunMode.Session && autoAcceptArg != null)
        {
            throw new InvalidOperationException("--auto-accept richiede --watch.");
        }
        if (mode == RunMode.Session && (eventsJson || stdinConsent))
        {
            throw new InvalidOperationException("--events-json e --stdin-consent richiedono --watch.");
        }
        var path = Path.GetFullPath(Get(options, "config") ?? HostConfig.DefaultPath);
        // The config must exist and be paired; an unpaired file stops the command with exit 1
        // through Main.
        var config = HostConfig.Load(path);
        if (!config.IsPaired)
        {
            throw new InvalidOperationException("Dispositivo non abbinato: esegui 'DortaZa pair' o 'DortaZa enroll' prima di avviare l'host.");
        }
        // Watch-only resolution: --auto-accept > host.json auto_accept.
        var autoAccept = HostPolicy.ResolveAutoAccept(autoAcceptArg, config.AutoAccept);
        int? fpsOverride = null;
        var fpsArg = Get(options, "fps");
        if (fpsArg != null)
        {
            // Accepts 1 to 10 inclusive; "0", "11" or "abc" fail parsing or the range check.
            if (!int.TryParse(fpsArg, out var fps) || fps is < 1 or > 10)
            {
                throw new InvalidOperationException("--fps deve essere un intero tra 1 e 10.");
            }
            fpsOverride = fps;
        }
        int? maxWidthOverride = null;
        var maxWidthArg = Get(options, "max-width");
        if (maxWidthArg != null)
        {
            // Accepts 640 to 3840 inclusive.
            if (!int.TryParse(maxWidthArg, out var width) || width is < 640 or > 3840)
            {
                throw new InvalidOperationException("--max-width deve essere un intero tra 640 e 3840.");
            }
            maxWidthOverride = width;
        }

        // Named mutex in the Local namespace keyed by device id, owned for the rest of the method
        // through the using. If another process already holds it, createdNew is false and the run
        // ends with exit code 2.
        using var mutex = new Mutex(true, @"Local\DortaZa-" + config.DeviceId, out bool createdNew);
        if (!createdNew)
        {
            throw new HostFatalException(2, "Un altro processo host è già in esecuzione per questo dispositivo.");
        }
        // Overrides change only the loaded object for this process; nothing here saves them back
        // to the file.
        if (fpsOverride is { } fpsValue)
        {
            config.FramesPerSecond = fpsValue;
        }
        if (maxWidthOverride is { } maxWidthValue)
        {
            config.MaxCaptureWidth = maxWidthValue;
            // Height follows a 16:9 ratio, e.g. 1280 gives round(720.0) = 720 and 640 gives 360;
            // the 360 floor matches the lowest accepted width.
            config.MaxCaptureHeight = Math.Max(360, (int)Math.Round(maxWidthValue * 9.0 / 16.0));
        }
        using var api = new ApiClient(config);
        // The tray is the default; only --no-tray, --stdin-consent or a non-interactive session
        // turn it off.
        var useTray = !HasFlag(options, "no-tray");
        if (stdinConsent)
        {
            // --stdin-consent owns stdin: no tray.
            useTray = false;
        }
        // Without an interactive desktop a tray icon cannot be shown, so the host falls back to
        // the console path with a warning.
        if (useTray && !Environment.UserInteractive)
        {
            HostLog.Warn("Sessione non interattiva: avvio senza tray.");
            useTray = false;
        }
        // The sink is created only with --events-json, which was checked above to require watch
        // mode, so single mode always passes null here.
        WatchEventSink? watchEvents = eventsJson ? new WatchEventSink() : null;
        if (mode == RunMode.Watch)
        {
            return await RunWatchAsync(config, api, autoAccept, useTray, stdinConsent, watchEvents).ConfigureAwait(false);
        }
        // Console single-session path: the run is awaited directly and its ExitCode becomes the
        // process exit code.
        if (!useTray)
        {
            using var runtime = new HostRuntime(config, api, sessionId!);
            using var cancellation = new CancellationTokenSource();
            ConsoleCancelEventHandler handler = (_, eventArgs) =>
            {
                // Setting Cancel keeps the process alive after Ctrl+C so the runtime can stop
                // gracefully and the using blocks can dispose it.
                eventArgs.Cancel = true;
                runtime.RequestStop(gracefulSignaling: true);
                cancellation.Cancel();
            };
            // The handler is removed in finally so it cannot fire against the disposed runtime and
            // token source.
            Console.CancelKeyPress += handler;
            try
            {
                await runtime.RunAsync(cancellation.Token).ConfigureAwait(false);
                return runtime.ExitCode;
            }
            finally
            {
                Console.CancelKeyPress -= handler;
            }
        }

        // These Windows Forms settings must be applied before the first form or control is
        // created, which is why they precede the TrayApp.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
        using var tray = new TrayApp();
        // The tray is passed into the runtime so the runtime can update it while the UI thread
        // runs the message loop.
        using var trayRuntime = new HostRuntime(config, api, sessionId!, tray);
        System.Windows.Forms.Application.ThreadException += (_, eventArgs) =>
        {
            HostLog.Error("Eccezione UI: " + eventArgs.Exception.Message);
            tray.Notify("CaltaTia", eventArgs.Exception.Message, System.Windows.Forms.ToolTipIcon.Error);
        };
        // The runtime runs on the thread pool so Application.Run below can own the UI thread; it
        // gets no token and is stopped only through RequestStop.
        var runTask = Task.Run(() => trayRuntime.RunAsync(CancellationToken.None));
        tray.EndSessionRequested += () => trayRuntime.RequestStop(gracefulSignaling: true);
        // Asks the runtime to stop, waits up to 6 seconds for it to finish, then ends the message
        // loop whether or not it has finished.
        tray.ExitRequested += async () =>
        {
            trayRuntime.RequestStop(gracefulSignaling: true);
            try
            {
                await Task.WhenAny(runTask, Task.Delay(TimeSpan.FromSeconds(6))).ConfigureAwait(true);
            }
            finally
            {
                tray.ExitThread();
            }
        };
        tray.SetStatus("Host in avvio...");
        // Blocks until the tray's message loop ends, by the exit menu or by any other path that
        // calls ExitThread.
        System.Windows.Forms.Application.Run(tray);
        // Called again in case the loop ended without ExitRequested, so the runtime is always
        // asked to stop before the wait.
        trayRuntime.RequestStop(gracefulSignaling: true);
        // If the runtime task does not finish within 10 seconds the process reports exit code 1
        // without awaiting it further.
        if (await Task.WhenAny(runTask, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) != runTask)
        {
            HostLog.Warn("L'host non si è chiuso entro 10 secondi.");
            return 1;
        }
        try
        {
            // Awaiting the finished task surfaces any exception it ended with; such failures are
            // logged and mapped to exit code 1.
            await runTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            HostLog.Warn($"Chiusura host: {ex.Message}");
            return 1;
        }
        return trayRuntime.ExitCode;
    }

    /// <summary>
    /// Runs the watch loop in the console, with Ctrl+C cancelling it and its own result as exit
    /// code, or under a tray, where the tray menu and the loop share a WatchControl and a
    /// cancellation source.
    /// </summary>
    private static async Task<int> RunWatchAsync(HostConfig config, ApiClient api, AutoAcceptPolicy autoAccept, bool useTray, bool stdinConsent, WatchEventSink? events)
    {
        if (!useTray)
        {
            using var cancellation = new CancellationTokenSource();
            ConsoleCancelEventHandler handler = (_, eventArgs) =>
            {
                eventArgs.Cancel = true;
                cancellation.Cancel();
            };
            Console.CancelKeyPress += handler;
            try
            {
                // Console watch gets no tray and no control object; stdin consent is passed
                // through because only this path can have it set.
                return await HostWatch.RunAsync(config, api, autoAccept, null, stdinConsent, null, events, cancellation.Token).ConfigureAwait(false);
            }
            finally
            {
                Console.CancelKeyPress -= handler;
            }
        }

        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
        using var tray = new TrayApp();
        using var watchCancellation = new CancellationTokenSource();
        // Shared between the tray menu and the watch loop: the tray uses it to end the current
        // session while watching continues.
        var control = new WatchControl();
        // Runs the watch loop off the UI thread; stdin consent is fixed to false because
        // --stdin-consent already forced the console path.
        var watchTask = Task.Run(() => HostWatch.RunAsync(config, api, autoAccept, tray, stdinConsent: false, control, events, watchCancellation.Token));
        System.Windows.Forms.Application.ThreadException += (_, eventArgs) =>
        {
            HostLog.Error("Eccezione UI: " + eventArgs.Exception.Message);
            tray.Notify("CaltaTia", eventArgs.Exception.Message, System.Windows.Forms.ToolTipIcon.Error);
        };
        // Context menu action: end the current incomplete session, keep watching.
        tray.EndSessionRequested += control.StopCurrent;
        // Exit cancels watching, ends any current session and closes the message loop, in that
        // order.
        tray.ExitRequested += () =>
        {
            watchCancellation.Cancel();
            control.StopCurrent();
            tray.ExitThread();
        };
        // Checked each time the message loop goes idle, so the tray closes on its own once the
        // watch task has ended for any reason.
        EventHandler exitWhenWatchFinishes = (_, _) =>
        {
            if (watchTask.IsCompleted)
            {
                tray.ExitThread();
            }
        };
        tray.SetStatus("Host in ascolto...");
        System.Windows.Forms.Application.Idle += exitWhenWatchFinishes;
        try
        {
            System.Windows.Forms.Application.Run(tray);
        }
        finally
        {
            System.Windows.Forms.Application.Idle -= exitWhenWatchFinishes;
        }
        // Cancelling again is harmless and ensures the watch task stops when the loop ended by
        // another path before it is awaited.
        watchCancellation.Cancel();
        try
        {
            // Cancellation caused by this method is swallowed and the tray path returns 0; any
            // other exception from the watch task propagates to Main.
            await watchTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (watchCancellation.IsCancellationRequested)
        {
        }
        return 0;
    }

    /// <summary>
    /// Pairs the PC through a code shown on this machine: it creates a pairing with a fresh public
    /// key, shows the code, and polls until the code is claimed, expires, is cancelled or the
    /// deadline passes. Local credentials are saved only on a claim. Handled failures return 1.
    /// </summary>
    private static async Task<int> PairCommandAsync(string[] args)
    {
        RequireWindows("pair");
        var options = ParseOptions(args,
            valueOptions: new[] { "base-url", "name", "os-version", "agent-version", "config" },
            flags: new[] { "events-json", "cancel-on-stdin" });

        // Local preflight for easily correctable errors: no host started, no
        // identity generated, nothing saved. Exit 1.
        var path = Path.GetFullPath(Get(options, "config") ?? HostConfig.DefaultPath);
        // An existing but unpaired file is loaded and kept, so CompletePair can reuse it and keep
        // its other settings.
        HostConfig? existing = null;
        if (File.Exists(path))
        {
            existing = HostConfig.Load(path);
            if (existing.IsPaired)
            {
                // A paired config is never overwritten here; the user must revoke first or use
                // enroll --force.
                Console.Error.WriteLine("ERROR: Questo dispositivo è già abbinato (device_id: " + existing.DeviceId + "). Esegui prima 'DortaZa revoke' oppure usa 'DortaZa enroll --force' per un nuovo enrollment.");
                return 1;
            }
        }
        var baseUrl = Get(options, "base-url") ?? Environment.GetEnvironmentVariable("GARNEZA_RD_BASE_URL") ?? DefaultBaseUrl;
        baseUrl = HostConfig.NormalizeBaseUrl(baseUrl);

        var eventsJson = HasFlag(options, "events-json");
        var cancelOnStdin = HasFlag(options, "cancel-on-stdin");
        // With --events-json, progress and errors are written as events by the sink instead of
        // human-readable text.
        var events = eventsJson ? new PairingEventSink() : null;
        var deviceName = Get(options, "name") ?? Environment.MachineName;
        var now = DateTimeOffset.UtcNow;
        // Metadata sent at creation; the nonce is 24 random bytes, i.e. 48 lowercase hex
        // characters, and ts is the current Unix time in seconds.
        var metadata = new Dictionary<string, object?>
        {
            ["device_name"] = deviceName,
            ["os_version"] = Get(options, "os-version") ?? Environment.OSVersion.VersionString,
            ["agent_version"] = Get(options, "agent-version") ?? typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.1.0",
            ["nonce"] = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            ["ts"] = now.ToUnixTimeSeconds(),
        };
        Ed25519Identity identity;
        PairingCreateResult created;
        try
        {
            identity = Ed25519Identity.Generate();
            created = await ApiClient.CreatePairingAsync(baseUrl, identity.PublicKeySpki, metadata, CancellationToken.None).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Code == "device_key_duplicate")
        {
            // Extremely unlikely with a fresh random key (2^-124): regenerate
            // the key once and retry (mirrors enroll).
            HostLog.Warn("Chiave Ed25519 già registrata: genero una nuova chiave e riprovo una volta.");
            identity = Ed25519Identity.Generate();
            created = await ApiClient.CreatePairingAsync(baseUrl, identity.PublicKeySpki, metadata, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ApiException or TimeoutException or OperationCanceledException or HttpRequestException)
        {
            return FailPair(events, "Creazione abbinamento non riuscita: " + ex.Message);
        }
        // The deadline is the earlier of the server expiry and now plus 10 minutes, measured after
        // creation succeeded.
        var deadline = ComputePairDeadline(created.ExpiresAt);

        if (events != null)
        {
            events.PairCode(created.Code, created.ExpiresAt);
        }
        else
        {
            PrintPairInstructions(created, cancelOnStdin);
        }

        // Only the stdin watcher ever cancels this token source.
        using var pollCancellation = new CancellationTokenSource();
        Task? stdinTask = null;
        // Only with --cancel-on-stdin is stdin read at all, so without it the pairing can end only
        // by claim, expiry, cancellation by the server, deadline or error.
        if (cancelOnStdin)
        {
            // Owns stdin like --stdin-consent: a background watcher cancels
            // the poll on a line C.
            stdinTask = Task.Run(() => WatchPairCancelAsync(pollCancellation));
        }
        try
        {
            while (true)
            {
                // Checked before the deadline, so a cancel request wins over an expiry that
                // happens at the same time.
                if (pollCancellation.IsCancellationRequested)
                {
                    // --cancel-on-stdin: best-effort revoke; never save local
                    // credentials on cancellation.
                    return await CancelPairAsync(baseUrl, created, events).ConfigureAwait(false);
                }
                if (DateTimeOffset.UtcNow >= deadline)
                {
                    return FailPair(events, "Abbinamento non riscattato in tempo: il codice è scaduto (limite 10 minuti).");
                }
                // The delay observes the cancel token, so a "C" line interrupts the wait and goes
                // to the OperationCanceledException handler.
                await Task.Delay(PairPollInterval, pollCancellation.Token).ConfigureAwait(false);
                // The poll itself is not cancellable; a cancel during a poll is noticed at the top
                // of the next loop iteration.
                var poll = await ApiClient.PollPairingAsync(baseUrl, created.PairingId, created.ClientToken, CancellationToken.None).ConfigureAwait(false);
                // Any status other than claimed, expired or cancelled is treated as pending and
                // polling continues.
                if (poll.Status == "claimed")
                {
                    return CompletePair(path, baseUrl, deviceName, identity, created.HostSecret, poll, existing, events);
                }
                if (poll.Status == "expired")
                {
                    return FailPair(events, "Abbinamento scaduto: avvia di nuovo 'DortaZa pair' per ricevere un nuovo codice.");
                }
                if (poll.Status == "cancelled")
                {
                    return FailPair(events, "Abbinamento annullato: il codice è stato annullato.");
                }
                // status == "pending": keep polling until the deadline.
            }
        }
        catch (OperationCanceledException) when (pollCancellation.IsCancellationRequested)
        {
            // Cancellation requested by stdin leads to the same server-side revoke as the check at
            // the top of the loop; nothing is saved locally.
            return await CancelPairAsync(baseUrl, created, events).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ApiException or TimeoutException or OperationCanceledException or HttpRequestException or IOException or FormatException)
        {
            // Network, parsing and API errors during polling end the command with exit 1 and save
            // nothing.
            return FailPair(events, "Abbinamento interrotto: " + ex.Message);
        }
        finally
        {
            // Waits at most 1 second for the stdin watcher, which can stay blocked on a read,
            // before returning.
            if (stdinTask != null)
            {
                // The watcher may still be blocked reading stdin; never hang
                // the CLI on it at exit.
                await Task.WhenAny(stdinTask, Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Saves the paired state after a claim: it checks the server ids, fills in the existing or a
    /// new config, stores identity and host secret, and reports success. Returns 1 if ids are
    /// missing or saving fails.
    /// </summary>
    private static int CompletePair(string path, string baseUrl, string deviceName, Ed25519Identity identity, string hostSecret, PairingPollResult poll, HostConfig? existing, PairingEventSink? events)
    {
        // Both ids are required; without them nothing is written and the command fails with exit
        // 1.
        if (string.IsNullOrWhiteSpace(poll.DeviceId))
        {
            return FailPair(events, "Il server ha confermato l'abbinamento senza device_id.");
        }
        if (string.IsNullOrWhiteSpace(poll.ProjectId))
        {
            return FailPair(events, "Il server ha confermato l'abbinamento senza project_id.");
        }
        // Reusing the loaded unpaired config keeps its other settings; only the fields set below
        // change.
        var config = existing ?? new HostConfig();
        config.BaseUrl = baseUrl;
        config.ProjectId = poll.ProjectId;
        config.DeviceId = poll.DeviceId;
        config.DeviceName = deviceName;
        // Setting the secrets and saving share one try block so that protection or write failures
        // are reported through FailPair rather than reaching Main.
        try
        {
            config.SetIdentity(identity);
            config.SetHostSecret(hostSecret);
            config.Save(path);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            return FailPair(events, "Salvataggio configurazione non riuscito: " + ex.Message);
        }

        if (events != null)
        {
            events.PairClaimed(config.DeviceId, config.ProjectId, identity.FingerprintHex);
        }
        else
        {
            Console.Out.WriteLine("Abbinamento completato.");
            Console.Out.WriteLine("  Configurazione: " + config.ConfigPath);
            Console.Out.WriteLine("  Device ID: " + config.DeviceId);
            Console.Out.WriteLine("  Project ID: " + (string.IsNullOrEmpty(config.ProjectId) ? "n/d" : config.ProjectId));
            Console.Out.WriteLine("  Base URL: " + config.BaseUrl);
            Console.Out.WriteLine("  Fingerprint Ed25519: " + identity.FingerprintHex);
            Console.Out.WriteLine("  Il segreto host e il seed privato sono stati cifrati con DPAPI per l'utente Windows corrente.");
        }
        return 0;
    }

    /// <summary>
    /// Revokes the pending pairing on the server with the client token and reports the
    /// cancellation; a server rejection or timeout becomes exit 1, and success is exit 0.
    /// </summary>
    private static async Task<int> CancelPairAsync(string baseUrl, PairingCreateResult created, PairingEventSink? events)
    {
        try
        {
            // Uses a token that is never cancelled because the poll token has already been
            // cancelled by the time this runs.
            await ApiClient.RevokePairingAsync(baseUrl, created.PairingId, created.ClientToken, CancellationToken.None).ConfigureAwait(false);
        }
        catch (ApiException ex)
        {
            return FailPair(events, "Annullamento non riuscito (" + ex.Code + "): " + ex.Message);
        }
        catch (OperationCanceledException)
        {
            return FailPair(events, "Timeout dell'annullamento.");
        }
        // The success message states that no configuration was saved, which holds because saving
        // happens only in CompletePair.
        if (events != null)
        {
            events.PairCancelled();
        }
        else
        {
            Console.Out.WriteLine("Abbinamento annullato. Nessuna configurazione è stata salvata.");
        }
        return 0;
    }

    // Dedicated line reader mirroring ReadConsentStdinAsync: a line "C"
    // cancels the pairing; EOF/IO errors simply end the watcher.
    private static async Task WatchPairCancelAsync(CancellationTokenSource cancellation)
    {
        // All expected ways for the watcher to stop (cancellation, closed or failing stdin,
        // disposed reader) are swallowed, so the background task ends without an error.
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                // The read observes the token, so cancelling from the poll loop can stop a pending
                // read.
                var line = await Console.In.ReadLineAsync(cancellation.Token).ConfigureAwait(false);
                // Null means stdin reached end of input; the watcher stops without cancelling the
                // pairing.
                if (line == null)
                {
                    return;
                }
                // Only a line that is exactly "C" after trimming cancels; "c" or "cancel" are
                // ignored and reading continues.
                if (string.Equals(line.Trim(), "C", StringComparison.Ordinal))
                {
                    cancellation.Cancel();
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Uses the current UTC time; the overload below takes the time explicitly so it can be called
    /// with a fixed value.
    /// </summary>
    private static DateTimeOffset ComputePairDeadline(DateTimeOffset expiresAt)
    {
        return ComputePairDeadline(expiresAt, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns whichever of the server expiry and now plus PairMaxWait comes first. Example: now
    /// 12:00 and expiry 12:15 gives 12:10; expiry 12:05 gives 12:05.
    /// </summary>
    internal static DateTimeOffset ComputePairDeadline(DateTimeOffset expiresAt, DateTimeOffset now)
    {
        var ceiling = now.Add(PairMaxWait);
        return expiresAt < ceiling ? expiresAt : ceiling;
    }

    private static void PrintPairInstructions(PairingCreateResult created, bool cancelOnStdin)
    {
        Console.Out.WriteLine("Abbinamento avviato. Inserisci questo codice nella pagina del progetto:");
        Console.Out.WriteLine("  Codice: " + created.Code);
        // Expiry is printed in UTC in a fixed ISO-like format with the invariant culture, so the
        // output does not depend on local settings.
        Console.Out.WriteLine("  Scade: " + created.ExpiresAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + " (UTC)");
        Console.Out.WriteLine("  In attesa del riscatto del codice (max 10 minuti)...");
        if (cancelOnStdin)
        {
            Console.Out.WriteLine("  Premi C e Invio per annullare l'abbinamento.");
        }
    }

    /// <summary>
    /// Routes a pairing failure to the event sink when --events-json is on, otherwise to stderr,
    /// and always returns exit code 1.
    /// </summary>
    private static int FailPair(PairingEventSink? events, string message)
    {
        if (events != null)
        {
            events.PairError(message);
        }
        else
        {
            Console.Error.WriteLine(message);
        }
        return 1;
    }

    /// <summary>
    /// Unlinks the device: it revokes the host on the server with the stored credentials, then
    /// clears ids and keys from the config while keeping base URL and name. An already unpaired
    /// config is reported as success.
    /// </summary>
    private static async Task<int> RevokeCommandAsync(string[] args)
    {
        RequireWindows("revoke");
        var options = ParseOptions(args, valueOptions: new[] { "config" }, flags: new[] { "events-json" });
        // The sink is created before any check so that every failure below, including path errors,
        // is reported in event form.
        var events = HasFlag(options, "events-json") ? new PairingEventSink() : null;

        string path;
        try
        {
            path = Path.GetFullPath(Get(options, "config") ?? HostConfig.DefaultPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return FailRevoke(events, "Percorso configurazione non valido: " + ex.Message);
        }
        // A missing file is a failure here, unlike in status.
        if (!File.Exists(path))
        {
            return FailRevoke(events, "Nessun abbinamento: configurazione host non trovata.");
        }
        HostConfig config;
        try
        {
            config = HostConfig.Load(path);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return FailRevoke(events, "Configurazione host non leggibile: " + ex.Message);
        }
        // Revoking an unpaired device succeeds with exit 0 and sends no request; the event carries
        // whatever device id is still stored, possibly empty.
        if (!config.IsPaired)
        {
            if (events != null)
            {
                events.Revoked(config.DeviceId);
            }
            else
            {
                Console.Out.WriteLine("Nessun abbinamento attivo.");
            }
            return 0;
        }
        // Captured before the fields are cleared so the success output can still show the revoked
        // id.
        var deviceId = config.DeviceId;

        ApiClient api;
        try
        {
            // Exceptions of these types from constructing the client are reported as unreadable
            // credentials, with exit 1.
            api = new ApiClient(config);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            return FailRevoke(events, "Credenziali host non leggibili: " + ex.Message);
        }
        using (api)
        {
            try
            {
                // Exception types not caught below, such as network errors, escape to Main and
                // leave the local credentials in place.
                await api.RevokeHostAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (HostAuthenticationException)
            {
                // Already unpaired/revoked server-side: clear locally (same outcome).
            }
            catch (ApiException ex)
            {
                // A server rejection other than authentication stops the command before anything
                // local is changed.
                return FailRevoke(events, "Revoca non riuscita (" + ex.Code + "): " + ex.Message);
            }
            catch (OperationCanceledException)
            {
                return FailRevoke(events, "Timeout della richiesta di revoca.");
            }
        }

        // Clear the host credentials; keep non-secret operational settings
        // (base_url, name) untouched.
        config.ProjectId = string.Empty;
        config.DeviceId = string.Empty;
        config.PublicKeySpki = string.Empty;
        config.ProtectedPrivateKeySeed = string.Empty;
        config.ProtectedHostSecret = string.Empty;
        // A failure here is reported after the server-side revoke has already succeeded.
        try
        {
            config.Save(path);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            return FailRevoke(events, "Salvataggio configurazione non riuscito: " + ex.Message);
        }
        // Success is reported only after the cleared config has been saved.
        if (events != null)
        {
            events.Revoked(deviceId);
        }
        else
        {
            Console.Out.WriteLine("Dispositivo revocato.");
            Console.Out.WriteLine("  Device ID: " + deviceId);
            Console.Out.WriteLine("  Le credenziali locali sono state cancellate; base_url e nome restano in host.json.");
        }
        return 0;
    }

    /// <summary>
    /// Routes a revoke failure to the event sink or to stderr, returning exit code 1 in both cases.
    /// </summary>
    private static int FailRevoke(PairingEventSink? events, string message)
    {
        if (events != null)
        {
            events.RevokeError(message);
        }
        else
        {
            Console.Error.WriteLine(message);
        }
        return 1;
    }

    private static int PrintVersion()
    {
        Console.Out.WriteLine("DortaZa 0.1.0");
        Console.Out.WriteLine("Host Windows per CaltaTia (RF Garneza Service).");
        return 0;
    }

    /// <summary>
    /// Prints the unknown command and the help text to the user.
    /// </summary>
    private static int UnknownCommand(string command)
    {
        Console.Error.WriteLine($"Comando sconosciuto: {command}");
        PrintHelp();
        // 64 is the conventional usage-error exit code, distinct from the 1 used for runtime
        // failures.
        return 64;
    }

    private static void PrintHelp()
    {
        Console.Out.WriteLine("DortaZa - host Windows per CaltaTia");
        Console.Out.WriteLine();
        Console.Out.WriteLine("Uso:");
        Console.Out.WriteLine("  DortaZa enroll --code ABCD-EFGH-IJKL [--base-url https://...] [--name \"PC casa\"]");
        Console.Out.WriteLine("                      [--config C:\\percorso\\host.json] [--force]");
        Console.Out.WriteLine("  DortaZa pair [--base-url https://...] [--name \"PC casa\"]");
        Console.Out.WriteLine("                  [--os-version ...] [--agent-version ...]");
        Console.Out.WriteLine("                  [--events-json] [--cancel-on-stdin] [--config C:\\percorso\\host.json]");
        Console.Out.WriteLine("  DortaZa revoke [--events-json] [--config C:\\percorso\\host.json]");
        Console.Out.WriteLine("  DortaZa run --session ses_... [--config C:\\percorso\\host.json] [--tray|--no-tray]");
        Console.Out.WriteLine("                  [--fps 1..10] [--max-width 640..3840]");
        Console.Out.WriteLine("  DortaZa run --watch [--no-tray] [--auto-accept off|view|control]");
        Console.Out.WriteLine("                  [--events-json] [--stdin-consent] [--fps 1..10] [--max-width 640..3840]");
        Console.Out.WriteLine("  DortaZa status [--config C:\\percorso\\host.json]");
        Console.Out.WriteLine("  DortaZa self-test");
        Console.Out.WriteLine();
        Console.Out.WriteLine("Pair e revoke:");
        Console.Out.WriteLine("  pair crea un abbinamento avviato dal client e mostra un codice XXXX-XXXX-XXXX.");
        Console.Out.WriteLine("  --cancel-on-stdin annulla quando su stdin arriva una riga C.");
        Console.Out.WriteLine("  --events-json scrive eventi NDJSON (pair_code, pair_claimed, pair_error, pair_cancelled,");
        Console.Out.WriteLine("  revoked, revoke_error) su stdout; client_token e host_secret non compaiono mai.");
        Console.Out.WriteLine("  revoke revoca il dispositivo e cancella le credenziali protette da host.json.");
        Console.Out.WriteLine();
        Console.Out.WriteLine("Watch:");
        Console.Out.WriteLine("  --watch ascolta le sessioni in attesa; --session e --watch sono alternativi.");
        Console.Out.WriteLine("  --auto-accept off|view|control (default off) vale solo per il processo corrente e non modifica host.json.");
        Console.Out.WriteLine("  --events-json scrive eventi NDJSON su stdout; --stdin-consent legge S/V/N da stdin.");
        Console.Out.WriteLine();
        Console.Out.WriteLine("Sicurezza:");
        Console.Out.WriteLine("  - Solo HTTPS in uscita; nessuna porta in ingresso.");
        Console.Out.WriteLine("  - Segreto host e seed Ed25519 protetti con DPAPI CurrentUser.");
        Console.Out.WriteLine("  - Consenso esplicito prima di ogni frame o input.");
        Console.Out.WriteLine("  - Input limitato a mouse/tastiera con allowlist; Meta/Win, Ctrl+Alt+Del,");
        Console.Out.WriteLine("    Ctrl+Shift+Esc e Alt+F4 sono bloccati.");
        Console.Out.WriteLine();
        Console.Out.WriteLine("Configurazione predefinita:");
        // Shows the resolved default config path used when --config is omitted.
        Console.Out.WriteLine("  " + HostConfig.DefaultPath);
    }

    /// <summary>
    /// Guards the commands that need Windows-only APIs; the exception reaches Main and becomes exit
    /// code 1.
    /// </summary>
    private static void RequireWindows(string command)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException($"Il comando '{command}' richiede Windows: cattura GDI, SendInput e DPAPI non sono disponibili su questo sistema.");
        }
    }

    /// <summary>
    /// Parses "--name value" and "--name=value" into a case-insensitive map. Value options take the
    /// text after "=" or the next argument; flags map to null. Positional arguments, unknown names,
    /// flags with values, missing values and repeats all throw ArgumentException.
    /// </summary>
    private static Dictionary<string, string?> ParseOptions(IEnumerable<string> arguments, IEnumerable<string> valueOptions, IEnumerable<string> flags)
    {
        var values = new HashSet<string>(valueOptions, StringComparer.OrdinalIgnoreCase);
        var flagSet = new HashSet<string>(flags, StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        using var enumerator = arguments.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var argument = enumerator.Current;
            // Every argument handled here must start with "--"; values are consumed by the
            // lookahead below and never reach this check.
            if (string.IsNullOrWhiteSpace(argument) || !argument.StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("Argomento non riconosciuto: " + argument);
            }
            string name;
            string? value;
            // Splits at the first "=", so "--name=a=b" gives name "name" and value "a=b", and
            // "--name=" gives an empty value.
            var equals = argument.IndexOf('=');
            if (equals >= 0)
            {
                name = argument[2..equals];
                value = argument[(equals + 1)..];
            }
            else
            {
                name = argument[2..];
                value = null;
            }
            // An empty name, as in "--" or "--=x", is rejected along with names not listed for the
            // command.
            if (name.Length == 0 || (!values.Contains(name) && !flagSet.Contains(name)))
            {
                throw new ArgumentException("Opzione sconosciuta: --" + name);
            }
            // The next argument is taken as the value whatever it looks like, so "--config
            // --force" sets config to "--force".
            if (values.Contains(name) && value == null)
            {
                if (!enumerator.MoveNext())
                {
                    throw new ArgumentException("Valore mancante per --" + name);
                }
                value = enumerator.Current;
            }
            // "--watch=1" is rejected; flags are present-or-absent only.
            if (flagSet.Contains(name) && value != null)
            {
                throw new ArgumentException("L'opzione --" + name + " non accetta un valore.");
            }
            // Repeats are detected case-insensitively, so "--fps 2 --FPS 3" fails.
            if (result.ContainsKey(name))
            {
                throw new ArgumentException("Opzione ripetuta: --" + name);
            }
            result[name] = value;
        }
        return result;
    }

    /// <summary>
    /// Returns null both for an absent option and for a flag, since flags are stored with a null
    /// value.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string?> options, string name)
    {
        return options.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// True when the option appeared at all; this is how flags are read.
    /// </summary>
    private static bool HasFlag(IReadOnlyDictionary<string, string?> options, string name)
    {
        return options.ContainsKey(name);
    }
}
