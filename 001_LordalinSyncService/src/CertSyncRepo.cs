/*
 * Keeps a per-CA mirror of certificate request rows and one progress row per source CA, on SQL
 * Server, MySQL, PostgreSQL or a fallback engine that Dialect labels SQLite. Each public method
 * opens and disposes its own connection from SyncDbAccess. It picks SQL text by the connection's
 * runtime type and binds values by name through AddParam. Every exception is caught and logged as
 * a warning, and the method then returns a neutral result (default state, false, a possibly
 * partial list, or nothing). A verify pass pages mirror RequestIds with ListVerifyBatch and
 * settles each id with MarkMissing, MarkPresent or TouchVerified, while UpsertRow writes rows and
 * LoadState/SaveState keep the progress row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Logging;

namespace Lordalin.SyncService
{
    /// <summary>
    /// Sync-mirror + state-tracking repository.
    ///
    /// Tables:
    ///   CaCertSync   — mirror of the CA's certificate requests.
    ///                  PK (SourceCa, RequestId) so multi-CA installs don't collide.
    ///   CaSyncState  — one row per source CA. Tracks phase, cursor, HWM, stats,
    ///                  and last-error for diagnostics.
    /// </summary>
    public sealed class CertSyncRepo
    {
        /// <summary>
        /// Used only to write warnings from the catch blocks; no method lets an exception escape.
        /// </summary>
        private readonly ILogger<CertSyncRepo> _log;
        /// <summary>
        /// Supplies an open connection per call; connections are never kept between calls.
        /// </summary>
        private readonly SyncDbAccess _db;

        /// <summary>
        /// Both dependencies are stored as given, with no null checks.
        /// </summary>
        public CertSyncRepo(ILogger<CertSyncRepo> log, SyncDbAccess db)
        {
            _log = log;
            _db = db;
        }

        // ------------------------------------------------------------------
        // State
        // ------------------------------------------------------------------
        public record SyncState(
            string SourceCa,
            string Phase,
            long   CursorRequestId,
            long   HighWaterMark,
            long   RowsImported,
            long   RowsVerifiedGone,
            long   CaMaxRequestId,
            long   CaActualRows);

        /// <summary>
        /// Reads the progress row for one CA and maps each NULL column to a default: "Initial" for
        /// Phase and 0 for each number. Convert.ToInt64 over GetValue accepts whatever integer or
        /// decimal type the engine returns. A missing row and a failed query both fall through to
        /// the same fresh state, so a caller cannot tell the two apart.
        /// </summary>
        public SyncState LoadState(string sourceCa)
        {
            try
            {
                using (var conn = _db.Open())
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        "SELECT Phase, CursorRequestId, HighWaterMark, RowsImported, RowsVerifiedGone, CaMaxRequestId, CaActualRows " +
                        "FROM CaSyncState WHERE SourceCa = @ca";
                    AddParam(cmd, "@ca", sourceCa);
                    using var r = cmd.ExecuteReader();
                    // Only the first matching row is read.
                    if (r.Read())
                    {
                        return new SyncState(
                            SourceCa: sourceCa,
                            Phase: r.IsDBNull(0) ? "Initial" : r.GetString(0),
                            CursorRequestId: r.IsDBNull(1) ? 0 : Convert.ToInt64(r.GetValue(1)),
                            HighWaterMark: r.IsDBNull(2) ? 0 : Convert.ToInt64(r.GetValue(2)),
                            RowsImported: r.IsDBNull(3) ? 0 : Convert.ToInt64(r.GetValue(3)),
                            RowsVerifiedGone: r.IsDBNull(4) ? 0 : Convert.ToInt64(r.GetValue(4)),
                            CaMaxRequestId: r.IsDBNull(5) ? 0 : Convert.ToInt64(r.GetValue(5)),
                            CaActualRows: r.IsDBNull(6) ? 0 : Convert.ToInt64(r.GetValue(6)));
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "LoadState({Ca}) failed.", sourceCa);
            }
            // Fresh row — start at Initial, no cursor.
            return new SyncState(sourceCa, "Initial", 0, 0, 0, 0, 0, 0);
        }

        public void SaveState(string sourceCa, string phase,
            long cursor, long highWaterMark,
            long rowsImported, long rowsVerifiedGone,
            string? lastError,
            long caMaxRequestId, long caActualRows, bool ok = true)
        {
            try
            {
                using (var conn = _db.Open()) {
                // Text timestamp in year-month-day hour:minute:second form with a literal " UTC"
                // suffix, the same pattern every write method here uses.
                var nowStr = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            string up;
            // The dialect comes from the connection's concrete type, so one parameter set below
            // serves all four SQL variants.
            var dialect = Dialect(conn);
            switch (dialect)
            {
                case "SqlServer":
                    // LastRunUtc takes every save's time; LastOkUtc only that of a run that did not fail.
                    up = "MERGE CaSyncState AS t USING (SELECT @ca AS SourceCa) AS s ON t.SourceCa=s.SourceCa " +
                         "WHEN MATCHED THEN UPDATE SET Phase=@p, CursorRequestId=@c, HighWaterMark=@h, " +
                         "RowsImported=@ri, RowsVerifiedGone=@rv, LastRunUtc=@t, LastOkUtc=COALESCE(@lok, t.LastOkUtc), LastError=@e, " +
                         "CaMaxRequestId=@cm, CaActualRows=@ar " +
                         "WHEN NOT MATCHED THEN INSERT (SourceCa,Phase,CursorRequestId,HighWaterMark,LastRunUtc,LastOkUtc,LastError,RowsImported,RowsVerifiedGone,CaMaxRequestId,CaActualRows) " +
                         "VALUES (@ca,@p,@c,@h,@t,COALESCE(@lok,''),@e,@ri,@rv,@cm,@ar);";
                    break;
                // ON DUPLICATE KEY depends on a unique key covering SourceCa; VALUES(col) refers
                // to the value the failed insert would have written.
                case "MySQL":
                    up = "INSERT INTO CaSyncState (SourceCa,Phase,CursorRequestId,HighWaterMark,LastRunUtc,LastOkUtc,LastError,RowsImported,RowsVerifiedGone,CaMaxRequestId,CaActualRows) " +
                         "VALUES (@ca,@p,@c,@h,@t,COALESCE(@lok,''),@e,@ri,@rv,@cm,@ar) " +
                         "ON DUPLICATE KEY UPDATE Phase=VALUES(Phase),CursorRequestId=VALUES(CursorRequestId),HighWaterMark=VALUES(HighWaterMark)," +
                         "LastRunUtc=VALUES(LastRunUtc),LastOkUtc=COALESCE(@lok, LastOkUtc),LastError=VALUES(LastError),RowsImported=VALUES(RowsImported)," +
                         "RowsVerifiedGone=VALUES(RowsVerifiedGone),CaMaxRequestId=VALUES(CaMaxRequestId),CaActualRows=VALUES(CaActualRows)";
                    break;
                // EXCLUDED is the proposed row; LastOkUtc is qualified with the table name so
                // COALESCE falls back to the stored value, not the incoming one.
                case "PostgreSQL":
                    up = "INSERT INTO CaSyncState (SourceCa,Phase,CursorRequestId,HighWaterMark,LastRunUtc,LastOkUtc,LastError,RowsImported,RowsVerifiedGone,CaMaxRequestId,CaActualRows) " +
                         "VALUES (@ca,@p,@c,@h,@t,COALESCE(@lok,''),@e,@ri,@rv,@cm,@ar) " +
                         "ON CONFLICT (SourceCa) DO UPDATE SET Phase=EXCLUDED.Phase,CursorRequestId=EXCLUDED.CursorRequestId,HighWaterMark=EXCLUDED.HighWaterMark," +
                         "LastRunUtc=EXCLUDED.LastRunUtc,LastOkUtc=COALESCE(@lok, CaSyncState.LastOkUtc),LastError=EXCLUDED.LastError,RowsImported=EXCLUDED.RowsImported," +
                         "RowsVerifiedGone=EXCLUDED.RowsVerifiedGone,CaMaxRequestId=EXCLUDED.CaMaxRequestId,CaActualRows=EXCLUDED.CaActualRows";
                    break;
                // Same ON CONFLICT form for the fallback engine; the unqualified LastOkUtc in the
                // update refers to the existing row.
                default:
                    up = "INSERT INTO CaSyncState (SourceCa,Phase,CursorRequestId,HighWaterMark,LastRunUtc,LastOkUtc,LastError,RowsImported,RowsVerifiedGone,CaMaxRequestId,CaActualRows) " +
                         "VALUES (@ca,@p,@c,@h,@t,COALESCE(@lok,''),@e,@ri,@rv,@cm,@ar) " +
                         "ON CONFLICT (SourceCa) DO UPDATE SET Phase=excluded.Phase,CursorRequestId=excluded.CursorRequestId,HighWaterMark=excluded.HighWaterMark," +
                         "LastRunUtc=excluded.LastRunUtc,LastOkUtc=COALESCE(@lok, LastOkUtc),LastError=excluded.LastError,RowsImported=excluded.RowsImported," +
                         "RowsVerifiedGone=excluded.RowsVerifiedGone,CaMaxRequestId=excluded.CaMaxRequestId,CaActualRows=excluded.CaActualRows";
                    break;
            }
            // Parameters are bound after the SQL is chosen; every variant uses the same eleven
            // names, so all of them must be added.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = up;
            AddParam(cmd, "@ca",  sourceCa);
            AddParam(cmd, "@p",   phase);
            AddParam(cmd, "@c",   cursor);
            AddParam(cmd, "@h",   highWaterMark);
            AddParam(cmd, "@t",   nowStr);
            // Passing null here becomes DBNull through AddParam, which is what lets COALESCE keep
            // the previous success time.
            AddParam(cmd, "@lok", ok ? nowStr : null);
            AddParam(cmd, "@e",   lastError ?? "");
            AddParam(cmd, "@ri",  rowsImported);
            AddParam(cmd, "@rv",  rowsVerifiedGone);
            AddParam(cmd, "@cm",  caMaxRequestId);
            AddParam(cmd, "@ar",  caActualRows);
            // The affected-row count is ignored; insert and update are not distinguished.
            cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Swallowed: a failed save leaves the previous cursor and phase in place for the
                // next LoadState.
                _log.LogWarning(ex, "SaveState({Ca}) failed.", sourceCa);
            }
        }

        // ------------------------------------------------------------------
        // Mirror upsert
        // ------------------------------------------------------------------
        public bool UpsertRow(string sourceCa, CertViewRow r)
        {
            // Inserts or refreshes one mirror row keyed by (SourceCa, RequestId). It returns true
            // once the statement runs and false on any exception. An update rewrites every
            // certificate column and sets ExistsOnCa back to present, which undoes an earlier
            // MarkMissing. FirstSeenUtc is written only on insert. LastVerifiedUtc starts as an
            // empty string and an upsert never changes it afterwards.
            try
            {
                using (var conn = _db.Open()) {
                var nowStr = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
                string sql;
                var dialect = Dialect(conn);
                switch (dialect)
                {
                    case "SqlServer":
                        // MERGE matches on both key columns, so the same RequestId from two CAs
                        // produces two rows.
                        sql = @"
MERGE CaCertSync AS t USING (SELECT @ca AS SourceCa, @rid AS RequestId) AS s ON t.SourceCa = s.SourceCa AND t.RequestId = s.RequestId
WHEN MATCHED THEN UPDATE SET
    SerialNumber=@sn, CommonName=@cn, Subject=@sub, Issuer=@iss,
    NotBefore=@nb, NotAfter=@na, RequestDisposition=@dp, RequestStatus=@ds,
    Template=@tpl, Requester=@rq, UPN=@upn, DnsNames=@dns, Email=@em,
    KeyAlgorithm=@ka, KeySize=@ks, SubjectValues=@sv, SanValues=@san, RawCertB64=@raw,
    ExistsOnCa=1, LastSyncedUtc=@ts
WHEN NOT MATCHED THEN INSERT (SourceCa,RequestId,SerialNumber,CommonName,Subject,Issuer,NotBefore,NotAfter,RequestDisposition,RequestStatus,Template,Requester,UPN,DnsNames,Email,KeyAlgorithm,KeySize,SubjectValues,SanValues,RawCertB64,ExistsOnCa,FirstSeenUtc,LastSyncedUtc,LastVerifiedUtc)
 VALUES (@ca,@rid,@sn,@cn,@sub,@iss,@nb,@na,@dp,@ds,@tpl,@rq,@upn,@dns,@em,@ka,@ks,@sv,@san,@raw,1,@ts,@ts,'');
";
                        break;
                    case "MySQL":
                        sql = @"
INSERT INTO CaCertSync (SourceCa,RequestId,SerialNumber,CommonName,Subject,Issuer,NotBefore,NotAfter,RequestDisposition,RequestStatus,Template,Requester,UPN,DnsNames,Email,KeyAlgorithm,KeySize,SubjectValues,SanValues,RawCertB64,ExistsOnCa,FirstSeenUtc,LastSyncedUtc,LastVerifiedUtc)
VALUES (@ca,@rid,@sn,@cn,@sub,@iss,@nb,@na,@dp,@ds,@tpl,@rq,@upn,@dns,@em,@ka,@ks,@sv,@san,@raw,1,@ts,@ts,'')
ON DUPLICATE KEY UPDATE
    SerialNumber=VALUES(SerialNumber), CommonName=VALUES(CommonName), Subject=VALUES(Subject), Issuer=VALUES(Issuer),
    NotBefore=VALUES(NotBefore), NotAfter=VALUES(NotAfter), RequestDisposition=VALUES(RequestDisposition), RequestStatus=VALUES(RequestStatus),
    Template=VALUES(Template), Requester=VALUES(Requester), UPN=VALUES(UPN), DnsNames=VALUES(DnsNames), Email=VALUES(Email),
    KeyAlgorithm=VALUES(KeyAlgorithm), KeySize=VALUES(KeySize), SubjectValues=VALUES(SubjectValues), SanValues=VALUES(SanValues),
    RawCertB64=VALUES(RawCertB64), ExistsOnCa=1, LastSyncedUtc=VALUES(LastSyncedUtc)";
                        break;
                    case "PostgreSQL":
                        // PostgreSQL writes TRUE because ExistsOnCa is boolean there; the other
                        // branches write 1.
                        sql = @"
INSERT INTO CaCertSync (SourceCa,RequestId,SerialNumber,CommonName,Subject,Issuer,NotBefore,NotAfter,RequestDisposition,RequestStatus,Template,Requester,UPN,DnsNames,Email,KeyAlgorithm,KeySize,SubjectValues,SanValues,RawCertB64,ExistsOnCa,FirstSeenUtc,LastSyncedUtc,LastVerifiedUtc)
VALUES (@ca,@rid,@sn,@cn,@sub,@iss,@nb,@na,@dp,@ds,@tpl,@rq,@upn,@dns,@em,@ka,@ks,@sv,@san,@raw,TRUE,@ts,@ts,'')
ON CONFLICT (SourceCa, RequestId) DO UPDATE SET
    SerialNumber=EXCLUDED.SerialNumber, CommonName=EXCLUDED.CommonName, Subject=EXCLUDED.Subject, Issuer=EXCLUDED.Issuer,
    NotBefore=EXCLUDED.NotBefore, NotAfter=EXCLUDED.NotAfter, RequestDisposition=EXCLUDED.RequestDisposition, RequestStatus=EXCLUDED.RequestStatus,
    Template=EXCLUDED.Template, Requester=EXCLUDED.Requester, UPN=EXCLUDED.UPN, DnsNames=EXCLUDED.DnsNames, Email=EXCLUDED.Email,
    KeyAlgorithm=EXCLUDED.KeyAlgorithm, KeySize=EXCLUDED.KeySize, SubjectValues=EXCLUDED.SubjectValues, SanValues=EXCLUDED.SanValues,
    RawCertB64=EXCLUDED.RawCertB64, ExistsOnCa=TRUE, LastSyncedUtc=EXCLUDED.LastSyncedUtc";
                        break;
                    default:
                        sql = @"
INSERT INTO CaCertSync (SourceCa,RequestId,SerialNumber,CommonName,Subject,Issuer,NotBefore,NotAfter,RequestDisposition,RequestStatus,Template,Requester,UPN,DnsNames,Email,KeyAlgorithm,KeySize,SubjectValues,SanValues,RawCertB64,ExistsOnCa,FirstSeenUtc,LastSyncedUtc,LastVerifiedUtc)
VALUES (@ca,@rid,@sn,@cn,@sub,@iss,@nb,@na,@dp,@ds,@tpl,@rq,@upn,@dns,@em,@ka,@ks,@sv,@san,@raw,1,@ts,@ts,'')
ON CONFLICT (SourceCa, RequestId) DO UPDATE SET
    SerialNumber=excluded.SerialNumber, CommonName=excluded.CommonName, Subject=excluded.Subject, Issuer=excluded.Issuer,
    NotBefore=excluded.NotBefore, NotAfter=excluded.NotAfter, RequestDisposition=excluded.RequestDisposition, RequestStatus=excluded.RequestStatus,
    Template=excluded.Template, Requester=excluded.Requester, UPN=excluded.UPN, DnsNames=excluded.DnsNames, Email=excluded.Email,
    KeyAlgorithm=excluded.KeyAlgorithm, KeySize=excluded.KeySize, SubjectValues=excluded.SubjectValues, SanValues=excluded.SanValues,
    RawCertB64=excluded.RawCertB64, ExistsOnCa=1, LastSyncedUtc=excluded.LastSyncedUtc";
                        break;
                }
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                AddParam(cmd, "@ca",     sourceCa);
                // Each @name below maps to one CertViewRow property; values go through AddParam,
                // so null properties become SQL NULL.
                AddParam(cmd, "@rid",    r.RequestId);
                AddParam(cmd, "@sn",     r.SerialNumber);
                AddParam(cmd, "@cn",     r.CommonName);
                AddParam(cmd, "@sub",    r.Subject);
                AddParam(cmd, "@iss",    r.Issuer);
                AddParam(cmd, "@nb",     r.NotBefore);
                AddParam(cmd, "@na",     r.NotAfter);
                AddParam(cmd, "@dp",     r.Disposition);
                AddParam(cmd, "@ds",     r.DispositionLabel);
                AddParam(cmd, "@tpl",    r.Template);
                // An empty Requester falls back to CallerName. Requester is read through .Length,
                // so a null Requester throws; the catch then makes the method return false.
                AddParam(cmd, "@rq",     r.Requester.Length > 0 ? r.Requester : r.CallerName);
                AddParam(cmd, "@upn",    r.UPN);
                AddParam(cmd, "@dns",    r.DnsNames);
                AddParam(cmd, "@em",     r.Email);
                AddParam(cmd, "@ka",     r.KeyAlgorithm);
                AddParam(cmd, "@ks",     r.KeySize);
                AddParam(cmd, "@sv",     r.SubjectValues);
                AddParam(cmd, "@san",    r.SanValues);
                AddParam(cmd, "@raw",    r.RawCertB64);
                // One @ts value is bound, so a fresh row gets identical FirstSeenUtc and
                // LastSyncedUtc.
                AddParam(cmd, "@ts",     nowStr);
                cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The failure goes to both the injected logger and SyncFileLog, the latter with
                // the exception type name and message.
                _log.LogWarning(ex, "UpsertRow({Ca}, RequestId={Rid}) failed.", sourceCa, r.RequestId);
                SyncFileLog.Warn($"UpsertRow failed for CA '{sourceCa}' RequestId={r.RequestId}: [{ex.GetType().Name}] {ex.Message}");
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Verify helpers (Verify phase)
        // ------------------------------------------------------------------

        /// <summary>
        /// Returns up to <paramref name="chunk"/> RequestIds in our mirror
        /// with RequestId > afterRequestId, in ascending order. Caller
        /// uses these to look up each RequestId in the CA log.
        /// </summary>
        public List<long> ListVerifyBatch(string sourceCa, long afterRequestId, int chunk)
        {
            // Keyset paging: pass the last id of one batch as afterRequestId for the next.
            // Example: with mirrored ids 5, 9, 12 and chunk 2, after 0 gives [5, 9], after 9 gives
            // [12], and after 12 gives an empty list, which ends the pass.
            var ids = new List<long>();
            try
            {
                using (var conn = _db.Open()) {
                using var cmd = conn.CreateCommand();
            // Dialect is needed only to pick TOP versus LIMIT; the filter and ordering are
            // identical.
            var dialect = Dialect(conn);
            string sql;
            switch (dialect)
            {
                case "SqlServer":
                    // TOP (@n) takes the row count as a bound parameter; the parentheses let SQL
                    // Server accept a variable there.
                    sql = "SELECT TOP (@n) RequestId FROM CaCertSync WHERE SourceCa=@ca AND RequestId > @af ORDER BY RequestId ASC";
                    break;
                default:
                    // SQLite/MySQL/Postgres support LIMIT
                    sql = "SELECT RequestId FROM CaCertSync WHERE SourceCa=@ca AND RequestId > @af ORDER BY RequestId ASC LIMIT @n";
                    break;
            }
            cmd.CommandText = sql;
                    AddParam(cmd, "@ca", sourceCa);
                    AddParam(cmd, "@af", afterRequestId);
                    AddParam(cmd, "@n", chunk);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) ids.Add(Convert.ToInt64(r.GetValue(0)));
                }
            }
            catch (Exception ex) { _log.LogWarning(ex, "ListVerifyBatch({Ca}) failed.", sourceCa); }
            // If reading fails part-way, the ids read before the exception are still returned, so
            // a short list does not always mean the end of the data.
            return ids;
        }

        /// <summary>Mark a row as gone-from-CA. ExistsOnCa=0. True when the row was still marked present.</summary>
        public bool MarkMissing(string sourceCa, long requestId)
        {
            // Flips a present row to missing and stamps LastVerifiedUtc. It returns true only for
            // that transition.
            try
            {
                using (var conn = _db.Open()) {
                var nowStr = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
                // PostgreSQL gets FALSE because the column is boolean there. Other engines store 0
                // and 1. A row already marked missing (or absent) matches nothing.
                string upSql = Dialect(conn) == "PostgreSQL"
                    ? "UPDATE CaCertSync SET ExistsOnCa=FALSE, LastVerifiedUtc=@ts WHERE SourceCa=@ca AND RequestId=@rid AND ExistsOnCa=TRUE"
                    : "UPDATE CaCertSync SET ExistsOnCa=0, LastVerifiedUtc=@ts WHERE SourceCa=@ca AND RequestId=@rid AND ExistsOnCa=1";
                using var cmd = conn.CreateCommand();
                cmd.CommandText = upSql;
                AddParam(cmd, "@ca",  sourceCa);
                AddParam(cmd, "@rid", requestId);
                AddParam(cmd, "@ts",  nowStr);
                // ExecuteNonQuery gives the affected-row count. Example: the first call on a
                // present row updates 1 row and returns true; a repeat call matches 0 rows because
                // of the ExistsOnCa filter and returns false.
                return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex) { _log.LogWarning(ex, "MarkMissing({Ca},{Rid}) failed.", sourceCa, requestId); }
            // Reached only after an exception, which looks the same to the caller as a row that
            // was already missing.
            return false;
        }

        /// <summary>
        /// Records a successful check by updating only LastVerifiedUtc, whatever the row's
        /// ExistsOnCa value. An absent row matches nothing, and the result is not reported.
        /// </summary>
        public void TouchVerified(string sourceCa, long requestId)
        {
            try
            {
                using (var conn = _db.Open()) {
                var nowStr = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE CaCertSync SET LastVerifiedUtc=@ts WHERE SourceCa=@ca AND RequestId=@rid";
                AddParam(cmd, "@ca",  sourceCa);
                AddParam(cmd, "@rid", requestId);
                AddParam(cmd, "@ts",  nowStr);
                cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { _log.LogWarning(ex, "TouchVerified({Ca},{Rid}) failed.", sourceCa, requestId); }
        }

        /// <summary>Mark a row as present-again on the CA (row was previously missing and is now back). ExistsOnCa=1.</summary>
        public void MarkPresent(string sourceCa, long requestId)
        {
            // Unlike MarkMissing, the WHERE has no ExistsOnCa filter. A row that is already
            // present is also updated and gets a fresh LastVerifiedUtc, and no change count is
            // returned.
            try
            {
                using (var conn = _db.Open()) {
                var nowStr = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
                // Same boolean-versus-integer split as MarkMissing: TRUE for PostgreSQL, 1
                // elsewhere.
                string upSql = Dialect(conn) == "PostgreSQL"
                    ? "UPDATE CaCertSync SET ExistsOnCa=TRUE, LastVerifiedUtc=@ts WHERE SourceCa=@ca AND RequestId=@rid"
                    : "UPDATE CaCertSync SET ExistsOnCa=1,    LastVerifiedUtc=@ts WHERE SourceCa=@ca AND RequestId=@rid";
                using var cmd = conn.CreateCommand();
                cmd.CommandText = upSql;
                AddParam(cmd, "@ca",  sourceCa);
                AddParam(cmd, "@rid", requestId);
                AddParam(cmd, "@ts",  nowStr);
                cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { _log.LogWarning(ex, "MarkPresent({Ca},{Rid}) failed.", sourceCa, requestId); }
        }

        // ------------------------------------------------------------------
        // dialect helpers
        // ------------------------------------------------------------------
        private static string Dialect(DbConnection c) => c switch
        {
            Microsoft.Data.SqlClient.SqlConnection => "SqlServer",
            MySqlConnector.MySqlConnection         => "MySQL",
            Npgsql.NpgsqlConnection                => "PostgreSQL",
            _                                       => "SQLite"
        };

        /// <summary>
        /// Binds one named parameter with a provider-generic DbParameter, so the provider infers
        /// the database type from the CLR value. The '@'-prefixed name is used as written in all
        /// four SQL dialects.
        /// </summary>
        private static void AddParam(DbCommand cmd, string name, object? value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            // A C# null is turned into DBNull.Value, because ADO.NET uses DBNull to send a SQL
            // NULL.
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
    }
}
