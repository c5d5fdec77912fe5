/*
 * EF Core context exposing one set per stored entity type; the provider and connection come
 * entirely from the options handed to the constructor, so the context itself names no database.
 */
using Microsoft.EntityFrameworkCore;

namespace ObmeNo.Models.Data;

public class AppDBContext : DbContext
{
    public AppDBContext(DbContextOptions<AppDBContext> options) : base(options)
    {
    }

    public DbSet<AppConfig> AppConfigs { get; set; }
    public DbSet<Connector> Connectors { get; set; }
    public DbSet<ConnectorVariable> ConnectorVariables { get; set; }
    public DbSet<ConnectorItemLog> ConnectorItemLogs { get; set; }
    public DbSet<ConnectorLastRun> ConnectorLastRun { get; set; }
    public DbSet<AgentVariable> AgentVariables { get; set; }
    public DbSet<PelvirelSipSessionState> PelvirelSipSessionStates { get; set; }
}
