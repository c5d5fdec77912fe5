using Xunit;

namespace ObmeNo.Tests.Cad;

/// <summary>
/// A test that needs a database server: it runs when the environment variable names one (as .ci/run
/// sets it after starting the server) and is reported as skipped otherwise.
/// </summary>
public sealed class CadServerFactAttribute : FactAttribute
{
    public CadServerFactAttribute(string variable)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
            Skip = $"{variable} is not set";
    }
}
