/*
 * Accepts loopback connections one at a time until a request carries an authorization code, then
 * returns it. Each connection gets a five-second budget linked to the caller's token. Its header
 * block is read into a bounded buffer, checked by ParseCallback and answered with a small HTML
 * page. A returned error with a matching state ends the wait with an exception, and other failed
 * connections are skipped.
 */
namespace LANBEVIA.App.Services;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Receives the final OAuth redirect on a loopback listener. Only a GET to the root path
/// addressed to 127.0.0.1 on the listener's port with the expected state is accepted.
/// </summary>
static class GoogleOAuthLoopbackReceiver
{
    /// <summary>
    /// The listener must already be started; its port is read once so that every Host header is
    /// compared against it.
    /// </summary>
    public static async Task<string> ReceiveAsync(
        TcpListener listener, string state, CancellationToken cancellationToken)
    {
        // Hostile or stalled same-host peers must not block legitimate callback delivery.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(cancellationToken)
                .ConfigureAwait(false);
            // Passing the timeout and the caller's token separately lets ReceiveRequestAsync
            // swallow a per-connection timeout while still honouring the caller's cancellation.
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            requestTimeout.CancelAfter(TimeSpan.FromSeconds(5));
            var code = await ReceiveRequestAsync(
                client.GetStream(), port, state, requestTimeout.Token, cancellationToken).ConfigureAwait(false);
            if (code != null)
            {
                return code;
            }
        }
    }

    /// <summary>
    /// Returns null when the request is rejected or the connection times out or breaks. If the code
    /// was parsed and only writing the reply fails, the code is still returned.
    /// </summary>
    internal static async Task<string> ReceiveRequestAsync(
        Stream stream, int port, string state,
        CancellationToken requestToken, CancellationToken cancellationToken)
    {
        string code = null, error = null;
        try
        {
            var headers = await ReadHeadersAsync(stream, requestToken).ConfigureAwait(false);
            // Filling 16384 bytes without a blank line gets a 431 reply.
            if (headers == null)
            {
                await RespondAsync(stream, "431 Request Header Fields Too Large", false, requestToken).ConfigureAwait(false);
                return null;
            }
            var status = ParseCallback(headers, port, state, out code, out error);
            await RespondAsync(stream, status, code != null, requestToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        catch (IOException) { }
        catch (SocketException) { }
        // IOException and SocketException are swallowed even after the caller cancels, so this
        // turns that case into cancellation rather than a null result.
        cancellationToken.ThrowIfCancellationRequested();
        return error == null
            ? code
            : throw new InvalidOperationException("Google Drive login failed: " + error);
    }

    private static async Task<string> ReadHeadersAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[16384];
        var count = 0;
        while (count < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(count), cancellationToken).ConfigureAwait(false);
            if (n == 0)
            {
                throw new IOException("The callback connection closed before its request was complete.");
            }
            // Starting three bytes before the old end catches a terminator split across reads:
            // after 10 bytes ending CR LF CR and a read starting with LF, scanning begins at 7 and
            // matches there.
            var scan = Math.Max(0, count - 3);
            count += n;
            for (var i = scan; i <= count - 4; i++)
            {
                if (buffer[i] is (byte)'\r' && buffer[i + 1] is (byte)'\n' &&
                    buffer[i + 2] is (byte)'\r' && buffer[i + 3] is (byte)'\n')
                {
                    return Encoding.ASCII.GetString(buffer, 0, i);
                }
            }
        }
        return null;
    }

    private static string ParseCallback(
        string headers, int port, string state, out string code, out string error)
    {
        code = null;
        error = null;
        var lines = headers.Split("\r\n");
        var request = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (request.Length != 3 ||
            request[2] is not ("HTTP/1.1" or "HTTP/1.0"))
        {
            return "400 Bad Request";
        }
        if (request[0] != "GET")
        {
            return "405 Method Not Allowed";
        }
        var target = request[1];
        if (!target.StartsWith('/') || target.StartsWith("//", StringComparison.Ordinal))
        {
            return "400 Bad Request";
        }
        var question = target.IndexOf('?');
        // Only the root path passes, so /callback?code=x gets 404.
        if ((question < 0 ? target : target[..question]) != "/")
        {
            return "404 Not Found";
        }
        var hosts = lines.Skip(1).Where(line =>
            line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)).ToArray();
        // A repeated Host line or a value like localhost:53123 is rejected.
        if (hosts.Length != 1 ||
            !string.Equals(hosts[0][5..].Trim(), "127.0.0.1:" + port, StringComparison.OrdinalIgnoreCase))
        {
            return "400 Bad Request";
        }
        var parameters = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        var query = question >= 0 ? target[(question + 1)..] : "";
        foreach (var parameter in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = parameter.Split('=', 2);
            // A bare key gets an empty value, and a repeated key makes TryAdd fail, so
            // ?state=a&state=b is rejected.
            if (!(TryDecode(pair[0], out var key) && TryDecode(pair.Length > 1 ? pair[1] : "", out var value) &&
                  parameters.TryAdd(key, value)))
            {
                return "400 Bad Request";
            }
        }
        if (!parameters.TryGetValue("state", out var returnedState) ||
            !string.Equals(returnedState, state, StringComparison.Ordinal))
        {
            return "400 Bad Request";
        }
        // A non-blank error still gets 200 but sets error, which the caller turns into an
        // exception.
        if (parameters.TryGetValue("error", out var failure) && !string.IsNullOrWhiteSpace(failure))
        {
            error = failure;
            return "200 OK";
        }
        if (parameters.ContainsKey("error") || !parameters.TryGetValue("code", out var authorizationCode) ||
            string.IsNullOrWhiteSpace(authorizationCode))
        {
            return "400 Bad Request";
        }
        code = authorizationCode;
        return "200 OK";
    }

    /// <summary>
    /// Every percent sign must be followed by two hex digits, so %G1 or a trailing %4 returns
    /// false. Plus becomes a space before unescaping, so a%2Bb+c decodes to a+b c.
    /// </summary>
    private static bool TryDecode(string encoded, out string decoded)
    {
        decoded = "";
        for (var i = 0; i < encoded.Length; i++)
        {
            if (encoded[i] is '%')
            {
                if (i + 2 >= encoded.Length || !Uri.IsHexDigit(encoded[i + 1]) || !Uri.IsHexDigit(encoded[i + 2]))
                {
                    return false;
                }
                i += 2;
            }
        }
        decoded = Uri.UnescapeDataString(encoded.Replace("+", " ", StringComparison.Ordinal));
        return true;
    }

    private static async Task RespondAsync(
        Stream stream, string status, bool success, CancellationToken cancellationToken)
    {
        // Content-Length is the UTF-8 byte count of the chosen body.
        var body = success
            ? "<html><body><h2>Return to DocGarriLin.</h2><p>You can close this tab.</p></body></html>"
            : "<html><body><h2>Return to DocGarriLin.</h2></body></html>";
        var bytes = Encoding.UTF8.GetBytes(body);
        var header = Encoding.UTF8.GetBytes(
            "HTTP/1.1 " + status + "\r\n" +
            "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\n" +
            "Connection: close\r\nContent-Length: " + bytes.Length + "\r\n\r\n");
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }
}
