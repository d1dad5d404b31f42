using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lordalin.Services
{
    /// <summary>
    /// SQL-backed query path for the search. Reads CaCertSync across all N CAs
    /// server-side, mapping SearchFilter lists to parameterized SQL. One query replaces the
    /// sum of N per-CA round-trips.
    /// </summary>
    public static class CaSyncQueryService
    {
        /// <summary>
        /// Reports true only when the "CaDbSyncEnabled" setting is exactly "1" and the sync table
        /// holds at least one row. Any exception while checking, such as an unreachable database,
        /// also counts as unavailable, so callers can use another search path.
        /// </summary>
        public static bool IsDbSearchAvailable()
        {
            try
            {
                if (AuditService.GetAppKv("CaDbSyncEnabled", "0") != "1") return false;
                var (rows, _, _, _) = AuditService.GetCaSyncRowCounts();
                return rows > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Results of one database search. HwmPerCa maps each CA to its high-water mark, with
        /// case-insensitive keys. DbRowsScanned counts rows read before cancellation. Error is null
        /// on success; otherwise it holds the exception message and the other fields hold whatever
        /// was gathered before the failure.
        /// </summary>
        public record DbSearchResult(
            List<CertSearchResult> Results,
            Dictionary<string, long> HwmPerCa,
            long DbRowsScanned,
            string? Error);

        /// <summary>
        /// dispositionClause is the certutil restriction the live search takes (for example
        /// "Disposition>=20,Disposition<=21"), read against the synced code RequestDisposition;
        /// null or empty means no status filter. A failure is never thrown; it comes back in Error, and
        /// DbRowsScanned is then 0. Cancellation stops reading rows but keeps the results gathered
        /// so far.
        /// </summary>
        public static async Task<DbSearchResult> SearchAsync(
            List<SearchFilter> filters,
            string dispositionClause,
            bool includeMissingFromCa,
            CancellationToken ct)
        {
            var results = new List<CertSearchResult>();
            var hwm = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try
            {
                return await Task.Run(() =>
                {
                    using var conn = AuditService.OpenLiveConnectionPublic();

                    // Read HWM per CA.
                    using (var hwmCmd = conn.CreateCommand())
                    {
                        // A null HighWaterMark becomes 0. Convert.ToInt64 accepts whatever integer
                        // type the provider returns.
                        hwmCmd.CommandText = "SELECT SourceCa, HighWaterMark FROM CaSyncState";
                        using var r = hwmCmd.ExecuteReader();
                        while (r.Read()) hwm[r.GetString(0)] = r.IsDBNull(1) ? 0L : System.Convert.ToInt64(r.GetValue(1));
                    }

                    var whereParts = new List<string>();
                    using var cmd = conn.CreateCommand();
                    // pi numbers the parameters across the whole command, so every clause added
                    // through AddOrBucket gets a unique name, @p0, @p1 and so on.
                    int pi = 0;

                    // Disposition filter: each "Disposition<op>N" part of the certutil clause,
                    // AND-ed as certutil does, on the code column (RequestStatus holds its word).
                    if (!string.IsNullOrEmpty(dispositionClause))
                    {
                        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(dispositionClause, @"Disposition\s*([<>]?=|[<>])\s*(\d+)"))
                            AddOrBucket(whereParts, "RequestDisposition", m.Groups[1].Value, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), cmd, ref pi);
                    }

                    // Hide rows no longer present on the CA unless caller explicitly wants to see missing records.
                    if (!includeMissingFromCa)
                    {
                        // The boolean literal depends on the provider: PostgreSQL compares against
                        // TRUE, while other databases here store the flag as 0 or 1.
                        whereParts.Add(IsPostgres(conn)
                            ? "ExistsOnCa = TRUE"
                            : "ExistsOnCa = 1");
                    }

                    // Translate SearchFilter list with correct OR-vs-AND semantics.
                    // User model: a filter with Conditional == Or means "this filter is an alternative
                    // to the PREVIOUS group" (mathematically: ... AND (prev_group) OR (this)).
                    // So: split the list into OR-separated AND-groups on each Or-conditional.
                    var orGroups = SplitOrGroups(filters);
                    if (orGroups.Count > 0)
                    {
                        var groupClauses = new List<string>();
                        foreach (var group in orGroups)
                        {
                            var andInGroup = new List<string>();
                            foreach (var f in group)
                            {
                                // A filter with a blank value, or a field that has no column, is
                                // skipped. If every filter in a group is skipped, the group adds
                                // no clause.
                                if (string.IsNullOrWhiteSpace(f.Value)) continue;
                                string? col = FieldToColumn(f.Field);
                                if (col is null) continue;
                                if (f.Field == SearchField.RequestId)
                                {
                                    // A RequestId that is not an integer is dropped silently and
                                    // does not fail the search.
                                    if (long.TryParse(f.Value.Trim(), out var n))
                                        AddOrBucket(andInGroup, col, "=", n, cmd, ref pi);
                                }
                                else if (f.Field == SearchField.IssuedAfterHours)
                                {
                                    // "valid between X hours and now" — NotBefore within the last X hours.
                                    if (int.TryParse(f.Value.Trim(), out var hrs) && hrs > 0)
                                    {
                                        // The cutoff is bound as text, not as a DateTime. For
                                        // example, hrs = 24 at 2024-05-02 10:00 UTC gives
                                        // "2024-05-01 10:00:00 UTC", and the comparison with
                                        // NotBefore relies on the database reading that string.
                                        string sentinel = System.DateTime.UtcNow.AddHours(-hrs).ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
                                        AddOrBucket(andInGroup, "NotBefore", ">=", sentinel, cmd, ref pi);
                                    }
                                }
                                else
                                {
                                    string v = f.Value.Trim();
                                    // Only DnsNames can be reached through FieldToColumn.
                                    // SubjectValues and SanValues are listed here but
                                    // FieldToColumn never returns them, so they never match.
                                    bool isMulti = col is "DnsNames" or "SubjectValues" or "SanValues";
                                    if (v.Contains('*') || v.Contains('?'))
                                    {
                                        // Shell-style wildcards map to SQL LIKE: * becomes % and ?
                                        // becomes _. A literal % or _ in the input is not escaped,
                                        // so it also acts as a wildcard.
                                        string likePat = v.Replace('*', '%').Replace('?', '_');
                                        if (isMulti)
                                        {
                                            // On multi-value columns the pattern is wrapped in %,
                                            // so it can match any entry in the list. For example,
                                            // "web*" becomes "%web%".
                                            if (!likePat.StartsWith("%")) likePat = "%" + likePat;
                                            if (!likePat.EndsWith("%")) likePat = likePat + "%";
                                        }
                                        AddOrBucket(andInGroup, col, "LIKE", likePat, cmd, ref pi);
                                    }
                                    else
                                    {
                                        // No wildcard: multi-value fields get a substring match,
                                        // single-value fields match the whole value.
                                        string pat = isMulti ? "%" + v + "%" : v;
                                        // Even with no wildcard, a single-value field uses LIKE
                                        // rather than =, so an exact value still matches, but any
                                        // % or _ inside it acts as a wildcard.
                                        AddOrBucket(andInGroup, col, "LIKE", pat, cmd, ref pi);
                                    }
                                }
                            }
                            if (andInGroup.Count > 0)
                                groupClauses.Add("(" + string.Join(" AND ", andInGroup) + ")");
                        }
                        if (groupClauses.Count > 0)
                            whereParts.Add("(" + string.Join(" OR ", groupClauses) + ")");
                    }

                    // The parts are ANDed: the status parts, the ExistsOnCa flag and the filter
                    // OR-groups. With no parts, the query returns every row.
                    string whereSql = whereParts.Count > 0 ? "WHERE " + string.Join(" AND ", whereParts) : "";
                    cmd.CommandText = $"SELECT SourceCa, RequestId, SerialNumber, CommonName, Subject,        Issuer, NotAfter, RequestStatus, Template, Requester,        DnsNames, Email, UPN, ExistsOnCa FROM CaCertSync {whereSql} ORDER BY SourceCa, RequestId";

                    long rows = 0;
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Cancellation is checked between rows. A break ends the loop normally
                            // and returns a partial result, not an exception.
                            if (ct.IsCancellationRequested) break;
                            rows++;
                            var sourceCa = dr.GetString(0);
                            long reqId = System.Convert.ToInt64(dr.GetValue(1));
                            string subject = dr.IsDBNull(4) ? "" : dr.GetString(4);
                            string dns = dr.IsDBNull(10) ? "" : dr.GetString(10);
                            string email = dr.IsDBNull(11) ? "" : dr.GetString(11);
                            string upn = dr.IsDBNull(12) ? "" : dr.GetString(12);
                            bool exists = true;
                            if (!dr.IsDBNull(13))
                            {
                                var ebat = dr.GetValue(13);
                                // Different providers return the flag as bool, long, int or
                                // string, so each type is handled. Any other type goes through
                                // Convert.ToInt64. A NULL value counts as present on the CA.
                                exists = ebat is bool eb
                                    ? eb
                                    : (ebat is long el ? el != 0
                                    : (ebat is int ei ? ei != 0
                                    : (ebat as string is { } es ? (es == "1" || es.Equals("true", System.StringComparison.OrdinalIgnoreCase))
                                    : System.Convert.ToInt64(ebat) != 0)));
                            }

                            // The SAN display joins the DNS, email and UPN columns with "; " and
                            // leaves out empty ones.
                            string san = string.Join("; ", new[] { dns, email, upn }.Where(s => !string.IsNullOrEmpty(s)));
                            string ou = ExtractRdn(subject, "OU");

                            var crt = new CertSearchResult(
                                CaConfig:                sourceCa,
                                CaName:                  sourceCa,
                                RequestId:               reqId.ToString(CultureInfo.InvariantCulture),
                                RequesterName:           dr.IsDBNull(9) ? "" : dr.GetString(9),
                                TemplateName:            dr.IsDBNull(8) ? "" : dr.GetString(8),
                                CommonName:              dr.IsDBNull(3) ? "" : dr.GetString(3),
                                SubjectOU:               ou,
                                SubjectAltName:          san,
                                // Stored as "yyyy-MM-dd HH:mm:ss UTC": read as UTC and handed on in local time, as certutil shows it.
                                NotAfter:                dr.IsDBNull(6) ? "" : DateTime.TryParse(dr.GetString(6).Replace(" UTC", ""), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var notAfter) ? notAfter.ToString() : dr.GetString(6),
                                Disposition:             dr.IsDBNull(7) ? "" : dr.GetString(7),
                                SerialNumber:            dr.IsDBNull(2) ? "" : dr.GetString(2),
                                Thumbprint:              "",
                                ExistsOnCa:              exists);
                            results.Add(crt);
                        }
                    }
                    return new DbSearchResult(results, hwm, rows, null);
                }, ct);
            }
            catch (System.Exception ex)
            {
                // Results and the HWM map may already hold partial data when an exception arrives
                // here.
                return new DbSearchResult(results, hwm, 0, ex.Message);
            }
        }

        /// <summary>
        /// Split a flat filter list into OR-separated AND-groups. A filter with
        /// Conditional == Or becomes the first filter of a new group.
        /// </summary>
        private static List<List<SearchFilter>> SplitOrGroups(List<SearchFilter> filters)
        {
            var groups = new List<List<SearchFilter>>();
            List<SearchFilter>? current = null;
            for (int i = 0; i < filters.Count; i++)
            {
                var f = filters[i];
                // The first filter always starts a group, whatever its Conditional, so an Or on
                // the first filter has no effect. For example, [A, B(Or), C] becomes (A) OR (B AND
                // C). An empty list gives no groups.
                if (i == 0 || f.Conditional == SearchConditional.Or)
                {
                    current = new List<SearchFilter>();
                    groups.Add(current);
                }
                current!.Add(f);
            }
            return groups;
        }

        private static string? FieldToColumn(SearchField f) => f switch
        {
            SearchField.RequestId     => "RequestId",
            SearchField.RequesterName => "Requester",
            SearchField.TemplateName  => "Template",
            SearchField.CommonName    => "CommonName",
            SearchField.DnsName       => "DnsNames",
            SearchField.OrgUnit       => "Subject",
            SearchField.SerialNumber  => "SerialNumber",
            SearchField.IssuedAfterHours => "NotBefore",
            _ => null
        };

        private static void AddOrBucket(List<string> bucket, string col, string op, object? val, DbCommand cmd, ref int pi)
        {
            string pName = $"@p{pi++}";
            bucket.Add($"{col} {op} {pName}");
            var p = cmd.CreateParameter();
            p.ParameterName = pName;
            p.Value = val ?? System.DBNull.Value;
            cmd.Parameters.Add(p);
        }

        private static string ExtractRdn(string dn, string type)
        {
            if (string.IsNullOrEmpty(dn)) return "";
            // This is a plain split on commas, so an escaped comma inside a value breaks the value
            // apart. It returns the first matching RDN only. For example, "CN=a, OU=Ops, OU=X"
            // gives "Ops".
            foreach (var part in dn.Split(','))
            {
                var t = part.Trim();
                if (t.StartsWith(type + "=", System.StringComparison.OrdinalIgnoreCase))
                    return t.Substring(type.Length + 1);
            }
            return "";
        }

        /// <summary>
        /// The provider is detected by the connection's type name, so any type whose name contains
        /// "Npgsql" is treated as PostgreSQL.
        /// </summary>
        private static bool IsPostgres(DbConnection c) =>
            c.GetType().FullName?.Contains("Npgsql", System.StringComparison.OrdinalIgnoreCase) == true;
    }
}
