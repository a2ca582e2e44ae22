/*
 * Builds SQLite connection text for a given file, with shared cache mode enabled.
 */
using Microsoft.Data.Sqlite;

namespace rallezo.Domain;

public static class DatabaseConnection
{
    public static string For(string databasePath) => new SqliteConnectionStringBuilder
    {
        DataSource = databasePath,
        Cache = SqliteCacheMode.Shared
    }.ToString();
}
