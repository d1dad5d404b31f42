/*
 * Handles the Add button for the PKI server list in one of two modes, chosen by the trimmed entry
 * text. An empty entry or one with `*` or `?` runs an Active Directory scan on a background
 * thread, optionally limited to an OU. The results are filtered by the wildcard, any server not
 * already stored is saved with its initial role, and a role probe runs on the newly added servers.
 * A concrete name instead gets a ping plus a directory lookup across domain controllers. The user
 * confirms an unverified server and may supply workgroup credentials or a DB engine, then the
 * server is saved and its role is probed. Both paths persist through AppSettings, log through
 * AuditService, refresh the list, clear the inputs and end with RefreshAdContext recomputing
 * whether the button is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// An empty or wildcard entry takes the scan branch, which always returns before the
        /// single-server code below. Awaited work runs on Task.Run, so the form stays responsive
        /// and every control update happens back on the UI thread.
        /// </summary>
        private async void btnAddServer_Click(object? sender, EventArgs e)
        {
            var server = txtNewServer.Text.Trim();

            // ── Wildcard server? Trigger OU scan ─────────────────────────────
            if (server.Contains('*') || server.Contains('?') ||
                (string.IsNullOrEmpty(server)))
            {
                // The OU path is stored before it is validated. Unchecking the box therefore
                // stores an empty path, and a checked box with an empty field stores the empty
                // value and then stops here.
                var ouPath = chkScanOu.Checked ? txtScanOu.Text.Trim() : "";
                AppSettings.SaveAdScanOuPath(ouPath);
                if (chkScanOu.Checked && string.IsNullOrEmpty(ouPath))
                {
                    MessageBox.Show(this, "Enter an OU distinguished name, or uncheck \"Restrict scan to OU\".",
                        "Input Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The button is disabled and relabelled for the whole scan. The finally block
                // restores the label, and RefreshAdContext there re-enables the button based on
                // the inputs.
                btnAddServer.Enabled = false;
                var origBtnText = btnAddServer.Text;
                btnAddServer.Text   = "  ⏳  Scanning…";

                try
                {
                    _statusLabel.Text = string.IsNullOrEmpty(ouPath)
                        ? "Scanning AD for Windows Server computers with ADCS roles…"
                        : $"Scanning OU \"{ouPath}\" for Windows Server computers with ADCS roles…";

                    // The scan receives this list, and its count is reported in the summary as
                    // unresponsive servers.
                    var unresponsive = new List<string>();
                    List<(string Name, string OS, string UserAccountControl)> adComputers;
                    try
                    {
                        // A scan exception ends the handler after a warning. The outer finally
                        // still restores the button on this early return.
                        adComputers = await Task.Run(() => LdapService.ScanForAdcsServers(null, unresponsive, ouPath));
                    }
                    catch (Exception scanEx)
                    {
                        MessageBox.Show(this, $"AD scan failed:\n\n{scanEx.Message}",
                            "Scan Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        _statusLabel.Text = "AD scan failed.";
                        return;
                    }
                    // Filter by wildcard if provided
                    if (!string.IsNullOrEmpty(server) && (server.Contains('*') || server.Contains('?')))
                    {
                        // Only `*` and `?` are translated, and other characters keep their regex
                        // meaning. For example, "ca*" becomes "^ca.*$", and a literal "." in the
                        // entry matches any single character.
                        var pattern = server.Replace("*", ".*").Replace("?", ".");
                        var rx = new System.Text.RegularExpressions.Regex(
                            "^" + pattern + "$",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        // A computer is kept if the pattern matches either its full name or the
                        // host part before the first dot. For example, "web??" does not match the
                        // whole of "web01.pki.local" but does match its short name "web01", so the
                        // server is kept.
                        adComputers = adComputers.Where(t =>
                            rx.IsMatch(t.Name) ||
                            rx.IsMatch(t.Name.Contains('.')
                                ? t.Name.Substring(0, t.Name.IndexOf('.'))
                                : t.Name)).ToList();
                    }

                    var added       = 0;
                    var alreadyIn   = 0;
                    var detected    = 0;
                    var newlyAdded  = new List<string>();
                    var saveErrors  = new List<string>();
                    // The stored list is loaded once before the loop. Only names stored before
                    // this scan are counted as already present and skipped.
                    var existing    = AppSettings.LoadPkiServers();

                    // The second element of each scan tuple is what gets saved as the server's
                    // initial role.
                    foreach (var (name, initialRole, _) in adComputers)
                    {
                        if (existing.ContainsKey(name)) { alreadyIn++; continue; }
                        // A failed save is recorded with its message and the loop continues, so
                        // one bad entry does not stop the rest.
                        try
                        {
                            AppSettings.SavePkiServer(name, initialRole);
                            added++;
                            newlyAdded.Add(name);
                        }
                        catch (Exception ex) { saveErrors.Add($"{name}: {ex.Message}"); }
                    }

                    // Role detection for newly added servers only
                    var unreachable = 0;
                    // Role probing covers only servers added in this run and runs them one after
                    // another inside a single background task. A probe that throws or returns null
                    // yields "", which is counted below as unreachable.
                    if (newlyAdded.Count > 0)
                    {
                        _statusLabel.Text = $"Detecting roles on {newlyAdded.Count} newly added server(s)…";
                        var roleResults = await Task.Run(() =>
                        {
                            var results = new List<(string server, string role)>();
                            foreach (var svr in newlyAdded)
                            {
                                var detectedRole = "";
                                try { detectedRole = LdapService.DetectServerRole(svr) ?? ""; } catch { }
                                results.Add((svr, detectedRole));
                            }
                            return results;
                        });

                        foreach (var (svr, roleDetected) in roleResults)
                        {
                            // An unreachable server keeps the initial role it was saved with.
                            if (string.IsNullOrEmpty(roleDetected)) { unreachable++; continue; }

                            var existingRole = "";
                            // The stored role is re-read for each server. If the name is missing,
                            // TryGetValue leaves it null, and if the load throws it stays "". A
                            // stored "Domain Controller" is never overwritten, and a detected
                            // "CDP" never replaces CEWS, CEPS, NDES, OCSP, CAWE or DB.
                            try { AppSettings.LoadPkiServers().TryGetValue(svr, out existingRole!); } catch { }

                            // ── Security guard: never downgrade/modify Domain Controller ──
                            if (existingRole == "Domain Controller") continue;

                            // ── Security guard: don't auto-flip CDP-imported servers ──────
                            if (roleDetected == "CDP" && existingRole != null &&
                                (existingRole == "CEWS" || existingRole == "CEPS" ||
                                 existingRole == "NDES" || existingRole == "OCSP" ||
                                 existingRole == "CAWE" || existingRole == "DB"))
                            {
                                continue;
                            }

                            try
                            {
                                // The detected count covers only successful overwrites, each of
                                // which is audited. A failed save is silently skipped.
                                AppSettings.SavePkiServer(svr, roleDetected);
                                detected++;
                                AuditService.Log("DetectPkiServerRole",
                                    $"Server={svr}", $"Role={roleDetected}");
                            }
                            catch { }
                        }
                    }

                    // The list is refreshed after all saves and probes, so the summary dialog
                    // appears over the updated list.
                    RefreshPkiServersList();

                    var sb = new StringBuilder();
                    // Lines are added only for nonzero counts. For example, a scan that finds 5
                    // servers, 3 of them new and 2 already stored, reports "3 server(s) added" and
                    // "2 server(s) already in the list".
                    sb.AppendLine($"Scan complete.  {adComputers.Count} server(s) found in AD (ADCS servers + manageable domain controllers).\n");
                    if (added    > 0) sb.AppendLine($"  • {added} server(s) added to the list.");
                    if (alreadyIn> 0) sb.AppendLine($"  • {alreadyIn} server(s) already in the list (skipped).");
                    if (detected > 0) sb.AppendLine($"  • {detected} role(s) auto-detected on the newly added servers.");
                    if (unreachable > 0) sb.AppendLine($"  • {unreachable} newly added server(s) were unreachable for role detection — using the initial role.");
                    if (unresponsive.Count > 0) sb.AppendLine($"  • {unresponsive.Count} server(s) were unresponsive during AD scan.");
                    if (saveErrors.Count > 0)
                    {
                        sb.AppendLine("\nSave errors:");
                        foreach (var msg in saveErrors) sb.AppendLine($"  • {msg}");
                    }
                    // This line appears only when the filtered result is empty and no server was
                    // reported unresponsive.
                    if (adComputers.Count == 0 && unresponsive.Count == 0) sb.AppendLine("No matching ADCS servers found.");

                    MessageBox.Show(this, sb.ToString().TrimEnd(), "Add — Scan Complete",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _statusLabel.Text = $"Add: {added} server(s) added, {detected} roles detected.";

                    // Clear inputs after successful scan
                    txtNewServer.Clear();
                    // The inputs are reset only when the scan runs to the end. The early return
                    // after a scan failure leaves them as entered.
                    cmbNewRole.SelectedIndex = 0;
                    chkScanOu.Checked = false;
                }
                finally
                {
                    // This runs on every exit from the try, including the scan-failure return. The
                    // cleared inputs then decide whether RefreshAdContext re-enables the button.
                    btnAddServer.Text    = origBtnText;
                    RefreshAdContext();
                }
                return;
            }

            // ── Single server add ─────────────────────────────────────────────
            if (string.IsNullOrEmpty(server))
            { MessageBox.Show("Enter a server name.", "Required", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // A server already in the stored list is rejected before any network check runs.
            var exists = AppSettings.LoadPkiServers();
            if (exists.ContainsKey(server))
            { MessageBox.Show($"\"{server}\" is already in the PKI Servers list.", "Already Exists", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // Index 0 means no role was chosen, so the default "Issuing CA" is used.
            var role = cmbNewRole.SelectedIndex > 0 ? cmbNewRole.SelectedItem!.ToString()! : "Issuing CA";

            AppLogger.Verbose($"btnAddServer: server={server} role={role} — starting ping+AD validation");
            // The ping uses a 2000 ms timeout and reports a non-success status by its enum name.
            // The directory check counts as found if any DC reports the object. Each check has its
            // own catch, so a failure in one still lets the other report.
            var (pingOk, pingErr, adOk, adErr) = await Task.Run(() =>
            {
                var p = false; var pe = "";
                try
                {
                    using var ping = new System.Net.NetworkInformation.Ping();
                    var r = ping.Send(server, 2000);
                    p  = r.Status == System.Net.NetworkInformation.IPStatus.Success;
                    pe = p ? "" : r.Status.ToString();
                }
                catch (Exception px) { pe = px.Message; }
                var found = false; string adMsg = "";
                try
                {
                    var results = LdapService.CheckComputerOnAllDCs(server);
                    found = results.Any(r => r.ObjectFound);
                }
                catch (Exception adEx) { adMsg = adEx.Message; }
                return (p, pe, found, adMsg);
            });
            AppLogger.Verbose($"btnAddServer: [{server}] ping={pingOk} ad={adOk} pingErr=\"{pingErr}\" adErr=\"{adErr}\"");

            // The all-DC results are kept only when the first check did not find the object. They
            // feed the DC count in the warning and the replication dialog.
            List<AdDcCheckResult>? allDcResults = null;
            if (!adOk)
            {
                _statusLabel.Text = $"Not found on default DC — checking all DCs for \"{server}\"…";
                AppLogger.Verbose($"btnAddServer: [{server}] not found on default DC — scanning all DCs");
                try
                {
                    try
                    {
                        allDcResults = await Task.Run(() => LdapService.CheckComputerOnAllDCs(server));
                        var foundCount = allDcResults.Count(r => r.ObjectFound);
                        AppLogger.Verbose($"btnAddServer: [{server}] all-DC scan found on {foundCount}/{allDcResults.Count} DCs");
                        if (foundCount > 0)
                        {
                            adOk  = true;
                            // Finding the object on every DC clears the error. Finding it on only
                            // some DCs still counts as found but records the split, for example
                            // "found on 2/3 DCs".
                            adErr = foundCount == allDcResults.Count
                                ? ""
                                : $"Partial replication — found on {foundCount}/{allDcResults.Count} DCs";
                        }
                    }
                    catch (Exception allDcEx)
                    {
                        AppLogger.Error($"btnAddServer: all-DC scan for [{server}] failed: {allDcEx.Message}", null);
                    }
                }
                finally
                {
                    Cursor = Cursors.Default;
                    _statusLabel.Text = "Ready.";
                }
            }

            // A failed ping or a failed directory lookup leads to one combined warning and a
            // Yes/No choice whether to add the server anyway.
            if (!pingOk || !adOk)
            {
                var warn = new StringBuilder();
                warn.AppendLine($"Validation warnings for  \"{server}\":\n");
                if (!pingOk) warn.AppendLine($"  • Ping failed: {(string.IsNullOrEmpty(pingErr) ? "no response" : pingErr)}");
                if (!adOk)
                    warn.AppendLine("  • Not found in Active Directory on any DC queried.");
                if (allDcResults != null)
                {
                    // Only DCs whose result has no error are counted as checked.
                    var checkedCount = allDcResults.Where(r => string.IsNullOrEmpty(r.Error)).Count();
                    warn.AppendLine($"    ({checkedCount} DC(s) checked)");
                }
                warn.AppendLine("\nAdd this server anyway?");
                var confirm = MessageBox.Show(warn.ToString(), "Server Not Verified",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Any answer other than Yes is audited as a declined add, and nothing is saved.
                if (confirm != DialogResult.Yes)
                {
                    AuditService.Log("AddPkiServer", server,
                        $"User declined Add after validation warnings: pingOk={pingOk}, adOk={adOk}", success: false);
                    return;
                }

                // If not domain-accessible, offer workgroup credentials
                if (!adOk)
                {
                    // The workgroup question is asked only when the server was not found in the
                    // directory. Cancel aborts the add, while No continues without credentials or
                    // a tag.
                    var wgResult = MessageBox.Show(
                        $"\"{server}\" is not a domain member. Is this a workgroup server that requires " + 
                        "separate credentials for remote connections?",
                        "Workgroup Server?",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);

                    if (wgResult == DialogResult.Cancel)
                    {
                        AuditService.Log("AddPkiServer", server, "User cancelled at workgroup-credential prompt", success: false);
                        return;
                    }

                    if (wgResult == DialogResult.Yes)
                    {
                        // Yes here leads to the credentials dialog. No tags the server as not
                        // accessible, and the add still continues.
                        var ntlmNotice = MessageBox.Show(
                            "Remote connections to workgroup servers use NTLM authentication instead of Kerberos.\n\n" +
                            "NTLM credentials are challenge-response (not sent in clear text), " +
                            "but NTLM is susceptible to relay attacks and hash capture if the network path is not trusted.\n\n" +
                            "Credentials will be stored encrypted using Windows DPAPI (LocalMachine scope) and cannot " +
                            "be recovered outside of this host.\n\n" +
                            "Continue to enter credentials?",
                            "NTLM Security Notice",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning);

                        if (ntlmNotice == DialogResult.Yes)
                        {
                            // A null account means the dialog was cancelled. When an account is
                            // returned, the password is treated as non-null.
                            var (wgAccount, wgPassword) = ShowWorkgroupCredentialsDialog(this, server, _userSettings.DarkMode);
                            if (wgAccount != null)
                            {
                                try
                                {
                                    // A credential save failure only shows a warning. The server
                                    // itself is still added below.
                                    AppSettings.SaveWorkgroupCreds(server, wgAccount, wgPassword!);
                                    AuditService.Log("WorkgroupCreds", $"Server={server}", "Credentials stored (DPAPI)");
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show($"Could not save credentials:\n{ex.Message}", "Credential Save Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                            }
                            else
                            {
                                // User cancelled/closed the dialog — offer to mark server as inaccessible
                                var markBad = MessageBox.Show(
                                    $"No credentials were entered. Tag \"{server}\" as Not Accessible?",
                                    "Tag Not Accessible?",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question);
                                // Tagging is optional here. Answering No leaves the server
                                // untagged and continues the add.
                                if (markBad == DialogResult.Yes)
                                {
                                    AppSettings.MarkServerNotAccessible(server);
                                    AuditService.Log("WorkgroupCreds", $"Server={server}", "Tagged as Not Accessible");
                                }
                            }
                        }
                        else
                        {
                            // User declined NTLM — tag and continue
                            AppSettings.MarkServerNotAccessible(server);
                            // This branch does not return, so the tagged server is still saved
                            // below.
                            AuditService.Log("WorkgroupCreds", $"Server={server}", "Tagged as Not Accessible (NTLM warning declined)");
                        }
                    }
                }
            }
            else
            {
                // A server that passed validation but was found on only some DCs (a nonempty adErr
                // from the all-DC check) gets the per-DC results shown.
                if (!string.IsNullOrEmpty(adErr) && allDcResults != null)
                    ShowAdConvergenceDialog(allDcResults,
                        $"Computer \"{server}\" — AD Replication Check", false);
            }

            string dbType = "";
            // An engine is asked for whenever HasRole reports a DB role. A null or empty answer
            // needs confirmation, and declining ends the add before anything is saved.
            if (AppSettings.HasRole(role, "DB"))
            {
                dbType = AskDbEngine(this, _userSettings.DarkMode);
                if (dbType == null) { dbType = ""; }
                if (dbType == "" && MessageBox.Show(
                        "No database engine selected. The registry viewer will not be able to target specific keys.\n\nAdd the server without a DB engine type?",
                        "DB Engine Not Selected", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            // Any exception from the saves is audited as a failed add and shown to the user. The
            // inputs are then left as entered.
            try
            {
                // The role is saved first and the source is then marked "Direct". The DB engine
                // type is stored only when the role is exactly "DB" and an engine was chosen.
                AppSettings.SavePkiServer(server, role);
                AppSettings.SavePkiServerSource(server, "Direct");
                if (role == "DB" && !string.IsNullOrEmpty(dbType))
                    AppSettings.SavePkiServerDbType(server, dbType);

                var auditDetail = role == "DB" && !string.IsNullOrEmpty(dbType)
                    ? $"Role={role}; DbEngine={dbType}"
                    : $"Role={role}";
                AuditService.Log("AddPkiServer", $"Server={server}", auditDetail);

                // Role auto-detect: if user picked a non-DB role, verify by probing.
                // Skipped for DB role (engine-specific).
                if (role != "DB")
                {
                    try
                    {
                        // The role is probed after the save, so the server stays stored even if
                        // the probe fails. Probe exceptions are swallowed, and the user's choice
                        // then stands.
                        var detectedRole = await Task.Run(() => LdapService.DetectServerRole(server));
                        if (!string.IsNullOrEmpty(detectedRole) && detectedRole != role)
                        {
                            // Never flip an enrollment, NDES or OCSP server to CDP via auto-detect
                            if (detectedRole != "CDP" ||
                                (role != "CEWS" && role != "CEPS" && role != "NDES" &&
                                 role != "OCSP" && role != "CAWE"))
                            {
                                // A different detected role overwrites the chosen one, except that
                                // "CDP" never replaces CEWS, CEPS, NDES, OCSP or CAWE.
                                AppSettings.SavePkiServer(server, detectedRole);
                                AuditService.Log("DetectPkiServerRole",
                                    $"Server={server}", $"Role auto-updated from {role} to {detectedRole} on Add");
                                // Updating the local role makes the status line report the role
                                // that was actually stored.
                                role = detectedRole;
                            }
                        }
                    }
                    catch { }
                }

                RefreshPkiServersList();

                txtNewServer.Clear();
                cmbNewRole.SelectedIndex = 0;
                chkScanOu.Checked = false;
                RefreshAdContext();
                // For example, adding "ca01" with no DB engine shows "ca01" added as Issuing CA.
                _statusLabel.Text = $"\"{server}\" added as {role}{(string.IsNullOrEmpty(dbType) ? "." : $" ({dbType}).")}";
            }
            catch (Exception ex)
            { AuditService.Log("AddPkiServer", $"Server={server}", ex.Message, success: false); MessageBox.Show(ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

    }

    public partial class MainForm
    {
        /// <summary>
        /// These controls are read for input, disabled during a scan and reset after a successful
        /// add.
        /// </summary>
        private Button btnAddServer;
        private CheckBox chkScanOu;
        private ComboBox cmbNewRole;
        private TextBox txtNewServer;

        /// <summary>
        /// After an add, the Add button follows the inputs again (the same rule as the App Settings
        /// page's UpdateAddServerEnabled): a valid server name with a role, or any input at all.
        /// </summary>
        private void RefreshAdContext()
        {
            string name = txtNewServer.Text.Trim();
            // A valid name needs a dot, no spaces, more than 3 characters, no wildcard and a
            // chosen role. For example, "ca01.pki.local" with a role selected passes this test.
            bool validServer = name.Contains('.') && !name.Contains(' ') && name.Length > 3
                && cmbNewRole.SelectedIndex > 0 && !name.Contains('*') && !name.Contains('?');
            // Any non-empty name counts as input, including a wildcard that starts a scan. A
            // checked OU box counts only if the OU field has text.
            bool hasInput = (chkScanOu.Checked && !string.IsNullOrEmpty(txtScanOu.Text.Trim())) || !string.IsNullOrEmpty(name);
            // The button is enabled if either test passes. An empty name with the OU box unchecked
            // leaves it disabled.
            btnAddServer.Enabled = validServer | hasInput;
        }
    }
}
