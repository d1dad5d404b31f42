/*
 * Builds the main window's custom chrome and provides the control factories its tabs use.
 * BuildLayout assembles a header with logo, caption buttons and labels, each of which hands a left
 * press to Windows as a caption drag. It then adds a status bar, hidden warning and license
 * banners, an owner-drawn tab control filled by the tab builders, and edge resize grips. Several
 * Resize handlers keep the maximise glyph, the rounded clipping region and the side grips in step
 * with the window size. The helpers build styled buttons, empty-state panels and read-only grids,
 * and copy a stored blob to a temp file and return its path.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Views;
using System.Reflection;
using System;

namespace Lordalin;

public partial class MainForm : Form
{
    /// <summary>
    /// Groups the native window helpers so every header element can start a window move through the
    /// same call.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>Hands a left-button press on the custom header to Windows as a caption drag,
        /// so the window moves and Aero Snap applies.</summary>
        internal static void StartDragAndSnap(IntPtr hwnd)
        {
            // Off Windows there is no user32 to hand the drag to (Mono has no ReleaseCapture).
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            // The control under the cursor holds mouse capture after the press, and it must give
            // it up before Windows can run its own move loop for the window.
            ReleaseCapture();
            SendMessage(hwnd, 0xA1 /* WM_NCLBUTTONDOWN */, 2 /* HTCAPTION */, IntPtr.Zero);
        }
    }

    /// <summary>Clips the borderless window to a rounded rectangle (8 px corner radius);
    /// maximised, the window keeps square corners.</summary>
    private void UpdateWindowRegion()
    {
        // Clearing Region removes all clipping. This covers the maximised case and also a zero or
        // negative size, where the arcs below would build an invalid path.
        if (WindowState == FormWindowState.Maximized || Width <= 0 || Height <= 0) { Region = null; return; }
        // d is the arc diameter, so the corner radius is 8 px. On an 800 px wide window, the
        // top-right arc's bounding box starts at x = 784.
        const int d = 16;
        using var path = new GraphicsPath();
        // The four arcs run clockwise from top-left, each starting at the angle where the previous
        // one ended. CloseFigure then joins the straight edges between them.
        path.AddArc(0, 0, d, d, 180, 90);
        path.AddArc(Width - d, 0, d, d, 270, 90);
        path.AddArc(Width - d, Height - d, d, d, 0, 90);
        path.AddArc(0, Height - d, d, d, 90, 90);
        path.CloseFigure();
        Region = new Region(path);
    }

    // ── Layout ───────────────────────────────────────────────
    private void BuildLayout()
    {
        // Layout is suspended while dozens of docked controls are added, so the dock engine runs
        // once at ResumeLayout rather than after each Add.
        SuspendLayout();

        // ---- Header ------------------------------------------------
        var pnlTitle = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 52,
            BackColor = ClrHeader,
            Tag       = "top-header"
        };

        // Minimize / Maximize / Close buttons – created early so resize handler can reference them
        Button btnWinMin = null!, btnWinMax = null!, btnWinClose = null!;
        // The three caption buttons are declared before the Resize lambda below so that handler
        // can capture btnWinMax. MakeWinBtn is a local function, so calling it before its
        // declaration is legal.
        btnWinMin = MakeWinBtn("─", Color.FromArgb(55, 105, 170));
        btnWinMax = MakeWinBtn("□", Color.FromArgb(55, 105, 170));
        btnWinClose = MakeWinBtn("✕", Color.FromArgb(196, 43, 28));

        // Minimise sets WindowState directly, while maximise goes through ToggleMaximizeWindow and
        // close through Close, so normal form-closing handling still applies.
        btnWinMin.Click   += (_, _) => WindowState = FormWindowState.Minimized;
        btnWinMax.Click   += (_, _) => ToggleMaximizeWindow();
        btnWinClose.Click += (_, _) => Close();

        // Flat, borderless caption button for the custom title bar
        Button MakeWinBtn(string glyph, Color hoverBack)
        {
            // The 44 × 52 size matches the header height, and the three buttons together fill the
            // 132 px width of pnlWinCtrl exactly.
            var btn = new Button
            {
                Text      = glyph,
                Size      = new Size(44, 52),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 12f),
                Cursor    = Cursors.Hand,
                TabStop   = false,
                Margin    = Padding.Empty
            };
            // With BorderSize 0 and a transparent BackColor, only the hover and pressed colours
            // show. The pressed colour is the hover colour darkened by 15 %.
            btn.FlatAppearance.BorderSize         = 0;
            btn.FlatAppearance.MouseOverBackColor = hoverBack;
            btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(hoverBack, 0.15f);
            return btn;
        }

        // _lblTitle: hidden ghost — keeps theme-switcher exclusion working, invisible
        _lblTitle = new Label { Visible = false, Width = 0, Height = 0 };

        // ── Logo image (embedded resource)
        Image? logoImg = null;
        // A missing or unreadable embedded logo is swallowed; logoImg stays null and the header
        // falls back to a fixed-width empty slot.
        try {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Lordalin.Resources.Lordalin_logo.png");
            if (stream != null) logoImg = Image.FromStream(stream);
        } catch { /* ignore */ }
        // The logo keeps its aspect ratio at 8 px inset top and bottom. With the 52 px header,
        // logoH = 36, so a 600 × 120 image gets logoW = 5 × 36 = 180. Without an image or with
        // zero height, the width is 220.
        int logoH = pnlTitle.Height - 16;
        int logoW = logoImg != null && logoImg.Height > 0
            ? (int)Math.Round(logoImg.Width / (double)logoImg.Height * logoH)
            : 220;
        var logoPb = new PictureBox
        {
            Image      = logoImg,
            Size       = new Size(logoW, logoH),
            SizeMode   = PictureBoxSizeMode.Zoom,
            BackColor  = Color.Transparent
        };
        // The panel is 16 px wider than the picture to hold the 8 px left and right padding. The
        // picture box is then docked Fill inside that padding.
        var logoPanel = new Panel
        {
            Width     = logoW + 16,
            Dock      = DockStyle.Left,
            BackColor = Color.Transparent,
            Padding   = new Padding(8, 8, 8, 8)
        };
        logoPanel.Controls.Add(logoPb);
        logoPb.Dock = DockStyle.Fill;
        var logoPicTip = new ToolTip { AutoPopDelay = 10000, InitialDelay = 400, ReshowDelay = 400 };
        logoPicTip.SetToolTip(logoPb, "Lordalin — ADCS Knowledge Assessment Reporting and Operations");
        // The logo and its panel also start a drag, so clicking anywhere in the left part of the
        // header moves the window.
        logoPb.MouseDown   += (_, e) => { if (e.Button == MouseButtons.Left) NativeMethods.StartDragAndSnap(Handle); };
        logoPanel.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) NativeMethods.StartDragAndSnap(Handle); };

        // ── Window controls: docked Right so they never overlap the logo/label
        var pnlWinCtrl = new FlowLayoutPanel
        {
            Dock          = DockStyle.Right,
            Width         = 44 * 3,
            Height        = 52,
            BackColor     = Color.Transparent,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents  = false,
            Margin        = Padding.Empty,
            Padding       = Padding.Empty
        };
        // The buttons flow left to right without wrapping, so the order here is the on-screen
        // order: minimise, maximise, close.
        pnlWinCtrl.Controls.AddRange(new Control[] { btnWinMin, btnWinMax, btnWinClose });

        // The header panel itself only receives presses on its uncovered background; each child
        // label or panel needs its own MouseDown hook, as added throughout this method.
        pnlTitle.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                NativeMethods.StartDragAndSnap(Handle);
        };
        _lblTitle.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                NativeMethods.StartDragAndSnap(Handle);
        };

        // This Resize handler only swaps the maximise glyph. It runs on every size change,
        // including the one that maximising or restoring causes.
        Resize += (_, _) =>
        {
            bool isMax = WindowState == FormWindowState.Maximized;
            btnWinMax.Text = isMax ? "❐" : "□";
        };

        // Starts hidden with zero width. Code elsewhere must set Visible, Width and Text for the
        // warning to take space in the header.
        _lblHeaderLicenseWarn = new Label
        {
            Visible   = false,
            Dock      = DockStyle.Right,
            Width     = 0,
            TextAlign = ContentAlignment.MiddleCenter,
            Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(133, 77, 14),
            BackColor = Color.FromArgb(255, 236, 153),
            Padding   = new Padding(10, 0, 10, 0),
            Cursor    = Cursors.SizeAll
        };
        // Like the other header labels, it shows the move cursor and forwards a left press as a
        // caption drag.
        _lblHeaderLicenseWarn.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) NativeMethods.StartDragAndSnap(Handle);
        };

        // ── Version label: docked right, matching warn-label pattern
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // Shows Major.Minor.Build with the revision dropped, or empty text when the assembly
        // carries no version.
        var lblVersion = new Label
        {
            Text      = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "",
            Dock      = DockStyle.Right,
            Width     = 58,
            TextAlign = ContentAlignment.MiddleCenter,
            Font      = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(150, 175, 215),
            BackColor = Color.Transparent,
            Cursor    = Cursors.SizeAll
        };
        // The version label also acts as part of the drag surface.
        lblVersion.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                NativeMethods.StartDragAndSnap(Handle);
        };

        // ── Admin indicator (docked left of the header) ──────
        var lblAdmin = new Label
        {
            Text      = "Administrator",
            Dock      = DockStyle.Left,
            AutoSize  = false,          // must be false so AutoEllipsis + Width are both honoured
            AutoEllipsis = true,        // belt-and-suspenders: truncate with "…" if text overflows
            Width     = 160,
            TextAlign = ContentAlignment.MiddleLeft,
            Font      = new Font("Segoe UI", 10.0f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Padding   = new Padding(8, 0, 8, 0),
            Visible   = AppSettings.IsRunningAsAdmin(),
            Cursor    = Cursors.SizeAll,
            Tag       = "top-header"
        };
        // IsRunningAsAdmin and GetElevationDiagnostics are evaluated once, while the layout is
        // built, so the label and tooltip reflect the process token at startup only.
        lblAdmin.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) NativeMethods.StartDragAndSnap(Handle);
        };
        var adminTip = new ToolTip();
        adminTip.SetToolTip(lblAdmin,
            "Lordalin is running as Administrator. Registry writes, service installation, and other elevated operations will succeed without UAC prompts.\n\n" +
            $"Token diagnostics: {AppSettings.GetElevationDiagnostics()}\n\n" +
            "(IL=High + ElevType=Full means UAC-elevated. ElevType=Default means UAC is disabled or this is the built-in Administrator account.)");
        // Docking runs from the last-added control backwards. pnlWinCtrl therefore takes the far
        // right, with the version and warning labels to its left, while logoPanel takes the far
        // left with lblAdmin to its right.
        pnlTitle.Controls.Add(lblAdmin);

        pnlTitle.Controls.Add(logoPanel);
        pnlTitle.Controls.Add(_lblHeaderLicenseWarn);
        pnlTitle.Controls.Add(lblVersion);
        pnlTitle.Controls.Add(pnlWinCtrl);

        // ---- Status bar --------------------------------------------
        var pnlStatus = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 34,
            BackColor = Color.FromArgb(225, 230, 245)
        };
        // This label is docked Fill, so it takes whatever width the right-docked branding label
        // leaves.
        _statusLabel = new Label
        {
            Text      = "Loading CA data...",
            Dock      = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(6, 0, 0, 0),
            Font      = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(50, 70, 120)
        };
        // Both progress bars and the GPO status label are created hidden here. The assessment bar
        // reports 0–100 through Value; the GPO bar is Marquee, so its Value has no visible effect.
        _assessmentProgressBar = new ProgressBar
        {
            Dock    = DockStyle.Right,
            Width   = 220,
            Minimum = 0,
            Maximum = 100,
            Value   = 0,
            Style   = ProgressBarStyle.Continuous,
            Visible = false
        };
        _pbGpoProgress = new ProgressBar
        {
                Dock    = DockStyle.Right,
                Width   = 180,
                Minimum = 0,
                Maximum = 100,
                Value   = 0,
                Style   = ProgressBarStyle.Marquee,
                Visible = false
            };
        _lblGpoStatus = new Label
        {
            Dock      = DockStyle.Right,
            AutoSize  = false,
            Width     = 320,
            TextAlign = ContentAlignment.MiddleRight,
            Font      = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(60, 100, 160),
            Visible   = false
        };
        // The branding label has a fixed 120 px width, right-aligned with 8 px right padding.
        var lblBranding = new Label
        {
            Text      = "© 2025 BrivaRia",
            Dock      = DockStyle.Right,
            AutoSize  = false,
            Width     = 120,
            TextAlign = ContentAlignment.MiddleRight,
            Padding   = new Padding(0, 0, 8, 0),
            Font      = new Font("Segoe UI", 7.5f),
            ForeColor = Color.FromArgb(140, 150, 175)
        };
        pnlStatus.Controls.Add(_statusLabel);
        pnlStatus.Controls.Add(lblBranding);
        // The status text turns red whenever it contains "Missing" or "failed" in any letter case,
        // and returns to the normal blue otherwise. For example, "Export FAILED" is shown red.
        _statusLabel.TextChanged += (_, _) =>
        {
            _statusLabel.ForeColor = _statusLabel.Text.Contains("Missing",
                StringComparison.OrdinalIgnoreCase) || _statusLabel.Text.Contains("failed", StringComparison.OrdinalIgnoreCase)
                ? Color.FromArgb(180, 30, 30)
                : Color.FromArgb(50, 70, 120);
        };

        // ---- Warning banner ----------------------------------------
        _pnlWarn = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 0,
            BackColor = ClrWarnBack,
            Visible   = false
        };
        // The warning panel starts hidden with height 0, so showing the banner requires setting
        // both Visible and a height.
        _lblWarn = new Label
        {
            Dock      = DockStyle.Fill,
            ForeColor = ClrWarnFore,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(10, 0, 0, 0)
        };
        _pnlWarn.Controls.Add(_lblWarn);

        // ── License warning panel ──────────────────────────
        _pnlLicenseBanner = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 30,
            Visible   = false
        };
        _lblLicenseBanner = new Label
        {
            Text      = "",
            Dock      = DockStyle.Fill,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Padding   = new Padding(10, 0, 0, 0)
        };
        // AutoSize lets the button grow to fit its text plus padding, and the Fill-docked banner
        // label takes the remaining width.
        var btnActivate = new Button
        {
            Text      = "Enter Activation Code",
            AutoSize  = true,
            FlatStyle = FlatStyle.Flat,
            Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Dock      = DockStyle.Right,
            Cursor    = Cursors.Hand,
            Padding   = new Padding(8, 0, 8, 0)
        };
        btnActivate.FlatAppearance.BorderSize = 0;
        btnActivate.Click += (_, _) =>
        {
            // IsLicenseExpired is only queried when IsLicensed is true, because the &&
            // short-circuits.
            if (IsLicensed && !AuditService.IsLicenseExpired())
                ShowActivationForm(); // renew — opens regardless of license state
            else
                EnsureLicensed();     // activate — only shows when not already valid
        };

        _pnlLicenseBanner.Controls.Add(_lblLicenseBanner);
        _pnlLicenseBanner.Controls.Add(btnActivate);

        // ---- Tabs --------------------------------------------------
        _tabs = new DarkTabControl
        {
            Dock        = DockStyle.Fill,
            Font        = new Font("Segoe UI", 9f, FontStyle.Bold),
            Padding     = new Point(16, 7),
            DrawMode    = TabDrawMode.OwnerDrawFixed,
            BackColor   = Color.FromArgb(30, 55, 130)
        };
        // DrawItem only fires because DrawMode is OwnerDrawFixed. The selected tab is painted dark
        // with white text, and every other tab pale with dark blue text, centred both ways.
        _tabs.DrawItem += (_, e) =>
        {
            bool sel = e.Index == _tabs.SelectedIndex;
            e.Graphics.FillRectangle(new SolidBrush(sel ? Color.FromArgb(25,55,130) : Color.FromArgb(212,224,248)), e.Bounds);
            TextRenderer.DrawText(e.Graphics, _tabs.TabPages[e.Index].Text, _tabs.Font,
                e.Bounds, sel ? Color.White : Color.FromArgb(30,60,130),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        // Tab indices follow this add order, from Operations at 0 to Settings at 5.
        _tabs.TabPages.Add(BuildTabOperations());
        _tabs.TabPages.Add(BuildTabAssessment());
        _tabs.TabPages.Add(BuildTabStatistics());
        _tabs.TabPages.Add(BuildTabDocumentation());
        _tabs.TabPages.Add(BuildTabShortcuts());
        _tabs.TabPages.Add(BuildTabSettings());
        _tabs.SelectedIndexChanged += Tabs_SelectedIndexChanged;
        _tabs.Selecting += Tabs_Selecting;

        // ---- Add to form (z-order: last added = frontmost for Fill) -
        Controls.Add(_tabs);
        // Because docking runs from the last-added control backwards, pnlTitle claims the top edge
        // first and _tabs, added first, fills whatever space the edge panels leave.
        Controls.Add(pnlStatus);
        Controls.Add(_pnlWarn);
        Controls.Add(_pnlLicenseBanner);
        Controls.Add(pnlTitle);

        // Edge resize grips – must be added after all dock panels so they are
        // z-ordered above title/status/warn, and explicitly BringToFront afterwards
        var gripLeft  = new EdgeResizer(10, Cursors.SizeWE);
        // The side grips are added after every dock panel and then brought to the front, so they
        // sit above the header and status bar and receive mouse input first.
        var gripRight = new EdgeResizer(11, Cursors.SizeWE);
        Controls.Add(gripLeft);
        Controls.Add(gripRight);
        gripLeft.BringToFront();
        gripRight.BringToFront();

        // Rounded corners for borderless window
        UpdateWindowRegion();
        // The region is rebuilt on every size change. This keeps the rounded clip matching the
        // current bounds and drops it when maximised.
        Resize += (_, _) => UpdateWindowRegion();

        // The bottom grip is parented to the status bar rather than the form, so its coordinates
        // are relative to pnlStatus.
        var statusGripB = new EdgeResizer(15, Cursors.SizeNS);
        pnlStatus.Controls.Add(statusGripB); // parented to pnlStatus directly
        statusGripB.BringToFront();

        // Keep statusGripB sized to cover pnlStatus, but remove its own BackColor
        // to prevent it from erasing panel-drawn elements (e.g. pnlStatus
        // sizing grip, explicit GDI+ calls) when pnlStatus.Resize fires.
        void PositionStatusGripTransparent()
        {
            // The grip covers the whole status bar client area, so it lies over the status and
            // branding labels.
            statusGripB.Bounds = pnlStatus.ClientRectangle;
            statusGripB.BringToFront();
            statusGripB.BackColor = Color.Transparent;
        }

        // The grip is positioned once now and again on every status bar resize, because the docked
        // panel's width only settles after layout.
        PositionStatusGripTransparent();
        pnlStatus.Resize += (_, _) => PositionStatusGripTransparent();
        // The side grips run down the form's left and right edges between the title and status bars.
        LayoutSideGrips(pnlTitle, pnlStatus, gripLeft, gripRight);
        // The side grips are re-laid on each form resize, so they keep spanning the space between
        // the title and status bars.
        Resize += (_, _) => LayoutSideGrips(pnlTitle, pnlStatus, gripLeft, gripRight);

        // The single dock pass for everything added above runs here.
        ResumeLayout();
    }
    // ── Helpers ──────────────────────────────────────────────
    private Button MakeButton(string text, int x, Color back, int width = 145)
        => new()
        {
            Text      = text,
            Location  = new Point(x, 8),
            Size      = new Size(width, 32),
            BackColor = back,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor    = Cursors.Hand,
            FlatAppearance = { BorderSize = 0 }
        };

    /// <summary>
    /// Uses the same temp-copy routine as any other stored blob, under the OrgLogo key.
    /// </summary>
    private static string GetOrgLogoTempPath() => GetAppBlobTempPath("OrgLogo");

    private static string GetAppBlobTempPath(string key)
    {
        // Returns an empty string when nothing is stored or the blob has no bytes, so callers test
        // for "" rather than null.
        var (blob, fileName) = AuditService.GetAppBlob(key);
        if (blob == null || blob.Length == 0) return "";
        // The copy keeps the stored file's own name in a folder per key, so each call overwrites
        // the previous copy and a save stores the same name again.
        string path = Path.Combine(Path.GetTempPath(), "lordalin_" + key, fileName);
        // Any directory or write failure also yields "". With key OrgLogo, the copy lands at the
        // temp folder's lordalin_OrgLogo subfolder under the stored file name.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, blob); return path; }
        catch { return ""; }
    }

    private Panel MakeEmptyState(
        string        message,
        Color?        foreColor = null,
        Color?        backColor = null,
        Size?         size      = null)
    {
        // Unset colours and size fall back to a muted grey text, the theme background and an 80 ×
        // 80 logo.
        foreColor ??= Color.FromArgb(180, 180, 200);
        backColor ??= ClrBackground;
        size      ??= new Size(80, 80);

            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = backColor.Value };
            var pic = new PictureBox
            {
                SizeMode  = PictureBoxSizeMode.Zoom,
                Size      = size.Value,
                BackColor = Color.Transparent
            };
            // Each call loads its own copy of the embedded logo. If loading fails, the picture
            // stays empty and only the message shows.
            try
            {
                using var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Lordalin.Resources.Lordalin_logo.png");
                if (stream != null) pic.Image = Image.FromStream(stream);
            }
            catch { }
            var lbl = new Label
            {
                Text      = message,
                AutoSize  = false,
                TextAlign = ContentAlignment.TopCenter,
                Font      = new Font("Segoe UI", 12f, FontStyle.Regular),
                ForeColor = foreColor.Value,
                BackColor = Color.Transparent
            };
            pnl.Controls.AddRange(new Control[] { pic, lbl });

            // Center logo + label block on both axes
            void CenterBlock()
            {
                // The block is logo height + 14 px gap + 42 px for text. With the default 80 px
                // logo, blockH = 136, so a 500 px tall panel gives topY = 182 and the label top at
                // 276. A 100 px panel gives (100 − 136) / 2 = −18, clamped to 16.
                var p = pnl;
                int gap    = 14;
                int blockH = size.Value.Height + gap + 42;
                int topY   = Math.Max(16, (p.ClientSize.Height - blockH) / 2);
                pic.Left  = (p.ClientSize.Width - pic.Width)  / 2;
                pic.Top   = topY;
                lbl.Left  = 0;
                // The label spans the full panel width and relies on TopCenter alignment for
                // horizontal centring, while the picture is centred by arithmetic.
                lbl.Width = p.ClientSize.Width;
                lbl.Top   = topY + size.Value.Height + gap;
            }
            pnl.Resize         += (_, _) => CenterBlock();
            // Recentring on VisibleChanged covers a panel that becomes visible without a resize,
            // as when a hidden panel is shown at its final size.
            pnl.VisibleChanged += (_, _) => CenterBlock();
            // Tag lbl so theme switcher can recolour it
            pnl.Tag = lbl;
            return pnl;
    }

    /// <summary>
    /// AutoGenerateColumns is off, so a grid shows only the columns added through AddCol or
    /// AddColFixed. Header colours apply because EnableHeadersVisualStyles is false.
    /// </summary>
    private static DataGridView MakeGrid() => new()
    {
        Dock                     = DockStyle.Fill,
        BackgroundColor          = Color.White,
        BorderStyle              = BorderStyle.None,
        RowHeadersVisible        = false,
        AllowUserToAddRows       = false,
        AllowUserToDeleteRows    = false,
        AutoSizeColumnsMode      = DataGridViewAutoSizeColumnsMode.Fill,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
        ColumnHeadersHeight      = 32,
        ScrollBars               = ScrollBars.Vertical,
        GridColor                = Color.FromArgb(210, 220, 235),
        CellBorderStyle          = DataGridViewCellBorderStyle.SingleHorizontal,
        EnableHeadersVisualStyles = false,
        AutoGenerateColumns      = false,
        RowTemplate              = { Height = 24 },
        DefaultCellStyle         =
        {
            SelectionBackColor = Color.FromArgb(180, 210, 255),
            SelectionForeColor = Color.Black,
            Font               = new Font("Segoe UI", 9f)
        },
        AlternatingRowsDefaultCellStyle =
        {
            BackColor = Color.FromArgb(235, 242, 252)
        },
        ColumnHeadersDefaultCellStyle =
        {
            BackColor = Color.FromArgb(44, 100, 170),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            Padding   = new Padding(4, 0, 0, 0)
        }
    };

    /// <summary>
    /// FillWeight sets the column's share of the width left over in Fill mode. MinimumWidth is
    /// weight / 5 but never below 36, so weight 100 gives 36 and weight 400 gives 80.
    /// </summary>
    private static void AddCol(DataGridView g, string name, string header, int weight)
    {
        var col = new DataGridViewTextBoxColumn
        {
            Name  = name, HeaderText = header,
            FillWeight = weight,
            MinimumWidth = Math.Max(36, weight / 5),
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Automatic,
            Resizable = DataGridViewTriState.True
        };
        col.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        g.Columns.Add(col);
    }

    // Fixed-width column — AutoSize = None so user can still drag-resize freely
    private static void AddColFixed(DataGridView g, string name, string header, int width)
    {
        // AutoSizeMode None exempts this column from the grid's Fill mode, so it keeps its pixel
        // width. Its minimum is a quarter of that width but at least 36: 200 gives 50, while 100
        // gives 36.
        var col = new DataGridViewTextBoxColumn
        {
            Name        = name,
            HeaderText  = header,
            Width       = width,
            MinimumWidth = Math.Max(36, width / 4),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            ReadOnly    = true,
            SortMode    = DataGridViewColumnSortMode.Automatic,
            Resizable   = DataGridViewTriState.True
        };
        // Both column helpers apply the same 4 px horizontal cell padding, and neither column can
        // be edited.
        col.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        g.Columns.Add(col);
    }
}
