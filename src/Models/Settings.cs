/*
 * Holds the collector base URI that remote-write pushes resolve against, and defaults to
 * localhost.
 */
namespace Agent.Plugins.K8sMetricsDataFlow.Models;

public class Settings
{
    public string BaseUri { get; set; } = "http://localhost";
}
