/*
 * Sends a Prometheus remote-write request to the collector. The protobuf message is serialized,
 * Snappy-compressed and posted to a fixed path under the configured base URI, with the userspace
 * id and stream key in headers. A non-success status or a timeout throws to the caller.
 */
using Agent.Plugins.K8sMetricsDataFlow.Models;
using Google.Protobuf;
using IronSnappy;
using Microsoft.Extensions.Options;
using PrometheusGrpc;
using System.Net.Http.Headers;

namespace Agent.Plugins.K8sMetricsDataFlow.HttpServices.Implementation;

public class MetricsDataCollectorApiHttpService : IMetricsDataCollectorApiHttpService
{
    private const string MetricDataApiUri = "api/public/mcs/v1/metrics-collector/prometheus/remote-write";

    private readonly string _baseUri;
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Bounds the POST at 300 seconds through a cancellation token. A shorter Timeout on the
    /// created client would still end the request first.
    /// </summary>
    private readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(300);

    public MetricsDataCollectorApiHttpService(IOptions<Settings> settings, IHttpClientFactory httpClientFactory)
    {
        _baseUri = settings.Value.BaseUri;
        _httpClientFactory = httpClientFactory;
    }

    public async Task PushMetrics(string streamKey, long userspaceId, WriteRequest request)
    {
        var encodedContent = new ByteArrayContent(
                Snappy.Encode(
                request.ToByteArray()));
        encodedContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");

        var metricDataApiUrl = new Uri(new Uri(_baseUri), MetricDataApiUri);

        // Disposing a factory-created client is expected usage, since the factory owns the pooled
        // handler.
        using var client = _httpClientFactory.CreateClient();

        client.DefaultRequestHeaders.TryAddWithoutValidation(Configuration.Constants.UserspaceHeader, userspaceId.ToString());
        client.DefaultRequestHeaders.TryAddWithoutValidation(Configuration.Constants.StreamKeyHeader, streamKey);

        using var timeout = new CancellationTokenSource(_defaultTimeout);
        using var result = await client.PostAsync(metricDataApiUrl, encodedContent, timeout.Token);

        result.EnsureSuccessStatusCode();
    }
}
