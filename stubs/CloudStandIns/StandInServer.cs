// Shared base of the local stand-ins for remote servers: an HttpListener on 127.0.0.1 with a free
// port, serving one request at a time into a folder on disk.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LANBEVIA.CloudStandIns;

public abstract class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    protected StandInServer(string folder)
    {
        Folder = Directory.CreateDirectory(folder).FullName;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>Where the stand-in keeps what it was sent.</summary>
    public string Folder { get; }

    /// <summary>Base URL ending with a slash, e.g. http://127.0.0.1:54321/.</summary>
    public string BaseUrl { get; }

    /// <summary>Every request seen, as "METHOD /path", for tests that count calls.</summary>
    public List<string> Requests { get; } = [];

    /// <summary>
    /// Requests are handled strictly one after another, so calls a client sends in parallel are
    /// served in turn here, unlike the real services.
    /// </summary>
    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested || !_listener.IsListening) { return; }
            try
            {
                lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath);
                await HandleAsync(context.Request, context.Response);
            }
            catch (Exception exception)
            {
                try { await WriteTextAsync(context.Response, 500, "text/plain", exception.Message); } catch (Exception) { }
            }
            finally
            {
                try { context.Response.Close(); } catch (Exception) { }
            }
        }
    }

    protected abstract Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response);

    protected static async Task<byte[]> ReadBodyAsync(HttpListenerRequest request)
    {
        using var buffer = new MemoryStream();
        await request.InputStream.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    protected static Task WriteJsonAsync(HttpListenerResponse response, int status, object value) =>
        WriteTextAsync(response, status, "application/json", JsonSerializer.Serialize(value));

    protected static async Task WriteTextAsync(HttpListenerResponse response, int status, string contentType, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    protected static async Task WriteBytesAsync(HttpListenerResponse response, string contentType, byte[] bytes)
    {
        response.StatusCode = 200;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        GC.SuppressFinalize(this);
    }
}
