/*
 * Registers custom OIDs in the AD CS enterprise OID container and reads base CRLs, delta CRLs and
 * CA certificates from the Public Key Services containers under the configuration naming context.
 * Each method builds its container DN from GetConfigNC() and binds through MakeEntry, so both
 * helpers must work before any directory call can succeed. The read methods catch and log every
 * exception and return whatever they collected, which may be an empty list. AdErr formats
 * directory errors for logs. The rest is shared static lookup tables, the random source for OID
 * object names, small record types and a native interop struct used by other parts of this partial
 * class.
 */
using Lordalin.Helpers;
using Lordalin.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using DirectoryEntry = System.DirectoryServices.DirectoryEntry;
using DirectorySearcher = System.DirectoryServices.DirectorySearcher;
using FileShare = System.IO.FileShare;
using SearchResult = System.DirectoryServices.SearchResult;
using SearchScope = System.DirectoryServices.SearchScope;

namespace Lordalin.Services
{
    public static partial class LdapService
    {
        // ── OID registration in the AD enterprise OID container ──────────────────────────────────
        // Custom OIDs are stored as msPKI-Enterprise-Oid objects under
        //   CN=OID,CN=Public Key Services,CN=Services,<config-NC>

        /// <summary>
        /// Registers <paramref name="oid"/> in the AD CS enterprise OID container.
        /// Does nothing when the OID is already registered.
        /// </summary>
        /// <param name="oid">Dotted-decimal OID string, e.g. "1.3.6.1.4.1.12345.1"</param>
        /// <param name="displayName">Human-readable name; falls back to the OID if empty.</param>
        public static void RegisterApplicationPolicyOid(string oid, string displayName)
        {
            // Blank or whitespace-only input is rejected before any directory call, so no empty
            // msPKI-Cert-Template-OID object can be created.
            if (string.IsNullOrWhiteSpace(oid))
                throw new ArgumentException("oid is required.", nameof(oid));

            // Idempotency — check whether the OID is already present
            if (ApplicationPolicyOidExists(oid))
                return;

            // The OID container lives in the configuration NC, so one registration applies across
            // the forest rather than to a single domain.
            string configNC = GetConfigNC();
            string oidContainerDn = $"CN=OID,CN=Public Key Services,CN=Services,{configNC}";

            // Binding through MakeEntry keeps these calls on the same connection settings as the
            // rest of LdapService.
            using var oidContainer = MakeEntry($"LDAP://{oidContainerDn}");

            // CN is a random hex pair, e.g. "a1b2c3d4.e5f6a1b2"
            string rndPart = $"{(uint)_oidRng.Next():X8}.{(uint)_oidRng.Next():X8}";

            // Child objects are named by a random CN, not by the OID, so the existence check above
            // is what prevents duplicates for the same OID. Two random names can still collide,
            // and CommitChanges would then fail.
            using var oidObj = oidContainer.Children.Add($"CN={rndPart}", "msPKI-Enterprise-Oid");
            // The OID value itself is stored here, and ApplicationPolicyOidExists presumably looks
            // up this attribute.
            oidObj.Properties["msPKI-Cert-Template-OID"].Value = oid;
            // When displayName is blank the OID string is stored as its display name, so the
            // attribute is never left empty.
            oidObj.Properties["displayName"].Value = string.IsNullOrWhiteSpace(displayName) ? oid : displayName;
            oidObj.Properties["flags"].Value = 2;

            // Nothing is written to the directory until this call; an exception here propagates to
            // the caller, because this method has no catch.
            oidObj.CommitChanges();
            // The log message uses the raw displayName argument, so it can be blank even when the
            // stored attribute falls back to the OID.
            AppLogger.Verbose($"LdapService.RegisterApplicationPolicyOid: registered {displayName} ({oid})");
        }

        // ── Certificate Revocation Lists ────────────────────────────────────────────
        // AD CS publishes CRLs below CN=CDP,CN=Public Key Services,CN=Services,<config-NC>.

