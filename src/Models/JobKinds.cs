/*
 * Names the three kinds of scrape job that a ScrapeConfig can declare.
 */
namespace Agent.Plugins.K8sMetricsDataFlow.Models;

public enum JobKinds
{
    Default = 0,

    NodeSearch = 1,

    EndpointSearch = 2
}
