/*
 * Static helpers for the main form: they look up CSV columns, pick apart certutil text, turn raw
 * codes into readable labels, fill and colour grids, build positioned WinForms controls, and match
 * log filter expressions. ConsiderCrl is the one instance method. It reads the form's _caList and
 * writes into two dictionaries the caller owns. Called once per fetched CRL with the same pair of
 * maps, it leaves one freshest base CRL and one freshest delta CRL per issuer-and-key. IndexOf and
 * GetField are meant to be used together: a -1 index from IndexOf makes GetField return an empty
 * string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    // ── CSV field helpers ──────────────────────────────────────────────────────
    private static int IndexOf(string[] names, string[] headers)
    {
        // Candidate names are tried in the order given, so the earlier name wins. With names
        // {"Subject","CN"} and headers {"CN","Subject"} the result is 1, not 0.
        foreach (var n in names)
        {
            // Only double quotes are stripped from each header, not whitespace, so a header with a
            // leading space will not match. The comparison ignores case.
            int i = Array.FindIndex(headers, h =>
                h.Trim('"').Equals(n, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i;
        }
        // -1 when no candidate name appears in any header.
        return -1;
    }
    /// <summary>
    /// Any index outside the row, including the -1 from IndexOf, gives "". Quotes are trimmed
    /// before whitespace, so a value padded with spaces outside its quotes keeps the quotes.
    /// </summary>
    private static string GetField(int i, string[] vals)
        => i >= 0 && i < vals.Length ? vals[i].Trim('"').Trim() : "";

    // ── Tab: CA Servers pure helpers (extracted for unit-testing) ─────────────
    internal static Label L(string text, int top) => new Label
    {
        Text     = text,
        Location = new Point(16, top + 3), Size = new Size(62, 18),
        Font     = new Font("Segoe UI", 9f),
        ForeColor= Color.FromArgb(60, 80, 130)
    };

    // ── Tab:CRL Review pure helpers ──────────────────────────────────────
    /// <summary>True for a "Key: value" line that belongs to the request block
    /// (as opposed to free-form certutil chatter).</summary>
    internal static bool IsTableRowKey(string lbl)
        => lbl.StartsWith("Request",    StringComparison.OrdinalIgnoreCase)
        || lbl.StartsWith("cdc",        StringComparison.OrdinalIgnoreCase)
        || lbl.StartsWith("rmd",        StringComparison.OrdinalIgnoreCase)
        || lbl.StartsWith("ccm",        StringComparison.OrdinalIgnoreCase)
        || lbl.StartsWith("process",    StringComparison.OrdinalIgnoreCase)
        || lbl.StartsWith("machine",    StringComparison.OrdinalIgnoreCase)
        || lbl.StartsWith("user.",      StringComparison.OrdinalIgnoreCase)
        || lbl.Equals("Row",            StringComparison.OrdinalIgnoreCase)
        || lbl.Equals("RequestID",      StringComparison.OrdinalIgnoreCase)
        || lbl.Equals("Disposition",    StringComparison.OrdinalIgnoreCase)
        || lbl.StartsWith("Maximum Row",StringComparison.OrdinalIgnoreCase)
        || lbl.StartsWith("CertUtil",   StringComparison.OrdinalIgnoreCase)
        || lbl.Equals("Certificate Extensions", StringComparison.OrdinalIgnoreCase) // repeated row header in certutil -view change mode
        || (lbl.Length > 0 && char.IsDigit(lbl[0]) && lbl.Contains('.')); // OID-prefixed ext row, e.g. "2.5.29.32: …"

    /// <summary>Decodes a raw KeySpec value → label.</summary>
    internal static string DecodeKeySpec(string v)
        => v.Trim() switch
        {
            "1"          => "1 — AT_KEYEXCHANGE (key encryption/exchange)",
            "2"          => "2 — AT_SIGNATURE (digital signature only)",
            "-1" or
            "4294967295" => "CNG (Key Storage Provider — no KeySpec)",
            _            => v
        };

    /// <summary>Decodes a raw ProviderType value → label.</summary>
    internal static string DecodeProvType(string v)
        => v.Trim() switch
        {
            "1"  => "1 — PROV_RSA_FULL (full RSA, key exchange and signing)",
            "12" => "12 — PROV_RSA_SCHANNEL (RSA for TLS/SSL)",
            "13" => "13 — PROV_DSS_DH (DSS with Diffie-Hellman key exchange)",
            "24" => "24 — PROV_RSA_AES (RSA with AES symmetric support)",
            "0"  => "0 — CNG (Cryptography Next Generation provider)",

            _    => v
        };

    /// <summary>Finds the "Key: value" colon in a field string:
    /// a colon followed by a space or end of string.
    /// Skips colons inside URLs (http://, ldap://) which are followed by more chars.
    /// Returns -1 if not found.</summary>
    internal static int FindFieldColon(string s)
    {
        // The scan starts at index 1, so a colon in the first position is never taken as the
        // separator.
        for (int i = 1; i < s.Length; i++)
        {
            if (s[i] == ':')
            {
                // "Key: value" — colon followed by space or end
                if (i + 1 >= s.Length || s[i + 1] == ' ')
                    return i;
                // Colon followed by non-space = part of a URL/path, skip
            }
        }
        return -1;
    }

    /// <summary>Flattens a template's EKUs to friendly names joined by ", " — or
    /// "(none)" when it has none.</summary>
    internal static string TemplateEkuSummary(CertificateTemplate t)
        => t.ExtendedKeyUsages.Count == 0
            ? "(none)"
            : string.Join(", ", t.ExtendedKeyUsages.Select(LdapService.EkuOidName));

    /// <summary>Fills the Published Templates grid, sorted by display name.</summary>
    internal static void FillTemplatesGrid(DataGridView g, IEnumerable<CertificateTemplate> items)
    {
        // Existing rows are cleared first, so calling this again replaces the contents instead of
        // appending.
        g.Rows.Clear();
        // Sorting ignores case, so "alpha" and "Beta" keep alphabetical order whatever their
        // capitalisation.
        foreach (var t in items.OrderBy(t => t.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            var (purpose, versions, approved) = TemplateModel.ParseDescription(t.Description);
            // The approval flag is matched without regard to case: "YES" becomes "Yes" and "na"
            // becomes "N/A". Any other value shows as a dash.
            string ap = approved.ToLowerInvariant() switch
            {
                "yes" => "Yes",
                "no"  => "No",
                "na"  => "N/A",
                _     => "—",
            };
            // The ten values are passed in the grid's column order, so the grid needs exactly
            // these columns in this sequence. The last cell is a link-style caption, not data.
            g.Rows.Add(
                t.DisplayName ?? "",
                t.ShortName ?? "",
                t.SchemaVersion.ToString(),
                t.Revision.ToString(),
                TemplateEkuSummary(t),
                string.IsNullOrWhiteSpace(purpose) ? "—" : purpose,
                string.IsNullOrWhiteSpace(versions) ? "—" : versions,
                ap,
                t.PublishedOn ?? "",
                "🔗 Open");
        }
    }

    /// <summary>Whether a template is shown in the operational view.</summary>
    internal static bool IsOpsTemplate(CertificateTemplate t)
        => Services.TemplateOpsFilter.ShouldShowInOps(t.IsCustomTemplate, !string.IsNullOrWhiteSpace(t.PublishedOn), null);

    /// <summary>Extracts the CN value from an X.500 distinguished name:
    /// takes the first CN component.</summary>
    internal static string DnToCn(string dn)
    {
        // A null DN is treated as empty. For "CN=Issuing CA 1, DC=corp" the loop returns "Issuing
        // CA 1".
        foreach (var part in (dn ?? "").Split(','))
        {
            var p = part.Trim();
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return p[3..].Trim();
        }
        // With no CN component, the whole DN comes back unchanged, so the caller still has a
        // usable label.
        return dn ?? "";
    }

    /// <summary>Which of two same-issuer CRLs is fresher: by crlNumber when both
    /// carry one, otherwise by thisUpdate, then by the number of revoked entries.</summary>
    internal static int CrlFreshnessCompare(CrlData a, CrlData b)
    {
        // When both CRLs have a crlNumber, it decides the result alone, even if the
        // higher-numbered CRL has an older thisUpdate. A positive result means a is fresher; for
        // crlNumber 5 against 4 the result is positive.
        if (a.CrlNumber.HasValue && b.CrlNumber.HasValue)
            return a.CrlNumber.Value.CompareTo(b.CrlNumber.Value);

        // thisUpdate is used only when at least one crlNumber is missing. The entry count breaks a
        // tie, so the CRL listing more revocations counts as newer.
        int c = a.ThisUpdate.CompareTo(b.ThisUpdate);
        if (c != 0) return c;
        return a.Entries.Count.CompareTo(b.Entries.Count);
    }

    /// <summary>Parses a fetched CRL and files it in the base or delta map,
    /// unless a fresher CRL for the same issuer is already held.</summary>
    private void ConsiderCrl(byte[] bytes, string sourceUrl, string sourceDn,
        Dictionary<string, CrlListItem> byIssuer, Dictionary<string, CrlListItem> byDelta)
    {
        // Empty or missing downloads are dropped silently, before any parsing or logging.
        if (bytes == null || bytes.Length == 0) return;
        // The log label prefers the URL, then the DN, so every message can name where the CRL came
        // from.
        string source = sourceUrl.Length > 0 ? sourceUrl : sourceDn.Length > 0 ? sourceDn : "(unknown source)";
        CrlData parsed = CrlInspector.Parse(bytes);
        // An unparseable CRL is logged and skipped, and the maps are left untouched.
        if (!parsed.Ok)
        {
            AppLogger.Verbose("ReviewCRL: skipped unparseable CRL from " + source + ": " + parsed.ParseError);
            return;
        }
        AppLogger.Verbose($"ReviewCRL: considering CRL from {source} — issuer='{parsed.Issuer}', thisUpdate={parsed.ThisUpdate:yyyy-MM-dd HH:mm}, crlNumber={parsed.CrlNumber?.ToString() ?? "?"}, entries={parsed.Entries.Count}, delta={parsed.IsDelta}");

        // Delta and base CRLs go into separate maps, so a delta never displaces the base CRL of
        // the same issuer.
        var map = parsed.IsDelta ? byDelta : byIssuer;
        // When the parsed issuer is blank, the source URL and DN together form the issuer text, so
        // blank-issuer CRLs from different sources do not collide.
        string issuer = string.IsNullOrWhiteSpace(parsed.Issuer) ? sourceUrl + sourceDn : parsed.Issuer;
        string key = issuer + "\u0001" + parsed.AkiHex;
        // An existing entry with no parsed CRL is simply overwritten, with no freshness check.
        if (map.TryGetValue(key, out var existing) && existing.Parsed is { } held)
        {
            // A candidate that is older or equally fresh loses, so on a tie the CRL seen first
            // stays in the map.
            if (CrlFreshnessCompare(parsed, held) <= 0)
            {
                AppLogger.Verbose($"ReviewCRL: keeping existing {(parsed.IsDelta ? "delta" : "base")} CRL for issuer '{issuer}' (existing crlNumber={held.CrlNumber?.ToString() ?? "?"}/{held.Entries.Count} entries ≥ candidate crlNumber={parsed.CrlNumber?.ToString() ?? "?"}/{parsed.Entries.Count} entries).");
                return;
            }
            AppLogger.Verbose($"ReviewCRL: replacing {(parsed.IsDelta ? "delta" : "base")} CRL for issuer '{issuer}' with a more current one from {source}.");
        }

        // CA matching first looks for a CA name equal to the CN, ignoring case. If none matches,
        // it takes the first CA whose name occurs inside the CN.
        string caCn = DnToCn(issuer);
        CaInfo? ca = _caList.FirstOrDefault(c => string.Equals(c.CAName, caCn, StringComparison.OrdinalIgnoreCase))
                  ?? _caList.FirstOrDefault(c => !string.IsNullOrEmpty(c.CAName) && caCn.IndexOf(c.CAName, StringComparison.OrdinalIgnoreCase) >= 0);
        // The CN from the CRL takes priority for the display name. The matched CA name, and then
        // the literal "CA", are used only when the CN is blank.
        string caName = !string.IsNullOrWhiteSpace(caCn) ? caCn : ca?.CAName ?? "CA";
        // For CN "Issuing CA 1" on server "srv01" the label is "Issuing CA 1  (srv01)". A delta
        // CRL gets "  · delta" appended.
        string label = string.IsNullOrEmpty(ca?.ServerName) ? caName : caName + "  (" + ca.ServerName + ")";
        // The server and CA config stay empty when no CA from _caList matched.
        map[key] = new CrlListItem
        {
            CaName    = caName,
            Server    = ca?.ServerName ?? "",
            CaConfig  = ca?.CAConfig ?? "",
            Crl       = bytes,
            SourceUrl = sourceUrl,
            Dn        = sourceDn,
            Parsed    = parsed,
            IsDelta   = parsed.IsDelta,
            Label     = parsed.IsDelta ? label + "  · delta" : label
        };
    }

    /// <summary>"CA_" plus the CA name with every non-alphanumeric char replaced by '_'.</summary>
    internal static string CaSettingKey(string caName)
        => "CA_" + new string(caName.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    /// <summary>Colours a check cell: green for ✔, red for ✗, amber otherwise.</summary>
    internal static void StyleCheckCell(DataGridViewCell cell, string val)
    {
        // Only the first character decides the colour. An empty string, or one starting with
        // anything other than ✔ or ✗, gets the amber style.
        if (val.StartsWith("✔"))
        {
            cell.Style.BackColor = Color.FromArgb(218, 245, 218);
            cell.Style.ForeColor = Color.FromArgb(30, 110, 50);
            return;
        }
        if (val.StartsWith("✗"))
        {
            cell.Style.BackColor = Color.FromArgb(255, 225, 220);
            cell.Style.ForeColor = Color.FromArgb(160, 40, 30);
            return;
        }
        cell.Style.BackColor = Color.FromArgb(255, 250, 220);
        cell.Style.ForeColor = Color.FromArgb(130, 80, 0);
    }

    /// <summary>Turns a scheduled task's last result code (decimal or 0x-hex) into text,
    /// followed by the last run time when known.</summary>
    internal static string DescribeTaskResult(string rawResult, string lastRunTime)
    {
        // A blank result gives an empty string, and the run time is ignored.
        if (string.IsNullOrWhiteSpace(rawResult)) return "";
        uint code;
        // Decimal values are tried first, and negative ones are cast to their unsigned form:
        // "-2147024891" becomes 0x80070005, "Access denied". "267009" is 0x00041301, "Currently
        // running".
        if (int.TryParse(rawResult, out int signed))
            code = (uint)signed;
        else if (rawResult.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                 && uint.TryParse(rawResult.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint hex))
            code = hex;
        else
            return rawResult;

        // Codes not in the table show as eight-digit hex. Input that is neither decimal nor 0x-hex
        // was already returned as it stood.
        string text = code switch
        {
            0x00000000 => "Success",
            0x00041300 => "Ready (not yet run)",
            0x00041301 => "Currently running",
            0x00041302 => "Disabled",
            0x00041303 => "Has not yet run",
            0x00041304 => "No more runs scheduled",
            0x00041305 => "Triggered, not yet run",
            0x00041306 => "Terminated by user",
            0x00041307 => "No triggers / not scheduled",
            0x00041308 => "Event-trigger has no event",
            0x80041309 => "Trigger not found",
            0x8004130F => "No security credentials",
            0x80041310 => "Triggered by event",
            0x80041313 => "Task not yet run",
            0x80041314 => "Task interface not present",
            0x80041315 => "Scheduler service not running",
            0x80041316 => "Task object not found",
            0x80041317 => "Task has no run times",
            0x80041318 => "Cannot open task",
            0x8004131F => "An instance is already running",
            0x80070002 => "File not found (script path?)",
            0x80070003 => "Path not found",
            0x80070005 => "Access denied",
            0x80070032 => "Unsupported request",
            0x80070057 => "Invalid parameter",
            0x800704C7 => "Operation cancelled",
            0x800704DD => "Run-as user not logged on (and not allowed to start when not logged on)",
            0x800710E0 => "Operator declined the request",
            0xC000013A => "Process terminated by Ctrl-C",
            _          => $"Result 0x{code:X8}"
        };

        // The literal "N/A" counts as no run time, so it is not appended.
        if (!string.IsNullOrWhiteSpace(lastRunTime) && lastRunTime != "N/A")
            return text + " · " + lastRunTime;
        return text;
    }

    // ── Settings form controls ────────────────────────────────────────────────
    internal static Control SettingsLabel(string text, int y, bool bold = false) => new Label
    {
        Text      = text,
        Location  = new Point(14, y + 3), Size = new Size(170, 36),
        Font      = new Font("Segoe UI", 8.5f, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = bold ? Color.FromArgb(30, 60, 120) : Color.FromArgb(50, 60, 80)
    };

    /// <summary>
    /// The section header spans x 0–500 at the given y. Unlike the labels, it adds no vertical
    /// offset.
    /// </summary>
    internal static Label SettingsSection(string text, int y) => new Label
    {
        Text      = text,
        Location  = new Point(0, y), Size = new Size(500, 24),
        Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
        ForeColor = Color.FromArgb(30, 60, 120),
        BackColor = Color.FromArgb(220, 230, 248),
        Padding   = new Padding(10, 4, 0, 0)
    };

    /// <summary>
    /// The box starts at x 190, just right of SettingsLabel's 14–184 span, so a label and a box
    /// built with the same y form one row.
    /// </summary>
    internal static TextBox SettingsBox(string val, int y, int w = 270) => new TextBox
    {
        Text     = val,
        Location = new Point(190, y), Size = new Size(w, 24),
        Font     = new Font("Segoe UI", 8.5f)
    };

    // ── Dialog controls ───────────────────────────────────────────────────────
    internal static Control DialogLabel(string text, int y) => new Label
    {
        Text      = text,
        Location  = new Point(8, y + 4), Size = new Size(160, 36),
        Font      = new Font("Segoe UI", 8.5f),
        ForeColor = Color.FromArgb(50, 60, 80)
    };

    /// <summary>
    /// A negative width, the default, means 270 pixels. The box starts at x 178, after
    /// DialogLabel's 8–168 span.
    /// </summary>
    internal static TextBox DialogBox(string ph, int y, int w = -1) => new TextBox
    {
        Location        = new Point(178, y), Size = new Size(w < 0 ? 270 : w, 24),
        Font            = new Font("Segoe UI", 9f),
        PlaceholderText = ph
    };

    /// <summary>
    /// DropDownList allows only listed items to be chosen. The width rule is the same as DialogBox.
    /// </summary>
    internal static ComboBox DialogCombo(int y, int w = -1) => new ComboBox
    {
        Location      = new Point(178, y), Size = new Size(w < 0 ? 270 : w, 24),
        Font          = new Font("Segoe UI", 9f),
        DropDownStyle = ComboBoxStyle.DropDownList
    };

    /// <summary>
    /// The header is 472 wide from x 4. Its text is centred vertically inside the 26-pixel band,
    /// with a 6-pixel left padding.
    /// </summary>
    internal static Label DialogSection(string text, int y) => new Label
    {
        Text      = text,
        Location  = new Point(4, y), Size = new Size(472, 26),
        Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
        ForeColor = Color.FromArgb(30, 60, 120),
        BackColor = Color.FromArgb(220, 230, 248),
        TextAlign = ContentAlignment.MiddleLeft,
        Padding   = new Padding(6, 0, 0, 0)
    };

    // ── Wizard controls ───────────────────────────────────────────────────────
    internal static Control WizardLabel(string text, int y, bool bold = false) => new Label
    {
        Text      = text,
        Location  = new Point(16, y + 4), Size = new Size(200, 40),
        Font      = new Font("Segoe UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = bold ? Color.FromArgb(30, 60, 120) : Color.FromArgb(50, 60, 80)
    };

    /// <summary>
    /// The box starts at x 230, right of WizardLabel's 16–216 span. Unlike DialogBox, the width
    /// default is a real 360 rather than a negative value.
    /// </summary>
    internal static TextBox WizardBox(string placeholder, int y, int w = 360) => new TextBox
    {
        Location        = new Point(230, y), Size = new Size(w, 24),
        Font            = new Font("Segoe UI", 9f),
        PlaceholderText = placeholder
    };

    /// <summary>
    /// Same position and width rules as WizardBox, and only listed items can be chosen.
    /// </summary>
    internal static ComboBox WizardCombo(int y, int w = 360) => new ComboBox
    {
        Location      = new Point(230, y), Size = new Size(w, 24),
        Font          = new Font("Segoe UI", 9f),
        DropDownStyle = ComboBoxStyle.DropDownList
    };

    /// <summary>Copies a registry value into the app key/value store when the store has none yet.</summary>
    internal static void MigrateRegistryKv(string key, string regValue)
    {
        // An existing value in the store is never overwritten, so later calls do nothing once the
        // value has been copied. An empty registry value copies nothing.
        if (!string.IsNullOrEmpty(regValue) && string.IsNullOrEmpty(AuditService.GetAppKv(key, "")))
        {
            AuditService.SetAppKv(key, regValue);
            AppLogger.Info("Migrated " + key + " from registry to database.");
        }
    }

    /// <summary>Icon shown for a server role.</summary>
    internal static string RoleIcon(string r)
        => r switch
        {
            "CAs" or "CA" or "Issuing CA" or "Root CA" or "Policy CA" or "Enterprise Root CA" => "🏛",
            "NDES" => "🔗",
            "CEWS" => "🌐",
            "CEPS" => "🔐",
            "CAWE" => "🌐",
            "OCSP" => "✔ ",
            "CDP"  => "📋",
            "MGMT" => "⚙ ",
            "DB"   => "🗄 ",
            "HV"   => "💻 ",
            _      => "🖥 "
        };

    /// <summary>Resets every button to its normal colours (Tag = Color[] { back, fore, active })
    /// and paints the active one.</summary>
    internal static void HighlightNavButton(Button active, IEnumerable<Button> all)
    {
        // All buttons are reset before the active one is painted. Because the active button is
        // normally part of the set, doing it in the other order would wipe out the highlight.
        foreach (var b in all)
        {
            // Buttons whose Tag is not a Color array of at least two entries keep their current
            // colours.
            if (b.Tag is Color[] colors && colors.Length >= 2)
            {
                b.BackColor = colors[0];
                b.ForeColor = colors[1];
            }
        }
        // The active button needs a third colour in its Tag to be highlighted. Otherwise it keeps
        // the reset colours.
        if (active.Tag is Color[] act && act.Length >= 3)
        {
            active.BackColor = act[2];
            active.ForeColor = Color.White;
        }
    }

    /// <summary>Wildcard match of one filter term; a leading '!' negates it.</summary>
    internal static bool MatchesTerm(string message, string term)
    {
        term = term.Trim();
        // "!error" checks for "error" and inverts the result. The space in "! error" is trimmed
        // after the '!' is removed.
        bool negate = term.StartsWith('!');
        if (negate)
            term = term[1..].Trim();
        // An empty term, for example a bare "!" or blank text, is replaced with the pattern "*".
        bool hit = WildcardContains(message, term.Length > 0 ? term : "*");
        return negate ? !hit : hit;
    }

    /// <summary>True when every '&amp;'-separated term matches.</summary>
    internal static bool MatchesAll(string message, string andExpr)
    {
        // Empty pieces from "a&&b", or from a leading or trailing '&', are dropped. An expression
        // made only of '&' therefore has no terms and matches.
        foreach (var term in andExpr.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!MatchesTerm(message, term))
                return false;
        }
        // Reached when no term failed, which includes an empty expression.
        return true;
    }

    /// <summary>Appends each detail pair as a "label value" line to the message.</summary>
    internal static string AppendDetails(string msgFull, List<(string, string)> details)
    {
        // A null or empty detail list returns the message itself, with no copy made.
        if (details == null || details.Count == 0) return msgFull;
        var sb = new StringBuilder(msgFull.Length + 128);
        sb.Append(msgFull);
        // Each pair adds a newline, the label, one space and the value. With ("Code:", "5") the
        // message "Failed" becomes "Failed\nCode: 5".
        foreach (var (label, value) in details)
            sb.Append('\n').Append(label).Append(' ').Append(value);
        return sb.ToString();
    }
}
