using System.Collections.Concurrent;
using System.Management;
using System.Net.Mail;
using System.Net.Sockets;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace Lordalin;

public partial class MainForm
{
    // ── Microsoft CA Registry Reference ──────────────────────────────────
    // Known CA registry values and their meaning.  Each entry:
    //   key   = registry value NAME (looked up with OrdinalIgnoreCase)
    //   value = (explanation, suggestedCertutilCommand)
    //           Pass "" for suggestedCommand when the value is informational only.

    private static Dictionary<string, (string Explanation, string Command)> CaRegistryReference() => new(StringComparer.OrdinalIgnoreCase)
    {
        // ── CRL Publication Intervals ────────────────────────────────────────
        ["CRLPeriod"] = (
            "Specifies the time unit for the base CRL publication interval. " +
            "Valid values: Hours, Days, Weeks, Months, Years.\n\n" +
            "Paired with CRLPeriodUnits to define how frequently the CA publishes a new base CRL.",
            "certutil -setreg CA\\CRLPeriod \"Weeks\"\nnet stop certsvc && net start certsvc"),

        ["CRLPeriodUnits"] = (
            "Number of time units between base CRL publications. Paired with CRLPeriod.\n\n" +
            "Example: CRLPeriodUnits=1 + CRLPeriod=Weeks → publish a new CRL every week.",
            "certutil -setreg CA\\CRLPeriodUnits 1\nnet stop certsvc && net start certsvc"),

        ["CRLDeltaPeriod"] = (
            "Specifies the time unit for delta CRL publications. " +
            "Valid values: Hours, Days, Weeks, Months, Years.\n\n" +
            "Set CRLDeltaPeriodUnits to 0 to disable delta CRLs.",
            "certutil -setreg CA\\CRLDeltaPeriod \"Days\"\nnet stop certsvc && net start certsvc"),

        ["CRLDeltaPeriodUnits"] = (
            "Number of time units between delta CRL publications. " +
            "Set to 0 to disable delta CRL publication entirely.",
            "certutil -setreg CA\\CRLDeltaPeriodUnits 1\nnet stop certsvc && net start certsvc"),

        ["CRLOverlapPeriod"] = (
            "Specifies the time unit for the CRL overlap period — how long before the next CRL is due " +
            "that the CA publishes a replacement. Ensures no gap in CRL coverage.",
            "certutil -setreg CA\\CRLOverlapPeriod \"Days\"\nnet stop certsvc && net start certsvc"),

        ["CRLOverlapPeriodUnits"] = (
            "Number of time units for the CRL overlap period. " +
            "The overlap should be at least as long as the longest expected propagation delay to all CDP locations.",
            "certutil -setreg CA\\CRLOverlapPeriodUnits 1\nnet stop certsvc && net start certsvc"),

        ["CRLDeltaOverlapPeriod"] = (
            "Specifies the time unit for the delta CRL overlap period.",
            "certutil -setreg CA\\CRLDeltaOverlapPeriod \"Hours\"\nnet stop certsvc && net start certsvc"),

        ["CRLDeltaOverlapPeriodUnits"] = (
            "Number of time units for the delta CRL overlap period.",
            "certutil -setreg CA\\CRLDeltaOverlapPeriodUnits 1\nnet stop certsvc && net start certsvc"),

        // ── CRL Publication Locations ────────────────────────────────────────
        ["CRLPublicationURLs"] = (
            "REG_MULTI_SZ list of CRL Distribution Point (CDP) entries. Each line is:\n\n" +
            "  <flags>:<URL>\n\n" +
            "── Publish flags (additive bitmask) ────────────────\n" +
            "  1  (0x01)  Publish base CRL to this location\n" +
            "  2  (0x02)  Include URL in CDP extension of issued certificates\n" +
            "  4  (0x04)  Include URL in CDP extension of the published CRL itself\n" +
            "  8  (0x08)  Include URL in Issuing Distribution Point (IDP) extension\n" +
            "  64 (0x40)  Publish delta CRL to this location\n" +
            "  128 (0x80) Include URL in IDP extension of the delta CRL\n\n" +
            "Common combined values:\n" +
            "  3   = 1+2   File/UNC path — publish base CRL + embed in cert\n" +
            "  6   = 2+4   HTTP URL — embed in cert and in CRL itself\n" +
            "  65  = 1+64  File/UNC — publish both base and delta CRL\n" +
            "  67  = 1+2+64 File/UNC — publish both, embed base CRL URL in cert\n\n" +
            "── URL template variables ──────────────────────────\n" +
            "  %1   ServerDNSName      — FQDN of the CA server\n" +
            "  %2   ServerShortName    — NetBIOS name of the CA server\n" +
            "  %3   SanitizedName      — CA name with special chars replaced\n" +
            "  %6   ConfigContainer    — AD Configuration DN\n" +
            "  %7   CATruncatedName    — CA name truncated to ≤32 chars\n" +
            "  %8   CRLNameSuffix      — Empty for base CRL; revision suffix for re-issued CRLs\n" +
            "  %9   DeltaCRLAllowed    — '+' when delta CRL is enabled, else empty\n" +
            "  %10  DSCDPAttribute     — LDAP attribute used for CDP publishing\n" +
            "  %11  DSObjectClass      — LDAP object class for CDP container\n\n" +
            "Example entries:\n" +
            "  65:C:\\CertEnroll\\%3%8%9.crl   ← local file publish (base + delta)\n" +
            "  6:http://pki.corp.com/%3%8%9.crl ← HTTP URL in cert and CRL",
            "certutil -setreg CA\\CRLPublicationURLs \"65:C:\\Windows\\System32\\CertSrv\\CertEnroll\\%3%8%9.crl\\n6:http://pki.contoso.com/pki/%3%8%9.crl\"\nnet stop certsvc && net start certsvc"),

        ["CRLAttemptRepublish"] = (
            "When set to 1, the CA will attempt to republish the CRL at startup even if it is not yet due " +
            "for renewal. Useful after recovering a CA from backup.",
            "certutil -setreg CA\\CRLAttemptRepublish 1\nnet stop certsvc && net start certsvc"),

        ["CRLEditFlags"] = (
            "Bitmask controlling CRL edit behaviour.\n" +
            "  0x00000001 (EDITF_ENABLEREQUESTSTEXTENSION) – publish request extensions in CRL\n" +
            "  0x00010000 (EDITF_DISABLEEXTENDEDRDN) – disable extended relative DN in CRL\n" +
            "Normally left at default.",
            "certutil -setreg CA\\CRLEditFlags <value>\nnet stop certsvc && net start certsvc"),

        ["CRLNextPublish"] = (
            "FILETIME value recording when the CA will next publish a CRL. " +
            "Managed automatically by the CA; modifying it directly is not recommended.", ""),

        // ── CA Certificate Publication ───────────────────────────────────────
        ["CACertPublicationURLs"] = (
            "REG_MULTI_SZ list of Authority Information Access (AIA) entries. Each line is:\n\n" +
            "  <flags>:<URL>\n\n" +
            "── Publish flags (additive bitmask) ────────────────\n" +
            "  1  (0x01)  Publish CA certificate file to this location\n" +
            "  2  (0x02)  Include URL in AIA extension of issued certificates\n" +
            "  32 (0x20)  Include URL as OCSP locator in AIA extension\n\n" +
            "Common combined values:\n" +
            "  1   File/UNC path — publish the CA cert file only\n" +
            "  2   HTTP URL — embed CA cert download URL in issued certs\n" +
            "  3   = 1+2   File path publish + embed URL in certs\n" +
            "  32  OCSP URL — embed as OCSP responder URL in issued certs\n\n" +
            "── URL template variables ──────────────────────────\n" +
            "  %1   ServerDNSName      — FQDN of the CA server\n" +
            "  %2   ServerShortName    — NetBIOS name of the CA server\n" +
            "  %3   SanitizedName      — CA name with special chars replaced\n" +
            "  %4   CertificateName    — Sanitized CA name + sequence suffix\n" +
            "                           (e.g. '_0' for first cert, '_1' for renewal)\n" +
            "  %6   ConfigContainer    — AD Configuration DN\n" +
            "  %7   CATruncatedName    — CA name truncated to ≤32 chars\n" +
            "  %11  DSObjectClass      — LDAP object class for AIA container\n\n" +
            "Example entries:\n" +
            "  1:C:\\CertEnroll\\%1_%3%4.crt     ← local file publish\n" +
            "  2:http://pki.corp.com/%1_%3%4.crt ← HTTP URL in cert AIA\n" +
            "  32:http://ocsp.corp.com/ocsp       ← OCSP responder URL",
            "certutil -setreg CA\\CACertPublicationURLs \"1:C:\\Windows\\System32\\CertSrv\\CertEnroll\\%1_%3%4.crt\\n2:http://pki.contoso.com/pki/%1_%3%4.crt\\n32:http://ocsp.contoso.com/ocsp\"\nnet stop certsvc && net start certsvc"),

        // ── Validity Period ──────────────────────────────────────────────────
        ["ValidityPeriod"] = (
            "Specifies the time unit for the default certificate validity period issued by this CA. " +
            "Valid values: Hours, Days, Weeks, Months, Years.\n\n" +
            "Note: certificate templates can override this with their own validity period, " +
            "provided it does not exceed the CA's setting.",
            "certutil -setreg CA\\ValidityPeriod \"Years\"\nnet stop certsvc && net start certsvc"),

        ["ValidityPeriodUnits"] = (
            "Number of time units for the default certificate validity period. " +
            "This is the maximum validity the CA will issue; templates can specify a shorter period.",
            "certutil -setreg CA\\ValidityPeriodUnits 2\nnet stop certsvc && net start certsvc"),

        ["ClockSkewMinutes"] = (
            "Number of minutes of clock skew the CA tolerates when validating certificate requests. " +
            "Default is 10 minutes. Increase in environments with poor time synchronisation, " +
            "but keep as low as practical.",
            "certutil -setreg CA\\ClockSkewMinutes 10\nnet stop certsvc && net start certsvc"),

        // ── Auditing ─────────────────────────────────────────────────────────
        ["AuditFilter"] = (
            "Bitmask of CA operations that generate Windows Security audit events.\n" +
            "  0   = No auditing\n" +
            "  1   = Start/Stop CA service\n" +
            "  2   = Backup/Restore CA database\n" +
            "  4   = Issue certificate\n" +
            "  8   = Revoke certificate\n" +
            "  16  = Pending certificate request\n" +
            "  32  = Change CA configuration\n" +
            "  64  = Change CA security settings\n" +
            "  127 = All events (recommended)\n\n" +
            "Also requires the 'Object Access' audit policy and the CA's own audit policy to be enabled.",
            "certutil -setreg CA\\AuditFilter 127\nnet stop certsvc && net start certsvc"),

        ["LogLevel"] = (
            "Controls the verbosity of CA events written to the Windows Application Event Log.\n" +
            "  0 = Errors only\n" +
            "  1 = Errors and warnings\n" +
            "  2 = Errors, warnings, and informational\n" +
            "  3 = Extended informational\n" +
            "  4 = Verbose (debug)\n\n" +
            "Default is 0. Increase temporarily for troubleshooting; high values generate significant log volume.",
            "certutil -setreg CA\\LogLevel 3\nnet stop certsvc && net start certsvc"),

        // ── CA Identity (read-only) ──────────────────────────────────────────
        ["Active"] = (
            "Name of the active CA policy module configuration under the PolicyModules subkey. " +
            "For the default Microsoft policy module this is 'CertificateAuthority_MicrosoftDefault.Policy'. " +
            "Changing this switches the active policy module.", ""),

        ["CAServerName"] = (
            "NetBIOS or DNS hostname of the server running this CA. " +
            "Set during CA installation and used in various CA-generated URLs and certificate extensions. " +
            "Do not change manually.", ""),

        ["CommonName"] = (
            "The Common Name (CN) of this CA, as specified during installation. " +
            "Used as the Subject CN of the CA certificate and in AD DS publishing. " +
            "Do not change manually after installation.", ""),

        ["CAType"] = (
            "Numeric type of this CA:\n" +
            "  0 = Enterprise Root CA\n" +
            "  1 = Enterprise Subordinate CA\n" +
            "  3 = Standalone Root CA\n" +
            "  4 = Standalone Subordinate CA\n\n" +
            "Set at installation time; do not modify.", ""),

        ["CACertHash"] = (
            "SHA-1 thumbprint of the current CA signing certificate. " +
            "Used internally to locate the CA key. Do not modify.", ""),

        ["CACertFileName"] = (
            "File system path where the CA certificate file (.crt) was last exported. " +
            "Informational; do not modify.", ""),

        // ── CAExchange Certificate ────────────────────────────────────────────
        ["CAXchgCertHash"] = (
            "SHA-1 thumbprint of the current CAExchange certificate held by this CA.\n\n" +
            "Related to the CAExchange template built into all Microsoft Enterprise CAs. " +
            "Typically the hash is that of the current CAExchange certificate issued to the CA " +
            "when launching PKIView.msc. This hash can be erased to force new CAExchange " +
            "certificate issuance for PKIView.msc.\n\n" +
            "To force re-issuance: delete this value, then restart CertSvc. The CA will " +
            "automatically request a new CAExchange certificate from itself on next startup.",
            "certutil -delreg CA\\CAXchgCertHash\nnet stop certsvc && net start certsvc"),

        ["CAXchgCertCount"] = (
            "Number of CAExchange certificates that have been issued to this CA and are stored " +
            "in its personal certificate store. Normally 1 (the current certificate). Increments " +
            "each time the CAExchange certificate is renewed or re-issued. " +
            "Managed automatically; do not modify directly.", ""),

        ["CAXchgSerialNumber"] = (
            "Serial number of the most recently issued CAExchange certificate held by this CA. " +
            "Used internally to locate the correct certificate in the CA's store. " +
            "Cleared automatically when CAXchgCertHash is deleted to trigger re-issuance. " +
            "Do not modify directly.", ""),

        ["CAXchgValidityPeriod"] = (
            "Time unit for the validity period of CAExchange certificates issued by this CA. " +
            "Valid values: Hours, Days, Weeks, Months, Years.\n\n" +
            "Paired with CAXchgValidityPeriodUnits. Defaults to the same period as the " +
            "CA's standard certificate validity. The CAExchange cert should not outlive the CA cert.",
            "certutil -setreg CA\\CAXchgValidityPeriod \"Years\"\nnet stop certsvc && net start certsvc"),

        ["CAXchgValidityPeriodUnits"] = (
            "Number of time units for the CAExchange certificate validity period. " +
            "Paired with CAXchgValidityPeriod.\n\n" +
            "Example: CAXchgValidityPeriodUnits=1 + CAXchgValidityPeriod=Years " +
            "→ CAExchange certs valid for 1 year.",
            "certutil -setreg CA\\CAXchgValidityPeriodUnits 1\nnet stop certsvc && net start certsvc"),

        ["CAXchgOverlapPeriod"] = (
            "Time unit for the CAExchange certificate renewal overlap period — how long before " +
            "expiry that the CA will proactively renew its CAExchange certificate. " +
            "Valid values: Hours, Days, Weeks, Months, Years.\n\n" +
            "Paired with CAXchgOverlapPeriodUnits.",
            "certutil -setreg CA\\CAXchgOverlapPeriod \"Weeks\"\nnet stop certsvc && net start certsvc"),

        ["CAXchgOverlapPeriodUnits"] = (
            "Number of time units for the CAExchange certificate renewal overlap period. " +
            "Paired with CAXchgOverlapPeriod.\n\n" +
            "Example: CAXchgOverlapPeriodUnits=4 + CAXchgOverlapPeriod=Weeks " +
            "→ renew CAExchange cert 4 weeks before it expires.",
            "certutil -setreg CA\\CAXchgOverlapPeriodUnits 4\nnet stop certsvc && net start certsvc"),

        // ── Database ─────────────────────────────────────────────────────────
        ["DBDirectory"] = (
            "Path to the CA certificate and CRL database (.edb file). " +
            "Set at installation time. Changing this requires a full backup, restore to the new location, " +
            "and registry edit — use the CA management console instead.", ""),

        ["DBLogDirectory"] = (
            "Path to the CA database transaction log files. " +
            "Kept on a separate volume from the database in high-volume environments for performance and recoverability.", ""),

        ["DBSystemDirectory"] = (
            "Path to the ESE (Extensible Storage Engine) system files used by the CA database.", ""),

        ["DBTempDirectory"] = (
            "Path to the temporary database files used during CA operation and maintenance.", ""),

        // ── Shared Folder ────────────────────────────────────────────────────
        ["SharedFolder"] = (
            "UNC or local path to the shared folder used to publish CRL and CA certificate files " +
            "to a file-share CDP/AIA location. Corresponds to the 'file://' publish path in CRLPublicationURLs.",
            "certutil -setreg CA\\SharedFolder \"\\\\server\\PKI\"\nnet stop certsvc && net start certsvc"),

        // ── AD DS Paths ──────────────────────────────────────────────────────
        ["DSConfigDN"] = (
            "Distinguished Name of the Active Directory Configuration naming context " +
            "(e.g. CN=Configuration,DC=contoso,DC=com). Used by the CA to publish certificates " +
            "and CRLs to AD DS. Set automatically; do not modify.", ""),

        ["DSDomainDN"] = (
            "Distinguished Name of the Active Directory Domain naming context " +
            "(e.g. DC=contoso,DC=com). Used for publishing and LDAP CDP/AIA paths. Set automatically; do not modify.", ""),

        // ── Certificate Issuance ──────────────────────────────────────────────
        ["ForceUTF8DirectoryString"] = (
            "When set to 1, forces the CA to encode all DirectoryString attributes (Subject, Issuer) " +
            "as UTF-8 rather than the default PrintableString/BMPString. Required for non-ASCII characters in subject names.",
            "certutil -setreg CA\\ForceUTF8DirectoryString 1\nnet stop certsvc && net start certsvc"),

        ["LoadDefaultTemplates"] = (
            "When set to 1, the CA loads the built-in Windows certificate templates on startup. " +
            "Set to 0 to prevent automatic loading of default templates on a clean CA.\n\n" +
            "Note: this only affects initial loading — templates already published in AD are unaffected.",
            "certutil -setreg CA\\LoadDefaultTemplates 0\nnet stop certsvc && net start certsvc"),

        ["EnforceX500NameLengths"] = (
            "When set to 1, enforces the X.500 maximum attribute length limits in subject names " +
            "(e.g. CN ≤ 64 chars). Setting to 0 relaxes these limits for legacy application compatibility.",
            "certutil -setreg CA\\EnforceX500NameLengths 1\nnet stop certsvc && net start certsvc"),

        ["RenewalKeyLength"] = (
            "Key length in bits to use when renewing the CA certificate with a new key pair. " +
            "Common values: 2048, 4096. Applies to RSA; for ECC the key type is controlled separately.",
            "certutil -setreg CA\\RenewalKeyLength 4096"),

        ["RenewalSignatureAlgorithm"] = (
            "Signature algorithm OID or friendly name to use when signing the new CA certificate during renewal " +
            "(e.g. SHA256RSA, SHA384RSA). Defaults to the same algorithm as the current CA certificate.",
            "certutil -setreg CA\\RenewalSignatureAlgorithm \"SHA256RSA\""),

        ["AlternateSignatureAlgorithm"] = (
            "Controls PKCS#1 signature padding for RSA:\n" +
            "  0 = PKCS#1 v1.5 padding (default, widely compatible)\n" +
            "  1 = PKCS#1 v2.1 / PSS padding (stronger but less compatible)\n\n" +
            "Change only if all relying parties support PSS.",
            "certutil -setreg CA\\AlternateSignatureAlgorithm 0\nnet stop certsvc && net start certsvc"),

        ["SignatureAlgorithm"] = (
            "OID of the signature algorithm currently used by the CA to sign certificates and CRLs. " +
            "Set at installation/renewal time. Do not modify directly.", ""),

        ["InterfaceFlags"] = (
            "Bitmask controlling the CA DCOM/RPC interface.\n" +
            "  0x00000001 = Disable DCOM interface\n" +
            "  0x00000400 = Deny access to remote requestors\n" +
            "  0x00000200 = Enforce encryption for connections\n\n" +
            "Default is 0 (all interfaces enabled). Restrict with care — breaks remote certutil and MMC management.",
            "certutil -setreg CA\\InterfaceFlags <value>\nnet stop certsvc && net start certsvc"),

        ["MaxIncomingMessageSize"] = (
            "Maximum size in bytes of a single RPC message the CA will accept. " +
            "0 = unlimited (default). Set to a positive value to protect against oversized request attacks. " +
            "Typical limit: 65536.",
            "certutil -setreg CA\\MaxIncomingMessageSize 65536\nnet stop certsvc && net start certsvc"),

        ["MaxIncomingAllocSize"] = (
            "Maximum memory in bytes the CA will allocate to process an incoming request. " +
            "Complements MaxIncomingMessageSize. 0 = unlimited.",
            "certutil -setreg CA\\MaxIncomingAllocSize 65536\nnet stop certsvc && net start certsvc"),

        ["RequestDisposition"] = (
            "Default disposition for incoming certificate requests when no template rule overrides it:\n" +
            "  1 = Issue immediately (auto-approve)\n" +
            "  2 = Set pending (requires manual administrator approval)\n\n" +
            "Enterprise CAs typically set this to 1 (templates control issuance). Standalone CAs default to 2.",
            "certutil -setreg Policy\\RequestDisposition 1\nnet stop certsvc && net start certsvc"),

        ["EditFlags"] = (
            "Bitmask of policy module edit flags that modify CA issuance behaviour.\n\n" +
            "Commonly referenced bits:\n" +
            "  0x00000001 EDITF_REQUESTEXTENSIONLIST – allow enrollee to specify extensions\n" +
            "  0x00000002 EDITF_DISABLEEXTENSIONLIST – disable all extensions from request\n" +
            "  0x00000010 EDITF_ATTRIBUTESUBJECTALTNAME2 – process SAN from request attribute\n" +
            "  0x00000040 EDITF_ATTRIBUTEENDDATE – honour end date attribute from request\n" +
            "  0x00010000 EDITF_DISABLEOLDOSCNAMES – disable legacy OS name formats\n\n" +
            "Modify with extreme care — incorrect flags can enable dangerous issuance behaviour " +
            "(e.g. ESC6 when EDITF_ATTRIBUTESUBJECTALTNAME2 is set without template SAN restrictions).",
            "certutil -setreg Policy\\EditFlags +<flag>\nnet stop certsvc && net start certsvc"),

        // ── Key Recovery ─────────────────────────────────────────────────────
        ["KRAFlags"] = (
            "Bitmask of Key Recovery Agent behaviour flags.\n" +
            "  0x00000001 = Save encrypted key material in the database\n" +
            "  0x00000002 = Enforce key archival (reject requests that don't present a key)\n\n" +
            "Key archival must also be enabled on the certificate template.",
            "certutil -setreg CA\\KRAFlags 0\nnet stop certsvc && net start certsvc"),

        ["KRACount"] = (
            "Minimum number of KRA certificates required to recover an archived private key. " +
            "Must be ≤ KRACertCount. A value of 0 disables key recovery even if keys are archived.",
            "certutil -setreg CA\\KRACount 1\nnet stop certsvc && net start certsvc"),

        ["KRACertCount"] = (
            "Number of KRA certificates currently installed on this CA. " +
            "Managed through the CA properties dialog; do not edit directly.", ""),

        ["SubjectTemplate"] = (
            "Comma-separated list of subject name attributes the CA builds for issued certificates. " +
            "Common values: CN, O, OU, DC, E, L, S, C.\n\n" +
            "For Enterprise CAs, the template's subject name settings normally control this; " +
            "SubjectTemplate is the CA-level fallback.",
            "certutil -setreg CA\\SubjectTemplate \"CN\"\nnet stop certsvc && net start certsvc"),

        ["LdapRevocationDNTemplate"] = (
            "LDAP DN template used to locate the certificate subject in Active Directory for subject name " +
            "construction. Uses %s as the placeholder for the SAN value.", ""),

        ["UseDefinedCACertInRequest"] = (
            "When set to 1, the CA includes its own certificate in PKCS#7 responses. " +
            "Required by some enrollment clients. Default is 0.",
            "certutil -setreg CA\\UseDefinedCACertInRequest 1\nnet stop certsvc && net start certsvc"),

        // ── Cryptography (read-only / advanced) ──────────────────────────────
        ["ProviderName"] = (
            "Name of the Cryptographic Service Provider (CSP) or Key Storage Provider (KSP) used by the CA to " +
            "sign certificates and CRLs. Typically 'Microsoft Software Key Storage Provider' for software keys, or the HSM KSP name for hardware-protected keys.", ""),

        ["ProviderType"] = (
            "Numeric type identifier for the legacy CAPI CSP. 0 for CNG KSPs. " +
            "For RSA/AES CNG: use 0. For legacy RSA CSPs: typically 12 (PROV_RSA_SCHANNEL) or 1 (PROV_RSA_FULL).", ""),

        ["HashAlgorithm"] = (
            "Numeric OID or algorithm identifier for the hash algorithm used by the CSP during signing. " +
            "For CNG providers this is superseded by CNGHashAlgorithm.", ""),

        ["CNGHashAlgorithm"] = (
            "CNG algorithm name for the hash algorithm used to sign certificates and CRLs " +
            "(e.g. SHA256, SHA384, SHA512). Set at CA installation/renewal time.", ""),

        ["CNGPublicKeyAlgorithm"] = (
            "CNG algorithm name for the CA's public key (e.g. RSA, ECDSA_P256, ECDSA_P384). " +
            "Set at installation/renewal time; do not modify directly.", ""),

        ["MachineKeyset"] = (
            "1 = CA private key stored in the machine key store (default and required for CA service). " +
            "0 = user key store. Should always be 1 for a CA.", ""),

        ["KeySize"] = (
            "Size in bits of the CA's current signing key pair. " +
            "Informational; determined at installation or renewal. Do not modify.", ""),

        ["EncryptionAlgorithm"] = (
            "Algorithm used for symmetric encryption in PKCS#7 enveloping (e.g. for key archival). " +
            "Default for legacy CSPs is 3DES; CNG defaults to AES-256.", ""),

        ["SymmetricKeySize"] = (
            "Key size in bits for the symmetric encryption algorithm used in PKCS#7 enveloping. " +
            "For AES: 128, 192, or 256.", ""),

        // ── CertEnroll backward compatibility ────────────────────────────────
        ["CertEnrollCompatible"] = (
            "When set to 1, enables backward-compatible enrollment behaviour for older clients that use " +
            "the ICertRequest COM interface. Normally left at 1 for Enterprise CAs.",
            "certutil -setreg CA\\CertEnrollCompatible 1\nnet stop certsvc && net start certsvc"),

        ["EnableEnrolleeRequestExtensions"] = (
            "When set to 1, the CA passes extensions submitted in the certificate request to the policy " +
            "module for evaluation. Required for some smart card and EFS templates.",
            "certutil -setreg CA\\EnableEnrolleeRequestExtensions 1\nnet stop certsvc && net start certsvc"),
    };

