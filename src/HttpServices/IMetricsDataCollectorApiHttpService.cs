/*
 * Declares pushing one remote-write request to the metrics collector.
 */
using PrometheusGrpc;

namespace Agent.Plugins.K8sMetricsDataFlow.HttpServices;

public interface IMetricsDataCollectorApiHttpService
{
    Task PushMetrics(string streamKey, long userspaceId, WriteRequest request);
}
