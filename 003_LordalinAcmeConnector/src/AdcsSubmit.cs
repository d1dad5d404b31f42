using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Lordalin.AcmeConnector;

/// <summary>
/// <c>certsrv</c> replacement: submits a base64 PKCS#10 to a CA via the local ICertRequest COM
/// client and assembles the full PEM chain from the returned PKCS#7.
/// Failover walks candidate CAs in order: anything but Issued or Denied falls through; an explicit
/// policy Denied stops.
///
/// Disposition contract (CR_IN_PKCS10|CR_IN_BASE64, CR_OUT_CHAIN|CR_OUT_BASE64):
///   CR_DISP_ISSUED (3)   -> GetCertificate → leaf + base64 PKCS#7 chain → rebuild as PEM chain
///   CR_DISP_UNDER_SUBMISSION (5) -> Pending (should not occur: template autoenrollment + CA auto-issue)
///   CR_DISP_DENIED (2)   -> policy denied (surface reason)
///   else                 -> unavailable with GetDispositionMessage text.
/// </summary>
public static class AdcsSubmit
{
    // CR_IN_* / CR_OUT_* (0x100 = 256 = PKCS#10 input / CHAIN output).
    private const int CR_IN_BASE64 = 0x1, CR_IN_PKCS10 = 0x100;
    private const int CR_OUT_BASE64 = 0x1, CR_OUT_CHAIN = 0x100;
    // CR_DISP_*
    private const int CR_DISP_ISSUED = 3, CR_DISP_UNDER_SUBMISSION = 5, CR_DISP_DENIED = 2;

    public enum Outcome { Issued, Pending, Denied, Unavailable }
    public sealed record SubmitResult(Outcome Outcome, string? CertPem, string? Serial, string Detail)
    {
        /// <summary>Which configured CA actually issued (set by the failover wrapper). Used to bind
        /// revocation to the real issuer.</summary>
        public string? IssuingCa { get; init; }
    }

    /// <summary>Ordered failover across candidate CAs ("host\Name" each). Returns the first
    /// issuance; an explicit Denied without issuance is returned as-is (no fallback to a CA that
    /// also denied).</summary>
    public static SubmitResult SubmitWithFailover(IEnumerable<string> caConfigs, string templateCn, string csrDerBase64)
    {
        var tried = new List<string>();
        // Blank entries are skipped, and an input made only of blanks reaches the "no candidate
        // CAs configured" message because tried stays empty.
        foreach (var ca in caConfigs.Where(c => !string.IsNullOrWhiteSpace(c)))
        {
            var r = SubmitOne(ca.Trim(), templateCn, csrDerBase64);
            tried.Add($"{ca}: {r.Outcome} ({r.Detail})");
            // The first issuing CA wins, so the order of caConfigs sets which CA issues when
            // several could.
            if (r.Outcome == Outcome.Issued) return r;
            // A Denied result stops the walk even when later CAs were never tried; only Pending
            // and Unavailable fall through to the next candidate.
            if (r.Outcome == Outcome.Denied)
                return r with { Detail = "denied by " + ca + ": " + r.Detail }; // definitive
        }
        // Pending answers also land here, so a caller sees Unavailable with each per-CA outcome
        // kept in the detail text.
        return new SubmitResult(Outcome.Unavailable, null, null,
            tried.Count == 0 ? "no candidate CAs configured (AppKv AcmeCaConfigs is empty)"
                             : "no CA issued: " + string.Join(" | ", tried));
    }

