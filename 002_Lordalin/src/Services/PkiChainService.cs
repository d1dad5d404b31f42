/*
 * Uses certutil and certreq to read from a list of CAs: each CA's own certificate, one issued
 * certificate per configured template, and the CA's configured publication URLs. It can also walk
 * any certificate up to a self-signed root. LoadCACerts builds a dictionary keyed by normalized
 * subject DN. BuildChain looks issuers up in that dictionary, and on a miss FetchIssuerCert tries
 * the certificate's AIA URLs and then the local machine stores, adding what it finds back into the
 * same dictionary. Lookups of issued certificates take two certutil -view queries: a restricted
 * query for a RequestID, then a query for the RawCertificate of that ID. Many failures are caught
 * and come back as null or empty results rather than exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Lordalin.Helpers;
using Lordalin.Models;

namespace Lordalin.Services;

public static class PkiChainService
{
    // Highest "(n)" CRL name suffix tried when expanding %8 into CRL candidates.
    private const int MaxCrlKeyIndex = 4;

    /// <summary>
    /// Exports each CA's own certificate (certutil -ca.cert) and returns them keyed by
    /// normalized subject DN. The first CA with a given subject wins.
    /// </summary>
    public static Dictionary<string, X509Certificate2> LoadCACerts(List<CaInfo> caList)
    {
        // Keys are NormalizeDN output, upper-cased with spaces removed. BuildChain looks up
        // NormalizeDN(issuer) in this dictionary and adds to it, so spacing and case differences
        // between subject and issuer DNs still match.
        var caCerts = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
        foreach (var ca in caList)
        {
            // The CA name passes through SanitizeName so it can sit in a file name. The finally
            // block deletes the file on every iteration, so a later CA can never pick up an
            // earlier CA's export.
            var tmpFile = Path.Combine(Path.GetTempPath(), "pkimgr_chain_" + SanitizeName(ca.CAName) + ".cer");
            try
            {
                // Item1 is the exit code. Success needs both a zero exit and the exported file on
                // disk, because a zero exit alone does not prove certutil wrote the file.
                if (ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-ca.cert", tmpFile]).Item1 == 0 && File.Exists(tmpFile))
                {
                    var cert = new X509Certificate2(tmpFile);
                    var key = NormalizeDN(cert.Subject);
                    // When two entries in caList export certificates with the same normalized
                    // subject, the first one is kept and later ones are ignored.
                    if (!caCerts.ContainsKey(key))
                        caCerts[key] = cert;
                }
            }
            catch { }
            finally
            {
                // Runs whether the export succeeded, failed or threw, so a failed parse still
                // leaves no temp file behind.
                if (File.Exists(tmpFile)) File.Delete(tmpFile);
            }
        }
        return caCerts;
    }

    /// <summary>
    /// For every CA with a configured template, looks up one issued certificate of that
    /// template (by name, and by OID when <paramref name="oidMap"/> maps one to the name).
    /// </summary>
    public static List<(string, X509Certificate2)> GetCertsByTemplate(
        List<CaInfo> caList, Dictionary<string, string> caTemplates, Dictionary<string, string> oidMap)
    {
        var results = new List<(string, X509Certificate2)>();
        foreach (var ca in caList)
        {
            // CAs with no entry in caTemplates, or with a blank template name, produce no result
            // tuple at all.
            if (!caTemplates.TryGetValue(ca.CAName, out var templateName) || string.IsNullOrWhiteSpace(templateName))
                continue;

            string? oid = null;
            // Reverse lookup on the map's values. The first OID whose name matches the template
            // name (ignoring case) is used, and with no match oid stays null so GetOneCert queries
            // by name only.
            foreach (var (mapOid, mapName) in oidMap)
            {
                if (string.Equals(mapName, templateName, StringComparison.OrdinalIgnoreCase))
                {
                    oid = mapOid;
                    break;
                }
            }

            var cert = GetOneCert(ca, templateName, oid);
            if (cert is not null)
                results.Add((ca.CAName, cert));
        }
        return results;
    }

    /// <summary>
    /// Walks from <paramref name="leafCert"/> up to a self-signed root, using the known CA
    /// certificates first and falling back to AIA download / the Windows stores. Issuers
    /// found along the way are added to <paramref name="caCerts"/>. Returns leaf → root.
    /// </summary>
    public static List<PkiChainNode> BuildChain(X509Certificate2 leafCert, string sourceCAName, Dictionary<string, X509Certificate2> caCerts)
    {
        var chain = new List<PkiChainNode>();
        X509Certificate2? current = leafCert;
        // Holds normalized subjects already placed in the chain. If A names B as issuer and B
        // names A, the walk stops when A would be added a second time.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int tier = 0;

        while (current is not null)
        {
            // Guard against issuer loops
            if (!seen.Add(NormalizeDN(current.Subject))) break;

            // Detection compares the normalized subject and issuer DNs only; no signature is
            // checked to decide that a certificate is a root.
            bool isRoot = NormalizeDN(current.Subject) == NormalizeDN(current.Issuer);
            // For a leaf issued by an intermediate issued by a root, the labels are "Leaf" (tier
            // 0), "CA Tier 1" (tier 1) and "Root CA" (tier 2). Tier 0 is always labelled "Leaf",
            // even when it is self-issued.
            string tierLabel = tier == 0 ? "Leaf" : isRoot ? "Root CA" : $"CA Tier {tier}";

            // SourceCA is filled only on the leaf node. DaysLeft uses local time and turns
            // negative once the certificate has expired.
            chain.Add(new PkiChainNode
            {
                SourceCA  = tier == 0 ? sourceCAName : "",
                Tier      = tier,
                TierLabel = tierLabel,
                Subject   = current.Subject,
                Issuer    = current.Issuer,
                IsRoot    = isRoot,
                NotAfter  = current.NotAfter,
                DaysLeft  = (current.NotAfter - DateTime.Now).TotalDays,
                AIAUrls   = ExtractAIAUrls(current),
                CDPUrls   = ExtractCDPUrls(current),
            });

            // Stops before any issuer lookup, so a root never triggers a download or store search.
            if (isRoot) break;

            // On a miss, the fetched issuer is cached under its own subject for later calls
            // sharing caCerts. If the fetch returns null, current becomes null and the loop ends,
            // returning a partial chain with no root node.
            if (!caCerts.TryGetValue(NormalizeDN(current.Issuer), out var issuer))
            {
                issuer = FetchIssuerCert(current);
                if (issuer is not null)
                    caCerts[NormalizeDN(issuer.Subject)] = issuer;
            }

            current = issuer;
            tier++;
        }

        return chain;
    }

    /// <summary>
    /// The Extensions indexer gives null when the certificate lacks this extension, and
    /// ParseUrlsFromExtension then returns an empty list.
    /// </summary>
    public static List<string> ExtractAIAUrls(X509Certificate2 cert) =>
        ParseUrlsFromExtension(cert.Extensions["1.3.6.1.5.5.7.1.1"]);

    public static List<string> ExtractCDPUrls(X509Certificate2 cert) =>
        ParseUrlsFromExtension(cert.Extensions["2.5.29.31"]);

    /// <summary>
    /// Pulls the distinct HTTP(S) URLs out of an extension's formatted text
    /// (lines of the form "URL=..."), with spaces percent-encoded.
    /// </summary>
    private static List<string> ParseUrlsFromExtension(X509Extension? ext)
    {
        var urls = new List<string>();
        if (ext is null) return urls;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Format(true) gives multi-line text. Splitting on all three newline styles and dropping
        // empty entries leaves one candidate line per entry.
        foreach (var line in ext.Format(true).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = line.Trim();
            // Only lines beginning with "URL=" after trimming are used; any other lines in the
            // formatted text are ignored.
            if (!t.StartsWith("URL=", StringComparison.OrdinalIgnoreCase)) continue;

            // Several "URL=" entries may end up on one line
            foreach (var piece in Regex.Split(t[4..], @"(?i)\s*URL="))
            {
                var url = piece.Trim().TrimEnd('\r', ' ', ',', ';');
                if (string.IsNullOrEmpty(url)) continue;

                // Drop a trailing parenthesised URL annotation
                url = Regex.Replace(url, @"\s+\(https?://[^)]*\)\s*$", "").TrimEnd();
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    continue;

                var encoded = url.Replace(" ", "%20");
                // Duplicates are found by comparing the encoded form in upper case, so the first
                // spelling seen is the one kept and returned.
                if (seen.Add(encoded.ToUpperInvariant()))
                    urls.Add(encoded);
            }
        }
        return urls;
    }

    /// <summary>
    /// Downloads the issuer certificate from the first AIA URL that yields one,
    /// else looks it up by subject DN in the machine's Root / intermediate stores.
    /// </summary>
    public static X509Certificate2? FetchIssuerCert(X509Certificate2 cert)
    {
        // AIA URLs are tried in extension order, and only those whose path (query string ignored)
        // ends in a certificate or PKCS#7 file extension. The first one that downloads and parses
        // wins.
        foreach (var url in ExtractAIAUrls(cert).Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase) && LooksCertUrl(u)))
        {
            var issuer = TryDownloadCert(url);
            if (issuer is not null) return issuer;
        }
        // Store lookup uses the issuer DN string exactly as the certificate states it.
        return FindInWindowsStore(cert.Issuer);
    }

    public static X509Certificate2? TryDownloadCert(string url)
    {
        try
        {
            // A new client per call with a 10-second timeout, waited on synchronously, so the
            // calling thread blocks. Any failure, including a timeout or a non-success status,
            // returns null.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            return ParseCertBytes(client.GetByteArrayAsync(url).GetAwaiter().GetResult());
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the raw response bytes without parsing them, and allows 15 seconds instead of the 10
    /// used for certificates.
    /// </summary>
    public static byte[]? TryDownloadCrl(string url)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            return client.GetByteArrayAsync(url).GetAwaiter().GetResult();
        }
        catch { return null; }
    }

    public static X509Certificate2? FindInWindowsStore(string subjectDN)
    {
        // Root is searched before CertificateAuthority, and the first match is returned. validOnly
        // is false, so expired certificates can be returned, and an error opening one store just
        // moves on to the next.
        foreach (var storeName in new[] { StoreName.Root, StoreName.CertificateAuthority })
        {
            try
            {
                using var store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                var found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectDN, false);
                if (found.Count > 0) return found[0];
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Enrolls a throwaway machine certificate from <paramref name="templateName"/> on
    /// <paramref name="ca"/> (certreq -new / -submit), then deletes the request row from the
    /// CA database and the generated key container. On failure returns null with a short
    /// <paramref name="error"/> and a multi-line <paramref name="eventDetail"/>.
    /// </summary>
    public static X509Certificate2? TryEnrollSampleCert(CaInfo ca, string templateName, out string? error, out string? eventDetail)
    {
        error = null;
        eventDetail = null;
        // A GUID-named directory keeps concurrent calls from sharing files. The outer finally
        // deletes it with everything inside.
        var workDir = Path.Combine(Path.GetTempPath(), $"pkimgr_enroll_{Guid.NewGuid():N}");
        Directory.CreateDirectory(workDir);
        var infFile = Path.Combine(workDir, "request.inf");
        var reqFile = Path.Combine(workDir, "request.req");
        var cerFile = Path.Combine(workDir, "cert.cer");

        try
        {
            // The request uses a 2048-bit non-exportable key in the machine key set. The template
            // name is written into the INF verbatim.
            File.WriteAllText(infFile,
                "[Version]\r\n" +
                "Signature=\"$Windows NT$\"\r\n" +
                "\r\n" +
                "[NewRequest]\r\n" +
                "Subject = \"CN=PKIHealthCheck\"\r\n" +
                "KeySpec = 1\r\n" +
                "KeyLength = 2048\r\n" +
                "Exportable = FALSE\r\n" +
                "MachineKeySet = TRUE\r\n" +
                "SMIME = FALSE\r\n" +
                "RequestType = PKCS10\r\n" +
                "\r\n" +
                "[RequestAttributes]\r\n" +
                "CertificateTemplate = " + templateName + "\r\n");

            // Needs both a zero exit and the request file. Nothing has reached the CA yet, so
            // there is no row to delete on this path.
            var (newExit, newOutput) = ProcessHelper.RunProcess("certreq", ["-new", "-q", infFile, reqFile], 30000, default);
            if (newExit != 0 || !File.Exists(reqFile))
            {
                var output = FormatLines(newOutput);
                error = $"certreq -new failed (exit {newExit})";
                eventDetail = BuildEventDetail(ca, templateName, "certreq -new", newExit, output);
                return null;
            }

            var (submitExit, submitOutput) = ProcessHelper.RunProcess("certreq", ["-submit", "-q", "-config", ca.CAConfig, reqFile, cerFile], 30000, default);
            string? requestId = null;
            // Parsed before the exit check because a failed or pending submit can still create a
            // CA row that must be deleted. For example, "RequestId: 42" gives "42", and the first
            // matching line wins.
            foreach (var line in submitOutput)
            {
                var m = Regex.Match(line, @"RequestId[:\s]+(\d+)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    requestId = m.Groups[1].Value;
                    break;
                }
            }

            // A pending or denied request leaves no cert file, so it takes this path even when
            // certreq exits with zero.
            if (submitExit != 0 || !File.Exists(cerFile))
            {
                var output = FormatLines(submitOutput);
                error = $"certreq -submit failed (exit {submitExit})";
                eventDetail = BuildEventDetail(ca, templateName, "certreq -submit", submitExit, output);
                if (requestId is not null)
                    ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-deleterow", requestId]);
                // Runs before the finally block deletes workDir, because CleanupKey needs reqFile
                // to find the key container.
                CleanupKey(reqFile);
                return null;
            }

            // A parse failure does not return early. The row and key are still removed below, and
            // the method returns null with error set.
            X509Certificate2? cert = null;
            try
            {
                cert = new X509Certificate2(cerFile);
            }
            catch (Exception ex)
            {
                error = "Could not parse issued certificate: " + ex.Message;
                eventDetail = BuildEventDetail(ca, templateName, "X509Certificate2(cerFile)", -1, ex.Message);
            }

            // The row is deleted on success too, so the test enrollment leaves no database entry
            // while the returned certificate stays usable in memory.
            if (requestId is not null)
                ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-deleterow", requestId]);
            CleanupKey(reqFile);
            return cert;
        }
        finally
        {
            // Errors deleting the directory are ignored and leave the directory in place.
            try { Directory.Delete(workDir, true); } catch { }
        }
    }

    // Deletes the machine key container named in the request file's dump.
    private static void CleanupKey(string reqFile)
    {
        try
        {
            if (!File.Exists(reqFile)) return;
            // Item2 is certutil's output lines, and only the first "Key Container" line is used.
            // For example, "Key Container = abc" deletes the machine key "abc".
            foreach (var line in ProcessHelper.RunCertutil(["-dump", reqFile]).Item2)
            {
                var m = Regex.Match(line, @"Key Container\s*=\s*(.+)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    var container = m.Groups[1].Value.Trim();
                    ProcessHelper.RunCertutil(["-machine", "-delkey", container]);
                    break;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Blank and whitespace-only lines are dropped before joining.
    /// </summary>
    private static string FormatLines(string[] lines) =>
        string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrWhiteSpace(l)));

    /// <summary>
    /// Fixed labels and CRLF line breaks give a multi-line block, with the raw tool output last.
    /// </summary>
    private static string BuildEventDetail(CaInfo ca, string templateName, string step, int exitCode, string output) =>
        $"CA:       {ca.CAName}\r\n" +
        $"Config:   {ca.CAConfig}\r\n" +
        $"Template: {templateName}\r\n" +
        $"Step:     {step}\r\n" +
        $"ExitCode: {exitCode}\r\n" +
        $"Output:\r\n{output}";

    /// <summary>
    /// One issued certificate from <paramref name="ca"/>: of <paramref name="templateName"/>
    /// when given and found, otherwise any issued certificate.
    /// </summary>
    public static X509Certificate2? GetAnySampleIssuedCert(CaInfo ca, string? templateName = null, string? oid = null)
    {
        // A template-specific match is preferred, and any issued certificate is the fallback when
        // the template query finds none.
        if (!string.IsNullOrEmpty(templateName))
        {
            var byTemplate = GetOneCert(ca, templateName, oid);
            if (byTemplate is not null) return byTemplate;
        }

        // Uses the same Disposition=20 filter as GetOneCert, and -maxcount 1 limits the query to a
        // single row.
        var (exitCode, lines) = ProcessHelper.RunCertutil(
            ["-config", ca.CAConfig, "-view", "-restrict", "Disposition=20", "-out", "RequestID", "-maxcount", "1", "csv"]);
        if (exitCode != 0) return null;

        string? requestId = null;
        // Index 0 is skipped as the csv header. certutil status lines and non-numeric values are
        // passed over, so a line like "\"17\"" gives "17".
        for (int i = 1; i < lines.Length; i++)
        {
            var value = lines[i].Trim().Trim('"');
            if (!string.IsNullOrEmpty(value) &&
                !value.StartsWith("CertUtil", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(value, out _))
            {
                requestId = value;
                break;
            }
        }

        if (requestId is null) return null;
        return FetchCertByRequestId(ca, requestId);
    }

    private static X509Certificate2? GetOneCert(CaInfo ca, string templateName, string? oid)
    {
        // The template-name restriction is tried before the OID restriction, and each carries
        // Disposition=20.
        IEnumerable<string> restrictions;
        if (oid is null)
            restrictions = ["CertificateTemplate=" + templateName + ",Disposition=20"];
        else
            restrictions =
            [
                "CertificateTemplate=" + templateName + ",Disposition=20",
                "CertificateTemplate=" + oid + ",Disposition=20",
            ];

        foreach (var restrict in restrictions)
        {
            // The first restriction that yields a RequestID decides the result. A failed or empty
            // name query falls through to the OID query.
            var requestId = FindRequestId(ca, restrict);
            if (requestId is not null)
                return FetchCertByRequestId(ca, requestId);
        }
        return null;
    }

    private static string? FindRequestId(CaInfo ca, string restrict)
    {
        // There is no -maxcount here, so certutil lists every matching row, but only the first
        // numeric value is used.
        var (exitCode, lines) = ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-view", "-restrict", restrict, "-out", "RequestID", "csv"]);
        if (exitCode != 0) return null;

        for (int i = 1; i < lines.Length; i++)
        {
            var value = lines[i].Trim().Trim('"');
            if (!string.IsNullOrEmpty(value) &&
                !value.StartsWith("CertUtil", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(value, out _))
                return value;
        }
        return null;
    }

    private static X509Certificate2? FetchCertByRequestId(CaInfo ca, string requestId)
    {
        var (exitCode, lines) = ProcessHelper.RunCertutil(
            ["-config", ca.CAConfig, "-view", "-restrict", "RequestID=" + requestId, "-out", "RawCertificate", "csv"]);
        if (exitCode != 0) return null;

        // The base64 certificate may span several csv lines; certutil's status line ends it
        var parts = new List<string>();
        // The header is skipped and the base64 lines are collected, minus quotes, until the first
        // "CertUtil" status line.
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;
            if (line.StartsWith("CertUtil", StringComparison.OrdinalIgnoreCase)) break;
            parts.Add(line.Trim('"'));
        }

        var base64 = string.Concat(parts);
        if (string.IsNullOrEmpty(base64)) return null;

        try
        {
            // Invalid base64 or bytes that are not a certificate are caught and return null.
            return new X509Certificate2(Convert.FromBase64String(base64));
        }
        catch { return null; }
    }

    // Accepts DER, PEM, or a PKCS#7 bundle (first certificate).
    private static X509Certificate2? ParseCertBytes(byte[]? bytes)
    {
        // Formats are tried in order: whatever the byte constructor accepts, then PEM text with
        // the armor and whitespace stripped, then a PKCS#7 collection.
        if (bytes is null || bytes.Length == 0) return null;

        try
        {
            return new X509Certificate2(bytes);
        }
        catch { }

        try
        {
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            if (text.Contains("-----BEGIN CERTIFICATE-----"))
                return new X509Certificate2(Convert.FromBase64String(
                    Regex.Replace(text, @"-+BEGIN CERTIFICATE-+|-+END CERTIFICATE-+|\s+", "")));
        }
        catch { }

        try
        {
            var collection = new X509Certificate2Collection();
            collection.Import(bytes);
            // The collection's first element is returned, whatever its place in the bundle.
            return collection.Count > 0 ? collection[0] : null;
        }
        catch { }

        return null;
    }

    /// <summary>
    /// The CA's configured AIA (CACertPublicationURLs) and CDP (CRLPublicationURLs) HTTP URLs
    /// with the publication tokens filled in. With <paramref name="expandCrlCandidates"/>,
    /// CRL URLs are expanded into every "(n)" name suffix and delta "+" variant.
    /// </summary>
    public static (List<string>, List<string>) GetConfiguredStampedUrls(CaInfo ca, bool expandCrlCandidates = false)
    {
        // Takes the host before the backslash in CAConfig. For example, "ca01.corp.local\Corp CA"
        // gives FQDN "ca01.corp.local" and short name "ca01"; a config with no backslash falls
        // back to ServerName.
        var serverFqdn  = ca.CAConfig.Contains('\\') ? ca.CAConfig.Split('\\')[0] : ca.ServerName;
        var serverShort = serverFqdn.Split('.')[0];

        // ResolveHttpUrls accepts only lines that hold a digits-colon prefix directly before an
        // http(s) URL.
        var aiaLines = ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-getreg", @"CA\CACertPublicationURLs"]).Item2;
        var crlLines = ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-getreg", @"CA\CRLPublicationURLs"]).Item2;

        var aiaUrls = ResolveHttpUrls(aiaLines, serverFqdn, serverShort, ca.CAName, false);
        // Only the CRL list can be expanded into candidates; AIA URLs always resolve to a single
        // form.
        var crlUrls = ResolveHttpUrls(crlLines, serverFqdn, serverShort, ca.CAName, expandCrlCandidates);
        return (aiaUrls, crlUrls);
    }

    /// <summary>Whether the CRL and the CA certificate publication settings include an LDAP location.</summary>
    public static (bool, bool) HasLdapPublication(CaInfo ca)
    {
        var aiaLines = ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-getreg", @"CA\CACertPublicationURLs"]).Item2;
        var crlLines = ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-getreg", @"CA\CRLPublicationURLs"]).Item2;

        bool aiaLdap = aiaLines.Any(l => l.Contains("ldap://", StringComparison.OrdinalIgnoreCase));
        // The tuple is ordered CRL first, then AIA, which is the reverse of the variable
        // declaration order.
        return (crlLines.Any(l => l.Contains("ldap://", StringComparison.OrdinalIgnoreCase)), aiaLdap);
    }

    private static List<string> ResolveHttpUrls(string[] lines, string serverFqdn, string serverShort, string caName, bool expandCrl = false)
    {
        var urls = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in lines)
        {
            // Captures the URL after a "n:" prefix, with or without surrounding quotes, and stops
            // at a quote or line break.
            var m = Regex.Match(line, @"[""']?\d+:(https?://[^""'\r\n]+)[""']?", RegexOptions.IgnoreCase);
            if (!m.Success) continue;

            var template = m.Groups[1].Value.Trim().TrimEnd('"', '\'');
            var sanitizedCaName = Regex.Replace(caName, @"[!@#$%^&*()\+=\[\]{}|\\;:'"",<>/?]", "_");
            var url = template
                .Replace("%1", serverFqdn)
                .Replace("%2", serverShort)
                .Replace("%3", sanitizedCaName)
                .Replace("%4", "")
                .Replace("%7", caName);

            // %8: CRL name suffix, %9: delta CRL marker
            var crlSuffixes = new List<string> { "" };
            // With expansion, %8 gives 5 name suffixes ("" and "(1)" to "(4)") and %9 gives 2
            // delta suffixes, so one URL yields 10 candidates such as "Corp%20CA(2)+.crl". Without
            // expansion both tokens simply become empty.
            if (expandCrl && url.Contains("%8"))
            {
                for (int k = 1; k <= MaxCrlKeyIndex; k++)
                    crlSuffixes.Add($"({k})");
            }
            var deltaSuffixes = expandCrl && url.Contains("%9") ? new[] { "", "+" } : new[] { "" };

            foreach (var crlSuffix in crlSuffixes)
            {
                foreach (var deltaSuffix in deltaSuffixes)
                {
                    var candidate = url.Replace("%8", crlSuffix).Replace("%9", deltaSuffix);
                    // Skip URLs that still hold an unresolved token
                    if (Regex.IsMatch(candidate, @"%\d")) continue;

                    var encoded = candidate.Replace(" ", "%20");
                    // The seen set spans all registry lines, so duplicates across configured
                    // entries appear only once, in first-seen order.
                    if (!string.IsNullOrEmpty(encoded) && seen.Add(encoded.ToUpperInvariant()))
                        urls.Add(encoded);
                }
            }
        }
        return urls;
    }

    private static bool LooksCertUrl(string url)
    {
        // The query string is removed and the path lower-cased, so "X.CRT?v=1" counts as a
        // certificate URL.
        var path = url.Split('?')[0].ToLowerInvariant();
        return path.EndsWith(".crt") || path.EndsWith(".cer") || path.EndsWith(".der") ||
               path.EndsWith(".p7b") || path.EndsWith(".p7c");
    }

    /// <summary>
    /// Removing all spaces makes "CN=Corp CA, O=X" and "CN=CorpCA,O=X" equal keys.
    /// </summary>
    private static string NormalizeDN(string dn) =>
        dn.Trim().Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Replaces characters that Windows does not allow in file names.
    /// </summary>
    private static string SanitizeName(string name) =>
        Regex.Replace(name, @"[\\/:*?""<>|]", "_");
}
