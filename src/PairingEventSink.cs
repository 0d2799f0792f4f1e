/*
 * NDJSON events of pair and revoke on standard output, written like WatchEventSink's lines. No
 * event carries the client token or the host secret.
 */
namespace CaltaTia.Host;

internal sealed class PairingEventSink
{
    private readonly WatchEventSink _lines = new();

    public void PairCode(string code, DateTimeOffset expiresAt) => _lines.Emit(new { type = "pair_code", code, expires_at = expiresAt });

    public void PairClaimed(string deviceId, string projectId, string fingerprint) => _lines.Emit(new { type = "pair_claimed", device_id = deviceId, project_id = projectId, fingerprint });

    public void PairError(string message) => _lines.Emit(new { type = "pair_error", message });

    public void PairCancelled() => _lines.Emit(new { type = "pair_cancelled" });

    public void Revoked(string deviceId) => _lines.Emit(new { type = "revoked", device_id = deviceId });

    public void RevokeError(string message) => _lines.Emit(new { type = "revoke_error", message });
}
