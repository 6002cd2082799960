/*
 * Gives tests a fake HTTP server on chosen loopback addresses. The constructor opens an
 * HttpListener with one prefix per authority and starts a background loop. The loop takes one
 * request at a time, records it in Requests and answers from Routes. Tests fill Routes before
 * running the code under test and read Requests afterwards. Dispose closes the listener, which
 * makes the pending GetContextAsync throw and ends the loop.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Agent.Plugins.K8sMetricsDataFlow.Tests;

/// <summary>
/// An HTTP listener on loopback addresses that answers each path from <see cref="Routes"/>
/// (404 otherwise) and records every request it was sent.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    /// <summary>
    /// Body holds the whole request body, copied before the reply is written.
    /// </summary>
    public record Request(string Authority, string Path, NameValueCollection Headers, byte[] Body);

    private readonly HttpListener _listener = new();

    /// <summary>
    /// Routes are keyed by absolute path alone, so every authority this server listens on answers a
    /// given path the same way. The serve loop reads this plain Dictionary, so tests set routes
    /// before any request is made.
    /// </summary>
    public Dictionary<string, (int Status, string Body)> Routes { get; } = new();

    /// <summary>
    /// A concurrent queue, because the serve loop enqueues while the test thread reads.
    /// </summary>
    public ConcurrentQueue<Request> Requests { get; } = new();

    /// <param name="authorities">Addresses with ports, such as <c>127.0.0.1:10250</c>.</param>
    public LoopbackServer(params string[] authorities)
    {
        foreach (var authority in authorities) _listener.Prefixes.Add($"http://{authority}/");
        _listener.Start();
        // Not awaited; the loop lives as long as the listener.
        _ = Serve();
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose an unused port, which is read and then released for the
        // caller to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint) probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                // Any failure to accept, including the one caused by Dispose closing the listener,
                // ends the loop.
                return;
            }

            var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var url = context.Request.Url!;
            Requests.Enqueue(new Request(url.Authority, url.AbsolutePath, context.Request.Headers, body.ToArray()));
            // A path with no route gets 404 and an empty body.
            var (status, text) = Routes.GetValueOrDefault(url.AbsolutePath, (404, ""));
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
