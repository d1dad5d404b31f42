using System.Net.Sockets;
using System.Text;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

// ═══════════════════════════════════════════════════════════════════════════════
//  MainForm.cs — Lordalin — PKI operations console
// ═══════════════════════════════════════════════════════════════════════════════
namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ── State ────────────────────────────────────────────────────────────────
        private int _statusOwningTab = -1; // which tab currently owns the status banner
        private List<DiskSpaceInfo> _diskData = [];
        private List<IisServerHealth> _iisData = [];
        private Dictionary<string, int> _caLogCounts = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _caLogDrives = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, (string dbSize, string dbDrive)> _caDbSizes = new(StringComparer.OrdinalIgnoreCase);
        private List<CaEventRecord> _caRecentEvents = [];
        private DateTime[] _lordalinAuditUtc = Array.Empty<DateTime>();
        private Action _applySmtpModeUi = () => { };
        private string _versionLabelBaseText = "";
        private DateTime _settingsUnlockedAt = DateTime.MinValue;
        private string _currentOpsSection  = "";   // last ops section shown — restored on tab change
        private string _currentSettingsSection = ""; // persists across tab navigation
        private Action _loadTemplates  = () => { }; // set in BuildOpsPanel
        private Action _loadReviewCrls = () => { }; // set in tab-selected, fired by Load button
        private Func<Task> _scanOtherTasks = () => Task.CompletedTask; // set in BuildOpsPanel, drives the Other landing-pane Scan button
        private Action _closeSchedTaskFlyout = () => { }; // set in BuildOpsPanel, called on Deep Scan
        // Who's Who state
        private string _currentDocKey = "";
        private string _currentDocRepoUrl = ""; // direct URL to saved .md on repo (or "" if not yet published)
        private string _currentDocCaName = "";  // which CA the currently-displayed doc is bound to
        private string _currentDocCewsServer = "";
        private string _currentDocCepsServer = "";
        private string _currentDocNdesServer = "";
        private string _currentDocOcspServer = "";
        private string _currentDocCdpServer = "";
        private string _currentDocTmplName  = "";
        private string _currentDocMaintTask = "";
        private AppSettings.LicenseStatus _licenseStatus = AppSettings.LicenseStatus.Trial;
        private string _installationId = "";
        // ── License trial-lock state & guard lists ──────────────────────────────────
        private readonly List<Control> _readOnlyGuards = new();
        private readonly List<Control> _exportGuards   = new();
        private readonly List<Button> _trialRefreshButtons = new();
        // App Settings inner nav restore hint
        private string _pendingAppInnerSection = "";
        // Settings section to restore to, loaded from _userSettings.LastSettingsSection at construction.
        private string _restoreSettingsSection = "";
        private StringBuilder _certCopyBuffer = new();
        private Dictionary<string, PendingRowData> _pendingDetails = new();

        // Accepted risks: (key, acceptedDate, note) -- loaded from settings, persisted on change
        private Dictionary<string, (string AcceptedBy, string OtpApprover, string Reason, string AcceptedAt)>
            _acceptedRisks = AppSettings.LoadAcceptedRisks();
        // Who-tab registry selection tracking (set in detail panel builders)
        private string _currentRegRole   = "";
        private string _currentRegServer = "";

        // Overview Risk Findings — filter state
        private string _overviewFilterCat    = "All";
        private HashSet<string> _overviewFilterSevSet = new(StringComparer.OrdinalIgnoreCase) { "All" };
        private string _overviewFilterServer = "All";
        private string _overviewSearchText   = "";
        private string _overviewSortColumn   = "";
        private bool   _overviewSortAsc      = true;
        private List<PkiRiskFinding> _overviewFindings = [];  // current run findings
        private List<PkiRiskFinding> _previousRunFindings = [];  // previous run (for delta)
        // Name controls in Profile Fields / Approval Gates tabs so they can be
        // found by variable name when rebuilding doc content from the form.
        private Dictionary<string, string> _ctrlTextVarMap = new();
        private long   _deltaBaselineRunId   = -1;  // -1 = use most-recent-successful-run-with-findings (default)
        private string _currentAssessmentTime  = "";
        private string _previousAssessmentTime = "";
        private List<GpoSettingRecord> _lastGpoRun = [];
        private List<GpoSettingRecord> _prevGpoRun = [];
        private long   _gpoDeltaBaselineRunId  = -1;
        private string _lastGpoRunTime         = "";
        // ── Statistics ───────────────────────────────────────────────────────────
        private List<StatisticsEntryRecord> _lastStatsRun       = [];
        private List<StatisticsEntryRecord> _prevStatsRun       = [];
        private long   _statsDeltaBaselineRunId = -1;
        private string _lastStatsRunTime        = "";
        private string _lastStatsViewType       = "";   // "CA" | "Template" | "CAsWithIssues" | ""

        // Per-server alternate network credentials (in-memory, not persisted)
        private readonly Dictionary<string, System.Net.NetworkCredential> _serverCredentials = new(StringComparer.OrdinalIgnoreCase);
        // Raw ACL rows: (trustee, fullControl, write, enroll, autoEnroll, read) — preserved for save-back
        private List<(string trustee, bool fullControl, bool write, bool enroll, bool autoEnroll, bool read)>
            _currentTemplateAcl = [];
        // Template Search state
        private List<CertificateTemplate> _allTemplates = new();
        private Dictionary<CertificateTemplate, int> _tmplToGridRow = new();
        private Dictionary<int, CertificateTemplate> _rowToTemplate = new();
        // Statistics metric/CA selection (restored from UserSettings on construction)
        private List<string> _statsSelectedMetrics = new List<string> { "Active Issuance" };
        private HashSet<string> _statsSelectedCAs  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<(string Label, int StartCol, int EndCol)>         _statsHeaderGroups = new();
        private Dictionary<(int,int), (Color Back, Color Fore)>  _statsCellShading    = new();
        private List<FailedRequest> _allRequests = new();
        private List<CaHealthData> _healthData = new();
        private List<CaInfo> _caList = new();
        private Dictionary<string, ServerCollectionData> _importedCollections
            = new(StringComparer.OrdinalIgnoreCase);
        // Live-collected servers (populated after a successful scan) — supplements
        // _importedCollections for documentation readiness checks.
        private Dictionary<string, ServerCollectionData> _liveServerCollections
            = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _oidMap = new();
        private string _domainName = "";
        private AppSettings _settings = AppSettings.Load();
        private UserSettings _userSettings = UserSettings.Load();

        /// <summary>
        /// Construction order matters: the theme first, saved view state next, then the language,
        /// then BuildLayout, then translation and the dark-mode walk over the controls that now
        /// exist.
        /// </summary>
        public MainForm()
        {
            // Apply dark mode BEFORE anything else so all colors propagate
            ApplyTheme(_userSettings.DarkMode);
            // The title and the _lblTitle text both show "Loading..." until InitialLoadAsync runs
            // from the Shown handler.
            this.Text = "Lordalin — Loading...";
            this.Size = new Size(1920, 1080);
            this.MinimumSize = new Size(1000, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = ClrBackground;
            this.Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Regular);
            KeyPreview = true;
            // With no system border, the window's resizing and maximized bounds come from WndProc
            // below, and the outline and shadow come from OnHandleCreated.
            FormBorderStyle = FormBorderStyle.None;
            DoubleBuffered = true;

            // Installed once per MainForm for the whole application message loop, so it also sees
            // clicks meant for dialogs and other forms.
            Application.AddMessageFilter(new VerboseClickFilter());

            // Load the embedded PNG from resources and convert to icon at runtime
            try
            {
                // If the resource is missing or fails to load, the form keeps the default icon; a
                // failure here never stops startup.
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream("Lordalin.Resources.app_icon.png");
                if (stream != null)
                {
                    using var bmp = new System.Drawing.Bitmap(stream);
                    using var icon32 = new System.Drawing.Bitmap(bmp, new System.Drawing.Size(32, 32));
                    // Icon.FromHandle does not take ownership of the HICON from GetHicon, so that
                    // handle stays allocated for the life of the process; disposing icon32 frees
                    // only the bitmap.
                    this.Icon = System.Drawing.Icon.FromHandle(icon32.GetHicon());
                }
            }
            catch { }

            // Set restore state BEFORE building so SelectedIndex setter fires BuildPage() correctly
            _restoreTabIndex     = _userSettings.LastTabIndex;
            // These fields must be set before BuildLayout, because building sets SelectedIndex and
            // the page builders read them. Empty saved lists keep the defaults: "Active Issuance"
            // for metrics and no CAs.
            _restoreSettingsSection = _userSettings.LastSettingsSection;
            if (_userSettings.StatsSelectedMetrics.Count > 0)
                _statsSelectedMetrics = _userSettings.StatsSelectedMetrics.ToList();
            if (_userSettings.StatsSelectedCAs.Count > 0)
                _statsSelectedCAs = new HashSet<string>(_userSettings.StatsSelectedCAs, StringComparer.OrdinalIgnoreCase);

            // Set before BuildLayout so any text looked up while building comes out in the chosen
            // language; ApplyTo then translates the controls that were created.
            Lang.Set(_userSettings.Language);

            BuildLayout();

            Lang.ApplyTo(this);
            IsDarkMode = _userSettings.DarkMode;
            // Apply dark colors to all dynamically-built controls that exist at this point
            if (_userSettings.DarkMode)
            {
                // Controls built before this point were created with the default colors, so they
                // need this walk; ApplyTheme alone does not recolor them.
                ApplyDarkModeWalk(this);
            }

            _lblTitle.Text = " Lordalin — Loading...";

            // Shown fires once, after the first paint, so the warnings and the PIN dialog open
            // over a visible main window.
            this.Shown += async (_, _) =>
            {
                // Force-paint the selected tab header so the active indicator
                // appears in the correct color.
                if (_userSettings.DarkMode) { _tabs.Invalidate(); _tabs.Update(); }
                // Tell the user when the external live database could not be opened at startup
                if (!string.IsNullOrEmpty(Program._startupExternalDbFallbackEngine))
                {
                    // The values are copied and the static fields cleared before the dialog opens,
                    // so the warning shows once per process even if another MainForm is created
                    // later.
                    string eng = Program._startupExternalDbFallbackEngine;
                    string why = Program._startupExternalDbFallbackReason ?? "unknown";
                    Program._startupExternalDbFallbackEngine = null;
                    Program._startupExternalDbFallbackReason = null;
                    // BeginInvoke queues the warning behind the rest of this handler. The PIN
                    // dialog below can therefore open first, and the warning appears once the
                    // message loop runs again.
                    BeginInvoke(new Action(() =>
                    {
                        AppDialog.Show(this,
                            $"Lordalin is configured to use {eng} as the live database, but the connection could not be opened at startup ({why}).\n\n" +
                            "Lordalin has reverted to SQLite for this session so the app stays usable. Open Settings → App Settings → Database to fix the connection details, test the connection, then run the migration again.\n\n" +
                            "Your SQLite database is intact (a pre-migration backup was also written next to it).",
                            "Live Database Fallback", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                    }));
                }
                // First run: a PIN must be created and saved before any data loads. Cancelling the
                // dialog, or failing to save the PIN, exits the application, and InitialLoadAsync
                // is never reached.
                if (!_settings.HasPin)
                {
                    using var dlg = new PinDialog(PinDialogMode.Create, _userSettings.DarkMode);
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        // Application.Exit from inside Shown still returns here; the return keeps
                        // InitialLoadAsync from starting while the app shuts down.
                        Application.Exit();
                        return;
                    }
                    _settings.SetPin(dlg.EnteredPin);
                    try { _settings.Save(); }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Could not save PIN:\n\n{ex.Message}", "Setup Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Application.Exit();
                        return;
                    }
                }
                await InitialLoadAsync();
            };

            this.KeyDown += MainForm_KeyDown;
            // Yes commits only after authorization, No discards, and Cancel or a failed PIN/OTP
            // keeps the form open. Server sessions are cancelled only when the close goes ahead.
            this.FormClosing += (_, e) =>
            {
                if (_surveyHasPending)
                {
                    var choice = MessageBox.Show(
                        "You have uncommitted survey changes.\n\nClick Yes to commit before closing, No to discard, or Cancel to stay.",
                        "Uncommitted Survey Changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (choice == DialogResult.Cancel) { e.Cancel = true; return; }
                    if (choice == DialogResult.Yes)
                    {
                        // With PIN bypass on, the commit is allowed without a prompt but still
                        // written to the audit log. Otherwise VerifyTotp must return non-null.
                        bool authCm = _settings.BypassPinRequirement;
                        if (authCm) AuditService.Log("PINBypassed", "CommitSurveyOnClose", "PIN bypass — survey commit authorized", true);
                        else authCm = VerifyTotp("Commit survey on close", "CommitSurveyOnClose") != null;
                        if (!authCm)
                        {
                            AuditService.Log("CommitSurvey", "CommitSurveyOnClose", "Survey commit on close denied — PIN/OTP verification failed; close cancelled", false);
                            MessageBox.Show(Lang.T("Incorrect PIN — survey not committed. Close anyway to discard changes."),
                                Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            // A failed check cancels the close rather than discarding, so the user
                            // can still choose No on the next attempt to drop the changes.
                            e.Cancel = true;
                            return;
                        }
                        _surveyCommit?.Invoke();
                    }
                }
                // Only reached when no Cancel above took effect, so sessions are not torn down
                // while the form stays open.
                CancelAllServerSessions();
            };
        } // end MainForm constructor



        // ═══════════════════════════════════════════════════════════════════════
        // P/INVOKE FOR BORDERLESS WINDOW
        // ═══════════════════════════════════════════════════════════════════════
        protected override void OnHandleCreated(EventArgs e)
        {
            // Extending the DWM frame by 1px on each side gives the borderless window the system
            // shadow and edge. Failures are ignored because the window still works without them.
            base.OnHandleCreated(e);
            try
            {
                var margins = new DwmMargins { Left = 1, Right = 1, Top = 1, Bottom = 1 };
                DwmExtendFrameIntoClientArea(Handle, ref margins);
            }
            catch { }
        }

        protected override void WndProc(ref Message m)
        {
            // 1. Fix for the Purple/Gigantic window on Maximize & Restore
            // Forces the maximized window to exactly match the monitor's work area
            if (m.Msg == 0x0024) // WM_GETMINMAXINFO
            {
                // The screen is the monitor that holds the window, so maximizing fits the current
                // monitor's work area, not the primary one.
                var screen = Screen.FromHandle(Handle);
                var workingArea = screen.WorkingArea;
                var bounds = screen.Bounds;

                var mmi = (MINMAXINFO)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO))!;
                // ptMaxPosition is relative to the monitor's top-left, not to the virtual desktop.
                // With a 40px taskbar docked on the left, this is x = 40, y = 0, so a maximized
                // window does not cover the taskbar.
                mmi.ptMaxPosition.x = workingArea.Left - bounds.Left;
                mmi.ptMaxPosition.y = workingArea.Top - bounds.Top;
                mmi.ptMaxSize.x = workingArea.Width;
                mmi.ptMaxSize.y = workingArea.Height;
                // Capping the track size too keeps the window from being resized larger than the
                // work area.
                mmi.ptMaxTrackSize.x = workingArea.Width;
                mmi.ptMaxTrackSize.y = workingArea.Height;
                
                // The structure is written back to the OS buffer and base.WndProc is skipped, so
                // the values here replace the defaults.
                System.Runtime.InteropServices.Marshal.StructureToPtr(mmi, m.LParam, true);
                return;
            }
            
            // 2. Custom Borderless Resize Handles
            if (m.Msg == 0x0084 && WindowState == FormWindowState.Normal) // WM_NCHITTEST
            {
                // Screen coordinates are packed as signed 16-bit halves. The short casts keep
                // negative values, which occur on monitors left of or above the primary one.
                int lParam = (int)m.LParam;
                var point = PointToClient(new Point((short)(lParam & 0xffff), (short)(lParam >> 16)));
                // Hit testing runs only in the Normal state, so a maximized window shows no resize
                // cursors.
                const int borderTol = 6; // 6px resize border

                // The edges are tested against 6px bands inside the client area. Corners are
                // checked first, so a point in both a top and a left band resizes diagonally.
                bool l = point.X < borderTol;
                bool r = point.X > ClientSize.Width - borderTol;
                bool t = point.Y < borderTol;
                bool b = point.Y > ClientSize.Height - borderTol;

                if (t && l) m.Result = (nint)13; // HTTOPLEFT
                else if (t && r) m.Result = (nint)14; // HTTOPRIGHT
                else if (b && l) m.Result = (nint)16; // HTBOTTOMLEFT
                else if (b && r) m.Result = (nint)17; // HTBOTTOMRIGHT
                else if (l) m.Result = (nint)10; // HTLEFT
                else if (r) m.Result = (nint)11; // HTRIGHT
                else if (t) m.Result = (nint)12; // HTTOP
                else if (b) m.Result = (nint)15; // HTBOTTOM
                else { base.WndProc(ref m); }
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // THEME MANAGEMENT
        // ═══════════════════════════════════════════════════════════════════════
        private static Color LightenForDark(Color c, int targetLum = 185)
        {
            // Scale channels up proportionally, then brightness-boost, so the hue
            // direction is preserved while reaching the target brightness.
            int avg    = (c.R + c.G + c.B) / 3;
            // Pure black has no hue to scale, so it maps to the muted foreground. Colors already
            // at the target average come back unchanged.
            if (avg == 0) return DkFgMuted;
            if (avg >= targetLum) return c;
            // Step 1: scale up proportionally to hit targetLum without washing out hue
            int rmax   = Math.Max(Math.Max(c.R, c.G), c.B);
            int r = c.R, g = c.G, b = c.B;
            // Channels are scaled so the largest reaches 255, keeping their ratios. rmax 255 needs
            // no scaling, and rmax 0 is excluded by the avg check above.
            if (rmax > 0 && rmax < 255)
            {
                float scale = 255f / rmax;
                r = Math.Min(255, (int)(r * scale));
                g = Math.Min(255, (int)(g * scale));
                b = Math.Min(255, (int)(b * scale));
            }
            // Step 2: if average still below target, boost brightness mildly
            int newAvg = (r + g + b) / 3;
            // Scaling alone overshot the target, so the result is interpolated between the
            // original and the scaled color. Example: (100,150,200) has avg 150 and scales to
            // (127,191,255) with avg 191. Then t = 35/41, about 0.85, giving (123,184,246), avg
            // 184.
            if (newAvg >= targetLum)
            {
                // blend back toward original to honour targetLum exactly
                float t = (float)(targetLum - avg) / Math.Max(1, newAvg - avg);
                return Color.FromArgb(
                    Math.Clamp((int)(c.R + (r - c.R) * t), 0, 255),
                    Math.Clamp((int)(c.G + (g - c.G) * t), 0, 255),
                    Math.Clamp((int)(c.B + (b - c.B) * t), 0, 255));
            }
            // Scaling fell short, so each channel moves a fraction k of its distance to 255.
            // Example: (0,0,128) has avg 42 and scales to (0,0,255) with avg 85. Then k = 100/170,
            // giving about (149,149,255).
            float k = (float)(targetLum - newAvg) / Math.Max(1, 255 - newAvg);
            return Color.FromArgb(
                Math.Clamp((int)(r + (255 - r) * k), 0, 255),
                Math.Clamp((int)(g + (255 - g) * k), 0, 255),
                Math.Clamp((int)(b + (255 - b) * k), 0, 255));
        }

        // Counterpart for LIGHT mode: a "dark-mode color" that's too bright (e.g.
        // white #ffffff or near-white) renders as glaring white-on-white when
        // pushed through. Scale DOWN proportionally to hit a target perceptual
        // luminance. Skips black and already-dark values.
        private static Color DarkenForDark(Color c, int targetLum = 80)
        {
            // Unlike LightenForDark, black and colors at or below the target are returned as they
            // are.
            int avg = (c.R + c.G + c.B) / 3;
            if (avg == 0 || avg <= targetLum) return c;
            // One uniform factor keeps the hue. Example: white (255,255,255) becomes 80/255 of
            // each channel, which is (80,80,80).
            float scale = (float)targetLum / avg;
            return Color.FromArgb(
                Math.Clamp((int)(c.R * scale), 0, 255),
                Math.Clamp((int)(c.G * scale), 0, 255),
                Math.Clamp((int)(c.B * scale), 0, 255));
        }

        // Custom paint for dark-mode ListView column headers.
        // Paints navy background + white text directly.
        private static void LvDarkDrawColumnHeader(object? sender, DrawListViewColumnHeaderEventArgs e)
        {
            // Header colors are fixed here, so they do not follow ApplyTheme; only the header is
            // owner-drawn.
            using var bodyBrush = new SolidBrush(Color.FromArgb( 22,  52, 105));
            e.Graphics!.FillRectangle(bodyBrush, e.Bounds);
            using var pen = new Pen(Color.FromArgb( 40,  70, 130));
            e.Graphics.DrawLine(pen, e.Bounds.Right - 1, e.Bounds.Top, e.Bounds.Right - 1, e.Bounds.Bottom - 1);
            // The text is inset 4px on each side and cut with an ellipsis, so narrow columns do
            // not overlap the divider line.
            TextRenderer.DrawText(e.Graphics, e.Header?.Text ?? "", e.Font ?? SystemFonts.DefaultFont,
                Rectangle.Inflate(e.Bounds, -4, 0), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        private static void LvDarkDrawItem(object? sender, DrawListViewItemEventArgs e)
        {
            // Rows and cells fall back to default drawing; these handlers exist because OwnerDraw,
            // once set for custom headers, needs item and subitem handlers too.
            e.DrawDefault = true;
        }

        private static void LvDarkDrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Form-wide keys (KeyPreview is on): F11 maximises or restores the borderless window,
        /// which has no system caption to double-click.
        /// </summary>
        private void MainForm_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11 && !e.Control && !e.Alt && !e.Shift)
            {
                ToggleMaximizeWindow();
                e.Handled = true;
            }
        }

    }
}
