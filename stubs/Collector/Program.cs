// Stand-in for the metrics collector: takes the plug-in's remote-write pushes, decodes them and
// prints the stream key and userspace id headers and every series.
// Usage: dotnet run --project stubs/Collector -- --urls http://127.0.0.1:5080
using Agent.Plugins.K8sMetricsDataFlow.Configuration;
using IronSnappy;
using PrometheusGrpc;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/public/mcs/v1/metrics-collector/prometheus/remote-write", async (HttpRequest request) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var writeRequest = WriteRequest.Parser.ParseFrom(Snappy.Decode(body.ToArray()));

    Console.WriteLine($"push: {Constants.StreamKeyHeader}={request.Headers[Constants.StreamKeyHeader]} " +
                      $"{Constants.UserspaceHeader}={request.Headers[Constants.UserspaceHeader]} " +
                      $"series={writeRequest.Timeseries.Count}");
    foreach (var series in writeRequest.Timeseries)
    {
        var labels = string.Join(",", series.Labels.Select(label => $"{label.Name}=\"{label.Value}\""));
        foreach (var sample in series.Samples)
            Console.WriteLine($"  {{{labels}}} {sample.Value} {sample.Timestamp}");
    }

    return Results.Ok();
});

app.Run();
