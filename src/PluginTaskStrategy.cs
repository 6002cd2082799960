/*
 * Runs one collection pass. It reads the plugin variables into a Config, discovers Kubernetes
 * nodes, services and endpoints, scrapes each matching target's metrics text, converts that text
 * into a Prometheus WriteRequest and pushes it to the collector API. Node-search jobs scrape every
 * node on the kubelet port. Endpoint-search jobs narrow services by namespace and labels, keep the
 * endpoints named after those services, and scrape each address and port. Discovery runs once per
 * pass, and its lists are shared by all jobs of the same kind.
 */
using Agent.Plugins.K8sMetricsDataFlow.Configuration;
using Agent.Plugins.K8sMetricsDataFlow.HttpServices;
using Agent.Plugins.K8sMetricsDataFlow.Models;
using Agent.Plugins.K8sMetricsDataFlow.Services;
using k8s.Models;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Exceptions;
using Monq.Plugins.Abstractions.Extensions;
using PrometheusGrpc;

namespace Agent.Plugins.K8sMetricsDataFlow;

/// <inheritdoc />
public class PluginTaskStrategy : IPluginTaskStrategy
{
   /// <summary>
   /// Batch size read by PushMetrics; Run overwrites it from Config.MaxSamplesPerSend at the start
   /// of every pass, before any push can happen.
   /// </summary>
   private int _maxSamplesPerSend;
   private readonly IMetricsDataCollectorApiHttpService _metricsDataCollectorApiHttpService;
   private readonly IK8sHttpService _k8SHttpService;
   private readonly IMetricProcessor _metricProcessor;
   private readonly ILogger<PluginTaskStrategy> _logger;

   public PluginTaskStrategy(IMetricsDataCollectorApiHttpService metricsDataCollectorApiHttpService,
      IK8sHttpService k8sHttpService, IMetricProcessor metricProcessor, ILogger<PluginTaskStrategy> logger)
   {
      _metricsDataCollectorApiHttpService = metricsDataCollectorApiHttpService;
      _k8SHttpService = k8sHttpService;
      _metricProcessor = metricProcessor;
      _logger = logger;
   }

   /// <inheritdoc />
   public async Task<IDictionary<string, object>> Run(
      IDictionary<string, object> variables, IEnumerable<string> securedVariables, CancellationToken cancellationToken)
   {
      var config = variables.ToObject<Config>();
      var streamKey = config.StreamKey;
      var apiUrl = config.ApiUri;
      var userspaceId = config.UserspaceId;
      var scrapeConfigs = config.ScrapeConfigs;
      _maxSamplesPerSend = config.MaxSamplesPerSend;

      // Throws PluginNotConfiguredException before any discovery when the API address or stream
      // key is blank or there is no scrape job at all.
      if (string.IsNullOrWhiteSpace(apiUrl) ||
          string.IsNullOrWhiteSpace(streamKey) ||
          scrapeConfigs == null ||
          !scrapeConfigs.Any())
      {
         throw new PluginNotConfiguredException(null);
      }

      // Nodes are listed only when at least one node-search job exists, and that single list then
      // serves every such job.
      var nodeSearchConfigs = scrapeConfigs.Where(x => x.JobKind == JobKinds.NodeSearch);
      if (nodeSearchConfigs.Any())
      {
         var nodes = await DiscoverNodes(config, streamKey, userspaceId, cancellationToken);
         foreach (var nodeConf in nodeSearchConfigs)
         {
            if (nodeConf == null) continue;
            SetScrapeConfigTimeout(config, nodeConf);
            await ProcessNodes(nodes, nodeConf, streamKey, userspaceId, cancellationToken);
         }
      }

      var endpointSearchConfigs = scrapeConfigs.Where(x => x.JobKind == JobKinds.EndpointSearch);
      if (endpointSearchConfigs.Any())
      {
         // Services and endpoints are each listed once for all endpoint-search jobs, and each job
         // applies its own filters to these shared lists.
         var services = await DiscoverServices(config, streamKey, userspaceId, cancellationToken);
         var endpoints = await DiscoverEndpoints(config, streamKey, userspaceId, cancellationToken);
         foreach (var endpointConf in endpointSearchConfigs)
         {
            if (endpointConf == null) continue;
            SetScrapeConfigTimeout(config, endpointConf);
            await ProcessEndpoints(services, endpoints, endpointConf, streamKey, userspaceId, cancellationToken);
         }
      }
      
      // The pass returns no output variables; its results leave only through the pushes.
      return new Dictionary<string, object>();
   }

   /// <summary>
   /// Writes the global Config.Timeout into the job object itself when the job has none, before
   /// that object is handed to GetMetrics. For example, a job with a null Timeout and a config
   /// Timeout of 30 gets 30, while a job Timeout of 5 stays 5.
   /// </summary>
   private static void SetScrapeConfigTimeout(Config config, ScrapeConfig scrapeConfig)
   {
      scrapeConfig.Timeout = scrapeConfig.Timeout.HasValue ? scrapeConfig.Timeout : config.Timeout;
   }

