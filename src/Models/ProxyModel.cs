/*
 * Holds proxy settings: an address, optional basic credentials and a bypass list.
 */
namespace Agent.Plugins.K8sMetricsDataFlow.Models;

public class ProxyModel
{
   public string? Address { get; set; }
   public BasicAuthModel? Credentials { get; set; }
   public string[]? Bypasslist { get; set; }
}
