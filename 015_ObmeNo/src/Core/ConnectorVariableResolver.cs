/*
 * Resolves connector settings from a ConnectorDto's variables, with app configuration and caller
 * fallbacks behind them. BuildOverrides runs once in the constructor: it evaluates each variable's
 * visibility against bound values, then files each variable either as an inactive key or as an
 * override kept in both raw and normalized form. ResolveBool, ResolveInt and ResolveString share
 * one order: an inactive key returns the fallback, then a nonblank override wins, then
 * appsettings, then the fallback. ResolveOptions applies the same rules per property of an options
 * type, with the registered IOptions value as fallback, and needs the service-provider
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Core;

internal sealed class ConnectorVariableResolver
{
    /// <summary>
    /// Normalized override text keyed by attribute key, compared ignoring case.
    /// </summary>
    private readonly IDictionary<string, string> _overrides;
    /// <summary>
    /// The same overrides before normalization, used where booleans are parsed.
    /// </summary>
    private readonly IDictionary<string, string> _rawOverrides;
    /// <summary>
    /// Attribute keys whose variables the visibility rules made inactive.
    /// </summary>
    private readonly ISet<string> _inactiveVariables;
    private readonly IServiceProvider? _serviceProvider;
    private readonly ILogger? _logger;

    public ConnectorVariableResolver(
        ConnectorDto configuration,
        IServiceProvider serviceProvider,
        ILogger? logger = null,
        IReadOnlyDictionary<string, string?>? visibilityDefaults = null)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        (_overrides, _rawOverrides, _inactiveVariables) = BuildOverrides(
            configuration,
            serviceProvider.GetService<Microsoft.Extensions.Configuration.IConfiguration>(),
            visibilityDefaults);
    }

    /// <summary>
    /// Without a service provider no appsettings values take part in visibility, the appsettings
    /// stage of each Resolve method is skipped, and ResolveOptions throws.
    /// </summary>
    public ConnectorVariableResolver(
        ConnectorDto configuration,
        ILogger? logger = null)
    {
        _logger = logger;
        (_overrides, _rawOverrides, _inactiveVariables) = BuildOverrides(configuration);
    }

    /// <summary>
    /// Resolves the full options object of type <typeparamref name="T"/> by reading the
    /// override for each property from <see cref="_overrides"/> keyed as
    /// "{sectionPrefix}:{propertyName}". Properties without an override fall back to the value
    /// of the registered options in <see cref="_serviceProvider"/>; inactive properties keep
    /// the value of a freshly constructed instance.
    /// </summary>
    public T ResolveOptions<T>(string sectionPrefix) where T : class, new()
    {
        if (_serviceProvider == null)
            throw new InvalidOperationException(
                $"{nameof(ResolveOptions)}<{typeof(T).Name}> requires a {nameof(ConnectorVariableResolver)} " +
                $"constructed with an {nameof(IServiceProvider)}.");

        var registeredInstance = _serviceProvider
            .GetRequiredService<Microsoft.Extensions.Options.IOptions<T>>()
            .Value;

        // The blank instance supplies constructor defaults for properties whose variable is
        // inactive.
        var result     = new T();
        var blankInstance = new T();

        foreach (var prop in typeof(T).GetProperties(
                     System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
        {
            // Properties that are read-only or have a non-public setter keep whatever the new
            // instance holds.
            if (prop.SetMethod == null || !prop.SetMethod.IsPublic) continue;

            // For example prefix "Sync" and property "BatchSize" give "Sync:BatchSize", matched
            // against attribute keys ignoring case.
            var overrideKey = sectionPrefix + ":" + prop.Name;
            var registeredValue = prop.GetValue(registeredInstance);

            // An inactive property takes neither its override nor its registered value.
            if (!IsActive(overrideKey))
            {
                prop.SetValue(result, CloneIfMutable(prop.GetValue(blankInstance)));
                continue;
            }

            // A blank override falls through to the registered value, just as in the single-value
            // resolvers.
            if (_overrides.TryGetValue(overrideKey, out var rawValue) &&
                !string.IsNullOrWhiteSpace(rawValue))
            {
                // Booleans parse the raw text and other types the normalized text; a value that
                // fails to parse yields the registered value.
                prop.SetValue(
                    result,
                    ParseValue(
                        prop.PropertyType,
                        prop.PropertyType == typeof(bool)
                            ? _rawOverrides[overrideKey]
                            : rawValue,
                        registeredValue,
                        overrideKey));
                continue;
            }

            // CloneIfMutable copies string lists so that changing the result does not change the
            // registered instance.
            prop.SetValue(result, CloneIfMutable(registeredValue));
        }

        return result;
    }

    /// <summary>
    /// Resolves a single boolean setting from the override map, then appsettings, then the
    /// supplied fallback, logging a warning when an override cannot be parsed.
    /// </summary>
    public bool ResolveBool(string key, bool fallback = false)
    {
        if (!IsActive(key))
        {
            return fallback;
        }
        // Remembering the bad override lets the warning say whether the appsettings value or the
        // fallback was used instead.
        var invalidOverride = false;
        string? invalidOverrideRaw = null;

        if (_overrides.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw))
        {
            // Parses the raw text rather than the normalized override checked above.
            if (ConnectorVariableValue.TryParseBoolean(_rawOverrides[key], out var parsedOverride))
            {
                return parsedOverride;
            }
            invalidOverride = true;
            invalidOverrideRaw = raw;
        }

        // Appsettings are read under the same key as the attribute key, and an unparseable value
        // there is skipped without a warning.
        var fromAppSettings = _serviceProvider?.GetService<Microsoft.Extensions.Configuration.IConfiguration>()?[key];
        if (!string.IsNullOrWhiteSpace(fromAppSettings) &&
            ConnectorVariableValue.TryParseBoolean(fromAppSettings, out var parsedAppSettings))
        {
            if (invalidOverride)
            {
                _logger?.Warning(
                    "Invalid boolean value for connector variable {Key}: '{Value}', using appsettings value {Resolved}",
                    key, invalidOverrideRaw, parsedAppSettings);
            }
            return parsedAppSettings;
        }

        if (invalidOverride)
        {
            _logger?.Warning(
                "Invalid boolean value for connector variable {Key}: '{Value}', using default {Resolved}",
                key,
                invalidOverrideRaw,
                fallback);
        }

        return fallback;
    }

    /// <summary>
    /// Integer variant of <see cref="ResolveBool"/> with the same three-stage lookup order
    /// (override -> appsettings -> supplied fallback).
    /// </summary>
    public int ResolveInt(string key, int fallback)
    {
        if (!IsActive(key))
        {
            return fallback;
        }
        var invalidOverride = false;
        string? invalidOverrideRaw = null;

        if (_overrides.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw))
        {
            // Example: an override of "abc" with appsettings "30" returns 30 and logs a warning,
            // while with no appsettings value it returns the fallback.
            if (int.TryParse(raw, out var parsedOverride))
            {
                return parsedOverride;
            }
            invalidOverride = true;
            invalidOverrideRaw = raw;
        }

        var fromAppSettings = _serviceProvider?.GetService<Microsoft.Extensions.Configuration.IConfiguration>()?[key];
        if (!string.IsNullOrWhiteSpace(fromAppSettings) && int.TryParse(ConnectorVariableValue.Normalize(fromAppSettings), out var parsedAppSettings))
        {
            if (invalidOverride)
            {
                _logger?.Warning(
                    "Invalid integer value for connector variable {Key}: '{Value}', using appsettings value {Resolved}",
                    key, invalidOverrideRaw, parsedAppSettings);
            }
            return parsedAppSettings;
        }

        if (invalidOverride)
        {
            _logger?.Warning(
                "Invalid integer value for connector variable {Key}: '{Value}', using default {Resolved}",
                key,
                invalidOverrideRaw,
                fallback);
        }

        return fallback;
    }

    /// <summary>
    /// String-typed lookup: returns the override if present, otherwise falls back to the
    /// equivalent appsettings value, and finally to the supplied fallback.
    /// </summary>
    public string? ResolveString(string key, string? fallback)
    {
        if (!IsActive(key))
        {
            return fallback;
        }
        // A blank override counts as absent; both override and appsettings text come back
        // normalized.
        if (_overrides.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        var fromAppSettings = _serviceProvider?.GetService<Microsoft.Extensions.Configuration.IConfiguration>()?[key];
        if (!string.IsNullOrWhiteSpace(fromAppSettings))
        {
            return ConnectorVariableValue.Normalize(fromAppSettings);
        }

        return fallback;
    }

    /// <summary>
    /// Tells a variable explicitly set to blank apart from one with no variable at all, which the
    /// resolvers treat alike.
    /// </summary>
    public bool HasExplicitBlankOverride(string key) =>
        IsActive(key) &&
        _overrides.TryGetValue(key, out var value) &&
        string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Keys that belong to no variable count as active.
    /// </summary>
    public bool IsActive(string key) => !_inactiveVariables.Contains(key);

    /// <summary>
    /// Parses an override value into the property's declared CLR type, logging a warning and
    /// returning the fallback when the value cannot be parsed or the type is unsupported.
    /// </summary>
    private object? ParseValue(
        Type targetType,
        string raw,
        object? fallback,
        string key)
    {
        if (targetType == typeof(bool))
        {
            // A failed parse falls back to the registered value passed in by ResolveOptions, and
            // logs it.
            if (ConnectorVariableValue.TryParseBoolean(raw, out var boolValue))
            {
                return boolValue;
            }
            _logger?.Warning(
                "Invalid boolean value for connector variable {Key}: '{Value}', ignoring override and using default {Default}",
                key,
                raw,
                fallback);
            return fallback;
        }

        if (targetType == typeof(int))
        {
            if (int.TryParse(raw, out var intValue))
            {
                return intValue;
            }

            _logger?.Warning(
                "Invalid integer value for connector variable {Key}: '{Value}', ignoring override and using default {Default}",
                key,
                raw,
                fallback);
            return fallback;
        }

        if (targetType == typeof(string))
        {
            return raw;
        }

        // "a,b;;c" splits into "a", "b" and "c"; pieces that become empty after normalizing are
        // dropped as well.
        if (targetType == typeof(List<string>))
        {
            return raw
                .Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(ConnectorVariableValue.Normalize)
                .Where(v => v.Length > 0)
                .ToList();
        }

        // Types other than bool, int, string and List<string> are never parsed and always get the
        // fallback.
        _logger?.Warning(
            "Unsupported property type {Type} for connector variable {Key}, using fallback",
            targetType.Name,
            key);
        return fallback;
    }

    /// <summary>
    /// Only string lists are copied; any other reference value is shared with its source.
    /// </summary>
    private static object? CloneIfMutable(object? value) => value is List<string> names
        ? new List<string>(names)
        : value;

    private static (
        IDictionary<string, string> Normalized,
        IDictionary<string, string> Raw,
        ISet<string> Inactive) BuildOverrides(
            ConnectorDto configuration,
            Microsoft.Extensions.Configuration.IConfiguration? appConfiguration = null,
            IReadOnlyDictionary<string, string?>? visibilityDefaults = null)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inactive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no variables every map is empty, so every key is active and nothing is overridden.
        if (configuration.Variables is null)
        {
            return (result, raw, inactive);
        }

        // Values the visibility evaluator sees: appsettings for each attribute key, then
        // visibilityDefaults, which win on a shared key.
        var boundValues = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (appConfiguration is not null)
        {
            foreach (var variable in configuration.Variables)
            {
                if (!string.IsNullOrWhiteSpace(variable.AttributeKey))
                {
                    boundValues[variable.AttributeKey] = appConfiguration[variable.AttributeKey];
                }
            }
        }
        if (visibilityDefaults is not null)
        {
            foreach (var (attribute, value) in visibilityDefaults)
            {
                boundValues[attribute] = value;
            }
        }

        foreach (var variable in configuration.Variables)
        {
            // Variables without an attribute key are never inactive and never overrides.
            if (string.IsNullOrWhiteSpace(variable.AttributeKey))
            {
                continue;
            }
            if (!ConnectorVariableVisibilityEvaluator.IsActive(
                    variable,
                    configuration.Variables,
                    boundValues))
            {
                // Inactive keys get no override entry, so the resolvers return their fallbacks for
                // them.
                inactive.Add(variable.AttributeKey);
                continue;
            }
            // A null Value is stored as an empty string, so the key exists but is blank; a later
            // variable with the same key overwrites an earlier one.
            raw[variable.AttributeKey] = variable.Value ?? string.Empty;
            result[variable.AttributeKey] = ConnectorVariableValue.Normalize(raw[variable.AttributeKey]);
        }

        return (result, raw, inactive);
    }
}
