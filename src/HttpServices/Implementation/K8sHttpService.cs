/*
 * Talks HTTP to the Kubernetes API and to scrape targets, and builds a fresh HttpClient for every
 * call. Each public method gets a handler from ConfigureHttpClientHandler with TLS, redirect and
 * proxy settings, then sets the base address, JSON headers and timeout, and lets AddAuthorization
 * attach a bearer or basic credential. The three list methods throw on a non-success status and
 * deserialize the JSON into Kubernetes list models, or into empty lists when the body deserializes
 * to null. GetMetrics instead logs failures and returns null. The only shared state is the logger
 * and the serializer options, both set once in the constructor.
 */
using Agent.Plugins.K8sMetricsDataFlow.Configuration;
using Agent.Plugins.K8sMetricsDataFlow.Models;
using k8s.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Agent.Plugins.K8sMetricsDataFlow.HttpServices.Implementation;

public class K8sHttpService : IK8sHttpService
{
    private readonly ILogger<K8sHttpService> _logger;
    /// <summary>
    /// Case-insensitive matching lets camelCase API JSON bind to the PascalCase model properties.
    /// The indent, encoder and null-ignore options only affect serialization, and this class never
    /// serializes.
    /// </summary>
    private readonly JsonSerializerOptions _serializerOptions;

    public K8sHttpService(ILogger<K8sHttpService> logger) 
    {
        _logger = logger;
        _serializerOptions = new JsonSerializerOptions()
        {
            WriteIndented = true, PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin),
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }

    public async Task<V1NodeList> GetNodeList(Config config, CancellationToken cancellationToken)
    {
        // Passing true makes the client dispose the handler, so each handler lives only as long as
        // this using-scoped client.
        using var client = new HttpClient(ConfigureHttpClientHandler(config.TlsConfig, config.FollowRedirects, config.Proxy), true);

        client.BaseAddress = new Uri($"{config.ApiUri}:{config.ApiPort}");
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
        // The timeout is in seconds. A value of 0 gives TimeSpan.Zero, which the
        // HttpClient.Timeout setter rejects with an exception.
        client.Timeout = TimeSpan.FromSeconds(config.Timeout);

        AddAuthorization(client, config.Authorization, config.BasicAuth);

        if (config.EnableHttp2)
        {
            // Only the request version changes and DefaultVersionPolicy stays at
            // RequestVersionOrLower, so the connection can still settle on HTTP/1.1.
            client.DefaultRequestVersion = HttpVersion.Version20;
        }

        using var response = await client.GetAsync("api/v1/nodes", cancellationToken);
        // A non-success status throws HttpRequestException to the caller, unlike GetMetrics, which
        // swallows errors.
        response.EnsureSuccessStatusCode();
        var nodesData = await response.Content.ReadAsStringAsync(cancellationToken);

        // A JSON body of null deserializes to null, and the fallback turns that into an empty
        // list, so this method never returns null.
        return JsonSerializer.Deserialize<V1NodeList>(nodesData, _serializerOptions) 
                ?? new V1NodeList();
    }

    /// <summary>
    /// Follows the same steps as GetNodeList, against the cluster-wide service listing.
    /// </summary>
    public async Task<V1ServiceList> GetServiceList(Config config, CancellationToken cancellationToken)
    {
        using var client = new HttpClient(ConfigureHttpClientHandler(config.TlsConfig, config.FollowRedirects, config.Proxy), true);

        client.BaseAddress = new Uri($"{config.ApiUri}:{config.ApiPort}");
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
        client.Timeout = TimeSpan.FromSeconds(config.Timeout);

        AddAuthorization(client, config.Authorization, config.BasicAuth);

        if (config.EnableHttp2)
        {
            client.DefaultRequestVersion = HttpVersion.Version20;
        }

        using var response = await client.GetAsync("api/v1/services", cancellationToken);
        response.EnsureSuccessStatusCode();
        var serviceData = await response.Content.ReadAsStringAsync(cancellationToken);

        return JsonSerializer.Deserialize<V1ServiceList>(serviceData, _serializerOptions)
                   ?? new V1ServiceList();
    }

    /// <summary>
    /// Follows the same steps as GetNodeList, against the cluster-wide endpoints listing.
    /// </summary>
    public async Task<V1EndpointsList> GetEndpointsList(Config config, CancellationToken cancellationToken)
    {
        using var client = new HttpClient(ConfigureHttpClientHandler(config.TlsConfig, config.FollowRedirects, config.Proxy), true);

        client.BaseAddress = new Uri($"{config.ApiUri}:{config.ApiPort}");
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
        client.Timeout = TimeSpan.FromSeconds(config.Timeout);

        AddAuthorization(client, config.Authorization, config.BasicAuth);

        if (config.EnableHttp2)
        {
            client.DefaultRequestVersion = HttpVersion.Version20;
        }

        using var response = await client.GetAsync("api/v1/endpoints", cancellationToken);
        response.EnsureSuccessStatusCode();
        var endpointsData = await response.Content.ReadAsStringAsync(cancellationToken);

        return JsonSerializer.Deserialize<V1EndpointsList>(endpointsData, _serializerOptions)
                   ?? new V1EndpointsList();
    }

