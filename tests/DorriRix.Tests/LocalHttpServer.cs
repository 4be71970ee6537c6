using System.Net;
using System.Net.Sockets;

namespace DorriRix.Tests;

/// <summary>An HttpListener on 127.0.0.1 at a free port, answering every request with <c>handle</c>.</summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalHttpServer(Action<HttpListenerContext> handle)
    {
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                handle(context);
                context.Response.Close();
            }
        });
    }

    public int Port { get; }

    /// <summary>A TCP port on 127.0.0.1 that nothing listens on.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Connects to a server on 127.0.0.1 that may still be starting, trying for up to ten seconds.</summary>
    public static TcpClient Connect(int port)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(50))
        {
            var client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, port);
                return client;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                client.Dispose();
            }
        }
    }

    public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

    public void Dispose() => _listener.Close();
}
