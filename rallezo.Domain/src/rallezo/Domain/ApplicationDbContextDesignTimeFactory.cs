/*
 * Lets Entity Framework design-time tools create the context without running the app. The factory
 * always points SQLite at the same file in the system temp folder.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace rallezo.Domain;

public sealed class ApplicationDbContextDesignTimeFactory : IDesignTimeDbContextFactory<ApplicationDbContext>
{
    /// <summary>
    /// The args are ignored, so every call opens the same temp-folder path.
    /// </summary>
    public ApplicationDbContext CreateDbContext(string[] args)
    {
        var tempPath = Path.Combine(Path.GetTempPath(), "rallezo.design-time.db");
        var connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = tempPath
        }.ToString();
        var optionsBuilder = new DbContextOptionsBuilder<ApplicationDbContext>();
        var options = optionsBuilder.UseSqlite(connectionString).Options;

        return new ApplicationDbContext(options);
    }
}