        /// <summary>Returns all published base CRLs from the AD CS CDP container, including
        /// the issuing CA's name for filtering.</summary>
        public static List<(string CaName, string ContainerCn, byte[] DerBytes, string ContainerDn)> GetPublishedCrls()
        {
            // Errors are caught inside the try, so callers always get a list back, never null. A
            // failed lookup produces an empty or partial list.
            var crls = new List<(string, string, byte[], string)>();
            try
            {
                string configNC     = GetConfigNC();
                string cdpContainer = $"CN=CDP,CN=Public Key Services,CN=Services,{configNC}";

                using var container  = MakeEntry($"LDAP://{cdpContainer}");
                // Subtree scope is needed because CRL distribution point objects sit one level
                // below per-CA containers. PageSize 200 turns on paged results, so the search is
                // not cut off at the server's size limit.
                using var searcher   = new DirectorySearcher(container)
                {
                    Filter      = "(objectClass=cRLDistributionPoint)",
                    SearchScope = SearchScope.Subtree,
                    PageSize    = 200,
                };
                // Loading only these three attributes keeps each result small. Prop reads cn and
                // distinguishedName from the loaded set.
                searcher.PropertiesToLoad.AddRange(new[] { "cn", "certificateRevocationList", "distinguishedName" });

                using var results = searcher.FindAll();
                foreach (SearchResult r in results)
                {
                    // Objects with no base CRL value, or with an empty byte array, are skipped
                    // rather than returned with null bytes.
                    if (!r.Properties.Contains("certificateRevocationList")) continue;
                    if (r.Properties["certificateRevocationList"].Count == 0) continue;
                    // Only the first value is taken, even if the attribute holds more than one.
                    var raw = r.Properties["certificateRevocationList"][0] as byte[];
                    if (raw == null || raw.Length == 0) continue;

                    string cn = Prop(r, "cn");
                    string dn = Prop(r, "distinguishedName");

                    // The issuing CA name is taken from the second RDN of the DN
                    string caName = "";
                    // Example: "CN=HOST1,CN=CA1,CN=CDP,CN=Public Key Services,..." splits so that
                    // parts[1] is "CN=CA1", which gives caName "CA1". If the second piece does not
                    // start with CN=, caName stays empty.
                    var parts = dn.Split(',');
                    if (parts.Length >= 2 && parts[1].StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                        caName = parts[1][3..];

                    // The tuple order must match the named elements of the return type: CaName,
                    // ContainerCn, DerBytes, ContainerDn.
                    crls.Add((caName, cn, raw, dn));
                }
            }
            catch (Exception ex)
            {
                // Logged only at verbose level, so a failure looks to callers just like having no
                // CRLs.
                AppLogger.Verbose($"GetPublishedCrls failed: {ex.GetType().Name}: {ex.Message}");
            }
            return crls;
        }

        /// <summary>Returns all published delta CRLs from the AD CS CDP container,
        /// including the issuing CA's name for filtering.</summary>
        public static List<(string CaName, string ContainerCn, byte[] DerBytes, string ContainerDn)> GetPublishedDeltaCrls()
        {
            // Mirrors GetPublishedCrls step for step, but reads deltaRevocationList instead of
            // certificateRevocationList. Changes to one method likely belong in both.
            var crls = new List<(string, string, byte[], string)>();
            try
            {
                string configNC     = GetConfigNC();
                string cdpContainer = $"CN=CDP,CN=Public Key Services,CN=Services,{configNC}";

                using var container = MakeEntry($"LDAP://{cdpContainer}");
                using var searcher  = new DirectorySearcher(container)
                {
                    Filter      = "(objectClass=cRLDistributionPoint)",
                    SearchScope = SearchScope.Subtree,
                    PageSize    = 200,
                };
                searcher.PropertiesToLoad.AddRange(new[] { "cn", "deltaRevocationList", "distinguishedName" });

                using var results = searcher.FindAll();
                foreach (SearchResult r in results)
                {
                    // Distribution points that publish no delta CRL are skipped, so this list can
                    // be shorter than the base CRL list.
                    if (!r.Properties.Contains("deltaRevocationList")) continue;
                    if (r.Properties["deltaRevocationList"].Count == 0) continue;
                    var raw = r.Properties["deltaRevocationList"][0] as byte[];
                    if (raw == null || raw.Length == 0) continue;

                    string cn = Prop(r, "cn");
                    string dn = Prop(r, "distinguishedName");

                    // The issuing CA name is taken from the second RDN of the DN
                    string caName = "";
                    // Uses the same second-RDN rule as the base CRL method, so CA names from the
                    // two lists can be matched against each other.
                    var parts = dn.Split(',');
                    if (parts.Length >= 2 && parts[1].StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                        caName = parts[1][3..];

                    crls.Add((caName, cn, raw, dn));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Verbose($"GetPublishedDeltaCrls failed: {ex.GetType().Name}: {ex.Message}");
            }
            return crls;
        }

        // Formats an exception with its HRESULT and, for Directory Services COM errors,
        // the extended error code and message supplied by the server.
        public static string AdErr(Exception ex)
        {
            var baseMsg = ex.Message;
            var hexCode = $"0x{ex.HResult:X8}";
            // This check must come before the COMException branch. DirectoryServicesCOMException
            // derives from COMException, so reversing the order would drop the extended error
            // details.
            if (ex is DirectoryServicesCOMException dirEx)
            {
                // ExtendedError is printed in both decimal and hex, followed by the server's text.
                // HResult is formatted as unsigned hex, so -1 shows as 0xFFFFFFFF.
                return $"{baseMsg} [HRESULT {hexCode}; ExtendedError {dirEx.ExtendedError} (0x{dirEx.ExtendedError:X8}); {dirEx.ExtendedErrorMessage}]";
            }
            if (ex is COMException comEx)
            {
                return $"{baseMsg} [HRESULT {hexCode}; COM ErrorCode 0x{comEx.ErrorCode:X8}]";
            }
            // Every other exception type still gets its HRESULT appended, so log lines keep one
            // format.
            return $"{baseMsg} [HRESULT {hexCode}]";
        }

        /// <summary>Returns all cACertificate DER bytes from the AD AIA and Certification Authorities containers.</summary>
        public static List<byte[]> GetAdCaCertificates()
        {
            // The same certificate can appear in both containers and is not deduplicated, so
            // callers may see repeated byte arrays.
            var certs = new List<byte[]>();
            try
            {
                string configNC = GetConfigNC();
                // Search both AIA and Certification Authorities containers
                foreach (string container in new[] { "AIA", "Certification Authorities" })
                {
                    // The per-container try lets a failure in AIA still allow the Certification
                    // Authorities search to run, and the reverse.
                    try
                    {
                        string containerDn = $"CN={container},CN=Public Key Services,CN=Services,{configNC}";
                        using var entry    = MakeEntry($"LDAP://{containerDn}");
                        using var searcher = new DirectorySearcher(entry)
                        {
                            Filter      = "(objectClass=certificationAuthority)",
                            SearchScope = SearchScope.Subtree,
                            PageSize    = 100,
                        };
                        searcher.PropertiesToLoad.Add("cACertificate");
                        using var results = searcher.FindAll();
                        foreach (SearchResult r in results)
                        {
                            if (!r.Properties.Contains("cACertificate")) continue;
                            // Unlike the CRL readers, every value of the multi-valued attribute is
                            // collected, not only the first one.
                            foreach (object val in r.Properties["cACertificate"])
                            {
                                if (val is byte[] bytes && bytes.Length > 0)
                                    certs.Add(bytes);
                            }
                        }
                    }
                    catch (Exception ex)
                    { AppLogger.Verbose($"GetAdCaCertificates [{container}] failed: {ex.Message}"); }
                }
            }
            catch (Exception ex)
            { AppLogger.Verbose($"GetAdCaCertificates failed: {ex.GetType().Name}: {ex.Message}"); }
            return certs;
        }

        // LDAP filter values need escaping per RFC 4515.
        private static string EscapeLdap(string value)
        {
            // Backslash is replaced first. Otherwise the backslashes inserted by the later
            // replacements would be escaped again; for example "a*b" correctly becomes "a\2ab".
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        // Friendly names for well-known EKU OIDs.
        private static readonly Dictionary<string, string> _ekuNames = new(StringComparer.OrdinalIgnoreCase)
        {
            { "1.3.6.1.5.5.7.3.1",        "Server Authentication" },
            { "1.3.6.1.5.5.7.3.2",        "Client Authentication" },
            { "1.3.6.1.5.5.7.3.3",        "Code Signing" },
            { "1.3.6.1.5.5.7.3.4",        "Email Protection (S/MIME)" },
            { "1.3.6.1.5.5.7.3.5",        "IP Security End System" },
            { "1.3.6.1.5.5.7.3.6",        "IP Security Tunnel Termination" },
            { "1.3.6.1.5.5.7.3.7",        "IP Security User" },
            { "1.3.6.1.5.5.7.3.8",        "Time Stamping" },
            { "1.3.6.1.5.5.7.3.9",        "OCSP Signing" },
            { "1.3.6.1.5.5.7.3.17",       "IPsec IKE Intermediate" },
            { "1.3.6.1.4.1.311.10.3.1",   "Certificate Trust List Signing" },
            { "1.3.6.1.4.1.311.10.3.2",   "Microsoft Time Stamping" },
            { "1.3.6.1.4.1.311.10.3.3",   "Server Gated Cryptography (SGC)" },
            { "1.3.6.1.4.1.311.10.3.4",   "Encrypting File System (EFS)" },
            { "1.3.6.1.4.1.311.10.3.4.1", "EFS Recovery Agent" },
            { "1.3.6.1.4.1.311.10.3.5",   "Windows Hardware Driver Verification" },
            { "1.3.6.1.4.1.311.10.3.6",   "Windows System Component Verification" },
            { "1.3.6.1.4.1.311.10.3.7",   "OEM Windows System Component Verification" },
            { "1.3.6.1.4.1.311.10.3.8",   "Embedded Windows System Component Verification" },
            { "1.3.6.1.4.1.311.10.3.9",   "Root List Signer" },
            { "1.3.6.1.4.1.311.10.3.10",  "Qualified Subordination" },
            { "1.3.6.1.4.1.311.10.3.11",  "Key Recovery" },
            { "1.3.6.1.4.1.311.10.3.12",  "Document Signing" },
            { "1.3.6.1.4.1.311.10.3.13",  "Lifetime Signing" },
            { "1.3.6.1.4.1.311.10.12.1",  "Any Application Policy" },
            { "1.3.6.1.4.1.311.20.2.1",   "Certificate Request Agent (Enrollment Agent)" },
            { "1.3.6.1.4.1.311.20.2.2",   "Smart Card Logon" },
            { "1.3.6.1.4.1.311.21.5",     "CA Encryption Certificate" },
            { "1.3.6.1.4.1.311.21.6",     "Key Recovery Agent" },
            { "1.3.6.1.4.1.311.21.19",    "Directory Service Email Replication" },
            { "1.3.6.1.4.1.311.54.1.2",   "Remote Desktop Authentication" },
            { "1.3.6.1.5.2.3.5",          "KDC Authentication" },
            { "2.5.29.37.0",              "Any Extended Key Usage" },
        };

        /// <summary>
        /// Fixed GUIDs compared against ACL object types. The names tie the first to enroll and the
        /// second to autoenroll.
        /// </summary>
        private static readonly Guid _enrollGuid     = new Guid("0e10c968-78fb-11d2-90d4-00c04f79dc55");
        private static readonly Guid _autoEnrollGuid = new Guid("a05b8cc2-17bc-4802-a710-e7c15ab866a2");

        /// <summary>
        /// Kept as suffix strings rather than full SIDs, so they can be matched against SIDs from
        /// any domain.
        /// </summary>
        private static readonly string[] _safeSidSuffixes = { "-512", "-519", "-516", "-517", "-544", "-520" };

        /// <summary>
        /// Case-insensitive, so principal names match whatever casing the lookup returns.
        /// </summary>
        private static readonly HashSet<string> _safePrincipalNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "NT AUTHORITY\\SYSTEM",
            "SYSTEM",
            "BUILTIN\\Administrators",
            "NT AUTHORITY\\ENTERPRISE DOMAIN CONTROLLERS",
            "NT SERVICE\\CertSvc",
        };

        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real timestamp.
        /// </summary>
        private static DateTime _adEsCaHostsCacheTime = DateTime.MinValue;

        /// <summary>
        /// Feature names kept as plain strings, with no comparer or ordering implied.
        /// </summary>
        private static readonly string[] _detectionFeatureNames =
        {
            "ADCS-Cert-Authority", "ADCS-Web-Enrollment", "ADCS-Online-Cert", "ADCS-Device-Enrollment",
            "ADCS-Enroll-Web-Pol", "ADCS-Enroll-Web-Svc", "RSAT-ADCS", "RSAT-ADCS-Mgmt",
            "RSAT-Online-Responder", "Hyper-V", "Web-Server",
        };

        /// <summary>
        /// Maps a role name to a sort rank, with CA roles first. Unknown names rank 99 and sort
        /// last. Matching is case-sensitive, unlike the role sets below.
        /// </summary>
        private static readonly Func<string, int> _roleOrder = r => r switch
        {
            "Issuing CA" or "Root CA" or "Policy CA" or "Enterprise Root CA" => 0,
            "OCSP" => 1,
            "CDP"  => 2,
            "CEWS" => 3,
            "CEPS" => 4,
            "NDES" => 5,
            "CAWE" => 6,
            "MGMT" => 7,
            "HV"   => 8,
            "DB"   => 9,
            _      => 99,
        };

        /// <summary>
        /// Case-insensitive set that includes a plain "CA" entry, which _roleOrder does not rank
        /// and therefore sends to 99.
        /// </summary>
        private static readonly HashSet<string> _adcsManagedRoles = new(StringComparer.OrdinalIgnoreCase)
        {
            "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA", "CA",
            "OCSP", "CEWS", "CEPS", "NDES", "CAWE", "MGMT", "CDP",
        };

        /// <summary>
        /// Holds only "NDES", matched case-insensitively.
        /// </summary>
        private static readonly HashSet<string> _protectedFromAutoStrip = new(StringComparer.OrdinalIgnoreCase) { "NDES" };

        /// <summary>
        /// An explicit attribute list for template reads, so a searcher asks for exactly these
        /// attributes instead of all of them.
        /// </summary>
        private static readonly string[] _templateRawAttrs =
        {
            "cn", "distinguishedName", "displayName", "description",
            "msPKI-Cert-Template-OID", "msPKI-Template-Schema-Version", "msPKI-Template-Minor-Revision", "revision",
            "msPKI-Minimal-Key-Size", "msPKI-Hash-Algorithm", "msPKI-Enrollment-Flag", "msPKI-Private-Key-Flag",
            "msPKI-Certificate-Name-Flag", "flags", "msPKI-RA-Signature", "pKIMaxIssuingDepth",
            "pKIExpirationPeriod", "pKIOverlapPeriod", "pKIKeyUsage", "pKIExtendedKeyUsage",
            "msPKI-Supersede-Templates", "pKIDefaultCSPs", "pKICriticalExtensions", "msPKI-Certificate-Policy",
            "msPKI-Certificate-Application-Policy", "msPKI-RA-Application-Policies", "msPKI-RA-Policies",
        };

        /// <summary>
        /// A subset of the template attributes above. Any new key here also needs to be loaded
        /// through _templateRawAttrs.
        /// </summary>
        private static readonly string[] _acmeConformanceKeys =
        {
            "msPKI-Certificate-Name-Flag", "msPKI-Enrollment-Flag", "msPKI-Minimal-Key-Size",
            "pKIExpirationPeriod", "pKIExtendedKeyUsage", "pKIDefaultCSPs",
        };

        /// <summary>
        /// Shared by every call to RegisterApplicationPolicyOid. System.Random is not thread-safe,
        /// so concurrent registrations share its state. Next() never returns a negative value, so
        /// the uint cast keeps the value intact, and X8 pads it to eight hex digits, for example
        /// 255 becomes 000000FF.
        /// </summary>
        private static readonly Random _oidRng = new Random();

        /// <summary>
        /// HasChildren lets a tree view show an expander without loading the node's children.
        /// </summary>
        public sealed record OuNode(string Name, string DistinguishedName, bool HasChildren);
        public sealed record PkiAddsObject
        {
            public string      Name            { get; init; } = "";
            public string      ObjectClass     { get; init; } = "";
            public string      DistinguishedName { get; init; } = "";
            /// <summary>
            /// A new object defaults to Status "OK" and RiskLevel "None" until a check overrides
            /// them.
            /// </summary>
            public string      Status          { get; init; } = "OK";
            public string      RiskLevel       { get; init; } = "None";
            public string      Detail          { get; init; } = "";
            public string      Explanation     { get; init; } = "";
            public DateTimeOffset? NotAfter    { get; init; }
            /// <summary>
            /// Nullable because not every directory object carries binary data.
            /// </summary>
            public byte[]?     RawData         { get; init; }
        }

        /// <summary>
        /// Sequential layout with Unicode strings matches the native Win32 DOMAIN_CONTROLLER_INFO
        /// structure, so the field order and types must not change, or marshalled values would land
        /// in the wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOMAIN_CONTROLLER_INFO
        {
            public string DomainControllerName;
            public string DomainControllerAddress;
            public uint   DomainControllerAddressType;
            public Guid   DomainGuid;
            public string DomainName;
            public string DnsForestName;
            public uint   Flags;
            public string DcSiteName;
            public string ClientSiteName;
        }
    }
}