   /// <summary>
   /// Services are narrowed by the job's selectors, and endpoints are kept only when they match a
   /// kept service. Every address in a subset is then scraped on every port of that subset: two
   /// addresses and ports 8080 and 9090 give four scrapes and up to four pushes.
   /// </summary>
   private async Task ProcessEndpoints(
      IEnumerable<V1Service> serviceList,
      IEnumerable<V1Endpoints> endpointList,
      ScrapeConfig scrapeConfig,
      string streamKey,
      long userspaceId,
      CancellationToken cancellationToken)
   {
      var services = Filter(serviceList, scrapeConfig);
      var endpoints = Filter(endpointList, services);

      foreach (var endpoint in endpoints)
      {
         if (endpoint.Subsets is null) continue;
         foreach (var subset in endpoint.Subsets)
         {
            // A missing address or port list counts as empty, so that subset produces no scrape
            // instead of throwing.
            foreach (var address in subset.Addresses ?? [])
            {
               foreach (var port in subset.Ports ?? [])
               {
                  _logger.LogInformation(
                     $"Getting endpoint metrics for {endpoint.Metadata.Name} from namespace: {endpoint.Metadata.NamespaceProperty} {scrapeConfig.Scheme}://{address.Ip}:{port.Port}/{scrapeConfig.MetricsPath}...");
                  var metricsString = await _k8SHttpService.GetMetrics(scrapeConfig, address.Ip, port.Port, cancellationToken);

                  // A null body skips only this address and port; the loops continue with the next
                  // target.
                  if (metricsString is null) continue;

                  var writeRequest =
                     _metricProcessor.Process(metricsString, address.Ip, port.Port, endpoint.Metadata.Name,
                        jobName: scrapeConfig.JobName, namespaceName: endpoint.Metadata.NamespaceProperty,
                        customlabels: scrapeConfig.CustomLabels);
                  var metricsCount = writeRequest.Timeseries.Count;
                  // An empty result, a body with no metric line, pushes nothing.
                  if (metricsCount == 0) continue;

                  _logger.LogInformation(
                     $"{metricsCount} metrics were getting from endpoint {endpoint.Metadata.Name} from namespace {endpoint.Metadata.NamespaceProperty} {scrapeConfig.Scheme}://{address.Ip}:{port.Port}/{scrapeConfig.MetricsPath}.");
                  await PushMetrics(writeRequest, streamKey, userspaceId);
               }
            }
         }
      }
   }

   /// <summary>
   /// Keeps an endpoints object only when some kept service has the same name and namespace, which
   /// is how Kubernetes pairs a Service with its Endpoints.
   /// </summary>
   private List<V1Endpoints> Filter(IEnumerable<V1Endpoints> endpointList, List<V1Service> services)
   {
      var endpoints = endpointList
                                .Where(e => services
                                                      .Any(x =>
                                                                 x.Metadata.Name == e.Metadata.Name &&
                                                                 x.Metadata.NamespaceProperty == e.Metadata.NamespaceProperty
                                                           ))
         .ToList();
      _logger.LogInformation($"{endpoints.Count} endpoints were filtered by service namespace and service name.");

      return endpoints;
   }

   /// <summary>
   /// Both steps must pass. First, the namespace must appear in NamespaceSelector. Second, at least
   /// one of the service's labels must equal a selector pair in both key and value. An empty
   /// selector skips its step, and a service with no labels fails a non-empty label selector.
   /// </summary>
   private List<V1Service> Filter(IEnumerable<V1Service> serviceList, ScrapeConfig scrapeConfig)
   {
      var services = new List<V1Service>(serviceList);
      var namespaceSelector = scrapeConfig.NamespaceSelector;
      if (namespaceSelector.Any())
      {
         services = serviceList
            .Where(x => namespaceSelector.Contains(x.Metadata.NamespaceProperty))
            .ToList();
         _logger.LogInformation($"{services.Count} services were filtered by namespace.");
      }

      var labelSelector = scrapeConfig.LabelSelector;
      if (labelSelector.Any())
      {
         services = services
            .Where(x => x.Metadata.Labels is not null && x.Metadata.Labels.Intersect(labelSelector).Any())
            .ToList();
         _logger.LogInformation($"{services.Count} services were filtered by labels.");
      }

      return services;
   }

