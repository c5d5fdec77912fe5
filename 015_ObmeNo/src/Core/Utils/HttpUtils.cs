using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ObmeNo.Configuration;
using Newtonsoft.Json;
using Serilog;

namespace ObmeNo.Core.Utils;

public class postBasicAuthBody
{
    public required string client_id { get; set; }
    public required string client_secret { get; set; }
}
public static class HttpUtils
{
    /// <summary>
    /// Query and form keys matched case-insensitively against this set have their values masked in
    /// logs.
    /// </summary>
    private static readonly HashSet<string> SensitiveKeyNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "password", "pwd", "pass", "secret", "token", "apikey",
            "api_key", "clientsecret", "client_secret", "credential",
            "auth", "access_token", "refresh_token"
        };

    [Obsolete("Use GetRequest overload with HttpClientConfiguration parameter for consistent security settings")]
    public static async Task<HttpResponseMessage> GetRequest(string endpoint, ILogger? logger = null, params string[] queryStringParams)
    {
        // Parameters are joined as given, so each must already be "key=value" and URL-encoded by
        // the caller.
        var uriBuilder = new UriBuilder(endpoint)
        {
            Query = string.Join("&", queryStringParams)
        };

        var uri = uriBuilder.Uri;
        // Values are masked only by key name; sensitive values under other keys appear in the log.
        if (logger != null) logger.Verbose("Request URL: {uri}", RedactUriQueryByKeyName(uri));

        // A new handler and client per call means no connection reuse between requests.
        using var handler = new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            }
        };

        using var httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(2)
        };

        // The response is returned after the client is disposed; content is buffered by GetAsync
        // by default, so it stays readable.
        return await httpClient.GetAsync(uri);
    }

    public static async Task<HttpResponseMessage> PostRequestBearer(string endpoint, StringContent content, string bearerToken, Dictionary<string, string>? customHeaders, params string[] queryStringParams)
    {
        var uriBuilder = new UriBuilder(endpoint)
        {
            Query = string.Join("&", queryStringParams)
        };

        var uri = uriBuilder.Uri;

        using var handler = new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            }
        };

        using var httpClient = new HttpClient(handler);

        // An empty token still produces a "Bearer" header; only null skips it.
        if (bearerToken != null)
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

        if (customHeaders != null && customHeaders.Any())
        {
            foreach (var header in customHeaders)
            {
                // Add validates header names and throws on restricted or malformed ones.
                httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }

        return await httpClient.PostAsync(uri, content);
    }

    public static async Task<HttpResponseMessage> GetRequestBearer(string endpoint, string bearerToken, Dictionary<string, string>? customHeaders, params string[] queryStringParams)
    {
        var uriBuilder = new UriBuilder(endpoint)
        {
            Query = string.Join("&", queryStringParams)
        };

        var uri = uriBuilder.Uri;

        using var handler = new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            }
        };

        using var httpClient = new HttpClient(handler);

        if (bearerToken != null)
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

        if (customHeaders != null && customHeaders.Any())
        {
            foreach (var header in customHeaders)
            {
                httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }

        return await httpClient.GetAsync(uri);
    }

    public static async Task<HttpResponseMessage> GetTokenWithBasicAuth(Uri url, string user, string pass)
    {
        // The incoming password is expected in encrypted form and is decrypted before it is sent.
        pass = PasswordUtils.Decrypt(pass);

        using var handler = new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            }
        };

        using var httpClient = new HttpClient(handler);

        postBasicAuthBody body = new postBasicAuthBody
        {
            client_id = user,
            client_secret = pass
        };

        string serializedBody = JsonConvert.SerializeObject(body);
        var newBody = new StringContent(serializedBody, Encoding.UTF8, "application/json");

        // Credentials travel in the JSON body as client_id and client_secret, not in an
        // Authorization header.
        return await httpClient.PostAsync(url, newBody);
    }

    public static AuthenticationHeaderValue BasicAuthHeader(string username, string password)
    {
        // ASCII encoding turns any non-ASCII character in the credentials into "?".
        var authValue = System.Text.Encoding.ASCII.GetBytes(username + ":" + password);
        string headerValue = Convert.ToBase64String(authValue);
        return new AuthenticationHeaderValue("Basic", headerValue);
    }

    /// <summary>
    /// Sends an HTTP request and deserializes the JSON response to the specified type.
    /// </summary>
    /// <typeparam name="T">Type to deserialize response to.</typeparam>
    /// <param name="log">Logger instance.</param>
    /// <param name="client">HttpClient to use for the request.</param>
    /// <param name="request">HTTP request message.</param>
    /// <param name="jsonOptions">Optional JSON serialization options.</param>
    /// <param name="redactValues">Optional values to redact from log output (e.g., passwords, secrets).</param>
    /// <returns>Deserialized response object.</returns>
    public static async Task<T?> FromRequestedJson<T>(ILogger log, HttpClient client, HttpRequestMessage request, JsonSerializerOptions? jsonOptions = null, IEnumerable<string>? redactValues = null)
    {
        string contents;
        // The body is read for logging before sending; it must be buffered or re-readable for
        // SendAsync to still send it.
        if (request.Content == null)
        {
            contents = "(none)";
        }
        else
        {
            var body = await request.Content.ReadAsStringAsync();
            var isForm = request.Content.Headers.ContentType?.MediaType == "application/x-www-form-urlencoded";
            // Form bodies are masked by key name first, then by explicit values; other bodies are
            // masked only by explicit values.
            contents = RedactValues(isForm ? RedactSensitiveFormUrlEncodedBody(body) : body, redactValues);
        }

        log.Verbose("Sending {Method} request to {Uri} with {HeaderCount} headers and content: {@Content}", request.Method, RedactValues(RedactUriQueryByKeyName(request.RequestUri), redactValues), request.Headers.Count(), contents);

        var response = await client.SendAsync(request);
        try
        {
            // Non-success status is logged and rethrown, so callers never receive a failed
            // response here.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            log.Error(ex, "Request failed");
            throw;
        }

        var responseContents = await response.Content.ReadAsStringAsync();
        try
        {
            // Deserialization uses System.Text.Json, while request bodies elsewhere in this class
            // use Newtonsoft.Json.
            return System.Text.Json.JsonSerializer.Deserialize<T>(responseContents, jsonOptions);
        }
        catch (Exception ex)
        {
            log.Error(ex, "Failed to parse JSON as {Type}", typeof(T).ToString());
            throw;
        }
    }

    /// <summary>
    /// Creates an HttpClient with secure TLS configuration.
    /// </summary>
    /// <param name="config">HTTP client configuration.</param>
    /// <param name="logger">Optional logger for TLS configuration diagnostics.</param>
    /// <returns>HttpClient instance with configured TLS settings.</returns>
    private static HttpClient CreateSecureHttpClient(HttpClientConfiguration config, ILogger? logger = null)
    {
        return HttpClientBuilder.CreateClient(config, logger);
    }

    /// <summary>
    /// Each value is masked both raw and URL-escaped, since it may appear either way in a URL or
    /// form body.
    /// </summary>
    private static string RedactValues(string input, IEnumerable<string>? sensitiveValues)
    {
        if (sensitiveValues == null) return input;

        foreach (var value in sensitiveValues)
        {
            // Skipping empty values avoids a Replace call with an empty search string, which
            // throws.
            if (string.IsNullOrEmpty(value)) continue;
            input = input.Replace(value, "[REDACTED]");

            var escaped = Uri.EscapeDataString(value);
            if (escaped != value)
                input = input.Replace(escaped, "[REDACTED]");
        }

        return input;
    }

    private static string RedactKeyValuePairByKeyName(string pair)
    {
        var idx = pair.IndexOf('=');
        if (idx < 0) return pair;

        // Keys are compared as written; a URL-encoded key name will not match the set.
        var key = pair[..idx];
        return SensitiveKeyNames.Contains(key) ? $"{key}=[REDACTED]" : pair;
    }

    private static IEnumerable<string> RedactSensitiveQueryParams(IEnumerable<string> queryStringParams) =>
        queryStringParams.Select(RedactKeyValuePairByKeyName);

    private static string RedactSensitiveFormUrlEncodedBody(string body)
        => string.Join("&", body.Split('&').Select(RedactKeyValuePairByKeyName));

    private static string RedactUriQueryByKeyName(Uri? uri)
    {
        if (uri == null) return "(none)";
        // Relative URIs cannot be rebuilt with UriBuilder, so they are returned unmasked.
        if (!uri.IsAbsoluteUri || string.IsNullOrEmpty(uri.Query)) return uri.ToString();

        var redactedQuery = string.Join("&",
            uri.Query.TrimStart('?').Split('&').Select(RedactKeyValuePairByKeyName));

        return new UriBuilder(uri) { Query = redactedQuery }.Uri.ToString();
    }

    /// <summary>
    /// Secure version of GetRequest using configuration-based TLS settings.
    /// </summary>
    /// <param name="config">HTTP client configuration specifying TLS versions, timeouts, and behavior.</param>
    /// <param name="endpoint">Target endpoint URL.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <param name="queryStringParams">Query string parameters to append to the URL.</param>
    /// <param name="redactValues">Optional values to redact from log output.</param>
    /// <returns>HTTP response message.</returns>
    public static async Task<HttpResponseMessage> GetRequestSecure(HttpClientConfiguration config, string endpoint, ILogger? logger = null, string[]? queryStringParams = null, IEnumerable<string>? redactValues = null)
    {
        // Lets the parameter be omitted, unlike the params overloads.
        queryStringParams ??= [];
        var uriBuilder = new UriBuilder(endpoint)
        {
            Query = string.Join("&", queryStringParams)
        };

        var uri = uriBuilder.Uri;
        // The logged URL is rebuilt separately so the real request keeps its unmasked parameters.
        var redactedEndpoint = new UriBuilder(endpoint) { Query = string.Join("&", RedactSensitiveQueryParams(queryStringParams)) }.Uri.ToString();
        logger?.Verbose("Request URL: {uri}", RedactValues(redactedEndpoint, redactValues));

        using var httpClient = CreateSecureHttpClient(config, logger);
        return await httpClient.GetAsync(uri);
    }

    /// <summary>
    /// Secure version of PostRequestBearer using configuration-based TLS settings.
    /// </summary>
    /// <param name="config">HTTP client configuration specifying TLS versions, timeouts, and behavior.</param>
    /// <param name="endpoint">Target endpoint URL.</param>
    /// <param name="content">Request content to send.</param>
    /// <param name="bearerToken">Optional Bearer token for authentication.</param>
    /// <param name="customHeaders">Optional custom headers to add to the request.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <param name="queryStringParams">Query string parameters to append to the URL.</param>
    /// <returns>HTTP response message.</returns>
    public static async Task<HttpResponseMessage> PostRequestBearerSecure(HttpClientConfiguration config, string endpoint, StringContent content, string? bearerToken, Dictionary<string, string>? customHeaders, ILogger? logger = null, params string[] queryStringParams)
    {
        // No request URL is logged here, so token or query values never reach the log from this
        // method.
        var uriBuilder = new UriBuilder(endpoint)
        {
            Query = string.Join("&", queryStringParams)
        };

        var uri = uriBuilder.Uri;

        // Uses the configured handler, so the configured TLS skip and timeouts apply.
        using var httpClient = CreateSecureHttpClient(config, logger);

        if (bearerToken != null)
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

        if (customHeaders != null)
        {
            foreach (var header in customHeaders)
            {
                httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }

        return await httpClient.PostAsync(uri, content);
    }

    /// <summary>
    /// Secure version of GetRequestBearer using configuration-based TLS settings.
    /// </summary>
    /// <param name="config">HTTP client configuration specifying TLS versions, timeouts, and behavior.</param>
    /// <param name="endpoint">Target endpoint URL.</param>
    /// <param name="bearerToken">Optional Bearer token for authentication.</param>
    /// <param name="customHeaders">Optional custom headers to add to the request.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <param name="queryStringParams">Query string parameters to append to the URL.</param>
    /// <returns>HTTP response message.</returns>
    public static async Task<HttpResponseMessage> GetRequestBearerSecure(HttpClientConfiguration config, string endpoint, string? bearerToken, Dictionary<string, string>? customHeaders, ILogger? logger = null, params string[] queryStringParams)
    {
        var uriBuilder = new UriBuilder(endpoint)
        {
            Query = string.Join("&", queryStringParams)
        };

        var uri = uriBuilder.Uri;

        using var httpClient = CreateSecureHttpClient(config, logger);

        if (bearerToken != null)
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

        if (customHeaders != null)
        {
            foreach (var header in customHeaders)
            {
                httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }

        return await httpClient.GetAsync(uri);
    }

    /// <summary>
    /// Secure version of GetTokenWithBasicAuth using configuration-based TLS settings.
    /// </summary>
    /// <param name="config">HTTP client configuration specifying TLS versions, timeouts, and behavior.</param>
    /// <param name="url">Target endpoint URL.</param>
    /// <param name="user">Username for basic authentication.</param>
    /// <param name="pass">Password for basic authentication.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <returns>HTTP response message.</returns>
    public static async Task<HttpResponseMessage> GetTokenWithBasicAuthSecure(HttpClientConfiguration config, Uri url, string user, string pass, ILogger? logger = null)
    {
        // Same encrypted-password contract as GetTokenWithBasicAuth.
        pass = PasswordUtils.Decrypt(pass);

        using var httpClient = CreateSecureHttpClient(config, logger);

        postBasicAuthBody body = new()
        {
            client_id = user,
            client_secret = pass
        };

        string serializedBody = JsonConvert.SerializeObject(body);
        var newBody = new StringContent(serializedBody, Encoding.UTF8, "application/json");

        return await httpClient.PostAsync(url, newBody);
    }
}
