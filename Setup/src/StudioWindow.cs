/*
 * Runs a five-page setup wizard in one window. ShowPage rebuilds the content area for the current
 * page index, and Next, the Back button and Escape move between pages. Choices held in fields
 * (license decision, folder, shortcut flags) outlive each rebuild, so returning to a page restores
 * them. On the options page Next validates the folder, then runs SetupEngine.Install on a worker
 * thread, with progress marshalled back to SetProgress on the UI thread. Preview mode skips
 * validation and installation and steps the bar on a timer instead.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class StudioWindow : Form {
    /// <summary>
    /// Static readonly fields are evaluated once per process, so these four colours keep the
    /// contrast mode in effect at first use; other spots query SystemInformation.HighContrast again
    /// at paint time.
    /// </summary>
    static readonly Color Ink = SystemInformation.HighContrast ? SystemColors.ControlText : Color.FromArgb(30, 32, 41);
    static readonly Color Muted = SystemInformation.HighContrast ? Ink : Color.FromArgb(94, 105, 124);
    static readonly Color Accent = SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(200, 49, 50);
    static readonly Color Divider = SystemInformation.HighContrast ? Ink : Color.FromArgb(228, 230, 235);
    /// <summary>
    /// Indices 0–4 are the page numbers used by ShowPage, Next and the rail; ShowPage's accessible
    /// name hard-codes a total of 5, so the count and that text must agree.
    /// </summary>
    static readonly string[] Steps = new[] { "Willkommen", "Bedingungen", "Optionen", "Installation", "Abschluss" };

    /// <summary>
    /// Factor from 96-dpi design units to pixels, fixed in the constructor; Px, Typeface and
    /// PaintRail's ScaleTransform all depend on it.
    /// </summary>
    readonly float scale;
    readonly Panel content = new Panel();
    readonly StudioButton next;
    readonly StudioButton back;
    readonly Panel rail = new Panel();
    readonly Label progressLabel = new Label();
    readonly Panel bar = new Panel();
    readonly Panel fill = new Panel();
    readonly MotionCanvas illustration = new MotionCanvas();
    readonly bool preview;
    /// <summary>
    /// busy is true only while the install or preview run is in progress and blocks closing and
    /// Escape; failure, once set, switches the finish page to the error layout and the button text
    /// to "Schließen".
    /// </summary>
    bool busy, failure;
    /// <summary>
    /// Null until a radio button is chosen: true means accepted, false rejected; it survives
    /// leaving page 1 so the choice is restored on return.
    /// </summary>
    bool? licenseDecision;
    /// <summary>
    /// progress is kept so a resize of the bar can recompute the fill width.
    /// </summary>
    int page, progress;
    /// <summary>
    /// destination mirrors the folder text box and is replaced by the validated path;
    /// installedFolder is what Install returned and is used only for the launch after setup.
    /// </summary>
    string destination, installedFolder;
    bool desktopShortcut, startMenuShortcut, launchAfterSetup;

    /// <summary>
    /// Rounds with Math.Round's default to-even rule, e.g. at scale 1.25 Px(34) is 42.5, which
    /// rounds to 42.
    /// </summary>
    int Px(int units) { return (int)Math.Round(units * scale); }
    /// <summary>
    /// Points become pixels at 96 dpi (×96/72) and are then scaled; 10.5 pt at scale 1 gives 14 px.
    /// Each call creates a new Font.
    /// </summary>
    Font Typeface(float points, bool strong) { return new Font(strong ? "Segoe UI Semibold" : "Segoe UI", points * scale * 96 / 72, GraphicsUnit.Pixel); }

    internal StudioWindow(bool preview) {
        this.preview = preview;
        Text = preview ? "Installationsvorschau" : "Installation";
        // In preview the desktop shortcut starts off and the Start menu entry on, whatever
        // SetupEngine suggests.
        destination = preview ? SetupEngine.Target : SetupEngine.SuggestedTarget;
        desktopShortcut = !preview && SetupEngine.SuggestedShortcut("DesktopShortcut", false);
        startMenuShortcut = preview || SetupEngine.SuggestedShortcut("StartMenuShortcut", true);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        // Automatic scaling is off because every size is scaled by hand through Px and scale.
        AutoScaleMode = AutoScaleMode.None;
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) {
            // scale is the smallest of the monitor dpi ratio and the ratios that fit the 940×568
            // minimum design into the working area with margins. Example: a 1366×728 work area at
            // 144 dpi with a 23-pixel caption gives min(1.5, 1318/940≈1.40, 665/568≈1.17) = 1.17.
            scale = Math.Min(g.DpiX / 96f, Math.Min((area.Width - 48) / 940f, (area.Height - SystemInformation.CaptionHeight - 40) / 568f));
        }
        // Prefers 1032×632 units but is capped to the working area; the minimum size below always
        // fits because scale was chosen for it.
        ClientSize = new Size(Math.Min(Px(1032), area.Width - 48), Math.Min(Px(632), area.Height - SystemInformation.CaptionHeight - 40));
        MinimumSize = SizeFromClientSize(new Size(Px(940), Px(568)));
        Font = Typeface(10.5F, false);
        BackColor = SystemInformation.HighContrast ? SystemColors.Control : Color.FromArgb(255, 255, 255);
        ForeColor = Ink;
        MaximizeBox = false;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(Px(34), Px(30), Px(34), 0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(83)));
        Controls.Add(layout);

        rail.Dock = DockStyle.Left; rail.Width = Px(224); rail.BackColor = SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(245, 246, 249);
        var emblem = new PictureBox { Size = new Size(Px(45), Px(45)), Location = new Point(Px(22), Px(24)), SizeMode = PictureBoxSizeMode.Zoom };
        // The decoded image is copied into a new Bitmap so the resource stream can be closed,
        // since an Image from a stream needs that stream for its lifetime; the copy is disposed in
        // FormClosed.
        using (Stream image = Assembly.GetExecutingAssembly().GetManifestResourceStream("Logo.png")) {
            using (Image copy = Image.FromStream(image)) emblem.Image = new Bitmap(copy);
        }
        rail.Controls.Add(emblem);
        rail.Controls.Add(new Label { Text = "YMPDF", Font = Typeface(17, true), TextAlign = ContentAlignment.MiddleLeft, Size = new Size(Px(139), Px(46)), Location = new Point(Px(75), Px(24)) });
        rail.Paint += PaintRail;
        // layout was added first and rail second; docking is resolved from the last-added control,
        // so the rail takes the left edge and layout fills the rest.
        Controls.Add(rail);

        content.Dock = DockStyle.Fill;
        content.Margin = Padding.Empty;
        layout.Controls.Add(content, 0, 0);
        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px(155)));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px(145)));
        next = new StudioButton(true, scale); back = new StudioButton(false, scale);
        back.Margin = new Padding(0, 0, Px(10), 0); next.Margin = Padding.Empty;
        footer.Controls.Add(new Label { Text = "Windows x64   ·   PelroVia", Padding = new Padding(0, 1, 0, 0), BackColor = Color.Transparent, Dock = DockStyle.Fill, ForeColor = Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Typeface(9.5F, false), Margin = Padding.Empty }, 0, 0);
        footer.Controls.Add(back, 1, 0); footer.Controls.Add(next, 2, 0);
        // Draws the one-pixel divider along the footer's top edge.
        footer.Paint += delegate(object sender, PaintEventArgs e) { using (Pen divider = new Pen(Divider)) e.Graphics.DrawLine(divider, 0, 0, footer.ClientSize.Width, 0); };
        layout.Controls.Add(footer, 0, 1);
        next.Click += delegate { Next(); };
        // Keeps the fill proportional when the bar is resized, using the stored percentage.
        bar.SizeChanged += delegate { SetProgress(progress); };
        // Back steps back from pages 1 and 2. It is visible only on pages 0–2, so the Close branch
        // is reached only from page 0, where it reads "Abbrechen".
        back.Click += delegate { if (page == 1 || page == 2) ShowPage(page - 1); else Close(); };
        // Blocks every close request, including the title-bar button, while the install or preview
        // is running.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        // The illustration moves between pages and is detached before ShowPage disposes page
        // controls, so it is disposed only here.
        FormClosed += delegate { illustration.Dispose(); emblem.Image.Dispose(); };
        AcceptButton = next;
        ShowPage(0);
    }

     /// <summary>
     /// After ScaleTransform all coordinates and the pixel-sized fonts are in design units. Each
     /// step row is 53 units apart from 142, e.g. step index 2 has top 248 and its circle at y 259.
     /// </summary>
     void PaintRail(object sender, PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.ScaleTransform(scale, scale);
        using (Font regular = new Font("Segoe UI", 14, GraphicsUnit.Pixel), strong = new Font("Segoe UI Semibold", 14, GraphicsUnit.Pixel), caption = new Font("Segoe UI Semibold", 11, GraphicsUnit.Pixel))
        using (SolidBrush ink = new SolidBrush(Ink)) using (SolidBrush muted = new SolidBrush(Muted)) using (SolidBrush accent = new SolidBrush(Accent)) using (SolidBrush selected = new SolidBrush(SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(252, 228, 227))) using (SolidBrush textOnAccent = new SolidBrush(SystemInformation.HighContrast ? SystemColors.HighlightText : Color.White))
        using (Pen line = new Pen(Divider, 1.3F)) using (Pen check = new Pen(textOnAccent, 2)) using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
            g.DrawString("EINRICHTUNG", caption, muted, 26, 111);
            for (int i = 0; i < Steps.Length; i++) {
                float top = 142 + i * 53; bool active = i == page; bool complete = i < page;
                if (active) MotionCanvas.Tile(g, selected, new RectangleF(13, top, 197, 44), 10);
                // Completed and active steps get a filled circle, future steps an outline;
                // completed ones show a check mark instead of their number.
                if (complete || active) g.FillEllipse(accent, 26, top + 11, 22, 22); else g.DrawEllipse(line, 26, top + 11, 22, 22);
                if (complete) g.DrawLines(check, new[] { new PointF(32, top + 22), new PointF(36, top + 26), new PointF(42, top + 18) });
                else g.DrawString((i + 1).ToString(), caption, active ? textOnAccent : muted, new RectangleF(26, top + 11, 22, 22), center);
                g.DrawString(Steps[i], active ? strong : regular, active ? (SystemInformation.HighContrast ? textOnAccent : accent) : (complete ? ink : muted), 59, top + 12);
            }
            // The decorative bands are skipped entirely in high contrast.
            if (SystemInformation.HighContrast) return;
            // rail.Height is in pixels, so dividing by scale gives design units; the bands start
            // 140 units above the rail's bottom.
            g.TranslateTransform(0, rail.Height / scale - 140);
            float[,] points = { { 13, 11, 112, 59 }, { 66, 101, 12, 36 }, { 91, 134, 41, 33 }, { 136, 143, 106, 32 }, { 109, 59, 120, 98 }, { 53, 122, 158, 92 }, { 65, 167, 128, 123 } };
            int[] from = { 0xDCE2EF, 0xF9E4DF, 0xFFCAB6, 0xF85349, 0xBD0429, 0xFF9274, 0xEC3440 };
            int[] to = { 0xF5F6F9, 0xF7B1A2, 0xFF573F, 0xA7153C, 0xFFB9A2, 0xBF0820, 0xFF7253 };
            // Each band is a Bezier across its top from one row of points, closed down to y 155,
            // and filled with a gradient whose direction alternates by index. The colours are made
            // opaque by OR-ing in a full alpha byte, and later bands paint over earlier ones.
            for (int i = 0; i < from.Length; i++) using (GraphicsPath body = new GraphicsPath()) using (LinearGradientBrush wash = new LinearGradientBrush(new RectangleF(0, 0, 225, 151), Color.FromArgb(unchecked((int)0xFF000000) | from[i]), Color.FromArgb(unchecked((int)0xFF000000) | to[i]), i % 2 == 0 ? 21F : -37F)) { body.AddBezier(-2, points[i, 0], 70, points[i, 1], 144, points[i, 2], 229, points[i, 3]); body.AddLine(229, 155, -2, 155); body.CloseFigure(); g.FillPath(wash, body); }
        }
    }

    protected override bool ProcessDialogKey(Keys keyData) {
        // Escape does what Back does on pages 0–2 and closes on page 4 without the launch step;
        // while busy it falls through to the base handling.
        if (keyData == Keys.Escape && !busy) { if (page == 1 || page == 2) ShowPage(page - 1); else Close(); return true; }
        return base.ProcessDialogKey(keyData);
    }

    Label TextLine(string text, int size, bool title) {
        // UseMnemonic is off so an ampersand, for example in a folder path, is shown literally;
        // titles use Ink with a 6-unit gap, other lines Muted with 16.
        return new Label { Text = text, AutoSize = true, UseMnemonic = false, Dock = DockStyle.Top, Font = Typeface(size, title), ForeColor = title ? Ink : Muted, Margin = new Padding(0, 0, 0, Px(title ? 6 : 16)) };
    }

    /// <summary>
    /// error is shown only on the finish page when failure is set.
    /// </summary>
    void ShowPage(int index, string error = null) {
        // The shared controls are detached first so disposing the old page leaves them alive.
        // Disposing a control removes it from its parent, which is why the loop keeps taking index
        // 0.
        content.SuspendLayout(); this.page = index; illustration.Parent = null; bar.Parent = null; progressLabel.Parent = null;
        while (content.Controls.Count != 0) content.Controls[0].Dispose();
        rail.AccessibleName = Steps[this.page] + " · " + (this.page + 1) + " von 5"; rail.Invalidate();
        back.Visible = index < 3; back.Text = index == 0 ? "Abbrechen" : "Zurück";
        // On the license page Next stays disabled until a decision exists; on page 3 both buttons
        // are hidden while the run is in progress.
        next.Visible = index != 3; next.Enabled = index != 1 || licenseDecision.HasValue;
        next.Text = index < 2 ? "Weiter" : index == 2 ? (preview ? "Vorschau" : "Installieren") : failure ? "Schließen" : "Fertigstellen";
        // Rows are title, subtitle, a stretching body and an auto-sized bottom row for choices,
        // status or the launch check box.
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(0, Px(10), 0, Px(18)) };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize)); page.RowStyles.Add(new RowStyle(SizeType.AutoSize)); page.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.Controls.Add(page);

        if (index == 0) {
            page.Controls.Add(TextLine("Willkommen", 26, true), 0, 0);
            page.Controls.Add(TextLine("Ordnen Sie Lohnunterlagen, schützen Sie PDFs und bereiten Sie E-Mail-Entwürfe vor.", 11, false), 0, 1);
            page.Controls.Add(illustration, 0, 2);
        } else if (index == 1) {
            page.Controls.Add(TextLine("Nutzungsbedingungen", 26, true), 0, 0);
            page.Controls.Add(TextLine("Lesen Sie die Vereinbarung und wählen Sie unten eine Option.", 11, false), 0, 1);
            var card = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(1), BackColor = Divider };
            var inner = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Px(4), Px(10), Px(4), Px(6)), BackColor = SystemColors.Window };
            var text = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical, BackColor = SystemColors.Window, AccessibleName = "Vollständige Nutzungsbedingungen" };
            using (Stream rtf = Assembly.GetExecutingAssembly().GetManifestResourceStream("License.rtf")) text.LoadFile(rtf, RichTextBoxStreamType.RichText);
            inner.Controls.Add(text); card.Controls.Add(inner); page.Controls.Add(card, 0, 2);
            var choices = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, Px(10), 0, 0) };
            var agree = new RadioButton { Text = "Ich akzeptiere die Nutzungsbedingungen.", AutoSize = true, Checked = licenseDecision == true };
            var reject = new RadioButton { Text = "Ich lehne die Nutzungsbedingungen ab.", AutoSize = true, Checked = licenseDecision == false };
            // Each radio raises CheckedChanged both when checked and when unchecked; only the one
            // becoming checked records the decision.
            agree.CheckedChanged += delegate { if (agree.Checked) SetLicenseDecision(true); }; reject.CheckedChanged += delegate { if (reject.Checked) SetLicenseDecision(false); };
            choices.Controls.Add(agree); choices.Controls.Add(reject); page.Controls.Add(choices, 0, 3);
            // Checked was set in the initializers before the handlers were attached, so no event
            // fired; this call restores the enabled Next button and its "Beenden" text after a
            // rejection.
            if (licenseDecision.HasValue) SetLicenseDecision(licenseDecision.Value);
        } else if (index == 2) {
            page.Controls.Add(TextLine("Installationsoptionen", 26, true), 0, 0);
            page.Controls.Add(TextLine("Die Installation und die gewählten Verknüpfungen gelten für alle Benutzer dieses Computers.", 11, false), 0, 1);
            var options = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Margin = Padding.Empty, Padding = new Padding(0, Px(10), 0, 0) };
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px(145)));
            for (int i = 0; i < 6; i++) options.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            options.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); page.Controls.Add(options, 0, 2);
            var folderLabel = TextLine("Programmordner", 12, true); options.Controls.Add(folderLabel, 0, 0); options.SetColumnSpan(folderLabel, 2);
            var path = new TextBox { Dock = DockStyle.Fill, Text = destination, BorderStyle = BorderStyle.None, AccessibleName = "Programmordner", Margin = Padding.Empty };
            var field = new Panel { Dock = DockStyle.Fill, BackColor = SystemColors.Window, Height = Px(40), Margin = new Padding(0, Px(2), Px(12), Px(2)), Padding = new Padding(Px(12), Px(10), Px(12), 0) };
            // destination follows every keystroke. The border is repainted on focus changes,
            // thicker in the accent colour while focused, and drawn inset so it stays inside the
            // panel.
            field.Controls.Add(path); field.Paint += delegate(object sender, PaintEventArgs e) { using (Pen border = new Pen(path.Focused ? Accent : (SystemInformation.HighContrast ? Ink : Color.FromArgb(190, 186, 194)), path.Focused ? Px(2) : 1)) { border.Alignment = PenAlignment.Inset; e.Graphics.DrawRectangle(border, 0, 0, field.Width - 1, field.Height - 1); } }; path.GotFocus += delegate { field.Invalidate(); }; path.LostFocus += delegate { field.Invalidate(); }; path.TextChanged += delegate { destination = path.Text; }; options.Controls.Add(field, 0, 1);
            var browse = new StudioButton(false, scale) { Text = "Durchsuchen …", Margin = Padding.Empty }; browse.Click += delegate {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Programmordner auswählen. Neue Pfade können Sie direkt im Setup eingeben.", ShowNewFolderButton = false }) {
                    // Only an existing folder can be preselected; new folders must be typed, since
                    // the dialog offers no "new folder" button.
                    if (Directory.Exists(destination)) dialog.SelectedPath = destination;
                    if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
                }
            }; options.Controls.Add(browse, 1, 1);
            var pathHint = TextLine("Für einen neuen Ordner geben Sie den vollständigen Pfad ein. Er wird erst bei der Installation angelegt.", 10, false); pathHint.Margin = new Padding(0, Px(6), 0, Px(24)); options.Controls.Add(pathHint, 0, 2); options.SetColumnSpan(pathHint, 2);
            var shortcuts = TextLine("Verknüpfungen", 12, true); options.Controls.Add(shortcuts, 0, 3); options.SetColumnSpan(shortcuts, 2);
            var start = new CheckBox { Text = "Eintrag im Startmenü", AutoSize = true, Checked = startMenuShortcut }; start.CheckedChanged += delegate { startMenuShortcut = start.Checked; }; options.Controls.Add(start, 0, 4);
            var desktop = new CheckBox { Text = "Verknüpfung auf dem Desktop", AutoSize = true, Checked = desktopShortcut }; desktop.CheckedChanged += delegate { desktopShortcut = desktop.Checked; }; options.Controls.Add(desktop, 0, 5);
        } else if (index == 3) {
            page.Controls.Add(TextLine("Installation läuft", 26, true), 0, 0);
            page.Controls.Add(TextLine("Die App und die lokalen Modelle zur Dokumenterkennung werden eingerichtet.", 11, false), 0, 1); page.Controls.Add(illustration, 0, 2);
            var status = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = new Padding(0, Px(12), 0, 0) };
            // The bar and its fill are reused across runs; the Parent check adds the fill only
            // once, and SetProgress(0) resets both the width and the label.
            progressLabel.AutoSize = true; progressLabel.ForeColor = Ink; bar.Dock = DockStyle.Top; bar.Height = Px(7); bar.Margin = new Padding(0, Px(7), 0, 0); bar.BackColor = Divider; fill.BackColor = Accent; fill.Dock = DockStyle.Left; if (fill.Parent == null) bar.Controls.Add(fill); bar.AccessibleName = "Installationsfortschritt"; status.Controls.Add(progressLabel, 0, 0); status.Controls.Add(bar, 0, 1); page.Controls.Add(status, 0, 3); SetProgress(0);
        } else {
            page.Controls.Add(TextLine(failure ? "Installation unterbrochen" : "Einrichtung abgeschlossen", 26, true), 0, 0);
            if (!failure) {
                // Fixed height with ellipsis keeps a long folder path on one line.
                var success = TextLine("Programmordner  ·  " + destination, 11, false); success.AutoSize = false; success.AutoEllipsis = true; success.Height = Px(24); page.Controls.Add(success, 0, 1); page.Controls.Add(illustration, 0, 2);
                var launch = new CheckBox { Text = "YMPDF jetzt starten", Checked = launchAfterSetup, AutoSize = true, Margin = new Padding(0, Px(14), 0, 0) }; launch.CheckedChanged += delegate { launchAfterSetup = launch.Checked; }; page.Controls.Add(launch, 0, 3);
            } else {
                page.Controls.Add(TextLine("Beheben Sie das Problem und starten Sie das Setup erneut.", 11, false), 0, 1);
                page.Controls.Add(new TextBox { Text = error, ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical, BackColor = BackColor, ForeColor = Ink, AccessibleName = "Fehler bei der Installation" }, 0, 2);
            }
        }
        // Set after layout resumes: the illustration shows its completed state only on the finish
        // page and animates on pages 0, 3 and 4.
        content.ResumeLayout(true); illustration.Completed = index == 4; illustration.Animate = index == 0 || index == 3 || index == 4;
        // Focus goes to Next when usable, so a still-disabled Next on the license page sends focus
        // to Back.
        if (next.Visible && next.Enabled) next.Select(); else if (back.Visible) back.Select();
    }

    /// <summary>
    /// Makes Next usable and names its action; Next then either proceeds to the options page or
    /// closes.
    /// </summary>
    void SetLicenseDecision(bool accepted) {
        licenseDecision = accepted;
        next.Enabled = true;
        next.Text = accepted ? "Weiter" : "Beenden";
    }

    void SetProgress(int percent) {
        // Fill width is the bar's client width times the percentage, e.g. a 500-pixel bar at 37 %
        // gives 185 pixels. The label switches to the finishing text from 96 %.
        progress = percent; fill.Width = (int)Math.Round(bar.ClientSize.Width * percent / 100.0); progressLabel.Text = (preview ? "Designvorschau" : percent < 96 ? "Programmdateien entpacken" : "Einrichtung abschließen") + "  ·  " + percent + " %";
    }

    /// <summary>
    /// Routes the primary button by page: advance, follow the license decision, validate and
    /// install, or finish.
    /// </summary>
    async void Next() {
        if (page == 4) {
            // If the launch throws, a notice is shown and the return keeps the window open on the
            // finish page.
            if (launchAfterSetup && !preview && !failure) {
                try { SetupEngine.LaunchForDesktopUser(installedFolder); } catch (Exception) { StudioNotice.Display(this, "Start nicht möglich", "Öffnen Sie YMPDF im gewählten Programmordner.", false); return; }
            }
            Close();
        }
        else if (page == 0) ShowPage(1);
        else if (page == 1) { if (licenseDecision == true) ShowPage(2); else if (licenseDecision == false) Close(); }
        else if (page == 2) {
            if (!preview) {
                // On success destination becomes the path ValidateTarget returns; on failure its
                // message is shown and the wizard stays on the options page.
                try { destination = SetupEngine.ValidateTarget(destination); }
                catch (Exception ex) { StudioNotice.Display(this, "Programmordner prüfen", ex.Message, false); return; }
            }
            // busy is set after page 3 is shown, whose layout already hides both buttons.
            ShowPage(3); busy = true;
            try {
                // Preview steps 0 to 100 by 5 with a 370 ms pause after each of the 21 steps,
                // about 7.8 seconds in all.
                if (preview) { for (int value = 0; value <= 100; value += 5) { SetProgress(value); await Task.Delay(370); } }
                else { int previous = -1; installedFolder = await Task.Run(delegate { return SetupEngine.Install(destination, startMenuShortcut, desktopShortcut, delegate(int percent) { if (previous != percent) { previous = percent; BeginInvoke(new Action(delegate { SetProgress(percent); })); } }); }); }
                // busy is cleared before the finish page so the window can close. Any exception
                // from the run sets failure and passes its message to the error page.
                busy = false; ShowPage(4);
            } catch (Exception ex) { busy = false; failure = true; ShowPage(4, ex.Message); }
        }
    }
}
