/*
 * Turns directory and network data into text and records for the main form. One method writes a
 * bilingual CEP/CES deployment guide from the configured PKI servers and the form's _caList.
 * Another opens a TLS connection and maps the presented certificate to a CertificateEntry. A third
 * reads one Active Directory account into a GmsaInfo, using the LDAP escaping helper to build its
 * search filter. Failures inside the TLS and directory calls are caught and become null, or a
 * GmsaInfo whose QueryError holds the message.
 */
using Lordalin.Models;
using Lordalin.Services;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// Builds a Markdown-style guide in French when fr is true and in English otherwise, printing
    /// org and date verbatim in the header. Only the English branch has the Overview and Kerberos
    /// delegation sections and the closing test hint.
    /// </summary>
    private string DocBuild_CepCes(string org, string date, bool fr)
    {
        var sb = new System.Text.StringBuilder();
        // Find CEP/CES capable servers
        var pkiSrvs    = AppSettings.LoadPkiServers();
        // A server qualifies when its role text contains "CEP" or "CES" in any letter case. The
        // keys kept here are later used to look their role text back up in pkiSrvs.
        var cepServers = pkiSrvs.Where(kvp => kvp.Value.Contains("CEP", StringComparison.OrdinalIgnoreCase) ||
                                              kvp.Value.Contains("CES", StringComparison.OrdinalIgnoreCase)).Select(kvp => kvp.Key).ToList();
        // This fallback line is shared by both languages and is printed under the server heading
        // when no entry matches.
        string cepNone = fr
            ? "ℹ Aucun serveur CEP/CES configuré."
            : "ℹ No CEP/CES servers configured.";

        if (fr)
        {
            sb.AppendLine("# Services Web d’inscription aux certificats (CEP/CES) — Guide de déploiement");
            // The non-breaking space before each colon follows French spacing and keeps the label
            // from wrapping away from its value.
            sb.AppendLine($"Organisation\u00A0: {org}   |   Généré le\u00A0: {date}");
            sb.AppendLine();
            sb.AppendLine("## Serveurs CEP/CES identifiés");
            if (cepServers.Count > 0) foreach (var s in cepServers) sb.AppendLine($"• {s}  ({pkiSrvs[s]})");
            else sb.AppendLine(cepNone);
            sb.AppendLine();
            sb.AppendLine("## Prérequis");
            sb.AppendLine("• Serveur Windows joint au domaine avec IIS installé");
            sb.AppendLine("• Compte de service gMSA ou compte dédié");
            sb.AppendLine("• Certificat SSL/TLS valide pour l’interface HTTPS");
            sb.AppendLine("• Délégation Kerberos contrainte configurée");
            sb.AppendLine();
            sb.AppendLine("## Installation des rôles");
            sb.AppendLine("    Install-WindowsFeature ADCS-Enroll-Web-Pol, ADCS-Enroll-Web-Svc -IncludeManagementTools");
            sb.AppendLine("    Install-AdcsEnrollmentPolicyWebService -AuthenticationType Kerberos -SSLCertThumbprint <empreinte>");
            // Only the first CA in _caList fills -CAConfig. With an empty list the command keeps a
            // placeholder for the reader to replace.
            string caFr = _caList.Count > 0 ? _caList[0].CAConfig : "<Serveur\\NomAC>";
            sb.AppendLine($"    Install-AdcsEnrollmentWebService -CAConfig \"{caFr}\" -AuthenticationType Kerberos -SSLCertThumbprint <empreinte>");
            sb.AppendLine();
            sb.AppendLine("## Validation");
            sb.AppendLine("    certutil -enrollmentserverURL https://<Serveur>/ADPolicyProvider_CEP_Kerberos/service.svc/CEP");
        }
        else
        {
            sb.AppendLine("# Certificate Enrollment Web Services (CEP/CES) — Deployment Guide");
            sb.AppendLine($"Organization: {org}   |   Generated: {date}");
            sb.AppendLine();
            sb.AppendLine("## Identified CEP/CES Servers");
            if (cepServers.Count > 0) foreach (var s in cepServers) sb.AppendLine($"• {s}  ({pkiSrvs[s]})");
            else sb.AppendLine(cepNone);
            sb.AppendLine();
            sb.AppendLine("## Overview");
            sb.AppendLine($"CEP/CES enables non-domain-joined computers and cross-firewall clients to enroll with {org}'s enterprise CAs over HTTPS.");
            sb.AppendLine();
            sb.AppendLine("## Prerequisites");
            sb.AppendLine("• Domain-joined Windows Server with IIS installed");
            sb.AppendLine("• Group Managed Service Account (gMSA) or dedicated service account");
            sb.AppendLine("• Valid SSL/TLS certificate bound to the HTTPS interface");
            sb.AppendLine("• Constrained Kerberos delegation configured for the service account");
            sb.AppendLine();
            sb.AppendLine("## Role Installation");
            sb.AppendLine("    Install-WindowsFeature ADCS-Enroll-Web-Pol, ADCS-Enroll-Web-Svc -IncludeManagementTools");
            sb.AppendLine("    Install-AdcsEnrollmentPolicyWebService -AuthenticationType Kerberos -SSLCertThumbprint <thumbprint>");
            string caEn = _caList.Count > 0 ? _caList[0].CAConfig : "<Server\\CAName>";
            sb.AppendLine($"    Install-AdcsEnrollmentWebService -CAConfig \"{caEn}\" -AuthenticationType Kerberos -SSLCertThumbprint <thumbprint>");
            sb.AppendLine();
            sb.AppendLine("## Kerberos Constrained Delegation");
            sb.AppendLine("• Enable constrained delegation on the CES service account in AD Users & Computers");
            sb.AppendLine("• Add the enrollment service SPN as a delegated service");
            sb.AppendLine("    setspn -L <ServiceAccount>");
            sb.AppendLine();
            sb.AppendLine("## Validation");
            sb.AppendLine("    certutil -enrollmentserverURL https://<Server>/ADPolicyProvider_CEP_Kerberos/service.svc/CEP");
            sb.AppendLine("ℹ Test auto-enrollment from a domain-joined client using certmgr.msc or gpupdate /force.");
        }
        // Both branches append to the same builder, so the returned text holds exactly one
        // language.
        return sb.ToString();
    }

    /// <summary>
    /// Connects to hostname:port, completes a TLS client handshake and maps the server certificate
    /// into a CertificateEntry. Any exception or timeout yields null.
    /// </summary>
    private static CertificateEntry? TryGetCertFromTls(string hostname, int port = 443)
    {
        try
        {
            using var client = new TcpClient();
            // Waits at most 3000 ms for the connection and returns null on timeout. A failed
            // connection makes Wait throw, which ends in the outer catch.
            if (!client.ConnectAsync(hostname, port).Wait(3000)) return null;
            using var ssl = new SslStream(client.GetStream(), false,
                (_, _, _, _) => true);
            // The hostname is also passed as the target host, which the handshake sends for server
            // name indication.
            ssl.AuthenticateAsClient(hostname);

            var remoteCert = ssl.RemoteCertificate;
            if (remoteCert is null) return null;
            // Wraps the remote certificate as an X509Certificate2 to reach its extensions,
            // thumbprint and validity dates.
            var cert2 = new X509Certificate2(remoteCert);

            // Extract SANs from the extension (OID 2.5.29.17)
            var sans = new List<string>();
            var sanExt = cert2.Extensions["2.5.29.17"];
            if (sanExt != null)
            {
                var sanStr = sanExt.Format(true);
                foreach (var part in sanStr.Split(new[]{'\r','\n'}, StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmed = part.Trim();
                    // Each known prefix is rewritten to a short tag: "DNS Name=host" becomes
                    // "DNS:host", and IP and RFC822 entries become "IP:" and "Email:". Lines with
                    // any other prefix are dropped.
                    if (trimmed.StartsWith("DNS Name=",  StringComparison.OrdinalIgnoreCase)) sans.Add("DNS:" + trimmed["DNS Name=".Length..].Trim());
                    else if (trimmed.StartsWith("IP Address=", StringComparison.OrdinalIgnoreCase)) sans.Add("IP:" + trimmed["IP Address=".Length..].Trim());
                    else if (trimmed.StartsWith("RFC822 Name=",StringComparison.OrdinalIgnoreCase)) sans.Add("Email:" + trimmed["RFC822 Name=".Length..].Trim());
                    else if (trimmed.StartsWith("Other Name:", StringComparison.OrdinalIgnoreCase))
                    {
                        int ei = trimmed.IndexOf('=');
                        if (ei >= 0) sans.Add("UPN:" + trimmed[(ei+1)..].Trim());
                    }
                }
            }

            // Dates are cut to yyyy-MM-dd, and the store label marks the certificate as fetched
            // over TLS. Self-signed is judged only by an exact match of the subject and issuer
            // strings.
            return new CertificateEntry
            {
                Thumbprint         = cert2.Thumbprint,
                Subject            = cert2.Subject,
                Issuer             = cert2.Issuer,
                ValidFrom          = cert2.NotBefore.ToString("yyyy-MM-dd"),
                ValidTo            = cert2.NotAfter.ToString("yyyy-MM-dd"),
                Store              = "MY (via TLS)",
                IsSelfSigned       = cert2.Subject == cert2.Issuer,
                SubjectAlternativeNames = sans,
            };
        }
        catch { return null; }
    }

    // The account snapshot returned below is the GmsaInfo record declared in MainForm.NestedControls.cs.

    private static string EscapeLdapFilterValue(string value)
    {
        // Replaces backslash, asterisk, parentheses and NUL with a backslash and two hex digits,
        // so "svc*(x)" becomes "svc\2a\28x\29". Because this is a single pass, backslashes the
        // method inserts are never escaped again.
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (char ch in value)
        {
            switch (ch)
            {
                case '\\': sb.Append(@"\5c"); break;
                case '*':  sb.Append(@"\2a"); break;
                case '(':  sb.Append(@"\28"); break;
                case ')':  sb.Append(@"\29"); break;
                case '\0': sb.Append(@"\00"); break;
                default:   sb.Append(ch);     break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Looks up one account by sAMAccountName in the current domain. It returns a GmsaInfo snapshot
    /// of its managed-password, delegation, password and logon attributes.
    /// </summary>
    private static GmsaInfo QueryGmsaInfo(string accountName)
    {
        // Only the part after the first backslash is searched, so "DOMAIN\web$" becomes "web$". A
        // name without a backslash is used as given.
        string samAccountName = accountName.Contains('\\')
            ? accountName[(accountName.IndexOf('\\') + 1)..]
            : accountName;
        samAccountName = samAccountName.Trim();

        // Empty names and names starting with "NT " return null instead of a record, so callers
        // must check for null.
        if (string.IsNullOrEmpty(samAccountName) ||
            samAccountName.StartsWith("NT ", StringComparison.OrdinalIgnoreCase))
            return null!;

        // A trailing '$' alone marks the account as group managed. It also decides whether
        // msDS-GroupMSAMembership is decoded below.
        bool isGmsa = samAccountName.EndsWith('$');

        try
        {
            using var root = new System.DirectoryServices.DirectoryEntry("LDAP://RootDSE");
            // RootDSE supplies the default naming context, the domain root where the search
            // starts.
            string domainNc = root.Properties["defaultNamingContext"].Value?.ToString() ?? "";

            using var entry = new System.DirectoryServices.DirectoryEntry("LDAP://" + domainNc);
            // The filter matches sAMAccountName exactly, with the value escaped, and SizeLimit 1
            // with FindOne keeps at most one hit. Only the listed attributes are fetched.
            using var searcher = new System.DirectoryServices.DirectorySearcher(entry)
            {
                Filter = $"(sAMAccountName={EscapeLdapFilterValue(samAccountName)})",
                SizeLimit = 1,
                PropertiesToLoad =
                {
                    "sAMAccountName", "distinguishedName", "description",
                    "servicePrincipalName", "msDS-ManagedPasswordInterval",
                    "msDS-GroupMSAMembership",
                    "msDS-AllowedToDelegateTo",
                    "memberOf",
                    "userAccountControl",
                    "managedBy",
                    "pwdLastSet",
                    "accountExpires",
                    "userPrincipalName",
                    "objectSid",
                    "homeDirectory",
                    "scriptPath",
                    "lastLogonTimestamp",
                    "badPwdCount",
                    "lockoutTime",
                }
            };
            var result = searcher.FindOne();
            if (result == null)
            {
                // A missing account still yields a record: interval -1, empty lists, and a
                // QueryError saying it was not found.
                return new GmsaInfo(samAccountName, "", "", -1, [], [],
                    [], [],
                    false, "", isGmsa, "Account not found in Active Directory.",
                    "", false, "", "", "", "", "", "", 0, false, 0);
            }

            // Single-valued string attributes all follow this pattern: take the first value, or ""
            // when the attribute is absent or null.
            string dn = result.Properties["distinguishedName"].Count > 0
                ? result.Properties["distinguishedName"][0]?.ToString() ?? ""
                : "";
            string description = result.Properties["description"].Count > 0
                ? result.Properties["description"][0]?.ToString() ?? ""
                : "";

            // The value stays -1 when msDS-ManagedPasswordInterval is missing, which keeps
            // "absent" apart from any stored interval.
            int pwdInterval = -1;
            if (result.Properties["msDS-ManagedPasswordInterval"].Count > 0)
                pwdInterval = Convert.ToInt32(result.Properties["msDS-ManagedPasswordInterval"][0]);

            int uac = 0;
            if (result.Properties["userAccountControl"].Count > 0)
                uac = Convert.ToInt32(result.Properties["userAccountControl"][0]);
            // Bit 0x2 of userAccountControl is the account-disabled flag and is returned as
            // IsDisabled. Bit 0x10000 marks a password that never expires. Since uac defaults to
            // 0, both read false when the attribute is missing.
            bool isSmsa = (uac & 0x00000002) != 0;
            bool passwordNeverExpires = (uac & 0x00010000) != 0;

            string? managedBy = result.Properties["managedBy"].Count > 0
                ? result.Properties["managedBy"][0]?.ToString()
                : null;

            // servicePrincipalName
            var spns = new List<string>();
            // Multi-valued attributes are copied value by value, skipping null or empty entries.
            foreach (var spn in result.Properties["servicePrincipalName"])
            {
                var s = spn?.ToString();
                if (!string.IsNullOrEmpty(s)) spns.Add(s);
            }

            // msDS-GroupMSAMembership — decode binary SD to get allowed principals (gMSA only)
            var allowed = new List<string>();
            // This attribute holds a binary security descriptor whose DACL lists the principals
            // allowed to retrieve the managed password.
            if (isGmsa && result.Properties["msDS-GroupMSAMembership"].Count > 0)
            {
                try
                {
                    byte[] sdBytes = (byte[])result.Properties["msDS-GroupMSAMembership"][0];
                    // Parsing starts at offset 0. A malformed blob throws here, and the
                    // best-effort catch leaves the list empty.
                    var sd = new System.Security.AccessControl.RawSecurityDescriptor(sdBytes, 0);
                    if (sd.DiscretionaryAcl != null)
                    {
                        foreach (var ace in sd.DiscretionaryAcl)
                        {
                            // Only CommonAce entries contribute principals; other ACE types are
                            // skipped.
                            if (ace is System.Security.AccessControl.CommonAce ca)
                            {
                                try
                                {
                                    // Each SID is translated to a DOMAIN\name account. When
                                    // translation fails, the raw SID string is listed instead, so
                                    // one unresolvable SID does not drop the rest.
                                    var ntAccount = ca.SecurityIdentifier
                                        .Translate(typeof(System.Security.Principal.NTAccount));
                                    allowed.Add(ntAccount.Value);
                                }
                                catch
                                {
                                    allowed.Add(ca.SecurityIdentifier.Value);
                                }
                            }
                        }
                    }
                }
                catch { /* best effort */ }
            }

            string passwordLastSet = "";
            if (result.Properties["pwdLastSet"].Count > 0)
            {
                long pwFileTime = Convert.ToInt64(result.Properties["pwdLastSet"][0]);
                // pwdLastSet is a FILETIME. A value of 0 means the password must change at next
                // logon; any other value is shown in local time as yyyy-MM-dd HH:mm:ss.
                passwordLastSet = pwFileTime == 0
                    ? "(must change at next logon)"
                    : DateTime.FromFileTime(pwFileTime).ToString("yyyy-MM-dd HH:mm:ss");
            }

            string accountExpires = "";
            if (result.Properties["accountExpires"].Count > 0)
            {
                long expFileTime = Convert.ToInt64(result.Properties["accountExpires"][0]);
                // A value of 0 or the maximum 64-bit value means the account never expires. Any
                // other FILETIME becomes a local timestamp.
                accountExpires = expFileTime == 0 || expFileTime == long.MaxValue || expFileTime == 0x7FFFFFFFFFFFFFFF
                    ? "Never"
                    : DateTime.FromFileTime(expFileTime).ToString("yyyy-MM-dd HH:mm:ss");
            }

            string userPrincipalName = result.Properties["userPrincipalName"].Count > 0
                ? result.Properties["userPrincipalName"][0]?.ToString() ?? ""
                : "";

            string homeDirectory = result.Properties["homeDirectory"].Count > 0
                ? result.Properties["homeDirectory"][0]?.ToString() ?? ""
                : "";

            string scriptPath = result.Properties["scriptPath"].Count > 0
                ? result.Properties["scriptPath"][0]?.ToString() ?? ""
                : "";

            // objectSid is returned as a byte[] in .NET DirectoryServices; decode it to
            // a standard S-1-5-21-... string for presentation.
            string objectSid = "";
            if (result.Properties["objectSid"].Count > 0)
            {
                // The SID arrives as bytes and is rendered in its S-1-… text form. A value that is
                // not a byte array, or that fails to parse, leaves "".
                var rawSid = result.Properties["objectSid"][0] as byte[];
                if (rawSid != null)
                {
                    try
                    {
                        objectSid = new System.Security.Principal.SecurityIdentifier(rawSid, 0).Value;
                    }
                    catch { /* best effort */ }
                }
            }

            string lastLogon = "";
            if (result.Properties["lastLogonTimestamp"].Count > 0)
            {
                long logonFileTime = Convert.ToInt64(result.Properties["lastLogonTimestamp"][0]);
                // lastLogonTimestamp uses the same FILETIME handling, with 0 shown as "(never)".
                lastLogon = logonFileTime == 0
                    ? "(never)"
                    : DateTime.FromFileTime(logonFileTime).ToString("yyyy-MM-dd HH:mm:ss");
            }

            int badPwdCount = result.Properties["badPwdCount"].Count > 0
                ? Convert.ToInt32(result.Properties["badPwdCount"][0])
                : 0;

            bool lockedOut = false;
            if (result.Properties["lockoutTime"].Count > 0)
            {
                long lockoutFileTime = Convert.ToInt64(result.Properties["lockoutTime"][0]);
                // Any non-zero lockoutTime counts as locked out; the time is not compared with a
                // lockout duration.
                lockedOut = lockoutFileTime != 0;
            }

            // memberOf → Distinguished Name list
            var memberOf = new List<string>();
            foreach (var grp in result.Properties["memberOf"])
            {
                var s = grp?.ToString();
                if (!string.IsNullOrEmpty(s)) memberOf.Add(s);
            }

            // msDS-AllowedToDelegateTo
            var allowedDelegations = new List<string>();
            // These are the service names the account may delegate to under constrained
            // delegation.
            foreach (var deleg in result.Properties["msDS-AllowedToDelegateTo"])
            {
                var s = deleg?.ToString();
                if (!string.IsNullOrEmpty(s)) allowedDelegations.Add(s);
            }

            // Named arguments map each decoded value to its record field. QueryError is empty on
            // success, and ManagedBy falls back to "".
            return new GmsaInfo(
                SamAccountName:              samAccountName,
                DistinguishedName:           dn,
                Description:                 description,
                ManagedPasswordInterval:     pwdInterval,
                ServicePrincipalNames:       spns,
                PrincipalsAllowed:           allowed,
                MemberOf:                    memberOf,
                AllowedToDelegateTo:         allowedDelegations,
                IsDisabled:                  isSmsa,
                ManagedBy:                   managedBy ?? "",
                IsGmsa:                      isGmsa,
                QueryError:                  "",
                PasswordLastSet:             passwordLastSet,
                PasswordNeverExpires:        passwordNeverExpires,
                AccountExpires:              accountExpires,
                UserPrincipalName:           userPrincipalName,
                ObjectSid:                   objectSid,
                HomeDirectory:               homeDirectory,
                LogonScript:                 scriptPath,
                LastLogon:                   lastLogon,
                BadPwdCount:                 badPwdCount,
                IsLockedOut:                 lockedOut,
                UserAccountControl:          uac);
        }
        catch (Exception ex)
        {
            // Any exception from binding, searching or converting becomes a record with the
            // exception message as QueryError and the same defaults as the not-found case.
            return new GmsaInfo(samAccountName, "", "", -1, [], [],
                [], [],
                false, "", isGmsa, ex.Message,
                "", false, "", "", "", "", "", "", 0, false, 0);
        }
    }
}
