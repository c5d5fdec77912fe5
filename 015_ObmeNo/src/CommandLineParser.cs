/*
 * Turns the process arguments into a StartupArgs value and tells the caller whether to stop. Parse
 * builds a System.CommandLine root command. The command's action copies option values into a
 * StartupArgs object that was created up front with the Constants defaults, so running the command
 * is what fills it in. Two local flags set inside the action record whether it ran and whether it
 * printed the version. Read after Invoke returns, those flags choose between going on, a clean
 * exit, and an exit with the library's exit code.
 */
using System.CommandLine;
using BuildVersionInfo = ObmeNo.BuildInfo;
using ObmeNo.Models.AppConnect;
using Microsoft.Extensions.Configuration;

namespace ObmeNo;

public static class CommandLineParser
{
    /// <summary>
    /// Result handed back to the caller. ShouldExit marks a run after which nothing further should
    /// start, and ExitCode carries the status to report. Args is set in every case, but holds only
    /// the defaults when the action never ran.
    /// </summary>
    public record ParseResult
    {
        public bool ShouldExit { get; init; }
        public int ExitCode { get; init; }
        public StartupArgs Args { get; init; }
    }

    public static ParseResult Parse(string[] args)
    {
        // Seeded with the Constants defaults so the early-exit results still carry usable values;
        // the action overwrites these fields when it runs.
        var startupArgs = new StartupArgs(
            null,
            null,
            Constants.Environment,
            Constants.Host,
            Constants.RealtimeHost
        );

        // Both flags are captured by the action closure. They stay false when the library handles
        // the input on its own, such as --help or a parse error, without running the action.
        bool actionWasInvoked = false;
        bool shouldShowVersion = false;

        var rootCommand = new RootCommand("CLI tool for SolleVia DataAgent");

        // Manually add --version option before other options
        var versionOption = rootCommand.Options.FirstOrDefault(o => o is VersionOption);
        // The root command comes with its own version option, which is swapped for a plain boolean
        // flag so the action can see it and print the agent's own version text. If none is found,
        // versionOption stays null and the action's version check never matches.
        if (versionOption != null)
        {
            rootCommand.Options.Remove(versionOption);
            var manualVersionOption = new Option<bool>("--version")
            {
                Description = "Show version information",
                Arity = ArgumentArity.Zero
            };
            rootCommand.Options.Add(manualVersionOption);
            versionOption = manualVersionOption;
        }

        var nameOption = new Option<string>("--name")
        {
            Description = "Agent Name",
            Arity = ArgumentArity.ZeroOrOne
        };
        var tokenOption = new Option<string>("--token")
        {
            Description = "Agent Token",
            Arity = ArgumentArity.ZeroOrOne
        };
        var envOption = new Option<string>("--env")
        {
            Description = "Environment name",
            Arity = ArgumentArity.ZeroOrOne,
            DefaultValueFactory = (result) => Constants.Environment
        };

        var dataCenterOption = new Option<string>("--data-center")
        {
            Description = "Data center chosen at install",
            DefaultValueFactory = (result) => Constants.DefaultDataCenter,
        };
        // Limiting the value to the keys of Constants.DataCenters means the dictionary lookup in
        // the action cannot miss; any other value becomes a parse error and the action is skipped.
        dataCenterOption.AcceptOnlyFromAmong(Constants.DataCenters.Keys.ToArray());

        var coachHostOption = new Option<string>("--coach-host")
        {
            Description = "Coach Host (overrides the data center)",
            Arity = ArgumentArity.ZeroOrOne
        };
        var realtimeHostOption = new Option<string>("--assist-host")
        {
            Description = "Assist Host (overrides the data center)",
            Arity = ArgumentArity.ZeroOrOne
        };
        var stateDirectoryOption = new Option<string>("--state-dir")
        {
            Description = "Existing full path for the database, data, logs and connector buffers (default: the service executable's folder, or the working directory for a console run)"
        };
        var propOption = new Option<Dictionary<string, string>>("--prop")
        {
            Description = "Property",
            AllowMultipleArgumentsPerToken = true,
            Arity = ArgumentArity.ZeroOrMore,
            CustomParser = (result) =>
            {
                // Each token is split at the first '=' only, so "url=a=b" gives key "url" and
                // value "a=b"; a repeated key keeps its last value.
                var dict = new Dictionary<string, string>();
                foreach (var token in result.Tokens)
                {
                    var parts = token.Value.Split('=', 2);
                    if (parts.Length == 2)
                    {
                        dict[parts[0]] = parts[1];
                    }
                    else
                    {
                        // A token without '=' records a parse error, which fails the whole parse
                        // and keeps the action from running.
                        result.AddError($"Invalid format for token '{token.Value}'. Expected format: key=value");
                    }
                }
                return dict;
            },
            DefaultValueFactory = (result) => new Dictionary<string, string>()
        };

        var applicationNameOption = new Option<string>("--applicationName");

        rootCommand.Options.Add(nameOption);
        rootCommand.Options.Add(tokenOption);
        rootCommand.Options.Add(envOption);
        rootCommand.Options.Add(dataCenterOption);
        rootCommand.Options.Add(coachHostOption);
        rootCommand.Options.Add(realtimeHostOption);
        rootCommand.Options.Add(stateDirectoryOption);
        rootCommand.Options.Add(propOption);
        rootCommand.Options.Add(applicationNameOption);

        // Runs only when parsing succeeds and help was not asked for; its writes to startupArgs
        // and the two flags are the real output of Parse.
        rootCommand.SetAction((parseResult) =>
        {
            actionWasInvoked = true;

            // --version wins over every other option: the remaining values are not read, so
            // startupArgs keeps its defaults.
            if (versionOption is Option<bool> voBool && parseResult.GetValue(voBool))
            {
                shouldShowVersion = true;
                Console.WriteLine($"SolleVia DataAgent v{BuildVersionInfo.Version}");
                Console.WriteLine($"Build: {BuildVersionInfo.InformationalVersion}");
                return;
            }

            startupArgs.Name = parseResult.GetValue(nameOption);
            startupArgs.Token = parseResult.GetValue(tokenOption);
            startupArgs.Environment = parseResult.GetRequiredValue(envOption);
            startupArgs.DataCenter = parseResult.GetRequiredValue(dataCenterOption);

            // The data center picks the default hosts; --coach-host / --assist-host still
            // overrule them for an agent aimed at a host the data center doesn't cover.
            var dataCenterHosts = Constants.DataCenters[startupArgs.DataCenter];
            startupArgs.Host = (parseResult.GetValue(coachHostOption) ?? dataCenterHosts.Coach).TrimEnd('/');
            startupArgs.RealtimeHost = (parseResult.GetValue(realtimeHostOption) ?? dataCenterHosts.Assist).TrimEnd('/');

            startupArgs.StateDirectory = parseResult.GetValue(stateDirectoryOption);
            // Not null here because of the option's default factory; the dictionary is empty when
            // no --prop was given.
            startupArgs.Properties = parseResult.GetRequiredValue(propOption);
        });

        // Parses and runs the action synchronously, so the flags and startupArgs are final once
        // this returns; the returned code is nonzero after a parse error.
        var resultExitCode = rootCommand.Parse(args).Invoke();

        // Handle early exit scenarios (--version or invalid options)
        if (shouldShowVersion)
        {
            return new ParseResult
            {
                ShouldExit = true,
                ExitCode = 0,
                Args = startupArgs
            };
        }

        // The action was skipped because help was shown or parsing failed, so the library's exit
        // code is passed on.
        if (!actionWasInvoked)
        {
            return new ParseResult
            {
                ShouldExit = true,
                ExitCode = resultExitCode,
                Args = startupArgs
            };
        }

        return new ParseResult
        {
            ShouldExit = false,
            ExitCode = 0,
            Args = startupArgs
        };
    }
}
