/*
 * Sends the platform's agent requests through an injected executor. Public methods check their
 * arguments, pick a fixed path or one built from a call ID, and pass the body through
 * SendWithoutResultAsync or SendForResultAsync to SendCoreAsync. SendCoreAsync serializes the body
 * to UTF-8 JSON, sends it, and throws PlatformRequestException on a non-success status. Serializer
 * options are built once per instance from the caller's converters, after rejecting any converter
 * that claims a contract type. The takeover request calls the executor directly and reports
 * failure in its result instead of throwing.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace SolleVia.PlatformClient;

public sealed class SolleViaPlatformClient(
    IPlatformRequestExecutor executor,
    JsonSerializerOptions? serializerOptions = null) : ISolleViaPlatformClient
{
    /// <summary>
    /// A caller converter whose CanConvert returns true for any of these types makes construction
    /// fail, so the wire format of the contracts cannot be replaced. A new contract type must be
    /// added here to be covered by that check.
    /// </summary>
    private static readonly Type[] PlatformContractTypes =
    [
        typeof(PlatformCallRegistration),
        typeof(PlatformCallStartRequest),
        typeof(PlatformCallResponse),
        typeof(PlatformParticipant),
        typeof(PlatformRtpSource),
        typeof(PlatformDialog),
        typeof(PlatformCallDetailRecord),
        typeof(PlatformCallLineType),
        typeof(PlatformCdrParticipant),
        typeof(PlatformPosition),
        typeof(PlatformLocationRecord),
        typeof(IReadOnlyList<PlatformParticipant>),
        typeof(IReadOnlyList<PlatformDialog>),
        typeof(IReadOnlyList<PlatformRtpSource>),
        typeof(IReadOnlyList<PlatformCdrParticipant>),
        typeof(IReadOnlyList<PlatformPosition>),
        typeof(PlatformPosition[]),
        typeof(IReadOnlyList<string>),
        typeof(IReadOnlyDictionary<string, object?>)
    ];

    private const string RegisterCallPath = "/u/agent/call/register";
    private const string StartCallPath = "/u/agent/call";
    private const string PositionsPath = "/u/agent/positions";
    private const string RadioAndTelephonyPositionsPath = "/u/agent/positions/radio-telephony";
    private const string LocationPath = "/u/agent/location/record";
    /// <summary>
    /// A null executor throws here, when the instance is constructed, rather than on the first
    /// request.
    /// </summary>
    private readonly IPlatformRequestExecutor _executor = executor
        ?? throw new ArgumentNullException(nameof(executor));
    /// <summary>
    /// Built once per instance. It can throw ArgumentException when a supplied converter handles a
    /// contract type.
    /// </summary>
    private readonly JsonSerializerOptions _serializerOptions =
        CreateSerializerOptions(serializerOptions);

    public async ValueTask RegisterCallAsync(PlatformRequestContext context,
        PlatformCallRegistration registration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(registration);
        await SendWithoutResultAsync(
            context,
            HttpMethod.Post,
            RegisterCallPath,
            registration,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when a successful response has an empty body, because SendForResultAsync then
    /// skips deserialization.
    /// </summary>
    public ValueTask<PlatformCallResponse?> StartCallAsync(PlatformRequestContext context,
        PlatformCallStartRequest call, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(call);
        return SendForResultAsync<PlatformCallResponse>(
            context,
            HttpMethod.Post,
            StartCallPath,
            call,
            cancellationToken);
    }

    public async ValueTask UpdateCdrAsync(PlatformRequestContext context, string solleViaCallId,
        PlatformCallDetailRecord cdr, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(solleViaCallId);
        ArgumentNullException.ThrowIfNull(cdr);
        // EscapeDataString leaves "." and ".." unchanged because dots are unreserved characters.
        // Such an ID would become a dot segment that alters the resolved path, so it is rejected
        // here.
        if (solleViaCallId is "." or "..")
        {
            throw new ArgumentException(
                "The platform call ID must not be a URI dot segment.",
                nameof(solleViaCallId));
        }
        // Escaping percent-encodes reserved characters, so an ID such as "a/b" becomes "a%2Fb" and
        // stays a single path segment.
        var path = "/u/agent/call/" + Uri.EscapeDataString(solleViaCallId) + "/cdr";
        await SendWithoutResultAsync(
            context,
            new HttpMethod("PATCH"),
            path,
            cdr,
            cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<IReadOnlyList<PlatformPosition>> GetPositionsAsync(
        PlatformRequestContext context, CancellationToken cancellationToken = default)
    {
        // With a null body, SendCoreAsync sends empty content and no content type, even though the
        // method is POST.
        var result = await SendForResultAsync<PlatformPosition[]>(
            context,
            HttpMethod.Post,
            PositionsPath,
            body: null,
            cancellationToken).ConfigureAwait(false);
        // An empty response body, or a JSON null literal, deserializes to null and is returned as
        // an empty list.
        return result ?? [];
    }

    public async ValueTask<IReadOnlyList<PlatformPosition>>
        GetRadioAndTelephonyPositionsAsync(PlatformRequestContext context,
            CancellationToken cancellationToken = default)
    {
        // Uses the same body-less POST and empty-list fallback as GetPositionsAsync, only against
        // the radio-telephony path.
        var result = await SendForResultAsync<PlatformPosition[]>(
            context,
            HttpMethod.Post,
            RadioAndTelephonyPositionsPath,
            body: null,
            cancellationToken).ConfigureAwait(false);
        return result ?? [];
    }

    public async ValueTask<PlatformCallOwnershipTakeoverResult>
        RequestCallOwnershipTakeoverAsync(PlatformRequestContext context,
            string solleViaCallId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Unlike UpdateCdrAsync, this ID is inserted without escaping. Only unreserved characters
        // are accepted: "abc-1" passes, while "a/b" or "a b" throw.
        if (!IsSafeCallId(solleViaCallId))
        {
            throw new ArgumentException(
                "The platform call ID must be one safe URI path segment.",
                nameof(solleViaCallId));
        }
        var path = "/u/agent/call/" + solleViaCallId + "/reconnect";
        // Calls the executor directly instead of SendCoreAsync, so a non-success status is
        // returned to the caller rather than thrown. No response body is requested.
        var response = await _executor.SendAsync(
            context,
            new PlatformRequest(HttpMethod.Post, path, ReadOnlyMemory<byte>.Empty, null, false),
            cancellationToken).ConfigureAwait(false);
        var succeeded = response.IsSuccessStatusCode;
        return new PlatformCallOwnershipTakeoverResult(
            response.StatusCode,
            succeeded,
            succeeded ? null : PlatformTakeoverErrorCode.TryRead(response.Body.Span));
    }

    public async ValueTask PublishLocationAsync(PlatformRequestContext context,
        PlatformLocationRecord location, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(location);
        await SendWithoutResultAsync(
            context,
            HttpMethod.Post,
            LocationPath,
            location,
            cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask SendWithoutResultAsync(PlatformRequestContext context,
        HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        await SendCoreAsync(
            context,
            method,
            path,
            body,
            expectsResponseBody: false,
            cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask<T?> SendForResultAsync<T>(PlatformRequestContext context,
        HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var response = await SendCoreAsync(
            context,
            method,
            path,
            body,
            expectsResponseBody: true,
            cancellationToken).ConfigureAwait(false);
        // An empty body yields default(T), which is null for the array and reference results,
        // without calling the deserializer, which throws on empty input.
        return response.Body.IsEmpty
            ? default
            : JsonSerializer.Deserialize<T>(response.Body.Span, _serializerOptions);
    }

    private async ValueTask<PlatformResponse> SendCoreAsync(PlatformRequestContext context,
        HttpMethod method, string path, object? body, bool expectsResponseBody,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Serializes by the runtime type rather than object, so the resolver supplies metadata for
        // the concrete contract type.
        var contractBody = body is null
            ? ReadOnlyMemory<byte>.Empty
            : JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), _serializerOptions);
        var request = new PlatformRequest(
            method,
            path,
            contractBody,
            body is null ? null : "application/json",
            expectsResponseBody);
        var response = await _executor.SendAsync(context, request, cancellationToken)
            .ConfigureAwait(false);
        // Any non-success status becomes a PlatformRequestException carrying the method, path and
        // status. Callers of the two send helpers therefore only ever see successful responses.
        return response.IsSuccessStatusCode
            ? response
            : throw new PlatformRequestException(method, path, response.StatusCode);
    }

    private static JsonSerializerOptions CreateSerializerOptions(
        JsonSerializerOptions? serializerOptions)
    {
        var customConverter = serializerOptions is null
            ? null
            : FindConverterOverride(serializerOptions);
        // Checks the caller's converters before anything is built, so an overriding converter
        // fails construction instead of silently changing the contract JSON.
        if (customConverter is not null)
        {
            throw new ArgumentException(
                "Custom JSON converters must not handle platform contract type '"
                + customConverter.FullName + "'.",
                nameof(serializerOptions));
        }
        // A null naming policy writes CLR property and dictionary key names unchanged.
        // Case-insensitive reading also accepts a differently cased name such as "callid" for
        // CallId.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.General)
        {
            PropertyNamingPolicy = null,
            DictionaryKeyPolicy = null,
            PropertyNameCaseInsensitive = true
        };
        // Only the caller's converters are carried over; every other setting on the supplied
        // options is ignored.
        if (serializerOptions is not null)
        {
            foreach (var converter in serializerOptions.Converters)
            {
                options.Converters.Add(converter);
            }
        }
        // Combine asks PlatformJsonContext first and falls back to PlatformJsonValueResolver only
        // for types the first returns no metadata for.
        options.TypeInfoResolver = JsonTypeInfoResolver.Combine(
            new PlatformJsonContext(),
            new PlatformJsonValueResolver());
        return options;
    }

    /// <summary>
    /// Returns the first contract type claimed, scanning converters in order and, within each
    /// converter, the contract list in order. Returns null when none is claimed.
    /// </summary>
    private static Type? FindConverterOverride(JsonSerializerOptions options)
    {
        foreach (var converter in options.Converters)
        {
            foreach (var contractType in PlatformContractTypes)
            {
                if (converter.CanConvert(contractType))
                {
                    return contractType;
                }
            }
        }
        return null;
    }

    private static bool IsSafeCallId(string value)
    {
        // The dot segments must be rejected explicitly, because "." and ".." pass the character
        // filter below.
        if (string.IsNullOrEmpty(value) || value is "." or "..")
        {
            return false;
        }
        // Allows only ASCII letters, digits and "-._~", so any percent sign, slash, space or
        // non-ASCII character makes the ID invalid.
        return value.All(character => character is >= 'A' and <= 'Z'
            or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.' or '_' or '~');
    }
}
