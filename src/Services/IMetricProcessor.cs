/*
 * Declares turning a metric payload string, with optional target, node, job, namespace and custom
 * label details, into a remote-write request.
 */
using PrometheusGrpc;

namespace Agent.Plugins.K8sMetricsDataFlow.Services;

public interface IMetricProcessor
{
    WriteRequest Process(in string value, string? ipAddress = default, int? port = default,
        string? endpointName = default, string? nodeName = default, string? jobName = default,
        string? namespaceName = default,
        IDictionary<string, string>? customlabels = default);
}
