/*
 * Builds the server pane's IIS tree for one server. LoadIisAsync reads the IIS configuration on a
 * background thread, reads NDES registry data only when the server carries that role, and then,
 * back on the UI thread, fills treeIis with up to four sections in a fixed order: NDES/MSCEP
 * settings, application pools, web sites and worker processes. When the IIS read throws or returns
 * an error, it hides the config sub-button, switches to the certificate sub-page and hands the
 * tree to LoadRolesTree. MakeAuthNode builds the authentication subtree for both sites and
 * applications, using leaf builders that the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
  // The IIS view lives in the server detail pane, which owns the tree, its status label and the
  // sub-navigation buttons.
  private sealed partial class InventoryViewState
  {
    /// <summary>
    /// Both remote reads run through Task.Run, so the UI thread stays responsive during WMI and
    /// registry access. Each await resumes on the form's synchronization context, which is why the
    /// tree and label can be touched directly afterwards. The tree is built without redraws between
    /// BeginUpdate and EndUpdate. The status label then changes from "Connecting…" to either an
    /// error or a count summary.
    /// </summary>
    private async Task LoadIisAsync(string serverName)
    {
        // Set before the first await, so the field already names this server while its data is
        // still loading.
        activeIisServer = serverName;
        // Each call gets its own scope object. The background reads and the later web.config
        // lookup therefore work on this server's name, and loads of different servers do not share
        // state.
        var iisScope = new IisServerScope { serverName = serverName };
        // The previous server's nodes are removed at once, so they are not shown next to the new
        // server's "Connecting" text during the WMI read.
        treeIis.Nodes.Clear();
        lblIisStatus.Text      = "Connecting to " + serverName + " via WMI…";
        lblIisStatus.ForeColor = Color.FromArgb(100, 100, 120);

        // ── 1. Load IIS data via WMI + applicationHost.config ────────────────
        Lordalin.Services.IisService.IisServerInfo info;
        try
        {
            // LoadIisInfo runs on a thread-pool thread. An exception it throws is rethrown by the
            // await and lands in the catch below.
            info = await Task.Run(iisScope.LoadIisInfo);
        }
        catch (Exception ex)
        {
            // A thrown exception and a returned Error are handled the same way. Without IIS data
            // the config sub-panel has nothing to show, so it is hidden and the Orphaned Keys
            // sub-page is opened (and loaded, as its button does) instead.
            btnSubConfig.Visible = false;
            // The click handler is called directly with a null sender, the same way for both
            // failure paths.
            OnCertsClick(null, EventArgs.Empty);
            lblIisStatus.Text      = "IIS not available on " + serverName + ": " + ex.Message;
            lblIisStatus.ForeColor = Color.FromArgb(160, 30, 30);
            // The fallback fills the already cleared tree with the server's configured roles, so
            // the pane is not left empty.
            LoadRolesTree(serverName);
            return;
        }
        // This is the second failure path: the read completed but reported an error. It produces
        // the same UI as the catch, except that the message text comes from info.Error.
        if (info.Error is not null)
        {
            btnSubConfig.Visible = false;
            OnCertsClick(null, EventArgs.Empty);
            lblIisStatus.Text      = "IIS not available on " + serverName + ": " + info.Error;
            lblIisStatus.ForeColor = Color.FromArgb(160, 30, 30);
            LoadRolesTree(serverName);
            return;
        }

        // This stays null unless the role check passes. A null value skips the whole NDES section
        // below, and the tree then starts with the application pools.
        NdesRegData? ndes = null;
        if (AppSettings.HasRole(role, "NDES"))
            ndes = await Task.Run(iisScope.ReadNdesRegistry);

        // Every node added from here until EndUpdate is painted in one pass, instead of the
        // control repainting after each Add.
        treeIis.BeginUpdate();
        // One bold font is shared by all section headers in this load and is stored on the scope
        // before BuildWebConfigTree is called further down.
        var boldFont = new Font(treeIis.Font, FontStyle.Bold);
        iisScope.boldFont = boldFont;

        // ── NDES / MSCEP configuration ────────────────────────────────────────
        if (ndes is not null)
        {
            // This root and the pool, site and worker-process roots use the same dark blue, which
            // sets top-level sections apart from their children.
            var ndesRoot = new TreeNode("NDES / MSCEP Configuration")
            {
                NodeFont  = boldFont,
                ForeColor = Color.FromArgb(20, 60, 130)
            };

            // A registry error is shown as the first child, but the sections below are still built
            // from whatever values the dictionary holds.
            if (!string.IsNullOrEmpty(ndes.Error))
                ndesRoot.Nodes.Add(new TreeNode("Registry read error:  " + ndes.Error)
                    { ForeColor = Color.FromArgb(180, 30, 30) });

            // CA / cert templates
            var caNode = new TreeNode("CA & Certificate Templates") { NodeFont = boldFont };
            // When CAConfig is missing or empty, a red placeholder is shown. Its Tag still holds
            // the key name and the String type, with an empty value, so the node is tied to
            // CAConfig even without data.
            if (ndes.Mscep.TryGetValue("CAConfig", out var caConfig) && !string.IsNullOrEmpty(caConfig))
                caNode.Nodes.Add(MakeLeaf("CA Config", caConfig, "CAConfig", "String"));
            else
                caNode.Nodes.Add(new TreeNode("CA Config:  (not set — NDES may not be configured)")
                    { ForeColor = Color.FromArgb(180, 30, 30), Tag = (RegKey: "CAConfig", RegType: "String", Value: "") });

            // Each template key is paired with its display label. All three leaves are always
            // added, and absent values show "(not set)" while still passing their key and type.
            foreach (var (key, label) in new[]
            {
                ("GeneralPurposeTemplate", "General Purpose Template"),
                ("SignatureTemplate",      "Signature Template"),
                ("EncryptionTemplate",     "Encryption Template")
            })
            {
                // Using "" as the default makes an absent key and an empty value look the same, so
                // both display "(not set)".
                var val = ndes.Mscep.GetValueOrDefault(key, "");
                caNode.Nodes.Add(MakeLeaf(label,
                    string.IsNullOrEmpty(val) ? "(not set)" : val,
                    key, "String"));
            }
            caNode.Expand();
            ndesRoot.Nodes.Add(caNode);

            // Challenge / password settings
            var chalNode = new TreeNode("Challenge Password") { NodeFont = boldFont };
            // Defaults apply only when a key is absent. For example, no EnableChallenge value
            // yields "1", so the challenge is reported as required. No PasswordValidity yields
            // "60", shown as "60 min".
            var enableChal  = ndes.Mscep.GetValueOrDefault("EnableChallenge",  "1");
            var singlePwd   = ndes.Mscep.GetValueOrDefault("UseSinglePassword","0");
            var pwdValidity = ndes.Mscep.GetValueOrDefault("PasswordValidity", "60");
            var pwdMax      = ndes.Mscep.GetValueOrDefault("PasswordMax",      "5");
            var pwdEntropy  = ndes.Mscep.GetValueOrDefault("PasswordEntropy",  "128");
            // These are plain string comparisons with "0": any other text counts as on. For
            // example, "1" and "2" both turn the challenge on, and so does "00".
            bool challengeOn  = enableChal != "0";
            bool singlePwdOn  = singlePwd  != "0";

            // The label shows Yes or No, but the Tag keeps the raw registry string and the DWord
            // type, so the stored value is not lost in the text.
            chalNode.Nodes.Add(new TreeNode("Challenge Required:  " + (challengeOn ? "Yes" : "No — any device may request a cert"))
            {
                ForeColor = challengeOn ? Color.FromArgb(0, 120, 0) : Color.FromArgb(180, 30, 30),
                Tag       = (RegKey: "EnableChallenge", RegType: "DWord", Value: enableChal)
            });
            chalNode.Nodes.Add(new TreeNode("Single (Static) Password:  " + (singlePwdOn ? "Yes — security risk in production" : "No (unique per request)"))
            {
                ForeColor = singlePwdOn ? Color.FromArgb(180, 80, 0) : Color.FromArgb(0, 120, 0),
                Tag       = (RegKey: "UseSinglePassword", RegType: "DWord", Value: singlePwd)
            });
            // The unit suffix is part of the displayed value passed to MakeLeaf. For example, a
            // PasswordEntropy of "128" is shown as "128 bits".
            chalNode.Nodes.Add(MakeLeaf("Password Validity",    pwdValidity + " min",  "PasswordValidity", "DWord"));
            chalNode.Nodes.Add(MakeLeaf("Max Pending Passwords", pwdMax,               "PasswordMax",      "DWord"));
            chalNode.Nodes.Add(MakeLeaf("Password Entropy",     pwdEntropy + " bits",  "PasswordEntropy",  "DWord"));
            // This value has no default: the leaf appears only when the key exists with non-empty
            // text.
            if (ndes.Mscep.TryGetValue("MaxPasswordLength", out var pwdLen) && !string.IsNullOrEmpty(pwdLen))
                chalNode.Nodes.Add(MakeLeaf("Max Password Length", pwdLen, "MaxPasswordLength", "DWord"));
            chalNode.Expand();
            ndesRoot.Nodes.Add(chalNode);

            // Hashing / policy
            var secNode = new TreeNode("Security & Policy") { NodeFont = boldFont };
            // SHA256 fills in only when the key is absent. The "(default SHA256)" text on the next
            // node appears only when the key exists but is empty.
            var hashAlgo    = ndes.Mscep.GetValueOrDefault("SignerHashAlgorithm", "SHA256");
            var disallowExt = ndes.Mscep.GetValueOrDefault("DisallowExtensions", "0");
            var disableAutoRa = ndes.Mscep.GetValueOrDefault("DisableAutoRaRenewal", "0");
            var allowMachine  = ndes.Mscep.GetValueOrDefault("AllowMachineEnrollment", "0");
            // As in the challenge section, anything other than the exact string "0" counts as set.
            bool extDisallowed = disallowExt != "0";
            bool autoRaDisabled = disableAutoRa != "0";
            bool machineAllowed = allowMachine != "0";

            secNode.Nodes.Add(MakeLeaf("Signer Hash Algorithm",
                string.IsNullOrEmpty(hashAlgo) ? "(default SHA256)" : hashAlgo,
                "SignerHashAlgorithm", "String"));
            // Green marks the hardened choice here. The amber color for "No" differs from the red
            // used for the challenge settings.
            secNode.Nodes.Add(new TreeNode("Disallow CSR Extensions:  " + (extDisallowed ? "Yes (hardened)" : "No"))
            {
                ForeColor = extDisallowed ? Color.FromArgb(0, 120, 0) : Color.FromArgb(140, 100, 0),
                Tag       = (RegKey: "DisallowExtensions", RegType: "DWord", Value: disallowExt)
            });
            // The colors invert the flag: a value other than "0" means renewal is disabled, which
            // is shown in orange.
            secNode.Nodes.Add(new TreeNode("Auto RA Certificate Renewal:  " + (autoRaDisabled ? "Disabled — renew manually" : "Enabled"))
            {
                ForeColor = autoRaDisabled ? Color.FromArgb(180, 80, 0) : Color.FromArgb(0, 120, 0),
                Tag       = (RegKey: "DisableAutoRaRenewal", RegType: "DWord", Value: disableAutoRa)
            });
            // This node uses the same neutral color for both answers.
            secNode.Nodes.Add(new TreeNode("Allow Machine Enrollment:  " + (machineAllowed ? "Yes" : "No"))
            {
                ForeColor = Color.FromArgb(60, 60, 80),
                Tag       = (RegKey: "AllowMachineEnrollment", RegType: "DWord", Value: allowMachine)
            });
            // A null key is passed here, as for the sub-key sections, extra values and service
            // details below, so these leaves carry no fixed registry key name.
            if (ndes.Mscep.TryGetValue("RACertCount", out var raCount) && !string.IsNullOrEmpty(raCount))
                secNode.Nodes.Add(MakeLeaf("RA Certificate Count", raCount, null, "String"));
            secNode.Expand();
            ndesRoot.Nodes.Add(secNode);

            // Any remaining MSCEP sub-key sections
            foreach (var (sectionName, subVals) in ndes.MscepSubKeys)
            {
                // Sub-key sections with no values are skipped. The others are added in the
                // dictionary's enumeration order.
                if (subVals.Count == 0) continue;
                var sn = new TreeNode("MSCEP\\" + sectionName) { NodeFont = boldFont };
                foreach (var (k, v) in subVals)
                    sn.Nodes.Add(MakeLeaf(k, v, null, "String"));
                ndesRoot.Nodes.Add(sn);
            }

            // Extra MSCEP values not explicitly mapped above
            var knownKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "CAConfig","SignatureTemplate","EncryptionTemplate","GeneralPurposeTemplate",
                "EnableChallenge","UseSinglePassword","PasswordValidity","PasswordMax",
                "PasswordEntropy","MaxPasswordLength","SignerHashAlgorithm","DisallowExtensions",
                "DisableAutoRaRenewal","AllowMachineEnrollment","RACertCount","RequireChallenge"
            };
            // The leftovers are values whose names are not in knownKeys (compared
            // case-insensitively) and whose text is non-empty. RequireChallenge is in the set even
            // though no node above shows it, so it never appears here either.
            var extras = ndes.Mscep
                .Where(kv => !knownKeys.Contains(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                .ToList();
            // The "Additional MSCEP Values" header is added only when at least one value is left
            // over.
            if (extras.Count > 0)
            {
                var exNode = new TreeNode("Additional MSCEP Values") { NodeFont = boldFont };
                foreach (var kv in extras)
                    exNode.Nodes.Add(MakeLeaf(kv.Key, kv.Value, null, "String"));
                ndesRoot.Nodes.Add(exNode);
            }

            // ── IIS service ───────────────────────────────────────────────────
            var iisNode = new TreeNode("IIS Service (W3SVC)") { NodeFont = boldFont };
            // Service start values are mapped as "2"=Automatic, "3"=Manual, "4"=Disabled and
            // ""=(not found). Any other text is shown as is; for example, "0" displays as "0".
            var startTypeStr = ndes.W3SvcStart switch { "2"=>"Automatic","3"=>"Manual","4"=>"Disabled", ""=>"(not found)", _=>ndes.W3SvcStart };
            // Only start type "2" gets green. Manual, Disabled, a missing value and any other
            // value all get red.
            bool svcRunning  = ndes.W3SvcStart == "2";
            iisNode.Nodes.Add(new TreeNode("Start Type:  " + startTypeStr)
                { ForeColor = svcRunning ? Color.FromArgb(0,120,0) : Color.FromArgb(180,30,30) });
            if (!string.IsNullOrEmpty(ndes.W3SvcObjectName))
                iisNode.Nodes.Add(MakeLeaf("Logon As", ndes.W3SvcObjectName, null, "String"));
            if (!string.IsNullOrEmpty(ndes.W3SvcImagePath))
                iisNode.Nodes.Add(MakeLeaf("Image Path", ndes.W3SvcImagePath, null, "String"));
            // Version, install path and web root are shown only when the major version is present.
            // The minor version is appended unchanged, so "10" and "0" read "10.0".
            if (!string.IsNullOrEmpty(ndes.IisMajorVersion))
            {
                iisNode.Nodes.Add(MakeLeaf("IIS Version", ndes.IisMajorVersion + "." + ndes.IisMinorVersion, null, "String"));
                if (!string.IsNullOrEmpty(ndes.IisInstallPath))
                    iisNode.Nodes.Add(MakeLeaf("Install Path", ndes.IisInstallPath, null, "String"));
                if (!string.IsNullOrEmpty(ndes.IisWwwRoot))
                    iisNode.Nodes.Add(MakeLeaf("Web Root",     ndes.IisWwwRoot,     null, "String"));
            }
            iisNode.Expand();
            ndesRoot.Nodes.Add(iisNode);

            // ── Intune NDES Connector ──────────────────────────────────────────
            var intuneNode = new TreeNode("Intune NDES Connector") { NodeFont = boldFont };
            // The connector node is always added. When the connector is absent it holds a single
            // grey "Not installed" child.
            if (ndes.IntunePresent)
            {
                intuneNode.ForeColor = Color.FromArgb(0, 100, 0);
                intuneNode.Nodes.Add(new TreeNode("Status:  Installed") { ForeColor = Color.FromArgb(0, 120, 0) });
                if (!string.IsNullOrEmpty(ndes.IntuneVersion))
                    intuneNode.Nodes.Add(MakeLeaf("Version",           ndes.IntuneVersion,     null, "String"));
                if (!string.IsNullOrEmpty(ndes.IntuneInstallDir))
                    intuneNode.Nodes.Add(MakeLeaf("Install Directory", ndes.IntuneInstallDir,  null, "String"));
                if (!string.IsNullOrEmpty(ndes.IntuneServiceStart))
                {
                    // This uses the same start-type mapping as W3SVC, but anything other than
                    // Automatic gets orange rather than red.
                    var intStart = ndes.IntuneServiceStart switch { "2"=>"Automatic","3"=>"Manual","4"=>"Disabled", ""=>"(unknown)", _=>ndes.IntuneServiceStart };
                    bool intAuto = ndes.IntuneServiceStart == "2";
                    intuneNode.Nodes.Add(new TreeNode("Service Start Type:  " + intStart)
                        { ForeColor = intAuto ? Color.FromArgb(0, 120, 0) : Color.FromArgb(180, 80, 0) });
                }
                if (!string.IsNullOrEmpty(ndes.IntuneLastHeartbeat))
                    intuneNode.Nodes.Add(MakeLeaf("Last Heartbeat",    ndes.IntuneLastHeartbeat, null, "String"));
            }
            else
            {
                intuneNode.Nodes.Add(new TreeNode("Status:  Not installed") { ForeColor = Color.FromArgb(100, 100, 120) });
            }
            intuneNode.Expand();
            ndesRoot.Nodes.Add(intuneNode);

            // This is called after every NDES child exists, so it receives the finished subtree
            // together with the server name and the registry data.
            TagMscepNodes(ndesRoot, serverName, ndes);
            ndesRoot.Expand();
            // The NDES root is added before the pool root, which places it at the top of the tree.
            treeIis.Nodes.Add(ndesRoot);
        }

        // ── App pools ────────────────────────────────────────────────────────
        var poolRoot = new TreeNode("Application Pools  (" + info.AppPools.Count + ")")
        {
            NodeFont  = boldFont,
            ForeColor = Color.FromArgb(20, 60, 130)
        };
        // The header count comes from AppPools.Count, so it matches the number of pool nodes built
        // in this loop.
        foreach (var pool in info.AppPools)
        {
            // State is matched with case-sensitive substring checks. "Started, Enabled" gives
            // green. "Disabled" does not contain "Enabled" (its letters are "abled"), so it falls
            // through to red. Any other text gives amber.
            bool poolRunning = pool.State.Contains("Enabled");
            var  poolColor   = poolRunning
                ? Color.FromArgb(0, 120, 0)
                : pool.State.Contains("Disabled") ? Color.FromArgb(160, 30, 30)
                : Color.FromArgb(140, 100, 0);

            // Each pool node creates its own bold Font instead of reusing boldFont. Sites and
            // applications do the same further down.
            var pNode = new TreeNode(pool.Name) { NodeFont = new Font(treeIis.Font, FontStyle.Bold) };
            pNode.Nodes.Add(new TreeNode("State:  " + pool.State) { ForeColor = poolColor });
            pNode.Nodes.Add(MakeLeaf("Managed Runtime",    pool.RuntimeVersion,               null, "String"));
            pNode.Nodes.Add(MakeLeaf("Pipeline Mode",      pool.PipelineMode,                 null, "String"));
            pNode.Nodes.Add(MakeBoolLeaf("32-bit enabled", pool.Enable32Bit,                  null, "0"));
            pNode.Nodes.Add(MakeLeaf("Auto Start",         pool.AutoStart ? "Yes" : "No",     null, "String"));
            pNode.Nodes.Add(MakeLeaf("Start Mode",         pool.StartMode,                    null, "String"));
            // The queue length is shown without grouping, unlike the recycling request limit,
            // which uses N0.
            pNode.Nodes.Add(MakeLeaf("Queue Length",       pool.QueueLength.ToString(),       null, "String"));

            // Process model
            if (pool.ProcessModel is { } pm)
            {
                // This subtree exists only when the pool has process-model data. Identity, worker
                // count and the three flags are always listed, and the timing values only when
                // they are non-empty.
                var pmNode = new TreeNode("Process Model") { NodeFont = boldFont };
                pmNode.Nodes.Add(MakeLeaf("Identity",               pm.IdentityType,                    null, "String"));
                if (!string.IsNullOrEmpty(pm.UserName))
                    pmNode.Nodes.Add(MakeLeaf("User Name",          pm.UserName,                        null, "String"));
                pmNode.Nodes.Add(MakeLeaf("Max Worker Processes",   pm.MaxProcesses.ToString(),         null, "String"));
                pmNode.Nodes.Add(MakeBoolLeaf("Load User Profile",  pm.LoadUserProfile,                 null, "0"));
                pmNode.Nodes.Add(MakeBoolLeaf("Set Profile Env",    pm.SetProfileEnvironment,           null, "0"));
                pmNode.Nodes.Add(MakeBoolLeaf("Pinging Enabled",    pm.PingingEnabled,                  null, "0"));
                if (!string.IsNullOrEmpty(pm.PingInterval))
                    pmNode.Nodes.Add(MakeLeaf("Ping Interval",      pm.PingInterval,                    null, "String"));
                if (!string.IsNullOrEmpty(pm.PingResponseTime))
                    pmNode.Nodes.Add(MakeLeaf("Ping Response Time", pm.PingResponseTime,               null, "String"));
                if (!string.IsNullOrEmpty(pm.IdleTimeout))
                    pmNode.Nodes.Add(MakeLeaf("Idle Timeout",       pm.IdleTimeout,                     null, "String"));
                if (!string.IsNullOrEmpty(pm.IdleTimeoutAction))
                    pmNode.Nodes.Add(MakeLeaf("Idle Timeout Action",pm.IdleTimeoutAction,               null, "String"));
                if (!string.IsNullOrEmpty(pm.ShutdownTimeLimit))
                    pmNode.Nodes.Add(MakeLeaf("Shutdown Time Limit",pm.ShutdownTimeLimit,               null, "String"));
                if (!string.IsNullOrEmpty(pm.StartupTimeLimit))
                    pmNode.Nodes.Add(MakeLeaf("Startup Time Limit", pm.StartupTimeLimit,                null, "String"));
                if (!string.IsNullOrEmpty(pm.LogEventOnProcessModel))
                    pmNode.Nodes.Add(MakeLeaf("Log Event On",       pm.LogEventOnProcessModel,          null, "String"));
                pNode.Nodes.Add(pmNode);
            }

            // Recycling
            if (pool.Recycling is { } rc)
            {
                var rcNode = new TreeNode("Recycling") { NodeFont = boldFont };
                // A restart time that is empty or exactly "0" is omitted, so a disabled periodic
                // restart adds no leaf.
                if (!string.IsNullOrEmpty(rc.PeriodicRestartTime) && rc.PeriodicRestartTime != "0")
                    rcNode.Nodes.Add(MakeLeaf("Periodic Restart Time", rc.PeriodicRestartTime, null, "String"));
                // Only positive limits get a leaf. N0 adds group separators from the current
                // culture; for example, 1048576 reads "1,048,576 KB" in an English culture.
                if (rc.MemoryMB > 0)
                    rcNode.Nodes.Add(MakeLeaf("Memory Limit",          $"{rc.MemoryMB:N0} KB",          null, "String"));
                if (rc.PrivateMemoryMB > 0)
                    rcNode.Nodes.Add(MakeLeaf("Private Memory Limit",  $"{rc.PrivateMemoryMB:N0} KB",  null, "String"));
                if (rc.Requests > 0)
                    rcNode.Nodes.Add(MakeLeaf("Request Limit",         rc.Requests.ToString("N0"),     null, "String"));
                // Schedule entries are joined into one leaf, such as "03:00:00, 15:00:00", rather
                // than one leaf per entry.
                if (rc.Schedule.Count > 0)
                    rcNode.Nodes.Add(MakeLeaf("Schedule",              string.Join(", ", rc.Schedule), null, "String"));
                // The two overlap flags are always listed, even when every other recycling value
                // was skipped, so the Recycling node is never empty.
                rcNode.Nodes.Add(MakeBoolLeaf("Disallow Overlapping",      rc.DisallowOverlapping,      null, "0"));
                rcNode.Nodes.Add(MakeBoolLeaf("Disallow On Config Change", rc.DisallowOnConfigChange,   null, "0"));
                if (!string.IsNullOrEmpty(rc.LogEventsOn))
                    rcNode.Nodes.Add(MakeLeaf("Log Events On",  rc.LogEventsOn,  null, "String"));
                pNode.Nodes.Add(rcNode);
            }

            // Failure
            if (pool.Failure is { } fail)
            {
                var failNode = new TreeNode("Failure") { NodeFont = boldFont };
                // The rapid-fail flag, Max Crashes, the orphan flag and Load Balancer Capabilities
                // are always listed. The interval and both executables appear only when they are
                // set.
                failNode.Nodes.Add(MakeBoolLeaf("Rapid Fail Protection",      fail.RapidFailProtection, null, "0"));
                if (!string.IsNullOrEmpty(fail.RapidFailInterval))
                    failNode.Nodes.Add(MakeLeaf("Rapid Fail Interval",        fail.RapidFailInterval,   null, "String"));
                failNode.Nodes.Add(MakeLeaf("Max Crashes",                    fail.RapidFailMaxCrashes.ToString(), null, "String"));
                failNode.Nodes.Add(MakeBoolLeaf("Orphan Worker Process",      fail.OrphanWorkerProcess, null, "0"));
                if (!string.IsNullOrEmpty(fail.OrphanActionExe))
                    failNode.Nodes.Add(MakeLeaf("Orphan Action Exe",          fail.OrphanActionExe,     null, "String"));
                if (!string.IsNullOrEmpty(fail.AutoShutdownExe))
                    failNode.Nodes.Add(MakeLeaf("Auto Shutdown Exe",          fail.AutoShutdownExe,     null, "String"));
                failNode.Nodes.Add(MakeLeaf("Load Balancer Capabilities",     fail.LoadBalancerCapabilities, null, "String"));
                pNode.Nodes.Add(failNode);
            }

            // CPU
            if (pool.Cpu is { } cpu)
            {
                var cpuNode = new TreeNode("CPU") { NodeFont = boldFont };
                cpuNode.Nodes.Add(MakeLeaf("Limit",            cpu.Limit,           null, "String"));
                cpuNode.Nodes.Add(MakeLeaf("Action",           cpu.Action,          null, "String"));
                // A reset interval that is empty or "0" is skipped, in the same way as the
                // periodic restart time.
                if (!string.IsNullOrEmpty(cpu.ResetInterval) && cpu.ResetInterval != "0")
                    cpuNode.Nodes.Add(MakeLeaf("Reset Interval", cpu.ResetInterval, null, "String"));
                cpuNode.Nodes.Add(MakeBoolLeaf("SMP Affinitized", cpu.SmpAffinitized, null, "0"));
                // The affinity mask is shown only when SMP affinity is on.
                if (cpu.SmpAffinitized)
                    cpuNode.Nodes.Add(MakeLeaf("Affinity Mask",  cpu.AffinityMask,    null, "String"));
                pNode.Nodes.Add(cpuNode);
            }

            // Each pool node is added collapsed. Only the section root is expanded, on the line
            // after it joins the tree.
            poolRoot.Nodes.Add(pNode);
        }
        treeIis.Nodes.Add(poolRoot);
        poolRoot.Expand();

        // ── Sites ─────────────────────────────────────────────────────────────
        var siteRoot = new TreeNode("Web Sites  (" + info.Sites.Count + ")")
        {
            NodeFont  = boldFont,
            ForeColor = Color.FromArgb(20, 60, 130)
        };
        foreach (var site in info.Sites)
        {
            // The state colors use the same substring rules as the application pools.
            bool siteRunning = site.State.Contains("Enabled");
            var  siteColor   = siteRunning
                ? Color.FromArgb(0, 120, 0)
                : site.State.Contains("Disabled") ? Color.FromArgb(160, 30, 30)
                : Color.FromArgb(140, 100, 0);

            var sNode = new TreeNode(site.Name) { NodeFont = new Font(treeIis.Font, FontStyle.Bold) };
            sNode.Nodes.Add(new TreeNode("State:  " + site.State) { ForeColor = siteColor });
            sNode.Nodes.Add(MakeLeaf("ID",          site.Id.ToString(),          null, "String"));
            sNode.Nodes.Add(MakeLeaf("Auto Start",  site.AutoStart ? "Yes":"No", null, "String"));

            // The Bindings section is omitted entirely for a site with no bindings.
            if (site.Bindings.Count > 0)
            {
                var bindNode = new TreeNode("Bindings  (" + site.Bindings.Count + ")") { NodeFont = boldFont };
                foreach (var b in site.Bindings)
                {
                    var bNode = new TreeNode(b.Protocol + "  " + b.BindingInformation);
                    // Certificate leaves appear only for bindings that have a thumbprint. The
                    // store leaf is then added even if the store name is empty.
                    if (!string.IsNullOrEmpty(b.CertThumbprint))
                    {
                        bNode.Nodes.Add(MakeLeaf("Certificate Thumbprint", b.CertThumbprint, null, "String"));
                        bNode.Nodes.Add(MakeLeaf("Certificate Store",      b.CertStoreName,    null, "String"));
                    }
                    // SSL flags of "0" are treated as unset and hidden.
                    if (!string.IsNullOrEmpty(b.SslFlags) && b.SslFlags != "0")
                        bNode.Nodes.Add(MakeLeaf("SSL Flags", b.SslFlags, null, "String"));
                    bindNode.Nodes.Add(bNode);
                }
                bindNode.Expand();
                sNode.Nodes.Add(bindNode);
            }

            // Log file
            if (site.LogFile is { } lf)
            {
                var lfNode = new TreeNode("Log File") { NodeFont = boldFont };
                lfNode.Nodes.Add(MakeBoolLeaf("Enabled",   lf.Enabled,        null, "0"));
                lfNode.Nodes.Add(MakeLeaf("Directory",     lf.Directory,      null, "String"));
                lfNode.Nodes.Add(MakeLeaf("Format",        lf.LogFormat,      null, "String"));
                lfNode.Nodes.Add(MakeLeaf("Period",        lf.Period,         null, "String"));
                // The size leaf is shown only for a positive truncate size.
                if (lf.TruncateSize > 0)
                    lfNode.Nodes.Add(MakeLeaf("Max File Size", $"{lf.TruncateSize:N0} bytes", null, "String"));
                sNode.Nodes.Add(lfNode);
            }

            // Limits
            if (site.Limits is { } lim)
            {
                var limNode = new TreeNode("Limits") { NodeFont = boldFont };
                limNode.Nodes.Add(MakeLeaf("Connection Timeout", lim.ConnectionTimeout, null, "String"));
                // A value of 0 is displayed as "Unlimited". Any other value is formatted with N0;
                // for example, 1500000 reads "1,500,000 bytes/s".
                limNode.Nodes.Add(MakeLeaf("Max Bandwidth",
                    lim.MaxBandwidth == 0 ? "Unlimited" : $"{lim.MaxBandwidth:N0} bytes/s", null, "String"));
                limNode.Nodes.Add(MakeLeaf("Max Connections",
                    lim.MaxConnections == 0 ? "Unlimited" : lim.MaxConnections.ToString("N0"), null, "String"));
                sNode.Nodes.Add(limNode);
            }

            // Site-level Auth
            if (site.Auth is { } sAuth)
                sNode.Nodes.Add(MakeAuthNode(sAuth, "Authentication (site-level)", boldFont,
                    (k, v) => MakeBoolLeaf(k, v, null, "0"),
                    (k, v) => MakeLeaf(k, v, null, "String")));

            // Applications
            var appsNode = new TreeNode("Applications  (" + site.Apps.Count + ")") { NodeFont = boldFont };
            // The Applications header is added even when the count is zero, unlike the Bindings
            // and Virtual Directories sections.
            foreach (var app in site.Apps)
            {
                var aNode = new TreeNode(app.Path) { NodeFont = new Font(treeIis.Font, FontStyle.Bold) };
                aNode.Nodes.Add(MakeLeaf("Application Pool",   app.AppPool,          null, "String"));
                aNode.Nodes.Add(MakeLeaf("Enabled Protocols",  app.EnabledProtocols, null, "String"));
                if (!string.IsNullOrEmpty(app.SslAccessFlags))
                    aNode.Nodes.Add(MakeLeaf("SSL Access Flags", app.SslAccessFlags, null, "String"));

                // Virtual directories
                if (app.VirtualDirs.Count > 0)
                {
                    var vdirsNode = new TreeNode("Virtual Directories  (" + app.VirtualDirs.Count + ")") { NodeFont = boldFont };
                    foreach (var vd in app.VirtualDirs)
                    {
                        var vdNode = new TreeNode(vd.Path);
                        vdNode.Nodes.Add(MakeLeaf("Physical Path",   vd.PhysicalPath,    null, "String"));
                        vdNode.Nodes.Add(MakeLeaf("Logon Method",    vd.LogonMethod,     null, "String"));
                        if (!string.IsNullOrEmpty(vd.UserName))
                            vdNode.Nodes.Add(MakeLeaf("User Name",   vd.UserName,        null, "String"));
                        vdNode.Nodes.Add(MakeBoolLeaf("Allow Sub-Dir Config", vd.AllowSubDirConfig, null, "0"));
                        // A virtual directory's Tag is its physical path string, which is a
                        // different Tag type from the registry tuples on the NDES nodes.
                        vdNode.Tag = vd.PhysicalPath;
                        vdirsNode.Nodes.Add(vdNode);
                        vdNode.Expand();
                    }
                    vdirsNode.Expand();
                    aNode.Nodes.Add(vdirsNode);
                }

                // Application authentication
                if (app.Auth is { } appAuth)
                    aNode.Nodes.Add(MakeAuthNode(appAuth, "Authentication", boldFont,
                        (k, v) => MakeBoolLeaf(k, v, null, "0"),
                        (k, v) => MakeLeaf(k, v, null, "String")));

                // Set node Tag to the site physical root
                var rootVdir = app.VirtualDirs.FirstOrDefault(v => v.Path == "/");
                // Only the virtual directory whose path is exactly "/" supplies the application's
                // physical root. Without it, the application node keeps a null Tag and gets no
                // web.config subtree.
                if (rootVdir is not null && !string.IsNullOrEmpty(rootVdir.PhysicalPath))
                {
                    aNode.Tag = rootVdir.PhysicalPath;
                    // BuildWebConfigTree can return null, and nothing is added in that case.
                    var certs = iisScope.BuildWebConfigTree(rootVdir.PhysicalPath);
                    if (certs is not null) aNode.Nodes.Add(certs);
                }

                // Applications, app lists and site nodes are expanded, so a site shows its
                // applications without extra clicks.
                aNode.Expand();
                appsNode.Nodes.Add(aNode);
            }
            appsNode.Expand();
            sNode.Nodes.Add(appsNode);
            sNode.Expand();

            siteRoot.Nodes.Add(sNode);
        }
        treeIis.Nodes.Add(siteRoot);
        siteRoot.Expand();

        // ── Worker processes ──────────────────────────────────────────────────
        if (info.WorkerProcesses.Count > 0)
        {
            // This section appears only when at least one worker process was reported.
            var wpRoot = new TreeNode("Worker Processes  (" + info.WorkerProcesses.Count + ")")
            {
                NodeFont  = boldFont,
                ForeColor = Color.FromArgb(20, 60, 130)
            };
            foreach (var wp in info.WorkerProcesses)
            {
                // The node text combines the PID and the pool; for example, PID 4120 in
                // DefaultAppPool reads "PID 4120  —  DefaultAppPool".
                var wNode = new TreeNode("PID " + wp.ProcessId + "  —  " + wp.AppPool);
                wNode.Nodes.Add(MakeLeaf("App Pool",    wp.AppPool,             null, "String"));
                wNode.Nodes.Add(MakeLeaf("Process ID",  wp.ProcessId.ToString(),null, "String"));
                wNode.Nodes.Add(MakeLeaf("State",       wp.State,               null, "String"));
                if (!string.IsNullOrEmpty(wp.UserName))
                    wNode.Nodes.Add(MakeLeaf("User",    wp.UserName,            null, "String"));
                wpRoot.Nodes.Add(wNode);
            }
            treeIis.Nodes.Add(wpRoot);
        }

        // Redrawing resumes once all sections are in place, and then the status line replaces the
        // "Connecting" text.
        treeIis.EndUpdate();
        // The summary counts pools and sites only. For example, 3 pools and 2 sites read "3 app
        // pool(s)  ·  2 site(s)  —  config from applicationHost.config".
        lblIisStatus.Text      = info.AppPools.Count + " app pool(s)  ·  " + info.Sites.Count + " site(s)  —  config from applicationHost.config";
        lblIisStatus.ForeColor = Color.FromArgb(100, 100, 120);
    }

    /// <summary>
    /// Fallback when IIS cannot be read: the tree lists the PKI roles configured for the server,
    /// so the pane still shows what the server is monitored for.
    /// </summary>
    internal void LoadRolesTree(string serverName)
    {
        // The clear happens inside the update block, so the emptied tree and its replacement are
        // painted in one go.
        treeIis.BeginUpdate();
        treeIis.Nodes.Clear();
        // The server list is loaded from settings on every call rather than taken from earlier
        // state.
        var servers = AppSettings.LoadPkiServers();
        // The server name is matched case-insensitively. If no entry matches, FirstOrDefault
        // returns a default pair whose Value is null, which the ?? below turns into an empty list.
        var entry = servers.FirstOrDefault(kv => kv.Key.Equals(serverName, StringComparison.OrdinalIgnoreCase));
        var rolesNode = new TreeNode("Configured PKI roles  —  " + serverName)
        {
            NodeFont  = new Font(treeIis.Font, FontStyle.Bold),
            ForeColor = Color.FromArgb(20, 60, 130)
        };
        // Roles are split on commas or semicolons, trimmed and stripped of blanks. For example,
        // "CA; NDES,,  " gives ["CA", "NDES"], because the trailing spaces survive the split but
        // trim to nothing and are then dropped.
        var roles = (entry.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Trim()).Where(r => r.Length > 0).ToList();
        // With no roles, a grey placeholder keeps the root from looking empty when expanded.
        if (roles.Count == 0)
            rolesNode.Nodes.Add(new TreeNode("(no role configured)") { ForeColor = Color.Gray });
        foreach (var r in roles)
            rolesNode.Nodes.Add(new TreeNode(r));
        treeIis.Nodes.Add(rolesNode);
        rolesNode.Expand();
        treeIis.EndUpdate();
    }
  }

    /// <summary>
    /// One authentication section: a bool leaf per method's enabled flag, and text leaves for the
    /// details that are set.
    /// </summary>
    private static TreeNode MakeAuthNode(IisService.AuthInfo auth, string title, Font boldFont,
        Func<string, bool, TreeNode> boolLeaf, Func<string, string, TreeNode> textLeaf)
    {
        // The callers pass in the leaf builders, so these leaves are built by the same helpers as
        // the rest of the IIS tree. The seven methods (Anonymous, Basic, Windows, Digest, both
        // cert mappings and Forms) always get a bool leaf each, whatever the data holds.
        var node = new TreeNode(title) { NodeFont = boldFont };
        node.Nodes.Add(boolLeaf("Anonymous", auth.AnonymousEnabled));
        // Detail leaves are shown only for enabled methods. A configured anonymous user on a
        // disabled Anonymous method is not displayed.
        if (auth.AnonymousEnabled && !string.IsNullOrEmpty(auth.AnonymousUser))
            node.Nodes.Add(textLeaf("Anonymous User", auth.AnonymousUser));
        node.Nodes.Add(boolLeaf("Basic", auth.BasicEnabled));
        // The Basic domain and logon method are listed only while Basic is on, and each only when
        // it is non-empty.
        if (auth.BasicEnabled)
        {
            if (!string.IsNullOrEmpty(auth.BasicDefaultDomain)) node.Nodes.Add(textLeaf("Basic Default Domain", auth.BasicDefaultDomain));
            if (!string.IsNullOrEmpty(auth.BasicLogonMethod))   node.Nodes.Add(textLeaf("Basic Logon Method", auth.BasicLogonMethod));
        }
        node.Nodes.Add(boolLeaf("Windows", auth.WindowsEnabled));
        // The Windows providers and kernel mode follow the same rule: they are shown only while
        // Windows authentication is enabled.
        if (auth.WindowsEnabled)
        {
            if (!string.IsNullOrEmpty(auth.WindowsAuthProviders)) node.Nodes.Add(textLeaf("Windows Providers", auth.WindowsAuthProviders));
            if (!string.IsNullOrEmpty(auth.WindowsKernelMode))    node.Nodes.Add(textLeaf("Kernel Mode", auth.WindowsKernelMode));
        }
        // Digest and the two cert-mapping methods have no detail leaves, only their enabled flags.
        node.Nodes.Add(boolLeaf("Digest", auth.DigestEnabled));
        node.Nodes.Add(boolLeaf("Client Cert Mapping", auth.ClientCertMappingEnabled));
        node.Nodes.Add(boolLeaf("IIS Client Cert Mapping", auth.IisClientCertMappingEnabled));
        node.Nodes.Add(boolLeaf("Forms", auth.FormsEnabled));
        // The login URL needs both Forms enabled and non-empty text.
        if (auth.FormsEnabled && !string.IsNullOrEmpty(auth.FormsLoginUrl))
            node.Nodes.Add(textLeaf("Forms Login URL", auth.FormsLoginUrl));
        // The section is returned expanded, so its flags are visible as soon as it is attached to
        // the site or application node.
        node.Expand();
        return node;
    }
}
