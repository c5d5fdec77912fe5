using System.Collections.Generic;

namespace ObmeNo.Core;

/// <summary>
/// Declares selectable column values for connector variable configuration.
/// </summary>
/// <remarks>
/// Each outer key identifies the variable scope, usually a connector type, and each nested
/// key identifies a specific CAD or dispatcher configuration within that scope. The nested
/// value maps a source column name to the option values that can be chosen for that column.
/// </remarks>
public interface IVariableOptionsProvider
{
    /// <summary>
    /// Returns the static column options for all supported variable scopes.
    /// </summary>
    static abstract Dictionary<string, Dictionary<string, List<string>>> GetArrayColumnOptions();
}