    public async Task<string?> GetMetrics(ScrapeConfig config, string baseAddress, int port, CancellationToken cancellationToken)
    {
        using var client = new HttpClient(ConfigureHttpClientHandler(config.TlsConfig, config.FollowRedirects, config.Proxy), true);

        client.BaseAddress = new Uri($"{config.Scheme}://{baseAddress}:{port}");
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
        // A null Timeout falls back to DefaultMetricEndpointsTimeoutSeconds, which is 10 seconds.
        client.Timeout = TimeSpan.FromSeconds(config.Timeout ?? Constants.DefaultMetricEndpointsTimeoutSeconds);

        AddAuthorization(client, config.Authorization, config.BasicAuth);

        if (config.EnableHttp2)
        {
            client.DefaultRequestVersion = HttpVersion.Version20;
        }

        try
        {
            using var response = await client.GetAsync(config.MetricsPath, cancellationToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient timeouts, connection errors and non-success statuses are all logged at
            // information level and end in a null return. When the caller's token is cancelled,
            // the filter lets the exception propagate instead.
            _logger.LogInformation($"Exception while request {client.BaseAddress}. {ex.Message}");
        }

        return default;
    }

    /// <summary>
    /// Builds a new handler on each call. A null allowAutoRedirect keeps HttpClientHandler's own
    /// default, which follows redirects.
    /// </summary>
    private HttpClientHandler ConfigureHttpClientHandler(TlsConfig tlsConfig, bool? allowAutoRedirect = default, ProxyModel? proxy = default)
    {
        var handler = new HttpClientHandler();

        if (allowAutoRedirect != null)
        {
            handler.AllowAutoRedirect = allowAutoRedirect.Value;
        }

        if (tlsConfig.InsecureSkipVerify)
        {
            // This callback returns true, so every server certificate passes validation.
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) => true;
        }
        else
        {
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            // Restricts the handshake to TLS 1.2.
            handler.SslProtocols = SslProtocols.Tls12;
            try
            {
                // If CaFile is empty, missing or unreadable, the constructor throws and the
                // exception is logged. No custom callback is then set, so the platform's default
                // certificate validation applies.
                var caCertificate = new X509Certificate2(tlsConfig.CaFile);
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
                {
                    // Any error other than a chain error, such as a name mismatch or a missing
                    // certificate, rejects the connection outright. A chain error on its own is
                    // rechecked against the configured CA.
                    if (cert is null || chain is null || (sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
                    // CustomRootTrust makes chain.Build accept only roots in CustomTrustStore, so
                    // the server's chain must end at caCertificate.
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.Add(caCertificate);
                    return chain.Build(cert);
                };
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Exception while adding ssl certificate: " + ex.Message);
            }
        }

        if (proxy != null)
        {
            // Bypass-on-local is false, so local addresses also go through the proxy unless
            // Bypasslist matches them. A null Credentials still yields a NetworkCredential, built
            // from null user and password.
            handler.Proxy = new WebProxy(proxy.Address, false, proxy.Bypasslist, 
                new NetworkCredential(proxy.Credentials?.Username, proxy.Credentials?.Password));
        }

        return handler;
    }

    /// <summary>
    /// Bearer settings take precedence. When a bearer model is present, the method sets a bearer
    /// header and returns, even if the token ends up empty, and it ignores the basic credentials.
    /// Basic auth applies only when both the username and the password are non-empty. Otherwise no
    /// Authorization header is sent.
    /// </summary>
    private void AddAuthorization(HttpClient client, BearerTokenAuthModel? bearerTokenAuth, BasicAuthModel? basicAuth)
    {
        if (bearerTokenAuth != null)
        {
            var token = string.Empty;
            if (!string.IsNullOrEmpty(bearerTokenAuth.BearerToken))
            {
                token = bearerTokenAuth.BearerToken;
            }

            // A readable token file overrides the inline BearerToken. If reading the file throws,
            // the token chosen before the read is kept.
            var tokenFile = bearerTokenAuth.BearerTokenFile;
            if (tokenFile != null && File.Exists(tokenFile))
            {
                try
                {
                    token = File.ReadAllText(tokenFile);
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Exception while reading token from a file. " + ex.Message);
                }
            }

            AddBearerTokenAuthorization(client, token);
            return;
        }

        if (basicAuth != null && !string.IsNullOrEmpty(basicAuth.Username) && !string.IsNullOrEmpty(basicAuth.Password))
        {
            AddBasicAuthorization(client, basicAuth.Username, basicAuth.Password);
            return;
        }
    }

    private static void AddBearerTokenAuthorization(HttpClient client, string token)
        => client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

    /// <summary>
    /// Encodes "login:password" as UTF-8 and then Base64. For example, "a" and "b" give "a:b",
    /// which becomes "YTpi".
    /// </summary>
    private static void AddBasicAuthorization(HttpClient client, string login, string password)
        => client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)));
}
