/*
 * Scans the PKI containers of the Active Directory configuration partition and turns each directly
 * contained object into a PkiAddsObject row with a status, a risk level, a detail line and an
 * explanation. Each Scan method runs a one-level DirectorySearcher under the container DN it is
 * given. It reads the certificate or CRL blobs it finds through ParseCertFields or ParseCrlExpiry
 * and compares expiry against the current UTC time. The public and helper set builders
 * (GetTemplateOids, GetEnterpriseRootCaNames, GetEnrollmentServicesCaIssuers) read Enrollment
 * Services or Certificate Templates and collect names or OIDs. ScanOidContainer calls
 * GetTemplateOids itself, while ScanCertCrlContainer and ScanCertificationAuthorities compare
 * against CA name collections passed in by their callers. The Scan methods add a single
 * placeholder row when nothing is found and turn exceptions into an "Error" row, while the set
 * builders ignore exceptions and return whatever they had gathered.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Lordalin.Services;

public static partial class LdapService
{
    // PKI in AD Scanner
    // Enumerates all objects in the PKI-related AD containers and
    // assesses whether each object is expected, expired, or an indicator
    // of a potentially problematic situation.

    /// <summary>
    /// Enrollment Services — CN=Enrollment Services,CN=Public Key Services,CN=Services,&lt;config&gt;
    /// Lists all pKIEnrollmentService objects (one per Enterprise CA deployed).
    /// An Enterprise CA with an expired cACertificate is flagged as expired.
    /// </summary>
    private static List<PkiAddsObject> ScanEnrollmentServices(string containerDn)
    {
        // Collects one row per enrolled CA. If an exception is thrown part way through the loop,
        // the rows already added are kept and an Error row is appended after them.
        var results = new List<PkiAddsObject>();
        try
        {
            // The ADsPath is built by prefixing the full container DN, so containerDn must be a
            // complete distinguished name. The entry is disposed at the end of the try block.
            using var domain   = MakeEntry("LDAP://" + containerDn);
            // OneLevel returns only the direct children of the container, never the container
            // object itself and nothing deeper.
            using var searcher = new DirectorySearcher(domain)
            {
                Filter      = "(objectClass=pKIEnrollmentService)",
                SearchScope = System.DirectoryServices.SearchScope.OneLevel
            };
            // Only these attributes are loaded, so any other attribute read from the result would
            // come back with Count zero.
            searcher.PropertiesToLoad.AddRange(new[] { "cn", "dNSHostName", "cACertificate", "flags", "distinguishedName" });

            // The SearchResultCollection holds unmanaged resources, so it is disposed through
            // using rather than left for the finalizer.
            using var entries = searcher.FindAll();
            foreach (SearchResult sr in entries)
            {
                // Attributes are read as single values: the first value is taken, and a missing
                // attribute or a null value both become an empty string.
                string cn      = sr.Properties["cn"].Count > 0
                    ? sr.Properties["cn"][0]?.ToString() ?? "" : "";
                string dnsHost = sr.Properties["dNSHostName"].Count > 0
                    ? sr.Properties["dNSHostName"][0]?.ToString() ?? "" : "";
                // For example, cn "CA1" with dNSHostName "ca1.example" gives "CA1  (ca1.example)",
                // and with no host name the display is just "CA1".
                string display = string.IsNullOrEmpty(dnsHost) ? cn : $"{cn}  ({dnsHost})";

                // Check expiry of the published CA certificate
                string expiry  = "";
                bool   expired = false;
                // Only the first cACertificate value is checked. When the attribute is absent or
                // the value is not a byte array, expired stays false, so the row reports OK with
                // no expiry text.
                if (sr.Properties["cACertificate"].Count > 0)
                {
                    if (sr.Properties["cACertificate"][0] is byte[] caBytes)
                    {
                        // Only the NotAfter part of the parsed fields is needed here; subject and
                        // issuer are discarded.
                        var (_, _, caExpiry) = ParseCertFields(caBytes);
                        // The comparison is strict, so a certificate whose NotAfter equals the
                        // current instant still counts as not expired.
                        expired = caExpiry < DateTimeOffset.UtcNow;
                        expiry  = caExpiry.ToString("yyyy-MM-dd");
                        display += $"  |  Cert expires: {expiry}";
                    }
                }

                // The DN falls back to the container DN when distinguishedName was not returned,
                // so the row always has a non-null DN.
                results.Add(new PkiAddsObject
                {
                    Name              = cn,
                    ObjectClass       = "pKIEnrollmentService",
                    DistinguishedName = sr.Properties["distinguishedName"].Count > 0
                        ? sr.Properties["distinguishedName"][0]?.ToString() ?? containerDn
                        : containerDn,
                    Status      = expired ? "Expired" : "OK",
                    RiskLevel   = expired ? "Low" : "None",
                    Detail      = display,
                    Explanation = expired
                        ? $"The CA certificate for '{cn}' has expired. The CA entry remains in Enrollment Services " +
                          $"but will no longer issue valid certificates. Clients may still attempt enrollment and fail. " +
                          $"Decommission or renew the CA."
                        : $"'{cn}' is an active Enterprise CA registered in Enrollment Services. " +
                          $"Server: {dnsHost}. This CA can issue certificates to domain clients via auto-enrollment."
                });
            }

            // The placeholder is added only when the search succeeded and returned no children. An
            // exception skips this step, so a list never holds both this placeholder and an Error
            // row.
            if (results.Count == 0)
            {
                results.Add(new PkiAddsObject
                {
                    Name = "(none)", Status = "OK", RiskLevel = "None",
                    Detail      = "No Enterprise CAs registered.",
                    Explanation = "No pKIEnrollmentService objects were found. Certificate auto-enrollment will not work."
                });
}
        }
        catch (Exception ex)
        {
            // Failures from MakeEntry, FindAll or ParseCertFields all land here. The exception
            // message goes into Detail, and the risk level stays None.
            results.Add(new PkiAddsObject
            {
                Name = "Error", Status = "Error", RiskLevel = "None", Detail = ex.Message,
                Explanation = "Could not read Enrollment Services. Verify AD read permissions."
            });
        }

        // The returned list is never null and, because of the placeholder and error rows, never
        // empty.
        return results;
    }

    /// <summary>
    /// AIA and CDP containers — both store DER-encoded cRLDistributionPoint and
    /// certificationAuthority objects. Expired CRLs and certificates are flagged.
    /// </summary>
    private static List<PkiAddsObject> ScanCertCrlContainer(
        string containerDn, string containerCn,
        IReadOnlyCollection<string> enrolledCaNames,
        IReadOnlyCollection<string>? ldapCdpCas = null,
        IReadOnlyCollection<string>? ldapAiaCas = null)
    {
        // ldapSet selects the LDAP publication list by a case-insensitive container name. "CDP"
        // picks ldapCdpCas, "AIA" picks ldapAiaCas, and any other name, or a null argument, leaves
        // it null, which skips every LDAP-publication branch below.
        var results = new List<PkiAddsObject>();
        // LDAP-configured CA set for this container (CDP or AIA)
        var ldapSet = containerCn.Equals("CDP", StringComparison.OrdinalIgnoreCase) ? ldapCdpCas
                    : containerCn.Equals("AIA", StringComparison.OrdinalIgnoreCase) ? ldapAiaCas
                    : null;
        // Every exception inside this block becomes a single Error row appended to any rows that
        // were already collected.
        try
        {
            using var domain   = MakeEntry("LDAP://" + containerDn);
            // The one-level search returns the direct children of the AIA or CDP container.
            using var searcher = new DirectorySearcher(domain)
            {
                Filter      = "(|(objectClass=cRLDistributionPoint)(objectClass=certificationAuthority)(objectClass=*))",
                SearchScope = System.DirectoryServices.SearchScope.OneLevel
            };
            // cACertificate and certificateRevocationList are both loaded so the branches below
            // can decide which kind of blob each object holds.
            searcher.PropertiesToLoad.AddRange(new[]
                { "cn", "objectClass", "cACertificate", "certificateRevocationList", "distinguishedName" });

            using var entries = searcher.FindAll();
            foreach (SearchResult sr in entries)
            {
                string cn  = sr.Properties["cn"].Count > 0
                    ? sr.Properties["cn"][0]?.ToString() ?? "" : "";
                // objectClass is multi-valued, and the last listed value is used. For example, the
                // values top, cRLDistributionPoint give "cRLDistributionPoint".
                string oc  = sr.Properties["objectClass"].Count > 0
                    ? sr.Properties["objectClass"][sr.Properties["objectClass"].Count - 1]?.ToString() ?? "" : "";
                // The DN falls back to the container DN when the attribute is missing, just as in
                // the other scanners.
                string dn  = sr.Properties["distinguishedName"].Count > 0
                    ? sr.Properties["distinguishedName"][0]?.ToString() ?? containerDn : containerDn;

                // Determine whether this object corresponds to a known enrolled CA
                bool isKnownCa = IsSubjectKnown(cn, enrolledCaNames);

                // Each of the nine branches below assigns all of these strings, which satisfies C#
                // definite assignment before the row is built.
                string status, riskLevel, explanation, detail;
                // Track expiry of the cACertificate (used by AIA card summary)
                System.DateTimeOffset? objNotAfter = null;

                // Detail starts as the CN, and the certificate or CRL branch appends its expiry or
                // next-update date.
                detail = cn;

                // A certificate takes precedence: an object carrying both cACertificate and a CRL
                // is judged only by its certificate.
                if (sr.Properties["cACertificate"].Count > 0 &&
                    sr.Properties["cACertificate"][0] is byte[] certBytes)
                {
                    // The NotAfter value is kept for the row so that a summary can use it whatever
                    // status is chosen.
                    var (_, _, caNotAfter) = ParseCertFields(certBytes);
                    objNotAfter = caNotAfter;
                    detail += $"  |  Expires: {caNotAfter:yyyy-MM-dd}";
                    // Expiry is tested first, so an expired certificate from an unknown CA is
                    // reported as Expired/Low, not Unknown/High.
                    if (caNotAfter < DateTimeOffset.UtcNow)
                    {
                        status      = "Expired";
                        riskLevel   = "Low";
                        explanation = $"The certificate for '{cn}' in {containerCn} has expired ({caNotAfter:yyyy-MM-dd}). " +
                                      $"Expired objects in AIA/CDP are harmless but should be removed to keep the " +
                                      $"container tidy and reduce confusion for administrators.\r\n" +
                                      $"Remove with: certutil -dspublish -f <certfile> -{containerCn} <caname>";
                    }
                    else if (!isKnownCa)
                    {
                        // This case is reached only for an unexpired certificate whose CN
                        // IsSubjectKnown does not match against the enrolled CA names.
                        status      = "Unknown";
                        riskLevel   = "High";
                        explanation = $"The active certificate for '{cn}' in {containerCn} does not match any CA in " +
                                      $"Enrollment Services. This may indicate a CA that was decommissioned without " +
                                      $"cleanup, or a rogue CA publishing into the PKI hierarchy. Active certificates " +
                                      $"from unknown CAs in AIA could enable trust-chain attacks if the issuing key " +
                                      $"is still accessible.\r\nInvestigate the issuing CA before removing.";
                    }
                    else if (ldapSet != null && !IsSubjectKnown(cn, ldapSet))
                    {
                        // CA is known but does not have LDAP as a publication path — publishing is stale
                        status      = "OK";
                        // This case is reached when ldapSet is non-null and does not contain the
                        // CN. The status stays OK, and only the explanation differs from the plain
                        // OK case.
                        riskLevel   = "None";
                        explanation = $"'{cn}' is a known CA but does not have LDAP configured as a {containerCn} publication path. " +
                                      $"The AD {containerCn} object is not being actively refreshed by the CA. " +
                                      $"Consider removing it to keep the container clean.\r\n" +
                                      $"Remove with: certutil -dspublish -f <certfile> -{containerCn} <caname>";
                    }
                    else
                    {
                        // With ldapSet present, the explanation reads, for example, "...from a
                        // known CA with LDAP CDP publishing enabled. No action required."
                        status      = "OK";
                        riskLevel   = "None";
                        explanation = $"The certificate for '{cn}' in {containerCn} is valid and from a known CA " +
                                      (ldapSet != null ? $"with LDAP {containerCn} publishing enabled. " : ". ") +
                                      $"No action required.";
                    }
                }
                else if (sr.Properties["certificateRevocationList"].Count > 0 &&
                         sr.Properties["certificateRevocationList"][0] is byte[] crlBytes)
                {
                    // ParseCrlExpiry returns an expired flag and an optional NextUpdate. When
                    // NextUpdate is null, nothing is appended to the detail and NotAfter stays
                    // null.
                    var (crlExpired, crlNextUpdate) = ParseCrlExpiry(crlBytes);
                    // For CRLs, the row's NotAfter carries the NextUpdate time, not a certificate
                    // expiry.
                    objNotAfter = crlNextUpdate;
                    detail += crlNextUpdate.HasValue ? $"  |  Next Update: {crlNextUpdate:yyyy-MM-dd}" : "";
                    // As with certificates, a stale CRL is reported as Expired before the
                    // unknown-issuer check is made.
                    if (crlExpired)
                    {
                        status      = "Expired";
                        riskLevel   = "Low";
                        explanation = $"The CRL for '{cn}' in {containerCn} has passed its Next Update date. " +
                                      $"Stale CRLs in AD do not break existing PKI operations (clients fall back " +
                                      $"to OCSP or cached responses), but should be refreshed. If the issuing " +
                                      $"CA is still active, publish a new CRL with: certutil -crl";
                    }
                    else if (!isKnownCa)
                    {
                        // This case covers a current CRL whose CN is not among the enrolled CA
                        // names.
                        status      = "Unknown";
                        riskLevel   = "High";
                        explanation = $"An active CRL for '{cn}' in {containerCn} comes from an issuer not in " +
                                      $"Enrollment Services. This may indicate a CA publishing into your PKI " +
                                      $"infrastructure without being registered. Review whether this CA is authorised.";
                    }
                    else if (ldapSet != null && !IsSubjectKnown(cn, ldapSet))
                    {
                        // A known CA whose CN is missing from the LDAP publication set still gets
                        // OK and None; only the wording changes.
                        status      = "OK";
                        riskLevel   = "None";
                        explanation = $"'{cn}' is a known CA but does not have LDAP configured as a {containerCn} publication path. " +
                                      $"This CRL in AD is no longer being refreshed by the CA. " +
                                      $"Consider removing it to keep the container clean.\r\n" +
                                      $"Remove with: certutil -dspublish -f <crlfile> -delstore ldap <caname>";
                    }
                    else
                    {
                        // This is reached when the CRL is current, the CA is known, and either
                        // ldapSet is null or it contains the CN.
                        status      = "OK";
                        riskLevel   = "None";
                        explanation = $"The CRL for '{cn}' in {containerCn} is current and from a known CA. No action required.";
                    }
                }
                else
                {
                    // Object has neither — may be a leftover DN-only stub or orphaned sub-trust container
                    if (!isKnownCa)
                    {
                        // This branch covers objects with no byte-array certificate or CRL,
                        // including ones whose attributes exist but hold a non-byte value.
                        status      = "Orphan";
                        riskLevel   = "Low";
                        explanation = $"The object '{cn}' in {containerCn} does not contain a certificate or CRL, " +
                                      $"and its name does not match any registered CA. This is likely an orphaned " +
                                      $"object left over from a decommissioned CA. Review and remove if no longer needed.\r\n" +
                                      $"DN: {dn}";
                    }
                    else if (ldapSet != null && !IsSubjectKnown(cn, ldapSet))
                    {
                        // Same as the certificate case: the LDAP publication gap changes only the
                        // explanation, not the status.
                        status      = "OK";
                        riskLevel   = "None";
                        explanation = $"'{cn}' is a known CA but does not have LDAP configured as a {containerCn} publication path. " +
                                      $"This AD object is not being used. Consider removing it.\r\n" +
                                      $"DN: {dn}";
                    }
                    else
                    {
                        // A known CA with no blob is reported as OK with no detail beyond its CN.
                        status      = "OK";
                        riskLevel   = "None";
                        explanation = $"The object '{cn}' in {containerCn} is associated with a known CA.";
                    }
                }

                // NotAfter comes from whichever blob was parsed and is null when neither branch
                // parsed one.
                results.Add(new PkiAddsObject
                {
                    Name              = cn,
                    ObjectClass       = oc,
                    DistinguishedName = dn,
                    Status            = status,
                    RiskLevel         = riskLevel,
                    Detail            = detail,
                    Explanation       = explanation,
                    NotAfter          = objNotAfter
                });
            }

            // A placeholder row is added only when the search succeeded and the container had no
            // direct children.
            if (results.Count == 0)
            {
                results.Add(new PkiAddsObject
                {
                    Name = "(empty)", Status = "OK", RiskLevel = "None",
                    Detail      = "No objects found in " + containerCn + ".",
                    Explanation = $"The {containerCn} container exists but contains no objects. " +
                                  $"This is normal for a newly deployed PKI."
                });
            }
        }
        catch (Exception ex)
        {
            // The error explanation names the container through containerCn, so the same text
            // serves both AIA and CDP.
            results.Add(new PkiAddsObject
            {
                Name = "Error", Status = "Error", RiskLevel = "None", Detail = ex.Message,
                Explanation = $"Could not read {containerCn}. Verify AD read permissions on the Configuration partition."
            });
        }

        // The list always has at least one row: objects found, the empty placeholder, or an Error
        // row.
        return results;
    }

    /// <summary>
    /// OID container — contains msPKI-Enterprise-Oid objects defining certificate
    /// template OIDs and their display names.
    /// OID objects not referenced by any current certificate template are flagged as orphaned.
    /// </summary>
    private static List<PkiAddsObject> ScanOidContainer(string containerDn, string configNC)
    {
        // Rows are built from msPKI-Enterprise-Oid children. The template OID set is fetched first
        // so that orphans can be detected.
        var results = new List<PkiAddsObject>();
        // GetTemplateOids returns an empty set when the templates container cannot be read, and an
        // empty set disables orphan detection entirely.
        try
        {
            // Pre-fetch the set of template OIDs currently in AD so we can flag orphans
            var templateOids = GetTemplateOids(configNC);

            // This searches the OID container passed in, which is separate from the templates
            // container that GetTemplateOids reads from configNC.
            using var domain   = MakeEntry("LDAP://" + containerDn);
            using var searcher = new DirectorySearcher(domain)
            {
                Filter      = "(objectClass=msPKI-Enterprise-Oid)",
                SearchScope = System.DirectoryServices.SearchScope.OneLevel
            };
            searcher.PropertiesToLoad.AddRange(new[]
                { "cn", "displayName", "msPKI-Cert-Template-OID", "distinguishedName" });

            using var entries = searcher.FindAll();
            foreach (SearchResult sr in entries)
            {
                // Each attribute is taken as its first value, with missing values becoming empty
                // strings and the DN falling back to the container DN.
                string cn         = sr.Properties["cn"].Count > 0
                    ? sr.Properties["cn"][0]?.ToString() ?? "" : "";
                string displayName = sr.Properties["displayName"].Count > 0
                    ? sr.Properties["displayName"][0]?.ToString() ?? "" : "";
                string oid        = sr.Properties["msPKI-Cert-Template-OID"].Count > 0
                    ? sr.Properties["msPKI-Cert-Template-OID"][0]?.ToString() ?? "" : "";
                string dn         = sr.Properties["distinguishedName"].Count > 0
                    ? sr.Properties["distinguishedName"][0]?.ToString() ?? containerDn : containerDn;

                // An OID that EkuOidName maps to a different string is treated as built in, and
                // built-in OIDs are never flagged as orphans.
                bool hasBuiltInOid = !string.IsNullOrEmpty(oid)
                    && EkuOidName(oid) != oid; // EkuOidName returns human-readable name for known OIDs

                // All four conditions must hold. For example, OID "1.2.3" that is absent from a
                // non-empty template set of five OIDs is orphaned, while the same OID checked
                // against an empty set is reported OK.
                bool isOrphan = !string.IsNullOrEmpty(oid)
                    && !hasBuiltInOid
                    && templateOids.Count > 0
                    && !templateOids.Contains(oid);

                // The display name is preferred for Name and for the explanation text, and the CN
                // is used when the display name is empty.
                results.Add(new PkiAddsObject
                {
                    Name              = string.IsNullOrEmpty(displayName) ? cn : displayName,
                    ObjectClass       = "msPKI-Enterprise-Oid",
                    DistinguishedName = dn,
                    Status       = isOrphan ? "Orphaned" : "OK",
                    RiskLevel    = isOrphan ? "Low"      : "None",
                    Detail       = string.IsNullOrEmpty(oid) ? cn : "OID: " + oid,
                    Explanation  = isOrphan
                        ? $"OID object '{(string.IsNullOrEmpty(displayName) ? cn : displayName)}' (OID: {oid}) " +
                          $"is not referenced by any certificate template and appears to be orphaned.\r\n" +
                          $"Orphaned OID objects accumulate when templates are deleted from AD without removing the " +
                          $"corresponding OID registration. They are harmless but should be cleaned up.\r\n" +
                          $"Remove with: certutil -oid {oid} delete"
                        : $"OID object '{(string.IsNullOrEmpty(displayName) ? cn : displayName)}' registered in AD.\r\n" +
                          (string.IsNullOrEmpty(oid) ? "" : $"OID value: {oid}\r\n") +
                          $"OID objects map certificate template display names to their OID values. They are created " +
                          $"automatically when custom templates are generated. Orphaned OID objects (whose corresponding " +
                          $"template no longer exists) are harmless but can be removed with: certutil -oid <oid> delete"
                });
            }

            // The empty placeholder appears only when the search returned no OID objects and no
            // exception occurred.
            if (results.Count == 0)
            {
                results.Add(new PkiAddsObject
                {
                    Name = "(empty)", Status = "OK", RiskLevel = "None",
                    Detail      = "No OID objects found.",
                    Explanation = "The OID container is empty. OID objects are created when certificate templates " +
                                  "are duplicated. An empty container is normal if only built-in templates are in use."
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions from MakeEntry or FindAll end up here. GetTemplateOids never throws,
            // because it catches its own errors.
            results.Add(new PkiAddsObject
            {
                Name = "Error", Status = "Error", RiskLevel = "None", Detail = ex.Message,
                Explanation = "Could not read the OID container. Verify AD read permissions."
            });
        }

        // The returned list is never empty.
        return results;
    }

    /// <summary>Returns the set of msPKI-Cert-Template-OID values currently in AD.</summary>
    public static HashSet<string> GetTemplateOids(string configNC)
    {
        // Comparison is case-insensitive, so OIDs that differ only in letter case count as the
        // same entry in Contains checks.
        var oids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The templates container DN is derived from the configuration naming context passed
            // in.
            string templatesDn = "CN=Certificate Templates,CN=Public Key Services,CN=Services," + configNC;
            using var domain   = MakeEntry("LDAP://" + templatesDn);
            using var searcher = new DirectorySearcher(domain)
            {
                Filter      = "(objectClass=pKICertificateTemplate)",
                SearchScope = System.DirectoryServices.SearchScope.OneLevel
            };
            // Only the template OID attribute is needed, so it is the only one loaded.
            searcher.PropertiesToLoad.Add("msPKI-Cert-Template-OID");
            using var entries = searcher.FindAll();
            foreach (SearchResult sr in entries)
            {
                if (sr.Properties["msPKI-Cert-Template-OID"].Count > 0)
                {
                    string? oid = sr.Properties["msPKI-Cert-Template-OID"][0]?.ToString();
                    // Empty values are skipped, and duplicate OIDs collapse into one entry in the
                    // set.
                    if (!string.IsNullOrEmpty(oid)) oids.Add(oid);
                }
            }
        }
        catch { }
        // On any failure, the set gathered so far (possibly empty) is returned instead of an
        // exception.
        return oids;
    }

    /// <summary>
    /// Returns the CN values of Enterprise Root CAs registered in Enrollment Services.
    /// A Root CA is identified by a pKIEnrollmentService object whose cACertificate
    /// has Subject == Issuer — i.e. it is self-signed.
    /// </summary>
    public static List<string> GetEnterpriseRootCaNames()
    {
        // Collects the CN of each enrollment service whose CA certificate is self-signed.
        var roots = new List<string>();
        try
        {
            // The configuration naming context is looked up here, unlike the scanners, which
            // receive their DNs from the caller.
            string configNC    = GetConfigNC();
            string enrolDn     = "CN=Enrollment Services,CN=Public Key Services,CN=Services," + configNC;
            using var domain   = MakeEntry("LDAP://" + enrolDn);
            using var searcher = new DirectorySearcher(domain)
            {
                Filter      = "(objectClass=pKIEnrollmentService)",
                SearchScope = System.DirectoryServices.SearchScope.OneLevel
            };
            searcher.PropertiesToLoad.Add("cn");
            searcher.PropertiesToLoad.Add("cACertificate");
            using var entries = searcher.FindAll();
            foreach (SearchResult sr in entries)
            {
                // Entries without a certificate, or whose first value is not a byte array, are
                // skipped and never counted as roots.
                if (sr.Properties["cACertificate"].Count == 0) continue;
                if (sr.Properties["cACertificate"][0] is not byte[] certBytes) continue;
                var (subject, issuer, _) = ParseCertFields(certBytes);
                // The full subject and issuer strings are compared case-insensitively, and an
                // empty subject is never treated as a root even when the issuer is also empty.
                if (!string.IsNullOrEmpty(subject) &&
                    string.Equals(subject, issuer, StringComparison.OrdinalIgnoreCase))
                {
                    // If cn is missing, the subject string is used as the returned name instead.
                    string cn = sr.Properties["cn"].Count > 0
                        ? sr.Properties["cn"][0]?.ToString() ?? subject : subject;
                    roots.Add(cn);
                }
            }
        }
        catch { }
        // Exceptions are swallowed, so any roots found before a failure are still returned.
        return roots;
    }

    /// <summary>
    /// Returns the CN of every issuer found in any Enterprise CA certificate in
    /// Enrollment Services. This includes root CAs and subordinate issuers.
    /// Used to recognise intermediate CAs in the Certification Authorities container.
    /// </summary>
    private static HashSet<string> GetEnrollmentServicesCaIssuers()
    {
        // The set is case-insensitive, so issuer CNs that differ only in letter case collapse into
        // one entry.
        var issuers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string configNC    = GetConfigNC();
            string enrolDn     = "CN=Enrollment Services,CN=Public Key Services,CN=Services," + configNC;
            using var domain   = MakeEntry("LDAP://" + enrolDn);
            using var searcher = new DirectorySearcher(domain)
            {
                Filter      = "(objectClass=pKIEnrollmentService)",
                SearchScope = System.DirectoryServices.SearchScope.OneLevel
            };
            searcher.PropertiesToLoad.Add("cACertificate");
            using var entries = searcher.FindAll();
            foreach (SearchResult sr in entries)
            {
                if (sr.Properties["cACertificate"].Count == 0) continue;
                if (sr.Properties["cACertificate"][0] is not byte[] certBytes) continue;
                // Only the issuer of each enrolled CA certificate is used. For a subordinate CA,
                // this yields its parent's name.
                var (_, issuer, _) = ParseCertFields(certBytes);
                // The issuer string is reduced by ExtractCn, and empty results are not added.
                string cn = ExtractCn(issuer);
                if (!string.IsNullOrEmpty(cn)) issuers.Add(cn);
            }
        }
        catch { }
        // The set may be partial or empty if reading Enrollment Services failed.
        return issuers;
    }

    /// <summary>
    /// Certification Authorities container — contains root CA certificates that
    /// establish the trust anchors for the PKI hierarchy.
    /// Certificates whose CN matches an enrolled Enterprise CA or a known chain issuer are
    /// flagged as expected. Certs that do not match any known CA or issuer are flagged as suspicious.
    /// </summary>
    private static List<PkiAddsObject> ScanCertificationAuthorities(
        string containerDn,
        IReadOnlyCollection<string> enrolledCaNames,
        IReadOnlyCollection<string> chainCaIssuers)
    {
        // One row is built per certificationAuthority child, classified against both the enrolled
        // CA names and the chain issuer names.
        var results = new List<PkiAddsObject>();
        try
        {
            using var domain   = MakeEntry("LDAP://" + containerDn);
            using var searcher = new DirectorySearcher(domain)
            {
                Filter      = "(objectClass=certificationAuthority)",
                SearchScope = System.DirectoryServices.SearchScope.OneLevel
            };
            searcher.PropertiesToLoad.AddRange(new[] { "cn", "cACertificate", "distinguishedName" });

            using var entries = searcher.FindAll();
            foreach (SearchResult sr in entries)
            {
                string cn = sr.Properties["cn"].Count > 0
                    ? sr.Properties["cn"][0]?.ToString() ?? "" : "";
                string dn = sr.Properties["distinguishedName"].Count > 0
                    ? sr.Properties["distinguishedName"][0]?.ToString() ?? containerDn : containerDn;

                // expiry stays null for objects without a certificate, and detail then remains the
                // bare CN.
                string? expiry     = null;
                string  detail     = cn;
                string  status, riskLevel, explanation;
                // Track cert NotAfter for summary card — extracted inside same branch as cert parsing
                System.DateTimeOffset? objNotAfter = null;

                // Only the first cACertificate value is examined, and it must be a byte array.
                if (sr.Properties["cACertificate"].Count > 0 &&
                    sr.Properties["cACertificate"][0] is byte[] certBytes)
                {
                    // Subject and issuer are kept here because they are used in the self-signed
                    // test and in the Unknown explanation.
                    var (subject, issuer, caNotAfter) = ParseCertFields(certBytes);

                    objNotAfter = caNotAfter;
                    expiry      = caNotAfter.ToString("yyyy-MM-dd");
                    // Self-signed here compares only the extracted CNs, whereas
                    // GetEnterpriseRootCaNames compares the full subject and issuer strings. A
                    // subordinate CA whose CN equals its issuer's CN would therefore be labelled
                    // Root CA here.
                    bool isSelfSigned = ExtractCn(subject).Equals(ExtractCn(issuer), StringComparison.OrdinalIgnoreCase);
                    // For example, a self-signed CA named "R1" gives the detail "R1  |  Root CA  |
                    // Expires: yyyy-MM-dd".
                    detail += $"  |  {(isSelfSigned ? "Root CA" : "Intermediate")}  |  Expires: {expiry}";

                    // Membership in either collection counts as known. chainCaIssuers is the kind
                    // of set that GetEnrollmentServicesCaIssuers produces.
                    bool inChain      = IsSubjectKnown(cn, chainCaIssuers);
                    bool inEnrolled   = IsSubjectKnown(cn, enrolledCaNames);
                    bool isExpired    = caNotAfter < DateTimeOffset.UtcNow;

                    // Expiry takes precedence over membership, so an expired certificate from an
                    // unknown CA is reported as Expired/Low.
                    if (isExpired)
                    {
                        status      = "Expired";
                        riskLevel   = "Low";
                        explanation = $"The root CA certificate for '{cn}' has expired ({caNotAfter:yyyy-MM-dd}). " +
                                      $"Expired root CAs no longer validate new certificate chains but may still " +
                                      $"be needed for validating old signatures. Remove when no longer required.\r\n" +
                                      $"Remove with: certutil -dspublish -f <certfile> -delstore RootCA";
                    }
                    else if (inEnrolled || inChain)
                    {
                        // The explanation prefers the enrolled wording when the CN is in both
                        // collections.
                        status      = "OK";
                        riskLevel   = "None";
                        explanation = inEnrolled
                            ? $"'{cn}' is an active Enterprise CA registered in Enrollment Services. " +
                              $"Its presence in Certification Authorities is expected."
                            : $"'{cn}' is the root CA (or chain issuer) for one or more Enterprise CAs. " +
                              $"Its presence here establishes the trust anchor for the PKI hierarchy.";
                    }
                    else
                    {
                        // Not matching any enrolled CA or any chain issuer — worth flagging for investigation
                        status      = "Unknown";
                        // This is reached only for an unexpired certificate whose CN matches
                        // neither collection. The explanation includes the full subject and issuer
                        // for investigation.
                        riskLevel   = "High";
                        explanation = $"The active CA certificate for '{cn}' in Certification Authorities does not match " +
                                      $"any Enterprise CA in Enrollment Services and is not in the chain of any evaluated CA. " +
                                      $"This could be a rogue CA establishing an unauthorised trust anchor. " +
                                      $"Investigate before removing.\r\n" +
                                      $"Subject: {subject}\r\nIssuer: {issuer}";
                    }
                }
                else
                {
                    // Objects without a usable certificate get Orphan and Low, with NotAfter left
                    // null.
                    status =  "Orphan"; riskLevel = "Low";
                    explanation = $"The object '{cn}' in Certification Authorities has no cACertificate blob. " +
                                  $"This may be an incomplete or corrupt entry. Review and remove if no longer needed.";
                }

                // ObjectClass is fixed for these rows, because the search filter admits only
                // certificationAuthority objects.
                results.Add(new PkiAddsObject
                {
                    Name              = cn,
                    ObjectClass       = "certificationAuthority",
                    DistinguishedName = dn,
                    Status            = status,
                    RiskLevel         = riskLevel,
                    Detail            = detail,
                    Explanation       = explanation,
                    NotAfter          = objNotAfter
                });
            }

            // The placeholder is added only after a successful search that returned no children.
            if (results.Count == 0)
            {
                results.Add(new PkiAddsObject
                {
                    Name = "(empty)", Status = "OK", RiskLevel = "None",
                    Detail      = "No root CA objects found.",
                    Explanation = "The Certification Authorities container is empty. " +
                                  "Root CAs are published here via: certutil -dspublish <certfile> RootCA"
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions during the search or parsing add this row after any rows already built.
            results.Add(new PkiAddsObject
            {
                Name = "Error", Status = "Error", RiskLevel = "None", Detail = ex.Message,
                Explanation = "Could not read Certification Authorities. Verify AD read permissions."
            });
        }

        // The returned list always contains at least one row.
        return results;
    }

    /// <summary>
    /// Lists every direct child of the KRA container that has a CN as an informational row, noting
    /// its certificate expiry. Rows never get a risk level other than None, and expired
    /// certificates are only marked in the detail text.
    /// </summary>
    private static List<PkiAddsObject> ScanKraContainer(string containerDn)
    {
        var results = new List<PkiAddsObject>();
        try
        {
            // As in the other scanners, containerDn must be a full DN for the ADsPath to resolve.
            using var domain   = MakeEntry("LDAP://" + containerDn);
            // The filter admits any object class, so every direct child is returned, and the CN
            // check below decides which ones are reported.
            using var searcher = new DirectorySearcher(domain)
            {
                Filter      = "(objectClass=*)",
                SearchScope = System.DirectoryServices.SearchScope.OneLevel
            };
            searcher.PropertiesToLoad.AddRange(new[]
                { "cn", "objectClass", "userCertificate", "distinguishedName" });

            // count tracks the rows added by the loop, which decides whether the empty placeholder
            // is needed.
            int count = 0;
            using var entries = searcher.FindAll();
            foreach (SearchResult sr in entries)
            {
                // Children without a cn value are skipped and are not counted.
                if (sr.Properties["cn"].Count == 0) continue;
                string cn = sr.Properties["cn"][0]?.ToString() ?? "";
                string dn = sr.Properties["distinguishedName"].Count > 0
                    ? sr.Properties["distinguishedName"][0]?.ToString() ?? containerDn : containerDn;

                string expiry = "";
                System.DateTimeOffset? kraNotAfter = null;
                // userCertificate is read here instead of cACertificate. Only its first value is
                // used, and it must be a byte array.
                if (sr.Properties["userCertificate"].Count > 0 &&
                    sr.Properties["userCertificate"][0] is byte[] certBytes)
                {
                    var (_, _, kraExpiry) = ParseCertFields(certBytes);
                    kraNotAfter = kraExpiry;
                    // For example, an expired certificate produces "  |  Expires: yyyy-MM-dd  ⚠
                    // EXPIRED", while the Status below still stays Informational.
                    expiry      = $"  |  Expires: {kraExpiry:yyyy-MM-dd}" +
                                  (kraExpiry < DateTimeOffset.UtcNow ? "  ⚠ EXPIRED" : "");
                }

                count++;
                // Each row records the certificate's NotAfter, or null when no certificate blob
                // was present.
                results.Add(new PkiAddsObject
                {
                    Name              = cn,
                    ObjectClass       = "KRA",
                    DistinguishedName = dn,
                    Status      = "Informational",
                    RiskLevel   = "None",
                    Detail      = cn + expiry,
                    Explanation = $"'{cn}' is a Key Recovery Agent (KRA) registered in Active Directory.\r\n\r\n" +
                                  $"KRAs are used for private key archival and recovery. If key archival is not " +
                                  $"an officially supported capability in your PKI programme, these entries should " +
                                  $"be removed and the CA's key archival setting disabled.\r\n\r\n" +
                                  $"Verify with your PKI team that this KRA is intentional and that its certificate " +
                                  $"and private key are secured and backed up.\r\n\r\n" +
                                  $"To remove: certutil -deleterow <row> RequestAttribute\r\n" +
                                  $"DN: {dn}",
                    NotAfter    = kraNotAfter
                });
}

            // The placeholder appears when the search succeeded but no child had a CN.
            if (count == 0)
            {
                results.Add(new PkiAddsObject
                {
                    Name = "(empty)", ObjectClass = "", Status = "OK", RiskLevel = "None",
                    Detail      = "No KRA objects found.",
                    Explanation = "The KRA container is empty. Key archival is not configured. This is expected " +
                                  "if your PKI does not support private key recovery."
                });
        }
        }
        catch (Exception ex)
        {
            // Exceptions from the directory search become an Error row placed after any rows
            // already collected.
            results.Add(new PkiAddsObject
            {
                Name = "Error", Status = "Error", RiskLevel = "None", Detail = ex.Message,
                Explanation = "Could not read the KRA container. Verify AD read permissions."
            });
        }

        // The returned list always holds at least one row.
        return results;
    }
}
