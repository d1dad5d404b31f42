/*
 * Copies the user tables of the local SQLite database into an external SQL Server, MySQL or
 * PostgreSQL database, returning the number of rows copied and an error string that is empty on
 * success. The steps run in a fixed order: snapshot the SQLite file and its sidecars, open the
 * source read-only, wipe the target, build the target schema, create any tables still missing from
 * the SQLite DDL, stream rows across in batches of 500, then compare row counts table by table. It
 * uses the class's shared static state `_dbPath`, `SqliteConnStr`, `_liveDbType` and
 * `_liveExtConnStr`, and changes the last two only while the schema is being built. An exception
 * from any step is caught at the end and returned as a message tagged with the table being copied.
 */
#nullable disable
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;

namespace Lordalin.Services;

public static partial class AuditService
{
    /// <summary>
    /// Returns (rows copied, error), where an empty error means success. A missing SQLite file also
    /// returns (0, ""), so callers cannot tell it apart from a migration that copied nothing.
    /// `progress` receives (copied so far, total source rows) after each flushed batch.
    /// </summary>
    public static (int count, string error) MigrateToExternalDb(
        string targetDbType, string targetConnStr,
        IProgress<(int copied, int total)> progress = null)
    {
        // Declared outside the try so the final catch can still report how many rows reached the
        // target before the failure.
        int totalCopied = 0;
        // Stays empty until the data copy loop starts, so the catch labels any earlier failure
        // (wipe, counting, DDL) as "during schema creation".
        string currentTable = "";

        try
        {
            if (!File.Exists(_dbPath))
                return (0, "");

            // Pre-migration safeguard: snapshot the SQLite db (and any -wal/-shm sidecars)
            // before it is opened, so there is a clean fallback if the migration goes wrong.
            string snapStamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            // The snapshot name is the database path plus ".pre-migrate-", a UTC stamp to the
            // second, and ".bak".
            string snapPath = _dbPath + ".pre-migrate-" + snapStamp + ".bak";
            try
            {
                // With overwrite false, a second run inside the same UTC second finds the snapshot
                // already there. The copy then throws and the migration aborts before anything
                // else happens.
                File.Copy(_dbPath, snapPath, overwrite: false);
                string walSrc = _dbPath + "-wal";
                string shmSrc = _dbPath + "-shm";
                // Sidecars get the snapshot name plus "-wal" or "-shm", the suffixes SQLite looks
                // for beside a database file, so the snapshot can be opened with its journal
                // intact.
                if (File.Exists(walSrc)) File.Copy(walSrc, snapPath + "-wal", overwrite: false);
                if (File.Exists(shmSrc)) File.Copy(shmSrc, snapPath + "-shm", overwrite: false);
                AppLogger.Info($"Migration: pre-migration backup written to {snapPath}");
            }
            catch (Exception copyEx)
            {
                // Returns before the source connection is opened and before the target is wiped,
                // so neither database has been changed yet.
                return (0, "Pre-migration backup failed; aborting before SQLite is touched: " + copyEx.Message);
            }

            // The file size is used only in the log line below.
            long srcSize = new FileInfo(_dbPath).Length;
            AppLogger.Info($"Migration: opening source SQLite at {_dbPath} read-only (size: {srcSize:N0} bytes)");

            // Read directly from SQLite
            using var srcConn = new SqliteConnection(SqliteConnStr + ";Mode=ReadOnly");

            // The source is opened with Mode=ReadOnly, so nothing in the migration can write to
            // SQLite.
            srcConn.Open();

            // Wipe the target so the migration produces a 1:1 copy of SQLite.
            string wipeErr = WipeExternalDb(targetDbType, targetConnStr);
            // Any non-empty string from the wipe counts as failure. The `using` declaration still
            // disposes the source connection on this return.
            if (!string.IsNullOrEmpty(wipeErr))
            {
                AppLogger.Error("Migration: target wipe failed — " + wipeErr, null);
                return (0, "Could not clear the target " + targetDbType + " database before copying: " + wipeErr);
            }

            // Create schema on target by swapping connection globals
            AppLogger.Info($"Migration: creating schema in {targetDbType} target...");
            // These fields are static, so for the length of `ApplyMigrations` every reader in the
            // process sees the target type and connection string. The finally block puts the saved
            // values back even if schema creation throws.
            string saveType = _liveDbType;
            string saveConnStr = _liveExtConnStr;
            _liveDbType = targetDbType;
            _liveExtConnStr = targetConnStr;
            try
            {
                // This connection is used only for schema creation and is disposed at the end of
                // the try block, before the data connection is opened.
                using var schemaConn = CreateExternalDbConnection(targetDbType, targetConnStr);
                schemaConn.Open();
                ApplyMigrations(schemaConn);
            }
            finally
            {
                _liveDbType = saveType;
                _liveExtConnStr = saveConnStr;
            }
            AppLogger.Info("Migration: schema creation complete.");

            // Get table names and source row counts
            var tableNames = new List<string>();
            using (var tmdCmd = srcConn.CreateCommand())
            {
                // Names come back sorted, which also fixes the order of table creation, copying
                // and verification. SQLite's internal `sqlite_` tables are left out.
                tmdCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
                using var tReader = tmdCmd.ExecuteReader();
                while (tReader.Read()) tableNames.Add(tReader.GetString(0));
            }

            int totalRows = 0;
            var sourceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string tName in tableNames)
            {
                using var cntCmd = srcConn.CreateCommand();
                // Square brackets are an identifier quote that SQLite accepts, so table names with
                // spaces or reserved words still count.
                cntCmd.CommandText = $"SELECT COUNT(*) FROM [{tName}]";
                // A null scalar is read as 0. The dictionary ignores case, so later lookups by
                // name succeed whatever casing is used.
                int cnt = Convert.ToInt32(cntCmd.ExecuteScalar() ?? 0);
                sourceCounts[tName] = cnt;
                totalRows += cnt;
                if (cnt > 0)
                    AppLogger.Info($"Migration: source table [{tName}] has {cnt} rows");
            }
            AppLogger.Info($"Migration: source SQLite has {tableNames.Count} tables, {totalRows} total rows at {_dbPath}");

            // By this point the target has already been wiped and given its schema, so this return
            // leaves it with tables but no rows.
            if (totalRows == 0)
            {
                AppLogger.Error("Migration: source SQLite has NO DATA at " + _dbPath +
                    ". Either the file is empty or cannot be decrypted with the current key.", null);
                return (0, "Source SQLite database is empty. Check log for details.");
            }

            // Copy table structures for any missing tables on target
            using var dstConn = CreateExternalDbConnection(targetDbType, targetConnStr);
            // This one connection serves the existence check, the table creation, every insert and
            // the final verification.
            dstConn.Open();

            var existingTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var dstChk = dstConn.CreateCommand())
            {
                // The type is matched as an exact, case-sensitive string. Any value other than the
                // three names falls through to the sqlite_master query.
                string chkSql = targetDbType switch
                {
                    "SqlServer" => "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'",
                    "MySQL" => "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=DATABASE()",
                    "PostgreSQL" => "SELECT tablename FROM pg_tables WHERE schemaname='public'",
                    _ => "SELECT name FROM sqlite_master WHERE type='table'"
                };
                dstChk.CommandText = chkSql;
                using var eReader = dstChk.ExecuteReader();
                while (eReader.Read()) existingTables.Add(eReader.GetString(0));
            }

