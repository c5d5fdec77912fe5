/*
 * Builds the Quartz job data map that a connector job runs with. GetJobData first calls
 * GetEffectiveVariablesAsync, which lays values stored in the local ConnectorVariables table over
 * the connector's declared variables, matching attribute keys case-insensitively. It then keeps
 * only the variables the visibility evaluator reports as active. The map receives a copy of the
 * connector under CONNECTOR_KEY, a normalized log level, each active variable's value, and the
 * local values whose keys the connector does not declare. The static GetConnector overloads read
 * that connector back from a map or from a context's merged map.
 */
using ObmeNo.Connectors;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Util;
using Serilog;
using Serilog.Events;

namespace ObmeNo.Core.Jobs;

public class ConnectorJobDataFactory
{
    private AppDBContext _dbContext;
    private readonly ILogger _logger;
    public const string SOURCE_TYPE = "sourceType";
    public const string CONNECTOR_KEY = "CONNECTOR_KEY";
        
    public ConnectorJobDataFactory(AppDBContext dbContext, ILogger logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }
    
    public static ConnectorDto GetConnector(JobDataMap jobDataMap)
    {
        // The as cast yields null when the stored value is not a ConnectorDto.
        return jobDataMap[CONNECTOR_KEY] as ConnectorDto;
    }
    
    public static ConnectorDto GetConnector(IJobExecutionContext context)
    {
        return GetConnector(context.MergedJobDataMap);
    }


    public async Task<JobDataMap> GetJobData(ConnectorDto agentConnector)
    {
        var jobDataMap = new JobDataMap();
        var (effectiveVariables, localVariableByKey) = await GetEffectiveVariablesAsync(agentConnector);
        // IsActive is given the whole effective list, so one variable's visibility can depend on
        // the values of the others.
        var activeVariables = effectiveVariables
            .Where(variable => ConnectorVariableVisibilityEvaluator.IsActive(variable, effectiveVariables, null))
            .ToList();
        // A new ConnectorDto is stored, so its Variables holds only the active variables, not the
        // list that was passed in.
        jobDataMap[CONNECTOR_KEY] = new ConnectorDto
        {
            Id = agentConnector.Id,
            Token = agentConnector.Token,
            Name = agentConnector.Name,
            TenantId = agentConnector.TenantId,
            TenantName = agentConnector.TenantName,
            LogLevel = agentConnector.LogLevel,
            Type = agentConnector.Type,
            CronExpression = agentConnector.CronExpression,
            Version = agentConnector.Version,
            IsActive = agentConnector.IsActive,
            PendingCommand = agentConnector.PendingCommand,
            Variables = activeVariables,
        };
        // The value is written only when it parses as a Serilog level, ignoring case, and it is
        // stored under the enum's own name: "debug" becomes "Debug". Otherwise "LogLevel" is left
        // out of the map.
        if (Enum.TryParse<LogEventLevel>(agentConnector.LogLevel,
                ignoreCase: true, out var parsedLogLevel))
        {
            jobDataMap["LogLevel"] = parsedLogLevel.ToString();
        }
        else
        {
            _logger.Warning("Invalid log level specified for connector {ConnectorName}", agentConnector.Name);
        }

        foreach (var variable in activeVariables)
        {
            // Put overwrites, so when two active variables share a key, the later one wins.
            jobDataMap.Put(variable.AttributeKey, variable.Value);
        }

        // This set is built from every effective key, not only the active ones, so the loop below
        // does not add back a local value for a declared variable that is hidden.
        var activeVariableKeys = effectiveVariables
            .Select(variable => variable.AttributeKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A local row such as "foo" with no declared variable of that key still reaches the job as
        // a plain key/value entry.
        foreach (var (key, variable) in localVariableByKey)
        {
            if (!activeVariableKeys.Contains(key))
            {
                jobDataMap.Put(key, variable.Value);
            }
        }

        return jobDataMap;
    }

    internal async Task<(List<ConnectorVariable> effectiveVariables, Dictionary<string, ConnectorVariable> localByKey)> GetEffectiveVariablesAsync(ConnectorDto agentConnector)
    {
        var localVariables = await _dbContext.ConnectorVariables
            .Where(variable => variable.ConnectorId == agentConnector.Id)
            .ToListAsync();

        // Rows whose keys differ only by case collapse into one entry, which keeps the last row
        // the query returned.
        var localByKey = localVariables
            .GroupBy(variable => variable.AttributeKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        // Null entries are skipped. A matching local row replaces only Value and LastModifiedAt,
        // and every other field comes from the declared variable.
        var effectiveVariables = agentConnector.Variables
            .Where(variable => variable != null)
            .Select(variable =>
            {
                localByKey.TryGetValue(variable.AttributeKey, out var local);
                return new ConnectorVariable
                {
                    Id = variable.Id,
                    ConnectorId = variable.ConnectorId,
                    AttributeKey = variable.AttributeKey,
                    TypeName = variable.TypeName,
                    Caption = variable.Caption,
                    IsSensitive = variable.IsSensitive,
                    Value = local == null ? variable.Value : local.Value,
                    DefaultValue = variable.DefaultValue,
                    LastModifiedAt = local == null ? variable.LastModifiedAt : local.LastModifiedAt,
                    Visibility = variable.Visibility,
                    Options = variable.Options,
                    OptionSets = variable.OptionSets,
                    ArrayColumnOptions = variable.ArrayColumnOptions,
                    Scope = variable.Scope
                };
            })
            .ToList();

        return (effectiveVariables, localByKey);
    }
}
