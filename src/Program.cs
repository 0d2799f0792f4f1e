/*
 * Immutable positional records holding what each agent call to the service returns (enrollment,
 * pairing creation and polling, revocation, frame acknowledgements and input batches), compared by
 * value across all fields.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Forms;

namespace CaltaTia.Host;

internal sealed record EnrollResult(string DeviceId, string HostSecret, string ProjectId);
internal sealed record PairingCreateResult(string PairingId, string Code, DateTimeOffset ExpiresAt, string ClientToken);
/// <summary>
/// DeviceId and ProjectId are nullable, so callers must handle a poll result that lacks them.
/// </summary>
internal sealed record PairingPollResult(string Status, DateTimeOffset ExpiresAt, string? DeviceId, string? ProjectId);
internal sealed record HostRevokeResult(bool Revoked, bool AlreadyRevoked);
internal sealed record FrameAck(bool Accepted, long Seq, long? ReplacedSeq, int Viewers, int DroppedFrames);
internal sealed record InputBatch(long NextSeq, IReadOnlyList<RemoteInputEvent> Events);
