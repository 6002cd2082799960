/*
 * Registers the plug-in's services so that a caller can resolve IPluginTaskStrategy from the
 * container. Settings are bound from the configuration passed in, and an HTTP client factory is
 * added for the HTTP services to draw on.
 */
using Agent.Plugins.K8sMetricsDataFlow.HttpServices;
using Agent.Plugins.K8sMetricsDataFlow.HttpServices.Implementation;
using Agent.Plugins.K8sMetricsDataFlow.Models;
using Agent.Plugins.K8sMetricsDataFlow.Services;
using Agent.Plugins.K8sMetricsDataFlow.Services.Implementation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions;

namespace Agent.Plugins.K8sMetricsDataFlow;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the plug-in's services and binds <see cref="Settings"/> from the configuration.
    /// Logging is left to the caller.
    /// </summary>
    public static IServiceCollection AddK8sMetricsDataFlowPlugin(this IServiceCollection services,
        IConfiguration configuration)
    {
        // Binds from the root of the configuration rather than from a section, so top-level keys
        // bind directly. The tests pass BaseUri this way, and the example passes --BaseUri on the
        // command line.
        services.Configure<Settings>(configuration);
        services.AddHttpClient();
        // Every registration is transient, so each resolution builds new instances rather than
        // sharing them.
        services.AddTransient<IK8sHttpService, K8sHttpService>();
        services.AddTransient<IMetricsDataCollectorApiHttpService, MetricsDataCollectorApiHttpService>();
        services.AddTransient<IMetricProcessor, MetricProcessor>();
        services.AddTransient<IPluginTaskStrategy, PluginTaskStrategy>();
        return services;
    }
}
