using Lordalin.Services;

namespace Lordalin.Helpers;

/// <summary>Connection strings of the console's own SQLite database.</summary>
public static class DatabaseHelper
{
    /// <summary>
    /// The audit database's SQLite connection string: its file and the key derived for it
    /// (the same string <see cref="AuditService"/> opens).
    /// </summary>
    public static string BuildSqliteConnectionString() => AuditService.SqliteConnStr;
}
