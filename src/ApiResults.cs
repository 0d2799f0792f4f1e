/*
 * Immutable positional records holding what each agent call to the service returns (enrollment,
 * pairing creation and polling, revocation, sessions, frame acknowledgements and input batches with
 * their events), compared by value across all fields.
 */
namespace CaltaTia.Host;

internal sealed record EnrollResult(string DeviceId, string HostSecret, string ProjectId);
internal sealed record PairingCreateResult(string PairingId, string Code, DateTimeOffset ExpiresAt, string ClientToken, string HostSecret);
/// <summary>
/// DeviceId and ProjectId are nullable, so callers must handle a poll result that lacks them.
/// </summary>
internal sealed record PairingPollResult(string Status, DateTimeOffset ExpiresAt, string? DeviceId, string? ProjectId);
internal sealed record HostRevokeResult(bool Revoked, bool AlreadyRevoked);
internal sealed record FrameAck(bool Accepted, long Seq, long? ReplacedSeq, int Viewers, int DroppedFrames);
internal sealed record InputBatch(long NextSeq, IReadOnlyList<RemoteInputEvent> Events);
/// <summary>
/// A session as the service shows it: State is pending (waiting for consent), active, rejected or
/// ended; GrantedPermissions is what the consent gave.
/// </summary>
internal sealed record SessionSnapshot(string Id, string State, string DeviceId, IReadOnlyList<string> RequestedPermissions, IReadOnlyList<string>? GrantedPermissions, string? Note)
{
    public bool Requested(string permission) => RequestedPermissions.Contains(permission, StringComparer.Ordinal);
}
/// <summary>
/// One remote input event: Type is mouse_move, mouse_down, mouse_up, wheel, key_down or key_up;
/// X and Y are 0..1 fractions of the captured area, Button is left, right or middle, KeyCode a
/// Windows virtual-key code.
/// </summary>
internal sealed record RemoteInputEvent(long Seq, string Type, double X, double Y, string? Button, int Delta, int KeyCode);
