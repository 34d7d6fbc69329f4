/*
 * Serves one accepted TCP connection of the LAN sync protocol. It wraps the connection in
 * server-side TLS and reads a four-byte big-endian header, which either hands the connection to
 * the invitation flow or leads to reading a full request. A full request has its pairing code and
 * protocol fields checked and is then dispatched on its command name. The handler's response is
 * stamped with server identity and clock values and written back. Any exception becomes an error
 * reply that carries server details only if the pairing code had already passed.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Sync;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        using (var stream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false))
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // One 30-second budget covers the handshake, reading, command handling and writing.
            // Replacing cancellationToken with the linked token means every later await, including
            // the error reply, stops when this budget expires or the caller cancels.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            cancellationToken = timeout.Token;
            // Becomes true only after ValidatePairingCode returns without throwing; the catch
            // block reads it to decide whether to disclose the device name, capabilities and
            // clocks.
            var authorized = false;
            try
            {
                // No client certificate is requested and only TLS 1.2 or 1.3 is accepted, so peer
                // authorization depends on the pairing code checked below.
                await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = ServerCertificate,
                    ClientCertificateRequired = false,
                    EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
                }, cancellationToken);

                var header = new byte[4];
                await stream.ReadExactlyAsync(header, cancellationToken);
                // A header value of -2 marks an invitation connection. Because these four bytes
                // are already consumed, markerAlreadyRead tells the invitation handler not to
                // expect them again.
                if (BinaryPrimitives.ReadInt32BigEndian(header) == -2)
                {
                    // Invitation connections return here, before pairing-code validation and
                    // command dispatch.
                    await ProcessInvitationConnectionAsync(stream, (IPEndPoint)client.Client.RemoteEndPoint!, cancellationToken, markerAlreadyRead: true);
                    return;
                }

                // The header bytes already read are passed in so the request is parsed without
                // rereading them from the stream.
                var request = await ReadRequestAfterHeaderAsync(stream, header, cancellationToken);
                ValidatePairingCode(request);
                authorized = true;
                // The flag is set only on the validated copy, so handlers can rely on it meaning
                // the pairing code passed.
                request = request with { IsAuthenticatedRequest = true };
                // For upload requests the document from the upload envelope is validated, so the
                // checks apply to what the upload carries; other requests are validated as
                // received.
                ValidateProtocolRequest(request.UploadRequest is { } upload
                    ? request with { Document = upload.Envelope.Document }
                    : request);

                LanSyncResponse response;
                switch (request.Command)
                {
                    case "health":
                        response = new LanSyncResponse { Success = true };
                        break;
                    case "changes":
                        response = await CreateChangeResponseAsync(request, cancellationToken);
                        break;
                    case "workspace-settings":
                        response = await GetWorkspaceSettingsResponseAsync(request.WorkspaceSettingsHash, request.WorkspaceLogoHash, cancellationToken);
                        break;
                    case "pull":
                        response = await CreateConditionalPullAsync(request, cancellationToken);
                        break;
                    case "recurring-submit":
                        response = await ReceiveRecurringSubmissionAsync(request, cancellationToken);
                        break;
                    case "recurring-catalog":
                        response = await CreateRecurringCatalogAsync(request, cancellationToken);
                        break;
                    case "recurring-file":
                        response = await CreateRecurringOriginalChunkAsync(request, cancellationToken);
                        break;
                    case "push":
                        response = await ReceivePushAsync(request, cancellationToken);
                        break;
                    case "file":
                        response = await CreateFileChunkResponseAsync(request, cancellationToken);
                        break;
                    case "template-status":
                        response = await CreateTemplateStatusResponseAsync(request, cancellationToken);
                        break;
                    case "template":
                        response = await ReceiveTemplateAsync(request, cancellationToken);
                        break;
                    case "upload-deliver":
                    case "upload-finalize":
                    case "upload-open":
                    case "upload-chunk":
                        // All four upload steps share one handler, which also receives the TLS
                        // stream.
                        response = await HandleUploadAsync(request, stream, cancellationToken);
                        break;
                    case "publication-receipt":
                        response = await ReceivePublicationReceiptAsync(request, cancellationToken);
                        break;
                    case "reservation-acquire":
                    case "reservation-release":
                        response = await RedeemTaskReservationAsync(request, cancellationToken);
                        break;
                    default:
                        // An unknown command is not an exception: it yields a failure response
                        // that is still stamped and sent normally.
                        response = new LanSyncResponse { Success = false, Message = UnknownCommandMessage };
                        break;
                }

                // These values overwrite whatever the handler set, so every successful reply
                // reports this server's identity, capabilities and current clocks.
                response = response with
                {
                    ServerName = DeviceName,
                    AuthorizedPeer = authorized,
                    Capabilities = LanProtocolCapabilities.Current,
                    ServerUtcTime = _registryClock.GetUtcNow(),
                    ServerLocalTime = _registryClock.GetLocalNow()
                };

                // A health reply serializes only the listed fields, leaving every other response
                // property out of the message.
                if (request.Command == "health")
                {
                    await WriteMessageAsync(stream, new
                    {
                        response.Success,
                        response.Message,
                        response.AuthorizedPeer,
                        response.ServerName,
                        response.Capabilities,
                        response.ServerUtcTime,
                        response.ServerLocalTime
                    }, cancellationToken);
                }
                else
                {
                    await WriteMessageAsync(stream, response, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // The error reply is best effort. If writing also fails, for example after the
                // timeout or a failed handshake, the exception is discarded and the using blocks
                // close the connection.
                try
                {
                    var raw = new LanSyncResponse
                    {
                        Success = false,
                        Message = ex.Message,
                        AuthorizedPeer = authorized,
                        ServerName = authorized ? DeviceName : string.Empty,
                        Capabilities = authorized ? LanProtocolCapabilities.Current : null,
                        ServerUtcTime = authorized ? _registryClock.GetUtcNow() : null,
                        ServerLocalTime = authorized ? _registryClock.GetLocalNow() : null
                    };
                    await WriteMessageAsync(stream, raw, cancellationToken);
                }
                catch
                {
                }
            }
        }
    }
}
