using System.Runtime.InteropServices;
using System.ServiceProcess;
using Lordalin.Models;

namespace Lordalin.Services;

/// <summary>
/// Wizard-style provisioning, and removal, of the ACME connector on this host. It covers the gMSA the
/// connector runs as (created in AD and installed on this server), the "Log on as a service" right, a
/// hardened issuing template published on the chosen CAs, a Windows Firewall rule for the connector's
/// port, and the connector itself as a Windows service.
///
/// Every step is optional. Each step returns its own <see cref="Result"/>, so the wizard can show a
/// per-step pass/fail checklist instead of aborting on the first failure.
/// </summary>
public static class AcmeProvisioningService
{
    public enum Step { CreateGmsa, InstallGmsa, GrantLogon, CreateTemplate, PublishTemplate, FirewallRule, InstallService }

    public sealed record Result(Step Step, string Title, bool Ok, bool Skipped, string Message);

    /// <summary>What the wizard asked to do.</summary>
    public sealed class Request
    {
        /// <summary>sAMAccountName of the connector's gMSA (e.g. "svc-lordalin-acme$"); the trailing $ is optional.</summary>
        public string GmsaName = "";
        public bool CreateGmsa;
        public bool InstallGmsa;
        public bool GrantLogon;
        /// <summary>Template name (e.g. "LordalinAcmeChallenge").</summary>
        public string TemplateName = "";
        public bool CreateTemplate;
        /// <summary>Names of the CAs to publish the template on.</summary>
        public IReadOnlyList<string> PublishCaNames = Array.Empty<string>();
        public bool PublishTemplate;
        /// <summary>TCP port the connector listens on (default 443).</summary>
        public int DirectoryPort = 443;
        public bool FirewallRule;
        public bool InstallService;
        /// <summary>Validity of the certificates issued from the template, in days (clamped to 1–364).</summary>
        public int CertValidityDays = 90;

        /// <summary>
        /// The CreateGmsa, CreateTemplate and PublishTemplate steps write to AD, so they need an
        /// OTP. The InstallGmsa, GrantLogon, FirewallRule and InstallService steps change this
        /// host, so they need elevation. The caller must enforce both, because Run checks neither.
        /// </summary>
        public bool RequiresOtp => CreateGmsa || CreateTemplate || PublishTemplate;
        public bool RequiresAdmin => InstallGmsa || GrantLogon || FirewallRule || InstallService;
    }

