namespace ObmeNo.Core;

/// <summary>
/// Attribute to conditionally populate dropdown options based on another field's value.
/// </summary>
/// <param name="targetVariable">Name of the AttributeKey to populate with options (e.g., "network_interface")</param>
/// <param name="configurationKey">Name of the AttributeKey to check for the trigger value</param>
/// <param name="value">Value that triggers the option population</param>
/// <param name="options">Static options to provide when triggered.</param>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
public sealed class OptionsWhenAttribute : Attribute
{
    /// <summary>
    /// Several instances may sit on one type, one per trigger value of the configuration key.
    /// </summary>
    public OptionsWhenAttribute(string targetVariable, string configurationKey, string value, params string[] options)
    {
        TargetVariable = targetVariable;
        ConfigurationKey = configurationKey;
        Value = value;
        Options = options;
    }

    public string TargetVariable { get; }
    public string ConfigurationKey { get; }
    public string Value { get; }
    /// <summary>
    /// Declared nullable although the constructor takes non-null strings; a null entry can still
    /// come through params.
    /// </summary>
    public string?[] Options { get; }
    public string? DefaultValue { get; set; }
}
