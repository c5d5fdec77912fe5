namespace SolleVia.DataAgent.UpdaterPipe.Service;

// A Windows service's ImagePath names the program the service control manager starts, with the
// arguments to give it; it is one string, so a path with a space in it has to be quoted and the
// arguments kept outside the quotes.
public sealed class ServiceImagePath
{
    // One argument in the two forms a path is accepted in - <c>--state-dir</c>, followed by it, or
    // <c>--state-dir=</c>, with it appended - and the option alone decides which one a path names, never
    // where it sits or in what order the others are given in.
    public const string StateDirectoryOption = "--state-dir";

    public const string NameOption = "--name";

    private ServiceImagePath(string executable, string arguments)
    {
        Executable = executable;
        Arguments = arguments;
    }

    public string Executable { get; }

    public string Arguments { get; }

    // The folder the installed service's executable sits in. It stays the default that data takes
    // when no <c>--state-dir</c> names another folder.
    public string ExecutableFolder => WindowsPaths.FolderOf(Executable);

    // The folder the service keeps its data in, named by <c>--state-dir</c> in its arguments, or the
    // executable's folder when the arguments name none.
    public string StateFolder
    {
        get
        {
            OptionValue? given = FindOption(StateDirectoryOption);
            return given is null ? ExecutableFolder : WindowsPaths.TrimEndingSeparators(given.Value);
        }
    }

    // The name suffix that tells this service's databases apart from the others': the service names
    // it in <c>--name</c>, and a service installed without one keeps the plain stem "database". The
    // suffix follows "database-".
    public string DatabaseStem
    {
        get
        {
            OptionValue? given = FindOption(NameOption);
            string? suffix = given?.Value;
            return string.IsNullOrWhiteSpace(suffix) ? "database" : $"database-{suffix}";
        }
    }

    // Splits an ImagePath into the executable and its arguments, and checks that the options it names
    // are well formed.
    public static ServiceImagePath Parse(string imagePath)
    {
        // Only leading spaces and tabs are skipped; trailing whitespace stays in the arguments,
        // where the tokenizer ignores it.
        string trimmed = imagePath.TrimStart(' ', '\t');
        string executable;
        int start;
        if (trimmed.StartsWith('"'))
        {
            // The executable ends at the next quote with no escaping, because RequireQuotable
            // never lets a quote into a quoted executable path.
            int close = trimmed.IndexOf('"', 1);
            if (close < 0) throw new FormatException("The service's ImagePath has an unterminated quote.");
            executable = trimmed[1..close];
            start = close + 1;
        }
        else
        {
            // An unquoted executable ends at the first space or tab, so a path with a space in it
            // has to arrive quoted.
            int space = trimmed.IndexOfAny(new[] { ' ', '\t' });
            start = space < 0 ? trimmed.Length : space;
            executable = trimmed[..start];
        }

        if (executable.Length == 0) throw new FormatException("The service's ImagePath names no executable.");
        // The arguments keep their leading separator, which Rewrite and WithExecutable rely on to
        // join them right after the closing quote.
        var image = new ServiceImagePath(executable, trimmed[start..]);

        // Each option is looked for on its own, so one given without a value is refused here.
        image.FindOption(StateDirectoryOption);
        image.FindOption(NameOption);
        return image;
    }

    // Returns an ImagePath for the same arguments pointed at another executable, with the state directory
    // written as its own quoted argument after "--state-dir" and the executable quoted exactly once - a
    // path holding a quote is refused rather than quoted a second time, which would corrupt the ImagePath.
    // The state folder loses its trailing separators, since a backslash before the closing quote would
    // escape it.
    public string Rewrite(string executable, string stateFolder)
    {
        RequireQuotable(executable);
        string state = WindowsPaths.TrimEndingSeparators(stateFolder);
        RequireQuotable(state);
        // TrimEndingSeparators leaves a path of one character untouched, so a lone "\" still ends
        // with a backslash here and is refused.
        if (state.EndsWith('\\') || state.Length == 0)    // a trailing backslash would escape the closing quote
            throw new FormatException($"'{stateFolder}' cannot be passed as the state folder.");

        string quoted = $"\"{state}\"";
        string arguments;
        OptionValue? current = FindOption(StateDirectoryOption);
        if (current is null)
        {
            // The option is appended at the end; with an empty argument string this gives one
            // leading space, e.g. "\"C:\\a\\x.exe\" --state-dir \"D:\\s\"".
            arguments = $"{Arguments} {StateDirectoryOption} {quoted}";
        }
        else
        {
            // The value is rewritten in place, so the option is never given a second time - only the
            // first occurrence counts.
            string value = current.Inline ? $"{StateDirectoryOption} {quoted}" : quoted;
            // Start and End are offsets into Arguments, so everything outside the replaced token,
            // including its quoting and spacing, is kept byte for byte.
            arguments = string.Concat(Arguments.AsSpan(0, current.Start), value, Arguments.AsSpan(current.End));
        }
        // Arguments already begin with their separator, or are empty, so no space is added after
        // the quoted executable.
        return $"\"{executable}\"{arguments}";
    }

    // The same arguments naming another executable, quoted once.
    public string WithExecutable(string executable)
    {
        RequireQuotable(executable);
        return $"\"{executable}\"{Arguments}";
    }

