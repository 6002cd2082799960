/*
 * Holds optional bearer-token settings: a token value and a token file setting.
 */
namespace Agent.Plugins.K8sMetricsDataFlow.Models;

public class BearerTokenAuthModel
{
   public string? BearerToken { get; set; }
   public string? BearerTokenFile { get; set; }
}
