/*
 * Holds a fixed catalog of Windows event definitions grouped by category, each naming the log,
 * numeric event ID, provider, description and whether it starts out selected. The selection itself
 * is a set of composite "log|id" strings built by Key. LoadSelection reads those strings from the
 * app key-value store through AuditService, or derives them from the DefaultEnabled entries when
 * nothing usable is stored. SaveSelection writes them back as one comma-joined string under the
 * same store key, so a save followed by a load round-trips the set. Lookups in the returned set
 * ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lordalin.Services;

/// <summary>
/// Curated, well-known Windows event IDs Lordalin can surface in the new
/// Tracked Events tab. Sorted by category and meaningful-by-default for each.
/// Each entry is independently selectable in the tab's checklist — defaults
/// here are what Lordalin turns on the first time you use the tab
/// (persisted in app_kv under key TrackedEventIds).
/// </summary>
public static class EventTrackingCatalog
{
    /// <summary>
    /// Positional record, so two EventDef values with equal fields compare equal. Only LogName and
    /// EventId feed Key, so Category, Provider and Description have no effect on the saved
    /// selection. Each entry in All has a distinct LogName/EventId pair, which keeps every key
    /// unique. For example, the Logon entry for 4624 maps to "Security|4624".
    /// </summary>
    public record EventDef(
        string Category,
        string LogName,
        int    EventId,
        string Provider,
        string Description,
        bool   DefaultEnabled);

    /// <summary>
    /// Canonical list of curated event IDs Lordalin knows how to render.
    /// DefaultEnabled = the baseline selection. Operator can flip any.
    /// </summary>
    public static readonly EventDef[] All = new EventDef[]
    {
        // ── AD CS — Certificate Services operational events ──
        // The Security-channel 4870-4900 block, plus the ESENT database
        // entries in the Application log.
        new("CA",        "Security",     4870, "Microsoft-Windows-Security-Auditing", "Certificate Services revoked a certificate.",          DefaultEnabled: true),
        new("CA",        "Security",     4871, "Microsoft-Windows-Security-Auditing", "CRL publication requested.",                           DefaultEnabled: false),
        new("CA",        "Security",     4872, "Microsoft-Windows-Security-Auditing", "CRL published.",                                       DefaultEnabled: true),
        new("CA",        "Security",     4873, "Microsoft-Windows-Security-Auditing", "Certificate request extension changed.",                DefaultEnabled: false),
        new("CA",        "Security",     4874, "Microsoft-Windows-Security-Auditing", "Certificate request attributes changed.",                DefaultEnabled: false),
        new("CA",        "Security",     4875, "Microsoft-Windows-Security-Auditing", "Certificate Services received shutdown request.",        DefaultEnabled: false),
        new("CA",        "Security",     4876, "Microsoft-Windows-Security-Auditing", "Certificate Services backup started.",                 DefaultEnabled: true),
        new("CA",        "Security",     4877, "Microsoft-Windows-Security-Auditing", "Certificate Services backup completed.",               DefaultEnabled: true),
        new("CA",        "Security",     4878, "Microsoft-Windows-Security-Auditing", "Certificate Services restore started.",                DefaultEnabled: false),
        new("CA",        "Security",     4879, "Microsoft-Windows-Security-Auditing", "Certificate Services restore completed.",              DefaultEnabled: false),
        new("CA",        "Security",     4880, "Microsoft-Windows-Security-Auditing", "Certificate Services started.",                       DefaultEnabled: true),
        new("CA",        "Security",     4881, "Microsoft-Windows-Security-Auditing", "Certificate Services stopped.",                       DefaultEnabled: true),
        new("CA",        "Security",     4882, "Microsoft-Windows-Security-Auditing", "Security permissions for Certificate Services changed.", DefaultEnabled: true),
        new("CA",        "Security",     4883, "Microsoft-Windows-Security-Auditing", "Certificate Services retrieved an archived key.",      DefaultEnabled: false),
        new("CA",        "Security",     4884, "Microsoft-Windows-Security-Auditing", "Certificate Services imported a certificate.",         DefaultEnabled: false),
        new("CA",        "Security",     4885, "Microsoft-Windows-Security-Auditing", "Audit filter for Certificate Services changed.",       DefaultEnabled: false),
        new("CA",        "Application",    39, "ESENT",                                "ADCS database engine started.",                      DefaultEnabled: false),
        new("CA",        "Application",   100, "ESENT",                                "Database recovery completed.",                       DefaultEnabled: false),
        new("CA",        "Security",     4886, "Microsoft-Windows-Security-Auditing", "Certificate request received.",                        DefaultEnabled: false),
        new("CA",        "Security",     4887, "Microsoft-Windows-Security-Auditing", "Certificate request approved / issued.",               DefaultEnabled: true),
        new("CA",        "Security",     4888, "Microsoft-Windows-Security-Auditing", "Certificate request denied.",                          DefaultEnabled: true),
        new("CA",        "Security",     4889, "Microsoft-Windows-Security-Auditing", "Certificate request set to pending.",                  DefaultEnabled: true),
        new("CA",        "Security",     4890, "Microsoft-Windows-Security-Auditing", "Certificate manager settings changed.",                DefaultEnabled: true),
        new("CA",        "Security",     4891, "Microsoft-Windows-Security-Auditing", "Configuration entry changed in the CA.",               DefaultEnabled: true),
        new("CA",        "Security",     4892, "Microsoft-Windows-Security-Auditing", "Property of the CA changed.",                          DefaultEnabled: true),
        new("CA",        "Security",     4893, "Microsoft-Windows-Security-Auditing", "CA archived a private key.",                           DefaultEnabled: false),
        new("CA",        "Security",     4894, "Microsoft-Windows-Security-Auditing", "CA imported and archived a private key.",              DefaultEnabled: false),
        new("CA",        "Security",     4895, "Microsoft-Windows-Security-Auditing", "CA certificate published to Active Directory.",          DefaultEnabled: true),
        new("CA",        "Security",     4896, "Microsoft-Windows-Security-Auditing", "Certificate database rows deleted.",                    DefaultEnabled: true),
        new("CA",        "Security",     4897, "Microsoft-Windows-Security-Auditing", "Role separation enabled.",                              DefaultEnabled: true),
        new("CA",        "Security",     4898, "Microsoft-Windows-Security-Auditing", "Certificate Services loaded a template.",               DefaultEnabled: false),
        new("CA",        "Security",     4899, "Microsoft-Windows-Security-Auditing", "Certificate template updated in AD.",                  DefaultEnabled: false),
        new("CA",        "Security",     4900, "Microsoft-Windows-Security-Auditing", "Certificate template security descriptor updated.",      DefaultEnabled: false),
        // System-log adjacent to the CA: SCM start/stop entries for CertSvc
        // itself. Both 7035 and 7036 are enabled by default.
        new("CA",        "System",       7035, "Service Control Manager",                "CertSvc start / stop control sent (filtered to CertSvc).", DefaultEnabled: true),
        new("CA",        "System",       7036, "Service Control Manager",                "CertSvc entered Started/Stopped state (filtered).",        DefaultEnabled: true),

        // ── Logon / session ──
        new("Logon",     "Security",     4624, "Microsoft-Windows-Security-Auditing", "An account was successfully logged on.",              DefaultEnabled: true),
        new("Logon",     "Security",     4625, "Microsoft-Windows-Security-Auditing", "An account failed to log on.",                        DefaultEnabled: true),
        new("Logon",     "Security",     4634, "Microsoft-Windows-Security-Auditing", "An account was logged off.",                          DefaultEnabled: false),
        new("Logon",     "Security",     4647, "Microsoft-Windows-Security-Auditing", "User initiated logoff.",                              DefaultEnabled: false),
        new("Logon",     "Security",     4648, "Microsoft-Windows-Security-Auditing", "Logon attempted using explicit credentials.",          DefaultEnabled: true),
        new("Logon",     "Security",     4672, "Microsoft-Windows-Security-Auditing", "Special privileges assigned to a new logon (admin).", DefaultEnabled: true),
        new("Logon",     "Security",     4768, "Microsoft-Windows-Security-Auditing", "Kerberos TGT was requested.",                          DefaultEnabled: false),
        new("Logon",     "Security",     4769, "Microsoft-Windows-Security-Auditing", "Kerberos service ticket was requested.",               DefaultEnabled: false),
        new("Logon",     "Security",     4776, "Microsoft-Windows-Security-Auditing", "Domain controller attempted to validate credentials.", DefaultEnabled: false),
        new("Logon",     "Security",     4778, "Microsoft-Windows-Security-Auditing", "A session was reconnected to a Window Station.",       DefaultEnabled: false),
        new("Logon",     "Security",     4779, "Microsoft-Windows-Security-Auditing", "A session was disconnected from a Window Station.",   DefaultEnabled: false),

        // ── Remote PowerShell ──
        new("RemotePS",  "Microsoft-Windows-WinRM/Operational", 91,   "Microsoft-Windows-WinRM",   "WinRM session created.",                    DefaultEnabled: true),
        new("RemotePS",  "Microsoft-Windows-WinRM/Operational", 142,  "Microsoft-Windows-WinRM",   "WinRM service rejected request (auth/policy).", DefaultEnabled: true),
        new("RemotePS",  "Microsoft-Windows-WinRM/Operational", 169,  "Microsoft-Windows-WinRM",   "User authenticated to WinRM (with mechanism).", DefaultEnabled: true),
        new("RemotePS",  "Microsoft-Windows-PowerShell/Operational", 4103, "Microsoft-Windows-PowerShell", "PowerShell module logging — pipeline executed.", DefaultEnabled: false),
        new("RemotePS",  "Microsoft-Windows-PowerShell/Operational", 4104, "Microsoft-Windows-PowerShell", "PowerShell script block logging — content recorded.", DefaultEnabled: true),
        new("RemotePS",  "Microsoft-Windows-PowerShell/Operational", 53504, "Microsoft-Windows-PowerShell", "PowerShell remote session connected to user.", DefaultEnabled: true),
        new("RemotePS",  "Windows PowerShell",                   400,  "PowerShell",               "Engine state changed (session start).",      DefaultEnabled: false),
        new("RemotePS",  "Windows PowerShell",                   403,  "PowerShell",               "Engine state changed (session stop).",       DefaultEnabled: false),
        new("RemotePS",  "Windows PowerShell",                   600,  "PowerShell",               "Provider lifecycle event.",                  DefaultEnabled: false),
        new("RemotePS",  "Windows PowerShell",                   800,  "PowerShell",               "Pipeline execution detail.",                 DefaultEnabled: false),
    };

    /// <summary>Stable composite key — used in the saved selection.</summary>
    public static string Key(string logName, int id) => $"{logName}|{id}";

    /// <summary>
    /// Read the user's selection from app_kv, or fall back to baseline defaults
    /// the first time. Returns a HashSet of Key() strings.
    /// </summary>
    public static System.Collections.Generic.HashSet<string> LoadSelection()
    {
        // Must stay identical to the literal used in SaveSelection. Otherwise saves and loads
        // would address different entries in the store.
        const string kKey = "TrackedEventIds";
        // Whatever comes back is tested only with IsNullOrWhiteSpace below, so a stored null,
        // empty or whitespace-only value all count as "nothing saved yet".
        var saved = AuditService.GetAppKv(kKey, "");
        // A stored empty string also takes this branch. Saving an empty collection therefore joins
        // to an empty string, and the next load returns the defaults rather than an empty set.
        if (string.IsNullOrWhiteSpace(saved))
        {
            // First use — fall back to the catalog's baseline selection.
            var defaults = All.Where(e => e.DefaultEnabled).Select(e => Key(e.LogName, e.EventId)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The set is built fresh on every call from the DefaultEnabled flags, so a caller
            // mutating it does not change All. Like the loaded set, it compares keys with
            // OrdinalIgnoreCase, so callers can test membership with Key() output in any casing.
            return defaults;
        }

        // Parses the inverse of SaveSelection's comma join. Keys built by Key from the shown log
        // names contain no commas, so each piece is one whole key. RemoveEmptyEntries drops the
        // gaps from doubled commas such as "a,,b". Trim followed by the Length check also discards
        // pieces that were only spaces. The case-insensitive set collapses duplicates, so
        // "Security|4624, security|4624" yields one entry. No check is made that a key still
        // matches an entry in All.
        var loaded = saved.Split(',', StringSplitOptions.RemoveEmptyEntries)
                          .Select(s => s.Trim())
                          .Where(s => s.Length > 0)
                          .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Returns exactly what was stored, without merging in entries added to All later. A newly
        // added default-enabled event only appears for users who have never saved a selection.
        return loaded;
    }

    /// <summary>
    /// Writes whatever strings the caller passes, in enumeration order. Order does not matter
    /// because LoadSelection rebuilds a set. The strings are expected to be Key() output, since
    /// LoadSelection splits on commas and a key containing one would come back as two pieces. For
    /// instance, keys "Security|4624" and "System|7036" are stored as "Security|4624,System|7036".
    /// </summary>
    public static void SaveSelection(IEnumerable<string> keys) =>
        AuditService.SetAppKv("TrackedEventIds", string.Join(",", keys));
}
