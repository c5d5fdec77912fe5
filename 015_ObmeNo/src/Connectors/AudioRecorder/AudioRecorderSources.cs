/*
 * String identifiers for audio recorder source kinds, written in upper case with underscores.
 * Default string equality is case-sensitive, so a value such as "nice" would not equal Nice.
 */
namespace ObmeNo.Connectors.AudioRecorder;

public static class AudioRecorderSources
{
    public const string Nice = "NICE";
    public const string Eventide = "EVENTIDE";
    public const string EventideArchive = "EVENTIDE_ARCHIVE";
    public const string Equature = "EQUATURE";
    public const string SolleViaStandardVlr = "SOLLEVIA_STANDARD_VLR";
    public const string HigherGround = "HIGHER_GROUND";
    public const string SIPREC = "SIPREC";
    public const string Stancil = "STANCIL";
    public const string SyntheticVLR = "SYNTHETIC_VLR";
    public const string Syravex = "SYRAVEX";
    public const string SyravexApi = "SYRAVEX_API";
    public const string SyravexArchive = "SYRAVEX_ARCHIVE";
    public const string VsLogger = "VS_LOGGER";
}
