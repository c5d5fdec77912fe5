using System.Globalization;
using NodaTime;

namespace ObmeNo.Core.Utils;

public static class DateTimeUtils
{
    /// <summary>
    /// Unlike the params overload below, a null or blank input is not checked first and simply
    /// fails the parse, returning null.
    /// </summary>
    public static DateTime? ParseNullableDateTime(string dateTimeString, string format)
    {
        var success = DateTime.TryParseExact(dateTimeString, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDateTime);
        if (!success)
        {
            return null;
        }

        return parsedDateTime;
    }

    public static DateTime? ParseNullableDateTime(string? dateTimeString, params string[] formats)
    {
        if (string.IsNullOrWhiteSpace(dateTimeString))
        {
            return null;
        }

        if (DateTime.TryParseExact(dateTimeString, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDateTime))
        {
            return parsedDateTime;
        }

        return null;
    }

    public static DateTime ParseDateTime(string dateTimeString, string format)
    {
        var success = DateTime.TryParseExact(dateTimeString, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDateTime);
        if (!success)
        {
            // Throws for any parse failure, not only for null input, whatever the message says.
            throw new ApplicationException("Cannot parse a null datetime");
        }

        return parsedDateTime;
    }

    public static double ConvertToJulianDate(DateTime dateTime)
    {
        // Ensure the DateTime is in UTC
        var utcDateTime = dateTime.Kind == DateTimeKind.Utc ? dateTime : dateTime.ToUniversalTime();

        // Convert DateTime to Instant
        Instant instant = Instant.FromDateTimeUtc(utcDateTime);

        // Julian date is the number of days since the Julian Date epoch (January 1, 4713 BC)
        // The Unix epoch (January 1, 1970) corresponds to Julian date 2440587.5
        return (instant.ToUnixTimeSeconds() / 86400.0) + 2440587.5;
    }

    public static DateTime ConvertFromJulianDate(double julianDate)
    {
        // Convert Julian date to Unix time seconds
        var unixTimeSeconds = (julianDate - 2440587.5) * 86400;

        // Convert Unix time seconds to Instant
        Instant instant = Instant.FromUnixTimeSeconds((long)unixTimeSeconds);

        // Convert Instant to DateTime in UTC
        return instant.ToDateTimeUtc();
    }

    /// <summary>
    /// Expects "M/D/YYYY[ time]" and returns only the date with a two-digit year, e.g. "3/7/2024
    /// 10:00" becomes "3/7/24"; the time part is dropped.
    /// </summary>
    public static string? ConvertToTwoDigitYear(string dateTimeString)
    {
        if (string.IsNullOrEmpty(dateTimeString))
        {
            return null;
        }

        // Split the string into date and time parts
        var parts = dateTimeString.Split(' ');
        if (parts.Length == 0)
        {
            return null;
        }

        var datePart = parts[0];

        // Split the date part into month, day, and year
        var dateComponents = datePart.Split('/');
        if (dateComponents.Length != 3)
        {
            return null;
        }

        // Extract and transform the year
        if (int.TryParse(dateComponents[2], out var year))
        {
            // D2 keeps a leading zero, e.g. 2005 becomes "05".
            dateComponents[2] = (year % 100).ToString("D2");
        }
        else
        {
            return null;
        }

        return $"{dateComponents[0]}/{dateComponents[1]}/{dateComponents[2]}";
    }
}
