/*
 * Small scope objects each hold a few captured values and expose one method that runs a check or
 * forwards to LdapService or AuditService. A server probe pings a host and looks it up as a
 * computer object in Active Directory. Scan scopes find AD CS servers and detect the roles of
 * servers the user added. Other scopes check a computer on every DC, test or migrate an external
 * database, copy a value to the clipboard, and match computer names against a regex. Scan progress
 * reaches the status label through ShowScanProgress, which posts a fresh ScanStatusScope to the UI
 * thread for each message.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed partial class ServerProbeScope
        {
            public string server = "";
            public MainForm.AppSettingsSectionScope gui = null!;

            /// <summary>
            /// Returns (pingOk, pingErr, adOk, adErr). Each probe has its own try block, so a ping
            /// exception never skips the AD lookup, and failures come back as message text instead
            /// of being thrown.
            /// </summary>
            internal (bool, string, bool, string) CheckServer()
            {
                bool pingOk = false; string pingErr = "";
                bool adOk   = false; string adErr   = "";
                try
                {
                    // The ping times out after 2000 ms. Any status other than Success is reported
                    // by its enum name, for example "TimedOut".
                    var pr = new System.Net.NetworkInformation.Ping().Send(server, 2000);
                    pingOk  = pr.Status == System.Net.NetworkInformation.IPStatus.Success;
                    pingErr = pingOk ? "" : pr.Status.ToString();
                }
                catch (Exception e) { pingErr = e.Message; }
                try
                {
                    using var root   = new System.DirectoryServices.DirectoryEntry("LDAP://RootDSE");
                    var       dseVal = root.Properties["defaultNamingContext"].Value; string baseDn = (dseVal != null ? dseVal.ToString() : null) ?? "";
                    using var dn     = new System.DirectoryServices.DirectoryEntry("LDAP://" + baseDn);
                    // Only the host label before the first dot is matched against cn, so
                    // "ca01.corp.local" searches for "ca01". A name with no dot is used whole.
                    string    cn     = server.Contains('.') ? server.Substring(0, server.IndexOf('.')) : server;
                    // Escapes the LDAP filter special characters as hex pairs. Backslash is
                    // replaced first so the backslashes added by later replacements are not
                    // escaped again. For example, "a*b" becomes "a\2ab".
                    string    cnEsc  = cn.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
                    // SizeLimit 1 is enough because only existence matters.
                    using var sr     = new System.DirectoryServices.DirectorySearcher(dn) { Filter = $"(&(objectClass=computer)(cn={cnEsc}))", SizeLimit = 1 };
                    adOk  = sr.FindOne() != null;
                    adErr = adOk ? "" : "Not found in AD";
                }
                catch (Exception e) { adErr = e.Message; }
                return (pingOk, pingErr, adOk, adErr);
            }

            internal string DetectRole()
            {
                return LdapService.DetectServerRole(server);
            }
        }

        private sealed class AdcsScanScope
        {
            public string ouPath;

            public List<string> unresponsive;

            public List<string> addedServers;

            public MainForm.ServerProbeScope serverCheck;

            internal List<(string, string, string)> ScanForAdcsServers()
            {
                // Passes the settings tab's progress callback and the caller's unresponsive list
                // through unchanged. An empty or null ouPath is sent as null.
                var found = Services.LdapService.ScanForAdcsServers(
                                       this.serverCheck.gui.gjy.gcc.ShowScanProgress,
                                       unresponsive,
                                       string.IsNullOrEmpty(ouPath) ? null : ouPath);
                return found;
            }

            internal List<(string, string)> DetectAddedServerRoles()
            {
                // Produces one entry per added server, in list order and keeping duplicates. A
                // null role is stored as "".
                var hits = new List<(string, string)>();
                foreach (var s in addedServers)
                    hits.Add((s, LdapService.DetectServerRole(s) ?? ""));
                return hits;
            }
        }

        private sealed class ScanStatusScope
        {
            public string msg;

            public MainForm.SettingsTabScope settingsTab;

            internal void ShowStatus()
            {
                this.settingsTab.fzg._statusLabel.Text = this.msg;
            }
        }

        private sealed class DataLocationCopyScope
        {
            public string valCap;

            public MainForm.AppSettingsSectionScope appSettingsSection;

            internal void CopyValueToClipboard(object a, EventArgs b)
            {
                // Clipboard failures are swallowed so a click on the copy control never raises an
                // error.
                try { this.appSettingsSection.gjy.gcc.fzg.TryCopyToClipboard(this.valCap, false); } catch { }
            }
        }

        private sealed class ComputerNameMatchScope
        {
            public Regex rx;

            internal bool MatchesComputerName((string ComputerName, string HighestCA, string HighestTarget) t)
            {
                // The full name is tried first and then the part before the first dot. A pattern
                // such as "^ca01$" therefore still matches "ca01.corp.local".
                if (this.rx.IsMatch(t.ComputerName))
                    return true;
                string shortName = t.ComputerName.Contains('.') ? t.ComputerName.Substring(0, t.ComputerName.IndexOf('.')) : t.ComputerName;
                return this.rx.IsMatch(shortName);
            }
        }

        private sealed class DcCheckScope
        {
            public string cap;

            internal List<AdDcCheckResult> CheckOnAllDcs()
            {
                return Lordalin.Services.LdapService.CheckComputerOnAllDCs(this.cap);
            }
        }

        private sealed class DbConnectionTestScope
        {
            public string newDbType;

            public string newConnStr;

            internal string TestConnection()
            {
                return Services.AuditService.TestExternalConnection(this.newDbType, this.newConnStr);
            }
        }

        private sealed class DbMigrationScope
        {
            public Progress<(int Copied, int Total)> prog;

            public MainForm.DbConnectionTestScope connectionTest;

            internal (int Copied, string Error) MigrateDatabase()
            {
                // Reads the database type and connection string from the linked connectionTest
                // scope, so that scope must be set before this call. prog receives (Copied, Total)
                // reports.
                return Services.AuditService.MigrateToExternalDb(this.connectionTest.newDbType, this.connectionTest.newConnStr, this.prog);
            }
        }

        private sealed partial class SettingsTabScope
        {
            // Progress of the AD server scan, shown in the status bar on the UI thread (closure ScanStatusScope).
            internal void ShowScanProgress(string msg)
            {
                // Messages are dropped until the form handle exists. BeginInvoke posts the update
                // without blocking the scanning thread, and a new scope per call keeps each
                // message's text separate.
                if (fzg.IsHandleCreated) fzg.BeginInvoke(new Action(new ScanStatusScope { msg = msg, settingsTab = this }.ShowStatus));
            }
        }
    }
}