            foreach (string tableName in tableNames)
            {
                // SchemaVersion is skipped here, in the data copy and in verification, so its
                // contents are never copied from SQLite.
                if (tableName.Equals("SchemaVersion", StringComparison.OrdinalIgnoreCase)) continue;
                // Tables that already exist on the target are left untouched. Only tables found in
                // SQLite alone are created from their SQLite DDL.
                if (existingTables.Contains(tableName)) continue;

                using var srcCreateCmd = srcConn.CreateCommand();
                srcCreateCmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name=@n";
                AddDbParam(srcCreateCmd, "@n", tableName);
                string createDdl = srcCreateCmd.ExecuteScalar()?.ToString();
                // A table with no stored DDL is skipped silently and will then fail verification
                // if it holds rows.
                if (string.IsNullOrEmpty(createDdl)) continue;

                string adapted = AdaptCreateTableForTarget(createDdl, targetDbType);
                AppLogger.Info($"Migration: creating [{tableName}]");
                AppLogger.Verbose($"  DDL: {adapted.Replace('\n', ' ').Replace('\r', ' ')}");
                try
                {
                    using var createCmd = dstConn.CreateCommand();
                    createCmd.CommandText = adapted;
                    createCmd.ExecuteNonQuery();
                }
                catch (Exception createEx)
                {
                    AppLogger.Error($"Migration ABORTED: could not create [{tableName}]: " + createEx.Message, null);
                    AppLogger.Error($"  DDL: {adapted.Replace('\n', ' ').Replace('\r', ' ')}", null);
                    // One failed CREATE aborts the whole migration with a count of 0, although the
                    // tables created earlier remain on the target.
                    return (0, $"Failed to create table [{tableName}] in target database: " + createEx.Message);
                }
            }

