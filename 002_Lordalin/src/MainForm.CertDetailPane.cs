/*
 * Fills a two-column list with labelled rows that describe one GPO certificate-store registry
 * setting, then pins the detail panel to the right edge of its parent. ShowCertDetail takes one of
 * four paths. A setting with no binary data shows its text fields. Binary data under a CRLs key is
 * parsed as a certificate revocation list using the static Crl helpers. Binary data that loads as
 * a certificate shows its identity, validity, hashes, keys and extensions. Binary data that fails
 * to load shows what the setting text offers. FieldRow and SectionRow append to lstCertFields, so
 * the order of calls is the order of rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class CertDetailPane
    {
        /// <summary>
        /// Clears the list first so rows from the previous selection never mix in; every path ends
        /// by placing and showing pnlCertDetail.
        /// </summary>
        internal void ShowCertDetail(Services.GpoService.GpoPkiSetting setting)
        {
        lstCertFields.Items.Clear();
        string categoryLabel;
        {
            // The path is lower-cased once so each store test ignores case, and the first match
            // wins. A store name must have a backslash on both sides, so
            // "...\Root\Certificates\..." gives the Root label, while a path ending in the store
            // name falls through to setting.Category.
            string lower = setting.KeyPath.ToLowerInvariant();
            if (lower.Contains("\\root\\"))          categoryLabel = "Root  (Trusted Root CAs)";
            else if (lower.Contains("\\authroot\\")) categoryLabel = "AuthRoot  (Trusted Root CAs — auto-update)";
            else if (lower.Contains("\\ca\\"))       categoryLabel = "CA  (Intermediate CAs)";
            else if (lower.Contains("\\trust\\"))    categoryLabel = "Trust  (Enterprise Trust)";
            else if (lower.Contains("\\disallowed\\"))categoryLabel = "Disallowed  (Untrusted Certs)";
            else if (lower.Contains("\\my\\"))       categoryLabel = "My  (Personal)";
            else if (lower.Contains("\\trustedpeople\\")) categoryLabel = "TrustedPeople";
            else                                     categoryLabel = setting.Category;
        }

        // Tested only after the null RawData check, so a CRL key without binary data still gets
        // the plain setting view.
        bool isCrlEntry = setting.KeyPath.Contains("\\CRLs\\",
            StringComparison.OrdinalIgnoreCase);

        // Text-only policy values cannot be decoded, so only the stored strings are listed.
        if (setting.RawData == null)
        {
            // Non-binary policy settings — use Category/Setting/Value
            lblCertDetailTitle.Text = setting.Setting;

            SectionRow("── Setting Details ──");
            FieldRow("Category", setting.Category);
            FieldRow("Setting", setting.Setting);
            FieldRow("Value", setting.Value);
            FieldRow("Scope", setting.Scope);
            FieldRow("Key Path", setting.KeyPath);

            // Docks the panel against the parent's right edge at full height. For example, a
            // 1000-pixel-wide parent and a 320-pixel panel put the left edge at 680. BringToFront
            // keeps sibling controls from covering it.
            var host0 = pnlCertDetail.Parent;
            if (host0 != null)
            {
                pnlCertDetail.SetBounds(host0.ClientSize.Width - pnlCertDetail.Width,
                    0, pnlCertDetail.Width, host0.ClientSize.Height);
                pnlCertDetail.BringToFront();
            }
            pnlCertDetail.Visible = true;
            return;
        }

        if (isCrlEntry)
        {
            // ── CRL entry — display parsed revocation list info ──
            string version = "v1";
            // "?" and the other defaults stay visible for any field not reached before a parse
            // failure, because the catch below keeps what was already read.
            string issuer = "?";
            string thisUpdate = "?";
            string nextUpdate = null;
            string sigAlg = "?";
            int revokedCount = 0;
            DateTimeOffset? nextUpdateDt2 = null;

            try
            {
                // BER rules accept looser encodings than DER. Only the first element of the outer
                // SEQUENCE, the to-be-signed list, is read; the trailing algorithm and signature
                // are ignored.
                var rdr = new System.Formats.Asn1.AsnReader(
                    setting.RawData, System.Formats.Asn1.AsnEncodingRules.BER);
                var outer = rdr.ReadSequence();
                var tbs = outer.ReadSequence();
                // The version INTEGER is optional, so it is read only when an INTEGER comes first.
                // The encoded 1 means v2, and any other n shows as v(n+1). When it is absent, "v1"
                // stands.
                if (tbs.HasData &&
                    tbs.PeekTag() is { TagClass: System.Formats.Asn1.TagClass.Universal,
                                       TagValue: (int)System.Formats.Asn1.UniversalTagNumber.Integer })
                {
                    if (tbs.TryReadInt32(out int v))
                        version = v == 1 ? "v2" : $"v{v + 1}";
                }
                // Only the algorithm OID is taken; any parameters left in sigAlgSeq are not read.
                var sigAlgSeq = tbs.ReadSequence();
                string sigOid = sigAlgSeq.ReadObjectIdentifier();
                sigAlg        = CrlSigAlgFriendly(sigOid);
                issuer        = CrlReadDn(tbs);
                // thisUpdate is mandatory, so it is read without a peek, and its parsed date is
                // discarded.
                thisUpdate    = CrlReadTime(tbs, out _);
                // nextUpdate is optional and is recognised only by a time tag, so a following
                // SEQUENCE or [0] extensions block is left for the next step.
                if (tbs.HasData)
                {
                    var peek = tbs.PeekTag();
                    if (peek.TagClass == System.Formats.Asn1.TagClass.Universal &&
                        (peek.TagValue == (int)System.Formats.Asn1.UniversalTagNumber.UtcTime ||
                         peek.TagValue == (int)System.Formats.Asn1.UniversalTagNumber.GeneralizedTime))
                    {
                        var nextU = DateTimeOffset.MinValue;
                        nextUpdate = CrlReadTime(tbs, out nextU);
                        nextUpdateDt2 = nextU;
                    }
                }
                // The revoked list is optional. Each entry is skipped whole with ReadEncodedValue
                // and only counted. If the list is absent, the count stays 0 and shows as an empty
                // CRL.
                if (tbs.HasData)
                {
                    var peek = tbs.PeekTag();
                    if (peek.TagClass == System.Formats.Asn1.TagClass.Universal &&
                        peek.TagValue == (int)System.Formats.Asn1.UniversalTagNumber.Sequence)
                    {
                        var revokedSeq = tbs.ReadSequence();
                        while (revokedSeq.HasData) { revokedSeq.ReadEncodedValue(); revokedCount++; }
                    }
                }
            }
            catch { }

            // Falls back to a generic title when the issuer was never read ("?") or is too short
            // to be useful.
            lblCertDetailTitle.Text = issuer != null && issuer.Length > 1 && issuer != "?"
                ? $"CRL — {issuer}" : "CRL Entry";

            SectionRow("── CRL Information ──");
            FieldRow("Store", categoryLabel);
            FieldRow("CRL Version", version);
            FieldRow("Issuer", issuer);
            FieldRow("Signature Algorithm", sigAlg);
            SectionRow("── Validity ──");
            FieldRow("This Update", thisUpdate);
            if (nextUpdate is not null)
                FieldRow("Next Update", nextUpdate);

            // The Status row is added only when nextUpdate was decoded; without a next update
            // there is no expiry to judge.
            if (nextUpdateDt2.HasValue && nextUpdateDt2.Value != DateTimeOffset.MinValue)
            {
                var now = DateTimeOffset.UtcNow;
                if (now > nextUpdateDt2.Value)
                {
                    // TotalDays is truncated toward zero, so a list 36 hours past nextUpdate reads
                    // "1 day(s) ago" and one only hours past reads 0.
                    int daysOverdue = (int)(now - nextUpdateDt2.Value).TotalDays;
                    FieldRow("Status", $"EXPIRED  ({daysOverdue} day(s) ago)",
                        System.Drawing.Color.White,
                        System.Drawing.Color.FromArgb(180, 30, 30));
                }
                else
                {
                    int daysLeft = (int)(nextUpdateDt2.Value - now).TotalDays;
                    // Colour bands for the time left: 7 days or less, 8 to 30 days, and more than
                    // 30 days. For example, 10 days left gives the middle colour.
                    var c = daysLeft <= 7  ? System.Drawing.Color.FromArgb(160, 80, 0)
                          : daysLeft <= 30 ? System.Drawing.Color.FromArgb(140, 100,  0)
                          :                  System.Drawing.Color.FromArgb( 20, 110, 20);
                    FieldRow("Status", $"Valid  ({daysLeft} day(s) remaining)", c);
                }
            }

            SectionRow("── Contents ──");
            // "N0" adds group separators in the current culture, for example 1234 becomes "1,234"
            // under en-US.
            FieldRow("Revoked Entries", revokedCount == 0
                ? "0  (empty CRL)"
                : revokedCount.ToString("N0"));
            FieldRow("Data Size", $"{setting.RawData.Length:N0} bytes");

            SectionRow("── GPO Source ──");
            FieldRow("Scope", setting.Scope);
            FieldRow("Key Path", setting.KeyPath);

            var host2 = pnlCertDetail.Parent;
            if (host2 != null)
            {
                pnlCertDetail.SetBounds(host2.ClientSize.Width - pnlCertDetail.Width,
                    0, pnlCertDetail.Width, host2.ClientSize.Height);
                pnlCertDetail.BringToFront();
            }
            pnlCertDetail.Visible = true;
            return;
        }

        // ── Certificate entry ──
        using var cert = TryParseBinaryCertificate(setting.RawData);

        // The using declaration disposes the certificate when the method returns, on every path
        // including this one.
        if (cert == null)
        {
            // Binary could not be parsed — fall back to what we have
            lblCertDetailTitle.Text = setting.Setting;

            SectionRow("── Certificate (partial — binary could not be fully parsed) ──");
            // Drops the six-character "Cert: " prefix and shows the rest upper-cased as the
            // thumbprint.
            if (setting.Setting.StartsWith("Cert: ", StringComparison.OrdinalIgnoreCase))
                FieldRow("Thumbprint (SHA-1)", setting.Setting[6..].ToUpperInvariant());

            // A value starting with "Certificate data" is generic placeholder text, not an
            // identity, so it is left out.
            if (!string.IsNullOrWhiteSpace(setting.Value) &&
                !setting.Value.StartsWith("Certificate data"))
                FieldRow("Identity", setting.Value);

            SectionRow("── GPO Source ──");
            FieldRow("Store", categoryLabel);
            FieldRow("Scope", setting.Scope);
            FieldRow("Key Path", setting.KeyPath);
            FieldRow("Data size", $"{setting.RawData.Length} bytes");

            var host0 = pnlCertDetail.Parent;
            if (host0 != null)
            {
                pnlCertDetail.SetBounds(host0.ClientSize.Width - pnlCertDetail.Width,
                    0, pnlCertDetail.Width, host0.ClientSize.Height);
                pnlCertDetail.BringToFront();
            }
            pnlCertDetail.Visible = true;
            return;
        }

        // Full X509Certificate2 — populate all properties
        try
        {
            // The title is set inside the try so that a throwing property read sends the whole
            // view to the error rows.
            lblCertDetailTitle.Text = cert.GetNameInfo(X509NameType.SimpleName, false);

            SectionRow("── Identity ──");
            FieldRow("Simple Name", cert.GetNameInfo(X509NameType.SimpleName, false));
            FieldRow("Subject", cert.Subject);

            // Subject Alternative Names — extension 2.5.29.17 (SAN).
            var sanExt = cert.Extensions["2.5.29.17"];
            if (sanExt != null)
            {
                // Format(false) decodes the extension to text, which can span several lines; those
                // are joined so they fit one list cell.
                string sanRaw = new System.Security.Cryptography.AsnEncodedData(
                    sanExt.Oid, sanExt.RawData).Format(false);
                string sanOneLine = sanRaw.Replace("\r\n", "  |  ").Replace("\n", "  |  ").Trim();
                FieldRow("SAN", sanOneLine);
            }

            FieldRow("Issuer", cert.Issuer);
            FieldRow("Issuer Simple", cert.GetNameInfo(X509NameType.SimpleName, true));

            SectionRow("── Validity ──");
            FieldRow("Valid From", cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            FieldRow("Valid To", cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss zzz"));

            // NotBefore and NotAfter are in local time, so they are compared with local
            // DateTime.Now and not UtcNow.
            var now = DateTime.Now;
            if (now > cert.NotAfter)
            {
                int ago = (int)(now - cert.NotAfter).TotalDays;
                FieldRow("Status", $"EXPIRED  ({ago} day(s) ago)",
                    System.Drawing.Color.White,
                    System.Drawing.Color.FromArgb(180, 30, 30));
            }
            else if (now < cert.NotBefore)
            {
                FieldRow("Status", "Not yet valid",
                    System.Drawing.Color.FromArgb(160, 80, 0));
            }
            else
            {
                // Certificates use wider warning bands than CRLs: 30 days or less, 31 to 90 days,
                // and more than 90 days, truncated to whole days.
                int daysLeft = (int)(cert.NotAfter - now).TotalDays;
                var c = daysLeft <= 30 ? System.Drawing.Color.FromArgb(160, 80, 0)
                      : daysLeft <= 90 ? System.Drawing.Color.FromArgb(140, 100,  0)
                      :                  System.Drawing.Color.FromArgb(20, 110,  20);
                FieldRow("Status", $"Valid  ({daysLeft} day(s) remaining)", c);
            }

            SectionRow("── Identifiers ──");
            FieldRow("Thumbprint (SHA-1)", cert.Thumbprint);
            {
                // Hashes the full DER encoding, the same input as the SHA-1 Thumbprint. The dashes
                // from BitConverter are removed to give plain upper-case hex.
                var sha256Hex = System.BitConverter.ToString(System.Security.Cryptography.SHA256.HashData(cert.RawData)).Replace("-", "").ToUpperInvariant();
                FieldRow("Thumbprint (SHA-256)", sha256Hex);
            }
            FieldRow("Serial Number", cert.SerialNumber);
            FieldRow("Version", $"X.509 v{cert.Version}");

            SectionRow("── Cryptography ──");
            // Falls back from the friendly name to the dotted OID, then to "?".
            FieldRow("Key Algorithm", cert.PublicKey.Oid.FriendlyName ?? cert.PublicKey.Oid.Value ?? "?");
            // Loading PublicKey.Key can throw for key types the platform cannot load. The empty
            // catch then drops only the Key Size row and not the rest of the view.
            try
            {
                if (cert.PublicKey.Key?.KeySize is int ks && ks > 0)
                    FieldRow("Key Size", $"{ks} bits");
            }
            catch { }
            FieldRow("Signature Algorithm", cert.SignatureAlgorithm.FriendlyName
                ?? cert.SignatureAlgorithm.Value ?? "?");

            SectionRow("── Extensions ──");
            // The type test skips the row when the extension is absent or not decoded as key
            // usage; "(none)" covers an extension with no bits set.
            if (cert.Extensions["2.5.29.15"] is X509KeyUsageExtension ku)
            {
                var kuFlags = ku.KeyUsages;
                var parts = new List<string>();
                if (kuFlags.HasFlag(X509KeyUsageFlags.DigitalSignature)) parts.Add("Digital Signature");
                if (kuFlags.HasFlag(X509KeyUsageFlags.NonRepudiation)) parts.Add("Non-Repudiation");
                if (kuFlags.HasFlag(X509KeyUsageFlags.KeyEncipherment)) parts.Add("Key Encipherment");
                if (kuFlags.HasFlag(X509KeyUsageFlags.DataEncipherment)) parts.Add("Data Encipherment");
                if (kuFlags.HasFlag(X509KeyUsageFlags.KeyAgreement)) parts.Add("Key Agreement");
                if (kuFlags.HasFlag(X509KeyUsageFlags.KeyCertSign)) parts.Add("Certificate Signing");
                if (kuFlags.HasFlag(X509KeyUsageFlags.CrlSign)) parts.Add("CRL Signing");
                if (kuFlags.HasFlag(X509KeyUsageFlags.EncipherOnly)) parts.Add("Encipher Only");
                if (kuFlags.HasFlag(X509KeyUsageFlags.DecipherOnly)) parts.Add("Decipher Only");
                FieldRow("Key Usage", parts.Count > 0 ? string.Join(", ", parts) : "(none)");
            }

            if (cert.Extensions["2.5.29.37"] is X509EnhancedKeyUsageExtension ekuExt)
            {
                // Shows each purpose by friendly name, or by dotted OID when no name is known.
                var names = ekuExt.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()
                    .Select(o => string.IsNullOrEmpty(o.FriendlyName) ? o.Value ?? "?" : o.FriendlyName);
                FieldRow("Enhanced Key Usage", string.Join(", ", names));
            }

            if (cert.Extensions["2.5.29.19"] is X509BasicConstraintsExtension bc)
            {
                FieldRow("Is CA", bc.CertificateAuthority ? "Yes" : "No");
                // A path length is shown only for a CA certificate that carries the constraint.
                if (bc.CertificateAuthority && bc.HasPathLengthConstraint)
                    FieldRow("Path Length Constraint", bc.PathLengthConstraint == 0
                        ? "0  (cannot issue further intermediates)"
                        : bc.PathLengthConstraint.ToString());
            }

            if (cert.Extensions["2.5.29.14"] is X509SubjectKeyIdentifierExtension sky)
                FieldRow("Subject Key Identifier", sky.SubjectKeyIdentifier ?? "");
            // AuthorityKeyIdentifierOf parses the raw extension itself. An identifier made only of
            // issuer and serial yields an empty string, so the row is omitted.
            if (cert.Extensions["2.5.29.35"] is X509Extension aky)
            {
                var ki = AuthorityKeyIdentifierOf(aky.RawData);
                string akiStr = ki.HasValue ? Convert.ToHexString(ki.Value.Span) : "";
                if (!string.IsNullOrEmpty(akiStr))
                    FieldRow("Authority Key Identifier", akiStr);
            }

            // CDP — 2.5.29.31 (CRLDistributionPoints)
            var cdpExt = cert.Extensions["2.5.29.31"];
            if (cdpExt is not null)
            {
                var cdpRaw = new System.Security.Cryptography.AsnEncodedData(
                    cdpExt.Oid, cdpExt.RawData).Format(false);
                // Keeps the text after the four-character "URL=" prefix on each matching line. If
                // no line matches, the whole formatted text is shown joined on one line instead.
                var cdpLines = cdpRaw.Split(new[] { '\n', '\r' },
                    StringSplitOptions.RemoveEmptyEntries);
                var cdpUrls = cdpLines
                    .Where(l => l.TrimStart().StartsWith("URL=",
                        StringComparison.OrdinalIgnoreCase))
                    .Select(l => { var t = l.Trim(); return t[4..]; });
                string cdpValue = string.Join("  |  ", cdpUrls);
                if (string.IsNullOrWhiteSpace(cdpValue))
                    cdpValue = cdpRaw.Replace("\r\n", "  |  ").Replace("\n", "  |  ").Trim();
                FieldRow("CDP (CRL Distribution Points)", cdpValue);
            }

            // AIA — 1.3.6.1.5.5.7.1.1 (AuthorityInformationAccess)
            var aiaExt = cert.Extensions["1.3.6.1.5.5.7.1.1"];
            if (aiaExt is not null)
            {
                var aiaRaw = new System.Security.Cryptography.AsnEncodedData(
                    aiaExt.Oid, aiaExt.RawData).Format(false);
                var aiaLines = aiaRaw.Split(new[] { '\n', '\r' },
                    StringSplitOptions.RemoveEmptyEntries);
                // Access descriptions are kept as formatted, one per non-blank line, with no URL
                // filtering.
                FieldRow("AIA (Authority Info Access)", string.Join("  |  ",
                    aiaLines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim())));
            }

            SectionRow("── GPO Source ──");
            FieldRow("Store", categoryLabel);
            FieldRow("Scope", setting.Scope);
            FieldRow("Key Path", setting.KeyPath);
        }
        catch (Exception ex)
        {
            // Rows added before the failure are discarded, so the error view starts from an empty
            // list.
            lstCertFields.Items.Clear();
            SectionRow("── Certificate (property read error) ──");
            FieldRow("Error", ex.Message);
            FieldRow("Store", categoryLabel);
            FieldRow("Scope", setting.Scope);
            FieldRow("Key Path", setting.KeyPath);
            if (setting.Setting.StartsWith("Cert: ", StringComparison.OrdinalIgnoreCase))
                FieldRow("Thumbprint", setting.Setting[6..].ToUpperInvariant());
        }

            // Runs after both the try and the catch, so the panel appears whether or not the
            // certificate properties could be read.
            var host = pnlCertDetail.Parent;
            if (host != null)
            {
                pnlCertDetail.SetBounds(
                    host.ClientSize.Width - pnlCertDetail.Width,
                    0,
                    pnlCertDetail.Width,
                    host.ClientSize.Height);
                pnlCertDetail.BringToFront();
            }
            pnlCertDetail.Visible = true;
        }

        /// <summary>
        /// Appends one row to lstCertFields. When no colour is given, the list's default colours
        /// stay in place.
        /// </summary>
        internal void FieldRow(string field, string value,
        System.Drawing.Color? fgColor = null, System.Drawing.Color? bgColor = null)
        {
        var item = new ListViewItem(field);
        item.SubItems.Add(value);
        if (fgColor.HasValue) item.ForeColor = fgColor.Value;
        if (bgColor.HasValue) item.BackColor = bgColor.Value;
        lstCertFields.Items.Add(item);
        }

        /// <summary>
        /// Section headings use an empty value column and fixed blue-on-pale styling, with a new
        /// bold font for each row.
        /// </summary>
        internal void SectionRow(string title)
        {
        var item = new ListViewItem(title);
        item.SubItems.Add("");
        item.ForeColor = System.Drawing.Color.FromArgb(40, 80, 160);
        item.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        item.BackColor = System.Drawing.Color.FromArgb(235, 240, 252);
        lstCertFields.Items.Add(item);
        }
    }
}

public partial class MainForm
{
    /// <summary>The keyIdentifier [0] of an Authority Key Identifier extension; null when absent or unreadable.</summary>
    private static ReadOnlyMemory<byte>? AuthorityKeyIdentifierOf(byte[] raw)
    {
        // Only AsnContentException is caught. Any other exception from the reader passes to the
        // caller, where ShowCertDetail's catch turns it into the error view.
        try
        {
            var seq = new System.Formats.Asn1.AsnReader(raw, System.Formats.Asn1.AsnEncodingRules.DER).ReadSequence();
            var tag0 = new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 0);
            // keyIdentifier is the optional first field of the SEQUENCE, so only the first tag is
            // checked. Its [0] tag is implicit, which is why ReadOctetString is given tag0.
            if (seq.HasData && seq.PeekTag().HasSameClassAndValue(tag0))
                return seq.ReadOctetString(tag0);
        }
        catch (System.Formats.Asn1.AsnContentException) { }
        // Returned both when the first field is not [0] and when the data is malformed.
        return null;
    }

    /// <summary>Signature algorithm OIDs of a CRL by name; an unlisted one is shown as its OID.</summary>
    private static string CrlSigAlgFriendly(string oid) => oid switch
    {
        "1.2.840.113549.1.1.5"  => "SHA1 with RSA",
        "1.2.840.113549.1.1.11" => "SHA-256 with RSA",
        "1.2.840.113549.1.1.12" => "SHA-384 with RSA",
        "1.2.840.113549.1.1.13" => "SHA-512 with RSA",
        "1.2.840.10045.4.3.2"   => "SHA-256 with ECDSA",
        "1.2.840.10045.4.3.3"   => "SHA-384 with ECDSA",
        _ => oid
    };

    /// <summary>Reads an encoded Name (the CRL issuer) as its distinguished-name text.</summary>
    private static string CrlReadDn(System.Formats.Asn1.AsnReader reader) =>
        new X500DistinguishedName(reader.ReadEncodedValue().ToArray()).Name;

    /// <summary>
    /// Reads a UtcTime or GeneralizedTime and returns it as local "yyyy-MM-dd HH:mm:ss"; any other
    /// value is skipped, giving "" and DateTimeOffset.MinValue.
    /// </summary>
    private static string CrlReadTime(System.Formats.Asn1.AsnReader reader, out DateTimeOffset value)
    {
        // Peeks without reading so the tag can decide which time decoder to use.
        var tag = reader.PeekTag();
        if (tag.HasSameClassAndValue(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.UniversalTagNumber.UtcTime)))
            value = reader.ReadUtcTime();
        else if (tag.HasSameClassAndValue(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.UniversalTagNumber.GeneralizedTime)))
            value = reader.ReadGeneralizedTime();
        else
        {
            // An unexpected element is still consumed so that the reader moves past it for the
            // caller's next read.
            reader.ReadEncodedValue();
            value = DateTimeOffset.MinValue;
            return "";
        }
        return value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }
}
