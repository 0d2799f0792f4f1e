/*
 * Holds the host's persisted settings and reads and writes them as a JSON file. Load deserializes
 * and then runs Normalize, which rejects unsupported versions and missing fields, clamps capture
 * and polling limits into fixed ranges and records the full path. Save runs the same Normalize
 * before writing, so it refuses what Load would reject. The seed and host secret are kept only as
 * ProtectedStore strings, and the plaintext buffers LoadIdentity, LoadHostSecret and SetHostSecret
 * create are zeroed once used.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaltaTia.Host;

/// <summary>
/// Artefatto persistente dell'enrollment. La seed Ed25519 e il segreto host sono
/// salvati in forma protetta; gli identificativi e la chiave pubblica restano in
/// chiaro perché servono al runtime e non sono segreti.
/// </summary>
internal sealed class HostConfig
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// 1,572,864 bytes is 1.5 MiB (1.5 × 1024 × 1024); it is both the default and the upper bound
    /// Normalize clamps max_frame_bytes to.
    /// </summary>
    public const int DefaultMaxFrameBytes = 1_572_864;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    [JsonPropertyName("version")]
    public int Version { get; set; } = CurrentVersion;

    [JsonPropertyName("base_url")]
    public string BaseUrl { get; set; } = string.Empty;

    [JsonPropertyName("project_id")]
    public string ProjectId { get; set; } = string.Empty;

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; } = string.Empty;
    [JsonPropertyName("public_key_spki")]
    public string PublicKeySpki { get; set; } = string.Empty;
    [JsonPropertyName("protected_private_key_seed")]
    public string ProtectedPrivateKeySeed { get; set; } = string.Empty;
    [JsonPropertyName("protected_host_secret")]
    public string ProtectedHostSecret { get; set; } = string.Empty;
    [JsonPropertyName("frames_per_second")]
    public int FramesPerSecond { get; set; } = 5;

    [JsonPropertyName("max_frame_bytes")]
    public int MaxFrameBytes { get; set; } = DefaultMaxFrameBytes;

    [JsonPropertyName("max_capture_width")]
    public int MaxCaptureWidth { get; set; } = 1280;

    [JsonPropertyName("max_capture_height")]
    public int MaxCaptureHeight { get; set; } = 720;

    [JsonPropertyName("capture_cursor")]
    public bool CaptureCursor { get; set; } = true;

    [JsonPropertyName("capture_all_monitors")]
    public bool CaptureAllMonitors { get; set; } = false;

    [JsonPropertyName("auto_accept")]
    public string AutoAccept { get; set; } = "off";

    [JsonPropertyName("watch_poll_ms")]
    public int WatchPollMs { get; set; } = HostPolicy.DefaultWatchPollMs;

    /// <summary>
    /// Not stored in the file; Normalize sets it to the absolute form of the path it was given, and
    /// Save writes there.
    /// </summary>
    [JsonIgnore]
    public string ConfigPath { get; private set; } = string.Empty;

    [JsonConstructor]
    public HostConfig()
    {
    }

    [JsonIgnore]
    public bool IsPaired => PairingState.IsPaired(this);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Garneza",
        "RemoteDesktop",
        "host.json");

    /// <summary>
    /// A missing file, malformed JSON and a file holding only the JSON literal null each throw;
    /// JSON errors are rewrapped as InvalidDataException so bad content surfaces as one exception
    /// type.
    /// </summary>
    public static HostConfig Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "Configurazione host non trovata. Esegui prima 'pair' o 'enroll'.",
                path);
        }

        string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
        HostConfig? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<HostConfig>(json, SerializerOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Configurazione host non leggibile: " + exception.Message, exception);
        }

        if (parsed is null)
        {
            throw new InvalidDataException("Configurazione host vuota.");
        }

        parsed.Normalize(path);
        return parsed;
    }

    /// <summary>
    /// Checks run in order and throw at the first failure, leaving earlier fields already
    /// rewritten; ConfigPath is set last, so it changes only when every check passes.
    /// </summary>
    public void Normalize(string path)
    {
        if (Version != CurrentVersion)
        {
            throw new InvalidDataException($"Versione configurazione host non supportata: {Version}.");
        }

        BaseUrl = NormalizeBaseUrl(BaseUrl);
        DeviceName = RequireText(DeviceName, "device_name");
        // All four blank is accepted, but once any one is set all must be, so a partial identity
        // is rejected.
        if (!string.IsNullOrWhiteSpace(DeviceId) ||
            !string.IsNullOrWhiteSpace(PublicKeySpki) ||
            !string.IsNullOrWhiteSpace(ProtectedPrivateKeySeed) ||
            !string.IsNullOrWhiteSpace(ProtectedHostSecret))
        {
            DeviceId = RequireText(DeviceId, "device_id");
            PublicKeySpki = RequireText(PublicKeySpki, "public_key_spki");
            ProtectedPrivateKeySeed = RequireText(ProtectedPrivateKeySeed, "protected_private_key_seed");
            ProtectedHostSecret = RequireText(ProtectedHostSecret, "protected_host_secret");
        }

        // Out-of-range values are pulled to the nearest bound rather than rejected: 0 fps becomes
        // 1, 30 becomes 10, and a max_frame_bytes below 65,536 becomes 65,536.
        FramesPerSecond = Math.Clamp(FramesPerSecond, 1, 10);
        MaxFrameBytes = Math.Clamp(MaxFrameBytes, 64 * 1024, DefaultMaxFrameBytes);
        MaxCaptureWidth = Math.Clamp(MaxCaptureWidth, 640, 3840);
        MaxCaptureHeight = Math.Clamp(MaxCaptureHeight, 360, 2160);
        try
        {
            // Parsing and formatting back canonicalizes the text, so " VIEW " is stored as "view";
            // an unknown word surfaces as InvalidDataException.
            AutoAccept = HostPolicy.FormatAutoAccept(HostPolicy.ParseAutoAccept(AutoAccept));
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("auto_accept non valido: " + exception.Message, exception);
        }

        WatchPollMs = HostPolicy.ClampWatchPollMs(WatchPollMs);
        ConfigPath = Path.GetFullPath(path);
    }

    public void Save(string path)
    {
        // Normalizing with the target path validates first and points ConfigPath at the file about
        // to be written.
        Normalize(path);
        string? directory = Path.GetDirectoryName(ConfigPath);
        if (string.IsNullOrEmpty(directory))
        {
            throw new InvalidOperationException("Percorso configurazione non valido.");
        }

        Directory.CreateDirectory(directory);
        string json = JsonSerializer.Serialize(this, SerializerOptions);

        // Scrittura temporanea + rename per evitare configurazioni metà scritte.
        string temporary = $"{ConfigPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The temporary file sits beside the target, and the random GUID part keeps concurrent
            // saves from sharing one temp name.
            File.WriteAllText(temporary, json, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(temporary, ConfigPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone; this only removes what a failed write
            // or move left behind.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// The stored public key must equal the one derived from the unprotected seed, compared with
    /// FixedTimeEquals, which also returns false for differing lengths; non-Base64 stored text
    /// throws from Convert. The seed is zeroed in finally even when any step throws.
    /// </summary>
    public Ed25519Identity LoadIdentity()
    {
        byte[] seed = ProtectedStore.Unprotect(ProtectedPrivateKeySeed);
        try
        {
            var identity = Ed25519Identity.FromSeed(seed);
            byte[] publicBytes = Convert.FromBase64String(PublicKeySpki);
            if (!CryptographicOperations.FixedTimeEquals(identity.PublicKeySpki, publicBytes))
            {
                throw new InvalidDataException("La chiave pubblica salvata non corrisponde alla chiave privata protetta.");
            }

            return identity;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(seed);
        }
    }

    /// <summary>
    /// Sets only the key fields; Save still needs DeviceId and the protected host secret, because
    /// Normalize demands all four identity fields together.
    /// </summary>
    public void SetIdentity(Ed25519Identity identity)
    {
        PublicKeySpki = identity.PublicKeySpkiBase64;
        ProtectedPrivateKeySeed = ProtectedStore.Protect(identity.Seed);
    }

    public string LoadHostSecret()
    {
        byte[] secret = ProtectedStore.Unprotect(ProtectedHostSecret);
        try
        {
            string text = System.Text.Encoding.UTF8.GetString(secret);
            // A secret that decodes to empty or whitespace text is refused.
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new InvalidDataException("Segreto host vuoto.");
            }

            return text;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    public void SetHostSecret(string hostSecret)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(hostSecret);
        try
        {
            ProtectedHostSecret = ProtectedStore.Protect(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Accepts only absolute HTTPS URLs without user info, query or fragment, and returns scheme,
    /// host, port and path with trailing slashes collapsed into exactly one, so a path ending in
    /// "/api//" becomes "/api/". A null value trims to null, fails TryCreate and throws like any
    /// other invalid URL.
    /// </summary>
    public static string NormalizeBaseUrl(string value)
    {
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri? uri))
        {
            throw new InvalidDataException("base_url non è un URL assoluto valido.");
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("base_url deve usare HTTPS: il protocollo non ammette HTTP pubblico.");
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException("base_url non può contenere credenziali.");
        }

        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException("base_url non può contenere query o fragment.");
        }

        string normalized = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        if (normalized.Length == 0)
        {
            throw new InvalidDataException("base_url non valido.");
        }

        return normalized + "/";
    }

    /// <summary>
    /// Returns trimmed text so stored fields carry no surrounding whitespace.
    /// </summary>
    private static string RequireText(string value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException($"Campo configurazione mancante: {field}.");
        }

        return value.Trim();
    }
}
