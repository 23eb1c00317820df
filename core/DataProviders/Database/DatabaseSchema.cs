/*
 * Configures MySQL/MariaDB connections for EF Core and creates the missing schema at startup. The
 * server version is detected once per connection string and cached for the process. UseAldenoMySql
 * adds retries on transient failures. CreateMissingTables rewrites EF's generated create script
 * into IF NOT EXISTS statements, and SchemaCreator runs it once, in a scope, when the host starts.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ALDENO.DataProviders.Database;

public static class DatabaseSchema
{
    private static readonly Dictionary<string, ServerVersion> Versions = new();

    /// <summary>The server version of a connection string, detected once.</summary>
    public static ServerVersion GetServerVersion(string connectionString)
    {
        // All threads share the dictionary, so the lookup and the insert run under one lock.
        // AutoDetect connects to the server, and other callers wait meanwhile instead of detecting
        // a second time.
        lock (Versions)
        {
            if (!Versions.TryGetValue(connectionString, out var version))
            {
                Versions[connectionString] = version = ServerVersion.AutoDetect(connectionString);
            }
            return version;
        }
    }

    /// <summary>
    /// Allows up to 3 retries with at most 200 ms between them, and adds no extra error numbers to
    /// the transient ones.
    /// </summary>
    public static DbContextOptionsBuilder UseAldenoMySql(this DbContextOptionsBuilder builder, string connectionString) =>
        builder.UseMySql(connectionString, GetServerVersion(connectionString),
            mySql => mySql.EnableRetryOnFailure(3, TimeSpan.FromMilliseconds(200), null));

    public static DbContextOptionsBuilder<T> UseAldenoMySql<T>(this DbContextOptionsBuilder<T> builder, string connectionString)
        where T : DbContext => (DbContextOptionsBuilder<T>)((DbContextOptionsBuilder)builder).UseAldenoMySql(connectionString);

    /// <summary>
    /// Creates the database and every table and index of the context that is missing, leaving existing ones as they are.
    /// </summary>
    public static void CreateMissingTables(this DatabaseFacade database)
    {
        var creator = database.GetService<IRelationalDatabaseCreator>();
        if (!creator.Exists())
        {
            creator.Create();
        }
        var script = database.GenerateCreateScript();
        // The full create script is cut into statements at each ";" that ends a line.
        foreach (var statement in script.Split(";" + Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
        {
            // For example, "CREATE UNIQUE INDEX ..." becomes "CREATE UNIQUE INDEX IF NOT EXISTS
            // ...", and "CREATE TABLE ..." becomes "CREATE TABLE IF NOT EXISTS ...". The
            // StartsWith check then drops any statement that does not begin with CREATE, such as
            // ALTER TABLE.
            var sql = Regex.Replace(statement.Trim(), @"^CREATE (UNIQUE )?(TABLE|INDEX) ", "CREATE $1$2 IF NOT EXISTS ");
            if (sql.StartsWith("CREATE", StringComparison.Ordinal))
            {
                database.ExecuteSqlRaw(sql);
            }
        }
    }
}

/// <summary>Creates the missing tables of a context when the program starts.</summary>
public class SchemaCreator<TContext>(IServiceScopeFactory scopeFactory) : IHostedService where TContext : DbContext
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The context is scoped and this service is a singleton, so a scope is made for the work.
        // StartAsync returns only after the tables exist, so hosted services started later find
        // them.
        using var scope = scopeFactory.CreateScope();
        scope.ServiceProvider.GetRequiredService<TContext>().Database.CreateMissingTables();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
