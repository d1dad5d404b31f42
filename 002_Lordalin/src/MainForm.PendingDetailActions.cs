/*
 * Renders a pending certificate request into a detail pane and carries out its issue and decline
 * actions, and also holds mail, Win32 account, network-connection and small dialog helpers.
 * PopulatePendingDetail writes a PendingRowData into the rich text box as styled sections.
 * IssuePendingRequestAsync and DeclinePendingRequestAsync run certutil against the request's CA
 * and write audit entries before and after. They may mail the requester through SendDeclineEmail,
 * and they hide the pane and reload the pending list only when certutil succeeds. The NetApi
 * helpers page through Win32 enumeration buffers and turn member SIDs into names, and AskDbEngine
 * and ShowUpdateAvailableDialog build modal forms in code.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using MySqlConnector;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    // ── Pending Certificates detail panel helpers ──────────────────────────────


    private void PopulatePendingDetail(PendingRowData detail)
    {
        // The whole pane is rebuilt from scratch on each call, so calling this again with updated
        // row data, such as after network tests finish, replaces the old text instead of adding to
        // it.
        var rtf = _rtfPendingDetail;
        rtf.Clear();

        // Every color below has a dark and a light variant chosen once from the current setting,
        // so a theme change only shows after the pane is populated again.
        bool dark = _userSettings.DarkMode;
        var headerFont = new Font("Segoe UI", 10f, FontStyle.Bold);
        var bodyFont = new Font("Segoe UI", 9.5f);
        var boldFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        var iconFont = new Font("Segoe UI", 12f, FontStyle.Bold);
        var lineFont = new Font("Segoe UI", 7f);
        var hdrColor = dark ? Color.FromArgb(130, 175, 255) : Color.FromArgb(30, 80, 140);
        var bodyColor = dark ? DkFg : Color.FromArgb(30, 30, 30);
        var lineColor = dark ? Color.FromArgb(70, 90, 130) : Color.FromArgb(150, 170, 210);

        // Each local helper sets SelectionFont and SelectionColor before each AppendText, so the
        // text appended next takes that style; changing the order would give the new text the
        // previous run's style.
        void AppendHeader(string text)
        {
            // The leading blank line separates each section from the one above; the rule under the
            // title is a fixed 60-character line in a small font.
            rtf.AppendText("\n");
            rtf.SelectionFont = headerFont;
            rtf.SelectionColor = hdrColor;
            rtf.AppendText("  " + text + "\n");
            rtf.SelectionFont = lineFont;
            rtf.SelectionColor = lineColor;
            rtf.AppendText("  " + new string('─', 60) + "\n");
        }

        void AppendInfo(string label, string value)
        {
            rtf.SelectionFont = boldFont;
            rtf.SelectionColor = dark ? DkFgMuted : Color.FromArgb(80, 80, 110);
            rtf.AppendText("    " + label + "  ");
            rtf.SelectionFont = bodyFont;
            rtf.SelectionColor = bodyColor;
            rtf.AppendText(value + "\n");
        }

        // Result lines use a larger bold font for the icon only and then switch back to the body
        // font for the text.
        void AppendResult(string icon, Color iconColor, string text, Color textColor)
        {
            rtf.SelectionFont = iconFont;
            rtf.SelectionColor = iconColor;
            rtf.AppendText("     " + icon + "  ");
            rtf.SelectionFont = bodyFont;
            rtf.SelectionColor = textColor;
            rtf.AppendText(text + "\n");
        }

        AppendHeader("Request Information");
        AppendInfo("Request ID:", detail.RequestId);
        AppendInfo("CA:", detail.CAName);
        // The requester line is skipped entirely when the name is null or empty, while the change
        // management line below is always written.
        if (!string.IsNullOrEmpty(detail.RequesterName))
            AppendInfo("Requester:", detail.RequesterName);
        {
            string cmLabel = string.IsNullOrEmpty(detail.ChangeMgmtField) ? "OU" : detail.ChangeMgmtField;
            string cmValue = string.IsNullOrWhiteSpace(detail.ChangeMgmtValue) ? Lang.T("<none>") : detail.ChangeMgmtValue;
            AppendInfo("Change Management (" + cmLabel + "):", cmValue);
        }

        // Parsed DN components are preferred; the CommonName field is used only when the subject
        // DN yields no pairs, and it may hold several names separated by newlines, each shown on
        // its own line.
        var dnEntries = ExtractAllDnFields(detail.SubjectDN).ToList();
        if (dnEntries.Count > 0)
        {
            AppendHeader("Subject Distinguished Name");
            foreach (var (tag, value) in dnEntries)
                AppendInfo(DnTagFriendly(tag) + " (" + tag + "):", value);
        }
        else if (!string.IsNullOrEmpty(detail.CommonName))
        {
            AppendHeader("Subject Distinguished Name");
            foreach (var cn in detail.CommonName.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                AppendInfo("Common Name (CN):", cn.Trim());
        }

        AppendHeader("Subject Alternative Names");
        // Blank and whitespace-only SAN lines are dropped, so a SAN value made only of line breaks
        // is shown as "(none)".
        var sanLines = detail.SAN.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (sanLines.Count > 0)
            foreach (var l in sanLines) AppendInfo("", l);
        else
        {
            // This italic gray run styles only the "(none)" placeholder; the next section header
            // sets its own font and color.
            rtf.SelectionFont = new Font("Segoe UI", 9.5f, FontStyle.Italic);
            rtf.SelectionColor = Color.Gray;
            rtf.AppendText("    (none)\n");
        }

        // Wildcard names are never tested, so they alone leave nothing to wait for.
        var (testedDnsNames, testedIpAddresses) = TestableSanHosts(detail.SAN);
        // A request counts as having something to test when at least one DNS name or IP address
        // survives TestableSanHosts; for example a SAN of only "*.example.com" gives two empty
        // lists, so hasDnsSans is false.
        bool hasDnsSans = testedDnsNames.Count > 0 || testedIpAddresses.Count > 0;
        // Recorded DNS results always win; the in-progress notice appears only when none are
        // recorded yet, tests are not done, and there is something to test.
        if (detail.DnsResults.Count > 0)
        {
            AppendHeader("DNS Resolution");
            foreach (var (name, resolved) in detail.DnsResults)
                AppendResult(resolved ? "✓" : "✗",
                    resolved ? ClrHighGreenFg : ClrHighRedFg, name, bodyColor);
        }
        else if (!detail.NetworkTestsDone)
        {
            if (hasDnsSans)
            {
                AppendHeader("Network Tests");
                AppendResult("⟳", Color.Gray, "Tests still in progress — this view updates automatically when complete.", Color.Gray);
            }
        }

        // Ping results have no pending notice of their own; the section is simply absent until
        // results exist.
        if (detail.PingResults.Count > 0)
        {
            AppendHeader("Ping");
            foreach (var (name, ok) in detail.PingResults)
                AppendResult(ok ? "✓" : "✗",
                    ok ? ClrHighGreenFg : ClrHighRedFg, name, bodyColor);
        }

        AppendHeader("Validation Summary");
        // The summary has three outcomes: listed errors, a pass when tests are finished or there
        // was nothing to test, and otherwise a waiting notice. With the wildcard-only SAN above
        // and no errors, the pass is shown even before tests finish.
        if (detail.Errors.Count > 0)
        {
            var warnColor = dark ? Color.FromArgb(255, 150, 100) : Color.FromArgb(120, 30, 0);
            foreach (var err in detail.Errors)
                AppendResult("✗", ClrHighRedFg, err, warnColor);
        }
        else if (detail.NetworkTestsDone || !hasDnsSans)
        {
            var okColor = dark ? Color.FromArgb(100, 220, 100) : Color.FromArgb(20, 100, 20);
            AppendResult("✓", ClrHighGreenFg, "All checks passed — request looks good.", okColor);
        }
        else
        {
            AppendResult("⟳", Color.Gray, "Waiting for network tests to complete…", Color.Gray);
        }

        // Moving the caret to the start and scrolling to it makes the pane open at the top rather
        // than at the last appended line.
        rtf.SelectionStart = 0;
        rtf.ScrollToCaret();
    }

    private async Task IssuePendingRequestAsync(PendingRowData detail)
    {
        // The first audit entry is always logged as successful because it records only that the
        // action started; the real outcome is logged after certutil returns.
        AuditService.Log("IssueCertificate", $"{detail.RequestId} on {detail.CAName}",
            $"Issue initiated by {Environment.UserName}", true);
        _statusLabel.Text = $"Issuing request {detail.RequestId}…";
        try
        {
            // certutil runs on the thread pool so the form stays responsive; the request is issued
            // with the -resubmit verb against the CA named by CAConfig.
            var (issueExit, issueOut) = await Task.Run(() =>
                ProcessHelper.RunCertutil(["-config", detail.CAConfig, "-resubmit", detail.RequestId]));
            // Only exit code zero counts as success. On failure the status bar shows at most the
            // first three output lines joined by spaces, and the early return keeps the request in
            // the pending list.
            bool issueOk = issueExit == 0;
            AuditService.Log("IssueCertificate",
                $"RequestID={detail.RequestId}; CA={detail.CAName}",
                $"Requester={detail.RequesterName}; CN={detail.CommonName}; SAN={detail.SAN}; CAConfig={detail.CAConfig}",
                issueOk);

            if (!issueOk)
            {
                _statusLabel.Text = $"Issue failed: {string.Join(" ", issueOut.Take(3))}";
                return;
            }

            // Issued successfully — send the notification email.
            string toEmail = _txtIssueEmail?.Text.Trim() ?? "";
            // The issue notice is sent only when an SMTP mode is chosen, a server and sender are
            // set, and the recipient text matches EmailRegex; otherwise the issue finishes
            // silently with a plain status message. An empty or missing email box yields "", which
            // does not qualify.
            if (_userSettings.SmtpMode != "None"
                && !string.IsNullOrEmpty(_userSettings.SmtpServer)
                && !string.IsNullOrEmpty(_userSettings.SmtpFrom)
                && EmailRegex.IsMatch(toEmail))
            {
                try
                {
                    string subject = $"Certificate Request Approved – Request ID {detail.RequestId}";
                    // The body is the editable issue text with trailing whitespace trimmed,
                    // followed by a blank line and the current Windows user name.
                    string body = (_rtfIssueBody?.Text ?? "").TrimEnd()
                        + $"\r\n\r\nIssued by: {Environment.UserName}";

                    // The same sender method is used for both issue and decline notices; it sends
                    // synchronously, so it is wrapped in Task.Run.
                    await Task.Run(() => SendDeclineEmail(toEmail, subject, body));
                    _statusLabel.Text = $"Request {detail.RequestId} issued. Notification sent to {toEmail}.";
                }
                catch (Exception ex)
                {
                    // Mail errors are caught here so that a failed notice never reaches the outer
                    // ShowError path; the certificate is already issued, and the dialog says no
                    // further action is needed.
                    _statusLabel.Text = $"Request {detail.RequestId} issued. Email failed.";
                    MessageBox.Show(
                        $"Request {detail.RequestId} was issued successfully, but the notification email could not be sent.\n\n" +
                        $"To: {toEmail}\nError: {ex.Message}\n\n" +
                        $"The certificate has been issued — no further action is required.",
                        "Email Send Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                _statusLabel.Text = $"Request {detail.RequestId} issued successfully.";
            }

            // Remove from pending list only after successful issue.
            HidePendingDetail();
            // Reached only after a successful certutil run whether or not the mail went out; an
            // exception while reloading still lands in the outer catch.
            await LoadPendingAsync();
        }
        catch (Exception ex)
        {
            ShowError("Issue failed", ex);
        }
    }

    private async Task DeclinePendingRequestAsync(PendingRowData detail)
    {
        AuditService.Log("DenyCertificate", $"{detail.RequestId} on {detail.CAName}",
            $"Decline initiated by {Environment.UserName}", true);
        _statusLabel.Text = $"Declining request {detail.RequestId}…";
        try
        {
            // Same flow as issuing, but with the -deny verb; the audit entry records success only
            // for exit code zero.
            var (denyExit, denyOut) = await Task.Run(() =>
                ProcessHelper.RunCertutil(["-config", detail.CAConfig, "-deny", detail.RequestId]));
            AuditService.Log("DenyCertificate",
                $"RequestID={detail.RequestId}; CA={detail.CAName}",
                $"Requester={detail.RequesterName}; CN={detail.CommonName}; SAN={detail.SAN}; CAConfig={detail.CAConfig}",
                denyExit == 0);
            if (denyExit != 0)
            {
                _statusLabel.Text = $"Decline failed: {string.Join(" ", denyOut.Take(3))}";
                return;
            }

            // Denied successfully — send the notification email.
            string toEmail = _txtDeclineEmail.Text.Trim();
            // Unlike issuing, the decline notice needs only a non-empty recipient text; address
            // parsing is left to the sender, whose errors are caught just below.
            if (_userSettings.SmtpMode != "None"
                && !string.IsNullOrEmpty(_userSettings.SmtpServer)
                && !string.IsNullOrEmpty(_userSettings.SmtpFrom)
                && !string.IsNullOrEmpty(toEmail))
            {
                try
                {
                    string subject = $"Certificate Request Declined – Request ID {detail.RequestId}";
                    string body = _rtfDeclineBody.Text.TrimEnd()
                        + $"\r\n\r\nDeclined by: {Environment.UserName}";

                    // Exceptions from the sender, including its configuration checks and recipient
                    // parsing, surface here through ex.Message in the warning dialog.
                    await Task.Run(() => SendDeclineEmail(toEmail, subject, body));
                    _statusLabel.Text = $"Request {detail.RequestId} declined. Notification sent to {toEmail}.";
                }
                catch (Exception ex)
                {
                    _statusLabel.Text = $"Request {detail.RequestId} declined. Email failed.";
                    MessageBox.Show(
                        $"Request {detail.RequestId} was declined successfully, but the notification email could not be sent.\n\n" +
                        $"To: {toEmail}\nError: {ex.Message}\n\n" +
                        $"The decline has been recorded — no further action is required.",
                        "Email Send Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                _statusLabel.Text = $"Request {detail.RequestId} declined.";
            }

            // Remove from pending list only after the successful deny.
            HidePendingDetail();
            // The pending list is reloaded only after a successful deny, so a failed deny leaves
            // the row and pane as they were.
            await LoadPendingAsync();
        }
        catch (Exception ex)
        {
            ShowError("Decline failed", ex);
        }
    }

    /// <summary>
    /// The three-argument form sends with no extra CC; only the global CC setting applies.
    /// </summary>
    private void SendDeclineEmail(string to, string subject, string body)
        => SendDeclineEmail(to, "", subject, body);

    private void SendDeclineEmail(string to, string extraCc, string subject, string body)
    {
        // These checks repeat the callers' conditions so that any other caller also gets a
        // readable InvalidOperationException instead of a failure inside SmtpClient.
        if (_userSettings.SmtpMode == "None")
            throw new InvalidOperationException(
                "Email notifications are disabled. Go to App Settings → Email / SMTP and select an SMTP mode.");
        if (string.IsNullOrWhiteSpace(_userSettings.SmtpServer))
            throw new InvalidOperationException(
                "SMTP server is not configured. Go to App Settings → Email / SMTP to set up email.");
        if (string.IsNullOrWhiteSpace(_userSettings.SmtpFrom))
            throw new InvalidOperationException(
                "Sender (From) address is not configured. Go to App Settings → Email / SMTP to set up email.");

        // MailMessage is disposed at the end of the method together with the SmtpClient; building
        // the From address can still throw if SmtpFrom cannot be parsed as an address.
        using var msg = new System.Net.Mail.MailMessage
        {
            From = new System.Net.Mail.MailAddress(_userSettings.SmtpFrom),
            Subject = subject,
            Body = body,
            IsBodyHtml = false
        };
        var invalidRecipients = new List<string>();
        foreach (var addr in to.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray())
        {
            if (string.IsNullOrEmpty(addr)) continue;
            try { msg.To.Add(addr); }
            catch { invalidRecipients.Add(addr); }
        }
        // The send fails only when no recipient at all was accepted; the message names the
        // rejected entries when there were any, or says none were given.
        if (msg.To.Count == 0)
            throw new InvalidOperationException(
                invalidRecipients.Count > 0
                    ? "The recipient address could not be parsed: " + string.Join(", ", invalidRecipients) +
                      "\nUse the format user@domain.com or \"Name <user@domain.com>\"."
                    : "No recipient address was provided.");

        // CC: global setting + optional per-action extra CC
        foreach (var ccList in new[] { _userSettings.CcCertActions, extraCc })
        {
            // CC lists use the same semicolon format, but unparseable CC entries are dropped
            // silently because the mail can go without them.
            if (string.IsNullOrWhiteSpace(ccList)) continue;
            foreach (var addr in ccList.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray())
                if (!string.IsNullOrEmpty(addr))
                    try { msg.CC.Add(addr); } catch { /* skip unparseable address */ }
        }

        // Delivery goes directly over the network to the configured host and port, and TLS follows
        // the user setting; default Windows credentials are never sent.
        using var smtp = new System.Net.Mail.SmtpClient(_userSettings.SmtpServer, _userSettings.SmtpPort)
        {
            EnableSsl = _userSettings.SmtpUseTls,
            DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network,
            UseDefaultCredentials = false
        };
        // Explicit credentials are attached only when a user name is set; otherwise the server is
        // contacted without authentication.
        if (!string.IsNullOrEmpty(_userSettings.SmtpUser))
            smtp.Credentials = new System.Net.NetworkCredential(_userSettings.SmtpUser, _userSettings.SmtpPassword);
        // Send blocks until the server accepts or rejects the message, which is why every caller
        // shown runs it on a background task.
        smtp.Send(msg);
    }

    /// <summary>
    /// Runs <paramref name="work"/> on a dedicated thread (STA when <paramref name="sta"/> is set)
    /// and waits at most <paramref name="timeoutMs"/> ms for it to return.  If the thread is still
    /// running when the deadline expires the caller receives <paramref name="fallback"/> and the
    /// background thread is left alone.
    /// </summary>
    private static T RunOnThread<T>(Func<T> work, int timeoutMs, T fallback, bool sta = false)
    {
        // The worker writes into this captured local. Exceptions inside work are swallowed, so
        // both a timeout and a failure give the caller the fallback.
        T result = fallback;
        var t = new Thread(() =>
        {
            try { result = work(); }
            catch { /* leave result as fallback */ }
        });
        // A background thread does not keep the process alive, so a call that never returns cannot
        // block shutdown after its timeout has passed.
        t.IsBackground = true;
        if (sta) t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Join returns false when the deadline passes, so the caller gets the fallback. For
        // example, with timeoutMs 2000 and work that takes five seconds, fallback is returned
        // after two seconds and the thread keeps running.
        return t.Join(timeoutMs) ? result : fallback;
    }

    /// <summary>Enumerates local groups on <paramref name="server"/> using the NetApi32 NetLocalGroupEnum API.</summary>
    private static List<string> NetEnumLocalGroups(string server)
    {
        var names = new List<string>();
        // The resume handle carries the enumeration position between calls, so each loop pass
        // continues where the previous buffer ended.
        nint resumeHandle = IntPtr.Zero;
        int res;
        do
        {
            // Level 0 returns only group names; MAX_PREFERRED_LEN lets the API size the buffer
            // itself, which the loop frees after each pass.
            res = NetLocalGroupEnum(server, 0, out nint buf, MAX_PREFERRED_LEN, out int entriesRead, out _, ref resumeHandle);
            // No buffer means nothing was returned for this pass, such as on an error, so the loop
            // stops with whatever names were gathered so far.
            if (buf == IntPtr.Zero) break;
            try
            {
                int sz = Marshal.SizeOf<LOCALGROUP_INFO_0>();
                for (int i = 0; i < entriesRead; i++)
                {
                    // Entries lie back to back in the buffer, so entry i starts i times the struct
                    // size past the buffer start.
                    var info = Marshal.PtrToStructure<LOCALGROUP_INFO_0>(IntPtr.Add(buf, i * sz));
                    if (!string.IsNullOrEmpty(info.lgrpi0_name)) names.Add(info.lgrpi0_name!);
                }
            }
            finally { NetApiBufferFree(buf); }
        } while (res == ERROR_MORE_DATA);
        return names;
    }

    /// <summary>Enumerates members of a local group using NetLocalGroupGetMembers.</summary>
    private static List<string> NetEnumGroupMembers(string server, string groupName)
    {
        var names = new List<string>();
        nint resumeHandle = IntPtr.Zero;
        int res;
        do
        {
            // Level 0 member entries carry only a SID pointer, so each member is turned into a
            // name separately below.
            res = NetLocalGroupGetMembers(server, groupName, 0,
                out nint buf, MAX_PREFERRED_LEN, out int entriesRead, out _, ref resumeHandle);
            if (buf == IntPtr.Zero) break;
            try
            {
                int sz = Marshal.SizeOf<LOCALGROUP_MEMBERS_INFO_0>();
                for (int i = 0; i < entriesRead; i++)
                {
                    var info = Marshal.PtrToStructure<LOCALGROUP_MEMBERS_INFO_0>(IntPtr.Add(buf, i * sz));
                    if (info.lgrmi0_sid != IntPtr.Zero)
                    {
                        // The SID is resolved against the same server the group lives on, and
                        // members whose SID cannot be looked up are skipped rather than listed as
                        // blanks.
                        string name = ResolveSidToName(info.lgrmi0_sid, server);
                        if (!string.IsNullOrEmpty(name)) names.Add(name);
                    }
                }
            }
            finally { NetApiBufferFree(buf); }
        } while (res == ERROR_MORE_DATA);
        return names;
    }

    /// <summary>Resolves a SID pointer to a human-readable "DOMAIN\Name" string.</summary>
    private static string ResolveSidToName(nint pSid, string? server)
    {
        var nameBuilder = new System.Text.StringBuilder(256);
        var domainBuilder = new System.Text.StringBuilder(256);
        int nameLen = nameBuilder.Capacity;
        int domainLen = domainBuilder.Capacity;
        // The SID is looked up on the given server, or on the local machine when it is null.
        // Any failure, including a name longer than the 256-character buffers, returns
        // an empty string.
        if (!LookupAccountSid(server, pSid, nameBuilder, ref nameLen,
                domainBuilder, ref domainLen, out _))
            return "";
        var name = nameBuilder.ToString();
        var domain = domainBuilder.ToString();
        // When the lookup returns no domain part, the bare account name is returned without a
        // leading backslash.
        return string.IsNullOrEmpty(domain) ? name : domain + "\\" + name;
    }

    /// <summary>
    /// Returns true for exceptions that an alternate credential would help with
    /// (access denied, logon failure).
    /// </summary>
    private static bool IsAuthError(Exception ex)
    {
        // Checks run from the most specific to the loosest: exception type, then the two HResult
        // values, then message text.
        if (ex is UnauthorizedAccessException) return true;
        // Win32 error codes: 5 = ERROR_ACCESS_DENIED, 1326 = ERROR_LOGON_FAILURE
        // HResult = 0x80070000 | win32code
        if (ex.HResult == unchecked((int)0x80070005)) return true;
        if (ex.HResult == unchecked((int)0x8007052E)) return true;
        // Message-based fallback for exceptions that don't carry a useful HResult
        var msg = ex.Message;
        // The substring checks ignore case and match anywhere in the message, so any exception
        // whose text contains one of these phrases counts as an authentication error.
        return msg.Contains("Access is denied",    StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Logon failure",       StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Access denied",       StringComparison.OrdinalIgnoreCase)
            || msg.Contains("not accessible",      StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Establishes a connection to <paramref name="server"/> with the given credential.
    /// Returns 0 on success or a Win32 error code on failure.</summary>
    private static int WNetConnect(string server, string username, string password)
    {
        // Leading backslashes are trimmed first, so both "srv" and "\\srv" become the same UNC
        // root.
        string unc = @"\\" + server.TrimStart('\\');
        // Any existing connection to the same root is force-cancelled first, and its result
        // ignored, so the new credential is not refused because of an earlier session with
        // different credentials.
        WNetCancelConnection2(unc, 0, true);
        var nr = new NETRESOURCE { dwType = 0, lpRemoteName = unc };
        // Only the remote name is set on the resource, with no local drive letter, so this opens a
        // session to the server without mapping a drive.
        return WNetAddConnection2(ref nr, password, username, 0);
    }

    /// <summary>Cancels the connections established to remote servers and clears the stored credentials.</summary>
    private void CancelAllServerSessions()
    {
        // Keys are prefixed with two backslashes without trimming, so they are expected to be bare
        // server names; these connections are cancelled without force.
        foreach (var server in _serverCredentials.Keys)
            WNetCancelConnection2(@"\\" + server, 0, false);
        // The dictionary is cleared only after the loop, because changing it while enumerating its
        // keys would throw.
        _serverCredentials.Clear();
    }

    /// <summary>
    /// Shows a small dialog asking which database engine is running on the server.
    /// Returns the engine string, or null if the user cancelled.
    /// </summary>
    private static string? AskDbEngine(IWin32Window? owner, bool darkMode = false)
    {
        using var dlg = new Form
        {
            Text = "Select Database Engine",
            Size = new Size(340, 170),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var lbl = new Label
        {
            Text = "What database engine is running on this server?",
            Location = new Point(12, 14),
            Size = new Size(304, 34),
            Font = new Font("Segoe UI", 9f),
            AutoSize = false
        };
        var combo = new ComboBox
        {
            Location = new Point(12, 52),
            Width = 304,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 9.5f)
        };
        // The first engine is preselected, so pressing Enter at once answers SQL Server.
        combo.Items.AddRange(["SQL Server", "MySQL / MariaDB", "PostgreSQL"]);
        combo.SelectedIndex = 0;
        var okBtn = new Button
        {
            Text = "OK",
            Location = new Point(140, 96),
            Width = 84,
            Height = 28,
            DialogResult = DialogResult.OK,
            Font = new Font("Segoe UI", 9f)
        };
        var cancelBtn = new Button
        {
            Text = "Cancel",
            Location = new Point(232, 96),
            Width = 84,
            Height = 28,
            DialogResult = DialogResult.Cancel,
            Font = new Font("Segoe UI", 9f)
        };
        dlg.Controls.AddRange([lbl, combo, okBtn, cancelBtn]);
        dlg.AcceptButton = okBtn;
        dlg.CancelButton = cancelBtn;
        if (darkMode) ApplyDarkModeWalk(dlg);
        // Closing the dialog by any means other than OK returns null.
        if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
        // Display texts map to short engine keys; any other item yields null, the same as a
        // cancel.
        return combo.SelectedItem?.ToString() switch
        {
            "SQL Server" => "SQLServer",
            "MySQL / MariaDB" => "MySQL",
            "PostgreSQL" => "PostgreSQL",
            _ => null
        };
    }

    /// <summary>
    /// Custom styled dialog shown when an update is available.
    /// </summary>
    private static DialogResult ShowUpdateAvailableDialog(
        IWin32Window? owner, string newVersion, bool elevationRequired, bool darkMode = false)
    {
        // The dialog is laid out top to bottom in code, with contentBottom tracking the next free
        // vertical position.
        using var dlg = new Form
        {
            Text            = "Lordalin",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MinimizeBox     = false,
            MaximizeBox     = false,
            ShowInTaskbar   = false,
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9f)
        };

        // Blue accent strip at top
        var accent = new Panel
        {
            Location  = new Point(0, 0),
            Size      = new Size(460, 4),
            BackColor = Color.FromArgb(44, 100, 170)
        };

        // Heading
        var heading = new Label
        {
            Text      = Lang.T("Update Available"),
            Location  = new Point(18, 14),
            Size      = new Size(424, 24),
            Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 60, 120)
        };

        // Version message
        var msgFont  = new Font("Segoe UI", 9f);
        // The message height is measured with the same text, font and 424-pixel width as the label
        // so it wraps without clipping; the extra 4 pixels in the label size give some slack.
        int msgH     = TextRenderer.MeasureText(
            Lang.T("Version {0} is available.\r\n\r\nDownload and install now?", newVersion),
            msgFont, new Size(424, int.MaxValue), TextFormatFlags.WordBreak).Height;
        var message  = new Label
        {
            Text      = Lang.T("Version {0} is available.\r\n\r\nDownload and install now?", newVersion),
            Location  = new Point(18, 44),
            Size      = new Size(424, msgH + 4),
            Font      = msgFont,
            ForeColor = Color.FromArgb(60, 60, 80)
        };

        // For example, with a measured height of 48, the label spans 52 pixels from y 44, so
        // Bottom is 96 and contentBottom becomes 108.
        int contentBottom = message.Bottom + 12;

        // Elevation note (only if admin is required)
        Panel? elevPanel = null;
        if (elevationRequired)
        {
            elevPanel = new Panel
            {
                Location    = new Point(18, contentBottom),
                Width       = 424,
                BackColor   = Color.FromArgb(255, 248, 220),
                BorderStyle = BorderStyle.FixedSingle,
                Padding     = new Padding(8)
            };
            var warnIcon = new Label
            {
                Text      = "\u26A0",
                Font      = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 95, 0),
                Location  = new Point(8, 6),
                AutoSize  = true
            };
            var warnText = new Label
            {
                Text      = Lang.T("Administrator access is required to replace files in the installation folder.\r\nYou will be prompted for elevation after the download completes."),
                ForeColor = Color.FromArgb(140, 70, 0),
                Font      = new Font("Segoe UI", 8.25f, FontStyle.Bold),
                Location  = new Point(44, 8),
                Width     = 364,
                AutoSize  = false
            };
            // The warning text height is measured at its fixed width, and the panel height adds
            // its top offset plus 16 pixels of margin. A 28-pixel text gives a 52-pixel panel,
            // which moves contentBottom from 108 to 172.
            warnText.Height = TextRenderer.MeasureText(warnText.Text, warnText.Font,
                new Size(warnText.Width, 0), TextFormatFlags.WordBreak).Height;
            elevPanel.Controls.Add(warnIcon);
            elevPanel.Controls.Add(warnText);
            elevPanel.Height = warnText.Top + warnText.Height + 16;
            contentBottom += elevPanel.Height + 12;
        }

        // Buttons
        var yesBtn = new Button
        {
            Text         = Lang.T("Yes"),
            DialogResult = DialogResult.Yes,
            Location     = new Point(258, contentBottom),
            Size         = new Size(88, 28),
            FlatStyle    = FlatStyle.Flat,
            BackColor    = Color.FromArgb(44, 100, 170),
            ForeColor    = Color.White,
            Font         = new Font("Segoe UI", 9f)
        };
        yesBtn.FlatAppearance.BorderSize = 0;
        var noBtn = new Button
        {
            Text         = Lang.T("No"),
            DialogResult = DialogResult.No,
            Location     = new Point(354, contentBottom),
            Size         = new Size(88, 28),
            FlatStyle    = FlatStyle.Flat,
            BackColor    = Color.FromArgb(150, 155, 170),
            ForeColor    = Color.White,
            Font         = new Font("Segoe UI", 9f)
        };
        noBtn.FlatAppearance.BorderSize = 0;

        // The client height is the button row's top, plus the 28-pixel button height, plus a
        // 14-pixel margin; without the warning that is 108 + 28 + 14 = 150. The width matches the
        // 460-pixel accent strip.
        dlg.ClientSize      = new Size(460, contentBottom + 28 + 14);
        dlg.AcceptButton    = yesBtn;
        dlg.CancelButton    = noBtn;
        dlg.Controls.Add(accent);
        dlg.Controls.Add(heading);
        dlg.Controls.Add(message);
        if (elevPanel is not null) dlg.Controls.Add(elevPanel);
        dlg.Controls.Add(yesBtn);
        dlg.Controls.Add(noBtn);
        // Translation runs after all controls are added and before dark mode is applied, so every
        // added control is covered and themed in its final state.
        Lang.ApplyTo(dlg); // translate programmatically-added controls
        if (darkMode) ApplyDarkModeWalk(dlg);
        // Enter answers Yes and Escape answers No through the accept and cancel buttons; closing
        // the window returns the form's own result.
        return dlg.ShowDialog(owner);
    }
}
