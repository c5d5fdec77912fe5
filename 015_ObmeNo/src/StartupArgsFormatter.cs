/*
 * Prints the resolved startup settings to the console as one framed block, built in a
 * StringBuilder and written in a single call. Optional fields appear only when non-empty, and
 * properties are listed in key order. The token, and any property whose key looks sensitive, are
 * shown only in part through the two masking helpers.
 */
using System.Text;
using ObmeNo.Models.AppConnect;

namespace ObmeNo;

public static class StartupArgsFormatter
{
    public static void PrintConfiguration(StartupArgs args)
    {
        var sb = new StringBuilder();

        sb.AppendLine();
        sb.AppendLine("═══════════════════════════════════════════════════════════");
        sb.AppendLine("  SolleVia DataAgent - Configuration");
        sb.AppendLine("═══════════════════════════════════════════════════════════");
        sb.AppendLine();

        if (!string.IsNullOrEmpty(args.Name))
        {
            sb.AppendLine($"  Agent Name:    {args.Name}");
        }

        if (!string.IsNullOrEmpty(args.Token))
        {
            sb.AppendLine($"  Token:         {MaskToken(args.Token)}");
        }

        sb.AppendLine($"  Environment:   {args.Environment}");
        sb.AppendLine($"  Data Center:   {args.DataCenter}");
        sb.AppendLine($"  Coach Host:    {args.Host}");
        sb.AppendLine($"  Assist Host:   {args.RealtimeHost}");

        if (!string.IsNullOrEmpty(args.StateDirectory))
        {
            sb.AppendLine($"  State Folder:  {args.StateDirectory}");
        }

        // Properties is read without a null check, so it must be set; CommandLineParser supplies
        // an empty dictionary by default.
        if (args.Properties.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("  Properties:");

            foreach (var prop in args.Properties.OrderBy(p => p.Key))
            {
                var displayValue = IsSensitiveKey(prop.Key)
                    ? MaskValue(prop.Value)
                    : prop.Value;

                sb.AppendLine($"    • {prop.Key} = {displayValue}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("═══════════════════════════════════════════════════════════");
        sb.AppendLine();

        System.Console.WriteLine(sb.ToString());
    }

    /// <summary>
    /// Keeps at most the first and last four characters: the 10-character "abcdefghij" prints as
    /// "abcd****-****ghij", while 8 or fewer characters print only stars so nothing of a short
    /// token shows.
    /// </summary>
    private static string MaskToken(string token)
    {
        if (string.IsNullOrEmpty(token))
            return "[empty]";

        if (token.Length <= 8)
            return "****";

        // Show first 4 and last 4 characters
        return token.Substring(0, 4) + "****-****" + token.Substring(token.Length - 4);
    }

    /// <summary>
    /// Shows less of shorter values: up to 4 characters give "****", 5 to 12 keep two at each end
    /// ("password12" becomes "pa****12"), and longer ones keep four at each end.
    /// </summary>
    private static string MaskValue(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "[empty]";

        if (value.Length <= 4)
            return "****";

        if (value.Length <= 12)
        {
            // For short values, show first 2 and last 2
            return value.Substring(0, 2) + "****" + value.Substring(value.Length - 2);
        }

        // For longer values, show first 4 and last 4
        return value.Substring(0, 4) + "****" + value.Substring(value.Length - 4);
    }

    private static readonly string[] SensitiveKeywords =
        [
            "password",
            "secret",
            "key",
            "token",
            "credential",
            "auth",
            "apikey"
        ];

    /// <summary>
    /// Case-insensitive substring match, so "DbPassword" and "AuthHeader" are masked, and so is any
    /// key that merely contains one of the words, such as "monkey".
    /// </summary>
    private static bool IsSensitiveKey(string key)
    {
        var lowerKey = key.ToLowerInvariant();
        return SensitiveKeywords.Any(keyword => lowerKey.Contains(keyword));
    }
}
