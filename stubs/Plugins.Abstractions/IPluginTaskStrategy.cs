// Stand-in for the agent's plug-in abstractions library, which no registry serves:
// the strategy contract that the agent calls for each task.
namespace Monq.Plugins.Abstractions;

public interface IPluginTaskStrategy
{
    Task<IDictionary<string, object>> Run(
        IDictionary<string, object> variables, IEnumerable<string> securedVariables, CancellationToken cancellationToken);
}
