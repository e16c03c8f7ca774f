/*
 * Builds, in code, the draft-creation popup, the recipient-correction popup, a folder picker, the
 * template presets popup and the mailbox-and-templates view. Shared factory helpers (T, G, Add,
 * Box, Click, ActionBtn) create the WPF elements, with colors chosen by the night flag. User
 * actions go to the bridge, either as Ask requests or as a job started with Start. Drafts lists
 * the rows of the last jobReport. Template edits set dirty and restart the autosave timer.
 * SaveTemplate sends all templates and clears dirty on success, and CanLeave and SaveBeforeExit
 * use that result to decide whether leaving is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Markup;
using Microsoft.Win32;
using System.Windows.Interop;

namespace Ixterel.App
{
    internal partial class Studio : Window
    {
        /// <summary>
        /// Each call re-reads the periods, the settings and jobReport, so calling it again after a
        /// recipient is saved rebuilds the whole popup from current state.
        /// </summary>
        private void Drafts()
        {
            var periods = Data.Rows(exported, "draftPeriods");
            // Without periods no popup opens, so periods[periodIndex] below is never read from an
            // empty array.
            if (periods.Length == 0) { Warn("Keine Abrechnungsmonate verfügbar."); return; }
            // periodIndex survives between openings. If the list shrank (for example, index 4 with
            // only 3 periods now), it falls back to the first period so the index stays in range.
            if (periodIndex >= periods.Length) periodIndex = 0;
            StackPanel body = V(Labeled("Abrechnungsmonat", Select(periods.Select(p => Data.S(p, "label")).ToArray(), periodIndex, i => periodIndex = i)));
            Dictionary<string, object> config = Data.Obj(settings, "config");
            // The box is always created because the create action reads its text. It is only added
            // to the popup under the condition below; otherwise its text stays empty and no
            // setSession request is sent.
            Secret pw = Password("IMAP-Passwort", "");
            if (Data.S(config, "provider") == "imap" || Data.S(config, "provider") == "bluemail")
            {
                // The field is asked for only with password authentication, and only when settings
                // report neither a session password nor a stored IMAP password.
                if (Data.S(config, "imapAuth") == "password" && !Data.Yes(settings, "hasSessionPassword") && !Data.Yes(settings, "hasImapPassword")) Add(body, Labeled("IMAP-Passwort", pw.field), 0, 0, 1);
            }
            Add(body, Check("Separaten Entwurf mit Passwort erstellen", includePassword, v => includePassword = v), 0, 0, 1);
            Add(body, Gap(Note("Beide Entwürfe liegen im selben Postfach. Übermitteln Sie Passwörter möglichst über einen anderen Kanal. Prüfen Sie Empfänger und Anhänge vor dem Versand."), 0, 12, 0, 12), 0, 0, 1);
            // The create button sends a typed password as the session password first, then starts
            // the draft run (PeriodAction, StartDrafts) for the selected period and the checkbox
            // value. periods[periodIndex] is read when the run starts, so the latest selection is used.
            Add(body, Pair(ActionBtn("Postfach einrichten", () => { Dismiss(); Go(3); Configure(null, "", null); }), ActionBtn("Entwürfe erstellen", () => { if (pw.Value.Length > 0) bridge.Ask("setSession", new { imapPassword = pw.Value }); Dismiss(); new PeriodAction { periods = periods, secret = pw, owner = this }.Start(); }, "mail", true)), 0, 0, 1);
            // With no report yet, the "Letzter Durchlauf" section is left out entirely.
            if (jobReport != null)
            {
                Add(body, Gap(T("Letzter Durchlauf", 16, null, 600), 0, 18, 0, 10), 0, 0, 1);
                foreach (var r in Data.Rows(jobReport, "rows"))
                {
                    // The name fills column 0, and the status or button sizes to its content in
                    // column 1.
                    var row = G("* Auto");
                    Add(row, T(Data.S(r, "name"), 14, null, 600));
                    string s = Data.S(r, "status");
                    // Rows with status "missing" get a button instead of status text. Each button
                    // keeps its own row r, because C# creates a fresh foreach variable per
                    // iteration.
                    if (s == "missing") Add(row, ActionBtn("Adresse ergänzen", () => { Dismiss(); CorrectRecipient(r); }), 1);
                    else Add(row, T(s == "existing" ? "Bereits vorhanden" : s == "created" ? Data.N(r, "createdCount") + " erstellt" : "Prüfen", 14, s == "error" ? amber : green), 1);
                    Add(body, Gap(row, 0, 9, 0, 9));
                    // An error message, when present, is shown under its row in amber before the
                    // separator.
                    if (Data.S(r, "error") != "") Add(body, Note(Data.S(r, "error"), amber));
                    Add(body, Rule());
                }
            }
            Popup("E-Mail-Entwürfe", body, 610);
        }
        /// <summary>
        /// Lets the user enter or pick an e-mail address for the person in a report row and send it
        /// to the bridge, optionally stored in the address book.
        /// </summary>
        private void CorrectRecipient(Dictionary<string, object> r)
        {
            // lang stays empty until chosen; an empty value is sent as "DE".
            var input = Input("", null, 39); string lang = "";
            CheckBox keep = Check("Im Adressbuch speichern", false);
            var body = V(Labeled("E-Mail-Adresse", input), Labeled("Sprache", Language("", v => lang = v)), keep);
            // A suggestion button overwrites the address. It changes the language only when the
            // suggestion carries one, so an earlier choice is kept otherwise.
            foreach (var s in Data.Rows(r, "suggestions")) Add(body, Gap(ActionBtn(Full(s) + "  " + Data.S(s, "email"), () => { input.Text = Data.S(s, "email"); if (Data.S(s, "language") != "") lang = Data.S(s, "language"); }), 0, 10), 0, 0, 1);
            // The address is trimmed before SaveCorrection sends it with the run's result; it
            // rebuilds the draft popup afterwards.
            Add(body, Gap(ActionBtn("Übernehmen", () => { input.Text = input.Text.Trim(); Dismiss(); Run(() => SaveCorrection(r, input, lang == "" ? "DE" : lang, keep)); }, "check", true), 0, 17), 0, 0, 1);
            Popup(Data.S(r, "name"), body, 540);
        }
        /// <summary>
        /// Returns the chosen folder path, or null on cancel. A COMException from creating or
        /// showing the COM dialog switches to the Windows Forms FolderBrowserDialog.
        /// </summary>
        private string Folder(string title = "Zielordner auswählen")
        {
            // These flags are OR-ed onto the options read from the dialog, so its existing options
            // are kept.
            const uint pickFolders = 0x20, forceFilesystem = 0x40, pathMustExist = 0x800, dontAddToRecent = 0x2000000;
            IFileDialog dialog = null; IShellItem item = null;
            try
            {
                try
                {
                    dialog = (IFileDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("dc1c5a9c-e88a-4dde-a5a1-60f82a20aef7"))); dialog.GetOptions(out uint options); dialog.SetOptions(options | pickFolders | forceFilesystem | pathMustExist | dontAddToRecent); dialog.SetTitle(title); dialog.SetOkButtonLabel("Hier speichern");
                    // This HRESULT returns null without an exception. Other failure codes are
                    // raised by ThrowExceptionForHR, and those surfacing as COMException reach the
                    // fallback below; success codes pass through.
                    int hr = dialog.Show(new WindowInteropHelper(this).Handle); if (hr == unchecked((int)0x800704C7)) return null; Marshal.ThrowExceptionForHR(hr);
                    dialog.GetResult(out item); item.GetDisplayName(0x80058000, out string path); return path;
                }
                catch (COMException)
                {
                    // The fallback also returns null unless the user confirms with OK.
                    using (var picker = new System.Windows.Forms.FolderBrowserDialog { Description = title })
                        return picker.ShowDialog() == System.Windows.Forms.DialogResult.OK ? picker.SelectedPath : null;
                }
            }
            finally
            {
                // finally also runs after the returns inside try and catch, so the COM references
                // are released on every path, including cancel and the fallback.
                if (item != null) Marshal.ReleaseComObject(item);
                if (dialog != null) Marshal.ReleaseComObject(dialog);
            }
        }
        /// <summary>
        /// The palette is re-read on every access, so elements built after night changes get the
        /// other colors. Elements already built keep the brush they were given.
        /// </summary>
        private string ink { get { return night ? "#F4F4F9" : "#1E222D"; } }
        private string muted { get { return night ? "#AEB4C3" : "#657081"; } }
        private string line { get { return night ? "#393C45" : "#E4E6EB"; } }
        private string white { get { return night ? "#1E2027" : "#FFFFFF"; } }
        private string fog { get { return night ? "#272A33" : "#F5F6F9"; } }
        private string hover { get { return night ? "#343742" : "#ECEEF3"; } }
        private string red { get { return night ? "#FF938D" : "#CA3030"; } }
        private string redSoft { get { return night ? "#422B34" : "#FFF2F0"; } }
        private string green { get { return night ? "#69D7AF" : "#117757"; } }
        private string amber { get { return night ? "#F8BF72" : "#A35D11"; } }
        /// <summary>
        /// Accepts hex codes and named colors; Click passes "Transparent" through this path.
        /// </summary>
        private static System.Windows.Media.Color C(string code) { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(code); }
        /// <summary>
        /// A frozen brush is immutable, and WPF can share it without change tracking.
        /// </summary>
        private static SolidColorBrush B(string code) { var b = new SolidColorBrush(C(code)); b.Freeze(); return b; }
        private static Thickness Pad(double x, double y) { return new Thickness(x, y, x, y); }
        /// <summary>
        /// Returns the element itself so margins can be set inline inside nested builder calls.
        /// </summary>
        private static T Gap<T>(T el, double l = 0, double t = 0, double r = 0, double b = 0) where T : FrameworkElement { el.Margin = new Thickness(l, t, r, b); return el; }
        private static T Align<T>(T el, HorizontalAlignment h = HorizontalAlignment.Center, VerticalAlignment v = VerticalAlignment.Center) where T : FrameworkElement { el.HorizontalAlignment = h; el.VerticalAlignment = v; return el; }
        private TextBlock T(string s, double size = 14, string color = null, int weight = 400) { return new TextBlock { Text = s, FontSize = size, FontWeight = FontWeight.FromOpenTypeWeight(weight), Foreground = B(color ?? ink), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }; }
        /// <summary>
        /// Columns and rows come from space-separated GridLength strings. For example, "Auto *
        /// Auto" gives two content-sized columns around one that takes the remaining width.
        /// </summary>
        private static Grid G(string cols = "*", string rows = "*") { var g = new Grid(); var conv = new GridLengthConverter(); foreach (var c in cols.Split(' ')) g.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)conv.ConvertFromInvariantString(c) }); foreach (var rr in rows.Split(' ')) g.RowDefinitions.Add(new RowDefinition { Height = (GridLength)conv.ConvertFromInvariantString(rr) }); return g; }
        /// <summary>
        /// Grid positions are set even when the parent is a StackPanel or Canvas, where they have
        /// no effect. The element is returned for chaining.
        /// </summary>
        private static T Add<T>(Panel grid, T e, int col = 0, int row = 0, int span = 1) where T : UIElement { System.Windows.Controls.Grid.SetColumn(e, col); System.Windows.Controls.Grid.SetRow(e, row); System.Windows.Controls.Grid.SetColumnSpan(e, span); grid.Children.Add(e); return e; }
        private static StackPanel H(params UIElement[] es) { var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center }; foreach (var e in es) p.Children.Add(e); return p; }
        private static StackPanel V(params UIElement[] es) { var p = new StackPanel(); foreach (var e in es) p.Children.Add(e); return p; }
        private static Border Box(UIElement e, string bg = null, double radius = 0, string edge = null, double x = 0, double y = 0) { var b = new Border { Child = e, CornerRadius = new CornerRadius(radius), Padding = Pad(x, y) }; if (bg != null) b.Background = B(bg); if (edge != null) { b.BorderBrush = B(edge); b.BorderThickness = new Thickness(1); } return b; }
        /// <summary>
        /// A one-pixel line in the line color, vertical when vert is true.
        /// </summary>
        private Border Rule(bool vert = false) { var b = Box(null, line); if (vert) b.Width = 1; else b.Height = 1; return b; }
        private static void Shadow(FrameworkElement el, double blur = 12, double alpha = .1, double depth = 2) { el.Effect = new DropShadowEffect { BlurRadius = blur, ShadowDepth = depth, Direction = 270, Color = C("#111527"), Opacity = alpha }; }
        /// <summary>
        /// Path data comes from paths by name and is drawn on a 24×24 canvas. The Viewbox then
        /// scales it to size, so the geometry is always authored for 24 units.
        /// </summary>
        private Viewbox Icon(string name, string color = null, double size = 20, double stroke = 1.75) { var canvas = new Canvas { Width = 24, Height = 24 }; Add(canvas, new Path { Data = Geometry.Parse(paths[name]), Stroke = B(color ?? ink), StrokeThickness = stroke, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round }); return new Viewbox { Child = canvas, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center }; }
        /// <summary>
        /// Wraps any content in a Button whose template is parsed from XAML. The hover color is
        /// written into the XAML as a literal, not a binding.
        /// </summary>
        private Button Click(UIElement e, string label, Action action, string bg = null, string over = null, string border = null, int radius = 9, int x = 0, int y = 0)
        {
            // Because radius and hover color are baked in, both form the cache key. For example,
            // radius 9 with the default hover yields "9|" plus that color, and it is parsed only
            // once.
            string key = radius + "|" + (over ?? hover);
            ControlTemplate template;
            if (!templates.TryGetValue(key, out template))
            {
                template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
                  "<Border Name='edge' Margin='1' SnapsToDevicePixels='True' CornerRadius='" + radius + "' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'>" +
                  "<ContentPresenter VerticalAlignment='Center' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}'/></Border>" +
                  "<ControlTemplate.Triggers>" +
                  "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='edge' Property='Background' Value='" + (over ?? hover) + "'/></Trigger>" +
                  "<Trigger Property='IsPressed' Value='True'><Setter TargetName='edge' Property='Opacity' Value='0.74'/></Trigger>" +
                  "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#6284DB'/></Trigger>" +
                  "</ControlTemplate.Triggers></ControlTemplate>");
                templates[key] = template;
            }
            // Since the content can be any element, the automation name supplies the label for
            // assistive tools. Background and border default to transparent.
            var b = new Button { Content = e, Template = template, Background = B(bg ?? "Transparent"), BorderBrush = B(border ?? "Transparent"), BorderThickness = new Thickness(1), Padding = Pad(x, y), Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Stretch }; AutomationProperties.SetName(b, label); b.Click += (_, __) => action(); return b;
        }
        /// <summary>
        /// Icon and label sit in a three-column grid: the icon goes in column 0, or in column 2
        /// when end is set, and the wrapping label sits centered in between. Primary buttons use
        /// fixed red and white regardless of theme.
        /// </summary>
        private Button ActionBtn(string label, Action action, string icon = null, bool primary = false, bool end = false)
        {
            string fg = primary ? "#FFFFFF" : ink;
            var row = Align(G("Auto * Auto", "*"));
            if (icon != null && !end) Add(row, Gap(Icon(icon, fg, 17, 2), 0, 0, 9), 0);
            var text = Add(row, T(label, 14, fg, 600), 1); text.TextWrapping = TextWrapping.Wrap; text.TextAlignment = TextAlignment.Center; text.TextTrimming = TextTrimming.None;
            if (icon != null && end) Add(row, Gap(Icon(icon, fg, 17, 2), 10), 2);
            // Arguments are background, hover, border (none for primary), radius 9 and horizontal
            // padding 16.
            var button = Click(row, label, action, primary ? "#C83132" : white, primary ? "#AD2629" : fog, primary ? null : line, 9, 16);
            button.MinHeight = 44; button.SnapsToDevicePixels = true; return button;
        }
        /// <summary>
        /// A square icon-only button. The "close" icon gets its own hover color, and the tooltip
        /// repeats the title.
        /// </summary>
        private Button Tool(string icon, string title, Action action, int size = 34, int glyph = 18, string color = null) { var b = Click(Align(Icon(icon, color, glyph)), title, action, null, icon == "close" ? "#42E14D4D" : hover); b.Width = size; b.Height = size; b.ToolTip = title; return b; }
        private Border Field(string label, string value, bool pick = false) { var line = G("* Auto"); Add(line, T(value)); if (pick) Add(line, Icon("down", muted, 15), 1); return Box(V(T(label, 13, muted, 600), Gap(Box(line, white, 8, this.line, 12, 10), 0, 6)), null, 0, null); }
        /// <summary>
        /// The hint TextBlock shares a cell with a transparent TextBox and is hidden once text
        /// exists. changed receives every edit, and the caller must place holder in the layout.
        /// </summary>
        private TextBox Search(out Border holder, string hint, int width, Action<string> changed)
        {
            var grid = G("Auto *"); Add(grid, Gap(Icon("search", muted, 18), 0, 0, 8)); var placeholder = Add(grid, T(hint, 13, muted), 1);
            var box = Add(grid, new TextBox { FontSize = 14, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = B(ink), VerticalContentAlignment = VerticalAlignment.Center, CaretBrush = B(ink) }, 1);
            AutomationProperties.SetName(box, hint); box.TextChanged += (_, __) => { placeholder.Visibility = box.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible; changed(box.Text); };
            holder = Box(grid, fog, 9, null, 11, 0); holder.Height = 36; holder.Width = width; return box;
        }
        private bool SaveBeforeExit()
        {
            // Nothing unsaved means leaving needs no save. A failed save asks whether to discard,
            // and confirming allows the exit.
            if (!dirty) return true;
            if (SaveTemplate()) return true;
            return Confirm("Die Vorlage konnte nicht gespeichert werden. Änderungen verwerfen?", "Bitte bestätigen", "Fortfahren");
        }
        /// <summary>
        /// Unlike SaveBeforeExit, there is no prompt here: a failed save simply blocks leaving.
        /// </summary>
        private bool CanLeave() { return !dirty || SaveTemplate(); }
        private bool SaveTemplate()
        {
            // Stopping the timer first keeps a pending autosave from firing again during or after
            // this save.
            autosave.Stop();
            try
            {
                // The full templates dictionary is sent. On success, activeTemplate is taken from
                // the reply and dirty is cleared.
                var response = bridge.Ask("templates", new { action = "autosave", templates = Data.Obj(settings, "templates") });
                settings["activeTemplate"] = Data.S(response, "activeTemplate");
                dirty = false; saveState = "Automatisch gespeichert";
            }
            catch (Exception ex)
            {
                // On failure, dirty stays set and the exception message becomes the status, so the
                // result is false.
                saveState = ex.Message;
            }
            // The label turns amber while changes remain unsaved and green after a successful
            // save.
            if (templateStatus != null) { templateStatus.Text = saveState; templateStatus.Foreground = B(dirty ? amber : green); }
            return !dirty;
        }
        /// <summary>
        /// While busy the save is skipped, but the timer keeps running, so it retries every
        /// interval until a save happens.
        /// </summary>
        private void SaveTick(object sender, EventArgs e) { if (!busy && dirty) SaveTemplate(); }
        private void EditTemplate(Dictionary<string, object> block, string field, string value)
        {
            // This debounces saving: each edit restarts the 850 ms timer, so a save follows 850 ms
            // after the last change. Removing the handler before adding it keeps exactly one
            // subscription however many edits occur.
            block[field] = value; dirty = true; templateStatus.Text = "Wird gespeichert …"; autosave.Stop(); autosave.Interval = TimeSpan.FromMilliseconds(850); autosave.Tick -= SaveTick; autosave.Tick += SaveTick; autosave.Start();
        }
        private void Presets()
        {
            // "Standard" is always entry 0, followed by the saved presets.
            string[] names = new[] { "Standard" }.Concat(Data.Arr(settings, "templatePresets").Select(v => v.ToString())).ToArray();
            // IndexOf gives -1 for an unknown or empty active name, and Max turns that into 0,
            // meaning Standard.
            int active = Math.Max(0, Array.IndexOf(names, Data.S(settings, "activeTemplate")));
            TextBox name = Input(active == 0 ? "" : names[active], null, 39);
            // Picking Standard clears the name field, and any other entry copies its name.
            var pick = Select(names, active, i => name.Text = i == 0 ? "" : names[i]);
            // TemplateAction asks before a delete or an overwrite, sends the request and draws the
            // mail view again with the returned settings, which also closes the popup.
            Action<string> action = x => { if (x == "") return; TemplateAction(x, names, name, pick); };
            Popup("Vorlagen verwalten", V(Labeled("Gespeicherte Vorlagen", pick), Pair(ActionBtn("Laden", () => action("load"), null, false), ActionBtn("Löschen", () => action("delete"), null, false)), Gap(Labeled("Name der Vorlage", name), 0, 20), ActionBtn("Als Vorlage speichern", () => action("save"), null, true)), 540);
        }
        private void Mail(Grid area)
        {
            Add(area, Header("Postfach und Vorlagen für Ihre Entwürfe", ActionBtn("Einstellungen bearbeiten", () => { if (CanLeave()) Configure(null, "", null); })));
            var body = Add(area, G("*", "Auto *"), 0, 1); var config = Data.Obj(settings, "config");
            var connection = G("Auto * Auto", "*");
            Add(connection, Box(Icon("mail", red, 24, 1.75), redSoft, 10, null, 12, 12));
            // An empty client name shows the setup prompt and omits the "Gespeichert" mark.
            string client = Data.S(Data.Rows(settings, "mailClients").FirstOrDefault(c => Data.S(c, "id") == Data.S(config, "mailClient")), "name");
            // Only non-empty parts are joined; for example, a username and host without a folder
            // give "user  ·  host".
            string summary = string.Join("  ·  ", new[] { Data.S(config, "username"), Data.S(config, "imapHost"), Data.S(config, "imapFolder") }.Where(s => s != ""));
            Add(connection, Gap(V(T(client == "" ? "Postfach einrichten" : client, 16, null, 600), Gap(T(summary == "" ? "Entwürfe werden nicht versendet." : summary, 13, muted), 0, 3)), 15), 1);
            if (client != "") Add(connection, H(Icon("ok", green, 18, 1.75), Gap(T("Gespeichert", 13, green, 600), 7)), 2);
            Add(body, Gap(Box(connection, fog, 13, line, 19, 17), 0, 0, 0, 22));
            // Three columns: a 251-pixel language list, a 25-pixel gap and the editor in the
            // remaining width.
            var templates = Add(body, G("251 25 *"), 0, 1);
            var languages = V(T("Vorlagen", 19, null, 600), Gap(T("Sprache", 13, muted, 600), 0, 18, 0, 9));
            // The button for the current language is highlighted. A click sets russian and redraws
            // the whole view with Draw.
            for (int i = 0; i < 2; i++) { bool ru = i == 1; bool on = ru == russian; string label = ru ? "Russisch" : "Deutsch"; Add(languages, Gap(Click(T(label, 14, on ? red : ink, 600), label, () => { russian = ru; Draw(); }, on ? redSoft : white, hover, null, 9, 13, 12), 0, 0, 0, 4)); }
            Add(languages, Gap(ActionBtn("Vorlagen verwalten", Presets, "folder", false), 0, 15, 0, 20)); Add(languages, Rule());
            Add(languages, Gap(T("Passwortversand", 14, null, 600), 0, 18, 0, 12));
            Add(languages, Check("Separaten Entwurf mit Passwort erstellen", includePassword, v => includePassword = v));
            Add(languages, Gap(Note("Für diese Sitzung. Bei Übermittlung auf einem anderen Weg ausgeschaltet lassen."), 0, 10));
            Add(templates, Scroll(languages));
            // The language picks the block, and key picks the fields. For example, Russian
            // password text edits passwordSubject and passwordBody in the RU block.
            var block = Data.Obj(Data.Obj(settings, "templates"), russian ? "RU" : "DE");
            string key = passwordText ? "password" : "documents";
            var editor = G("*", "Auto Auto * Auto Auto");
            Add(editor, Select(new[] { "Dokument per E-Mail", "Separates Passwort" }, passwordText ? 1 : 0, i => { passwordText = i == 1; Draw(); }), 0);
            Add(editor, Gap(Labeled("Betreff", Input(Data.S(block, key + "Subject"), x => EditTemplate(block, key + "Subject", x), 39)), 0, 16), 0, 1);
            // NaN means automatic height in WPF, replacing any fixed height so the body follows
            // its star row.
            var bodyInput = Input(Data.S(block, key + "Body"), x => EditTemplate(block, key + "Body", x), 220); bodyInput.Height = double.NaN; Add(editor, bodyInput, 0, 2);
            // Placeholder hints: {passwort} for password text, {dateiliste} for documents.
            Add(editor, Gap(Note("{vorname}   {nachname}   {monat}   {jahr}   " + (passwordText ? "{passwort}" : "{dateiliste}")), 0, 10, 0, 10), 0, 3);
            // templateStatus is reassigned on every draw, so later saves update the label that is
            // currently visible.
            var bar = Add(editor, G("* Auto"), 0, 4); templateStatus = Add(bar, Note(saveState, dirty ? amber : green)); Add(bar, ActionBtn("Speichern", () => SaveTemplate(), null, true), 1);
            Add(templates, Box(editor, white, 14, line, 21, 19), 2, 0);
        }
    }
}
