/*
 * Holds the SIPREC metadata provider settings, with defaults for the provider, the ANI source and
 * the position source. Read takes a JSON object, rejects duplicate field names, deserializes the
 * object through the source-generated context and then calls Validate. Validate throws
 * ArgumentException for any combination of provider, ANI source and position source that the rules
 * below do not allow.
 */
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleVia.Sipy.Runtime.Metadata;

/// <summary>
/// Unknown JSON fields make deserialization throw instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SipyMetadataOptions
{
    public SipyMetadataOptions()
    {
    }

    private const string DefaultProvider = "siprec_xml";
    private const string DefaultAniSource = "auto";
    private const string DefaultPrrPositionSource = "cpeUser.userName";

    /// <summary>
    /// The backing fields carry the defaults, so the public parameterless constructor and object
    /// initializers start from them.
    /// </summary>
    private readonly string _provider = DefaultProvider;
    private readonly string _aniSource = DefaultAniSource;
    private readonly string _prrPositionSource = DefaultPrrPositionSource;

    public string Provider
    {
        get => _provider;
        init => _provider = value;
    }

    public string AniSource
    {
        get => _aniSource;
        init => _aniSource = value;
    }

    public string? AniPath { get; init; }

    public string PrrPositionSource
    {
        get => _prrPositionSource;
        init => _prrPositionSource = value;
    }

    public string? PrrPositionPath { get; init; }

    /// <summary>
    /// The deserializer binds JSON fields to these parameters, and absent fields take the defaults
    /// shown.
    /// </summary>
    [JsonConstructor]
    internal SipyMetadataOptions(string provider = DefaultProvider, string aniSource = DefaultAniSource,
        string? aniPath = null, string prrPositionSource = DefaultPrrPositionSource, string? prrPositionPath = null)
    {
        Provider = provider;
        AniSource = aniSource;
        AniPath = aniPath;
        PrrPositionSource = prrPositionSource;
        PrrPositionPath = prrPositionPath;
    }

    public void Validate()
    {
        // siprec_xml accepts the ANI sources auto or SIPREC_CUSTOM, i3 accepts auto, startcall.ani
        // or cdr.ani, and prr accepts only auto. A path must be set exactly when its source is the
        // custom one, and it can be at most 256 characters long.
        if (Provider is not DefaultProvider and not "prr" and not "i3"
            || Provider == DefaultProvider
                && AniSource is not DefaultAniSource and not "SIPREC_CUSTOM"
            || Provider == "i3"
                && AniSource is not DefaultAniSource and not "startcall.ani" and not "cdr.ani"
            || Provider == "prr" && AniSource != DefaultAniSource
            || AniSource == "SIPREC_CUSTOM" != !string.IsNullOrWhiteSpace(AniPath)
            || AniPath?.Length > 256
            || AniPath is { } configuredAni && configuredAni.Any(char.IsControl)
            || (AniSource == "SIPREC_CUSTOM"
                && AniPath!.Split(':', StringSplitOptions.TrimEntries).Any(string.IsNullOrWhiteSpace))
            || PrrPositionSource is not DefaultPrrPositionSource and not "cpeStation.name" and not "custom"
            || PrrPositionSource == "custom" != !string.IsNullOrWhiteSpace(PrrPositionPath)
            || PrrPositionPath?.Length > 256
            || PrrPositionSource == "custom"
                && PrrPositionIdentifier.NormalizePath(PrrPositionPath) is null)
        {
            throw new ArgumentException("Invalid SIPREC metadata provider settings.");
        }
    }

    public static SipyMetadataOptions Read(JsonElement value)
    {
        // Names are compared ordinally, so "provider" and "Provider" count as distinct here.
        if (value.ValueKind != JsonValueKind.Object
            || value.EnumerateObject().Select(property => property.Name)
                .Distinct(StringComparer.Ordinal).Count() != value.EnumerateObject().Count())
        {
            throw new ArgumentException("Metadata settings must be an object without duplicate fields.");
        }

        var options = JsonSerializer.Deserialize<SipyMetadataOptions>(
            value, MetadataSettingsJsonContext.SettingsOptions);
        if (options is null)
        {
            throw new ArgumentException("Metadata settings are required.");
        }

        options.Validate();
        return options;
    }
}
