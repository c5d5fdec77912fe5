/*
 * Lets EF Core design-time tools build the context without the running application, pointing it at
 * a local SQLite file so migrations can be generated.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace ObmeNo.Models.Data;

/// <summary>
/// Provides EF Core design-time configuration for migrations.
/// </summary>
public class AppDBContextDesignTimeFactory : IDesignTimeDbContextFactory<AppDBContext>
{
    public AppDBContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<AppDBContext>();
        optionsBuilder.UseSqlite("DataSource=design-time.db");
        return new AppDBContext(optionsBuilder.Options);
    }
}
