/*
 * Version constants: Major, Minor and Patch repeat Version as integers, Build repeats the first
 * number of BuildMetadata, and InformationalVersion extends both.
 */
namespace ObmeNo;

public static class BuildInfo
{
    public const string Version = "1.1.9";
    public const string InformationalVersion = "1.1.9+156.20261120170829.438dbc142cc902db5d542228f6a06d2dc3b1600a";
    public const string BuildMetadata = "+156.20261120170829";
    public const int Major = 1;
    public const int Minor = 1;
    public const int Patch = 9;
    public const int Build = 156;
}
