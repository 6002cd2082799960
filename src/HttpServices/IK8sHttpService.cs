/*
 * Declares the calls that fetch raw metric text from one scrape target and list nodes, services
 * and endpoints from the Kubernetes API.
 */
using Agent.Plugins.K8sMetricsDataFlow.Models;
using k8s.Models;

namespace Agent.Plugins.K8sMetricsDataFlow.HttpServices;

public interface IK8sHttpService
{
    /// <summary>
    /// In K8sHttpService, this returns null when the request fails and the token was not cancelled.
    /// </summary>
    Task<string?> GetMetrics(ScrapeConfig config, string baseAddress, int port, CancellationToken cancellationToken);

    Task<V1NodeList> GetNodeList(Config config, CancellationToken cancellationToken);

    Task<V1ServiceList> GetServiceList(Config config, CancellationToken cancellationToken);

    Task<V1EndpointsList> GetEndpointsList(Config config, CancellationToken cancellationToken);
}
