namespace SolleVia.Capture.Pairing;

/// <summary>A setup or pairing step refused; Code is the stable value the setup UI shows.</summary>
public sealed class PairingException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
