// Does the agent's part and no more: wires the plug-in, reads one task's variables from the JSON
// file named on the command line and runs the task once.
// Usage: dotnet run --project example -- --BaseUri=http://127.0.0.1:5080 example/variables.json
using System.Text.Json;
using Agent.Plugins.K8sMetricsDataFlow;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;

var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
using var provider = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole())
    .AddK8sMetricsDataFlowPlugin(configuration)
    .BuildServiceProvider();

var variablesFile = args.Single(arg => !arg.StartsWith("--"));
var variables = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(variablesFile))!;
await provider.GetRequiredService<IPluginTaskStrategy>().Run(variables, Array.Empty<string>(), CancellationToken.None);
