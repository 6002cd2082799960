/*
 * Holds the settings that one collection pass reads from the plugin variables: API address and
 * port, basic or bearer-token authentication, HTTP/2, redirect, proxy and TLS options, the scrape
 * jobs, the push batch size and a default timeout.
 */
using Agent.Plugins.K8sMetricsDataFlow.Configuration;
using System.ComponentModel.DataAnnotations;

namespace Agent.Plugins.K8sMetricsDataFlow.Models;

public class Config
{
   public string? StreamKey { get; set; }
   public long UserspaceId { get; set; }
   public string? ApiUri { get; set; }
   public int ApiPort { get; set; } = Constants.DefaultApiPort;
   public BasicAuthModel? BasicAuth { get; set; }
   public BearerTokenAuthModel? Authorization { get; set; }
   public bool EnableHttp2 { get; set; }
   public bool FollowRedirects { get; set; }
   public ProxyModel? Proxy { get; set; }
   public TlsConfig TlsConfig { get; set; } = new();
   public IEnumerable<ScrapeConfig> ScrapeConfigs { get; set; } = Array.Empty<ScrapeConfig>();
   public int MaxSamplesPerSend { get; set; } = Constants.DefaultMaxSamplesPerSend;

   /// <summary>
   /// Used for scrape jobs that have no Timeout of their own, and declared with a range of 1 to
   /// int.MaxValue.
   /// </summary>
   [Range(1, int.MaxValue)]
   public int Timeout { get; set; } = Constants.DefaultMetricEndpointsTimeoutSeconds;
}
