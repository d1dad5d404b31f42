/*
 * Turns the registry settings of the applied GPOs and local policy into PkiRiskFinding entries for
 * one server. Four checks run in turn over the same settings: identical values set by several
 * sources, one value set to different data by different sources, policy paths for client-only
 * Windows components, and ADCS role paths on a server without that role. Each check adds either
 * one "Good" finding or one finding that lists up to five examples. RenderRegValue formats the
 * data shown in conflict lines, and a separate helper runs the per-CA health checks concurrently
 * and merges their findings into one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Helpers;

namespace Lordalin;

public partial class MainForm
{
    // ── Cross-cutting: GPO duplicate settings ─────────────────────────────────

    private static List<PkiRiskFinding> GetGpoDuplicateFindings(
        string server, string role,
        IReadOnlyList<AppliedGpoEntry> appliedGpos,
        IReadOnlyList<GpoRegistrySetting> localPolicySettings)
    {
        // The language is read once, so every message in a single call uses the same language; Tr
        // returns the English or French text to match.
        bool fr = Lang.IsFrench;
        string Tr(string en, string f) => fr ? f : en;
        string category = "Group Policy";
        var findings = new List<PkiRiskFinding>();

        // Collect all settings grouped by GPO label
        var allGroups = new List<(string Label, IReadOnlyList<GpoRegistrySetting> Settings)>();
        foreach (var gpo in appliedGpos)
        {
            // A GPO without a display name is labelled by its GUID. Labels are later compared
            // case-insensitively, so two sources with the same label count as one source.
            string label = string.IsNullOrEmpty(gpo.Name) ? gpo.Guid : gpo.Name;
            // GPOs with no settings are left out of the duplicate and conflict scans but still
            // appear in the gpoNames list below.
            if (gpo.Settings.Count > 0)
                allGroups.Add((label, gpo.Settings));
        }
        // Local policy takes part only in the duplicate and conflict checks; the client-only and
        // role-mismatch scans further down iterate appliedGpos alone.
        if (localPolicySettings.Count > 0)
            allGroups.Add((Tr("Local Group Policy", "Stratégie de groupe locale"), localPolicySettings));

        // With no settings at all, the method returns an empty list, not "Good" findings, so
        // callers may see no Group Policy entries for such a server.
        if (allGroups.Count == 0) return findings;

        // Names are ordered by the GPO Order field, so the "Good" message lists the GPOs in that
        // order.
        string gpoNames = string.Join(", ", appliedGpos.OrderBy(g => g.Order).Select(g => string.IsNullOrEmpty(g.Name) ? g.Guid : g.Name));

        // Group by (key|valueName|data) -> list of GPO labels where that exact triple sets the same value
        var exactDupes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Each source adds its label at most once per key|value|data triple. For example, GPO A
        // and GPO B both setting ...\Foo\Bar = 1 yield "...\foo|bar|1" → [A, B], a duplicate.
        foreach (var (label, settings) in allGroups)
        {
            foreach (var s in settings)
            {
                if (string.IsNullOrEmpty(s.Key) || string.IsNullOrEmpty(s.ValueName)) continue;
                // The key and value name are lower-cased, and the dictionary's OrdinalIgnoreCase
                // comparer also makes the data part case-insensitive.
                string key = $"{s.Key.ToLowerInvariant()}|{s.ValueName.ToLowerInvariant()}|{s.Data}";
                if (!exactDupes.TryGetValue(key, out var labels))
                    exactDupes[key] = labels = [];
                if (!labels.Contains(label, StringComparer.OrdinalIgnoreCase))
                    labels.Add(label);
            }
        }

        // Only triples defined by two or more distinct sources count. Sorting by the composite key
        // makes the sample order stable between runs.
        var duplicateEntries = exactDupes.Where(kv => kv.Value.Count >= 2).OrderBy(kv => kv.Key).ToList();

        var checkLabel = Tr("GPO Duplicate Settings", "Paramètres GPO en double");

        if (duplicateEntries.Count == 0)
        {
            findings.Add(new PkiRiskFinding("Health", "Good", server, role, checkLabel,
                Tr($"No duplicate GPO settings detected across {allGroups.Count} policy source(s) on {server}" + (string.IsNullOrEmpty(gpoNames) ? "." : $": {gpoNames}."),
                    $"Aucun paramètre GPO en double détecté parmi {allGroups.Count} source(s) sur {server}" + (string.IsNullOrEmpty(gpoNames) ? "." : $" : {gpoNames}.")),
                "", category));
        }
        else
        {
            // The sorted, case-insensitive set lists every source involved in any duplicate once,
            // in alphabetical order, for the message.
            var affectedGpoLabels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (_, lbls) in duplicateEntries)
                foreach (var l in lbls) affectedGpoLabels.Add(l);

            var sampleLines = duplicateEntries.Take(5).Select(kv =>
            {
                // The composite key is split back into registry key and value name for display.
                // Both are lower-case here because they were lower-cased to build the key.
                var parts = kv.Key.Split('|');
                string regKey = parts.Length > 0 ? parts[0] : kv.Key;
                string valName = parts.Length > 1 ? parts[1] : "";
                string where = string.Join(", ", kv.Value);
                return $"  • {valName} ({regKey}): {where}";
            }).ToList();

            // Only five examples are shown. For example, 8 duplicates give five lines and " … and
            // 3 more".
            int extra = duplicateEntries.Count - sampleLines.Count;
            string detail = string.Join("; ", sampleLines) + (extra > 0 ? Tr($" … and {extra} more", $" … et {extra} de plus") : "");
            findings.Add(new PkiRiskFinding("Health", "Low", server, role, checkLabel,
                Tr($"{duplicateEntries.Count} duplicate GPO setting(s) found on {server} — same value defined in multiple sources ({string.Join(", ", affectedGpoLabels)}). " +
                $"Duplicates add complexity and complicate troubleshooting. Examples: {detail}",
                $"{duplicateEntries.Count} paramètre(s) GPO en double trouvé(s) sur {server} — même valeur définie dans plusieurs sources ({string.Join(", ", affectedGpoLabels)}). " +
                $"Exemples : {detail}"),
                Tr("Consolidate duplicate settings into a single authoritative GPO per policy area. Use GPMC > Group Policy Modeling or 'gpresult /H report.html /SCOPE COMPUTER' to identify overlapping settings.",
                    "Consolidez les paramètres en double dans un seul GPO autoritaire. Utilisez la GPMC > Modélisation de stratégie ou 'gpresult /H rapport.html /SCOPE COMPUTER'."),
                category));
        }

        // ── Conflicting values: same key|valueName with different data across sources ──
        var conflictMap = new Dictionary<string, List<(string GpoLabel, string Data, int Type)>>(StringComparer.OrdinalIgnoreCase);
        // This second pass groups by key|value name only, so different data under the same path
        // can be compared across sources.
        foreach (var (label, settings) in allGroups)
        {
            foreach (var s in settings)
            {
                if (string.IsNullOrEmpty(s.Key) || string.IsNullOrEmpty(s.ValueName)) continue;
                string ckv = s.Key.ToLowerInvariant() + "|" + s.ValueName.ToLowerInvariant();
                if (!conflictMap.TryGetValue(ckv, out var list))
                    conflictMap[ckv] = list = [];
                // Only the first setting a source has for a path is recorded. A source that
                // repeats the path with other data therefore cannot conflict with itself.
                if (!list.Any(x => x.GpoLabel.Equals(label, StringComparison.OrdinalIgnoreCase)))
                    list.Add((label, s.Data, s.Type));
            }
        }

        // A path conflicts when its recorded data has more than one case-insensitively distinct
        // value; the type is not compared. For example, A: "1" and B: "0" conflict, but "Yes" and
        // "yes" do not.
        var conflictingSettings = conflictMap
            .Where(kv => kv.Value.Select(x => x.Data).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            .OrderBy(kv => kv.Key).ToList();

        var conflictCheckLabel = Tr("GPO Setting Conflict", "Conflit de paramètre GPO");
        if (conflictingSettings.Count == 0)
        {
            findings.Add(new PkiRiskFinding("Security", "Good", server, role, conflictCheckLabel,
                Tr($"No conflicting GPO settings detected across {allGroups.Count} policy source(s) on {server}.",
                    $"Aucun conflit de paramètre GPO détecté parmi {allGroups.Count} source(s) sur {server}."),
                "", category));
        }
        else
        {
            // Every source that set a conflicting path is listed, including sources whose data
            // agrees with another source.
            var conflictGpos = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (_, vals) in conflictingSettings)
                foreach (var v in vals) conflictGpos.Add(v.GpoLabel);

            var conflictLines = conflictingSettings.Take(5).Select(kv =>
            {
                var parts = kv.Key.Split('|');
                string rk = parts.Length > 0 ? parts[0] : kv.Key;
                string vn = parts.Length > 1 ? parts[1] : "";
                // When DescribeSetting returns an empty string, the line shows the bare value
                // name.
                var humanName = GpoService.DescribeSetting(rk, vn);
                var labelText = humanName.Length > 0 ? vn + " — " + humanName : vn;
                // Each source's value is rendered by its registry type, for example "A: 1 (0x1) vs
                // B: 0 (0x0)".
                string opts = string.Join(" vs ", kv.Value.Select(x => $"{x.GpoLabel}: {RenderRegValue(x.Data, x.Type)}"));
                return $"  • {labelText} ({rk}): {opts}";
            }).ToList();

            int ext = conflictingSettings.Count - conflictLines.Count;
            // Conflict examples are joined with newlines, unlike the "; " used for duplicates, so
            // each example sits on its own line in the message.
            string co = string.Join("\n", conflictLines) + (ext > 0 ? Tr($"\n  … and {ext} more", $"\n  … et {ext} de plus") : "");

            findings.Add(new PkiRiskFinding("Security", "High", server, role, conflictCheckLabel,
                Tr($"{conflictingSettings.Count} registry setting(s) on {server} are defined with conflicting values across GPOs ({string.Join(", ", conflictGpos)}). " +
                $"The highest-precedence GPO wins silently — a link order change will alter effective policy without notice.\n{co}",
                $"{conflictingSettings.Count} paramètre(s) de registre sur {server} ont des valeurs conflictuelles dans plusieurs GPOs ({string.Join(", ", conflictGpos)}). " +
                $"Le GPO de plus haute priorité l'emporte silencieusement.\n{co}"),
                Tr("Decide which GPO is authoritative for each conflicting setting and remove the setting from all others. Use GPMC > Group Policy Results or 'gpresult /H report.html /SCOPE COMPUTER' to confirm the effective winner for each setting.",
                    "Déterminez quel GPO est autoritaire pour chaque paramètre conflictuel et supprimez-le des autres. Utilisez GPMC > Résultats de stratégie de groupe ou 'gpresult /H rapport.html /SCOPE COMPUTER'."),
                category));
        }

        // ── OS-inappropriate settings: client-only GPO keys applied to a server ──
        // These settings configure components that simply do not exist on Windows
        // Server (Internet Explorer, OneDrive, Xbox, Tablet PC, etc.). They are
        // silent no-ops, but tell us someone linked a workstation-targeted GPO to
        // a CA / infrastructure server, which is wasted policy and a frequent
        // indicator of misapplied OUs.
        var clientOnlyKeys = new[]
        {
            ("SOFTWARE\\Policies\\Microsoft\\Internet Explorer", "Internet Explorer"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsMediaPlayer", "Windows Media Player"),
            ("SOFTWARE\\Policies\\Microsoft\\OneDrive", "OneDrive"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\GameDVR", "Game DVR"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\Xbox", "Xbox"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\HomeGroup", "HomeGroup"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent", "Cloud Content"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\Maps", "Maps"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\Dsh", "Widgets"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\TabletPC", "Tablet PC"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\MediaCenter", "Media Center"),
            ("SOFTWARE\\Policies\\Microsoft\\Messenger", "Windows Messenger"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows Mail", "Windows Mail"),
            ("SOFTWARE\\Policies\\Microsoft\\WindowsStore", "Windows Store (consumer)"),
        };

        // Buckets are keyed by prefix, so the finding's count is the number of distinct
        // client-only components hit, not the number of settings.
        var osInbyKey = new Dictionary<string, (string Name, List<string> Gpos)>(StringComparer.OrdinalIgnoreCase);
        foreach (var gpo in appliedGpos)
        {
            string gpoLbl = string.IsNullOrEmpty(gpo.Name) ? gpo.Guid : gpo.Name;
            foreach (var s in gpo.Settings)
            {
                foreach (var (prefix, name) in clientOnlyKeys)
                {
                    // The match is a case-insensitive prefix test on the setting's key, so every
                    // subkey below a listed path also matches.
                    if (s.Key is null || !s.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!osInbyKey.TryGetValue(prefix, out var bucket))
                        osInbyKey[prefix] = bucket = (name, []);
                    if (!bucket.Gpos.Contains(gpoLbl, StringComparer.OrdinalIgnoreCase))
                        bucket.Gpos.Add(gpoLbl);
                    // The loop stops at the first matching prefix, so each setting lands in at
                    // most one bucket.
                    break;
                }
            }
        }

        var osInbyLabel = Tr("GPO OS-Inappropriate Settings", "Paramètres GPO inappropriés pour l'OS");
        if (osInbyKey.Count == 0)
        {
            findings.Add(new PkiRiskFinding("Security", "Good", server, role, osInbyLabel,
                Tr("No OS-inappropriate GPO settings detected on " + server + ". No policies targeting client-only components (Internet Explorer, OneDrive, Xbox, etc.) were found.",
                    "Aucun paramètre GPO inapproprié pour l'OS détecté sur " + server + ". Aucune stratégie ciblant des composants client uniquement (IE, OneDrive, Xbox, etc.) n'a été trouvée."),
                "", category));
        }
        else
        {
            // Lines are ordered by component name, and each lists the GPOs that touched it.
            var lines = osInbyKey.Values.OrderBy(e => e.Name).Select(e =>
                $"  • {e.Name} — GPO(s): {string.Join(", ", e.Gpos)}"
            ).ToList();
            findings.Add(new PkiRiskFinding("Security", "Moderate", server, role, osInbyLabel,
                Tr($"{osInbyKey.Count} Windows client-only component(s) are targeted by GPOs applied to {server} " +
                    $"(a Windows Server OS where these components are absent):\n{string.Join("\n", lines)}",
                    $"{osInbyKey.Count} composant(s) Windows client uniquement sont ciblés par des GPOs appliqués à {server} " +
                    $"(un OS Windows Server où ces composants sont absents) :\n{string.Join("\n", lines)}"),
                Tr("Remove the OS-inappropriate policy settings from the listed GPOs, or scope those GPOs only to OUs containing Windows client workstations. " +
                    "These settings are no-ops on Windows Server but indicate GPOs designed for workstations that have been linked too broadly.",
                    "Supprimez les paramètres inappropriés des GPOs listés, ou limitez ces GPOs aux UOs contenant uniquement des postes de travail Windows clients."),
                category));
        }

        // ── OS-inappropriate settings: ADCS role-specific settings ──────────
        // These settings configure ADCS roles. If a GPO containing them is
        // linked to a server that does NOT hold the corresponding role, the
        // settings are dead config and likely a sign that GPO scoping is
        // too broad (e.g. a "CA Servers" GPO linked to all servers).
        var adcsRolesKeys = new[]
        {
            ("SYSTEM\\CurrentControlSet\\Services\\CertSvc", "CA",   new[]{ "CA","Issuing CA","Root CA","CAWE" }),
            ("SOFTWARE\\Microsoft\\CertSvc",                  "CA",   new[]{ "CA","Issuing CA","Root CA","CAWE" }),
            ("SYSTEM\\CurrentControlSet\\Services\\OCSPSvc",  "OCSP",  new[]{ "OCSP" }),
            ("SOFTWARE\\Microsoft\\Cryptography\\MSCEP",      "NDES",  new[]{ "NDES" }),
            ("SOFTWARE\\Microsoft\\CES",                      "CEWS",  new[]{ "CEWS" }),
            ("SOFTWARE\\Microsoft\\Cryptography\\PolicyServers","CEPS",new[]{ "CEPS" }),
        };

        // Both CA prefixes map to the role name "CA", so one server can produce two "CA" lines;
        // the count is of policy paths, not roles.
        var roleMismatchByKey = new Dictionary<string, (string Role, List<string> Gpos)>(StringComparer.OrdinalIgnoreCase);
        foreach (var gpo in appliedGpos)
        {
            string gpoLbl = string.IsNullOrEmpty(gpo.Name) ? gpo.Guid : gpo.Name;
            foreach (var s in gpo.Settings)
            {
                foreach (var (prefix, roleName, allowedRoles) in adcsRolesKeys)
                {
                    if (s.Key is null || !s.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // Any allowed role that AppSettings.HasRole accepts for the server's role
                    // string exempts the setting.
                    bool roleOk = allowedRoles.Any(a => AppSettings.HasRole(role, a));
                    // A matching path whose role is held ends the prefix loop, so no later prefix
                    // is tested for that setting.
                    if (roleOk) break;
                    if (!roleMismatchByKey.TryGetValue(prefix, out var bucket))
                        roleMismatchByKey[prefix] = bucket = (roleName, []);
                    if (!bucket.Gpos.Contains(gpoLbl, StringComparer.OrdinalIgnoreCase))
                        bucket.Gpos.Add(gpoLbl);
                    // A mismatching setting is also recorded only under the first prefix it
                    // matches.
                    break;
                }
            }
        }

        var roleMismatchLabel = Tr("GPO Role-Mismatch Settings", "Paramètres GPO hors rôle");
        if (roleMismatchByKey.Count == 0)
        {
            findings.Add(new PkiRiskFinding("Security", "Good", server, role, roleMismatchLabel,
                Tr("No ADCS role-mismatch GPO settings detected on " + server + ". All ADCS-specific policy paths correspond to roles assigned to this server.",
                    "Aucun paramètre GPO hors rôle ADCS détecté sur " + server + ". Tous les chemins ADCS dans les GPOs correspondent aux rôles de ce serveur."),
                "", category));
        }
        else
        {
            // Lines are ordered by role name, so both "CA" paths appear together.
            var lines = roleMismatchByKey.Values.OrderBy(e => e.Role).Select(e =>
                $"  • Role '{e.Role}' — GPO(s): {string.Join(", ", e.Gpos)}"
            ).ToList();
            findings.Add(new PkiRiskFinding("Security", "Low", server, role, roleMismatchLabel,
                Tr($"{roleMismatchByKey.Count} ADCS role-specific policy path(s) are configured in GPOs applied to {server}, " +
                    $"but this server does not carry the corresponding role(s):\n{string.Join("\n", lines)}",
                    $"{roleMismatchByKey.Count} chemin(s) de stratégie ADCS spécifique(s) sont configurés dans des GPOs " +
                    $"appliqués à {server}, mais ce serveur ne porte pas le(s) rôle(s) correspondant(s) :\n{string.Join("\n", lines)}"),
                Tr("Review the listed GPOs and remove ADCS role-specific settings from any GPO linked to OUs that do not exclusively contain servers of that ADCS role. " +
                    "Scope GPOs by role to avoid dead configuration and unintended policy drift.",
                    "Vérifiez les GPOs listés et supprimez les paramètres spécifiques au rôle ADCS des GPOs liés à des UOs ne contenant pas uniquement des serveurs de ce rôle."),
                category));
        }

        // When settings exist, four findings are returned, one per check, each either "Good" or a
        // list of examples.
        return findings;
    }

    // ── HSM issued-certificate aggregation ────────────────────────────────────
    private static async Task<List<PkiRiskFinding>> GatherHsmIssuedCertFindingsAsync(List<CaInfo> caList)
    {
        // Every CA's check is started before any is awaited, so the checks run concurrently.
        var tasks = caList.Select(ca => RunLocalCaHealthChecksAsync(ca));
        // WhenAll keeps results in caList order. If any check faults, the await rethrows, so no
        // findings are returned for any CA. An empty caList gives an empty list.
        var results = await Task.WhenAll(tasks);
        return results.SelectMany(f => f).ToList();
    }

    /// <summary>
    /// Registry data as text by its type (RegistryValueKind numbers): DWORD/QWORD as decimal and
    /// hex, MULTI_SZ entries joined with "; ", an empty value as "(empty)".
    /// </summary>
    private static string RenderRegValue(string data, int type)
    {
        // Null or empty data returns "(empty)" before the type is looked at.
        if (string.IsNullOrEmpty(data)) return "(empty)";
        switch (type)
        {
            // Types 4 and 11 are RegistryValueKind.DWord and QWord. Both are shown as an unsigned
            // decimal number followed by its hex form.
            case 4:
            case 11:
                string d = data.Trim();
                // A "0x" prefix switches parsing to hex. For example, "0x1F" gives "31 (0x1F)" and
                // "10" gives "10 (0xA)".
                bool hex = d.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
                if (ulong.TryParse(hex ? d.Substring(2) : d, hex ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out ulong n))
                    return $"{n} (0x{n:X})";
                // Text that does not parse as an unsigned number, such as "-1", is returned
                // trimmed but otherwise unchanged.
                return d;
            // Type 7 is RegistryValueKind.MultiString. Entries may be separated by NUL or newline
            // characters.
            case 7:
                // Empty entries are dropped and the rest are trimmed. For example, "a\0b\0\0"
                // gives "a; b", and data made only of separators gives "", not "(empty)".
                return string.Join("; ", data.Split(new[] { '\0', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
            // Strings and any other type are returned exactly as stored.
            default:
                return data;
        }
    }
}