   /// <summary>
   /// Uses the first address in the node's list whose type is ExternalIP or InternalIP, in list
   /// order, so an InternalIP listed first is chosen. Nodes with neither type are skipped without a
   /// log entry.
   /// </summary>
   private async Task ProcessNodes(IEnumerable<V1Node> nodes, ScrapeConfig scrapeConfig, string streamKey,
      long userspaceId, CancellationToken cancellationToken)
   {
      foreach (var node in nodes)
      {
         var address = node.Status.Addresses.FirstOrDefault(x => x.Type == "ExternalIP" || x.Type == "InternalIP");
         if (address is not null)
         {
            _logger.LogInformation(
               $"Getting node metrics for {node.Metadata.Name} {scrapeConfig.Scheme}://{address.Address}/{scrapeConfig.MetricsPath}...");
            var metricsString = await _k8SHttpService.GetMetrics(scrapeConfig, address.Address, Constants.DefaultKubeletApiPort, cancellationToken);

            if (metricsString is null) continue;

            var writeRequest = _metricProcessor.Process(metricsString, address.Address, Constants.DefaultKubeletApiPort, nodeName: node.Metadata.Name,
               jobName: scrapeConfig.JobName, customlabels: scrapeConfig.CustomLabels);
            var metricsCount = writeRequest.Timeseries.Count;
            if (metricsCount == 0) continue;

            _logger.LogInformation(
               $"{metricsCount} metrics were getting from node: {node.Metadata.Name} {scrapeConfig.Scheme}://{address.Address}/{scrapeConfig.MetricsPath}.");
            await PushMetrics(writeRequest, streamKey, userspaceId);
         }
      }
   }

   /// <summary>
   /// Sends one request when the series count is at most the batch size. Otherwise it splits the
   /// series into consecutive slices, each sent in a new WriteRequest one after another. For
   /// example, 2500 series with a batch size of 1000 give steps = ceil(2.5) = 3 and batches of
   /// 1000, 1000 and 500.
   /// </summary>
   private async Task PushMetrics(WriteRequest writeRequest, string streamKey, long userspaceId)
   {
      var metricsCount = writeRequest.Timeseries.Count;
      _logger.LogInformation("Pushing metrics...");

      if (metricsCount <= _maxSamplesPerSend)
      {
         await _metricsDataCollectorApiHttpService.PushMetrics(streamKey, userspaceId, writeRequest);
      }
      else
      {
         _logger.LogInformation($"Metrics will be handled in batches of {_maxSamplesPerSend} elements.");
         var steps = (int) Math.Ceiling((double) metricsCount / _maxSamplesPerSend);
         for (var step = 0; step < steps; step++)
         {
            var batchWriteRequest = new WriteRequest();
            batchWriteRequest
               .Timeseries
               .AddRange(writeRequest
                         .Timeseries
                         .Skip(step * _maxSamplesPerSend)
                         .Take(_maxSamplesPerSend));
            _logger.LogInformation($"Handling {batchWriteRequest.Timeseries.Count} metrics for step: {step + 1}.");
            await _metricsDataCollectorApiHttpService.PushMetrics(streamKey, userspaceId, batchWriteRequest);
         }
      }

      _logger.LogInformation("Pushing metrics is finished.");
   }

   /// <summary>
   /// An empty node list is logged and returned as a new empty list; otherwise the items are copied
   /// into a list.
   /// </summary>
   private async Task<List<V1Node>> DiscoverNodes(Config config, string streamKey, long userspaceId,
      CancellationToken cancellationToken)
   {
      _logger.LogInformation("Discovering K8s nodes...");

      var nodes = (await _k8SHttpService.GetNodeList(config, cancellationToken)).Items;
      if (!nodes.Any())
      {
         _logger.LogInformation("Node-type targets were not detected.");
         return new List<V1Node>();
      }

      _logger.LogInformation($"{nodes.Count} nodes were discovered.");
      return nodes.ToList();
   }

   /// <summary>
   /// Same pattern as DiscoverNodes, applied to the cluster's services.
   /// </summary>
   private async Task<List<V1Service>> DiscoverServices(Config config, string streamKey, long userspaceId,
      CancellationToken cancellationToken)
   {
      _logger.LogInformation("Discovering K8s services...");
      var services = (await _k8SHttpService.GetServiceList(config, cancellationToken)).Items;
      if (!services.Any())
      {
         _logger.LogInformation("Service-type targets were not detected.");
         return new List<V1Service>();
      }

      _logger.LogInformation($"{services.Count} services were discovered.");
      return services.ToList();
   }

   /// <summary>
   /// Same pattern as DiscoverNodes, applied to the cluster's endpoints objects.
   /// </summary>
   private async Task<List<V1Endpoints>> DiscoverEndpoints(Config config, string streamKey, long userspaceId,
      CancellationToken cancellationToken)
   {
      _logger.LogInformation("Discovering K8s endpoints...");
      var endpoints = (await _k8SHttpService.GetEndpointsList(config, cancellationToken)).Items;
      if (!endpoints.Any())
      {
         _logger.LogInformation("Endpoint-type targets were not detected.");
         return new List<V1Endpoints>();
      }

      _logger.LogInformation($"{endpoints.Count} endpoints were discovered.");
      return endpoints.ToList();
   }
}
