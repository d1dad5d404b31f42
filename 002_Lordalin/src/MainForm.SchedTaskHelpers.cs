/*
 * Holds MainForm helpers for three jobs: sizing a flyout panel to its buttons, deleting the script
 * files a scheduled task left on a remote server, and building PowerShell argument text. The
 * cleanup path turns local drive paths into admin-share UNC paths with SchedTaskLocalToUnc. It
 * then reads the task's .cmd wrapper, passes its script arguments to SchedTaskParsePsArgs to find
 * output files, and deletes everything it collected. SchedTaskBuildPsArgs turns a form dictionary
 * into switches for the Backup and Alert task types, and BuildPsEmailArray renders a semicolon
 * list as a PowerShell array literal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using Npgsql;
using System.Security.Principal;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.AccessControl;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Windows.Forms.Design;
using System.Windows.Forms.VisualStyles;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ═══════════════════════════════════════════════════════
        // FLYOUT — sizes a flyout panel to fit its buttons
        // measures each button's text and gives all buttons the widest width.
        // ═══════════════════════════════════════════════════════
        static void SizeFlyoutToContent(Panel flyoutPanel, FlowLayoutPanel flow)
        {
            // With no buttons the panel collapses to a fixed 38-pixel height and its width is left
            // unchanged.
            int n = flow.Controls.OfType<Button>().Count();
            if (n == 0) { flyoutPanel.Height = 38; return; }

            // Starts from a 170-pixel floor, so short labels still give a readable button width.
            int maxW = 170;
            foreach (Button b in flow.Controls.OfType<Button>())
            {
                Size s = System.Windows.Forms.TextRenderer.MeasureText(b.Text, b.Font);
                if (s.Width > maxW) maxW = s.Width;
            }
            // Adds 24 pixels for the button's border and padding; for example, a widest text of
            // 200 gives 224 for every button.
            int btnW = maxW + 24;

            foreach (Button b in flow.Controls.OfType<Button>())
                b.Width = btnW;

            // The extra 2 pixels keep the buttons from touching the flow panel's edge after its
            // padding is added.
            flow.Width = btnW + flow.Padding.Left + flow.Padding.Right + 2;
            flyoutPanel.Width = flow.Width;
            // Allows 30 pixels per button plus 8, with a minimum of 38; for example, three buttons
            // give 98.
            flyoutPanel.Height = Math.Max(38, n * 30 + 8);
        }

        // ═══════════════════════════════════════════════════════
        // SCHED TASK ARTIFACT CLEANUP
        // removes the .ps1 + .cmd an installed scheduled task left behind,
        // reconstructing the wrapper's output (state/log) paths from its command line.
        // ═══════════════════════════════════════════════════════
        static string SchedTaskLocalToUnc(string server, string localPath)
        {
            // Trailing separators are trimmed first, so "C:\" becomes "C:" and maps to the bare
            // share; for example, server S and "D:\Scripts\" give \\S\D$\Scripts.
            localPath = localPath.TrimEnd('\\', '/');
            if (localPath.Length >= 2 && localPath[1] == ':')
            {
                char drive = localPath[0];
                // Skips the "X:\" prefix; paths without a drive letter, such as existing UNC
                // paths, are returned only trimmed.
                string tail = localPath.Length > 3 ? localPath[3..] : "";
                return tail.Length > 0 ? $@"\\{server}\{drive}${@"\"}{tail}" : $@"\\{server}\{drive}$";
            }
            return localPath;
        }

        /// <summary>
        /// Every failure is caught and logged, so the method never throws and returns the number of
        /// files actually deleted, which may be zero.
        /// </summary>
        static async Task<int> SchedTaskCleanupArtifactsAsync(string server, string scriptFolder, string scriptFile)
        {
            int deleted = 0;
            try
            {
                string uncDir = SchedTaskLocalToUnc(server, scriptFolder);
                string uncScript = Path.Combine(uncDir, scriptFile);
                // The wrapper is expected next to the script under the same name with a .cmd
                // extension.
                string uncWrapper = Path.Combine(uncDir, Path.ChangeExtension(scriptFile, ".cmd"));

                // The set is case-insensitive, so a file named by both StateFile and LogFile is
                // deleted only once.
                var artifacts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (File.Exists(uncWrapper))
                    {
                        string wrapper = await File.ReadAllTextAsync(uncWrapper).ConfigureAwait(false);
                        // Captures everything after the -File "<path>" token, which is the
                        // script's own argument list; for example, -File "E:\x.ps1" -LogFile
                        // "E:\l.log" captures -LogFile "E:\l.log".
                        var m = Regex.Match(wrapper, @"-File\s+""[^""]+""\s+(.+)", RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            var argHash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            // Fills argHash with name/value pairs from the captured argument text,
                            // which the key loop then looks up case-insensitively.
                            SchedTaskParsePsArgs(m.Groups[1].Value, argHash);
                            // candidate output-path params, keep only local-drive paths with text extensions
                            string[] pathKeys = { "StateFile", "LogFile", "LogPath" };
                            foreach (string k in pathKeys)
                            {
                                if (!argHash.TryGetValue(k, out string? p) || string.IsNullOrWhiteSpace(p)) continue;
                                p = p.Trim();
                                // Keeps only absolute drive paths of the form X:\...; relative and
                                // UNC values are skipped.
                                if (p.Length < 3 || p[1] != ':' || p[2] != '\\') continue;
                                string ext = Path.GetExtension(p);
                                // The extension check is ordinal and case-sensitive, so a value
                                // ending in .LOG is not collected.
                                if (ext != ".txt" && ext != ".log" && ext != ".csv" && ext != ".json" && ext != ".state") continue;
                                artifacts.Add(SchedTaskLocalToUnc(server, p));
                            }
                        }
                    }
                }
                catch (Exception ex) { AppLogger.Verbose("SchedTaskCleanup: wrapper parse failed on " + server + ": " + ex.Message); }

                // The script and wrapper are added even when the wrapper is missing or could not
                // be parsed.
                artifacts.Add(uncScript);
                artifacts.Add(uncWrapper);

                // The synchronous existence checks and deletes over the share run on a pool
                // thread, and each file's failure is logged without stopping the rest.
                await Task.Run(() =>
                {
                    foreach (string f in artifacts)
                    {
                        try
                        {
                            if (File.Exists(f))
                            {
                                File.Delete(f);
                                // The counter is captured by the lambda and read only after the
                                // awaited task completes.
                                Interlocked.Increment(ref deleted);
                                AppLogger.Verbose("SchedTaskCleanup: deleted " + f);
                            }
                        }
                        catch (Exception ex) { AppLogger.Verbose("SchedTaskCleanup: delete failed " + f + ": " + ex.Message); }
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex) { AppLogger.Verbose("SchedTaskCleanup: outer failure on " + server + ": " + ex.Message); }
            return deleted;
        }

        // ═══════════════════════════════════════════════════════
        // SCHED TASK GENERIC — builds PowerShell args for the Backup and Alert task types
        // ═══════════════════════════════════════════════════════
        static string SchedTaskBuildPsArgs(string taskKey, Dictionary<string, string> form, string scriptPath)
        {
            // Each switch is appended with a leading space, so the result can follow the script
            // path directly; an unknown taskKey yields an empty string.
            var ps = new System.Text.StringBuilder();
            switch (taskKey)
            {
                case "Backup":
                    {
                        // Defaults apply only when a key is absent; an empty value present in the
                        // form is passed through as is.
                        string caType = form.GetValueOrDefault("CAType", "Sub");
                        string backupPath = form.GetValueOrDefault("BackupPath", @"E:\PKI\Backup");
                        string retention = form.GetValueOrDefault("Retention", "3");
                        string addEvtLog = form.GetValueOrDefault("AddEventLog", "true");
                        ps.Append($" -CAType {caType}");
                        ps.Append($" -BackupPath \"{backupPath}\"");
                        // A non-numeric retention drops the switch, so the script's own default
                        // applies.
                        if (int.TryParse(retention, out int ret)) ps.Append($" -BackupRetention {ret}");
                        // The dollar prefix turns "true" or "false" into a PowerShell boolean
                        // literal; the text is not validated.
                        ps.Append($" -AddEventLog ${addEvtLog}");
                        break;
                    }
                case "Alert":
                    {
                        string scrFile = form.GetValueOrDefault("_ScriptFile", "SendMail-CertExpiry.ps1");
                        string fromA = form.GetValueOrDefault("From", "");
                        string smtpA = form.GetValueOrDefault("SmtpServer", "");
                        string portA = form.GetValueOrDefault("SmtpPort", "25");
                        // The script file name picks the variant: FailedDenied gets only the mail
                        // switches, PendingRequests gets no switches, and any other script gets
                        // the full set.
                        bool isDen = scrFile.IndexOf("FailedDenied", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool isPend = scrFile.IndexOf("PendingRequests", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (isDen)
                        {
                            if (!string.IsNullOrWhiteSpace(fromA)) ps.Append($" -From \"{fromA}\"");
                            if (!string.IsNullOrWhiteSpace(smtpA)) ps.Append($" -SmtpServer \"{smtpA}\"");
                            // An unparsable port drops -SmtpPort rather than passing bad text.
                            if (int.TryParse(portA, out int p)) ps.Append($" -SmtpPort {p}");
                        }
                        else if (!isPend)
                        {
                            string tmpA = form.GetValueOrDefault("ScriptTemp", @"E:\PKI\Scripts\Temp");
                            string evtA = form.GetValueOrDefault("AddEventLog", "true");
                            string tmplts = form.GetValueOrDefault("Templates", "");
                            if (!string.IsNullOrWhiteSpace(tmpA)) ps.Append($" -ScriptPath \"{tmpA}\"");
                            if (!string.IsNullOrWhiteSpace(fromA)) ps.Append($" -From \"{fromA}\"");
                            if (!string.IsNullOrWhiteSpace(smtpA)) ps.Append($" -SmtpServer \"{smtpA}\"");
                            if (int.TryParse(portA, out int p2)) ps.Append($" -SmtpPort {p2}");
                            ps.Append($" -AddEventLog ${evtA}");
                            if (!string.IsNullOrWhiteSpace(tmplts))
                            {
                                // Takes one template per line, single-quotes each one and doubles
                                // any embedded quote; for example, "Web Server" and "User's"
                                // become 'Web Server','User''s'.
                                string[] tmplList = tmplts.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0).Select(t => "'" + t.Replace("'", "''") + "'").ToArray();
                                if (tmplList.Length > 0) ps.Append($" -Templates {string.Join(",", tmplList)}");
                            }
                        }
                        break;
                    }
            }
            return ps.ToString();
        }
        /// <summary>
        /// Entries are trimmed, blanks are dropped and double quotes are backtick-escaped; for
        /// example, "ops; admins;" gives a two-line @( "ops", "admins" ) block with CRLF breaks,
        /// and an empty list gives @().
        /// </summary>
        static string BuildPsEmailArray(string semicolonList)
        {
            string[] items = semicolonList.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => "    \"" + s.Replace("\"", "`\"") + "\"").ToArray();
            return items.Length > 0 ? "@(\r\n" + string.Join(",\r\n", items) + "\r\n)" : "@()";
        }
    }
}
