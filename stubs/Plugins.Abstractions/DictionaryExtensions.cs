// Stand-in for the agent's plug-in abstractions library: binds a task's variables to a
// typed object by a JSON round trip with case-insensitive names.
using System.Text.Json;

namespace Monq.Plugins.Abstractions.Extensions;

public static class DictionaryExtensions
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static T ToObject<T>(this IDictionary<string, object> variables)
        => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(variables), Options)!;
}
