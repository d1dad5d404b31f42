/*
 * Holds the main window's control references and per-form state, and declares Win32 imports for
 * logon, network connections, account lookup, local groups and window theming. Tunable limits are
 * read from AuditService key-value settings each time they are used, and any missing or
 * out-of-range value falls back to a default. Clipboard helpers check IsEvaluationMode and route
 * blocked attempts through NotifyEgressBlocked. Dark theming works in two steps: ApplyTheme swaps
 * the shared colour statics, then ApplyDarkModeWalk recolours a control tree recursively, handing
 * grids to ApplyDgvDarkMode, which hooks DgvDarkCellFormatting for colours chosen per cell at
 * paint time.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private DarkTabControl _tabs;
        private Label _lblTitle;
        private Label _lblWarn;
        private Panel _pnlWarn;
        /// <summary>
        /// Status bar text; NotifyEgressBlocked writes its message here every time a transfer is
        /// blocked.
        /// </summary>
        private Label _statusLabel;
        private DataGridView _grid1;
        private Panel _pnlFailedDetail;
        private RichTextBox _rtfFailedDetail;
        private Label _lblFailedDetailTitle;
        private FailedRequest _currentFailedRequest;
        private bool _failedLoading;
        private Button _btnCheckTemplateDCs;
        private Panel _lblFailedWatermark;
        private Button _btnFailedExport;
        private Button _btnFailedDelete;
        private DataGridView _grid2;
        private DataGridView _gridUrls;
        private Label _lblUrlTitle;
        private Panel _pnlUrlFlyout;
        private DataGridView _diskGrid;
        private AuditService.ExternalDbInfo _externalDbInfo;
        private DataGridView _caEventsGrid;
        private Label _lblCaEventsTitle;
        private ComboBox _evtCmbServer;
        private ComboBox _evtCmbLevel;
        private ComboBox _evtCmbTimeframe;
        private TextBox _evtTxtId;
        private Button _evtBtnFetch;
        private Label _lblHealthWarn;
        private DataGridView _gridPending;
        private Panel _lblPendingWatermark;
        private TextBox _txtDomains;
        private TextBox _txtOuPattern;
        private ComboBox _cmbRitmSubjectField;
        private TextBox _txtSmtpFrom;
        private TextBox _txtSmtpServer;
        private TextBox _txtSmtpPort;
        private TextBox _txtSmtpUser;
        private TextBox _txtSmtpPassword;
        private TextBox _txtPkiTeamEmail;
        private TextBox _txtCcCertActions;
        private CheckBox _chkSmtpTls;
        private ComboBox _cmbSmtpMode;
        private Label _lblSmtpPass;
        private Label _lblSmtpM365Info;
        private Label _lblUpdateStatus;
        private Label _lblVersionLabel;
        private ComboBox _cmbLanguage;
        private CheckBox _chkDarkMode;
        private bool _settingsUpdateChecked;
        private bool _settingsUnlocked;
        private bool _templatesLoaded;
        private bool _pendingLoaded;
        private bool _surveyUnlocked;
        private bool _surveyHasPending;
        private Action _healthSpinShow;
        private Action _healthSpinHide;
        private Action _surveyLock;
        private Action _surveyCommit;
        private Action _logsRefresh;
        private TextBox _txtAuditDbSettings;
        private Label _lblHeaderLicenseWarn;
        private Label _lblAppSettingsActStatus;
        private Button _btnAppSettingsActivate;
        /// <summary>
        /// Set once the evaluation-mode dialog has been shown, so later blocked copies only update
        /// the status label.
        /// </summary>
        private bool _egressBlockHintShown;
        private Panel _pnlLicenseBanner;
        private Label _lblLicenseBanner;
        private ToolTip _trialTip;
        private List<DataGridView> _eventIdGrids;
        private List<Label> _eventIdNavLabels;
        private Func<Task> _refreshAppVersion;
        private Action _refreshAppLogFolder;
        private Action _navigateToSurvey;
        private Action<string, string, string> _navigateToEventLogs;
        private Action<string> _navigateToAssessmentTemplate;
        private Panel _asmntAddsBtn;
        private Panel _asmntEvtSubBtn;
        private Action<Panel> _asmntActivate;
        private Label _asmntBtnOtherLbl;
        private List<Panel> _asmntOtherSubBtns;
        private Action _refreshActiveServerDetail;
        private Action _updateRsatTabVisibility;
        private bool _assessmentNeedsRebuild;
        private Action<string> _navigateToSettingsSection;
        private Action<string> _navigateToAppInnerSection;
        private Action<string> _navigateToHelpTopic;
        private bool _formReady;
        private int _restoreTabIndex;
        private Panel _pnlPendingDecline;
        private Label _lblDeclineTitle;
        private TextBox _txtDeclineEmail;
        private Button _btnConfirmDecline;
        private FlowLayoutPanel _pnlDeclineReasons;
        private TextBox _txtCustomReason;
        private Button _btnCertSearch;
        private Panel _pnlCertFullDetail;
        private Panel _pnlCertFullDetailSep;
        private Panel _pnlCertSections;
        private Label _lblCertFullHeader;
        private Label _lblCertFullStatus;
        private ListView _lstCertFinderResults;
        private ComboBox _cmbCertFinderStatus;
        private RichTextBox _rtfDeclineBody;
        private Panel _pnlPendingIssue;
        private Label _lblIssueTitle;
        private TextBox _txtIssueEmail;
        private RichTextBox _rtfIssueBody;
        private Panel _pnlPendingDetail;
        private RichTextBox _rtfPendingDetail;
        private Label _lblDetailTitle;
        private PendingRowData _currentDetail;
        private List<GpoService.GpoInfo> _gpoCacheSession;
        private List<string> _gpoUnreachableDomainsSession;
        private DateTime _gpoCacheTime;
        private DataGridView _gridTemplates;
        private Panel _pnlTmplToolbar;
        private Panel _pnlTemplateDetail;
        private RichTextBox _rtfTemplateDetail;
        private Label _lblTemplateDetailTitle;
        private Label _lblTmplStatus;
        private CheckBox _chkTmplPublished;
        private CheckBox _chkTmplCustomOnly;
        private CheckBox _chkTmplDefaultOnly;
        private Button _btnTmplExportPdf;
        private Button _btnTmplExportExcel;
        private Panel _pnlRiskFooter;
        private Button _btnAcceptRisk;
        private Button _btnPublishTemplate;
        private Button _btnUnpublishTemplate;
        private ListView _lstAcceptedRisks;
        private DataGridView _lstPkiServers;
        private ListView _lstPkiGroups;
        private Panel _pnlConfigServers;
        private Panel _pnlConfigFileList;
        private Panel _pnlConfigFlyout;
        private RichTextBox _rtfConfigContent;
        private Label _lblConfigFlyoutTitle;
        private Panel _pnlRegistryServers;
        private TreeView _tvRegistryKeys;
        private DataGridView _lvRegistryValues;
        private RichTextBox _lblRegistryPath;
        private Panel _pnlRegFlyout;
        private Label _lblFlyoutTitle;
        private Panel _pnlFlyoutBody;
        private DataGridView _dgvOverviewFindings;
        private Panel _pnlOverviewSummary;
        private Label _lblOvSumCritical;
        private Label _lblOvSumHigh;
        private Label _lblOvSumModerate;
        private Label _lblOvSumLow;
        private Label _lblOvSumInfo;
        private Label _lblOvSumGood;
        private Label _lblOvSumNA;
        private Label _lblOvSumRiskAccepted;
        private Label _lblOvStatus;
        private Label _lblGpoStatus;
        private ProgressBar _pbGpoProgress;
        private TextBox _txtOverviewSearch;
        private Button _btnOvSearch;
        private Button _btnRunAssessment;
        private Button _ovCatAll;
        private Button _ovCatH;
        private Button _ovCatS;
        private Button _ovSevAll;
        private Button _ovSevCrit;
        private Button _ovSevHigh;
        private Button _ovSevMod;
        private Button _ovSevLow;
        private Button _ovSevGood;
        private Button _ovSevRiskAcc;
        private ProgressBar _assessmentProgressBar;
        private Panel _pnlAssessOverlay;
        private Label _lblAssessSpinner;
        private System.Windows.Forms.Timer _spinTimer;
        private int _spinIdx;
        private CheckBox _chkOvExportAll;
        private CheckBox _chkScanForeignForests;
        private Button _btnScanGpos;
        private ListView _lsvGpoList;
        private Button _btnFetchStats;
        private CertificateTemplate _currentTemplate;
        private DataGridView _grid3;
        private ComboBox _cmbView;
        private ComboBox _cmbCAs;
        private CheckBox _chkAllTemplates;
        private Button _btnAddColumns;
        private Button _btnAddCAs;
        private Panel _pnlGridWrap;
        private Panel _pnlStatsEmpty;
        private Action _statsSpinShow;
        private Action _statsSpinHide;
        private CheckBox _chkRemoveShading;
        private List<CaInfo> _statsCachedCAs;
        private HashSet<string> _statsCachedTemplates;
        /// <summary>
        /// Three levels of string keys ending in an integer count; _statsCachedPrev below has the
        /// same shape.
        /// </summary>
        private Dictionary<string, Dictionary<string, Dictionary<string, int>>> _statsCachedCounts;
        private Dictionary<string, Dictionary<string, Dictionary<string, int>>> _statsCachedPrev;

        /// <summary>
        /// nint is the native-sized integer, so window handles and message parameters keep the
        /// right width in both 32-bit and 64-bit processes.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int Msg, nint wParam, nint lParam);
        /// <summary>
        /// Called by ApplyDarkModeWalk to strip or switch a control's visual style so custom
        /// colours show.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] private static extern int SetWindowTheme(nint hwnd, string pszSubAppName, string pszSubIdList);
        [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref DwmMargins pMarInset);
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a failed logon returned false.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool LogonUserW(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out nint phToken);

        /// <summary>
        /// Returns a Win32 error code, with 0 meaning the connection was made; the NETRESOURCE is
        /// passed by ref as the API expects a pointer.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, [MarshalAs(UnmanagedType.Bool)] bool fForce);

        /// <summary>
        /// A token of this logon type keeps the local identity but presents the supplied
        /// credentials for outbound network access. Windows accepts this type only together with
        /// the WINNT50 provider below.
        /// </summary>
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;
        private const int RESOURCETYPE_ANY = 0;
        /// <summary>
        /// Net API enumeration returns this when more entries remain, and the resume handle is used
        /// to fetch the next batch.
        /// </summary>
        private const int ERROR_MORE_DATA = 234;
        private const int NERR_Success = 0;
        /// <summary>
        /// Equal to uint.MaxValue, the Net API's preferred-length value that asks it to allocate a
        /// buffer large enough for all entries.
        /// </summary>
        private const uint MAX_PREFERRED_LEN = 4294967295u;

        /// <summary>
        /// The caller supplies StringBuilder buffers and their capacities. When a buffer is too
        /// small the call returns false and updates the ref counts to the sizes needed.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountSid(string? lpSystemName, nint lpSid, System.Text.StringBuilder lpName, ref int cchName, System.Text.StringBuilder lpReferencedDomainName, ref int cchReferencedDomainName, out int peUse);
        [DllImport("advapi32.dll")] private static extern int GetLengthSid(nint pSid);
        /// <summary>
        /// Allocates bufptr on success; that buffer has to be released with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupEnum(string servername, int level, out nint bufptr, uint prefmaxlen, out int entriesread, out int totalentries, ref nint resumehandle);
        /// <summary>
        /// Same buffer ownership as NetLocalGroupEnum, with resumehandle carrying the position
        /// across ERROR_MORE_DATA calls.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupGetMembers(string servername, string localgroupname, int level, out nint bufptr, uint prefmaxlen, out int entriesread, out int totalentries, ref nint resumehandle);
        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(nint Buffer);

        /// <summary>
        /// Also returns an API-allocated buffer that has to be freed with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserModalsGet(string servername, int level, out nint bufptr);

        /// <summary>
        /// Process-wide flag, readable from other classes but set only inside MainForm.
        /// </summary>
        internal static bool IsDarkMode { get; private set; }

        private static TimeSpan SettingsGracePeriod
        {
            get
            {
                // Read on every access, so a changed setting applies without a restart. "30" gives
                // 30 minutes; "0", "300", "abc" or an empty value all give 5 minutes.
                var kv = AuditService.GetAppKv("SettingsLockoutMinutes", "");
                return int.TryParse(kv, out var m) && m >= 1 && m <= 240
                    ? TimeSpan.FromMinutes(m) : TimeSpan.FromMinutes(5);
            }
        }

        private static int HealthEventsDays
        {
            // Accepts 1 to 90 days and otherwise uses 7, so "120" becomes 7.
            get      { var kv = AuditService.GetAppKv("HealthEventsDays", "");          return int.TryParse(kv, out var d) && d >= 1 && d <= 90   ? d : 7; }
        }

        private static int HealthAutoRefreshSeconds
        {
            // Unlike the two settings above, 0 is accepted here. The range is 0 to 3600 seconds
            // and the default is 60.
            get      { var kv = AuditService.GetAppKv("HealthAutoRefreshSeconds", ""); return int.TryParse(kv, out var s) && s >= 0 && s <= 3600 ? s : 60; }
        }

        /// <summary>
        /// Any status other than Licensed counts as evaluation, not just one specific trial value.
        /// </summary>
        private bool IsEvaluationMode => _licenseStatus != AppSettings.LicenseStatus.Licensed;

        /// <summary>
        /// Returns false when the copy is blocked or the clipboard throws. The bypass flag lets
        /// chosen callers copy even in evaluation mode.
        /// </summary>
        private bool TryCopyToClipboard(string text, bool bypassEvaluationBlock = false)
        {
            if (IsEvaluationMode && !bypassEvaluationBlock)
            {
                NotifyEgressBlocked(Lang.T("Copy"));
                return false;
            }
            try
            {
                // Clipboard.SetText throws on null or empty text, so that case is skipped and
                // still reported as success.
                if (!string.IsNullOrEmpty(text))
                    Clipboard.SetText(text);
                return true;
            }
            catch
            {
                // Clipboard access can fail if the clipboard is held by another process; the
                // caller only learns this through the false result.
                return false;
            }
        }

        /// <summary>
        /// Same evaluation gate as TryCopyToClipboard, but with no bypass and no result, so the
        /// caller cannot tell a blocked or failed copy from a successful one.
        /// </summary>
        private void TryCopyImageToClipboard(Image image)
        {
            if (IsEvaluationMode)
            {
                NotifyEgressBlocked(Lang.T("Copy"));
                return;
            }
            try   { Clipboard.SetImage(image); }
            catch { }
        }

        /// <summary>
        /// The action name is substituted into {0} of the translated template, for example the
        /// translated "Copy" for a blocked clipboard copy.
        /// </summary>
        private void NotifyEgressBlocked(string action)
        {
            var msg = Lang.T("{0} is disabled in evaluation mode. Activate a license to transfer data out of Lordalin.", new object[] { action });
            // A failure to set the label is swallowed, so the dialog below still gets its chance.
            try   { _statusLabel.Text = msg; }
            catch { }
            // The dialog appears only for the first blocked action on this form instance, because
            // the flag is never cleared here.
            if (!_egressBlockHintShown)
            {
                _egressBlockHintShown = true;
                try
                {
                    AppDialog.Show(this, msg, Lang.T("Evaluation Mode"),
                                   MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Passing false changes nothing. The colour statics keep whatever they hold, so this
        /// switches only towards dark.
        /// </summary>
        private static void ApplyTheme(bool dark)
        {
            if (!dark) return;
            ClrGridHeader  = Color.FromArgb(25, 55, 105);
            ClrGridAlt     = Color.FromArgb(38, 42, 55);
            ClrWarnBack    = Color.FromArgb(72, 55, 10);
            ClrWarnFore    = Color.FromArgb(255, 200, 80);
            ClrBackground  = Color.FromArgb(28, 28, 35);
            ClrDenied      = Color.FromArgb(75, 22, 22);
            ClrFailed      = Color.FromArgb(65, 58, 12);
            ClrHighRed     = Color.FromArgb(110, 38, 38);
            ClrHighRedFg   = Color.FromArgb(255, 130, 130);
            ClrHighGreen   = Color.FromArgb(28, 75, 32);
            ClrHighGreenFg = Color.FromArgb(100, 210, 100);
        }

        internal static void ApplyDarkModeWalk(Control ctrl)
        {
            // A control tagged "top-header" is skipped together with its whole subtree, because
            // the return happens before the child loop.
            if (ctrl.Tag as string == "top-header") return;

            // Branch order matters: CheckedListBox derives from ListBox, so it must be tested
            // first or it would get the ListBox colours.
            if (ctrl is DataGridView dgv)
            {
                ApplyDgvDarkMode(dgv);
            }
            else if (ctrl is NumericUpDown nud)
            {
                nud.BackColor = DkInput;
                nud.ForeColor = DkFg;
            }
            else if (ctrl is TextBox tb)
            {
                tb.BackColor = DkInput;
                tb.ForeColor = tb.ReadOnly ? DkFgMuted : DkFg;
            }
            else if (ctrl is ComboBox cb)
            {
                cb.BackColor = DkInput;
                cb.ForeColor = DkFg;
            }
            else if (ctrl is CheckedListBox clb)
            {
                clb.BackColor = DkInput;
                clb.ForeColor = DkFg;
            }
            else if (ctrl is ListBox lb)
            {
                lb.BackColor = DkSurface;
                lb.ForeColor = DkFg;
            }
            else if (ctrl is ListView lv)
            {
                lv.BackColor = Color.FromArgb(48, 52, 65);
                lv.ForeColor = DkFg;
                // Only Details views that are not already owner-drawn are taken over; list views
                // that draw themselves keep their own painting.
                if (lv.View == View.Details && !lv.OwnerDraw)
                {
                    lv.OwnerDraw = true;
                    // Removing each handler before adding it keeps a single subscription if the
                    // same list view is walked again.
                    lv.DrawColumnHeader -= LvDarkDrawColumnHeader;
                    lv.DrawColumnHeader += LvDarkDrawColumnHeader;
                    lv.DrawItem -= LvDarkDrawItem;
                    lv.DrawItem += LvDarkDrawItem;
                    lv.DrawSubItem -= LvDarkDrawSubItem;
                    lv.DrawSubItem += LvDarkDrawSubItem;
                }
            }
            else if (ctrl is RichTextBox rtb)
            {
                rtb.BackColor = DkInput;
                rtb.ForeColor = DkFg;
            }
            else if (ctrl is CheckBox chk)
            {
                chk.ForeColor = DkFg;
            }
            else if (ctrl is Label lbl)
            {
                // Recolours text only when it looks dark. Example: (64,64,64) has average 64 and
                // near-equal channels, so it counts as dark grey and, being below 80, becomes
                // DkFg. (0,102,204) has average 102 with blue dominant, so it counts as dark blue
                // and becomes DkFgMuted.
                var fg = lbl.ForeColor;
                int fgAvg = (fg.R + fg.G + fg.B) / 3;
                bool darkGrey = fgAvg < 140 && Math.Abs(fg.R - fg.G) < 40 && Math.Abs(fg.G - fg.B) < 40;
                bool darkBlue = fgAvg < 160 && fg.B >= fg.R && fg.B >= fg.G;
                if (darkGrey || darkBlue)
                    lbl.ForeColor = fgAvg < 80 ? DkFg : DkFgMuted;

                var bg = lbl.BackColor;
                // Fully transparent backgrounds are left alone. A bluish mid-tone such as
                // (0,120,215), average 111, becomes DkNav. A light colour such as white, average
                // 255, is passed to DarkenForDark.
                if (bg != Color.Transparent && bg.A > 0)
                {
                    int bgAvg = (bg.R + bg.G + bg.B) / 3;
                    if (bg.B > bg.R + 25 && bg.B > bg.G + 15 && bgAvg >= 35 && bgAvg <= 165)
                        lbl.BackColor = DkNav;
                    else if (bgAvg > 180)
                        lbl.BackColor = DarkenForDark(bg, 48);
                }
            }
            else if (ctrl is TabControl tc)
            {
                // Empty theme strings remove the visual style from the tab control, so the colours
                // set below take effect. Windows only (uxtheme), as in DarkTabControl: reading
                // Handle forces the handle to be created.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetWindowTheme(tc.Handle, "", "");
                tc.ForeColor = DkFg;
                // Averages above 220 become DkBg and averages from 181 to 220 become DkSurface;
                // darker tab backgrounds stay as they are.
                var bg = tc.BackColor;
                if (bg != Color.Transparent && bg.A > 0)
                {
                    int bgAvg = (bg.R + bg.G + bg.B) / 3;
                    if (bgAvg > 220)      tc.BackColor = DkBg;
                    else if (bgAvg > 180) tc.BackColor = DkSurface;
                }
            }
            else if (ctrl is TreeView tv)
            {
                tv.BackColor = Color.FromArgb(40, 44, 56);
                tv.ForeColor = DkFg;
            }
            else if (ctrl is DateTimePicker dtp)
            {
                dtp.CalendarForeColor         = DkFg;
                dtp.CalendarMonthBackground   = DkInput;
                dtp.CalendarTitleBackColor    = DkNav;
                dtp.CalendarTitleForeColor    = DkFg;
                dtp.CalendarTrailingForeColor = DkFgMuted;
                // Any exception from theming the picker is swallowed, so the calendar colours set
                // above still apply.
                try   { SetWindowTheme(dtp.Handle, "DarkMode_CFD", null!); }
                catch { }
            }
            else if (ctrl is not Button)
            {
                var bg = ctrl.BackColor;
                if (bg != Color.Transparent && bg.A > 0)
                {
                    int bgAvg = (bg.R + bg.G + bg.B) / 3;
                    // Same background rule as for labels: bluish mid-tones become DkNav and light
                    // colours are darkened.
                    if (bg.B > bg.R + 25 && bg.B > bg.G + 15 && bgAvg >= 35 && bgAvg <= 165)
                        ctrl.BackColor = DkNav;
                    else if (bgAvg > 180)
                        ctrl.BackColor = DarkenForDark(bg, 48);
                }

                if (ctrl is GroupBox gb)
                {
                    var fg = gb.ForeColor;
                    // GroupBox captions darker than an average of 160 get the muted foreground,
                    // while RadioButton text below gets the full foreground.
                    if ((fg.R + fg.G + fg.B) / 3 < 160)
                        gb.ForeColor = DkFgMuted;
                }
                else if (ctrl is RadioButton)
                {
                    var fg = ctrl.ForeColor;
                    if ((fg.R + fg.G + fg.B) / 3 < 160)
                        ctrl.ForeColor = DkFg;
                }
            }

            // Recursion depth follows control nesting, and every child is visited except those
            // under a "top-header" control.
            foreach (Control child in ctrl.Controls)
                ApplyDarkModeWalk(child);
        }

        /// <summary>
        /// Sets the grid-wide defaults; DgvDarkCellFormatting then corrects colours that individual
        /// cells set at paint time.
        /// </summary>
        private static void ApplyDgvDarkMode(DataGridView dgv)
        {
            dgv.BackgroundColor = DkBg;
            dgv.GridColor       = Color.FromArgb(55, 60, 78);
            dgv.DefaultCellStyle.BackColor          = Color.FromArgb(48, 52, 65);
            dgv.DefaultCellStyle.ForeColor          = DkFg;
            dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(45, 80, 135);
            dgv.DefaultCellStyle.SelectionForeColor = Color.White;
            dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(38, 42, 54);
            dgv.AlternatingRowsDefaultCellStyle.ForeColor = DkFg;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(22, 52, 105);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgv.RowHeadersDefaultCellStyle.BackColor = DkInput;
            dgv.RowHeadersDefaultCellStyle.ForeColor = DkFgMuted;
            // Without this the header styles above are ignored and the system theme paints the
            // headers.
            dgv.EnableHeadersVisualStyles = false;
            dgv.CellFormatting -= DgvDarkCellFormatting;
            // Removing and re-adding moves this handler to the end of the invocation list, so it
            // runs after formatting handlers attached earlier and sees the colours they chose.
            dgv.CellFormatting += DgvDarkCellFormatting;
        }

        /// <summary>
        /// Runs for each cell as it is formatted and changes only that cell's style for that pass.
        /// </summary>
        private static void DgvDarkCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            var style = e.CellStyle;
            if (style == null) return;

            // Color.Empty means the cell inherits the grid defaults, which are already
            // dark-friendly, so it is left untouched.
            if (style.ForeColor != Color.Empty)
            {
                var fg = style.ForeColor;
                // A dark text colour such as red (200,0,0), average 66, is under 145 and is passed
                // to LightenForDark.
                if ((fg.R + fg.G + fg.B) / 3 < 145)
                    style.ForeColor = LightenForDark(fg, 185);
            }
            if (style.BackColor != Color.Empty && style.BackColor.A > 0)
            {
                var bg = style.BackColor;
                // A light background such as (255,230,230), average 238, is over 140 and is passed
                // to DarkenForDark with 80; fully transparent backgrounds are skipped.
                if ((bg.R + bg.G + bg.B) / 3 > 140)
                    style.BackColor = DarkenForDark(bg, 80);
            }
        }
    }
}
