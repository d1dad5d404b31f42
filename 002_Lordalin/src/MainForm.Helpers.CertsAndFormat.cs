/*
 * Turns raw Windows data into display text and tree and list pieces for the main form. Event log
 * records become label/value rows. Length-prefixed binary blobs are scanned for an embedded
 * payload, which LoadCertificate tries as an X.509 certificate before falling back to the whole
 * buffer. AsnReader helpers decode distinguished names, directory strings and validity times, and
 * small formatters shape byte counts, registry values, UNC paths, sheet names and severity
 * colours. Every method is static and keeps no state between calls. Tree nodes are built with
 * "Label:  value" text, which GetBareValue later splits back apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Collects header properties first and payload items last, in a fixed order. AddField
        /// drops null or blank values, so an absent property produces no row rather than an empty
        /// one. Property reads that can throw are wrapped one by one, so a single failure costs
        /// only its own row.
        /// </summary>
        internal static List<(string Label, string Value)> GetEventRecordFields(EventRecord rec)
        {
            var f = new List<(string Label, string Value)>();
            AddField("Event Record ID", rec.RecordId?.ToString(), f);
            // The "B" format writes the GUID in braces, e.g.
            // {00000000-0000-0000-0000-000000000000}.
            AddField("Activity ID", rec.ActivityId?.ToString("B"), f);
            AddField("Related Activity", rec.RelatedActivityId?.ToString("B"), f);
            AddField("Process ID", rec.ProcessId?.ToString(), f);
            AddField("Thread ID", rec.ThreadId?.ToString(), f);
            try { AddField("User", rec.UserId?.Value, f); } catch { }

            // Special handling for Task
            string? taskName = null;
            // If the display-name lookup throws or yields null, the numeric Task value is shown
            // instead.
            try { taskName = rec.TaskDisplayName; } catch { }
            AddField("Task", taskName ?? rec.Task?.ToString(), f);

            // Special handling for Opcode
            string? opcodeName = null;
            try { opcodeName = rec.OpcodeDisplayName; } catch { }
            AddField("Opcode", opcodeName ?? rec.Opcode?.ToString(), f);

            // Joined keyword display names are preferred. When they are null, blank or throw, the
            // raw mask is shown as 16 hex digits, e.g. 1 becomes "0x0000000000000001".
            try
            {
                if (rec.KeywordsDisplayNames != null)
                {
                    string kw = string.Join(", ", rec.KeywordsDisplayNames);
                    if (!string.IsNullOrWhiteSpace(kw)) AddField("Keywords", kw, f);
                    else if (rec.Keywords.HasValue) AddField("Keywords", $"0x{rec.Keywords.Value:X16}", f);
                }
                else if (rec.Keywords.HasValue)
                {
                    AddField("Keywords", $"0x{rec.Keywords.Value:X16}", f);
                }
            }
            catch
            {
                if (rec.Keywords.HasValue) AddField("Keywords", $"0x{rec.Keywords.Value:X16}", f);
            }

            AddField("Version", rec.Version?.ToString(), f);
            AddField("Qualifiers", rec.Qualifiers?.ToString(), f);
            AddField("Channel", rec.LogName, f);
            AddField("Machine", rec.MachineName, f);

            // Extract all <Data> and <UserData> payloads
            try
            {
                // The rendered event XML is the only source for payload rows, so a record whose
                // XML cannot be produced or parsed keeps just its header rows.
                string xml = rec.ToXml();
                if (!string.IsNullOrWhiteSpace(xml))
                {
                    var doc = System.Xml.Linq.XDocument.Parse(xml);
                    // Element lookups must carry the root's namespace; a bare "Data" name would
                    // not match elements in the event schema namespace.
                    var ns = doc.Root?.Name.Namespace ?? System.Xml.Linq.XNamespace.None;

                    // EventData
                    int dataIdx = 0;
                    // Data elements are found at any depth. Unnamed ones get a positional label,
                    // and dataIdx counts every element, including skipped blank ones. So with
                    // three unnamed items where the second is blank, the rows are Data[0] and
                    // Data[2].
                    foreach (var d in doc.Descendants(ns + "Data"))
                    {
                        string name = d.Attribute("Name")?.Value ?? $"Data[{dataIdx}]";
                        string value = d.Value;
                        if (!string.IsNullOrWhiteSpace(value))
                            f.Add(($"Data: {name}", value));
                        dataIdx++;
                    }

                    // UserData
                    var ud = doc.Descendants(ns + "UserData").FirstOrDefault();
                    // Only the first UserData block is read. Its nested containers are flattened
                    // to leaf elements with non-blank text, each labelled by its local name
                    // without namespace, and repeated names give repeated labels.
                    if (ud != null)
                    {
                        foreach (var leaf in ud.Descendants().Where(e => !e.HasElements && !string.IsNullOrWhiteSpace(e.Value)))
                            f.Add(($"Data: {leaf.Name.LocalName}", leaf.Value));
                    }
                }
            }
            catch { }

            return f;
        }

        /// <summary>
        /// Central filter for every header row: null, empty or whitespace-only values are never
        /// added.
        /// </summary>
        private static void AddField(string label, string? value, List<(string, string)> list)
        {
            if (!string.IsNullOrWhiteSpace(value)) list.Add((label, value));
        }

        /// <summary>
        /// Returns DistinguishedName when it is non-empty; otherwise returns Name as is, which may
        /// itself be empty.
        /// </summary>
        internal static string GetAdsiCn(LdapService.PkiAddsObject o)
        {
            if (!string.IsNullOrEmpty(o.DistinguishedName))
                return o.DistinguishedName;

            return o.Name;
        }

        /// <summary>
        /// Builds one line per item with columns separated by tabs. Skip(1) drops SubItems[0],
        /// which in a ListView is the item's own first-column text. An empty sequence gives an
        /// empty string.
        /// </summary>
        internal static string BuildTsv(IEnumerable<ListViewItem> items)
        {

            return string.Join(Environment.NewLine,
                items.Select(i => string.Join("\t",
                    i.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text))));
        }

        /// <summary>
        /// Walks a chain of records, each with a 12-byte header: a type in bytes 0–3, bytes 4–7
        /// unread, and a size in bytes 8–11, followed by that many payload bytes. Example: a header
        /// of type 0x10 and size 4 at 0 moves the offset to 16; a header of type 0x20 and size 100
        /// at 16 then returns bytes 28 to 127. Returns null when no type-0x20 record fits.
        /// </summary>
        internal static byte[] ExtractNdrPayload(byte[] data)
        {
            try
            {
                int offset = 0;
                // A full 12-byte header must remain before it is read, so BitConverter never reads
                // past the end.
                while (offset + 12 <= data.Length)
                {
                    uint blobType = BitConverter.ToUInt32(data, offset);
                    int blobSize = (int)BitConverter.ToUInt32(data, offset + 8);
                    offset += 12;
                    if (blobType == 0x20 && offset + blobSize <= data.Length)
                        return data.Skip(offset).Take(blobSize).ToArray();
                    // A zero size or a size running past the buffer means later headers cannot be
                    // located, so the scan stops there.
                    if (blobSize <= 0 || offset + blobSize > data.Length) break;
                    offset += blobSize;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries the extracted payload first and the whole buffer second. Each candidate must pass
        /// IsValidCertificate, and rejected ones are disposed at once. The caller owns and must
        /// dispose the returned certificate; null means neither attempt produced one.
        /// </summary>
        internal static X509Certificate2 LoadCertificate(byte[] rawData)
        {
            try
            {
                byte[] derBytes = ExtractNdrPayload(rawData);
                if (derBytes != null)
                {
                    var certNdr = new X509Certificate2(derBytes);
                    if (IsValidCertificate(certNdr)) return certNdr;
                    certNdr.Dispose();
                }
            }
            catch { }

            try
            {
                var certStd = new X509Certificate2(rawData);
                if (IsValidCertificate(certStd)) return certStd;
                certStd.Dispose();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A minimal check: more than 10 bytes of encoded data and a non-null Subject. Any
        /// exception while reading them counts as invalid.
        /// </summary>
        internal static bool IsValidCertificate(X509Certificate2 c)
        {
            try { return c.RawData.Length > 10 && c.Subject != null; } catch { return false; }
        }

        /// <summary>
        /// Maps common signature-algorithm OIDs to readable names; any other OID is returned
        /// unchanged, e.g. "1.2.3" stays "1.2.3".
        /// </summary>
        internal static string FriendlyOidName(string oid) => oid switch
        {
            "1.2.840.113549.1.1.5" => "SHA1 with RSA",
            "1.2.840.113549.1.1.11" => "SHA256 with RSA",
            "1.2.840.113549.1.1.12" => "SHA384 with RSA",
            "1.2.840.113549.1.1.13" => "SHA512 with RSA",
            "1.2.840.10045.4.3.2" => "SHA256 with ECDSA",
            "1.2.840.10045.4.3.3" => "SHA384 with ECDSA",
            "1.2.840.10045.4.3.4" => "SHA512 with ECDSA",
            _ => oid
        };

        /// <summary>
        /// Returns "" on an empty reader. The six listed string types are decoded and consumed.
        /// Other tags yield "?" and leave the value unread. On a decoding error the catch skips the
        /// value with ReadEncodedValue, so the reader still moves past it.
        /// </summary>
        internal static string ReadDerStringValue(AsnReader r)
        {
            if (!r.HasData) return "";
            try
            {
                Asn1Tag tag = r.PeekTag();
                return tag.TagValue switch
                {
                    (int)UniversalTagNumber.UTF8String => r.ReadCharacterString(UniversalTagNumber.UTF8String),
                    (int)UniversalTagNumber.PrintableString => r.ReadCharacterString(UniversalTagNumber.PrintableString),
                    (int)UniversalTagNumber.IA5String => r.ReadCharacterString(UniversalTagNumber.IA5String),
                    (int)UniversalTagNumber.BMPString => r.ReadCharacterString(UniversalTagNumber.BMPString),
                    (int)UniversalTagNumber.T61String => r.ReadCharacterString(UniversalTagNumber.T61String),
                    (int)UniversalTagNumber.ISO646String => r.ReadCharacterString(UniversalTagNumber.ISO646String),
                    _ => "?"
                };
            }
            catch
            {
                r.ReadEncodedValue();
                return "?";
            }
        }

        /// <summary>
        /// Reads an X.509 Name: a SEQUENCE of SETs, each holding type-and-value SEQUENCEs. Known
        /// OIDs get short labels and others keep their dotted form. Multi-valued entries become
        /// separate parts. A failing attribute is skipped, and an outer failure keeps the parts
        /// already read.
        /// </summary>
        internal static string ParseDerDn(AsnReader r)
        {
            // Lookups are ordinal, so a dotted OID must match exactly.
            var names = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["2.5.4.3"] = "CN", ["2.5.4.6"] = "C", ["2.5.4.7"] = "L", ["2.5.4.8"] = "ST",
                ["2.5.4.10"] = "O", ["2.5.4.11"] = "OU", ["1.2.840.113549.1.9.1"] = "E",
                ["2.5.4.5"] = "SERIALNUMBER"
            };
            var parts = new List<string>();
            try
            {
                var seq = r.ReadSequence();
                while (seq.HasData)
                {
                    AsnReader rdn = seq.ReadSetOf();
                    while (rdn.HasData)
                    {
                        try
                        {
                            var atv = rdn.ReadSequence();
                            string oid = atv.ReadObjectIdentifier();
                            string label = names.TryGetValue(oid, out var nm) ? nm : oid;
                            string value = ReadDerStringValue(atv);
                            parts.Add(label + "=" + value);
                        }
                        catch { rdn.ReadEncodedValue(); }
                    }
                }
            }
            catch { }
            // Reversing puts the last-encoded, most specific part first: C=US, O=Org, CN=Root
            // encoded in that order displays as "CN=Root, O=Org, C=US".
            parts.Reverse();
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Accepts the two validity time encodings, UTCTime and GeneralizedTime. Any other tag is
        /// consumed, dto is set to MinValue and "?" is returned.
        /// </summary>
        internal static string ReadDerTime(AsnReader r, out DateTimeOffset dto)
        {
            Asn1Tag tag = r.PeekTag();
            if (tag.TagValue == (int)UniversalTagNumber.UtcTime) dto = r.ReadUtcTime();
            else if (tag.TagValue == (int)UniversalTagNumber.GeneralizedTime) dto = r.ReadGeneralizedTime();
            else { r.ReadEncodedValue(); dto = DateTimeOffset.MinValue; return "?"; }
            // Converts to this machine's local zone and formats it as year-month-day
            // hour:minute:second followed by the offset, such as +01:00.
            return dto.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");
        }

        /// <summary>
        /// Case-insensitive substring test that matches anywhere in the text, so "Local" matches
        /// through its "ca" letters. A category name passed here must not be null.
        /// </summary>
        internal static bool IsPkiCategory(string cat) =>
    cat.Contains("CA", StringComparison.OrdinalIgnoreCase) ||
    cat.Contains("Cert", StringComparison.OrdinalIgnoreCase) ||
    cat.Contains("Trust", StringComparison.OrdinalIgnoreCase) ||
    cat.Contains("Disallowed", StringComparison.OrdinalIgnoreCase);


        /// <summary>
        /// Returns the trimmed text after the first "CN=" up to the next comma, e.g. "CN=Web01,
        /// OU=Servers" gives "Web01". The match is case-sensitive, and input without CN= is
        /// returned whole.
        /// </summary>
        internal static string ShortDn(string dn)
        {
            var m = System.Text.RegularExpressions.Regex.Match(dn, @"CN=([^,]+)");
            return m.Success ? m.Groups[1].Value.Trim() : dn;
        }

        /// <summary>
        /// Replaces each of the seven listed characters with '_' and then cuts the name to 31
        /// characters, e.g. "CA:Issued/2" becomes "CA_Issued_2". Replacement keeps the length, so
        /// the cut applies to the sanitised text.
        /// </summary>
        internal static string SanitizeSheetName(string name)
        {
            foreach (char c in new[] { '/', '\\', '*', '?', '[', ']', ':' })
                name = name.Replace(c, '_');
            return name.Length > 31 ? name[..31] : name;
        }

        /// <summary>
        /// Every button is 240 by 30 at y = 9; only the caller's x varies. The caller must add the
        /// button to a container and owns the new Font with it.
        /// </summary>
        internal static Button SidebarButton(string text, Color back, int x)
        {
            var b = new Button
            {
                Text = text,
                Width = 240,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Location = new Point(x, 9),
                TextAlign = ContentAlignment.MiddleCenter
            };
            return b;
        }

        internal static string GetBareValue(string nodeText)
        {
            // Node text is "Label:  value" — return just the value portion
            var colon = nodeText.IndexOf(":  ", StringComparison.Ordinal);
            // The +3 skips the colon and two spaces. TrimStart removes the extra padding used by
            // aligned labels, so "Windows:   Enabled" yields "Enabled". Text without the separator
            // is returned unchanged.
            return colon >= 0 ? nodeText[(colon + 3)..].TrimStart() : nodeText;
        }

        /// <summary>
        /// Uses 1024-based units with at most one decimal, e.g. 1536 gives "1.5 KB" and 1048576
        /// gives "1 MB". Negative values fall into the first arm, and anything of 1 MiB or more
        /// stays in MB however large it is.
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            return bytes switch
            {
                < 1024 => $"{bytes} B",
                < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
                _ => $"{bytes / (1024.0 * 1024):0.#} MB"
            };
        }

        /// <summary>
        /// Matches severity text exactly and case-sensitively; any other string gets the neutral
        /// grey.
        /// </summary>
        internal static Color SeverityBackColor(string sev) => sev switch
        {
            "Critical"       => Color.FromArgb(180,  20,  20),
            "High"           => Color.FromArgb(200,  90,   0),
            "Moderate"       => Color.FromArgb(170, 130,   0),
            "Low"            => Color.FromArgb( 44, 100, 200),
            "Informational"  => Color.FromArgb(110, 110, 130),
            "Risk Accepted"  => Color.FromArgb( 90,  50, 160),
            _                => Color.FromArgb(160, 160, 160)
        };

        /// <summary>
        /// The 9999 height bound leaves the height effectively unlimited, so only the width forces
        /// wrapping. WordBreak with TextBoxControl wraps as a multiline text box would, and the
        /// result is the pixel height.
        /// </summary>
        internal static int MeasureWrappedHeight(string text, Font fnt, int width)
        {
            var sz = TextRenderer.MeasureText(text, fnt,
                new Size(width, 9999),
                TextFormatFlags.WordBreak
                | TextFormatFlags.TextBoxControl);
            return sz.Height;
        }

        /// <summary>
        /// Rewrites administrative drive shares only: "\\srv\C$\Windows" gives "C:\Windows" and
        /// "\\srv\C$" gives "C:". Other shares, and paths with no separator after the server name,
        /// come back unchanged.
        /// </summary>
        internal static string UncToDriveLetter(string p)
        {
            if (!p.StartsWith(@"\\")) return p;
            var shareEnd = p.IndexOf('\\', 2);
            if (shareEnd < 0) return p;
            var nextBs = p.IndexOf('\\', shareEnd + 1);
            var shareName = nextBs < 0 ? p[(shareEnd + 1)..] : p[(shareEnd + 1)..nextBs];
            var rest      = nextBs   < 0 ? ""               : p[nextBs..];
            if (shareName.Length == 2 && shareName[1] == '$')
                return shareName[0] + @":" + rest;
            return p;
        }

        /// <summary>
        /// Strips the first matching prefix, ignoring case, e.g. "CES_Kerberos" gives "Kerberos"; a
        /// name with no listed prefix is returned unchanged.
        /// </summary>
        internal static string CipStandardFromDir(string dirName)
        {
            foreach (var prefix in new[] { "ADPolicyProvider_CEP_", "CES_" })
                if (dirName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return dirName[prefix.Length..];
            return dirName;
        }

        /// <summary>
        /// Type codes 4, 7 and 2 get the DWORD, MULTI and EXPAND labels; any other code is just
        /// quoted. Multi-string NUL separators become '|', so "a\0b" gives "MULTI:a|b".
        /// </summary>
        internal static string FormatRegVal(string data, int type) => type switch
        {
            4 => $"DWORD:{data}",
            7 => "MULTI:" + data.Replace("\0", "|"),
            2 => $"EXPAND:\"{data}\"",
            _ => $"\"{data}\""
        };

        // Build Inventory List
        internal static (string Name, string Category, string Path)[] BuildConsoleInventory() =>
        [
            // Active Directory
            ("Active Directory Users & Computers", "Active Directory", @"System32\dsa.msc"),
            ("Active Directory Domains & Trusts",  "Active Directory", @"System32\domain.msc"),
            ("Active Directory Sites & Services",  "Active Directory", @"System32\dssite.msc"),
            ("Active Directory Admin Center",      "Active Directory", @"System32\dsac.exe"),
            ("ADSI Edit",                          "Active Directory", @"System32\adsiedit.msc"),
            ("Schema Master",                      "Active Directory", @"System32\schmmgmt.dll"),
            // PKI
            ("Certification Authority",            "PKI",              @"System32\certsrv.msc"),
            ("Certificate Templates",              "PKI",              @"System32\certtmpl.msc"),
            ("Enterprise PKI (pkiview)",           "PKI",              @"System32\pkiview.msc"),
            ("Online Responder",                   "PKI",              @"System32\ocsp.msc"),
            // DNS
            ("DNS Manager",                        "DNS & DHCP",       @"System32\dnsmgmt.msc"),
            // DHCP
            ("DHCP Manager",                       "DNS & DHCP",       @"System32\dhcpmgmt.msc"),
            // Group Policy
            ("Group Policy Management",            "Group Policy",     @"System32\gpmc.msc"),
            ("Group Policy Object Editor",         "Group Policy",     @"System32\gpedit.msc"),
            // Network Policy
            ("Network Policy Server",              "Network",          @"System32\nps.msc"),
            ("Routing & Remote Access",            "Network",          @"System32\rrasmgmt.msc"),
            // Remote Desktop
            ("Remote Desktop Gateway",             "Remote Desktop",   @"System32\tsgateway.msc"),
            ("Remote Desktop Licensing",           "Remote Desktop",   @"System32\licmgr.exe"),
            // File & Storage
            ("DFS Management",                     "File Services",    @"System32\dfsmgmt.msc"),
            ("Share & Storage Mgmt",               "File Services",    @"System32\storagemanager.msc"),
            ("iSCSI Initiator",                    "Storage",          @"System32\iscsicpl.exe"),
            // Hyper-V
            ("Hyper-V Manager",                    "Virtualization",   @"System32\virtmgmt.msc"),
            // Failover Cluster
            ("Failover Cluster Manager",           "Clustering",       @"System32\clcfgmgr.dll"),
            // Backup
            ("Windows Server Backup",              "Backup",           @"System32\wbadmin.msc"),
            // Security
            ("BitLocker Management",               "Security",         @"System32\bde.msc"),
            // Monitoring
            ("Performance Monitor",                "Monitoring",       @"System32\perfmon.msc"),
            ("Event Viewer",                       "Monitoring",       @"System32\eventvwr.msc"),
            ("Task Scheduler",                     "Monitoring",       @"System32\taskschd.msc"),
        ];

        // Tree Builder Helpers
        internal static System.Windows.Forms.TreeNode MakeLeaf(string key, string value,
            string? regName = null, string regType = "String")
            => new(key + ":  " + value)
            {
                Tag = regName != null ? (regName, regType, value) : null
            };

        /// <summary>
        /// Green shows Yes and red shows No. The Tag carries (regName, "DWord", rawVal) only when
        /// regName is given, and rawVal does not follow v, so callers must pass the matching raw
        /// value.
        /// </summary>
        internal static System.Windows.Forms.TreeNode MakeBoolLeaf(string key, bool v,
            string? regName = null, string rawVal = "0")
            => new(key + ":  " + (v ? "Yes" : "No"))
            {
                ForeColor = v ? Color.FromArgb(0, 120, 0) : Color.FromArgb(160, 30, 30),
                Tag       = regName != null ? (regName, "DWord", rawVal) : null
            };

        // Reads the UTF-16 string that the leading offset of the first type-2 blob points to.
        internal static string? ParseRegLogonSid(byte[] blob)
        {
            // Uses the same 12-byte header walk as ExtractNdrPayload. Inside the first type-2
            // record, the leading value is tried first as a 64-bit offset (at least 8) and then as
            // a 32-bit offset (at least 4). Example: a record whose first 8 bytes hold 16 yields
            // the string starting at byte 16.
            int pos = 0;
            while (pos + 12 <= blob.Length)
            {
                uint blobType = BitConverter.ToUInt32(blob, pos);
                int  blobSize = (int)BitConverter.ToUInt32(blob, pos + 8);
                pos += 12;
                if (blobType == 2 && blobSize > 0 && pos + blobSize <= blob.Length)
                {
                    byte[] data = blob.Skip(pos).Take(blobSize).ToArray();
                    if (data.Length >= 8)
                    {
                        try
                        {
                            long offset64 = BitConverter.ToInt64(data, 0);
                            if (offset64 >= 8 && offset64 < data.Length)
                            {
                                int start = (int)offset64;
                                int byteLen = 0;
                                // Stepping two bytes keeps UTF-16 alignment. The scan stops at an
                                // aligned 00 00 pair or when fewer than two bytes remain, so an
                                // unterminated string runs to the end of the record.
                                while (start + byteLen + 1 < data.Length &&
                                       (data[start + byteLen] != 0 || data[start + byteLen + 1] != 0))
                                    byteLen += 2;
                                if (byteLen > 0)
                                    return System.Text.Encoding.Unicode.GetString(data, start, byteLen);
                            }
                        }
                        catch { }
                    }
                    // Reached when the 64-bit reading was out of range or produced no characters.
                    if (data.Length >= 4)
                    {
                        try
                        {
                            int start = BitConverter.ToInt32(data, 0);
                            if (start >= 4 && start < data.Length)
                            {
                                int byteLen = 0;
                                while (start + byteLen + 1 < data.Length &&
                                       (data[start + byteLen] != 0 || data[start + byteLen + 1] != 0))
                                    byteLen += 2;
                                if (byteLen > 0)
                                    return System.Text.Encoding.Unicode.GetString(data, start, byteLen);
                            }
                        }
                        catch { }
                    }
                    // The first type-2 record decides the result: when neither reading yields
                    // text, null is returned and later records are not examined.
                    return null;
                }
                // A zero size or a size past the end stops the walk, since the next header's
                // position can no longer be trusted.
                if (blobSize <= 0 || pos + blobSize > blob.Length) break;
                pos += blobSize;
            }
            return null;
        }

        // Builds the Authentication tree node — compatible with both live and stored scan formats.
        internal static System.Windows.Forms.TreeNode BuildAuthNode(
            IisService.AuthInfo auth, string label, Font bf,
            Func<string, bool, System.Windows.Forms.TreeNode> boolLeaf,
            Func<string, string, System.Windows.Forms.TreeNode> leaf)
        {
            // Adds one child per authentication scheme, coloured by its enabled state, with detail
            // leaves built through the leaf delegate. The spaces after each colon align the
            // values, and GetBareValue trims them off.
            var authNode = new System.Windows.Forms.TreeNode(label) { NodeFont = bf };

            var anonNode = new System.Windows.Forms.TreeNode("Anonymous:  " + (auth.AnonymousEnabled ? "Enabled" : "Disabled"))
            { ForeColor = auth.AnonymousEnabled ? Color.FromArgb(0, 120, 0) : Color.FromArgb(160, 30, 30) };
            if (auth.AnonymousEnabled && !string.IsNullOrEmpty(auth.AnonymousUser))
                anonNode.Nodes.Add(leaf("User", auth.AnonymousUser));
            authNode.Nodes.Add(anonNode);

            authNode.Nodes.Add(new System.Windows.Forms.TreeNode("Windows:   " + (auth.WindowsEnabled ? "Enabled" : "Disabled"))
            { ForeColor = auth.WindowsEnabled ? Color.FromArgb(0, 120, 0) : Color.FromArgb(160, 30, 30) });
            // Nodes[Count - 1] is the Windows node added just above. These detail leaves must be
            // attached before the next scheme node is added, or they land under the wrong parent.
            if (auth.WindowsEnabled && !string.IsNullOrEmpty(auth.WindowsAuthProviders))
                authNode.Nodes[authNode.Nodes.Count - 1].Nodes.Add(leaf("Providers", auth.WindowsAuthProviders));
            if (auth.WindowsEnabled && !string.IsNullOrEmpty(auth.WindowsKernelMode))
                authNode.Nodes[authNode.Nodes.Count - 1].Nodes.Add(leaf("Kernel Mode", auth.WindowsKernelMode));

            authNode.Nodes.Add(new System.Windows.Forms.TreeNode("Basic:     " + (auth.BasicEnabled ? "Enabled" : "Disabled"))
            { ForeColor = auth.BasicEnabled ? Color.FromArgb(180, 80, 0) : Color.FromArgb(100, 100, 120) });
            // Basic details attach to the Basic node through the same last-child indexing, so they
            // too must come before Digest is added.
            if (auth.BasicEnabled)
            {
                if (!string.IsNullOrEmpty(auth.BasicDefaultDomain))
                    authNode.Nodes[authNode.Nodes.Count - 1].Nodes.Add(leaf("Default Domain", auth.BasicDefaultDomain));
                if (!string.IsNullOrEmpty(auth.BasicLogonMethod))
                    authNode.Nodes[authNode.Nodes.Count - 1].Nodes.Add(leaf("Logon Method", auth.BasicLogonMethod));
            }

            authNode.Nodes.Add(new System.Windows.Forms.TreeNode("Digest:    " + (auth.DigestEnabled ? "Enabled" : "Disabled"))
            { ForeColor = auth.DigestEnabled ? Color.FromArgb(180, 80, 0) : Color.FromArgb(100, 100, 120) });

            authNode.Nodes.Add(new System.Windows.Forms.TreeNode("Forms:     " + (auth.FormsEnabled ? "Enabled" : "Disabled"))
            { ForeColor = auth.FormsEnabled ? Color.FromArgb(180, 80, 0) : Color.FromArgb(100, 100, 120) });
            if (auth.FormsEnabled && !string.IsNullOrEmpty(auth.FormsLoginUrl))
                authNode.Nodes[authNode.Nodes.Count - 1].Nodes.Add(leaf("Login URL", auth.FormsLoginUrl));

            // Certificate mapping nodes show green when enabled and grey when disabled, and they
            // have no detail leaves.
            authNode.Nodes.Add(new System.Windows.Forms.TreeNode("Client Cert Mapping:      " + (auth.ClientCertMappingEnabled ? "Enabled" : "Disabled"))
            { ForeColor = auth.ClientCertMappingEnabled ? Color.FromArgb(0, 120, 0) : Color.FromArgb(100, 100, 120) });
            authNode.Nodes.Add(new System.Windows.Forms.TreeNode("IIS Client Cert Mapping:  " + (auth.IisClientCertMappingEnabled ? "Enabled" : "Disabled"))
            { ForeColor = auth.IisClientCertMappingEnabled ? Color.FromArgb(0, 120, 0) : Color.FromArgb(100, 100, 120) });

            return authNode;
        }
    }
}
