/*
 * Lists an enum's member names, or builds "value|label" strings with a formatter, the form
 * ConnectorVariableOptionDefinitions.Build splits into option value and label.
 */
using System;
using System.Linq;

namespace ObmeNo.Core;

public static class ConnectorOptions
{
    public static string[] FromEnum<T>() where T : struct, Enum => Enum.GetNames<T>();

    public static string[] FromEnum<T>(Func<T, string> labelFormatter) where T : struct, Enum =>
        Enum.GetValues<T>()
            .Select(value => $"{value}|{labelFormatter(value)}")
            .ToArray();
}
