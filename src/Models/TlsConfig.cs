/*
 * TLS options for building handlers: either skip verification or trust the CA read from CaFile.
 */
namespace Agent.Plugins.K8sMetricsDataFlow.Models;

public class TlsConfig
{
    public bool InsecureSkipVerify { get; set; }

    public string CaFile { get; set; } = string.Empty;
}