    /// <summary>Runs the selected steps in the order of <see cref="Step"/>: the gMSA is created and installed,
    /// and the template created and published, before the service is installed and started.</summary>
    /// <param name="onProgress">(done, total, message) fired before each selected step and once at the end.</param>
    public static List<Result> Run(Request req, Action<int, int, string>? onProgress = null)
    {
        if (req is null) throw new ArgumentNullException(nameof(req));
        var results = new List<Result>();

        // Counts only the selected steps. Prog reports done before incrementing, so the callback
        // sees 0..total-1 for the steps and total for the final "Done" call.
        int total = (req.CreateGmsa ? 1 : 0) + (req.InstallGmsa ? 1 : 0) + (req.GrantLogon ? 1 : 0)
                  + (req.CreateTemplate ? 1 : 0) + (req.PublishTemplate ? 1 : 0)
                  + (req.FirewallRule ? 1 : 0) + (req.InstallService ? 1 : 0);
        int done = 0;
        void Prog(string m) { AppLogger.Verbose("AcmeProvisioning: " + m); onProgress?.Invoke(done, total, m); }

        // bareName drops any "DOMAIN\" prefix and the trailing $. The AD calls take bareName, and
        // the host and logon-right calls take samName. Example: "CORP\svc-x$" becomes "svc-x" and
        // "svc-x$".
        string bareName = NormalizeBareName(req.GmsaName);
        // An empty bareName gives an empty samName rather than just "$", so each step's empty-name
        // check can reject it.
        string samName = string.IsNullOrEmpty(bareName) ? "" : bareName + "$";

        // ── 1. gMSA in AD (an existing gMSA is confirmed, not failed). ────────────────────────────────
        if (req.CreateGmsa)
        {
            Prog("Creating service account (gMSA) " + samName + "…");
            results.Add(Guard(Step.CreateGmsa, "Create service account (gMSA)", () =>
            {
                if (string.IsNullOrEmpty(bareName)) throw new InvalidOperationException("No gMSA name was provided.");
                string dn = LdapService.CreateGmsa(bareName);
                AuditService.Log("CreateAcmeGmsa", samName, "gMSA created/confirmed at " + dn + ".", true);
                return "gMSA " + samName + " is present in AD.";
            }));
            done++;
        }

        // ── 2. gMSA on this server (netapi32 NetAddServiceAccount) — a failure is reported as skipped, not fatal. ─
        if (req.InstallGmsa)
        {
            Prog("Installing gMSA " + samName + " on this server…");
            try
            {
                if (string.IsNullOrEmpty(samName)) throw new InvalidOperationException("No gMSA name was provided.");
                // The progress callback is not passed here, so a retry wait inside InstallGmsa
                // looks like a pause between the outer Prog calls.
                var (ok, msg) = InstallGmsa(samName);
                if (ok) { AuditService.Log("InstallAcmeGmsa", samName, msg, true); results.Add(new Result(Step.InstallGmsa, "Install gMSA on this server", true, false, msg)); }
                else
                {
                    // Not fatal: the service manager retrieves the gMSA's managed password from AD when the
                    // service starts, so the later Install+Start step may still succeed.
                    string advisory = msg + " — continuing anyway: the ACME service retrieves the gMSA's managed " +
                        "password from AD when it starts (SCM gMSA model), so an explicit host install is not required.";
                    AuditService.Log("InstallAcmeGmsa", samName, advisory, false);
                    // A failed host install is still recorded with Ok true and Skipped true. The
                    // final "N of M succeeded" count therefore includes it, and only an exception
                    // from this block gives Ok false.
                    results.Add(new Result(Step.InstallGmsa, "Install gMSA on this server", true, true, advisory));
                }
            }
            catch (Exception ex) { AppLogger.Error($"AcmeProvisioning [InstallGmsa] failed: {ex.Message}", null); results.Add(new Result(Step.InstallGmsa, "Install gMSA on this server", false, false, ex.Message)); }
            done++;
        }

        // ── 3. "Log on as a service" right. ───────────────────────────────────────────────────────────
        if (req.GrantLogon)
        {
            Prog("Granting 'Log on as a service' to " + samName + "…");
            results.Add(Guard(Step.GrantLogon, "Grant \"Log on as a service\"", () =>
            {
                if (string.IsNullOrEmpty(samName)) throw new InvalidOperationException("No gMSA name was provided.");
                var (ok, msg) = CaSyncServiceHelper.GrantLogonAsServiceRight(samName);
                if (!ok) throw new InvalidOperationException(msg);
                AuditService.Log("GrantLogonAsService", samName, "SeServiceLogonRight granted for the ACME connector service. " + msg, true);
                return msg;
            }));
            done++;
        }

        // ── 4. Issuing template (an existing matching template is left unchanged). ─────────────────────
        if (req.CreateTemplate)
        {
            Prog("Creating issuing template '" + req.TemplateName + "'…");
            results.Add(Guard(Step.CreateTemplate, "Create issuing template", () =>
            {
                if (string.IsNullOrWhiteSpace(req.TemplateName)) throw new InvalidOperationException("No template name was provided.");
                // A template needs a gMSA even when the gMSA steps are not selected, because the
                // model names it as the only enroller.
                if (string.IsNullOrEmpty(samName)) throw new InvalidOperationException("A gMSA must be named — it is the template's sole enroller.");
                // The trimmed name is used for AD, but Prog and the Publish step read the raw
                // TemplateName. Publish trims it separately.
                string n = req.TemplateName.Trim();
                TemplateModel model = BuildAcmeTemplateModel(n, samName, req.CertValidityDays);
                // The model is built before the existence check, so it serves both the comparison
                // and the create or update call.
                if (LdapService.TemplateExists(n))
                {
                    // Enforce rather than leave a mismatch behind: a pre-existing, differently-configured
                    // template is updated to the hardened configuration.
                    if (LdapService.TemplateMatchesModel(model, out string? diffs))
                    {
                        AuditService.Log("CreateCertificateTemplate", n, "Template already present and matches the hardened ACME config; left unchanged.", true);
                        return "Template '" + n + "' already exists and matches the hardened ACME config — left unchanged.";
                    }
                    LdapService.UpdateCertificateTemplate(model);
                    AuditService.Log("UpdateCertificateTemplate", n, $"Existing template updated to the hardened ACME config ({diffs}; Server-Auth only, {req.CertValidityDays}d, sole enroller {samName}).", true);
                    return $"Template '{n}' already existed and differed ({diffs}) — updated to the hardened ACME config.";
                }
                LdapService.CreateCertificateTemplate(model);
                AuditService.Log("CreateCertificateTemplate", n, $"Hardened ACME template (Server-Auth only, {req.CertValidityDays}d, sole enroller {samName}).", true);
                return $"Template '{n}' created (Server-Auth only; enroll = {samName}).";
            }));
            done++;
        }

        // ── 5. Publish on the chosen CAs. ─────────────────────────────────────────────────────────────
        if (req.PublishTemplate)
        {
            // Blank names are dropped and duplicates removed case-insensitively, so " CA1" and
            // "ca1" are not published twice. This runs before Prog so the progress text shows the
            // real count.
            var cas = (req.PublishCaNames ?? Array.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Prog($"Publishing '{req.TemplateName}' on {cas.Count} CA(s)…");
            results.Add(Guard(Step.PublishTemplate, "Publish template on CAs", () =>
            {
                if (string.IsNullOrWhiteSpace(req.TemplateName)) throw new InvalidOperationException("No template name was provided.");
                if (cas.Count == 0) throw new InvalidOperationException("No CAs were selected for publication.");
                var ok = new List<string>(); var fail = new List<string>();
                foreach (var ca in cas)
                {
                    try { LdapService.PublishTemplateToCA(ca, req.TemplateName.Trim()); ok.Add(ca); }
                    catch (Exception ex) { fail.Add($"{ca} ({LdapService.AdErr(ex)})"); }
                }
                AuditService.Log("PublishTemplate", req.TemplateName.Trim(),
                    "Published on: " + string.Join(", ", ok) + (fail.Count > 0 ? "; failed: " + string.Join(", ", fail) : ""), true);
                // The audit entry above is written even on partial failure, so the CAs that did
                // succeed are recorded. The throw then marks the whole step failed.
                if (fail.Count > 0) throw new InvalidOperationException($"Published on {ok.Count}/{cas.Count}. Failed: {string.Join("; ", fail)}");
                return $"Published on {ok.Count} CA(s): {string.Join(", ", ok)}.";
            }));
            done++;
        }

        // ── 6. Windows Firewall inbound rule for the connector's port. ────────────────────────────────
        if (req.FirewallRule)
        {
            Prog($"Creating Windows Firewall rule for TCP {req.DirectoryPort}…");
            results.Add(Guard(Step.FirewallRule, "Windows Firewall rule", () =>
            {
                var (ok, msg) = CreateAcmeFirewallRule(req.DirectoryPort);
                if (!ok) throw new InvalidOperationException(msg);
                AuditService.Log("CreateAcmeFirewallRule", $"TCP {req.DirectoryPort}", msg, true);
                return msg;
            }));
            done++;
        }

        // ── 7. The connector as a Windows service — install + start under the gMSA. ───────────────────
        if (req.InstallService)
        {
            Prog("Installing + starting the Lordalin ACME Connector service…");
            results.Add(Guard(Step.InstallService, "Install + start the ACME service", () =>
            {
                // This checks the raw GmsaName rather than samName. A name that is only "$" passes
                // here, while the other steps would reject it as empty.
                if (string.IsNullOrWhiteSpace(req.GmsaName)) throw new InvalidOperationException("A gMSA must be named — it is the service's logon identity.");
                var (ok, msg) = AcmeServiceHelper.InstallAndStart(req.GmsaName.Trim());
                if (!ok) throw new InvalidOperationException(msg);
                AuditService.Log("InstallAcmeService", req.GmsaName.Trim(),
                    $"LordalinAcmeConnector installed and started on {Environment.MachineName}, port {req.DirectoryPort}. {msg}", true);
                return msg;
            }));
            done++;
        }

        Prog($"Done — {results.Count(r => r.Ok)} of {results.Count} action(s) succeeded.");
        return results;
    }

    /// <summary>Runs one step, converting an exception into a failed <see cref="Result"/> rather than
    /// aborting the batch — when one step fails, the others still proceed.</summary>
    private static Result Guard(Step step, string title, Func<string> action)
    {
        // action() runs inside the try, so an exception from it becomes a failed Result with
        // Skipped false. Exceptions thrown by the caller's validation lambdas surface here the
        // same way.
        try { return new Result(step, title, true, false, action()); }
        catch (Exception ex) { AppLogger.Error($"AcmeProvisioning [{step}] failed: {ex.Message}", null); return new Result(step, title, false, false, ex.Message); }
    }

    /// <summary>What the removal wizard asked to undo of what <see cref="Run"/> stood up. AD-side steps
    /// require an OTP; host-local steps require elevation.</summary>
    public sealed class RemoveRequest
    {
        public string GmsaName = "";
        public bool RemoveService;
        public bool RemoveFirewallRule;
        public string TemplateName = "";
        /// <summary>CAs the template is published on — unpublished from, or cleaned up when the template is deleted.</summary>
        public IReadOnlyList<string> PublishedOnCaNames = Array.Empty<string>();
        public bool UnpublishTemplate;
        public bool DeleteTemplate;
        public bool UninstallGmsa;
        public bool DeleteGmsa;
        public int DirectoryPort = 443;

        /// <summary>
        /// This follows the same split as Request. UnpublishTemplate, DeleteTemplate and DeleteGmsa
        /// change AD. UninstallGmsa, RemoveFirewallRule and RemoveService change this host.
        /// </summary>
        public bool RequiresOtp => UnpublishTemplate || DeleteTemplate || DeleteGmsa;
        public bool RequiresAdmin => UninstallGmsa || RemoveFirewallRule || RemoveService;
        public bool Any => RemoveService || RemoveFirewallRule || UnpublishTemplate || DeleteTemplate || UninstallGmsa || DeleteGmsa;
    }

    /// <summary>The removal counterpart of <see cref="Step"/>, kept as a separate enum.</summary>
    public enum RemoveStep { RemoveService, RemoveFirewallRule, UnpublishTemplate, DeleteTemplate, UninstallGmsa, DeleteGmsa }
    public sealed record RemoveResult(RemoveStep Step, string Title, bool Ok, bool Skipped, string Message);

    public static List<RemoveResult> Remove(RemoveRequest req, Action<int, int, string>? onProgress = null)
    {
        if (req is null) throw new ArgumentNullException(nameof(req));
        var results = new List<RemoveResult>();
        // Steps run in the reverse of the apply order: the service goes first, the gMSA last.
        int total = (req.RemoveService ? 1: 0) + (req.RemoveFirewallRule ? 1 : 0) + ((req.UnpublishTemplate && !req.DeleteTemplate) ? 1 : 0)
                  + (req.DeleteTemplate ? 1 : 0) + (req.UninstallGmsa ? 1 : 0) + (req.DeleteGmsa ? 1 : 0);
        int done = 0;
        void Prog(string m) { AppLogger.Verbose("AcmeProvisioning(remove): " + m); onProgress?.Invoke(done, total, m); }
        string bareName = NormalizeBareName(req.GmsaName);
        string samName = string.IsNullOrEmpty(bareName) ? "" : bareName + "$";
        var cas = (req.PublishedOnCaNames ?? Array.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // A local copy of Guard that builds RemoveResult. An exception becomes a failed result,
        // and the remaining removal steps still run.
        RemoveResult Guard(RemoveStep step, string title, Func<string> action)
        {
            try { return new RemoveResult(step, title, true, false, action()); }
            catch (Exception ex) { AppLogger.Error($"AcmeProvisioning remove [{step}] failed: {ex.Message}", null); return new RemoveResult(step, title, false, false, ex.Message); }
        }

        if (req.RemoveService)
        {
            Prog("Stopping + removing the Lordalin ACME Connector service…");
            results.Add(Guard(RemoveStep.RemoveService, "Remove the ACME service", () =>
            {
                var (ok, msg) = AcmeServiceHelper.RemoveService();
                if (!ok) throw new InvalidOperationException(msg);
                AuditService.Log("RemoveAcmeService", Environment.MachineName, "LordalinAcmeConnector stopped and deleted. " + msg, true);
                return msg;
            }));
            done++;
        }

        if (req.RemoveFirewallRule)
        {
            Prog($"Removing Windows Firewall rule for TCP {req.DirectoryPort}…");
            results.Add(Guard(RemoveStep.RemoveFirewallRule, "Remove Windows Firewall rule", () =>
            {
                var (ok, msg) = RemoveAcmeFirewallRule(req.DirectoryPort);
                if (!ok) throw new InvalidOperationException(msg);
                AuditService.Log("RemoveAcmeFirewallRule", $"TCP {req.DirectoryPort}", msg, true);
                return msg;
            }));
            done++;
        }

        // The unpublish step runs only when the template is not also being deleted, so the CAs are
        // never touched twice for the same template.
        if (req.UnpublishTemplate && !req.DeleteTemplate)
        {
            // DeleteTemplate skips this — the delete step is handed the same CA list.
            Prog($"Unpublishing '{req.TemplateName}' from {cas.Count} CA(s)…");
            results.Add(Guard(RemoveStep.UnpublishTemplate, "Unpublish template from CAs", () =>
            {
                if (string.IsNullOrWhiteSpace(req.TemplateName)) throw new InvalidOperationException("No template name was provided.");
                if (cas.Count == 0) throw new InvalidOperationException("No CAs were provided to unpublish from.");
                var ok = new List<string>(); var fail = new List<string>();
                foreach (var ca in cas)
                {
                    try { LdapService.UnpublishTemplateFromCA(ca, req.TemplateName.Trim()); ok.Add(ca); }
                    catch (Exception ex) { fail.Add($"{ca} ({LdapService.AdErr(ex)})"); }
                }
                AuditService.Log("UnpublishTemplate", req.TemplateName.Trim(),
                    "Unpublished from: " + string.Join(", ", ok) + (fail.Count > 0 ? "; failed: " + string.Join(", ", fail) : ""), true);
                if (fail.Count > 0) throw new InvalidOperationException($"Unpublished from {ok.Count}/{cas.Count}. Failed: {string.Join("; ", fail)}");
                return $"Unpublished from {ok.Count} CA(s): {string.Join(", ", ok)}.";
            }));
            done++;
        }

        if (req.DeleteTemplate)
        {
            Prog($"Deleting issuing template '{req.TemplateName}'…");
            results.Add(Guard(RemoveStep.DeleteTemplate, "Delete issuing template", () =>
            {
                if (string.IsNullOrWhiteSpace(req.TemplateName)) throw new InvalidOperationException("No template name was provided.");
                // The same cleaned CA list is passed in, so deletion also takes the template off
                // those CAs. An empty list deletes the template without unpublishing it anywhere.
                LdapService.DeleteCertificateTemplate(req.TemplateName.Trim(), cas);
                AuditService.Log("DeleteCertificateTemplate", req.TemplateName.Trim(),
                    "ACME template deleted" + (cas.Count > 0 ? " (unpublished from " + string.Join(", ", cas) + ")" : "") + ".", true);
                return $"Template '{req.TemplateName.Trim()}' deleted" + (cas.Count > 0 ? $" and unpublished from {cas.Count} CA(s)" : "") + ".";
            }));
            done++;
        }

        if (req.UninstallGmsa)
        {
            Prog("Uninstalling gMSA " + samName + " from this server…");
            results.Add(Guard(RemoveStep.UninstallGmsa, "Uninstall gMSA from this server", () =>
            {
                if (string.IsNullOrEmpty(samName)) throw new InvalidOperationException("No gMSA name was provided.");
                var (ok, msg) = UninstallGmsa(samName);
                if (!ok) throw new InvalidOperationException(msg);
                AuditService.Log("UninstallAcmeGmsa", samName, msg, true);
                return msg;
            }));
            done++;
        }

        if (req.DeleteGmsa)
        {
            Prog("Deleting gMSA " + samName + " from AD…");
            results.Add(Guard(RemoveStep.DeleteGmsa, "Delete gMSA from AD", () =>
            {
                if (string.IsNullOrEmpty(bareName)) throw new InvalidOperationException("No gMSA name was provided.");
                // False means the account was absent. The step still counts as succeeded, so a
                // repeated removal does not fail.
                bool deleted = LdapService.DeleteGmsa(bareName);
                AuditService.Log("DeleteAcmeGmsa", samName, deleted ? "gMSA deleted from AD." : "gMSA not found (already absent).", true);
                return deleted ? "gMSA " + samName + " deleted from AD." : "gMSA " + samName + " was not found (already absent).";
            }));
            done++;
        }

        Prog($"Done — {results.Count(r => r.Ok)} of {results.Count} action(s) succeeded.");
        return results;
    }

    // --- Windows Firewall ------------------------------------------------------------------
    public const string FirewallRuleGroup = "Lordalin ACME Connector";

    /// <summary>True when Windows Firewall is enabled for at least one profile.</summary>
    public static bool IsWindowsFirewallOn()
    {
        foreach (var profile in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile);
                // The value is a REG_DWORD, so it boxes as int. A missing key or value gives null
                // and counts as off for that profile.
                if (key?.GetValue("EnableFirewall") is int v && v != 0) return true;
            }
            catch { /* treat as off if unreadable */ }
        }
        return false;
    }

