namespace ObmeNo.Core;

/// <summary>
/// Defines the supported application environment identifiers.
/// </summary>
public static class Environments
{
    /// <summary>
    /// Represents the sandbox environment.
    /// </summary>
    public const string Sandbox = "sandbox";
    /// <summary>
    /// Represents the production environment.
    /// </summary>
    public const string Prod = "prod";
    /// <summary>
    /// Represents the development environment.
    /// </summary>
    public const string Dev = "dev";
}