            AppLogger.Info($"Migration: {tableNames.Count} tables, {totalRows} total rows to copy.");

            // Copy data from each table
            foreach (string tableName in tableNames)
            {
                // Set before the skip checks, so an exception thrown anywhere in this iteration
                // names this table.
                currentTable = tableName;
                int srcRows = sourceCounts[tableName];
                // Empty tables are skipped before any column lookup. They are still checked in
                // verification.
                if (srcRows == 0 || tableName.Equals("SchemaVersion", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Get source column names + declared types (type used for BLOB detection below).
                var colNames = new List<string>();
                var declaredTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (var colCmd = srcConn.CreateCommand())
                {
                    colCmd.CommandText = $"PRAGMA table_info([{tableName}])";
                    using var colReader = colCmd.ExecuteReader();
                    while (colReader.Read())
                    {
                        string name = colReader.GetString(1);
                        string declared = colReader.GetString(2);
                        colNames.Add(name);
                        declaredTypes[name] = declared;
                    }
                }

                // A table whose column list comes back empty is skipped without copying.
                if (colNames.Count == 0) continue;

                // Identity/AUTOINCREMENT cols that must not be inserted on target.
                var skipCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // SQLite: any INTEGER PRIMARY KEY column is the AUTOINCREMENT id
                using (var srcDdlCmd = srcConn.CreateCommand())
                {
                    srcDdlCmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name=@n";
                    AddDbParam(srcDdlCmd, "@n", tableName);
                    string srcDdl = srcDdlCmd.ExecuteScalar()?.ToString();
                    if (srcDdl != null)
                    {
                        // This is a plain text match on the DDL. For example, "Id INTEGER PRIMARY
                        // KEY AUTOINCREMENT" captures "Id". Matched columns are never read from
                        // SQLite, so the target assigns its own key values.
                        var ipkRe = new System.Text.RegularExpressions.Regex(
                            @"(\w+)\s+INTEGER\s+PRIMARY\s+KEY", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        foreach (System.Text.RegularExpressions.Match m in ipkRe.Matches(srcDdl))
                            skipCols.Add(m.Groups[1].Value);
                    }
                }

                // SQL Server: catch IDENTITY columns the SQLite PK rule doesn't cover
                if (targetDbType == "SqlServer")
                {
                    // If the lookup fails, it is only logged at verbose level, and copying
                    // continues with the skip set derived from SQLite.
                    try
                    {
                        using var identCmd = dstConn.CreateCommand();
                        identCmd.CommandText =
                            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                            "WHERE TABLE_NAME=@t AND COLUMNPROPERTY(OBJECT_ID(@t), COLUMN_NAME, 'IsIdentity') = 1";
                        AddDbParam(identCmd, "@t", tableName);
                        using var identReader = identCmd.ExecuteReader();
                        while (identReader.Read())
                            skipCols.Add(identReader.GetString(0));
                    }
                    catch (Exception identEx)
                    {
                        AppLogger.Verbose($"Migration: IDENTITY check for [{tableName}] failed: {identEx.Message}");
                    }
                }

                // `insertCols` keeps the source column order. When nothing is skipped, it is the
                // same list instance as `colNames`.
                var insertCols = skipCols.Count == 0
                    ? colNames
                    : colNames.Where(c => !skipCols.Contains(c)).ToList();

                AppLogger.Verbose($"Migration: [{tableName}] cols={string.Join(",", colNames)} skip={string.Join(",", skipCols)} insertCols={string.Join(",", insertCols)}");

                // Identify BLOB columns among insertCols. SQLite doesn't enforce declared
                // types, so the source data may be plain text even when the declared type
                // is BLOB. Convert text → UTF-8 bytes when we detect a BLOB column.
                var blobIndices = new HashSet<int>();
                // Index i is the column's position in `insertCols`, in the SELECT list and in
                // parameter @p{i}. Every index set below relies on these three staying aligned.
                for (int i = 0; i < insertCols.Count; i++)
                {
                    // This is a substring test, so any declared type containing "BLOB" counts.
                    if (declaredTypes.TryGetValue(insertCols[i], out string dt) &&
                        dt.Contains("BLOB", StringComparison.OrdinalIgnoreCase))
                    {
                        blobIndices.Add(i);
                        AppLogger.Verbose($"Migration: [{tableName}].{insertCols[i]} is BLOB (index {i}, type='{dt}')");
                    }
                }
                if (blobIndices.Count > 0)
                    AppLogger.Info($"Migration: [{tableName}] has {blobIndices.Count} BLOB column(s): {string.Join(", ", blobIndices.Select(i => insertCols[i]))}");

                // SQL Server: also inspect the target column type — same columns
                // may be declared as varbinary(max) on SQL Server even when
                // SQLite has them declared as BLOB. The SqlParameter then needs
                // a byte[] value, so the same text→UTF-8-bytes conversion must
                // also apply to those indices.
                if (targetDbType == "SqlServer")
                {
                    try
                    {
                        using var vbCmd = dstConn.CreateCommand();
                        vbCmd.CommandText =
                            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                            "WHERE TABLE_NAME=@t AND DATA_TYPE='varbinary'";
                        AddDbParam(vbCmd, "@t", tableName);
                        using var vbReader = vbCmd.ExecuteReader();
                        while (vbReader.Read())
                        {
                            string vbCol = vbReader.GetString(0);
                            // Target columns are matched to `insertCols` ignoring case. Varbinary
                            // columns that are not being inserted have no index and are ignored.
                            int idx = insertCols.FindIndex(c => c.Equals(vbCol, StringComparison.OrdinalIgnoreCase));
                            if (idx >= 0 && !blobIndices.Contains(idx))
                            {
                                blobIndices.Add(idx);
                                AppLogger.Info($"Migration: [{tableName}].{vbCol} detected as VARBINARY in target (index {idx})");
                            }
                        }
                    }
                    catch (Exception vbEx)
                    {
                        AppLogger.Verbose($"Migration: VARBINARY check for [{tableName}] failed: {vbEx.Message}");
                    }
                }

                // Quote column names for target
                var quotedCols = insertCols.ToList();
                // MySQL and PostgreSQL targets name the AppBlob "Key" column BlobKey
                if ((targetDbType == "MySQL" || targetDbType == "PostgreSQL") && tableName.Equals("AppBlob", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the target column list is renamed. The SELECT below still reads "Key"
                    // from SQLite, and positions are unchanged.
                    for (int _ki = 0; _ki < quotedCols.Count; _ki++)
                        if (string.Equals(quotedCols[_ki], "Key", StringComparison.OrdinalIgnoreCase))
                            quotedCols[_ki] = "BlobKey";
                }
                // The map sends each name to itself as PostgreSQL stores it, and lookups ignore
                // case, so a source "UserId" resolves to a stored "userid". It is reset to null if
                // discovery fails, which falls back to `QuoteIdent`.
                var pgTargetColMap = (Dictionary<string, string>)null;
                var pgBoolIndices  = new HashSet<int>();
                if (targetDbType == "PostgreSQL")
                {
                    pgTargetColMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        using var pgCmd = dstConn.CreateCommand();
                        pgCmd.CommandText = "SELECT column_name, data_type FROM information_schema.columns WHERE table_schema = 'public' AND lower(table_name) = lower(@t)";
                        AddDbParam(pgCmd, "@t", tableName);
                        using var pgReader = pgCmd.ExecuteReader();
                        var pgActualTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        while (pgReader.Read())
                        {
                            string actual = pgReader.GetString(0);
                            string dataType = pgReader.IsDBNull(1) ? "" : pgReader.GetString(1);
                            pgTargetColMap[actual] = actual;
                            pgActualTypes[actual] = dataType;
                        }
                        for (int _ci = 0; _ci < quotedCols.Count; _ci++)
                        {
                            // The lookup uses the renamed names in `quotedCols`. Because the
                            // rename keeps positions, the indices still line up with `insertCols`
                            // and the reader ordinals.
                            if (pgActualTypes.TryGetValue(quotedCols[_ci], out string _dt) &&
                                string.Equals(_dt, "boolean", StringComparison.OrdinalIgnoreCase))
                                pgBoolIndices.Add(_ci);
                        }
                        if (pgBoolIndices.Count > 0)
                            AppLogger.Info($"Migration: [{tableName}] PG boolean cols: {string.Join(", ", pgBoolIndices.Select(i => insertCols[i]))}");
                        AppLogger.Verbose($"Migration: [{tableName}] PG actual cols=[{string.Join(", ", pgTargetColMap.Values)}]");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Verbose($"Migration: [{tableName}] PG column discovery failed — {ex.Message}");
                        pgTargetColMap = null;
                    }
                }
                // Embedded double quotes are doubled, so a column named a"b becomes "a""b" and
                // PostgreSQL matches it exactly.
                var quotedInsertCols = string.Join(", ", quotedCols.Select(c =>
                    targetDbType == "PostgreSQL" && pgTargetColMap != null && pgTargetColMap.TryGetValue(c, out string actual)
                        ? "\"" + actual.Replace("\"", "\"\"") + "\""
                        : QuoteIdent(c, targetDbType)));
                // Parameters are named by position, @p0 to @pN-1. On SQL Server, binary columns
                // are wrapped in CAST so the value is sent as VARBINARY(MAX).
                var paramList = string.Join(", ", insertCols.Select((c, i) =>
                    targetDbType == "SqlServer" && blobIndices.Contains(i) ? $"CAST(@p{i} AS VARBINARY(MAX))" : $"@p{i}"));
                string insertSql = $"INSERT INTO {QuoteTable(tableName, targetDbType)} ({quotedInsertCols}) VALUES ({paramList})";
                AppLogger.Info($"Migration: copying {srcRows} rows from {tableName} — {insertSql}");

                using var readCmd = srcConn.CreateCommand();
                // Only the insert columns are read, in the same order, so reader ordinal i fills
                // parameter @p{i}.
                readCmd.CommandText = $"SELECT {string.Join(", ", insertCols.Select(c => $"[{c}]"))} FROM [{tableName}]";
                using var reader = readCmd.ExecuteReader();

                var batch = new List<object[]>();
                // The reader streams the whole table, so at most 500 rows are held in memory at
                // once.
                while (reader.Read())
                {
                    var values = new object[insertCols.Count];
                    for (int i = 0; i < insertCols.Count; i++)
                    {
                        if (reader.IsDBNull(i))
                        {
                            values[i] = null;
                            continue;
                        }

                        object v = reader.GetValue(i);

                        // SQLite may hold text in BLOB columns: convert it to UTF-8 bytes.
                        if (blobIndices.Contains(i))
                        {
                            if (v is not byte[])
                            {
                                if (v is string s)
                                    v = s.Length == 0 ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(s);
                                else if (v is DBNull)
                                    v = DBNull.Value;
                                else
                                    v = Encoding.UTF8.GetBytes(v?.ToString() ?? "");
                            }
                        }
                        // PG boolean columns store INTEGER in SQLite — convert 0/1 → false/true
                        else if (pgBoolIndices.Contains(i) && v is not bool)
                        {
                            // The BLOB branch wins over this one because of the else-if. For
                            // example, 2L gives true, "TRUE" gives true, "yes" gives false, and
                            // any other type goes to `Convert.ToBoolean`.
                            v = v switch
                            {
                                long l  => l != 0,
                                int n   => n != 0,
                                short sh => sh != 0,
                                byte by  => by != 0,
                                string t => (t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase)),
                                _ => Convert.ToBoolean(v)
                            };
                        }

                        values[i] = v;
                    }
                    batch.Add(values);

                    // Each batch of 500 rows is inserted, counted and reported before the list is
                    // reused.
                    if (batch.Count >= 500)
                    {
                        MigrateBatchInsert(dstConn, insertSql, insertCols.Count, batch, blobIndices);
                        totalCopied += batch.Count;
                        batch.Clear();
                        progress?.Report((totalCopied, totalRows));
                    }
                }

                if (batch.Count > 0)
                {
                    // After the reader is exhausted, the remaining rows (fewer than 500) are
                    // flushed, and a final progress report follows.
                    MigrateBatchInsert(dstConn, insertSql, insertCols.Count, batch, null);
                    totalCopied += batch.Count;
                    batch.Clear();
                    progress?.Report((totalCopied, totalRows));
                }
            }

            // Verify per-table row counts on the target so a bad import fails loudly.
            var verifyMismatches = new List<string>();
            // Empty source tables are checked too, so a target table holding rows where SQLite had
            // none shows up as a mismatch.
            foreach (string tName in tableNames)
            {
                if (tName.Equals("SchemaVersion", StringComparison.OrdinalIgnoreCase)) continue;
                int expected = sourceCounts.TryGetValue(tName, out int e) ? e : 0;
                int actual = 0;
                try
                {
                    using var dstCnt = dstConn.CreateCommand();
                    dstCnt.CommandText = $"SELECT COUNT(*) FROM {QuoteTable(tName, targetDbType)}";
                    actual = Convert.ToInt32(dstCnt.ExecuteScalar() ?? 0);
                }
                catch (Exception cntEx)
                {
                    // A failed count is recorded as a mismatch, and the other tables are still
                    // checked.
                    verifyMismatches.Add($"[{tName}] target count failed: {cntEx.Message}");
                    continue;
                }
                if (actual != expected)
                {
                    verifyMismatches.Add($"[{tName}] source={expected}, target={actual}");
                    AppLogger.Error($"Migration verify: [{tName}] source={expected} target={actual} (MISMATCH)", null);
                }
                else if (expected > 0)
                {
                    AppLogger.Info($"Migration verify: [{tName}] source={expected} target={actual} (OK)");
                }
            }
            if (verifyMismatches.Count > 0)
            {
                // At most ten entries are listed. For example, 13 mismatches give ten entries
                // followed by "(and 3 more)".
                string summary = string.Join("; ", verifyMismatches.Take(10));
                if (verifyMismatches.Count > 10) summary += $" (and {verifyMismatches.Count - 10} more)";
                AppLogger.Error($"Migration verify: aborting — {verifyMismatches.Count} table(s) did not match source counts", null);
                // The rows already inserted stay on the target. The copied count is returned
                // together with the error.
                return (totalCopied, "Post-copy verification failed: " + summary);
            }
            AppLogger.Info($"Migration verify: all {tableNames.Count} table(s) match source row counts; {totalCopied} record(s) copied total.");
            return (totalCopied, "");
        }
        catch (Exception ex)
        {
            // Any exception after the early returns ends up here. Its message gets the table name
            // appended, or "during schema creation" if the data loop had not started.
            string contextNote = !string.IsNullOrEmpty(currentTable) ? $" [table: {currentTable}]" : " [during schema creation]";
            string full = ex.Message + contextNote;
            AppLogger.Error("Migration FAILED: " + full + "\n" + ex.StackTrace, null);
            return (totalCopied, full);
        }
    }
}