    private static void RequireQuotable(string path)
    {
        if (path.Contains('"'))
            throw new FormatException($"'{path}' contains a quote.");
    }

    // Where the option is and what it names - a value of its own, or one appended after "=". The
    // first occurrence decides.
    //
    // The arguments are split the way Windows splits a command line, so an option is found in whatever
    // quoting it was written in. The tokens keep their place in the string too, for the rewrite.
    private OptionValue? FindOption(string option)
    {
        List<Token> tokens = Tokenize(Arguments);
        for (int index = 0; index < tokens.Count; index++)
        {
            Token token = tokens[index];
            // The comparison is ordinal and case-sensitive, so "--State-Dir" is not taken for the
            // option.
            if (token.Value == option)
            {
                // An option as the last token has no value, and that is refused rather than read
                // as absent, so Parse rejects it too.
                if (index + 1 >= tokens.Count)
                    throw new FormatException($"The service's ImagePath ends with {option} and no value.");
                Token value = tokens[index + 1];
                // With the separate form, the range covers only the value token, so a rewrite
                // leaves the option token itself where it was.
                return new OptionValue(value.Value, value.Start, value.End, Inline: false);
            }

            if (token.Value.StartsWith($"{option}=", StringComparison.Ordinal))
                return new OptionValue(token.Value[(option.Length + 1)..], token.Start, token.End, Inline: true);
        }

        return null;
    }

    // The arguments split the way CommandLineToArgvW splits a command line, with the ranges each token
    // was taken from, so whatever is found in it can be replaced in the string it came from.
    private static List<Token> Tokenize(string arguments)
    {
        var tokens = new List<Token>();
        int position = 0;
        while (true)
        {
            // Spaces and tabs between tokens belong to no token, so the ranges recorded never
            // include them.
            while (position < arguments.Length && arguments[position] is '\t' or ' ')
                position++;
            if (position >= arguments.Length) break;

            int start = position;
            var value = new System.Text.StringBuilder();
            bool quoted = false;

            while (position < arguments.Length)
            {
                char character = arguments[position];
                // Whitespace inside a quoted section belongs to the token; only outside a quoted
                // section does it end it.
                if (!quoted && character is '\t' or ' ')
                    break;

                if (character == '\\')
                {
                    // A run of backslashes comes through literally unless it runs into a quote - then
                    // every pair is a backslash and an odd one leaves the quote escaped.
                    int slashes = 0;
                    while (position < arguments.Length && arguments[position] == '\\')
                    {
                        slashes++;
                        position++;
                    }

                    if (position < arguments.Length && arguments[position] == '"')
                    {
                        // For example, four backslashes before a quote give two backslashes and
                        // the quote still opens or closes a section; three give one backslash and
                        // a literal quote.
                        value.Append('\\', slashes / 2);
                        if (slashes % 2 == 1)
                        {
                            value.Append('"');
                            position++;
                        }
                    }
                    else
                    {
                        value.Append('\\', slashes);
                    }
                }
                else if (character == '"')
                {
                    // Inside a quoted section a doubled quote is a literal one; otherwise a quote opens
                    // or closes the section and is taken out of the token.
                    if (quoted && position + 1 < arguments.Length && arguments[position + 1] == '"')
                    {
                        value.Append('"');
                        position += 2;
                    }
                    else
                    {
                        quoted = !quoted;
                        position++;
                    }
                }
                else
                {
                    value.Append(character);
                    position++;
                }
            }

            // End is the position where the token stopped, so a token that runs to the end of the
            // string ends at arguments.Length.
            tokens.Add(new Token(value.ToString(), start, position));
        }

        return tokens;
    }

    // One argument as Windows would split it, at the range of the arguments string it came from.
    private sealed record Token(string Value, int Start, int End);

    // The value one of the service's options names and the range of the string it stands in - the whole
    // argument when the value was appended after "=", the value's own argument otherwise - and whether
    // it was appended.
    private sealed record OptionValue(string Value, int Start, int End, bool Inline);
}

// Handling paths as a Windows service's ImagePath holds them, where a trailing separator makes no
// difference between two spellings of the same path.
public static class WindowsPaths
{
    private static readonly char[] Separators = { '\\', '/' };

    public static string TrimEndingSeparators(string path)
    {
        // A path that is nothing but a separator is a root - cutting it down to an empty path would
        // leave a caller with nothing to point at.
        if (path.Length <= 1) return path;
        // A path of several separators, e.g. "\\\\", is trimmed to an empty string.
        return path.TrimEnd(Separators);
    }

    // The folder a path's last component lives in; a path with no folder before its last component
    // is refused.
    public static string FolderOf(string path)
    {
        string trimmed = TrimEndingSeparators(path);
        int separator = trimmed.LastIndexOfAny(Separators);
        // No separator, or only a leading one, leaves no usable folder.
        if (separator <= 0) throw new FormatException($"'{path}' has no folder.");
        return trimmed[..separator];
    }

    // Whether two spellings of one absolute path mean the same path.
    public static bool Same(string left, string right) =>
        left is not null && right is not null &&
        string.Equals(Canonical(left), Canonical(right), StringComparison.OrdinalIgnoreCase);

    private static string Canonical(string path) =>
        TrimEndingSeparators(path.Trim()).Replace('/', '\\');
}
