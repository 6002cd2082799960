/*
 * Converts a Prometheus text-format scrape body into a WriteRequest. Each line is parsed on its
 * own, and each metric line becomes a separate TimeSeries holding its name, its own labels, the
 * target labels passed in and a single sample. Non-metric lines, and lines the parser rejects, add
 * nothing.
 */
using Fennel.CSharp;
using PrometheusGrpc;
using static Agent.Plugins.K8sMetricsDataFlow.Configuration.Constants;

namespace Agent.Plugins.K8sMetricsDataFlow.Services.Implementation;

public class MetricProcessor : IMetricProcessor
{
   public WriteRequest Process(in string value, string? ipAddress = null, int? port = null, string? endpointName = null,
      string? nodeName = null,
      string? jobName = null, string? namespaceName = null, IDictionary<string, string>? customlabels = null)
   {
      // Taken once per call, so every sample without its own timestamp in one body gets the same
      // millisecond value.
      var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      var writeRequest = new WriteRequest();

      var lines = value.Split('\n');
      foreach (var line in lines)
      {
         ILine? parsedLine;
         try
         {
            // A parser exception drops only this line; the rest of the body is still converted.
            parsedLine = Fennel.CSharp.Prometheus.ParseLine(line);
         }
         catch (Exception)
         {
            continue;
         }

         if (parsedLine.IsMetric)
         {
            if (parsedLine is Metric metric)
            {
               var ts = new TimeSeries();
               ts.Labels.Add(new Label {Name = "__name__", Value = metric.MetricName});
               ts.Labels.AddRange(metric.Labels.Select(x => new Label {Name = x.Key, Value = x.Value}));
               if (!string.IsNullOrEmpty(ipAddress) && port is not null)
                  ts.Labels.Add(new Label {Name = MetricsRequestLabels.InstanceLabelName, Value = $"{ipAddress}:{port}"});

               if (!string.IsNullOrEmpty(endpointName))
               {
                  ts.Labels.Add(new Label {Name = MetricsRequestLabels.EndpointLabelName, Value = endpointName});
               }

               if (!string.IsNullOrEmpty(nodeName))
               {
                  ts.Labels.Add(new Label {Name = MetricsRequestLabels.NodeLabelName, Value = nodeName});
               }

               if (!string.IsNullOrEmpty(namespaceName))
               {
                  ts.Labels.Add(new Label {Name = MetricsRequestLabels.NamespaceLabelName, Value = namespaceName});
               }

               if (!string.IsNullOrEmpty(jobName))
               {
                  ts.Labels.Add(new Label {Name = MetricsRequestLabels.JobLabelName, Value = jobName});
               }

               if (customlabels is not null)
               {
                  ts.Labels.AddRange(customlabels.Select(x => new Label {Name = x.Key, Value = x.Value}));
               }

               // A missing metric value is sent as 0 rather than dropping the series.
               ts.Samples.Add(new Sample
               {
                  Timestamp = metric.Timestamp?.ToUnixTimeMilliseconds() ?? timestamp, Value = metric.MetricValue.GetValueOrDefault()
               });
               writeRequest.Timeseries.Add(ts);
            }
         }
      }

      // Output with no parsable metric lines gives an empty request, which callers skip.
      return writeRequest;
   }
}
