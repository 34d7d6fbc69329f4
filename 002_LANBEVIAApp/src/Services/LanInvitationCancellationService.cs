/*
 * Carries invitation requests and responses over a stream as frames made of a 4-byte big-endian
 * marker of -2, a 4-byte big-endian length and at most 4096 bytes of UTF-8 JSON. Writers validate
 * a message before serializing it. Readers check the marker and the length, scan the parsed JSON
 * for repeated property names, deserialize with strict options and then validate the result. A
 * message therefore has to pass the same shape rules on both sides of the connection. The
 * exception type wraps failures in which the PC did not confirm a cancellation.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANBEVIA.App.Services;

/// <summary>
/// An IOException with a fixed message, so callers that handle I/O failures also catch it, and the
/// underlying cause is kept as its inner exception.
/// </summary>
public sealed class LanInvitationRemoteUnavailableException(Exception? inner = null) : IOException(
    "Invitation cancellation could not be confirmed by the PC.", inner);

/// <summary>Binary marker-prefixed JSON frames.</summary>
public static class LanInvitationFrames
{
    /// <summary>
    /// Web defaults bind names in camelCase without regard to case. Null members are left out of
    /// written frames, so the unused payload slots never appear. Unknown properties, missing
    /// required constructor parameters and nesting deeper than 8 all make reading fail.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8
    };

    /// <summary>
    /// When markerAlreadyRead is true, the caller has already taken the 4-byte marker off the
    /// stream, and only the length and payload are read.
    /// </summary>
    public static async Task<LanInvitationRequest> ReadRequestAsync(
        Stream stream,
        CancellationToken token = default,
        bool markerAlreadyRead = false)
    {
        var value = await ReadAsync<LanInvitationRequest>(stream, markerAlreadyRead, token).ConfigureAwait(false);
        ValidateRequest(value);
        return value;
    }

    public static Task WriteRequestAsync(
        Stream stream,
        LanInvitationRequest request,
        CancellationToken token = default)
    {
        ValidateRequest(request);
        return WriteAsync(stream, request, token);
    }

    /// <summary>
    /// Unlike requests, a response frame always has its marker read here.
    /// </summary>
    public static async Task<LanInvitationResponse> ReadResponseAsync(
        Stream stream,
        CancellationToken token = default)
    {
        var value = await ReadAsync<LanInvitationResponse>(stream, false, token).ConfigureAwait(false);
        ValidateResponse(value);
        return value;
    }

    public static Task WriteResponseAsync(
        Stream stream,
        LanInvitationResponse response,
        CancellationToken token = default)
    {
        ValidateResponse(response);
        return WriteAsync(stream, response, token);
    }

    /// <summary>
    /// A request needs version 1, a known command and exactly one payload, which must be the one
    /// that belongs to the command. For example, invitation-hello carrying only CancelHello passes
    /// the count but fails because Hello is null, and a request that carries two payloads fails the
    /// count.
    /// </summary>
    public static void ValidateRequest(LanInvitationRequest? request)
    {
        if (request is null || request.Version != 1 ||
            !LanInvitationProtocol.IsCommand(request.Command) ||
            new object?[]
            {
                request.CodeCommitment, request.Hello, request.Proof,
                request.StatusHello, request.StatusProof,
                request.CancelHello, request.CancelProof, request.ProofRecovery
            }.Count(x => x is not null) != 1 ||
            (request.Command == "invitation-lookup" && request.CodeCommitment is null) ||
            (request.Command == "invitation-hello" && request.Hello is null) ||
            (request.Command == "invitation-proof" && request.Proof is null) ||
            (request.Command == "invitation-status-hello" && request.StatusHello is null) ||
            (request.Command == "invitation-status-proof" && request.StatusProof is null) ||
            (request.Command == "invitation-cancel-hello" && request.CancelHello is null) ||
            (request.Command == "invitation-cancel-proof" && request.CancelProof is null) ||
            (request.Command == "invitation-proof-recover" &&
             request.ProofRecovery is null))
            throw new InvalidDataException("Invalid dedicated invitation request.");
    }

    /// <summary>
    /// ServerUtcTime must be set and in UTC, and Error must be a defined enum value. A success
    /// carries exactly the one payload that matches its command, while an error carries none: an
    /// error response that still includes CancelAck counts 1 against an expected 0 and is rejected.
    /// </summary>
    public static void ValidateResponse(LanInvitationResponse? response)
    {
        if (response is null || response.Version != 1 ||
            !LanInvitationProtocol.IsCommand(response.Command) ||
            response.ServerUtcTime == default(DateTimeOffset) ||
            response.ServerUtcTime.Offset != TimeSpan.Zero ||
            !Enum.IsDefined(response.Error) ||
            new object?[]
            {
                response.Profile, response.Challenge, response.Pending,
                response.StatusChallenge, response.StatusResult,
                response.CancelChallenge, response.CancelAck, response.ProofRecovery
            }.Count(x => x is not null) != (response.Error == LanInvitationError.None ? 1 : 0) ||
            (response.Error == LanInvitationError.None && (
             (response.Command == "invitation-lookup" && response.Profile is null) ||
             (response.Command == "invitation-hello" && response.Challenge is null) ||
             (response.Command == "invitation-proof" && response.Pending is null) ||
             (response.Command == "invitation-status-hello" && response.StatusChallenge is null) ||
             (response.Command == "invitation-status-proof" && response.StatusResult is null) ||
             (response.Command == "invitation-cancel-hello" && response.CancelChallenge is null) ||
             (response.Command == "invitation-cancel-proof" && response.CancelAck is null) ||
             (response.Command == "invitation-proof-recover" &&
              response.ProofRecovery is null))))
            throw new InvalidDataException("Invalid dedicated invitation response.");
    }

    /// <summary>
    /// One 4-byte buffer serves first for the marker and then for the length. ReadExactlyAsync
    /// throws if the stream ends early, so a partial frame never reaches parsing.
    /// </summary>
    private static async Task<T> ReadAsync<T>(Stream stream, bool markerAlreadyRead, CancellationToken token)
    {
        var header = new byte[4];
        if (!markerAlreadyRead)
        {
            await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
            if (BinaryPrimitives.ReadInt32BigEndian(header) != -2)
                throw new InvalidDataException("Dedicated invitation frame marker required.");
        }
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // The length is bounded before the payload is allocated, so a hostile or corrupt header
        // cannot ask for more than 4096 bytes; zero and negative lengths fail as well.
        if (length is <= 0 or > 4096) throw new InvalidDataException("Invalid invitation frame size.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token).ConfigureAwait(false);
        try
        {
            // The document parse is used only to scan for repeated names before the same bytes are
            // deserialized. Its depth limit matches the serializer's, so both passes refuse the
            // same nesting.
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = Json.MaxDepth });
            RejectDuplicateProperties(document.RootElement);
            // A payload of JSON null deserializes to null and is rejected as empty.
            return JsonSerializer.Deserialize<T>(payload, Json) ??
                throw new InvalidDataException("Empty invitation frame.");
        }
        catch (JsonException)
        {
            // JsonException from either the parse or the binding becomes InvalidDataException, so
            // callers deal with one failure type. InvalidDataException raised inside the try is
            // not caught here and passes through unchanged.
            throw new InvalidDataException("Invalid invitation frame metadata.");
        }
    }

    /// <summary>
    /// Checks every object at any depth, including objects inside arrays.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Names are compared without regard to case, matching the serializer's
            // case-insensitive binding, so pendingId and PendingId in one object count as a
            // repeat.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("Duplicate invitation frame property.");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectDuplicateProperties(item);
    }

    private static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // Uses the same 4096-byte limit the reader enforces, so an oversized frame fails here
        // instead of on the receiving side.
        if (payload.Length > 4096) throw new InvalidDataException("Invitation frame is too large.");
        // Marker and length are written as one 8-byte header ahead of the payload, and the flush
        // at the end pushes the whole frame out before the task completes.
        var header = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(header, -2);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), payload.Length);
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(payload, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }
}
