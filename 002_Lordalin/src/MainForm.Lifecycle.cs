/*
 * Drives the document-template section of the settings. The operator picks or clears a .docx
 * template, and the path is kept in docTemplateStaged. RefreshDtPreview then updates the file
 * label and a mock cover page from that path. LoadPreview opens the template as a zip package to
 * pull out a logo image and a customer name; when neither is found, the mock shows a painted
 * placeholder and a fixed default name. Add stacks heading and bullet rows into the mock body
 * using the shared my offset, and PositionMock resizes the mock panel to its host on each resize.
 */
namespace Lordalin;

public partial class MainForm :Form
    {
    // Document-template page of the settings (closure AppSettingsSectionScope holds scDocTemplate and docTemplateStaged).
    private sealed partial class AppSettingsSectionScope
    {
        // Mock cover page beside the template picker: logo, customer name, sample sections.
        public PictureBox picMockLogo   = new PictureBox { Size = new Size(140, 60), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        public Label      lblMockCustomer = new Label { AutoSize = true, Text = "Customer Organisation", Font = new Font("Segoe UI", 12f, FontStyle.Bold) };
        public Panel      pnlMockBody   = new Panel { AutoScroll = true };
        public Panel      pnlDtMock     = new Panel { BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        public Label      lblDtFile     = new Label { AutoSize = true };
        // Running y offset of the next row added to pnlMockBody.
        public int        my;

        /// <summary>
        /// Logo (first image in word/media) and customer name (Company, else Title, of the document
        /// properties) of a .docx template; nulls where the package has none or cannot be read.
        /// </summary>
        internal static (Image? logo, string? name) LoadPreview(string path)
        {
            // Both start null, so a failure partway still returns whatever was read before it; for
            // example, a logo read before an unreadable docProps part is kept.
            Image? logo = null; string? name = null;
            try
            {
                using var zip = System.IO.Compression.ZipFile.OpenRead(path);
                // Picks the first image entry under word/media in the archive's entry order,
                // matched by file extension ignoring case; other formats such as .emf are not
                // considered.
                var media = zip.Entries.FirstOrDefault(en => en.FullName.StartsWith("word/media/", StringComparison.OrdinalIgnoreCase)
                    && (en.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || en.Name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                        || en.Name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) || en.Name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                        || en.Name.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)));
                if (media != null)
                {
                    using var ms = new MemoryStream();
                    using (var es = media.Open()) es.CopyTo(ms);
                    ms.Position = 0;
                    // Copying into a new Bitmap detaches the result from the stream and the source
                    // image, both of which are disposed when this block ends, so the returned logo
                    // stays usable.
                    using var img = Image.FromStream(ms);
                    logo = new Bitmap(img);
                }
                // Returns the text of the first element in the named package part whose local name
                // matches, ignoring namespaces; a missing part gives null.
                string? Prop(string entry, string local)
                {
                    var e = zip.GetEntry(entry);
                    if (e == null) return null;
                    using var st = e.Open();
                    var doc = System.Xml.Linq.XDocument.Load(st);
                    return doc.Descendants().FirstOrDefault(x => x.Name.LocalName == local)?.Value;
                }
                name = Prop("docProps/app.xml", "Company");
                // Core properties name the title element in lower case, so the match uses "title".
                if (string.IsNullOrWhiteSpace(name)) name = Prop("docProps/core.xml", "title");
            }
            catch (Exception ex) { Services.AppLogger.Warn("Document template preview: " + ex.Message); }
            return (logo, name);
        }

        internal void PicMockLogo_Paint( object? a, PaintEventArgs e )
        {
            // When a real logo is loaded the control draws it itself; the placeholder text is
            // painted only when no image is set.
            if ( picMockLogo.Image != null ) return;
            e.Graphics.Clear( Color.White );
            using var grey = new SolidBrush( Color.FromArgb( 170, 180, 200 ) );
            using var f = new Font( "Segoe UI", 10f, FontStyle.Bold );
            var sz = e.Graphics.MeasureString( "YOUR LOGO", f );
            // Centres the text in the box: in a 140x60 box, text measuring 90x19 starts at (25,
            // 20.5).
            e.Graphics.DrawString( "YOUR LOGO", f, grey, ( picMockLogo.Width - sz.Width ) / 2, ( picMockLogo.Height - sz.Height ) / 2 );
        }

        /// <summary>
        /// Each call appends one section at my and advances it by 22 for the heading, 6 for the
        /// rule line, 22 per bullet and 10 after, so a section with 3 bullets takes 104 pixels.
        /// </summary>
        internal void Add( string heading, string[] bullets )
        {
            pnlMockBody.Controls.Add( new Label { Text = heading, Location = new Point( 0, my ), AutoSize = true, Font = new Font( "Segoe UI", 10.5f, FontStyle.Bold ), ForeColor = Color.FromArgb( 25, 70, 155 ) } ); my += 22;
            pnlMockBody.Controls.Add( new Panel { Location = new Point( 0, my ), Size = new Size( 360, 1 ), BackColor = Color.FromArgb( 200, 215, 240 ) } ); my += 6;
            foreach ( var b in bullets ) { pnlMockBody.Controls.Add( new Label { Text = "•  " + b, Location = new Point( 10, my ), Size = new Size( 360, 20 ), AutoSize = false, Font = new Font( "Segoe UI", 9f ), ForeColor = Color.FromArgb( 40, 40, 40 ) } ); my += 22; }
            my += 10;
        }

        private void PositionMock()
        {
            // Skip transient zero or negative client sizes (e.g. while restoring from minimize).
            int spW = scDocTemplate.ClientSize.Width, spH = scDocTemplate.ClientSize.Height;
            if ( spW <= 0 || spH <= 0 ) return;
            // Places the mock in the right half, never left of x 500. A 1200x700 client gives left
            // 620, width 560 and height 620; an 800-wide client gives left 500 and the minimum
            // width of 360.
            int panelLeft = Math.Max( 500, spW / 2 + 20 );
            int panelW    = Math.Max( 360, spW - panelLeft - 20 );
            int panelH    = Math.Max( 360, spH - 80 );
            pnlDtMock.Location = new Point( panelLeft, 80 );
            pnlDtMock.Size     = new Size( panelW, panelH );
        }

        private void OnFormMainResizeForDocTemplate( object? a, EventArgs e ) => PositionMock();
        internal void OnScDocTemplateResize( object? a, EventArgs e ) => PositionMock();

        internal void RefreshDtPreview()
        {
            if ( string.IsNullOrEmpty( docTemplateStaged ) )
            {
                lblDtFile.Text = "(no template selected — default Lordalin layout will be used)";
                lblDtFile.ForeColor = Color.Gray;
            }
            else
            {
                lblDtFile.Text = Path.GetFileName( docTemplateStaged );
                lblDtFile.ForeColor = Color.FromArgb( 30, 80, 30 );
            }
            // The image is detached from the control before it is disposed, so the control never
            // paints a disposed image.
            var oldImg = picMockLogo.Image;
            picMockLogo.Image = null;
            oldImg?.Dispose();
            // If the staged file no longer exists, the label still shows its name, but the mock
            // shows the default customer name and no logo.
            if ( !string.IsNullOrEmpty( docTemplateStaged ) && File.Exists( docTemplateStaged ) )
            {
                var (logo, name) = LoadPreview( docTemplateStaged );
                if ( logo is not null ) picMockLogo.Image = logo;
                lblMockCustomer.Text = !string.IsNullOrWhiteSpace( name )
                    ? name
                    : "Customer Organisation";
            }
            else
                lblMockCustomer.Text = "Customer Organisation";
            // Forces a repaint so PicMockLogo_Paint can draw the placeholder when no logo was
            // found.
            picMockLogo.Invalidate();
        }

        internal void BtnDtBrowse_Click( object? a, EventArgs e )
        {
            using var ofd = new OpenFileDialog
            {
                Title = "Select Client Document Template",
                Filter = "Word Documents (*.docx)|*.docx",
                CheckFileExists = true
            };
            // Opens the dialog in the current template's folder when that file still exists.
            if ( !string.IsNullOrEmpty( docTemplateStaged ) && File.Exists( docTemplateStaged ) )
                ofd.InitialDirectory = Path.GetDirectoryName( docTemplateStaged );
            // Only an OK result changes the staged path; cancelling keeps the previous choice.
            if ( ofd.ShowDialog(gjy.gcc.fzg) == DialogResult.OK )
            {
                docTemplateStaged = ofd.FileName;
                RefreshDtPreview();
            }
        }

        internal void BtnDtClear_Click( object? a, EventArgs e )
        {
            // An empty path is what RefreshDtPreview treats as no template selected.
            docTemplateStaged = "";
            RefreshDtPreview();
        }
    }
    }
