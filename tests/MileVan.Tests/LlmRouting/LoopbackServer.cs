using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace MileVan.Tests.LlmRouting;

/// <summary>A loopback HTTP server for one test: answers each request with the JSON its handler returns and keeps the requests.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly Func<string, JsonObject?, string> _handler;

    public LoopbackServer(Func<string, JsonObject?, string> handler)
    {
        _handler = handler;
        // Tests run side by side: a port found free may be taken before the listener starts, so try again.
        for (var attempt = 0; ; attempt++)
        {
            Endpoint = $"http://127.0.0.1:{FreePort()}";
            _listener = new HttpListener();
            _listener.Prefixes.Add(Endpoint + "/");
            try { _listener.Start(); break; }
            catch (HttpListenerException) when (attempt < 20) { _listener.Close(); }
        }
        _ = Task.Run(ServeAsync);
    }

    public string Endpoint { get; }

    public List<(string Path, JsonObject? Body, string? Authorization)> Requests { get; } = [];

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            var text = await reader.ReadToEndAsync();
            var body = text.Length == 0 ? null : JsonNode.Parse(text) as JsonObject;
            var path = context.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add((path, body, context.Request.Headers["Authorization"]));
            var answer = Encoding.UTF8.GetBytes(_handler(path, body));
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(answer);
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A client factory handing out plain clients.</summary>
internal sealed class PlainHttpClientFactory : IHttpClientFactory
{
    public HttpClient CreateClient(string name) => new();
}
