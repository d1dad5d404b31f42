/*
 * Stores and reads server scan snapshots, user reference URLs and archived revoked-certificate
 * records, and deletes GPO and statistics runs, all in whichever database backend _liveDbType
 * selects. Most public methods first call an Ensure…Table method that creates its table and
 * indexes with backend-specific DDL when missing; SQLite is the fallback dialect. Every method
 * opens its own connection through OpenLiveConnection and binds values through $-named parameters.
 * Errors are swallowed throughout: writers then do nothing, and readers return null or an empty or
 * partial collection, so callers cannot tell "no data" from a failure.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lordalin.Models;

namespace Lordalin.Services;

public static partial class AuditService
{
    /// <summary>
    /// Erstellt die ServerScanData-Tabelle auf dem laufenden DB-Backend, falls nicht vorhanden.
    /// Wird aufgerufen bevor SaveOfflineCollectionData, GetLastOfflineCollectionTime und
    /// SaveServerScanBatch in Verbindung mit direktem OpenLiveConnection() genutzt werden.
    /// </summary>
    private static void EnsureServerScanTable()
    {
        try
        {
            // The SQLite database file may sit in a folder that does not exist yet, and the
            // connection cannot create the file without it; CreateDirectory does nothing when the
            // folder already exists.
            if (_liveDbType == "SQLite")
                Directory.CreateDirectory(Path.GetDirectoryName(_dbPath));

            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // Each dialect creates the table and its indexes only when they are missing, so
            // calling this before every read or write is harmless. SQL Server checks
            // INFORMATION_SCHEMA and declares inline indexes, while PostgreSQL and SQLite run
            // extra CREATE INDEX statements in the same command text. Any _liveDbType other than
            // the three named ones gets the SQLite DDL. ScanTime is stored as text, so MAX and
            // ORDER BY on it compare strings, not timestamps.
            cmd.CommandText = _liveDbType switch
            {
                "SqlServer" =>
                    """
                    IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'ServerScanData')
                    CREATE TABLE ServerScanData (
                        Id       BIGINT IDENTITY(1,1) PRIMARY KEY,
                        ScanTime NVARCHAR(64)  NOT NULL,
                        Server   NVARCHAR(256) NOT NULL,
                        Role     NVARCHAR(128) NOT NULL,
                        DataJson NVARCHAR(MAX) NOT NULL,
                        INDEX IX_SSD_ScanTime (ScanTime),
                        INDEX IX_SSD_Server   (Server))
                    """,
                "MySQL" =>
                    """
                    CREATE TABLE IF NOT EXISTS ServerScanData (
                        Id       BIGINT AUTO_INCREMENT PRIMARY KEY,
                        ScanTime VARCHAR(64)  NOT NULL,
                        Server   VARCHAR(256) NOT NULL,
                        Role     VARCHAR(128) NOT NULL,
                        DataJson LONGTEXT     NOT NULL,
                        INDEX IX_SSD_ScanTime (ScanTime),
                        INDEX IX_SSD_Server   (Server)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci
                    """,
                "PostgreSQL" =>
                    """
                    CREATE TABLE IF NOT EXISTS ServerScanData (
                        Id       BIGSERIAL PRIMARY KEY,
                        ScanTime TEXT NOT NULL,
                        Server   TEXT NOT NULL,
                        Role     TEXT NOT NULL,
                        DataJson TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_SSD_ScanTime ON ServerScanData(ScanTime);
                    CREATE INDEX IF NOT EXISTS IX_SSD_Server   ON ServerScanData(Server);
                    """,
                _ =>
                    """
                    CREATE TABLE IF NOT EXISTS ServerScanData (
                        Id       INTEGER PRIMARY KEY AUTOINCREMENT,
                        ScanTime TEXT    NOT NULL,
                        Server   TEXT    NOT NULL,
                        Role     TEXT    NOT NULL,
                        DataJson TEXT    NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_SSD_ScanTime ON ServerScanData(ScanTime);
                    CREATE INDEX IF NOT EXISTS IX_SSD_Server   ON ServerScanData(Server);
                    """
            };
            // If this fails, the exception is discarded without logging, and the caller's
            // following insert or select then fails on its own.
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Writes one row per call into the table that SaveServerScanBatch also uses. The role is
    /// prefixed with "Offline:" so these rows can be told apart from batch rows. Any failure,
    /// including a missing table, is discarded.
    /// </summary>
    public static void SaveOfflineCollectionData(string hostname, string roles, string dataJson)
    {
        try
        {
            EnsureServerScanTable();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO ServerScanData (ScanTime, Server, Role, DataJson)
                VALUES ($t, $s, $r, $d);
                """;
            // The "o" round-trip format is fixed-width ISO 8601 with a trailing Z. String ordering
            // therefore matches time ordering among values in this format, and
            // GetLastOfflineCollectionTime can parse it back as UTC.
            AddDbParam(cmd, "$t", DateTime.UtcNow.ToString("o"));
            AddDbParam(cmd, "$s", hostname);
            // Each call gets its own ScanTime, so every offline row counts as one distinct
            // ScanTime in the prune inside SaveServerScanBatch. It is deleted once ten newer
            // distinct values exist.
            AddDbParam(cmd, "$r", "Offline:" + roles);
            AddDbParam(cmd, "$d", dataJson);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Gibt den UTC-Zeitstempel der letzten Erfassung für den angegebenen Server zurück,
    /// oder null falls keine Erfassung vorhanden ist.
    /// </summary>
    public static DateTime? GetLastOfflineCollectionTime(string hostname)
    {
        try
        {
            EnsureServerScanTable();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // The query does not filter on Role, so batch rows for the same hostname count as
            // well; MAX picks the lexically largest ScanTime string.
            cmd.CommandText = "SELECT MAX(ScanTime) FROM ServerScanData WHERE Server = $s";
            var p = cmd.CreateParameter(); p.ParameterName = "$s"; p.Value = hostname;
            cmd.Parameters.Add(p);
            var result = cmd.ExecuteScalar();
            // A hostname with no rows makes MAX return SQL NULL, which arrives as DBNull and maps
            // to null here.
            if (result == null || result == DBNull.Value) return null;
            // RoundtripKind turns a trailing Z into DateTimeKind.Utc, so ToUniversalTime leaves
            // the value unchanged. A string without an offset becomes Unspecified, and
            // ToUniversalTime then treats it as local time. An unparsable value falls through to
            // the final return null.
            if (DateTime.TryParse(result.ToString(), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                return dt.ToUniversalTime();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
        return null;
    }

    /// <summary>
    /// Speichert einen vollständigen Batch-Scan in einem Schritt.
    /// Nach dem letzten Scan werden alle Eintraege aelter als die 10 neuesten Scans geloescht.
    /// </summary>
    public static void SaveServerScanBatch(
        string scanTime,
        IEnumerable<(string Server, string Role, ServerCollectionData Data)> entries)
    {
        try
        {
            EnsureServerScanTable();
            using var conn = OpenLiveConnection();
            // One transaction covers all inserts and the prune. If any step throws, the catch is
            // reached before Commit and the disposed transaction rolls back, so none of this batch
            // is stored and nothing is pruned.
            using var tx   = conn.BeginTransaction();
            // Every entry shares the same scanTime, so a whole batch counts as one distinct
            // ScanTime in the prune below. The entries sequence is enumerated once, inside the
            // transaction.
            foreach (var (srv, role, data) in entries)
            {
                // The payload is serialized with default JsonSerializer options;
                // LoadLatestServerScanDataAll reads it back with defaults as well.
                var json = JsonSerializer.Serialize(data);
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO ServerScanData (ScanTime, Server, Role, DataJson)
                    VALUES ($t, $srv, $role, $json)
                    """;
                AddDbParam(cmd, "$t", scanTime);
                AddDbParam(cmd, "$srv", srv);
                AddDbParam(cmd, "$role", role);
                AddDbParam(cmd, "$json", json);
                cmd.ExecuteNonQuery();
            }

            // The prune also runs when entries is empty, so an empty batch still trims old rows
            // and commits.
            using var prune = conn.CreateCommand();
            prune.Transaction = tx;
            // Rows survive only if their ScanTime is among the ten lexically largest distinct
            // values, regardless of server or role. For example, with 12 distinct ScanTime values,
            // every row of the two smallest is deleted. MySQL needs the extra derived table
            // because it rejects LIMIT inside an IN subquery and a subquery reading the DELETE
            // target directly. The default branch serves PostgreSQL and SQLite.
            prune.CommandText = _liveDbType switch
            {
                "SqlServer" => """
                    DELETE FROM ServerScanData
                    WHERE ScanTime NOT IN (
                        SELECT DISTINCT TOP 10 ScanTime FROM ServerScanData
                        ORDER BY ScanTime DESC
                    )
                    """,
                "MySQL" => """
                    DELETE FROM ServerScanData
                    WHERE ScanTime NOT IN (
                        SELECT ScanTime FROM (
                            SELECT DISTINCT ScanTime FROM ServerScanData
                            ORDER BY ScanTime DESC
                            LIMIT 10) AS recent
                    )
                    """,
                _ => """
                    DELETE FROM ServerScanData
                    WHERE ScanTime NOT IN (
                        SELECT DISTINCT ScanTime FROM ServerScanData
                        ORDER BY ScanTime DESC
                        LIMIT 10
                    )
                    """
            };
            prune.ExecuteNonQuery();

            tx.Commit();
        }
        catch { }
    }

    /// <summary>
    /// Loads the latest scan data for all servers from the active DB backend
    /// (i.e. the same records that appear on the Dashboard).
    /// </summary>
    public static Dictionary<string, ServerCollectionData> LoadLatestServerScanDataAll()
    {
        // Keys ignore case, so server names that differ only in case collapse into one entry, and
        // the last row read wins.
        var result = new Dictionary<string, ServerCollectionData>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EnsureServerScanTable();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // The correlated subquery keeps, for each server, only the rows carrying that server's
            // largest ScanTime string. If several rows share it, for example two roles in one
            // batch, each is read and overwrites the previous one. No ORDER BY decides which of
            // them ends up in the dictionary.
            cmd.CommandText = """
                SELECT Server, DataJson
                FROM ServerScanData s1
                WHERE ScanTime = (
                    SELECT MAX(ScanTime) FROM ServerScanData s2
                    WHERE s2.Server = s1.Server)
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The inner catch skips a row whose JSON does not parse and keeps the others. Rows
                // that deserialize to null are dropped. The outer catch returns whatever was
                // collected before the failure.
                try
                {
                    var srv  = reader.GetString(0);
                    var data = JsonSerializer.Deserialize<ServerCollectionData>(reader.GetString(1));
                    if (data != null) result[srv] = data;
                }
                catch { }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Loescht einen GPO-Scan-Lauf (RunId) mit allen zugehoerigen Setting-Eintraegen
    /// aus der GPO-Historien-Datenbank.
    /// </summary>
    public static void DeleteGpoRun(long runId)
    {
        try
        {
            // No Ensure call runs here, so a missing table makes the delete throw, and that is
            // discarded.
            using var conn = OpenLiveConnection();
            using var tx   = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Setting entries are deleted before their run row in the same command, and the
                // single $runId parameter feeds both statements. A failure in either statement
                // skips Commit, so the first delete is rolled back too.
                cmd.CommandText = "DELETE FROM GpoSettingEntry WHERE RunId = $runId;\r\n"
                                 + "DELETE FROM GpoRun           WHERE RunId = $runId;";
                AddDbParam(cmd, "$runId", runId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { }
    }

    /// <summary>
    /// Loescht einen Batch-Lauf (RunId) mit allen zugehoerigen Statistik-Eintraegen
    /// aus der Statistiken-Datenbank.
    /// </summary>
    public static void DeleteStatisticsRun(long runId)
    {
        try
        {
            using var conn = OpenLiveConnection();
            using var tx   = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Same pattern as DeleteGpoRun: entries first, then the run row, with one
                // parameter for both statements and rollback when Commit is not reached.
                cmd.CommandText = "DELETE FROM StatisticsEntry WHERE RunId = $runId;\r\n"
                                 + "DELETE FROM StatisticsRun    WHERE RunId = $runId;";
                AddDbParam(cmd, "$runId", runId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Zertifikat-Archiv
    // -------------------------------------------------------------------------

    private static void EnsureCertArchiveTable()
    {
        try
        {
            // As in EnsureServerScanTable, the SQLite folder must exist before the connection can
            // create the file.
            if (_liveDbType == "SQLite")
                Directory.CreateDirectory(Path.GetDirectoryName(_dbPath));
            using var conn = OpenLiveConnection();
            // Only the SQL Server table gets no secondary indexes. The MySQL table uses a
            // case-insensitive collation, PostgreSQL indexes LOWER(ArchivedBy), and SQLite indexes
            // ArchivedBy with NOCASE, all of which serve case-insensitive actor lookups. Columns
            // default to '' so inserts never need NULL. Unlike the scan table, failures here are
            // logged at verbose level.
            if (_liveDbType == "SqlServer")
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    """
                    IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'CertArchive')
                    CREATE TABLE CertArchive (
                        Id BIGINT IDENTITY(1,1) PRIMARY KEY,
                        ArchivedAt NVARCHAR(64) NOT NULL, ArchivedBy NVARCHAR(256) NOT NULL,
                        Machine NVARCHAR(256) NOT NULL, RequestId NVARCHAR(64) NOT NULL DEFAULT '',
                        CaName NVARCHAR(256) NOT NULL DEFAULT '', CommonName NVARCHAR(512) NOT NULL DEFAULT '',
                        RequesterName NVARCHAR(512) NOT NULL DEFAULT '', TemplateName NVARCHAR(256) NOT NULL DEFAULT '',
                        SerialNumber NVARCHAR(128) NOT NULL DEFAULT '', NotBefore NVARCHAR(64) NOT NULL DEFAULT '',
                        NotAfter NVARCHAR(64) NOT NULL DEFAULT '', Disposition NVARCHAR(128) NOT NULL DEFAULT '',
                        RevocationReason NVARCHAR(256) NOT NULL DEFAULT '',
                        ChangeManagementValue NVARCHAR(256) NOT NULL DEFAULT '')
                    """;
                cmd.ExecuteNonQuery();
            }
            else if (_liveDbType == "MySQL")
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    """
                    CREATE TABLE IF NOT EXISTS CertArchive (
                        Id                     BIGINT AUTO_INCREMENT PRIMARY KEY,
                        ArchivedAt             VARCHAR(64) NOT NULL,
                        ArchivedBy             VARCHAR(256) NOT NULL,
                        Machine                VARCHAR(256) NOT NULL,
                        RequestId              VARCHAR(64) NOT NULL DEFAULT '',
                        CaName                 VARCHAR(256) NOT NULL DEFAULT '',
                        CommonName             VARCHAR(512) NOT NULL DEFAULT '',
                        RequesterName          VARCHAR(512) NOT NULL DEFAULT '',
                        TemplateName           VARCHAR(256) NOT NULL DEFAULT '',
                        SerialNumber           VARCHAR(128) NOT NULL DEFAULT '',
                        NotBefore              VARCHAR(64) NOT NULL DEFAULT '',
                        NotAfter               VARCHAR(64) NOT NULL DEFAULT '',
                        Disposition            VARCHAR(128) NOT NULL DEFAULT '',
                        RevocationReason       VARCHAR(256) NOT NULL DEFAULT '',
                        ChangeManagementValue  VARCHAR(256) NOT NULL DEFAULT '',
                        INDEX IX_CA_ArchivedAt (ArchivedAt),
                        INDEX IX_CA_ArchivedBy (ArchivedBy)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci
                    """;
                cmd.ExecuteNonQuery();
            }
            else
            if (_liveDbType == "PostgreSQL")
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    """
                    CREATE TABLE IF NOT EXISTS CertArchive (
                        Id                     BIGSERIAL PRIMARY KEY,
                        ArchivedAt             TEXT NOT NULL,
                        ArchivedBy             TEXT NOT NULL,
                        Machine                TEXT NOT NULL,
                        RequestId              TEXT NOT NULL DEFAULT '',
                        CaName                 TEXT NOT NULL DEFAULT '',
                        CommonName             TEXT NOT NULL DEFAULT '',
                        RequesterName          TEXT NOT NULL DEFAULT '',
                        TemplateName           TEXT NOT NULL DEFAULT '',
                        SerialNumber           TEXT NOT NULL DEFAULT '',
                        NotBefore              TEXT NOT NULL DEFAULT '',
                        NotAfter               TEXT NOT NULL DEFAULT '',
                        Disposition            TEXT NOT NULL DEFAULT '',
                        RevocationReason       TEXT NOT NULL DEFAULT '',
                        ChangeManagementValue  TEXT NOT NULL DEFAULT ''
                    );
                    CREATE INDEX IF NOT EXISTS IX_CA_ArchivedAt ON CertArchive(ArchivedAt);
                    CREATE INDEX IF NOT EXISTS IX_CA_ArchivedBy ON CertArchive(LOWER(ArchivedBy));
                    """;
                cmd.ExecuteNonQuery();
            }
            else
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    """
                    CREATE TABLE IF NOT EXISTS CertArchive (
                        Id                     INTEGER PRIMARY KEY AUTOINCREMENT,
                        ArchivedAt             TEXT NOT NULL,
                        ArchivedBy             TEXT NOT NULL,
                        Machine                TEXT NOT NULL,
                        RequestId              TEXT NOT NULL DEFAULT '',
                        CaName                 TEXT NOT NULL DEFAULT '',
                        CommonName             TEXT NOT NULL DEFAULT '',
                        RequesterName          TEXT NOT NULL DEFAULT '',
                        TemplateName           TEXT NOT NULL DEFAULT '',
                        SerialNumber           TEXT NOT NULL DEFAULT '',
                        NotBefore              TEXT NOT NULL DEFAULT '',
                        NotAfter               TEXT NOT NULL DEFAULT '',
                        Disposition            TEXT NOT NULL DEFAULT '',
                        RevocationReason       TEXT NOT NULL DEFAULT '',
                        ChangeManagementValue  TEXT NOT NULL DEFAULT ''
                    );
                    CREATE INDEX IF NOT EXISTS IX_CA_ArchivedAt ON CertArchive(ArchivedAt);
                    CREATE INDEX IF NOT EXISTS IX_CA_ArchivedBy ON CertArchive(ArchivedBy COLLATE NOCASE);
                    """;
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    /// <summary>
    /// Creates the reference table when missing, with the same SQLite-directory step and fallback
    /// dialect as the other Ensure methods. ControlId is made case-insensitive per backend: a
    /// column collation in SQLite, a LOWER index in PostgreSQL, and the case-insensitive table
    /// collation in MySQL. SQL Server gets no ControlId index.
    /// </summary>
    private static void EnsureUserReferencesTable()
    {
        try
        {
            if (_liveDbType == "SQLite")
                Directory.CreateDirectory(Path.GetDirectoryName(_dbPath));
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = _liveDbType switch
            {
                "SqlServer" =>
                    "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'UserReferences')\r\n"
                    + "CREATE TABLE UserReferences (\r\n"
                    + "    Id INT IDENTITY(1,1) PRIMARY KEY,\r\n"
                    + "    ControlId NVARCHAR(256) NOT NULL,\r\n"
                    + "    Url NVARCHAR(1024) NOT NULL,\r\n"
                    + "    AddedBy NVARCHAR(256) NOT NULL DEFAULT '',\r\n"
                    + "    AddedAt NVARCHAR(64) NOT NULL DEFAULT '')",
                "MySQL" =>
                    "CREATE TABLE IF NOT EXISTS UserReferences (\r\n"
                    + "    Id        BIGINT AUTO_INCREMENT PRIMARY KEY,\r\n"
                    + "    ControlId VARCHAR(256) NOT NULL,\r\n"
                    + "    Url       VARCHAR(1024) NOT NULL,\r\n"
                    + "    AddedBy   VARCHAR(256) NOT NULL DEFAULT '',\r\n"
                    + "    AddedAt   VARCHAR(64) NOT NULL DEFAULT '',\r\n"
                    + "    INDEX IX_UR_ControlId (ControlId)\r\n"
                    + ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci",
                "PostgreSQL" =>
                    "CREATE TABLE IF NOT EXISTS UserReferences (\r\n"
                    + "    Id        BIGSERIAL PRIMARY KEY,\r\n"
                    + "    ControlId TEXT NOT NULL,\r\n"
                    + "    Url       TEXT NOT NULL,\r\n"
                    + "    AddedBy   TEXT NOT NULL DEFAULT '',\r\n"
                    + "    AddedAt   TEXT NOT NULL DEFAULT ''\r\n"
                    + ");\r\n"
                    + "CREATE INDEX IF NOT EXISTS IX_UR_ControlId ON UserReferences(LOWER(ControlId));",
                _ =>
                    "CREATE TABLE IF NOT EXISTS UserReferences (\r\n"
                    + "    Id        INTEGER PRIMARY KEY AUTOINCREMENT,\r\n"
                    + "    ControlId TEXT NOT NULL COLLATE NOCASE,\r\n"
                    + "    Url       TEXT NOT NULL,\r\n"
                    + "    AddedBy   TEXT NOT NULL DEFAULT '',\r\n"
                    + "    AddedAt   TEXT NOT NULL DEFAULT ''\r\n"
                    + ");\r\n"
                    + "CREATE INDEX IF NOT EXISTS IX_UR_ControlId "
                    + "ON UserReferences(ControlId COLLATE NOCASE);"
            };
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    public static void AddUserReference(string controlId, string url)
    {
        try
        {
            // No duplicate check is made, so adding the same control and URL twice stores two
            // rows.
            EnsureUserReferencesTable();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO UserReferences (ControlId, Url, AddedBy, AddedAt) "
                              + "VALUES ($cid, $url, $by, $at)";
            // Both values are trimmed, and GetUserReferenceUrls trims its lookup the same way. A
            // null controlId or url throws here, and the discarded exception means no row is
            // written.
            AddDbParam(cmd, "$cid", controlId.Trim());
            AddDbParam(cmd, "$url", url.Trim());
            AddDbParam(cmd, "$by",  _actor);
            // AddedAt is text in "yyyy-MM-dd HH:mm:ss UTC" layout with second resolution, and the
            // actor comes from the shared _actor field.
            AddDbParam(cmd, "$at",  DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    public static List<UserReference> LoadUserReferences()
    {
        var list = new List<UserReference>();
        try
        {
            EnsureUserReferencesTable();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // The list is newest first by Id; a failure while reading returns the rows read so
            // far.
            cmd.CommandText = "SELECT Id, ControlId, Url, AddedBy, AddedAt FROM UserReferences ORDER BY Id DESC";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                list.Add(new UserReference(rdr.GetInt32(0), rdr.GetString(1),
                                            rdr.GetString(2), rdr.GetString(3), rdr.GetString(4)));
        }
        catch { }
        return list;
    }

    public static List<string> GetUserReferenceUrls(string controlId)
    {
        var list = new List<string>();
        try
        {
            EnsureUserReferencesTable();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // LOWER on both sides makes the match case-insensitive on every backend, so a lookup
            // with " ABC-1 " finds a row stored as "abc-1". URLs come back oldest first, the
            // reverse of LoadUserReferences.
            cmd.CommandText = "SELECT Url FROM UserReferences WHERE LOWER(ControlId) = LOWER($cid) ORDER BY Id";
            AddDbParam(cmd, "$cid", controlId.Trim());
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read()) list.Add(rdr.GetString(0));
        }
        catch { }
        return list;
    }

    public static void DeleteUserReference(int id)
    {
        try
        {
            // No Ensure call runs here, so a missing table or an unknown id simply leaves the
            // table unchanged, with any exception discarded.
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM UserReferences WHERE Id = $id";
            AddDbParam(cmd, "$id", id);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>Archiviert einen widerrufenen Zertifikat-Eintrag.</summary>
    public static void LogRevokedCert(
        string requestId, string caName, string commonName, string requesterName,
        string templateName, string serialNumber, string notBefore, string notAfter,
        string disposition, string revocationReason,
        string changeManagementValue = "")
    {
        try
        {
            // The archive table is created on first use; ArchivedBy and Machine come from the
            // shared _actor and _machine fields, not from arguments.
            EnsureCertArchiveTable();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO CertArchive
                    (ArchivedAt, ArchivedBy, Machine, RequestId, CaName, CommonName,
                     RequesterName, TemplateName, SerialNumber, NotBefore, NotAfter,
                     Disposition, RevocationReason, ChangeManagementValue)
                VALUES
                    ($at, $by, $machine, $reqId, $ca, $cn,
                     $req, $tpl, $serial, $nbf, $naf,
                     $disp, $reason, $cmv)
                """;
            // ArchivedAt uses the "yyyy-MM-dd HH:mm:ss UTC" text layout that SearchCertArchive's
            // date bounds are compared against as strings.
            AddDbParam(cmd, "$at",     DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            AddDbParam(cmd, "$by",     _actor);
            AddDbParam(cmd, "$machine",_machine);
            // Every column is NOT NULL, so null arguments are stored as empty strings.
            AddDbParam(cmd, "$reqId",  requestId        ?? "");
            AddDbParam(cmd, "$ca",     caName           ?? "");
            AddDbParam(cmd, "$cn",     commonName       ?? "");
            AddDbParam(cmd, "$req",    requesterName    ?? "");
            AddDbParam(cmd, "$tpl",    templateName     ?? "");
            AddDbParam(cmd, "$serial", serialNumber     ?? "");
            AddDbParam(cmd, "$nbf",    notBefore        ?? "");
            AddDbParam(cmd, "$naf",    notAfter         ?? "");
            AddDbParam(cmd, "$disp",   disposition      ?? "");
            AddDbParam(cmd, "$reason", revocationReason ?? "");
            AddDbParam(cmd, "$cmv",    changeManagementValue ?? "");
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>Sucht Widerrufsbestätigungen. Alle Filter sind optional.</summary>
    public static List<CertArchiveEntry> SearchCertArchive(
        string? actorFilter, DateTime? from, DateTime? to, int limit = 2000)
    {
        // Other backends always get an empty list, even though LogRevokedCert writes the archive
        // on every backend.
        if (_liveDbType != "SQLite") return [];
        try
        {
            EnsureCertArchiveTable();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            var where = new System.Collections.Generic.List<string>();
            // Each active filter adds one condition and its parameter, and the conditions are
            // combined with AND. The % on both sides makes the actor filter a substring match, and
            // SQLite's LIKE ignores ASCII case by default. A % or _ inside actorFilter acts as a
            // wildcard.
            if (!string.IsNullOrWhiteSpace(actorFilter))
            {
                where.Add("ArchivedBy LIKE $actor");
                AddDbParam(cmd, "$actor", $"%{actorFilter.Trim()}%");
            }
            if (from.HasValue)
            {
                where.Add("ArchivedAt >= $from");
                // The bounds are built in the same text layout as ArchivedAt, so string comparison
                // works. For a from and to on the same day D, the range runs from "D 00:00:00 UTC"
                // to "D 23:59:59 UTC" inclusive, covering all of day D. Only the date part of the
                // given DateTime is used, with no time-zone conversion.
                AddDbParam(cmd, "$from", from.Value.ToString("yyyy-MM-dd") + " 00:00:00 UTC");
            }
            if (to.HasValue)
            {
                where.Add("ArchivedAt <= $to");
                AddDbParam(cmd, "$to",   to.Value.ToString("yyyy-MM-dd") + " 23:59:59 UTC");
            }
            // With no filters there is no WHERE clause, and the query returns the newest limit
            // rows.
            var whereClause = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";
            // limit is an int interpolated into the text; in SQLite a negative LIMIT means no
            // upper bound.
            cmd.CommandText = $"""
                SELECT Id, ArchivedAt, ArchivedBy, Machine, RequestId, CaName, CommonName,
                       RequesterName, TemplateName, SerialNumber, NotBefore, NotAfter,
                       Disposition, RevocationReason,
                       COALESCE(ChangeManagementValue, '')
                FROM CertArchive
                {whereClause}
                ORDER BY Id DESC
                LIMIT {limit}
                """;
            var result = new System.Collections.Generic.List<CertArchiveEntry>();
            using var rdr = cmd.ExecuteReader();
            // The reader columns map in order to the CertArchiveEntry constructor. The COALESCE in
            // the select keeps GetString(14) from ever reading NULL.
            while (rdr.Read())
                result.Add(new CertArchiveEntry(
                    rdr.GetInt64(0),  rdr.GetString(1),  rdr.GetString(2),  rdr.GetString(3),
                    rdr.GetString(4), rdr.GetString(5),  rdr.GetString(6),  rdr.GetString(7),
                    rdr.GetString(8), rdr.GetString(9),  rdr.GetString(10), rdr.GetString(11),
                    rdr.GetString(12),rdr.GetString(13), rdr.GetString(14)));
            return result;
        }
        catch { return []; }
    }

    /// <summary>Löscht alle ScanEvent-Einträge aus der Audit-Datenbank.</summary>
    public static void DeleteScanEvents()
    {
        try
        {
            // EnsureInitialized may leave _initialized false, and then nothing is deleted.
            // Otherwise every AuditLog row with Action 'ScanEvent' is removed in one statement.
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM AuditLog WHERE Action = 'ScanEvent'";
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    // ---- External DB info ---------------------------------------------

    public static ExternalDbInfo? GetExternalDbInfo()
    {
        // null is returned before any connection is opened when the service is not initialized or
        // the backend is SQLite or unset.
        if (!_initialized) return null;
        // Only for actual external DB types (not SQLite fallback)
        if (string.IsNullOrEmpty(_liveDbType) || _liveDbType.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // SQL Server reports file size in 8 KB pages, so 1280 pages become 1280 * 8 * 1024 =
            // 10,485,760 bytes. Only data files (ROWS) of the current database are summed, and
            // MIN(physical_name) picks the lexically smallest data file path. MySQL sums data and
            // index length over the current schema's tables. PostgreSQL asks pg_database_size
            // directly.
            cmd.CommandText = _liveDbType switch
            {
                // --- SQL Server ---
                "SqlServer" =>
                    """
                    SELECT CONVERT(NVARCHAR(256), SERVERPROPERTY('MachineName')) AS MachineName,
                           CONVERT(NVARCHAR(256), SERVERPROPERTY('Edition'))     AS Edition,
                           DB_NAME()                                             AS DbName,
                           CONVERT(BIGINT, SUM(CAST(size AS BIGINT))) * 8 * 1024 AS SizeBytes,
                           MIN(physical_name)                                    AS PhysicalName
                    FROM sys.master_files
                    WHERE database_id = DB_ID() AND type_desc = 'ROWS'
                    """,
                // --- MySQL / MariaDB ---
                "MySQL" =>
                    """
                    SELECT @@hostname AS MachineName,
                           VERSION()  AS Edition,
                           DATABASE() AS DbName,
                           CAST(SUM(data_length + index_length) AS UNSIGNED) AS SizeBytes,
                           @@datadir  AS PhysicalName
                    FROM information_schema.tables
                    WHERE table_schema = DATABASE()
                    """,
                // --- PostgreSQL ---
                "PostgreSQL" =>
                    """
                    SELECT inet_server_addr()::text AS MachineName,
                           version()                AS Edition,
                           current_database()       AS DbName,
                           pg_database_size(current_database())::bigint AS SizeBytes,
                           current_setting('data_directory') AS PhysicalName
                    """,
                _ => string.Empty
            };
            // Backend names without a query end here with null.
            if (string.IsNullOrEmpty(cmd.CommandText)) return null;
            using var rdr = cmd.ExecuteReader();
            if (!rdr.Read()) return null;
            // Every column is checked for NULL first; for example, inet_server_addr returns NULL
            // on a Unix-socket connection and becomes "".
            var machine = rdr.IsDBNull(0) ? "" : rdr.GetValue(0)?.ToString() ?? "";
            var edition = rdr.IsDBNull(1) ? "" : rdr.GetValue(1)?.ToString() ?? "";
            var dbName  = rdr.IsDBNull(2) ? "" : rdr.GetValue(2)?.ToString() ?? "";
            // Convert.ToInt64 accepts whatever numeric type the provider returns, such as ulong
            // from MySQL's UNSIGNED cast or a decimal sum. A NULL size becomes 0, and a value too
            // large for long throws and is caught below.
            long size   = rdr.IsDBNull(3) ? 0  : Convert.ToInt64(rdr.GetValue(3));
            var physPath= rdr.IsDBNull(4) ? "" : rdr.GetValue(4)?.ToString() ?? "";
            // Only a path whose second character is ':' yields a drive: "d:\data\x.mdf" gives
            // "D:", while "/var/lib/mysql/" gives "".
            var physical = physPath.Length >= 2 && physPath[1] == ':'
                ? physPath.Substring(0, 2).ToUpperInvariant() : "";
            // The flag is set whenever the edition text contains "Express" in any case, whatever
            // the backend.
            bool express = edition.IndexOf("Express", StringComparison.OrdinalIgnoreCase) >= 0;
            return new ExternalDbInfo(_liveDbType, machine, edition, dbName, size, physical, physPath, express);
        }
        catch (Exception ex)
        {
            // Any failure, such as a refused connection or missing permission on the system views,
            // is logged at verbose level and reported as null.
            AppLogger.Verbose($"GetExternalDbInfo failed: {ex.Message}");
            return null;
        }
    }
}
