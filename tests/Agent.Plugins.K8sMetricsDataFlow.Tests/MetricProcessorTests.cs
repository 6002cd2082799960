/*
 * Calls MetricProcessor.Process directly on text exposition bodies and checks the remote-write
 * request it builds, with no HTTP involved. The first test mixes comment lines, a timestamped
 * sample, a CRLF-ended sample and a malformed line, and expects one series per valid sample line
 * with a fixed label order. The second test expects that target details which are not passed add
 * no labels.
 */
using Agent.Plugins.K8sMetricsDataFlow.Services.Implementation;

namespace Agent.Plugins.K8sMetricsDataFlow.Tests;

public class MetricProcessorTests
{
    [Fact]
    public void Process_GivesOneSeriesPerMetricLineWithTargetAndCustomLabels()
    {
        // Only the third and fourth lines are samples. The HELP and TYPE lines and the malformed
        // last line are expected to yield nothing, and the \r of the CRLF line must not stop "up
        // 1" from parsing.
        const string body = "# HELP http_requests_total Requests.\n" +
                            "# TYPE http_requests_total counter\n" +
                            "http_requests_total{method=\"post\",code=\"200\"} 1027 1395066363000\n" +
                            "up 1\r\n" +
                            "this is { not a metric\n";
        // Taken before the call, so that a sample without a timestamp can be checked to carry a
        // time between this value and the moment after Process returns.
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var request = new MetricProcessor().Process(body, "127.0.0.1", 8080, "web", "node-1", "scrape", "prod",
            new Dictionary<string, string> {["team"] = "ops"});

        Assert.Equal(2, request.Timeseries.Count);
        var first = request.Timeseries[0];
        // The expected order is __name__ first, then the line's own labels as written, then
        // instance as address:port, then the meta labels, then job, and the custom labels last.
        Assert.Equal(new[]
        {
            "__name__=http_requests_total", "method=post", "code=200", "instance=127.0.0.1:8080",
            "meta_endpoint=web", "meta_node=node-1", "meta_namespace=prod", "job=scrape", "team=ops"
        }, first.Labels.Select(l => $"{l.Name}={l.Value}"));
        Assert.Equal(1027, first.Samples.Single().Value);
        Assert.Equal(1395066363000, first.Samples.Single().Timestamp);
        var second = request.Timeseries[1];
        Assert.Equal("up", second.Labels[0].Value);
        Assert.Equal(1, second.Samples.Single().Value);
        Assert.InRange(second.Samples.Single().Timestamp, before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    [Fact]
    public void Process_LeavesOutTargetLabelsItIsNotGiven()
    {
        // Only an address is passed, and no port, endpoint, node, job or namespace. The single
        // expected label, __name__, shows that not even instance is added.
        var request = new MetricProcessor().Process("up 1", "127.0.0.1");

        Assert.Equal(new[] {"__name__"}, request.Timeseries.Single().Labels.Select(l => l.Name));
    }
}