    /// <summary>Creates one inbound allow rule for the given TCP port under <see cref="FirewallRuleGroup"/>,
    /// replacing any rule of the same name. The rule is scoped to the connector binary when it is found on
    /// this host, otherwise to the port only.</summary>
    public static (bool ok, string message) CreateAcmeFirewallRule(int port)
    {
        // Ports outside 1–65535 are rejected before any COM call, so nothing is changed for a bad
        // port.
        if (port < 1 || port > 65535) return (false, $"Invalid port {port}.");
        string ruleName = $"Lordalin ACME Connector (Inbound TCP {port})";
        string binaryPath = FindAcmeServiceBinary();
        try
        {
            // HNetCfg.FwPolicy2 / FWRule — Windows' own Advanced Firewall COM API, bound late by ProgID.
            var fwType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false)
                ?? throw new InvalidOperationException("Windows Firewall COM API (HNetCfg.FwPolicy2) is unavailable on this host.");
            dynamic fwPolicy = Activator.CreateInstance(fwType)!;
            // Removing by name first means a rerun replaces the rule instead of adding a
            // duplicate. Remove is wrapped because it can fail when the rule is absent.
            try { fwPolicy.Rules.Remove(ruleName); } catch { /* not present yet */ }

            var ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule", throwOnError: false)
                ?? throw new InvalidOperationException("Windows Firewall rule COM API (HNetCfg.FWRule) is unavailable on this host.");
            dynamic rule = Activator.CreateInstance(ruleType)!;
            rule.Name = ruleName;
            rule.Grouping = FirewallRuleGroup;
            rule.Description = $"Allow inbound ACME (RFC 8555) directory/HTTPS traffic to the Lordalin ACME Connector " +
                               $"service on TCP {port}. Created and managed by Lordalin.";
            rule.Protocol = 6; // NET_FW_IP_PROTOCOL_TCP
            rule.LocalPorts = port.ToString();
            rule.Direction = 1; // NET_FW_RULE_DIR_IN
            rule.Action = 1;    // NET_FW_ACTION_ALLOW
            rule.Enabled = true;
            // int.MaxValue sets every profile bit, the same as NET_FW_PROFILE2_ALL.
            rule.Profiles = int.MaxValue; // every profile
            rule.EdgeTraversal = false;
            string scopeNote;
            // The rule is tied to the binary only when the file exists now. Otherwise it applies
            // to any program listening on the port.
            if (!string.IsNullOrEmpty(binaryPath) && File.Exists(binaryPath))
            {
                rule.ApplicationName = binaryPath;
                scopeNote = $", scoped to {Path.GetFileName(binaryPath)}";
            }
            else
            {
                scopeNote = " (port-scoped only — the ACME service binary was not found yet; the rule will bind to it once installed)";
            }
            // Every property is set before Add, so the rule is registered once, fully formed.
            fwPolicy.Rules.Add(rule);
            return (true, $"Firewall rule \"{ruleName}\" created under group \"{FirewallRuleGroup}\" for TCP {port} inbound on all profiles{scopeNote}.");
        }
        catch (Exception ex)
        {
            return (false, "Could not create the firewall rule: " + ex.Message);
        }
    }

    /// <summary>True when a Lordalin-managed inbound rule already exists under this app's group.</summary>
    public static bool HasAcmeFirewallRule()
    {
        try
        {
            var fwType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
            if (fwType == null) return false;
            dynamic fwPolicy = Activator.CreateInstance(fwType)!;
            foreach (dynamic rule in (System.Collections.IEnumerable)fwPolicy.Rules)
            {
                // The cast and the Grouping read are per-rule and can throw, so one bad rule is
                // skipped rather than ending the scan.
                try { if (string.Equals((string)rule.Grouping, FirewallRuleGroup, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { /* a malformed rule must not abort the enumeration */ }
            }
        }
        catch { /* COM unavailable/blocked → report absent rather than crash */ }
        return false;
    }

    /// <summary>True when the ACME connector is present on this host — a matching service entry, or
    /// failing that, a firewall rule under this app's group.</summary>
    public static bool IsAcmePresentOnHost()
    {
        try
        {
            // Each ServiceController is disposed as the loop goes, including the one that matches
            // before the method returns.
            foreach (var sc in ServiceController.GetServices())
                using (sc)
                {
                    string name = sc.ServiceName ?? "";
                    string display = sc.DisplayName ?? "";
                    if (name.IndexOf("LordalinAcme", StringComparison.OrdinalIgnoreCase) >= 0
                        || display.IndexOf("Lordalin ACME", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
        }
        catch { /* no service enumeration available here — fall through to the firewall rule */ }
        // This fallback runs both when no service matches and when service enumeration throws.
        return HasAcmeFirewallRule();
    }

    public static (bool ok, string message) RemoveAcmeFirewallRule(int port)
    {
        string ruleName = $"Lordalin ACME Connector (Inbound TCP {port})";
        try
        {
            var fwType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false)
                ?? throw new InvalidOperationException("Windows Firewall COM API (HNetCfg.FwPolicy2) is unavailable on this host.");
            dynamic fwPolicy = Activator.CreateInstance(fwType)!;
            int removed = 0;
            // removed counts successful Remove calls, including the exact-name rule.
            try { fwPolicy.Rules.Remove(ruleName); removed++; } catch { /* not present */ }
            // Also sweep the whole group (handles a rule created by an earlier naming scheme).
            var names = new List<string>();
            try
            {
                foreach (dynamic rule in (System.Collections.IEnumerable)fwPolicy.Rules)
                {
                    try { if (string.Equals((string)rule.Grouping, FirewallRuleGroup, StringComparison.OrdinalIgnoreCase)) names.Add((string)rule.Name); }
                    catch { }
                }
            }
            catch { }
            // The exact-name rule is skipped here because it was already removed above, which
            // stops it being counted twice.
            foreach (var n in names) { if (!string.Equals(n, ruleName, StringComparison.OrdinalIgnoreCase)) { try { fwPolicy.Rules.Remove(n); removed++; } catch { } } }
            // Finding nothing to remove still counts as success, so removal can be repeated.
            return removed > 0
                ? (true, $"Removed {removed} Lordalin ACME firewall rule(s) under group \"{FirewallRuleGroup}\".")
                : (true, "No Lordalin ACME firewall rule was present — nothing to remove.");
        }
        catch (Exception ex)
        {
            return (false, "Could not remove the firewall rule: " + ex.Message);
        }
    }

    // --- gMSA host install -----------------------------------------------------------------
    private const uint NERR_Success = 0;

    [DllImport("netapi32.dll", EntryPoint = "NetAddServiceAccount", CharSet = CharSet.Unicode)]
    private static extern uint NetAddServiceAccount([MarshalAs(UnmanagedType.LPWStr)] string? ServerName, [MarshalAs(UnmanagedType.LPWStr)] string AccountName, [MarshalAs(UnmanagedType.LPWStr)] string? Password, uint Flags);

    [DllImport("netapi32.dll", EntryPoint = "NetRemoveServiceAccount", CharSet = CharSet.Unicode)]
    private static extern uint NetRemoveServiceAccount([MarshalAs(UnmanagedType.LPWStr)] string? ServerName, [MarshalAs(UnmanagedType.LPWStr)] string AccountName, uint Flags);

    /// <summary>Installs a gMSA on this host via <c>netapi32!NetAddServiceAccount</c>. A
    /// <c>STATUS_CONTEXT_MISMATCH</c> (the DC has not replicated the account yet) is retried every 5 s
    /// for up to 30 s, each retry reported through <paramref name="progress"/> so a slow replication does
    /// not look like a hang. Elevation is required; a missing trailing $ is added.</summary>
    public static (bool ok, string message) InstallGmsa(string samAccountName,
        Action<string>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(samAccountName)) return (false, "No gMSA name was provided.");
        if (!AppSettings.IsRunningAsAdmin()) return (false, "Run Lordalin as Administrator — installing a gMSA on this host requires elevation.");

        string sam = samAccountName.Trim();
        // Only the part after the first backslash is kept, and a missing $ is added. Example:
        // "CORP\svc-x" becomes "svc-x$".
        if (sam.Contains('\\')) sam = sam[(sam.IndexOf('\\') + 1)..];
        if (!sam.EndsWith("$")) sam += "$";

        // The DC name appears only in the success message and is not passed to the install call. A
        // null result just omits it.
        string? logonDc = LdapService.GetLogonDcDns();

        try
        {
            const uint StatusContextMismatch = 0xC0000719;
            const int maxWaitSeconds = 30;
            uint rc = 0;
            int waited = 0;
            int attempt = 0;
            while (true)
            {
                attempt++;
                // A null server name means this host, and a null password with flags 0 is the gMSA
                // form of the call. The return value is an NTSTATUS or a Win32 code, not an
                // HRESULT.
                rc = NetAddServiceAccount(null, sam, null, 0);
                if (rc == NERR_Success)
                    return (true, "gMSA " + sam + " installed on " + Environment.MachineName
                        + (logonDc != null ? " (DC " + logonDc + ")" : "") + (attempt > 1 ? $" after {waited}s." : "."));
                // Stop once the status is anything but STATUS_CONTEXT_MISMATCH, or once 30 s of
                // waits have been spent. The first call has no wait in front of it and each retry
                // adds 5 s, so at most seven calls run: at 0, 5, 10, 15, 20, 25 and 30 s. This
                // blocks the calling thread for up to 30 s.
                if (rc != StatusContextMismatch || waited >= maxWaitSeconds) break;
                waited += 5;
                progress?.Invoke($"Installing gMSA {sam}: the DC has not replicated the account yet — " +
                    $"retrying in 5s ({waited}s/{maxWaitSeconds}s)…");
                AppLogger.Verbose($"AcmeProvisioning.InstallGmsa: attempt {attempt} STATUS_CONTEXT_MISMATCH (0xC0000719); waiting 5s (elapsed {waited}s/{maxWaitSeconds}s).");
                Thread.Sleep(5000);
            }
            string detail;
            // rc is a uint, so large NTSTATUS values such as 0xC0000719 need an unchecked cast to
            // fit the int constructor. For those values the text may be generic, which is why the
            // hex code is always appended as well.
            try { detail = new System.ComponentModel.Win32Exception(unchecked((int)rc)).Message; }
            catch { detail = $"status 0x{rc:X8}"; }
            string message = $"NetAddServiceAccount failed for {sam}: {detail} (0x{rc:X8}).";
            if (rc == StatusContextMismatch)
                message += $" Still failing after retrying for {maxWaitSeconds}s. The DC could not resolve the gMSA's " +
                    "managed-password context. Usually either (a) the account hasn't replicated to the DC this host uses, or (b) the domain KDS root key is not yet effective -- gMSA passwords are retrievable only ~10h after the first KDS root key is added (in a lab, add it with an effective time in the past).";
            else
                message += " Confirm the gMSA exists and this host is in PrincipalsAllowedToRetrieveManagedPassword.";
            return (false, message);
        }
        catch (DllNotFoundException)
        {
            return (false, "The native service-account API (netapi32/logoncli) is unavailable on this host.");
        }
        catch (Exception ex)
        {
            return (false, "gMSA install failed for " + sam + ": " + ex.Message);
        }
    }

    /// <summary>Reverses <see cref="InstallGmsa"/> via <c>netapi32!NetRemoveServiceAccount</c>; <see cref="Remove"/> runs it before deleting the gMSA object in AD.</summary>
    public static (bool ok, string message) UninstallGmsa(string samAccountName)
    {
        if (string.IsNullOrWhiteSpace(samAccountName)) return (false, "No gMSA name was provided.");
        if (!AppSettings.IsRunningAsAdmin()) return (false, "Run Lordalin as Administrator — uninstalling a gMSA from this host requires elevation.");

        string sam = samAccountName.Trim();
        // The same normalisation as InstallGmsa, so an install and its uninstall target the same
        // account name.
        if (sam.Contains('\\')) sam = sam[(sam.IndexOf('\\') + 1)..];
        if (!sam.EndsWith("$")) sam += "$";
        try
        {
            uint rc = NetRemoveServiceAccount(null, sam, 0);
            if (rc == NERR_Success) return (true, $"gMSA {sam} uninstalled from {Environment.MachineName}.");
            string detail;
            try { detail = new System.ComponentModel.Win32Exception(unchecked((int)rc)).Message; }
            catch { detail = $"status 0x{rc:X8}"; }
            return (false, $"NetRemoveServiceAccount failed for {sam}: {detail} (0x{rc:X8}). " +
                $"Confirm the gMSA is installed on this host and that you are elevated.");
        }
        catch (DllNotFoundException)
        {
            return (false, "The native service-account API (netapi32/logoncli) is unavailable on this host.");
        }
        catch (Exception ex)
        {
            return (false, "gMSA uninstall failed for " + sam + ": " + ex.Message);
        }
    }

    private static string NormalizeBareName(string? nameOrSam)
    {
        if (string.IsNullOrWhiteSpace(nameOrSam)) return "";
        string s = nameOrSam.Trim();
        if (s.Contains('\\')) s = s[(s.IndexOf('\\') + 1)..];
        // Only one trailing $ is removed. Example: "svc$$" becomes "svc$".
        if (s.EndsWith("$")) s = s[..^1];
        return s;
    }

    // --- Template -------------------------------------------------------------------------

    /// <summary>
    /// The ACME connector's hardened issuing template: the web-server preset, with the subject supplied
    /// in the request and DNS names as the only SAN form (no UPN, no e-mail), no manager approval, a
    /// validity clamped to 1–364 days, and the gMSA as the sole enroller with no autoenrollment.
    /// </summary>
    public static TemplateModel BuildAcmeTemplateModel(string templateName, string gmsaSam, int validityDays)
    {
        var m = new TemplateModel();
        // Start from the web-server preset, then narrow it down for this template.
        m.ApplyPurposePreset(TemplateModel.TemplatePurpose.WebServer);
        m.Name = templateName;
        m.DisplayName = templateName;
        m.Subject = TemplateModel.SubjectSource.SuppliedInRequest;
        m.SanIncludeDns = true;                  // the proving name
        m.SanIncludeUpn = false; m.SanIncludeEmail = false;   // no identity-bearing SAN forms for an endpoint-only cert
        m.ManagerApprovalRequired = false;
        // Example: 0 becomes 1 day, 400 becomes 364, and 90 stays 90.
        m.Validity = TimeSpan.FromDays(Math.Clamp(validityDays, 1, 364));
        // Least privilege: the gMSA is this template's sole named enroller — no broad group.
        m.EnrollGroups = new List<string> { gmsaSam };
        // An empty autoenrollment list means the template is never enrolled automatically.
        m.AutoenrollGroups = new List<string>();
        return m;
    }

    // --- Agent service binary locator --------------------------------------

    /// <summary>Best-effort lookup of the connector binary: next to this app first, then searched below each
    /// of up to five parent directories. Empty when not found.</summary>
    public static string FindAcmeServiceBinary()
    {
        string baseDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        string sibling = Path.Combine(baseDir, "Lordalin.AcmeConnector.exe");
        if (File.Exists(sibling)) return sibling;
        try
        {
            var dir = new DirectoryInfo(baseDir);
            // Up to five ancestors are searched. Each ancestor's whole subtree is searched, so
            // searching higher can be slow, and the first match found wins.
            for (int i = 0; i < 5 && dir?.Parent != null; i++)
            {
                // The loop condition has already checked Parent for null, so the ! is safe here.
                dir = dir.Parent!;
                // An access-denied subdirectory throws out of GetFiles. The catch below then ends
                // the whole search and returns empty.
                var hit = dir.GetFiles("Lordalin.AcmeConnector.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (hit != null) return hit.FullName;
            }
        }
        catch { /* fall through */ }
        return "";
    }
}