    // ── CA Registry Reference Links ───────────────────────────────────────────
    // Maps each registry value name (case-insensitive) to a list of (url, displayText, isAuthoritative)
    // tuples of reference documentation.
    // isAuthoritative = true  → official Microsoft documentation
    // isAuthoritative = false → third-party / community research
    private static Dictionary<string, (string Url, string Text, bool IsAuthoritative)[]> CaRegistryLinks()
    {
        (string Url, string Text, bool IsAuthoritative)[] Certutil =
        [
            ("https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/certutil",
             "certutil Command Reference — Microsoft Learn", true)
        ];
        (string Url, string Text, bool IsAuthoritative)[] AdcsOverview =
        [
            ("https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/active-directory-certificate-services-overview",
             "AD CS Overview — Microsoft Learn", true)
        ];

        return new(StringComparer.OrdinalIgnoreCase)
        {
            // All CA configuration values are managed via certutil
            ["CRLPeriod"]                  = Certutil,
            ["CRLPeriodUnits"]             = Certutil,
            ["CRLDeltaPeriod"]             = Certutil,
            ["CRLDeltaPeriodUnits"]        = Certutil,
            ["CRLOverlapPeriod"]           = Certutil,
            ["CRLOverlapPeriodUnits"]      = Certutil,
            ["CRLDeltaOverlapPeriod"]      = Certutil,
            ["CRLDeltaOverlapPeriodUnits"] = Certutil,
            ["CRLPublicationURLs"] =
            [
                Certutil[0],
                ("https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage/configure-crl-distribution-point-extension",
                 "Configure CDP Extensions — Microsoft Learn", true)
            ],
            ["CRLAttemptRepublish"] = Certutil,
            ["CRLEditFlags"]        = Certutil,
            ["CACertPublicationURLs"] =
            [
                Certutil[0],
                ("https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage/configure-aia-extension",
                 "Configure AIA Extensions — Microsoft Learn", true)
            ],
            ["ValidityPeriod"]     = Certutil,
            ["ValidityPeriodUnits"] = Certutil,
            ["ClockSkewMinutes"]   = Certutil,
            ["AuditFilter"] =
            [
                Certutil[0],
                ("https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/operations/event-auditing-for-certification-authority",
                 "CA Event Auditing — Microsoft Learn", true)
            ],
            ["LogLevel"]    = Certutil,
            ["SharedFolder"] = Certutil,
            ["RenewalKeyLength"]            = Certutil,
            ["RenewalSignatureAlgorithm"]   = Certutil,
            ["AlternateSignatureAlgorithm"] =
            [
                Certutil[0],
                ("https://learn.microsoft.com/en-us/windows-server/security/tls/tls-ssl-schannel-ssp-overview",
                 "Windows PKI Cryptographic Standards — Microsoft Learn", true)
            ],
            ["InterfaceFlags"]              = Certutil,
            ["MaxIncomingMessageSize"]      = Certutil,
            ["MaxIncomingAllocSize"]        = Certutil,
            ["ForceUTF8DirectoryString"]    = Certutil,
            ["LoadDefaultTemplates"]        = Certutil,
            ["EnforceX500NameLengths"]      = Certutil,
            ["UseDefinedCACertInRequest"]   = Certutil,
            ["SubjectTemplate"]             = Certutil,
            ["RequestDisposition"]          = Certutil,
            ["EditFlags"] =
            [
                Certutil[0],
                ("https://posts.specterops.io/certified-pre-owned-d95910965cd2",
                 "Certified Pre-Owned: ESC6 Attack Path — SpecterOps", false),
                ("https://learn.microsoft.com/en-us/defender-for-identity/security-assessment-edit-overly-permissive-ca-acl",
                 "Overly Permissive CA Settings (Defender for Identity) — Microsoft Learn", true)
            ],
            ["KRAFlags"] =
            [
                Certutil[0],
                ("https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage/key-archival-and-recovery",
                 "Key Archival and Recovery — Microsoft Learn", true)
            ],
            ["KRACount"] =
            [
                Certutil[0],
                ("https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage/key-archival-and-recovery",
                 "Key Archival and Recovery — Microsoft Learn", true)
            ],
            ["CertEnrollCompatible"]            = AdcsOverview,
            ["EnableEnrolleeRequestExtensions"] = Certutil,
            // CAXchg* — CAExchange certificate — Microsoft Learn + certutil
            ["CAXchgCertHash"] =
            [
                Certutil[0],
                ("https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage/key-archival-and-recovery",
                 "Key Archival and Recovery — Microsoft Learn", true)
            ],
            ["CAXchgValidityPeriod"]      = Certutil,
            ["CAXchgValidityPeriodUnits"] = Certutil,
            ["CAXchgOverlapPeriod"]       = Certutil,
            ["CAXchgOverlapPeriodUnits"]  = Certutil,
        };
    }
}
