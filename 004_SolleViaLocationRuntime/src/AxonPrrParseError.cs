namespace SolleVia.Location.Runtime;

/// <summary>Why <see cref="AxonPrrParser.TryParse"/> rejected a PRR payload.</summary>
public enum AxonPrrParseError
{
    None = 0,
    MalformedJson,
    MissingRecordId,
    MissingCncId,
    InvalidRecordId,
}
