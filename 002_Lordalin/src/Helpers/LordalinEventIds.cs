/*
 * Keeps a fixed catalog that maps each tracked action name to a numeric event ID, a category label
 * and a description, all held in one static array built when the type initializes. Callers go from
 * an action string to its ID through a case-insensitive linear scan, or pull groups of entries by
 * an exact category string. The category list is recomputed from the catalog on every read rather
 * than stored, so it always reflects whichever categories the entries actually use. Each entry
 * also carries a flag that separates actions that change something from status or informational
 * events such as startup, scans and refresh progress. No member writes to shared state, so lookups
 * need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lordalin.Helpers;

/// <summary>
/// Lordalin event-ID catalog — fixed numeric IDs for every tracked action.
///
/// <para>Range allocation (FROZEN):
///   • 10000-10099  application lifecycle (startup, update, repair, install, migrate, backup, restore, …)
///   • 10100-10199  authentication (PIN, TOTP, …)
///   • 10200-10299  certificate operations (issue, revoke, deny, deleterow, publish, …)
///   • 10300-10399  risk acceptance
///   • 10400-10499  scheduled tasks
///   • 10500-10599  settings / configuration
///   • 10600-10699  PKI servers / groups
///   • 10700-10799  cross-forest / workgroup
///   • 10800-10899  collector / survey / sync
/// </para>
///
/// <para>Do NOT reuse a retired ID. Adding new actions: pick the next free ID in the appropriate
/// range, append to <see cref="All"/>, and NEVER change existing entries.</para>
/// </summary>
public static class LordalinEventIds
{
    /// <summary>Human-readable category buckets used by the catalog entries.</summary>
    public const string CatLifecycle  = "Application lifecycle";
    /// <summary>
    /// The category constants are the only values that ByCategory is meant to receive, because it
    /// compares ordinally with no case folding. A caller passing "authentication / access" gets an
    /// empty sequence, while passing CatAuth gets the eight entries 10100-10107. Every constant
    /// here is used by at least one entry, so the Categories property yields all nine in the order
    /// their blocks appear below.
    /// </summary>
    public const string CatAuth       = "Authentication / access";
    public const string CatCertOps    = "Certificate operations";
    public const string CatRisk       = "Risk acceptance";
    public const string CatTasks      = "Scheduled tasks";
    public const string CatSettings   = "Settings / configuration";
    /// <summary>
    /// Covers both the server inventory actions and the group actions; the three group-refresh
    /// progress events under this label (10613-10615) are marked as non-change actions, so
    /// filtering by this category alone mixes change and status events.
    /// </summary>
    public const string CatPkiAssets  = "PKI servers and groups";
    /// <summary>
    /// Only four entries use this label (10700-10703), and one of them, the discovery check, is
    /// flagged as not changing anything.
    /// </summary>
    public const string CatForest     = "Cross-forest / workgroup";
    /// <summary>
    /// Besides collector and survey actions, this label also holds the CA Sync service lifecycle
    /// events (10809-10813), so a category filter here returns both import activity and service
    /// install, start, stop and remove events.
    /// </summary>
    public const string CatCollector  = "Collector / survey / sync";

    /// <summary>Look up the canonical Event-ID for an action string. Case-insensitive.</summary>
    public static int? GetIdFor(string action)
    {
        // Null and empty input return null before any scan, so callers can pass an unchecked
        // string and treat null uniformly as "no catalog ID". A whitespace-only string is not
        // caught here; it falls through to the loop and, since no action is blank, ends as null
        // too.
        if (string.IsNullOrEmpty(action)) return null;
        // The scan walks the entries in declaration order and returns on the first match, so a
        // lookup costs up to one comparison per entry. For example, GetIdFor("PublishCRLs") passes
        // the 13 lifecycle entries, the 8 authentication entries and 4 certificate entries before
        // returning 10204. If two entries ever carried the same action text, the earlier one's ID
        // would always win.
        foreach (var e in All)
        {
            // OrdinalIgnoreCase folds letter case but compares every other character exactly, with
            // no trimming and no ignoring of spaces. So "revokecertificate" resolves to 10201, but
            // "DeleteADTemplate" returns null because the catalog spells that action "Delete AD
            // Template" with spaces, and "Recreate Default Templates" likewise must be passed with
            // its spaces.
            if (string.Equals(e.Action, action, StringComparison.OrdinalIgnoreCase))
                return e.Id;
        }
        // Reached whenever no entry's action matches, for example for an action name that was
        // never added to the catalog; callers get null rather than an exception or a fallback ID,
        // so they must decide themselves how to log an uncatalogued action.
        return null;
    }

    /// <summary>Filter the catalog by category (case-sensitive equality with the canonical
    /// category strings above).</summary>
    public static IEnumerable<Entry> ByCategory(string category) =>
        All.Where(e => string.Equals(e.Category, category, StringComparison.Ordinal));

    /// <summary>Distinct category strings currently in the catalog, in catalog order.</summary>
    public static IReadOnlyList<string> Categories =>
        All.Select(e => e.Category).Distinct().ToList();

    /// <summary>The canonical catalog. Append-only.</summary>
    public static readonly IReadOnlyList<Entry> All = new[]
    {
        // ── Application lifecycle (10000-10099) ────────────────────────────────
        new Entry(10000, "AppStartup",            CatLifecycle, "Lordalin process started. Logs elevation diagnostic + configured live DB.", IsChangeAction: false),
        new Entry(10001, "AppUpdate",             CatLifecycle, "Update check ran and downloaded/applied a new build."),
        new Entry(10002, "AppRepair",             CatLifecycle, "Operator requested a Repair (re-download and reinstall current version)."),
        new Entry(10003, "VersionInstall",        CatLifecycle, "New Lordalin version was installed (auto- or operator-triggered)."),
        new Entry(10004, "DatabaseMigration",     CatLifecycle, "Live DB schema migration completed (e.g. SQLite → MySQL row copy)."),
        new Entry(10005, "MigrateLordalin",        CatLifecycle, "Operator migrated Lordalin data store between machines."),
        new Entry(10006, "BackupLordalin",         CatLifecycle, "Lordalin data store was backed up."),
        new Entry(10007, "RestoreLordalin",        CatLifecycle, "Lordalin data store was restored from backup."),
        new Entry(10008, "DataMoved",             CatLifecycle, "Lordalin data location changed."),
        new Entry(10009, "DeleteTempFiles",       CatLifecycle, "Temporary files (collector packages, exports) deleted."),
        new Entry(10010, "Activated",             CatLifecycle, "License activation code applied."),
        new Entry(10011, "SmtpTest",              CatLifecycle, "SMTP relay configuration test sent."),
        new Entry(10012, "ExportAuditLog",        CatLifecycle, "Audit-log export to CSV / external file performed."),

        // ── Authentication / access (10100-10199) ──────────────────────────────
        new Entry(10100, "PINBypassed",           CatAuth, "App Settings PIN was bypassed (operator enabled bypass mode)."),
        new Entry(10101, "PINVerified",           CatAuth, "App Settings PIN entered correctly — unlock granted."),
        new Entry(10102, "ChangePIN",             CatAuth, "App Settings PIN was changed."),
        new Entry(10103, "TOTPRegistered",        CatAuth, "TOTP second-factor registered for a user."),
        new Entry(10104, "TOTPRemoved",           CatAuth, "TOTP second-factor de-registered for a user."),
        new Entry(10105, "TOTPVerified",          CatAuth, "TOTP code entered correctly to authorize a destructive operation."),
        new Entry(10106, "TOTPDenied",            CatAuth, "TOTP verification failed — destructive operation cancelled."),
        new Entry(10107, "SettingsAutoLocked",    CatAuth, "App Settings auto-locked after idle timeout."),

        // ── Certificate operations (10200-10299) ───────────────────────────────
        new Entry(10200, "IssueCertificate",      CatCertOps, "Operator approved a pending request — certificate issued."),
        new Entry(10201, "RevokeCertificate",     CatCertOps, "Operator revoked an issued certificate (single or bulk)."),
        new Entry(10202, "DenyCertificate",       CatCertOps, "Operator denied a pending certificate request."),
        new Entry(10203, "DeleteRequest",         CatCertOps, "Operator deleted a request row from the CA database (certutil -deleterow)."),
        new Entry(10204, "PublishCRLs",           CatCertOps, "CRL publication kicked off across one or more CAs."),
        new Entry(10205, "PublishTemplate",       CatCertOps, "Certificate template published to a CA's issuance list."),
        new Entry(10206, "UnpublishTemplate",     CatCertOps, "Certificate template removed from a CA's issuance list."),
        new Entry(10207, "Delete AD Template",    CatCertOps, "AD certificate template object deleted from the forest."),
        new Entry(10208, "DeleteNTAuthCert",      CatCertOps, "Entry removed from the NTAuthCertificates store in AD."),
        new Entry(10209, "EolCertEmail",          CatCertOps, "End-of-life certificate notification email dispatched."),
        new Entry(10210, "DeleteFromCaDb",        CatCertOps, "Operator deleted a row from the CA database via Cert Finder (certutil -deleterow)."),
        new Entry(10211, "DeleteOrphanedKey",     CatCertOps, "Operator removed an orphaned private key from the host's key store."),
        new Entry(10212, "CreateCertificateTemplate", CatCertOps, "Operator created a new certificate template via Operations → Templates → Create."),
        new Entry(10213, "UpdateCertificateTemplate", CatCertOps, "Operator edited an existing certificate template via Operations → Templates → row context menu → Edit."),
        new Entry(10214, "DeleteCertificateTemplate", CatCertOps, "Operator deleted a certificate template via Operations → Templates → row context menu → Delete (OTP-gated)."),
        new Entry(10215, "AcceptTemplateRisk", CatCertOps, "Operator accepted a Critical pre-flight finding on a template (justification + PIN required)."),
        new Entry(10216, "SubmitCertRequest", CatCertOps, "Operator submitted a certificate request (CSR) to a CA via Operations → Submit a Request (left pending for manual approval)."),
        new Entry(10217, "Recreate Default Templates", CatCertOps, "Operator deleted all built-in default templates and reinstalled the factory set (certutil -InstallDefaultTemplates), OTP-gated."),
        new Entry(10218, "GenerateAcmeClientKey", CatCertOps, "Operator generated an ACME client EAB credential (key-id + HMAC) in Operations → ACME Clients."),
        new Entry(10219, "RevokeAcmeClientKey", CatCertOps, "Operator revoked an ACME client EAB credential."),
        new Entry(10220, "RemoveAcmeClientKey", CatCertOps, "Operator removed an ACME client EAB credential."),
        new Entry(10221, "CreateAcmeGmsa", CatCertOps, "ACME onboarding created (or confirmed) the connector's group-managed service account in AD."),
        new Entry(10222, "InstallAcmeGmsa", CatCertOps, "ACME onboarding installed the connector gMSA on this host (NetAddServiceAccount)."),
        new Entry(10223, "CreateAcmeFirewallRule", CatCertOps, "ACME onboarding created a restrictive inbound Windows Firewall rule for the ACME directory port (all profiles)."),
        new Entry(10224, "RemoveAcmeFirewallRule", CatCertOps, "ACME teardown removed the inbound Windows Firewall rule(s) for the ACME directory port."),
        new Entry(10225, "UninstallAcmeGmsa", CatCertOps, "ACME teardown uninstalled the connector gMSA from this host (NetRemoveServiceAccount)."),
        new Entry(10226, "DeleteAcmeGmsa", CatCertOps, "ACME teardown deleted the connector gMSA object from AD."),
        new Entry(10227, "InstallAcmeService", CatCertOps, "ACME onboarding installed + started the Lordalin ACME Connector Windows service (sc.exe, gMSA identity)."),
        new Entry(10228, "RemoveAcmeService", CatCertOps, "ACME teardown stopped + deleted the Lordalin ACME Connector Windows service."),

        // ── Risk acceptance (10300-10399) ──────────────────────────────────────
        new Entry(10300, "AcceptRisk",            CatRisk, "Operator accepted risk on a Templates / Assessment finding."),
        new Entry(10301, "RemoveAcceptedRisk",    CatRisk, "Accepted-risk entry removed."),
        new Entry(10302, "AcceptGpoRisk",         CatRisk, "Operator accepted risk on a GPO-related finding."),
        new Entry(10303, "RemoveAcceptedGpoRisk", CatRisk, "Accepted-risk entry for a GPO finding removed."),
        new Entry(10304, "UndoArchiveDeletion",   CatRisk, "Restore of a previously-archived deletion record."),

        // ── Scheduled tasks (10400-10499) ──────────────────────────────────────
        new Entry(10400, "CreateLocalTask",       CatTasks, "Local scheduled task created via Backup-Lordalin flyout."),
        new Entry(10401, "DeleteLocalTask",       CatTasks, "Local scheduled task deleted."),
        new Entry(10402, "RunLocalTask",          CatTasks, "Local scheduled task run on-demand."),
        new Entry(10403, "RunOtherTask",          CatTasks, "Scheduled task on another (remote) host run on-demand."),
        new Entry(10404, "DeleteOtherTask",       CatTasks, "Scheduled task on another (remote) host deleted."),
        new Entry(10405, "RunScheduledTask",      CatTasks, "Generic scheduled-task run action (Scheduled Tasks UI)."),
        new Entry(10406, "RemoveTask",            CatTasks, "Scheduled task removed from one or more CA servers."),
        new Entry(10407, "RemoveTaskFiles",       CatTasks, "Task script / output files removed from disk."),
        new Entry(10408, "RenameScheduledTasks",  CatTasks, "Lordalin-managed task names migrated to a new naming convention."),

        // ── Settings / configuration (10500-10599) ─────────────────────────────
        new Entry(10500, "SettingChanged",        CatSettings, "Granular setting modified (catch-all for diff-tracking changes)."),
        new Entry(10501, "SettingsSaved",         CatSettings, "Settings → Save & Apply committed a panel of changes."),
        new Entry(10502, "ResetSettings",         CatSettings, "Application reset to OOBE state (HKLM\\BrivaRia\\Lordalin + AppData cleared)."),
        new Entry(10503, "RegistryEdit",          CatSettings, "Remote registry value changed via the Registry editor flyout."),
        new Entry(10504, "MscepRegistryEdit",     CatSettings, "MSCEP registry value changed (IIS restart follows)."),
        new Entry(10505, "SaveDocRepoUrl",        CatSettings, "Documentation repository URL saved."),
        new Entry(10506, "ClearDocRepoUrl",       CatSettings, "Documentation repository URL cleared."),
        new Entry(10507, "SaveTimings",           CatSettings, "Assessment-run timing metrics persisted."),
        new Entry(10508, "GrantLogonAsService",   CatSettings, "SeServiceLogonRight granted to a service account."),

        // ── PKI servers and groups (10600-10699) ───────────────────────────────
        new Entry(10600, "AddPkiServer",          CatPkiAssets, "PKI server added to Lordalin's managed inventory."),
        new Entry(10601, "RemovePkiServer",       CatPkiAssets, "PKI server removed from Lordalin's managed inventory."),
        new Entry(10602, "UpdatePkiServerRole",   CatPkiAssets, "Role flags updated on a PKI server (CA / NDES / CEPS / etc.)."),
        new Entry(10603, "UpdatePkiServerSource", CatPkiAssets, "Discovery source updated on a PKI server."),
        new Entry(10604, "DetectPkiServerRole",   CatPkiAssets, "Automatic role-detection ran for a PKI server."),
        new Entry(10605, "AddServer",             CatPkiAssets, "Server added to Lordalin (generic; superset of AddPkiServer)."),
        new Entry(10606, "RemoveServer",          CatPkiAssets, "Server removed from Lordalin."),
        new Entry(10607, "AddPkiGroup",           CatPkiAssets, "PKI group definition added."),
        new Entry(10608, "RemovePkiGroup",        CatPkiAssets, "PKI group definition removed."),
        new Entry(10609, "AddGroupMember",        CatPkiAssets, "Member added to a tracked PKI group."),
        new Entry(10610, "RemoveGroupMember",     CatPkiAssets, "Member removed from a tracked PKI group."),
        new Entry(10611, "SavePkiGroupConfig",    CatPkiAssets, "PKI group configuration saved."),
        new Entry(10612, "ClearPkiGroupConfig",   CatPkiAssets, "PKI group configuration cleared."),
        new Entry(10613, "GroupRefreshStart",     CatPkiAssets, "PKI group membership refresh started.", IsChangeAction: false),
        new Entry(10614, "GroupRefreshComplete",  CatPkiAssets, "PKI group membership refresh completed.", IsChangeAction: false),
        new Entry(10615, "GroupRefreshFailed",    CatPkiAssets, "PKI group membership refresh failed.", IsChangeAction: false),

        // ── Cross-forest / workgroup (10700-10799) ─────────────────────────────
        new Entry(10700, "AddForeignForest",          CatForest, "Foreign forest added to the cross-forest scanning registry."),
        new Entry(10701, "RemoveForeignForest",       CatForest, "Foreign forest removed from the cross-forest scanning registry."),
        new Entry(10702, "ForeignForestDiscovery",    CatForest, "Foreign-forest pre-flight discovery / reachability check ran.", IsChangeAction: false),
        new Entry(10703, "WorkgroupCreds",            CatForest, "Workgroup-mode credentials saved or cleared."),

        // ── Collector / survey / sync (10800-10899) ────────────────────────────
        new Entry(10800, "CollectorDownload",         CatCollector, "Collector package created and offered for download.", IsChangeAction: false),
        new Entry(10801, "CollectorImport",           CatCollector, "Collector package imported into Lordalin."),
        new Entry(10802, "ImportCollection",          CatCollector, "Generic data-collection import (server-scan batches, etc.)."),
        new Entry(10803, "DeleteCollectorSession",    CatCollector, "Collector session row deleted from Lordalin."),
        new Entry(10804, "ConductSurvey",             CatCollector, "Operational Readiness Survey unlocked for editing."),
        new Entry(10805, "CommitSurvey",              CatCollector, "Operational Readiness Survey committed to the audit DB."),
        new Entry(10806, "ClearSurvey",               CatCollector, "Survey answers cleared (with accepted-risk entries)."),
        new Entry(10807, "ScanLaunched",              CatCollector, "Scan / assessment run kicked off.", IsChangeAction: false),
        new Entry(10808, "AddUserReference",          CatCollector, "User added a reference URL to a control."),
        new Entry(10809, "CaSyncReset",               CatCollector, "CA Sync state reset (clears synced cert data)."),
        new Entry(10810, "CaSyncServiceInstall",      CatCollector, "LordalinCaSync Windows service installed."),
        new Entry(10811, "CaSyncServiceRemove",       CatCollector, "LordalinCaSync Windows service removed."),
        new Entry(10812, "CaSyncServiceStart",        CatCollector, "LordalinCaSync Windows service started."),
        new Entry(10813, "CaSyncServiceStop",         CatCollector, "LordalinCaSync Windows service stopped."),
    };

    /// <summary>
    /// Positional record, so each entry is immutable and two entries with the same five values
    /// compare equal. IsChangeAction defaults to true, which means only entries that explicitly
    /// pass false count as non-change events: 10000, 10613, 10614, 10615, 10702, 10800 and 10807.
    /// Code that wants only state-changing actions can filter All on this flag, for example
    /// All.Where(e =&gt; e.IsChangeAction) drops those seven. Id, Action and Category are plain
    /// fields with no validation, so range membership and uniqueness hold only because the entries
    /// above are written that way.
    /// </summary>
    public sealed record Entry(int Id, string Action, string Category, string Description, bool IsChangeAction = true);
}
