using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Agent.Plugins.K8sMetricsDataFlow.Configuration;
using IronSnappy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Exceptions;
using PrometheusGrpc;

namespace Agent.Plugins.K8sMetricsDataFlow.Tests;

/// <summary>
/// Runs the strategy as the agent wires it, against a loopback Kubernetes API and collector.
/// Node targets are always scraped on port 10250, so these tests share one class and never run in
/// parallel.
/// </summary>
public sealed class PluginTaskStrategyTests : IDisposable
{
    private const string Nodes = """
        {"items":[
          {"metadata":{"name":"node-a"},"status":{"addresses":[
            {"type":"Hostname","address":"node-a"},{"type":"InternalIP","address":"127.0.0.1"}]}},
          {"metadata":{"name":"node-b"},"status":{"addresses":[{"type":"Hostname","address":"node-b"}]}}]}
        """;

    /// <summary>
    /// A node job with no metricsPath. The batching and skipping tests serve its scrape at
    /// /metrics, so that is the path they expect by default.
    /// </summary>
    private const string NodeJob = """{"jobName":"nodes","jobKind":"NodeSearch"}""";

    /// <summary>
    /// Chosen before the collector starts, because Run needs the port to build BaseUri.
    /// </summary>
    private readonly int _collectorPort = LoopbackServer.FreePort();
    private readonly LoopbackServer _collector;
    /// <summary>
    /// The API named by apiUri and apiPort and node-a's scrape target share this listener, so its
    /// Requests mix API calls and scrapes, and tests filter them by path.
    /// </summary>
    private readonly LoopbackServer _cluster = new("127.0.0.1:10250");

    public PluginTaskStrategyTests()
    {
        _collector = new LoopbackServer($"127.0.0.1:{_collectorPort}");
        // Only the remote-write path answers 200; a push to any other path gets 404.
        _collector.Routes["/api/public/mcs/v1/metrics-collector/prometheus/remote-write"] = (200, "");
    }

    public void Dispose()
    {
        _collector.Dispose();
        _cluster.Dispose();
    }