    private static SubmitResult SubmitOne(string caConfig, string templateCn, string csrDerBase64)
    {
        object? req = null;
        try
        {
            // ICertRequest COM activation, called through late-bound dynamic dispatch.
            var progId = Lordalin.Stubs.Ca.ComStandIn.GetTypeFromProgID("CertificateAuthority.Request", false)
                         ?? throw new InvalidOperationException(
                             "ICertRequest COM (CertificateAuthority.Request) unavailable — certcli.dll not registered.");
            // req keeps an untyped handle so the finally block can release the object even when a
            // later dynamic call throws.
            dynamic request = req = Activator.CreateInstance(progId)!;

            // Submit(flags, base64 CSR, attributes, config) → CR_DISP_*.
            var disp = (int)request.Submit(CR_IN_PKCS10 | CR_IN_BASE64, csrDerBase64,
                                           "CertificateTemplate:" + templateCn, caConfig);

            switch (disp)
            {
                case CR_DISP_ISSUED:
                {
                    // Leaf via GetCertificate(CR_OUT_BASE64), PKCS#7 chain via CR_OUT_CHAIN; the chain is
                    // ordered leaf→…→root. On any error the leaf alone is returned.
                    var leaf = (string)request.GetCertificate(CR_OUT_BASE64);
                    string fullChain;
                    try
                    {
                        var pkcs7 = (string)request.GetCertificate(CR_OUT_CHAIN | CR_OUT_BASE64);
                        fullChain = BuildPemChain(leaf, pkcs7);
                    }
                    catch (Exception ex)
                    {
                        AcmeFileLog.Warn("chain assembly failed (" + ex.Message + "); returning leaf only.");
                        // The fallback wraps the leaf alone as PEM, so the Issued result still
                        // carries a usable certificate without its issuers.
                        fullChain = ToPem(leaf);
                    }
                    string serial;
                    // The serial is best-effort: a COM failure yields an empty serial while the
                    // result is still Issued, so revocation by serial would have nothing to match.
                    try { serial = ((string)request.GetSerialNumber()).Trim(); } catch { serial = ""; }
                    return new SubmitResult(Outcome.Issued, fullChain, serial, "issued") { IssuingCa = caConfig };
                }
                case CR_DISP_UNDER_SUBMISSION:
                    return new SubmitResult(Outcome.Pending, null, null,
                        "request is pending CA manager approval (unexpected for the ACME template)");
                case CR_DISP_DENIED:
                    return new SubmitResult(Outcome.Denied, null, null, SafeDispMessage(request));
                default:
                    return new SubmitResult(Outcome.Unavailable, null, null, $"disposition {disp}: {SafeDispMessage(request)}");
            }
        }
        catch (Exception ex)
        {
            // Connectivity / COM-server-unavailable → let failover try the next CA.
            return new SubmitResult(Outcome.Unavailable, null, null, ex.Message);
        }
        finally
        {
            // The COM object is released on every path, including the early returns inside the
            // switch and the catch; release errors are swallowed so they cannot replace the
            // result.
            if (req is not null) { try { Marshal.ReleaseComObject(req); } catch { } }
        }
    }

    /// <summary>Disposition message is advisory only. Never let a COM failure there mask the real reason.</summary>
    private static string SafeDispMessage(dynamic req)
    {
        // Both a failing call and a cast failure fall back to fixed text, so a denial or failure
        // is never hidden behind an error from this call.
        try { return ((string)req.GetDispositionMessage()).Trim(); }
        catch { return "no disposition message"; }
    }

