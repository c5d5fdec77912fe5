using ObmeNo.Models.Data;
using System;

namespace ObmeNo.Core;

/// <summary>
/// Declares a setting the operator must supply for this connector.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
public class ConnectorVariableAttribute : Attribute
{
    /// <summary>
    /// Type records how the value is to be read; the shorter constructor defaults it to string.
    /// </summary>
    public ConnectorVariableAttribute(string name, bool isSensitive, Type type, string caption)
    {
        Name = name;
        IsSensitive = isSensitive;
        Type = type;
        Caption = caption;
    }

    /// <summary>
    /// Delegates with typeof(string), so a variable declared without a type is treated as text.
    /// </summary>
    public ConnectorVariableAttribute(string name, bool isSensitive, string caption)
        : this(name, isSensitive, typeof(string), caption)
    {
    }

    public ConnectorVariableAttribute(string name, Type type, string caption)
        : this(name, false, type, caption)
    {
    }

    public string Name { get; set; }

    /// <summary>
    /// True for secrets such as passwords, API keys and tokens.
    /// </summary>
    public bool IsSensitive { get; set; }

    public Type Type { get; set; }

    public string Caption { get; set; }

    /// <summary>
    /// Entries may be "value|label"; a bare entry serves as both value and label.
    /// </summary>
    public string[] Options { get; set; }

    public string DefaultValue { get; set; }

    public VariableScope Scope { get; set; }
}
