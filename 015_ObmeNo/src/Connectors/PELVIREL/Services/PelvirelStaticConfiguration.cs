/*
 * Applies saved string settings to Pelvirel options, with startup properties keyed as connector
 * name, slash, setting key taking precedence. Capture mode is resolved first, and any mode other
 * than Static returns before the window or mappings are read. In Static mode the method checks the
 * ordering window, replaces the console mappings when a JSON value is present, and then validates
 * the final mapping list against the LRDI listener port. Invalid input throws ArgumentException.
 */
using SolleVia.Pelvirel.Options;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeNo.Connectors.PELVIREL.Services;

internal static class PelvirelStaticConfiguration
{
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNameCaseInsensitive = true,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
  };

  public static void Apply(
    PelvirelOptions options, IReadOnlyDictionary<string, string> values,
    string? connectorName = null,
    IReadOnlyDictionary<string, string>? startupProperties = null)
  {
    // Get returns an override even when it is blank, which would hide the saved value, so a blank
    // override is rejected here instead of silently being ignored.
    if (connectorName is not null && startupProperties is not null &&
        startupProperties.TryGetValue(connectorName + "/Pelvirel:CaptureMode",
          out var overriddenCaptureMode) && string.IsNullOrWhiteSpace(overriddenCaptureMode))
      throw new ArgumentException(
        "The startup override for Pelvirel:CaptureMode must be Sip or Static; remove the override to use the saved setting.");

    string? Get(string key) => connectorName is not null
      && startupProperties?.TryGetValue(connectorName + "/" + key, out var overridden) == true
        ? overridden
        : values.GetValueOrDefault(key);

    var captureMode = Get("Pelvirel:CaptureMode");
    if (!string.IsNullOrWhiteSpace(captureMode))
    {
      // TryParse also accepts numeric strings such as "7", so IsDefined rejects numbers outside
      // the enum.
      if (!Enum.TryParse<PelvirelCaptureMode>(captureMode, ignoreCase: true, out var mode) ||
          !Enum.IsDefined(mode))
        throw new ArgumentException("Pelvirel capture mode must be Sip or Static.");
      options.CaptureMode = mode;
    }
    if (options.CaptureMode is not PelvirelCaptureMode.Static) return;

    if (connectorName is not null && startupProperties is not null &&
        startupProperties.TryGetValue(connectorName + "/Pelvirel:StaticOrderingWindowSeconds",
          out var overriddenSeconds) && string.IsNullOrWhiteSpace(overriddenSeconds))
      throw new ArgumentException(
        "The startup override for Pelvirel:StaticOrderingWindowSeconds must be between 0.1 and 30 seconds; remove the override to use the saved setting.");
    var seconds = Get("Pelvirel:StaticOrderingWindowSeconds");
    if (!string.IsNullOrWhiteSpace(seconds))
    {
      // Invariant culture makes "0.5" parse the same everywhere, and IsFinite catches NaN, which
      // would pass both range comparisons.
      if (!double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
          !double.IsFinite(value) || value < .1 || value > 30)
        throw new ArgumentException("Static ordering window must be between 0.1 and 30 seconds.");
      options.StaticOrderingWindowSeconds = value;
    }
    var mappings = Get("Pelvirel:ConsoleMappings");
    // A missing value keeps the existing mappings, but a blank one throws.
    if (mappings is not null)
    {
      if (string.IsNullOrWhiteSpace(mappings))
        throw new ArgumentException("Static capture requires a non-empty Console Mappings JSON array.");
      options.ConsoleMappings = JsonSerializer.Deserialize<List<StaticConsoleMapping>>(mappings, JsonOptions)
        ?? throw new ArgumentException("Pelvirel console mappings must be a JSON array.");
    }
    options.ConsoleMappings = StaticConsoleMapping.Validate(options.ConsoleMappings, options.LrdiListener.Port).ToList();
  }
}