    /// <summary>Build a full PEM chain (leaf first, then issuers up to root) from the leaf and the
    /// PKCS#7 chain certs; ordering is by Subject/Issuer match.</summary>
    private static string BuildPemChain(string leafB64, string pkcs7B64)
    {
        // Caller falls back to leaf-only on any error.
        using var leaf = new X509Certificate2(Convert.FromBase64String(leafB64));
        var chain = new X509Certificate2Collection();
        chain.Import(Convert.FromBase64String(pkcs7B64));

        var ordered = new List<X509Certificate2> { leaf }; // leaf→…→root
        // The leaf is excluded by thumbprint because the CR_OUT_CHAIN PKCS#7 also carries it;
        // leaving it in would let the walk append it a second time.
        var remaining = chain.Cast<X509Certificate2>().Where(c => !string.Equals(c.Thumbprint, leaf.Thumbprint, StringComparison.OrdinalIgnoreCase)).ToList();
        var current = leaf;
        // The walk stops at a self-issued certificate (Subject equals Issuer), so a root ends the
        // chain; names are compared case-insensitively.
        while (!string.Equals(current.Subject, current.Issuer, StringComparison.OrdinalIgnoreCase))
        {
            var next = remaining.FirstOrDefault(c => string.Equals(c.Subject, current.Issuer, StringComparison.OrdinalIgnoreCase));
            // A missing issuer ends the walk early, so the result can be a partial chain that
            // stops short of the root rather than an error.
            if (next is null) break; // issuer not in submitted set
            ordered.Add(next);
            // Removing each match means no certificate can be appended twice, so the loop always
            // ends even if the names form a cycle.
            remaining.Remove(next);
            current = next;
        }

        var pem = new StringBuilder();
        foreach (var c in ordered) pem.Append(PemOf(c));
        return pem.ToString();
    }

    private static string ToPem(string base64NoHeader)
    {
        var sb = new StringBuilder();
        sb.Append("-----BEGIN CERTIFICATE-----\n");
        // Base64 is cut into 64-character lines; for example a 1000-character body gives 15 full
        // lines and one of 40.
        for (int i = 0; i < base64NoHeader.Length; i += 64)
            sb.Append(base64NoHeader, i, Math.Min(64, base64NoHeader.Length - i)).Append('\n');
        sb.Append("-----END CERTIFICATE-----\n");
        return sb.ToString();
    }

    private static string PemOf(X509Certificate2 c) => ToPem(Convert.ToBase64String(c.RawData));

    /// <summary>certadm Revoke(serial) returning (ok, reason).</summary>
    public static (bool ok, string reason) RevokeWithFailover(IEnumerable<string> caConfigs, string? knownIssuer, string serialHex, int reason)
    {
        // Ordered candidate set: known issuer/CA first, then the remaining configured CAs not already listed,
        // so revocation still resolves when renewal/lookup lost the CA binding.
        var order = new List<string>();
        if (!string.IsNullOrWhiteSpace(knownIssuer)) order.Add(knownIssuer.Trim());
        // Duplicates are dropped after trimming, so the known issuer is never tried twice; the
        // match is exact and case-sensitive.
        order.AddRange(caConfigs.Where(c => !string.IsNullOrWhiteSpace(c) && !order.Contains(c.Trim())).Select(c => c.Trim()));
        var attempts = new List<string>();
        foreach (var ca in order)
        {
            // Any exception from one CA, including one that does not hold the serial, counts as a
            // failure and moves on; the first success stops the walk.
            var (ok, msg) = RevokeOne(ca, serialHex, reason);
            if (ok) return (true, "revoked on " + ca);
            attempts.Add(ca + ": " + msg);
        }
        return (false, attempts.Count == 0 ? "no candidate CAs configured" : "not revoked: " + string.Join(" | ", attempts));
    }

    private static (bool, string) RevokeOne(string caConfig, string serialHex, int reason)
    {
        object? admin = null;
        try
        {
            // ICertAdmin COM (CertificateAuthority.Admin / certadm.dll — the interface certutil -revoke uses).
            var progId = Lordalin.Stubs.Ca.ComStandIn.GetTypeFromProgID("CertificateAuthority.Admin", false)
                         ?? throw new InvalidOperationException(
                             "ICertAdmin COM (CertificateAuthority.Admin) unavailable — certadm.dll not registered.");
            dynamic a = admin = Activator.CreateInstance(progId)!;
            // RevokeCertificate(strConfig, bstrSerialNumber, Reason, Date=0)
            a.RevokeCertificate(caConfig, serialHex, reason, (object)0);
            return (true, "ok");
        }
        catch (Exception ex) { return (false, ex.Message); }
        finally { if (admin is not null) { try { Marshal.ReleaseComObject(admin); } catch { } } }
    }
}
