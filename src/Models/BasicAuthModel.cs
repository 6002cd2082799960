/*
 * Holds an optional username and password for basic authentication settings.
 */
namespace Agent.Plugins.K8sMetricsDataFlow.Models;

public class BasicAuthModel
{
   public string? Username { get; set; }
   public string? Password { get; set; }
}
