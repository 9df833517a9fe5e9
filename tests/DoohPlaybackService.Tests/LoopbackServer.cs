/*
 * HTTP server on loopback built on HttpListener. The constructor adds the prefix, starts listening
 * and runs ServeAsync in the background. Each request is queued in Requests with its method, path,
 * query and body, then answered with the status and content the handler returns for the method and
 * the path with query. FreePort gives a port the OS reports as free.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace DoohPlaybackService.Tests;

/// <summary>
///     A web server the test runs on loopback: answers each request through the handler and keeps what it received.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    /// <summary>
    /// The port the program uses for the player's web services.
    /// </summary>
    public const int PlayerPort = 29081;

    private readonly HttpListener listener = new();
    private readonly Func<string, string, (int Status, string Content)> handler;

    public LoopbackServer(int port, Func<string, string, (int Status, string Content)> handler)
    {
        Port = port;
        this.handler = handler;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }

    public ConcurrentQueue<(string Method, string PathAndQuery, string Body)> Requests { get; } = new();

    public static int FreePort()
    {
        // Port 0 lets the OS pick a port. The listener is stopped at once, so the port is free but
        // not reserved for the caller.
        var tcpListener = new TcpListener(IPAddress.Loopback, 0);
        tcpListener.Start();
        var port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
        tcpListener.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                // Dispose closes the listener, which makes GetContextAsync throw; this return ends
                // the loop.
                return;
            }

            // The body is recorded here, but the handler gets only the method and the path with
            // query.
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            var pathAndQuery = context.Request.Url!.PathAndQuery;
            Requests.Enqueue((context.Request.HttpMethod, pathAndQuery, body));

            var (status, content) = handler(context.Request.HttpMethod, pathAndQuery);
            context.Response.StatusCode = status;
            // Disposing the writer closes the output stream, which sends the response.
            await using (var writer = new StreamWriter(context.Response.OutputStream))
            {
                await writer.WriteAsync(content);
            }
        }
    }

    public void Dispose() => listener.Close();
}
