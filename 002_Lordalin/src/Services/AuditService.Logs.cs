using System.Data;
using System.Globalization;

namespace Lordalin.Services;

// The Logs tab's query, the archive-in-progress flag and the licence read-out the console asks
// AuditService for.
public static partial class AuditService
{
    private static int _archiveRuns;

    /// <summary>True while an archive run (<see cref="Archive"/>) is moving rows out of the live log.</summary>
    public static bool IsArchiving => Volatile.Read(ref _archiveRuns) > 0;

    public static (int Count, string Path) Archive(
        int    olderThanDays,
        string? externalDbType   = null,
        string? externalConnStr  = null)
    {
        Interlocked.Increment(ref _archiveRuns);
        try { return ArchiveCore(olderThanDays, externalDbType, externalConnStr); }
        finally { Interlocked.Decrement(ref _archiveRuns); }
    }

    /// <summary>True when this installation's trial or licence has run out (also when it cannot be read).</summary>
    public static bool IsLicenseExpired()
    {
        try
        {
            return Models.AppSettings.GetLicenseStatus(Models.AppSettings.GetOrCreateInstallationId(), string.Empty)
                   == Models.AppSettings.LicenseStatus.Expired;
        }
        catch { return true; }
    }

    /// <summary>Result of <see cref="GetLogs"/>: the rows (columns Id, Timestamp, Actor, Machine,
    /// Action, Target, Details, Success), or why there are none.</summary>
    public sealed class AuditLogQueryResult
    {
        public bool ValidationPassed { get; set; }
        public string ErrorMessage { get; set; } = "";
        public DataTable Events { get; set; } = new DataTable("AuditLog");
    }

    /// <summary>
    /// Audit rows newest first, between the UTC bounds <paramref name="fromUtc"/> and
    /// <paramref name="toUtc"/> ("yyyy-MM-dd HH:mm:ss", inclusive; null leaves that end open).
    /// <paramref name="limit"/> 0 returns every row; <paramref name="offset"/> skips the newest rows.
    /// </summary>
    public static AuditLogQueryResult GetLogs(int limit, int offset, string? fromUtc, string? toUtc)
    {
        var result = new AuditLogQueryResult();
        const string fmt = "yyyy-MM-dd HH:mm:ss";
        if (limit < 0 || offset < 0)
        {
            result.ErrorMessage = "Limit and offset must not be negative.";
            return result;
        }
        foreach (var bound in new[] { fromUtc, toUtc })
            if (bound != null && !DateTime.TryParseExact(bound, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                result.ErrorMessage = $"Invalid date '{bound}' (expected {fmt}).";
                return result;
            }
        try
        {
            EnsureInitialized();
            if (!_initialized)
            {
                result.ErrorMessage = "Audit database is not available: " + (InitError ?? "not initialized");
                return result;
            }
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            var where = new List<string>();
            // Stored timestamps read "yyyy-MM-dd HH:mm:ss UTC", so the bounds take the same suffix
            // and compare as text.
            if (fromUtc != null) { where.Add("Timestamp >= @from"); AddDbParam(cmd, "@from", fromUtc + " UTC"); }
            if (toUtc   != null) { where.Add("Timestamp <= @to");   AddDbParam(cmd, "@to",   toUtc + " UTC"); }
            string sql = "SELECT Id, Timestamp, Actor, Machine, Action, Target, Details, Success FROM AuditLog" +
                         (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY Id DESC";
            if (limit > 0 || offset > 0)
            {
                sql += _liveDbType == "SqlServer"
                    ? " OFFSET @off ROWS" + (limit > 0 ? " FETCH NEXT @lim ROWS ONLY" : "")
                    : " LIMIT @lim OFFSET @off";
                AddDbParam(cmd, "@off", offset);
                if (limit > 0 || _liveDbType != "SqlServer") AddDbParam(cmd, "@lim", limit > 0 ? limit : int.MaxValue);
            }
            cmd.CommandText = sql;

            var t = result.Events;
            t.Columns.Add("Id", typeof(long));
            foreach (var c in new[] { "Timestamp", "Actor", "Machine", "Action", "Target", "Details" }) t.Columns.Add(c, typeof(string));
            t.Columns.Add("Success", typeof(bool));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                t.Rows.Add(Convert.ToInt64(reader.GetValue(0)), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.GetString(4), reader.GetString(5), reader.GetString(6), Convert.ToBoolean(reader.GetValue(7)));
            result.ValidationPassed = true;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
        }
        return result;
    }
}
