/*
 * Reads certificate rows from an AD CS certificate database through a late-bound COM view object
 * and turns each row into a CertViewRow with typed fields and parsed X.509 details. Open must
 * succeed first; it stores the view in _view. Walk, GetTotalRowCount and GetMaxRequestId each then
 * set result columns and a RequestID restriction on that same object before opening their own
 * rowset. Walk yields rows lazily in ascending RequestID after a watermark, lifts selected columns
 * to typed fields through helpers that fall back to 0 or empty strings, and hands each row to
 * ExtractSubjectAndSan to decode the raw certificate. COM objects are released with
 * FinalReleaseComObject as each rowset or column enumerator finishes, and Dispose releases the
 * view itself.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Lordalin.SyncService;

/// <summary>
/// Walks the AD CS issued-certificate table via the in-process COM client
/// (<c>CertificateAuthority.View</c>, implemented by certadm.dll). The COM
/// calls go through dynamic late-binding.
///
/// Each certificate is represented as <see cref="CertViewRow"/>.
/// </summary>
public sealed class CertViewReader : IDisposable
{
    // CVR_SEEK_x / CVR_SORT_x values not exposed by System.Security.Cryptography.X509Certificates.
    private const int CVR_SEEK_EQ = 1;
    private const int CVR_SEEK_LT = 2;
    private const int CVR_SEEK_LE = 4;
    private const int CVR_SEEK_GE = 8;
    private const int CVR_SEEK_GT = 16;

    private const int CVR_SORT_NONE = 0;
    private const int CVR_SORT_ASCEND = 1;
    private const int CVR_SORT_DESCEND = 2;

    // OpenView parameter: CVRC_TABLE_REQCERT = 0 (the issued-cert view).
    private const int CVRC_TABLE_REQCERT = 0;

    // GetCertificate formats.
    private const int CV_OUT_BASE64HEADER = 0;
    private const int CV_OUT_BASE64 = 1;
    private const int CV_OUT_BINARY = 2;
    private const int CV_OUT_BASE64REQUESTHEADER = 3;

    private readonly ILogger _log;
    /// <summary>
    /// Null until Open succeeds, and set back to null when Open fails and in Dispose; while it is
    /// null, Walk yields nothing and both probes return 0.
    /// </summary>
    private object? _view;

    public CertViewReader(ILogger log) { _log = log; }

    /// <summary>
    /// Open a CertificateAuthority.View connection. Return false on COM failure
    /// (certadm.dll missing, CA not reachable, access denied).
    /// </summary>
    public bool Open(string caConfig)
    {
        try
        {
            // Resolving the ProgID to a type first lets a missing registration get its own log
            // message and a false return, instead of falling into the generic catch below.
            var t = Lordalin.Stubs.Ca.ComStandIn.GetTypeFromProgID("CertificateAuthority.View");
            if (t is null)
            {
                _log.LogError("ProgID 'CertificateAuthority.View' not registered — install certadm.dll / CertSrv client.");
                return false;
            }
            // The view is held as object and called through dynamic, so method names and argument
            // counts are only checked at run time; a mismatch surfaces as an exception caught
            // below.
            _view = Activator.CreateInstance(t);
            dynamic d = _view!;
            d.OpenConnection(caConfig); // e.g. "HOST\CA_COMMON_NAME"
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "ICertView.OpenConnection('{Cfg}') failed.", new object[] { caConfig });
            // Clearing _view keeps a half-opened object from being used by later calls, which all
            // test it for null.
            _view = null;
            return false;
        }
    }

    /// <summary>
    /// Walk the view's rows with RequestID strictly greater than
    /// <paramref name="afterRequestId"/> up to <paramref name="maxRows"/> rows. The
    /// caller persists the highest RequestId it observes and passes it back as the
    /// watermark on the next tick.
    /// </summary>
    public IEnumerable<CertViewRow> Walk(long afterRequestId, int maxRows)
    {
        // Walk is an iterator, so none of its body, including the null check and the COM calls,
        // runs until the caller starts enumerating.
        dynamic d = _view!;
        if (_view is null) yield break;

        // A SetTable failure is ignored, and the walk goes on with whichever table the view
        // already has.
        try { d.SetTable(CVRC_TABLE_REQCERT); } catch { }

        // ---- Column selection ----
        int idxReqId       = ColIndex("RequestID");
        // Each lookup returns -1 when the name is unknown or the call fails; such columns are
        // dropped from the selection below, and their typed fields later fall back to 0 or an
        // empty string.
        int idxDisp        = ColIndex("Request.Disposition");
        int idxSerial      = ColIndex("SerialNumber");
        int idxCommon      = ColIndex("CommonName");
        int idxSubject     = ColIndex("DistinguishedName");
        int idxIssuer      = ColIndex("Issuer.DistinguishedName");
        int idxNotBefore   = ColIndex("NotBefore");
        int idxNotAfter    = ColIndex("NotAfter");
        int idxTemplate    = ColIndex("CertificateTemplate");
        int idxRequester   = ColIndex("Request.RequesterName");
        int idxCallerName  = ColIndex("Request.CallerName");
        int idxUpn         = ColIndex("UPN");
        int idxRaw         = ColIndex("RawCertificate");

        // Build a deduplicated ordered column list.
        int[] cols = new[] { idxReqId, idxDisp, idxSerial, idxCommon, idxSubject, idxIssuer,
                             idxNotBefore, idxNotAfter, idxTemplate, idxRequester, idxCallerName,
                             idxUpn, idxRaw }
            .Where(i => i >= 0).Distinct().ToArray();

        try
        {
            // The declared count equals cols.Length exactly, after -1 entries and duplicate
            // indexes were removed, and it is set before the individual columns are added.
            d.SetResultColumnCount(cols.Length);
            foreach (int c in cols)
            {
                d.SetResultColumn(c);
            }

            // The restriction both filters and orders: with a watermark of 500 the view returns
            // RequestID 501, 502 and so on, ascending. The value is clamped to int, so a watermark
            // of 3000000000 becomes 2147483647. A watermark of 0 or less takes the >= 0 branch. If
            // RequestID has no index, no restriction is set and rows come in the view's own order.
            if (idxReqId >= 0 && afterRequestId > 0)
            {
                d.SetRestriction(idxReqId, (int)CVR_SEEK_GT, (int)CVR_SORT_ASCEND, (int)Math.Min(afterRequestId, int.MaxValue));
            }
            else if (idxReqId >= 0)
            {
                // Full-table walk: explicit ascending sort so RequestId monotonically increases.
                d.SetRestriction(idxReqId, (int)CVR_SEEK_GE, (int)CVR_SORT_ASCEND, (int)0);
            }
        }
        catch (Exception ex)
        {
            // Any configuration failure ends the enumeration with no rows instead of throwing to
            // the caller.
            _log.LogError(ex, "CertView column / restriction configuration failed.");
            yield break;
        }

        // ---- OpenView ----
        object rowset;
        try
        {
            rowset = d.OpenView();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "ICertView.OpenView() failed.");
            yield break;
        }

        // yielded counts only rows actually returned, so maxRows caps the output; a row skipped
        // because its column enumerator failed does not count against it.
        int yielded = 0;
        try
        {
            while (yielded < maxRows)
            {
                int rc;
                try
                {
                    // A negative return from Next marks the end of the rowset; an exception ends
                    // the walk early, but rows already yielded stay valid, so the caller's
                    // watermark only advances over them.
                    rc = (int)((dynamic)rowset).Next();
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "ICertView.Next() failed at row {N}.", new object[] { yielded });
                    break;
                }
                if (rc < 0) break;

                var row = new CertViewRow();
                object? colEnum;
                try
                {
                    colEnum = ((dynamic)rowset).EnumCertViewColumn();
                }
                catch (Exception ex)
                {
                    // continue goes straight to the next Next call, so this row is dropped without
                    // being yielded.
                    _log.LogWarning(ex, "EnumCertViewColumn failed at row {N}.", new object[] { yielded });
                    continue;
                }

                try
                {
                    // Only the selected columns come back; each value is stored under its schema
                    // name, and a repeated name overwrites the earlier value.
                    while (((dynamic)colEnum!).Next() >= 0)
                    {
                        string name;
                        // A column whose name cannot be read is skipped entirely.
                        try { name = ((dynamic)colEnum).GetName(); }
                        catch { continue; }

                        object? val;
                        // An unreadable value is recorded as null, which the conversion helpers
                        // turn into 0 or an empty string.
                        try { val = ((dynamic)colEnum).GetValue(0); }
                        catch { val = null; }

                        row.Columns[name] = val;
                    }
                }
                finally
                {
                    // Released in finally for every row, so one enumerator per row is freed even
                    // when a column read throws.
                    ReleaseCom(ref colEnum);
                }

                // Pull the columns we care about up onto typed fields for the DB upsert and DTO.
                row.RequestId    = ToInt64(row.Columns.GetValueOrDefault("RequestID"));
                row.Disposition  = ToInt32(row.Columns.GetValueOrDefault("Request.Disposition"));
                row.SerialNumber = AsString(row.Columns.GetValueOrDefault("SerialNumber"));
                row.CommonName   = AsString(row.Columns.GetValueOrDefault("CommonName"));
                row.Subject      = AsString(row.Columns.GetValueOrDefault("DistinguishedName"));
                row.Issuer       = AsString(row.Columns.GetValueOrDefault("Issuer.DistinguishedName"));
                row.NotBefore    = AsDateUtc(row.Columns.GetValueOrDefault("NotBefore"));
                row.NotAfter     = AsDateUtc(row.Columns.GetValueOrDefault("NotAfter"));
                row.Template     = AsString(row.Columns.GetValueOrDefault("CertificateTemplate"));
                row.Requester    = AsString(row.Columns.GetValueOrDefault("Request.RequesterName"));
                row.CallerName   = AsString(row.Columns.GetValueOrDefault("Request.CallerName"));
                row.UPN          = AsString(row.Columns.GetValueOrDefault("UPN"));
                row.RawCertB64   = AsString(row.Columns.GetValueOrDefault("RawCertificate"));

                // Must run after RawCertB64 is set, because it decodes that field.
                ExtractSubjectAndSan(row);
                yielded++;
                // If the caller stops enumerating early, disposing the enumerator still runs the
                // finally below and releases the rowset.
                yield return row;
            }
        }
        finally
        {
            ReleaseCom(ref rowset);
        }
    }

    /// <summary>
    /// Count the rows the view exposes with RequestID &gt;= 0. Not used for sync
    /// watermarks. Returns 0 on failure.
    /// </summary>
    public long GetTotalRowCount()
    {
        if (_view is null) return 0;
        dynamic d = _view;
        object? rowset = null;
        try
        {
            // Sets a single RequestID column and RequestID >= 0 on the same view object that Walk
            // configures.
            int idxReqId = ColIndex("RequestID");
            if (idxReqId < 0) return 0;

            d.SetResultColumnCount(1);
            d.SetResultColumn(idxReqId);
            d.SetRestriction(idxReqId, CVR_SEEK_GE, CVR_SORT_ASCEND, 0);

            rowset = d.OpenView();
            long n = 0;
            // Rows are counted one Next at a time, so the cost grows with the table; an exception
            // from Next stops the loop and returns the count so far rather than 0.
            while (true)
            {
                int rc;
                try
                {
                    rc = (int)((dynamic)rowset!).Next();
                }
                catch
                {
                    break;
                }
                if (rc < 0) break;
                n++;
            }
            return n;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "GetTotalRowCount failed.");
            return 0;
        }
        finally
        {
            ReleaseCom(ref rowset);
        }
    }

    /// <summary>
    /// Probe the maximum RequestID present in the view via an SetResultColumnCount(1)
    /// + SetRestriction(RequestID &gt;= 0, DESCEND) probe: the first row returned is the
    /// max. Returns 0 on failure.
    /// </summary>
    public long GetMaxRequestId()
    {
        if (_view is null) return 0;
        dynamic d = _view;
        object? rowset = null;
        object? colEnum = null;
        try
        {
            int idxReqId = ColIndex("RequestID");
            if (idxReqId < 0) return 0;

            d.SetResultColumnCount(1);
            d.SetResultColumn(idxReqId);
            // Descending order puts the largest RequestID first, so a single Next is enough; an
            // empty view and a failure both return 0.
            d.SetRestriction(idxReqId, CVR_SEEK_GE, CVR_SORT_DESCEND, 0);

            rowset = d.OpenView();
            if (rowset is null || ((dynamic)rowset).Next() < 0) return 0;

            colEnum = ((dynamic)rowset).EnumCertViewColumn();
            // With only RequestID selected, the first column of the first row holds the RequestID
            // value.
            if (((dynamic)colEnum!).Next() < 0) return 0;

            object? v = ((dynamic)colEnum).GetValue(0);
            if (v is null || v is DBNull) return 0;
            try { return Convert.ToInt64(v); } catch { return 0; }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "GetMaxRequestId probe failed.");
            return 0;
        }
        finally
        {
            // The column enumerator is released before the rowset it came from.
            ReleaseCom(ref colEnum);
            ReleaseCom(ref rowset);
        }
    }

    /// <summary>
    /// Takes the variable by ref so it is nulled after release, and a repeated call on it returns
    /// at once; non-COM objects are simply dropped.
    /// </summary>
    private static void ReleaseCom(ref object? obj)
    {
        if (obj is null) return;
        try
        {
            if (System.Runtime.InteropServices.Marshal.IsComObject(obj))
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
            }
        }
        catch
        {
            // ignore
        }
        obj = null;
    }

    /// <summary>
    /// Returns -1 whenever the lookup throws, including when _view is null; callers treat -1 as a
    /// missing column.
    /// </summary>
    private int ColIndex(string name)
    {
        try
        {
            dynamic d = _view!;
            return (int)d.GetColumnIndex(0, name); // 0 = CVRC_COLUMN_SCHEMA
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// FinalReleaseComObject drops every runtime reference to the view at once; errors are ignored
    /// and _view is cleared either way, so later calls see a closed reader.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_view is not null)
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(_view))
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_view);
                }
            }
        }
        catch { /* ignore */ }
        _view = null;
    }

    // ---- helpers ---------------------------------------------------------------

    private static long ToInt64(object? o)
    {
        // Null, DBNull and unconvertible values all map to 0, so 0 cannot be told apart from a
        // missing value.
        if (o is null || o is DBNull) return 0;
        try { return Convert.ToInt64(o); } catch { return 0; }
    }

    private static int ToInt32(object? o)
    {
        // Values outside the Int32 range make Convert throw and come back as 0 rather than
        // truncated.
        if (o is null || o is DBNull) return 0;
        try { return Convert.ToInt32(o); } catch { return 0; }
    }

    /// <summary>
    /// Null becomes an empty string, and DBNull.ToString also returns an empty string.
    /// </summary>
    private static string AsString(object? o) => o?.ToString() ?? "";

    private static string AsDateUtc(object? o)
    {
        // ToUniversalTime treats a DateTime of Unspecified kind as local time; the result is
        // formatted as yyyy-MM-dd HH:mm:ss followed by " UTC". Strings go through
        // culture-dependent TryParse, and anything unparseable gives an empty string.
        if (o is DateTime dt) return dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
        if (o is not null && DateTime.TryParse(o.ToString(), out var parsed))
            return parsed.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
        return "";
    }

    /// <summary>
    /// Parse the RawCertificate Base64 into a certificate object to extract the
    /// Subject attribute list, SubjectAltName (DNS / email / IP) values and the
    /// key-length + algorithm details. Best-effort — a malformed PEM will leave
    /// the X509 columns empty and let the row through with the rest.
    /// </summary>
    private static void ExtractSubjectAndSan(CertViewRow row)
    {
        // Defaults come first, so every row carries empty JSON arrays, empty strings and a KeySize
        // of 0 when there is no certificate or it fails to parse.
        row.SubjectValues = "[]";
        row.SanValues = "[]";
        row.DnsNames = "";
        row.Email = "";
        row.KeyAlgorithm = "";
        row.KeySize = 0;

        if (string.IsNullOrWhiteSpace(row.RawCertB64)) return;

        X509Certificate2? cert = null;
        try
        {
            string pem = row.RawCertB64!;
            // For PEM text the body starts after the first newline and ends before -----END; if
            // -----END is missing or comes earlier, the text stays whole, the Base64 decode
            // throws, and the row keeps its defaults.
            if (pem.StartsWith("-----BEGIN", StringComparison.Ordinal))
            {
                int start = pem.IndexOf('\n') + 1;
                int end = pem.IndexOf("-----END", StringComparison.Ordinal);
                if (end > start) pem = pem[start..end];
            }
            // Removing line breaks lets wrapped PEM bodies and plain Base64 decode the same way.
            byte[] der = Convert.FromBase64String(pem.Replace("\r", "").Replace("\n", "").Trim());
            cert = new X509Certificate2(der);
        }
        catch { return; }

        try
        {
            var parts = new List<string>();
            // The subject is split on every comma, so "CN=a, O=b" is stored as the JSON array
            // ["CN=a","O=b"].
            foreach (var p in (cert.Subject ?? "").Split(','))
            {
                var t = p.Trim();
                if (t.Length > 0) parts.Add(t);
            }
            row.SubjectValues = JsonSerializer.Serialize(parts);

            // Uses the algorithm's friendly name when there is one, otherwise its dotted OID
            // value.
            row.KeyAlgorithm = cert.PublicKey.Oid.FriendlyName ?? cert.PublicKey.Oid.Value ?? "";

            // RSA is tried first and ECDsa only when no RSA size was found; a key of neither kind
            // leaves KeySize at 0.
            try
            {
                using var rsa = cert.GetRSAPublicKey();
                if (rsa is not null) row.KeySize = rsa.KeySize;
            }
            catch { /* not RSA */ }
            if (row.KeySize == 0)
            {
                try
                {
                    using var ecdsa = cert.GetECDsaPublicKey();
                    if (ecdsa is not null) row.KeySize = ecdsa.KeySize;
                }
                catch { /* not ECDsa either — leave 0 */ }
            }

            var san = new List<string>();
            var dns = new List<string>();
            string emailAddr = "";
            foreach (var ext in cert.Extensions)
            {
                // Only the subject alternative name extension is read. DNS names go both into the
                // DnsNames list and into the SAN list with a dns: prefix; IP addresses go only
                // into the SAN list.
                if (ext.Oid?.Value == "2.5.29.17")
                {
                    var sanExt = new X509SubjectAlternativeNameExtension(ext.RawData, ext.Critical);
                    foreach (var d in sanExt.EnumerateDnsNames())
                    {
                        dns.Add(d);
                        san.Add("dns:" + d);
                    }
                    foreach (var ip in sanExt.EnumerateIPAddresses())
                    {
                        san.Add($"ip:{ip}");
                    }
                    try
                    {
                        // The other name forms are taken from the extension's multi-line text,
                        // matched line by line on a prefix; the sliced lengths match the literals,
                        // 12 for "RFC822 Name=" and 4 for "URL=". A failure here is swallowed,
                        // keeping the DNS and IP entries already added.
                        string formatted = sanExt.Format(true);
                        foreach (var line in formatted.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                        {
                            var t = line.Trim().TrimEnd(',');
                            if (t.StartsWith("RFC822 Name=", StringComparison.OrdinalIgnoreCase))
                            {
                                var e = t[12..].Trim();
                                // Only the first email address becomes row.Email, but every one is
                                // added to the SAN list.
                                if (string.IsNullOrEmpty(emailAddr)) emailAddr = e;
                                san.Add("rfc822:" + e);
                            }
                            else if ((t.StartsWith("Other Name:", StringComparison.OrdinalIgnoreCase)
                                      && t.Contains("1.3.6.1.4.1.311.20.2.3", StringComparison.Ordinal))
                                     || t.StartsWith("Principal Name=", StringComparison.OrdinalIgnoreCase)
                                     || t.StartsWith("1.3.6.1.4.1.311.20.2.3=", StringComparison.Ordinal))
                            {
                                // The value is everything after the first '=', so "Principal
                                // Name=x" yields "upn:x".
                                int x = t.IndexOf('=');
                                if (x > 0) san.Add("upn:" + t[(x + 1)..].Trim());
                            }
                            else if (t.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                            {
                                san.Add("uri:" + t[4..].Trim());
                            }
                            // Mono prints URI and otherName entries as "Unknown (<tag>)=<hex of the value>".
                            else if (t.StartsWith("Unknown (134)=", StringComparison.Ordinal))
                                san.Add("uri:" + System.Text.Encoding.ASCII.GetString(Convert.FromHexString(t[14..])));
                            else if (t.StartsWith("Unknown (160)=", StringComparison.Ordinal))
                            {
                                // The hex after the 14-character prefix is read as DER: an object
                                // identifier, then an explicit [0] wrapper around a UTF8String.
                                // Only the UPN identifier is kept, and a value of any other shape
                                // throws into the surrounding catch.
                                var on = new System.Formats.Asn1.AsnReader(Convert.FromHexString(t[14..]), System.Formats.Asn1.AsnEncodingRules.DER);
                                if (on.ReadObjectIdentifier() == "1.3.6.1.4.1.311.20.2.3")
                                    san.Add("upn:" + on.ReadSequence(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 0)).ReadCharacterString(System.Formats.Asn1.UniversalTagNumber.UTF8String));
                            }
                        }
                    }
                    catch { }
                }
            }
            // DnsNames is joined with ';' while SanValues is JSON: dns:a and dns:b give DnsNames
            // "a;b" and SanValues ["dns:a","dns:b"].
            row.DnsNames = string.Join(";", dns);
            row.SanValues = JsonSerializer.Serialize(san);
            if (!string.IsNullOrEmpty(emailAddr)) row.Email = emailAddr;
        }
        finally
        {
            // cert cannot be null here, because a failed construction already returned earlier.
            cert.Dispose();
        }
    }
}
