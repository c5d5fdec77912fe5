/*
 * Calls two HTTP services using a per-agent bearer credential: a coach service that returns
 * upgrade authority and agent configuration, and a catalog service that handles upgrade requests
 * and paged compatibility queries. Every call goes through SendAsync. It checks the credential,
 * sends the request and rejects any non-success status. It then lets the caller inspect the
 * response headers, reads at most 1 MiB of body and decodes it, then zeroes the buffered bytes.
 * QueryAsync uses that header hook to read and validate the next-page cursor. The client owns its
 * HttpClient and disposes it.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;
using ObmeNo.Models.AppConnect;
using Newtonsoft.Json;

namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed record LabBootstrap(string AgentId, string CloudConfigurationRevision, string ConfigurationRevision, ConnectorPackageArtifact Artifact, LabDownload Download);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
internal sealed record LabCompatible(string PackageId, string Version);

internal sealed class ConnectorLabCatalogClient(HttpClient http, Uri catalog, Uri coach) : IDisposable
{
    private readonly HttpClient httpClient = http;
    private readonly Uri catalogUri = catalog, coachUri = coach;
    internal static readonly JsonSerializerOptions Wire = ConnectorReleaseSetJson.CreateSerializerOptions(),
        ArtifactWire = ConnectorManifestSchema.CreateSerializerOptions();
    /// <summary>
    /// The stager shares this client's HttpClient, so it stops working once Dispose runs.
    /// </summary>
    internal ConnectorArtifactStager CreateStager() => new(httpClient, null);
    public void Dispose() => httpClient.Dispose();
    /// <summary>
    /// Redirects are not followed, so a 3xx response reaches SendAsync as a non-success status and
    /// throws.
    /// </summary>
    internal static HttpClient CreateHttpClient() => new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false })
    { Timeout = TimeSpan.FromMinutes(5) };
    public Task<LabAuthority> AuthorityAsync(string credential, CancellationToken token) =>
        SendAsync<LabAuthority>(new HttpRequestMessage(HttpMethod.Get, new Uri(coachUri, "/u/agent/upgrade-authorization")), credential, Wire, token);
    public Task<AgentDto> ConfigurationAsync(string credential, CancellationToken token) =>
        SendAsync<AgentDto>(new HttpRequestMessage(HttpMethod.Get, new Uri(coachUri, "/u/agent/info")), credential, Wire,
            token, static b => JsonConvert.DeserializeObject<AgentDto>(Encoding.UTF8.GetString(b.Span))
                ?? throw new InvalidDataException("Agent configuration is missing."));
    public Task<T> RequestAsync<T>(string endpoint, LabCatalogRequest request, string credential, CancellationToken token)
    {
        // Bootstrap responses are read with the manifest schema options, but the request body is
        // always serialized with Wire.
        var options = endpoint == "bootstrap" ? ArtifactWire : Wire;
        return SendAsync<T>(new HttpRequestMessage(HttpMethod.Post, new Uri(catalogUri, "/upgrades/v1/" + endpoint))
        { Content = JsonContent.Create(request, options: Wire) }, credential, options, token);
    }
    public async Task<LabCatalogPage> QueryAsync(LabCatalogRequest request, string credential, CancellationToken token)
    {
        // Stays null when the response has no cursor header, which marks the last page.
        string? next = null;
        var projections = await SendAsync<LabCompatible[]>(new HttpRequestMessage(HttpMethod.Post, new Uri(catalogUri, "/upgrades/v1/catalog"))
        { Content = JsonContent.Create(request, options: Wire) }, credential, Wire, token, inspect: response =>
        {
            if (!response.Headers.TryGetValues("X-GW-Catalog-Next-Cursor", out var values))
                return;
            var fields = values.ToArray();
            // A cursor is rejected if the request names a target version, if the header is
            // repeated, if it is longer than 128 characters, or if it fails to parse as a semantic
            // version.
            if (request.TargetVersion is not null || fields.Length != 1 || fields[0].Length > 128
                || !ConnectorSemanticVersion.TryParse(fields[0], out var parsed))
                throw new InvalidDataException("Catalog cursor is invalid.");
            if (request.BeforeVersion is { } before)
            {
                if (!ConnectorSemanticVersion.TryParse(before, out var beforeVersion))
                    throw new InvalidDataException("Catalog cursor is invalid.");
                var order = parsed.CompareTo(beforeVersion);
                // The cursor must move below BeforeVersion. With before "2.0.0", a cursor of
                // "1.9.0" is accepted and "2.1.0" throws. If the two parse as equal versions, the
                // raw cursor string must still sort ordinally before before.
                if (order > 0 || (order == 0 && string.CompareOrdinal(fields[0], before) >= 0))
                    throw new InvalidDataException("Catalog cursor did not advance.");
            }
            next = fields[0];
        }).ConfigureAwait(false);
        return new(projections, next);
    }
    private async Task<T> SendAsync<T>(HttpRequestMessage request, string credential, JsonSerializerOptions options,
        CancellationToken token, Func<ReadOnlyMemory<byte>, T>? decode = null, Action<HttpResponseMessage>? inspect = null)
    {
        using (request)
        {
            // The credential must be non-blank, at most 4089 characters, and free of whitespace
            // and control characters, since it goes straight into a header.
            if (string.IsNullOrWhiteSpace(credential) || credential.Length > 4089
                || credential.Any(char.IsWhiteSpace) || credential.Any(char.IsControl))
                throw new InvalidOperationException("Whole-agent credential is unavailable.");
            request.Headers.Add("X-GW-AUTHORIZATION", "Bearer " + credential);
            // Reading headers first lets the body be streamed, so its size can be bounded while it
            // is read.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("Catalog authority/request failed.");
            // The inspect hook runs only after a success status and before the body is read, so a
            // throw from it skips reading the body.
            inspect?.Invoke(response);
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var bytes = new MemoryStream();
            var buffer = new byte[8192];
            for (int read; (read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) != 0;)
            {
                // Checked before each write, so the buffered body never exceeds 1,048,576 bytes.
                if (bytes.Length + read > 1024 * 1024)
                    throw new InvalidDataException("Catalog response exceeds its bound.");
                bytes.Write(buffer, 0, read);
            }
            // GetBuffer avoids a copy; the slice trims the buffer's unused capacity down to the
            // bytes actually written.
            var body = bytes.GetBuffer().AsMemory(0, checked((int)bytes.Length));
            try
            {
                // A null result from System.Text.Json throws here; a custom decoder handles null
                // on its own.
                return decode is not null ? decode(body) : System.Text.Json.JsonSerializer.Deserialize<T>(body.Span, options)
                    ?? throw new InvalidDataException("Catalog response is missing.");
            }
            finally
            {
                // Wipes the raw response bytes whether decoding succeeds or throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(body.Span);
            }
        }
    }
}
