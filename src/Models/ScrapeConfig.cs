/*
 * Describes one scrape job: how to reach its targets (scheme, path, TLS, proxy, auth, HTTP/2,
 * redirects, timeout), how to select them by namespace and label, and which extra labels to add.
 */
using Agent.Plugins.K8sMetricsDataFlow.Configuration;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Agent.Plugins.K8sMetricsDataFlow.Models;

public class ScrapeConfig
{
    public BasicAuthModel? BasicAuth { get; set; }

    public TlsConfig TlsConfig { get; set; } = new();

    public BearerTokenAuthModel? Authorization { get; set; }

    public string MetricsPath { get; set; } = Constants.DefaultMetricPath;

    public ProxyModel? Proxy { get; set; }

    public string Scheme { get; set; } = Constants.Http;

    public bool EnableHttp2 { get; set; }

    /// <summary>
    /// K8sHttpService passes this to the handler as AllowAutoRedirect, so the default of false
    /// turns redirect following off.
    /// </summary>
    public bool FollowRedirects { get; set; }

    [Required]
    public string JobName { get; set; } = null!;

    /// <summary>
    /// Default = 0, NodeSearch = 1, EndpointSearch = 2
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public JobKinds JobKind { get; set; }

    /// <summary>
    /// Applies only when the setting is absent, in which case only the "default" namespace is
    /// selected.
    /// </summary>
    public IEnumerable<string> NamespaceSelector { get; set; } = new[] {"default"};

    public Dictionary<string, string> LabelSelector { get; set; } = new();

    public Dictionary<string, string> CustomLabels { get; set; } = new();

    /// <summary>
    /// When null, K8sHttpService uses DefaultMetricEndpointsTimeoutSeconds.
    /// </summary>
    public int? Timeout { get; set; }
}
