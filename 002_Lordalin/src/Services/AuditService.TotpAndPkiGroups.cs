/*
 * Stores and reads back several small data sets in the live database behind AuditService: GPO scan
 * snapshots and their PKI settings, statistics runs, a log of end-of-life emails, TOTP user
 * secrets, and PKI group records. Each public method opens its own connection through
 * OpenLiveConnection, runs one or a few commands, and disposes of everything before it returns.
 * Most methods first call EnsureInitialized, and many also return early when _initialized is
 * false. Failures are swallowed: reads give back empty collections, null or zeros, and writes
 * return quietly, sometimes after a log line. Upserts and other engine-sensitive SQL are chosen
 * per engine from _liveDbType.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lordalin.Services;

public static partial class AuditService
{
    /// <summary>
    /// Returns the cached GPO list and the timestamp it was cached at, or nulls if nothing fresh is available.
    /// </summary>
    public static (List<GpoService.GpoInfo>? Gpos, DateTime CachedAt) LoadGpoList(int maxAgeDays = 7)
    {
        // The snapshot is identified by the newest ScannedAt value, and only rows carrying exactly
        // that value are returned, so rows from older scans left in the table are ignored.
        try
        {
            EnsureInitialized();
            // If EnsureInitialized could not set up the database, the caller sees the same result
            // as when there is no cache.
            if (!_initialized) return (null, DateTime.MinValue);

            using (var conn = OpenLiveConnection())
            {
                string? ts;
                using (var maxCmd = conn.CreateCommand())
                {
                    maxCmd.CommandText = "SELECT MAX(ScannedAt) FROM GpoCache";
                    object? scalarTs = maxCmd.ExecuteScalar();
                    // On an empty table MAX yields SQL NULL, which arrives as DBNull; both forms
                    // mean no cache.
                    if (scalarTs == null || scalarTs is DBNull) return (null, DateTime.MinValue);
                    // The raw stored string is kept and reused as the @ts parameter, so the second
                    // query matches rows against the stored form rather than against a reformatted
                    // DateTime.
                    ts = scalarTs.ToString()!;
                }

                // A timestamp that won't parse counts as no cache.
                if (!DateTime.TryParse(ts, out DateTime cachedAt))
                    return (null, DateTime.MinValue);
                // The age is measured against local Now. With maxAgeDays 7, a snapshot 8 days old
                // gives TotalDays of about 8, which is over 7, so it is rejected. One exactly 7.0
                // days old still passes, because the test is greater-than.
                if ((DateTime.Now - cachedAt).TotalDays > maxAgeDays)
                    return (null, DateTime.MinValue);

                var list = new List<GpoService.GpoInfo>();
                using (var gpoCmd = conn.CreateCommand())
                {
                    gpoCmd.CommandText = "SELECT Guid, Name, SysvolPath, Domain, GpcVersion FROM GpoCache WHERE ScannedAt = @ts";
                    AddDbParam(gpoCmd, "@ts", ts);
                    using var reader = gpoCmd.ExecuteReader();
                    // GpoInfo takes Name (column 1) before Guid (column 0), and a NULL GpcVersion
                    // becomes 0.
                    while (reader.Read())
                        list.Add(new GpoService.GpoInfo(
                            reader.GetString(1), reader.GetString(0),
                            reader.GetString(2), reader.GetString(3),
                            reader.IsDBNull(4) ? 0 : reader.GetInt32(4)));
                }
                return (list, cachedAt);
            }
        }
        catch { return (null, DateTime.MinValue); }
    }

    /// <summary>
    /// Returns a dictionary of GPO GUID → (GpcVersion, GpoName, GpoDomain) from the GpoScanMeta table.
    /// Empty dict if the table can't be read.
    /// </summary>
    public static Dictionary<string, (int GpcVersion, string GpoName, string GpoDomain)> GetCachedGpoVersions()
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return new();
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT GpoGuid, GpcVersion, GpoName, GpoDomain FROM GpoScanMeta";
            using var reader = cmd.ExecuteReader();
            // Keys ignore case, so GUIDs that differ only in letter case share one entry, and the
            // later row read overwrites the earlier one.
            var result = new Dictionary<string, (int, string, string)>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
                result[reader.GetString(0)] = (reader.GetInt32(1), reader.GetString(2), reader.GetString(3));
            return result;
        }
        catch { return new(); }
    }

    /// <summary>
    /// Reads back the rows SaveCachedGpoSettings stored for one GPO. There is no ORDER BY, so row
    /// order is up to the database. An unknown GUID or any error gives an empty list.
    /// </summary>
    public static List<GpoService.GpoPkiSetting> GetCachedGpoSettings(string gpoGuid)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return new();
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Scope, Category, Setting, Value, KeyPath, RawData FROM GpoSettingsCache WHERE GpoGuid = @guid";
            AddDbParam(cmd, "@guid", gpoGuid);
            using var reader = cmd.ExecuteReader();
            var list = new List<GpoService.GpoPkiSetting>();
            while (reader.Read())
            {
                // A NULL RawData becomes a null array, mirroring the DBNull written on save; a
                // non-null value is cast straight to byte[].
                byte[]? raw = reader.IsDBNull(5) ? null : (byte[])reader[5];
                list.Add(new GpoService.GpoPkiSetting(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                                     reader.GetString(3), reader.GetString(4), raw));
            }
            return list;
        }
        catch { return new(); }
    }

    /// <summary>
    /// Replaces everything cached for one GPO in a single transaction: it upserts the GpoScanMeta
    /// row, deletes the old settings rows, then inserts the new ones. If any step throws, the
    /// transaction is disposed without Commit, which rolls it back and leaves the previous cache
    /// intact.
    /// </summary>
    public static void SaveCachedGpoSettings(GpoService.GpoInfo gpo, List<GpoService.GpoPkiSetting> settings)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            // Every command below sets Transaction = tx so that it runs inside this transaction
            // and is covered by the rollback.
            using var tx = conn.BeginTransaction();

            // Upsert GpoScanMeta keyed on GpoGuid, recording the GPC version of the GPO.
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Any engine other than SqlServer and MySQL takes the ON CONFLICT form, since
                // there is no separate PostgreSQL case here.
                cmd.CommandText = _liveDbType switch
                {
                    "SqlServer" => "MERGE GpoScanMeta AS t USING (SELECT @guid AS GpoGuid) AS s ON t.GpoGuid=s.GpoGuid WHEN MATCHED THEN UPDATE SET GpoName=@name, GpoDomain=@dom, GpcVersion=@ver, ScannedAt=@ts WHEN NOT MATCHED THEN INSERT (GpoGuid,GpoName,GpoDomain,GpcVersion,ScannedAt) VALUES (@guid,@name,@dom,@ver,@ts);",
                    "MySQL" => "INSERT INTO GpoScanMeta (GpoGuid,GpoName,GpoDomain,GpcVersion,ScannedAt) VALUES (@guid,@name,@dom,@ver,@ts) ON DUPLICATE KEY UPDATE GpoName=@name, GpoDomain=@dom, GpcVersion=@ver, ScannedAt=@ts",
                    _ => "INSERT INTO GpoScanMeta (GpoGuid,GpoName,GpoDomain,GpcVersion,ScannedAt) VALUES (@guid,@name,@dom,@ver,@ts) ON CONFLICT(GpoGuid) DO UPDATE SET GpoName=excluded.GpoName, GpoDomain=excluded.GpoDomain, GpcVersion=excluded.GpcVersion, ScannedAt=excluded.ScannedAt",
                };
                AddDbParam(cmd, "@guid", gpo.Guid);
                AddDbParam(cmd, "@name", gpo.Name);
                AddDbParam(cmd, "@dom", gpo.Domain);
                AddDbParam(cmd, "@ver", gpo.GpcVersion);
                // ScannedAt is written as UTC text with a literal " UTC" suffix, in the form
                // yyyy-MM-dd HH:mm:ss UTC.
                AddDbParam(cmd, "@ts", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
                cmd.ExecuteNonQuery();
            }
            using (var delCmd = conn.CreateCommand())
            {
                delCmd.Transaction = tx;
                // Delete-then-insert, rather than a per-row upsert, drops settings that are no
                // longer in the list. An empty list leaves the GPO with no settings rows while its
                // meta row is still updated.
                delCmd.CommandText = "DELETE FROM GpoSettingsCache WHERE GpoGuid = @guid";
                AddDbParam(delCmd, "@guid", gpo.Guid);
                delCmd.ExecuteNonQuery();
            }
            foreach (var s in settings)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO GpoSettingsCache (GpoGuid, Scope, Category, Setting, Value, KeyPath, RawData) VALUES (@guid, @scope, @cat, @setting, @val, @key, @raw)";
                AddDbParam(cmd, "@guid", gpo.Guid);
                AddDbParam(cmd, "@scope", s.Scope);
                AddDbParam(cmd, "@cat", s.Category);
                AddDbParam(cmd, "@setting", s.Setting);
                AddDbParam(cmd, "@val", s.Value);
                AddDbParam(cmd, "@key", s.KeyPath);
                // A null RawData is passed as DBNull.Value, because ADO.NET parameters express SQL
                // NULL that way rather than with a plain null.
                AddDbParam(cmd, "@raw", (object?)s.RawData ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            // Commit runs only after every insert has succeeded.
            tx.Commit();
        }
        catch { /* never let a cache write break the UI */ }
    }

    // ── Statistics History ──

    public static (List<StatisticsEntryRecord> Entries, string ViewType) LoadStatisticsRun(long runId)
    {
        try
        {
            // Uses EnsureStatisticsTables instead of EnsureInitialized and does not check
            // _initialized.
            EnsureStatisticsTables();
            using var conn = OpenLiveConnection();

            string viewType = "";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT ViewType FROM StatisticsRun WHERE RunId = $runId";
                AddDbParam(cmd, "$runId", runId);
                // A missing run gives an empty ViewType. The entries query still runs and then
                // returns an empty list.
                viewType = cmd.ExecuteScalar()?.ToString() ?? "";
            }

            var entries = new List<StatisticsEntryRecord>();
            using (var cmd = conn.CreateCommand())
            {
                // There is no ORDER BY, so entries come back in the database's order. Count is
                // read as a 32-bit integer.
                cmd.CommandText = "SELECT CaName, TemplateName, Count FROM StatisticsEntry WHERE RunId = $runId";
                AddDbParam(cmd, "$runId", runId);
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                    entries.Add(new StatisticsEntryRecord(rdr.GetString(0), rdr.GetString(1), rdr.GetInt32(2)));
            }

            return (entries, viewType);
        }
        catch { return (new(), ""); }
    }

    // ── EOL Email history ──
    // Tracking is keyed on (CaConfig, RequestId): CaConfig disambiguates between
    // two CAs that both happen to use the same NumericRequestId for a request.
    // Best-effort: a logging failure must never break the send flow.

    private static void EnsureEolEmailLogTable()
    {
        // Runs on every record or load of the log. IF NOT EXISTS makes repeat runs no-ops, and
        // failures are swallowed, so any later insert or select fails and is swallowed in turn.
        try
        {
            // If _dbPath is null, GetDirectoryName returns null, and CreateDirectory throws, which
            // the catch absorbs before any table is created.
            Directory.CreateDirectory(Path.GetDirectoryName(_dbPath!)!);
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // The composite primary key allows one row per (CaConfig, RequestId), and the ON
            // CONFLICT upsert in RecordEolEmailSent depends on it.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS EolEmailLog (
                    CaConfig   TEXT NOT NULL,
                    RequestId  TEXT NOT NULL,
                    CaName     TEXT NOT NULL DEFAULT '',
                    CommonName TEXT NOT NULL DEFAULT '',
                    SentAt     TEXT NOT NULL,
                    SentBy     TEXT NOT NULL,
                    PRIMARY KEY (CaConfig, RequestId)
                );
                CREATE INDEX IF NOT EXISTS IX_EolEmail_SentAt ON EolEmailLog(SentAt DESC);
                """;
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// A repeat send for the same request overwrites the earlier row, so the log keeps only the
    /// latest send for each request.
    /// </summary>
    public static void RecordEolEmailSent(string caConfig, string requestId, string caName, string commonName)
    {
        try
        {
            EnsureEolEmailLogTable();
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO EolEmailLog (CaConfig, RequestId, CaName, CommonName, SentAt, SentBy)
                VALUES ($cfg, $rid, $caName, $cn, $at, $by)
                ON CONFLICT(CaConfig, RequestId) DO UPDATE SET
                    CaName     = excluded.CaName,
                    CommonName = excluded.CommonName,
                    SentAt     = excluded.SentAt,
                    SentBy     = excluded.SentBy
                """;
            AddDbParam(cmd, "$cfg", caConfig);
            AddDbParam(cmd, "$rid", requestId);
            AddDbParam(cmd, "$caName", caName);
            AddDbParam(cmd, "$cn", commonName);
            // SentAt uses local time to the minute, and SentBy takes the current _actor.
            AddDbParam(cmd, "$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            AddDbParam(cmd, "$by", _actor);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Returns the full EOL email log keyed by "{CaConfig}|{RequestId}" (lower-cased key for lookup).
    /// Always returns a non-null dictionary — empty if the table is unreachable or empty.
    /// </summary>
    public static Dictionary<string, EolEmailLogEntry> LoadEolEmailLog()
    {
        // The dictionary is created before the try, so rows read before a failure are still
        // returned.
        var dict = new Dictionary<string, EolEmailLogEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EnsureEolEmailLogTable();
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT CaConfig, RequestId, CaName, CommonName, SentAt, SentBy FROM EolEmailLog";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var e = new EolEmailLogEntry(rdr.GetString(0), rdr.GetString(1), rdr.GetString(2),
                                             rdr.GetString(3), rdr.GetString(4), rdr.GetString(5));
                // The key is lower-cased even though the comparer already ignores case. For
                // example, CaConfig "Host\CA" with RequestId "42" is stored under "host\ca|42".
                // Callers must build the same config|id form to look an entry up.
                dict[(e.CaConfig + "|" + e.RequestId).ToLowerInvariant()] = e;
            }
        }
        catch { }
        return dict;
    }

    // ── TOTP Secrets ──

    public static void SaveTotpUser(string username, string secret)
    {
        // Unlike the PKI group methods, this does not check _initialized. The SqlServer branch
        // finds an existing row by comparing LOWER(Username); the other branches rely on a key
        // conflict on Username.
        try
        {
            EnsureInitialized();
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = _liveDbType switch
            {
                "SqlServer" => "MERGE TotpUsers AS t USING (SELECT @user AS Username) AS s ON LOWER(t.Username)=LOWER(s.Username) WHEN MATCHED THEN UPDATE SET Secret=@secret, RegisteredAt=@at WHEN NOT MATCHED THEN INSERT (Username,Secret,RegisteredAt) VALUES (@user,@secret,@at);",
                "MySQL" => "INSERT INTO TotpUsers (Username,Secret,RegisteredAt) VALUES (@user,@secret,@at) ON DUPLICATE KEY UPDATE Secret=@secret, RegisteredAt=@at",
                "PostgreSQL" => "INSERT INTO TotpUsers (Username,Secret,RegisteredAt) VALUES (@user,@secret,@at) ON CONFLICT(Username) DO UPDATE SET Secret=EXCLUDED.Secret, RegisteredAt=EXCLUDED.RegisteredAt",
                _ => "INSERT INTO TotpUsers (Username,Secret,RegisteredAt) VALUES (@user,@secret,@at) ON CONFLICT(Username) DO UPDATE SET Secret=excluded.Secret, RegisteredAt=excluded.RegisteredAt",
            };
            AddDbParam(cmd, "@user", username);
            AddDbParam(cmd, "@secret", secret);
            // RegisteredAt is reset to local time, to the minute, on every save, including an
            // update of an existing user.
            AddDbParam(cmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose("SaveTotpUser suppressed: " + ex.Message); }
    }

    public static TotpUser? LoadTotpUser(string username)
    {
        try
        {
            EnsureInitialized();
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // Usernames are matched case-insensitively by lowering both sides. SQL Server uses TOP
            // 1 and the other engines use LIMIT 1 to take a single row.
            cmd.CommandText = _liveDbType == "SqlServer"
                ? "SELECT TOP 1 Username, Secret, RegisteredAt FROM TotpUsers WHERE LOWER(Username) = LOWER(@user)"
                : "SELECT Username, Secret, RegisteredAt FROM TotpUsers WHERE LOWER(Username) = LOWER(@user) LIMIT 1";
            AddDbParam(cmd, "@user", username);
            using var rdr = cmd.ExecuteReader();
            if (rdr.Read())
            {
                // Only the first matching row is used; no match, or an error, falls through to
                // return null.
                return new TotpUser(rdr.GetString(0), rdr.GetString(1), rdr.GetString(2));
            }
        }
        catch (Exception ex) { AppLogger.Verbose("LoadTotpUser suppressed: " + ex.Message); }
        return null;
    }

    public static List<TotpUser> LoadAllTotpUsers()
    {
        var result = new List<TotpUser>();
        try
        {
            EnsureInitialized();
            using var conn = OpenLiveConnection();
            // Logs the engine type and the connection's database and data source, with "(null)"
            // for missing values, but not any secrets.
            AppLogger.Info($"LoadAllTotpUsers: liveDb={_liveDbType}, conn={conn.Database ?? "(null)"}/{conn.DataSource ?? "(null)"}");
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Username, Secret, RegisteredAt FROM TotpUsers ORDER BY Username";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                result.Add(new TotpUser(rdr.GetString(0), rdr.GetString(1), rdr.GetString(2)));
            }
            AppLogger.Info($"LoadAllTotpUsers: returned {result.Count} user(s)");
        }
        catch (Exception ex) { AppLogger.Error("LoadAllTotpUsers FAILED: " + ex.Message, null); }
        return result;
    }

    /// <summary>
    /// Quick stats: total audit entries and DB file size.
    /// Returns (0, 0) on any failure.
    /// </summary>
    public static (long RunningApps, long DbSize) GetDbStats()
    {
        try
        {
            EnsureInitialized();
            long count = 0;
            using (var conn = OpenLiveConnection())
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM AuditLog";
                // A null scalar becomes 0. Convert.ToInt64 accepts whichever integer type the
                // provider returns for COUNT(*).
                count = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
            // The size is that of the file at DbPath, and it is 0 when no file exists there.
            long size = File.Exists(DbPath) ? new FileInfo(DbPath).Length : 0;
            return (count, size);
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// Deletes every row whose username matches case-insensitively; a name with no match deletes
    /// nothing and raises no error.
    /// </summary>
    public static void RemoveTotpUser(string username)
    {
        try
        {
            EnsureInitialized();
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM TotpUsers WHERE LOWER(Username) = LOWER(@user)";
            AddDbParam(cmd, "@user", username);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose("RemoveTotpUser suppressed: " + ex.Message); }
    }

    // ── PKI Groups ──

    private static string[] GetV2CreateTablesSql(string dbType)
    {
        // Returns three idempotent CREATE statements per engine, for PkiGroups, PkiGroupConfigs
        // and AppKv. SQL Server gets an INFORMATION_SCHEMA existence check, because it has no
        // CREATE TABLE IF NOT EXISTS. The Key and Value columns are quoted in each engine's own
        // style, and Marked is BIT, TINYINT(1), BOOLEAN or INTEGER depending on the engine.
        return dbType switch
        {
            "SqlServer" => new[] {
                "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'PkiGroups') CREATE TABLE PkiGroups (Name NVARCHAR(256) NOT NULL PRIMARY KEY, Dn NVARCHAR(1024) NOT NULL DEFAULT '', Description NVARCHAR(512) NOT NULL DEFAULT '', Marked BIT NOT NULL DEFAULT 0)",
                "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'PkiGroupConfigs') CREATE TABLE PkiGroupConfigs (GroupName NVARCHAR(256) NOT NULL PRIMARY KEY, ConfigJson NVARCHAR(MAX) NOT NULL DEFAULT '')",
                "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'AppKv') CREATE TABLE AppKv ([Key] NVARCHAR(256) NOT NULL PRIMARY KEY, [Value] NVARCHAR(MAX) NOT NULL DEFAULT '')",
            },
            "MySQL" => new[] {
                "CREATE TABLE IF NOT EXISTS PkiGroups (Name VARCHAR(256) NOT NULL, Dn VARCHAR(1024) NOT NULL DEFAULT '', Description VARCHAR(512) NOT NULL DEFAULT '', Marked TINYINT(1) NOT NULL DEFAULT 0, PRIMARY KEY (Name))",
                "CREATE TABLE IF NOT EXISTS PkiGroupConfigs (GroupName VARCHAR(256) NOT NULL, ConfigJson LONGTEXT NOT NULL, PRIMARY KEY (GroupName))",
                "CREATE TABLE IF NOT EXISTS AppKv (`Key` VARCHAR(256) NOT NULL, `Value` LONGTEXT NOT NULL, PRIMARY KEY (`Key`))",
            },
            "PostgreSQL" => new[] {
                "CREATE TABLE IF NOT EXISTS PkiGroups (Name VARCHAR(256) NOT NULL PRIMARY KEY, Dn VARCHAR(1024) NOT NULL DEFAULT '', Description VARCHAR(512) NOT NULL DEFAULT '', Marked BOOLEAN NOT NULL DEFAULT FALSE)",
                "CREATE TABLE IF NOT EXISTS PkiGroupConfigs (GroupName VARCHAR(256) NOT NULL PRIMARY KEY, ConfigJson TEXT NOT NULL DEFAULT '')",
                "CREATE TABLE IF NOT EXISTS AppKv (\"Key\" VARCHAR(256) NOT NULL PRIMARY KEY, \"Value\" TEXT NOT NULL DEFAULT '')",
            },
            _ => new[] {
                "CREATE TABLE IF NOT EXISTS PkiGroups (Name TEXT PRIMARY KEY NOT NULL, Dn TEXT NOT NULL DEFAULT '', Description TEXT NOT NULL DEFAULT '', Marked INTEGER NOT NULL DEFAULT 0)",
                "CREATE TABLE IF NOT EXISTS PkiGroupConfigs (GroupName TEXT PRIMARY KEY NOT NULL, ConfigJson TEXT NOT NULL DEFAULT '')",
                "CREATE TABLE IF NOT EXISTS AppKv (Key TEXT PRIMARY KEY NOT NULL, Value TEXT NOT NULL DEFAULT '')",
            },
        };
    }

    public static Dictionary<string, string> LoadPkiGroups()
    {
        // Maps group name to DN only. Names are compared ignoring case, so a later row overwrites
        // an earlier one whose name differs only in case.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EnsureInitialized();
            if (!_initialized) return result;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Name, Dn FROM PkiGroups";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                result[rdr.GetString(0)] = rdr.GetString(1);
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
        return result;
    }

    /// <summary>Full PkiGroups rows keyed by group name: (Dn, Description, Marked).</summary>
    public static Dictionary<string, (string Dn, string Description, bool Marked)> LoadPkiGroupsFull()
    {
        var result = new Dictionary<string, (string, string, bool)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EnsureInitialized();
            if (!_initialized) return result;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Name, Dn, Description, Marked FROM PkiGroups";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                result[rdr.GetString(0)] = (rdr.GetString(1), rdr.GetString(2), Convert.ToBoolean(rdr.GetValue(3)));
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
        return result;
    }

    /// <summary>Names of the PkiGroups rows whose Marked flag is set.</summary>
    public static List<string> LoadMarkedPkiGroups()
    {
        var result = new List<string>();
        try
        {
            EnsureInitialized();
            if (!_initialized) return result;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // A PostgreSQL BOOLEAN column cannot be compared to the integer 1, so that engine gets
            // the TRUE literal; the others store 1 or 0.
            cmd.CommandText = _liveDbType == "PostgreSQL"
                ? "SELECT Name FROM PkiGroups WHERE Marked = TRUE"
                : "SELECT Name FROM PkiGroups WHERE Marked = 1";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                result.Add(rdr.GetString(0));
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
        return result;
    }

    public static void SavePkiGroup(string name, string dn, string description = "", bool marked = false)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // The upsert overwrites Dn, Description and Marked all at once. For example,
            // SavePkiGroup(name, dn) on an existing marked group with a description resets its
            // description to "" and Marked to false.
            cmd.CommandText = _liveDbType switch
            {
                "SqlServer" => "MERGE PkiGroups AS t USING (SELECT @name AS Name) AS s ON t.Name = s.Name WHEN MATCHED THEN UPDATE SET Dn=@dn, Description=@desc, Marked=@marked WHEN NOT MATCHED THEN INSERT (Name,Dn,Description,Marked) VALUES (@name,@dn,@desc,@marked);",
                "MySQL" => "INSERT INTO PkiGroups (Name,Dn,Description,Marked) VALUES (@name,@dn,@desc,@marked) ON DUPLICATE KEY UPDATE Dn=@dn, Description=@desc, Marked=@marked",
                "PostgreSQL" => "INSERT INTO PkiGroups (Name,Dn,Description,Marked) VALUES (@name,@dn,@desc,@marked) ON CONFLICT(Name) DO UPDATE SET Dn=EXCLUDED.Dn, Description=EXCLUDED.Description, Marked=EXCLUDED.Marked",
                _ => "INSERT INTO PkiGroups (Name,Dn,Description,Marked) VALUES (@name,@dn,@desc,@marked) ON CONFLICT(Name) DO UPDATE SET Dn=excluded.Dn, Description=excluded.Description, Marked=excluded.Marked",
            };
            AddDbParam(cmd, "@name", name);
            AddDbParam(cmd, "@dn", dn);
            AddDbParam(cmd, "@desc", description);
            // The flag is bound as a bool, as AuditLog's Success is; each engine's driver stores it in
            // the column's own form (BOOLEAN on PostgreSQL, 1 or 0 elsewhere).
            AddDbParam(cmd, "@marked", marked);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    public static void SetPkiGroupMarked(string name, bool marked)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // Changes only the flag. A name that matches no row updates nothing and raises no
            // error, and the match follows the database's own comparison rather than LOWER.
            cmd.CommandText = "UPDATE PkiGroups SET Marked=@marked WHERE Name=@name";
            AddDbParam(cmd, "@marked", marked);
            AddDbParam(cmd, "@name", name);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    public static void DeletePkiGroup(string name)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // Removes only the PkiGroups row; any PkiGroupConfigs row with the same GroupName is
            // left as it is.
            cmd.CommandText = "DELETE FROM PkiGroups WHERE Name=@name";
            AddDbParam(cmd, "@name", name);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }
}