    /// <summary>
    /// Builds a new provider on every call, with BaseUri pointing at the collector. Variables are
    /// read into a dictionary of JsonElement values, the same way the example program reads its
    /// file.
    /// </summary>
    private Task Run(string variablesJson)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> {["BaseUri"] = $"http://127.0.0.1:{_collectorPort}"})
            .Build();
        var strategy = new ServiceCollection().AddLogging().AddK8sMetricsDataFlowPlugin(configuration)
            .BuildServiceProvider().GetRequiredService<IPluginTaskStrategy>();
        var variables = JsonSerializer.Deserialize<Dictionary<string, object>>(variablesJson)!;
        return strategy.Run(variables, Array.Empty<string>(), CancellationToken.None);
    }

    private static string Variables(string scrapeConfigs, string settings = "") =>
        $$"""
          {"streamKey":"key-1","userspaceId":42,"apiUri":"http://127.0.0.1","apiPort":10250,{{settings}}
           "scrapeConfigs":[{{scrapeConfigs}}]}
          """;

    /// <summary>
    /// Each push body is Snappy-compressed protobuf, so it is decompressed first and then parsed as
    /// a WriteRequest.
    /// </summary>
    private static WriteRequest Decode(LoopbackServer.Request push) => WriteRequest.Parser.ParseFrom(Snappy.Decode(push.Body));

    /// <summary>
    /// ToDictionary throws on a repeated label name, so a series with a duplicate label also fails
    /// the test.
    /// </summary>
    private static Dictionary<string, string> Labels(TimeSeries series) => series.Labels.ToDictionary(l => l.Name, l => l.Value);

    [Fact]
    public async Task NodeSearch_ScrapesNodesWithAnAddressOnPort10250AndPushesTheirSeries()
    {
        _cluster.Routes["/api/v1/nodes"] = (200, Nodes);
        _cluster.Routes["/node/metrics"] = (200, "up 1\n");

        await Run(Variables("""
            {"jobName":"nodes","jobKind":"NodeSearch","metricsPath":"node/metrics",
             "customLabels":{"env":"test"}}
            """));

        var scrape = Assert.Single(_cluster.Requests, r => r.Path == "/node/metrics");
        Assert.Equal("127.0.0.1:10250", scrape.Authority);
        var push = Assert.Single(_collector.Requests);
        Assert.Equal("key-1", push.Headers[Constants.StreamKeyHeader]);
        // The numeric userspaceId 42 is expected to arrive as the header text "42".
        Assert.Equal("42", push.Headers[Constants.UserspaceHeader]);
        var labels = Labels(Assert.Single(Decode(push).Timeseries));
        // instance is the scraped address and port, meta_node is the node name, job is the
        // jobName, and env comes from customLabels.
        Assert.Equal("127.0.0.1:10250", labels["instance"]);
        Assert.Equal("node-a", labels["meta_node"]);
        Assert.Equal("nodes", labels["job"]);
        Assert.Equal("test", labels["env"]);
    }

    [Fact]
    public async Task EndpointSearch_ScrapesEveryAddressAndPortOfTheSelectedServicesEndpoints()
    {
        var port = LoopbackServer.FreePort();
        using var targets = new LoopbackServer("127.0.0.2:10250", $"127.0.0.1:{port}", $"127.0.0.2:{port}");
        targets.Routes["/svc/metrics"] = _cluster.Routes["/svc/metrics"] = (200, "up 1\n");
        // Only web in prod matches both the namespace selector and app=web.
        _cluster.Routes["/api/v1/services"] = (200, """
            {"items":[
              {"metadata":{"name":"web","namespace":"prod","labels":{"app":"web"}}},
              {"metadata":{"name":"db","namespace":"prod","labels":{"app":"db"}}},
              {"metadata":{"name":"web","namespace":"dev","labels":{"app":"web"}}}]}
            """);
        const string oneTarget = """[{"addresses":[{"ip":"127.0.0.1"}],"ports":[{"port":10250}]}]""";
        _cluster.Routes["/api/v1/endpoints"] = (200, $$"""
            {"items":[
              {"metadata":{"name":"web","namespace":"prod"},"subsets":[{"notReadyAddresses":[{"ip":"127.0.0.9"}],
                "ports":[{"port":1}]},{"addresses":[{"ip":"127.0.0.9"}]},{"addresses":[{"ip":"127.0.0.1"},{"ip":"127.0.0.2"}],
                "ports":[{"port":10250},{"port":{{port}}}]}]},
              {"metadata":{"name":"db","namespace":"prod"},"subsets":{{oneTarget}}},
              {"metadata":{"name":"web","namespace":"dev"},"subsets":{{oneTarget}}}]}
            """);

        await Run(Variables("""
            {"jobName":"services","jobKind":"EndpointSearch","metricsPath":"svc/metrics",
             "namespaceSelector":["prod"],"labelSelector":{"app":"web"}}
            """));

        var scraped = _cluster.Requests.Concat(targets.Requests).Where(r => r.Path == "/svc/metrics")
            .Select(r => r.Authority).Order();
        Assert.Equal(new[] {"127.0.0.1:10250", $"127.0.0.1:{port}", "127.0.0.2:10250", $"127.0.0.2:{port}"}.Order(), scraped);
        // Each of the four targets is expected to give its own push of exactly one series.
        var series = _collector.Requests.Select(p => Labels(Decode(p).Timeseries.Single())).ToList();
        Assert.Equal(4, series.Count);
        Assert.All(series, labels =>
        {
            Assert.Equal("web", labels["meta_endpoint"]);
            Assert.Equal("prod", labels["meta_namespace"]);
        });
    }

    [Fact]
    public async Task NodeSearch_TrustsAnHttpsTargetOnlyThroughTheScrapeConfigsCaFile()
    {
        // A self-signed certificate marked as a CA by its basic constraints, valid from a day ago
        // to a day ahead.
        X509Certificate2 Ca(string name) => new CertificateRequest($"CN={name}", ECDsa.Create(), HashAlgorithmName.SHA256)
            { CertificateExtensions = { new X509BasicConstraintsExtension(true, false, 0, true) } }
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var ca = Ca("test-ca");
        using var otherCa = Ca("other-ca");
        var key = ECDsa.Create();
        var request = new CertificateRequest("CN=node-c", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Parse("127.0.0.3"));
        request.CertificateExtensions.Add(names.Build());
        using var serverCert = request.Create(ca, ca.NotBefore, ca.NotAfter, new byte[] {1}).CopyWithPrivateKey(key);
        // A raw TcpListener with SslStream serves https at node-c's address on the node port.
        var listener = new TcpListener(IPAddress.Parse("127.0.0.3"), 10250);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var tcp = await listener.AcceptTcpClientAsync();
                // A failed handshake, such as when the client rejects the certificate, is
                // swallowed so that the loop goes on accepting.
                try
                {
                    await using var tls = new SslStream(tcp.GetStream());
                    await tls.AuthenticateAsServerAsync(serverCert);
                    var reader = new StreamReader(tls);
                    // Reads request header lines up to the blank line, then writes a fixed reply
                    // whose Content-Length of 5 matches "up 1\n".
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    await tls.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nup 1\n"u8.ToArray());
                }
                catch (Exception) { }
            }
        });
        _cluster.Routes["/api/v1/nodes"] = (200, """
            {"items":[{"metadata":{"name":"node-c"},"status":{"addresses":[{"type":"InternalIP","address":"127.0.0.3"}]}}]}
            """);
        var caFile = Path.GetTempFileName();
        try
        {
            // The first run trusts only otherCa, so the handshake must fail and Run must still
            // complete. The second run trusts ca. The single push asserted below shows that only
            // the second run's scrape got through.
            foreach (var trusted in new[] {otherCa, ca})
            {
                await File.WriteAllBytesAsync(caFile, trusted.Export(X509ContentType.Cert));
                // JsonSerializer.Serialize quotes the temp path and escapes it, including any
                // backslashes, and $$$ keeps the JSON's own braces literal.
                await Run(Variables($$$"""
                    {"jobName":"nodes","jobKind":"NodeSearch","scheme":"https","tlsConfig":{"caFile":{{{JsonSerializer.Serialize(caFile)}}}}}
                    """));
            }
        }
        finally
        {
            listener.Stop();
            File.Delete(caFile);
        }

        Assert.Equal("127.0.0.3:10250", Labels(Assert.Single(Decode(Assert.Single(_collector.Requests)).Timeseries))["instance"]);
    }

    [Fact]
    public async Task Run_WithoutStreamKeyOrScrapeConfigs_IsNotConfigured()
    {
        // The first call has no streamKey; the second has one but an empty scrapeConfigs. Both
        // must throw before any API call or push, as the checks below confirm.
        await Assert.ThrowsAsync<PluginNotConfiguredException>(() =>
            Run($$"""{"apiUri":"http://127.0.0.1","apiPort":10250,"scrapeConfigs":[{{NodeJob}}]}"""));
        await Assert.ThrowsAsync<PluginNotConfiguredException>(() => Run(Variables("")));

        Assert.Empty(_cluster.Requests);
        Assert.Empty(_collector.Requests);
    }

    [Fact]
    public async Task Push_SendsSeriesInBatchesOfMaxSamplesPerSend()
    {
        _cluster.Routes["/api/v1/nodes"] = (200, Nodes);
        // Five one-sample series, m1 to m5, from node-a's scrape.
        _cluster.Routes["/metrics"] = (200, string.Concat(Enumerable.Range(1, 5).Select(i => $"m{i} {i}\n")));

        await Run(Variables(NodeJob, "\"maxSamplesPerSend\":2,"));

        var batches = _collector.Requests.Select(Decode).ToList();
        // With maxSamplesPerSend set to 2, the five series go out as 2, 2 and 1; with 5, they fit
        // in a single push.
        Assert.Equal(new[] {2, 2, 1}, batches.Select(b => b.Timeseries.Count));
        // Five distinct names among five series sent shows that none was lost or sent twice.
        Assert.Equal(5, batches.SelectMany(b => b.Timeseries).Select(s => s.Labels[0].Value).Distinct().Count());

        // Drops the first run's pushes so the next check sees only the second run's.
        _collector.Requests.Clear();
        await Run(Variables(NodeJob, "\"maxSamplesPerSend\":5,"));

        Assert.Equal(5, Decode(Assert.Single(_collector.Requests)).Timeseries.Count);
    }

    [Fact]
    public async Task Run_SkipsATargetAnswering500OrNoMetricLineAndScrapesTheNext()
    {
        _cluster.Routes["/api/v1/nodes"] = (200, Nodes);
        // broken answers 500 and empty returns only a HELP line. The only series expected is from
        // the third job, so neither failure keeps the next job from being scraped and pushed.
        _cluster.Routes["/broken"] = (500, "");
        _cluster.Routes["/empty"] = (200, "# HELP up Up.\n");
        _cluster.Routes["/metrics"] = (200, "up 1\n");

        await Run(Variables($$"""
            {"jobName":"broken","jobKind":"NodeSearch","metricsPath":"broken"},
            {"jobName":"empty","jobKind":"NodeSearch","metricsPath":"empty"},{{NodeJob}}
            """));

        var series = Assert.Single(Decode(Assert.Single(_collector.Requests)).Timeseries);
        Assert.Equal("nodes", Labels(series)["job"]);
    }

    [Fact]
    public async Task Api_IsCalledWithTheBearerTokenFileBeforeAnInlineTokenAndElseWithBasicAuth()
    {
        // An empty node list, so only API calls reach this server.
        _cluster.Routes["/api/v1/nodes"] = (200, """{"items":[]}""");
        var tokenFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(tokenFile, "file-token");

        // The inline token and the token file are both given, and the file's token is expected.
        await Run(Variables(NodeJob,
            $$"""
              "authorization":{"bearerToken":"inline-token","bearerTokenFile":{{JsonSerializer.Serialize(tokenFile)}}},
              """));
        await Run(Variables(NodeJob, "\"basicAuth\":{\"username\":\"user\",\"password\":\"pass\"},"));
        File.Delete(tokenFile);

        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pass"));
        // Exactly one API request per run is expected. basic is Base64 of user:pass, which is
        // dXNlcjpwYXNz.
        Assert.Equal(new[] {"Bearer file-token", $"Basic {basic}"}, _cluster.Requests.Select(r => r.Headers["Authorization"]));
    }
}
