using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Database;

namespace ALDENO.API.Data;

/// <summary>The server version of a connection string, detected once per process.</summary>
public static class MySqlServerVersionCache
{
    public static ServerVersion Get(string connectionString) => DatabaseSchema.GetServerVersion(connectionString);
}
