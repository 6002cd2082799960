// Stand-in for the agent's plug-in abstractions library: thrown when a task's variables
// do not configure the plug-in.
namespace Monq.Plugins.Abstractions.Exceptions;

public class PluginNotConfiguredException : Exception
{
    public PluginNotConfiguredException(string? message) : base(message)
    {
    }
}
