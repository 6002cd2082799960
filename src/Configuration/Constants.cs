/*
 * Gathers the constant header names, ports, URI schemes, defaults and label names that the plugin
 * shares.
 */
namespace Agent.Plugins.K8sMetricsDataFlow.Configuration;

public static class Constants
{
    /// <summary>
    /// Both header names are added with TryAddWithoutValidation on every push to the collector.
    /// </summary>
    public const string StreamKeyHeader = "x-smon-stream-key";

    public const string UserspaceHeader = "X-Smon-Userspace-Id";

    public const int DefaultApiPort = 443;

    public const int DefaultKubeletApiPort = 10250;

    public const string Https = "https";

    public const string Http = "http";

    /// <summary>
    /// K8sHttpService.GetMetrics uses this value when a ScrapeConfig leaves Timeout null.
    /// </summary>
    public const int DefaultMetricEndpointsTimeoutSeconds = 10;

    public const string DefaultMetricPath = "metrics";

    public const int DefaultMaxSamplesPerSend = 2000;

    public static class MetricsRequestLabels
    {
        public const string InstanceLabelName = "instance";

        public const string EndpointLabelName = "meta_endpoint";

        public const string NodeLabelName = "meta_node";

        public const string JobLabelName = "job";

        public const string NamespaceLabelName = "meta_namespace";
    }
}
