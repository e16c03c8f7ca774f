/*
 * Provides the main window's shared plumbing: commands go to a bridge object on a thread-pool task
 * through Call, and Run wraps such work with a busy flag, a wait cursor and either a spinner
 * overlay or a status text, then restores the window afterwards. Prompt builds borderless modal
 * notice and confirmation windows, while Popup puts a dismissible panel over the main grid in the
 * same dialog field that Run and Dismiss use. Small factories build wrapped text, check boxes,
 * inputs and combo boxes. Password-list recovery and the local reset ask for confirmation first
 * and only then send their command through Run.
 */
namespace Ixterel.App
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Microsoft.Win32;

    internal partial class Studio : Window
    {
        /// <summary>
        /// File-dialog filter in the label|patterns form that OpenFileDialog expects; semicolons
        /// put several extensions under one label.
        /// </summary>
        const string Photos = "Bilddateien|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.webp";
        const string PDF = "PDF-Dateien|*.pdf";
        readonly Bridge bridge;
        Dictionary<string, object> settings;
        Dictionary<string, object> book;
        Dictionary<string, object> types;
        /// <summary>
        /// busy makes Run ignore a second request while work is in progress. cancel is cleared at
        /// the start of each Run. legacy is init's report of older data, which Enter offers to import.
        /// </summary>
        bool ready, busy, legacy, cancel, includePassword;
        string vaultPath, profilePath;
        FrameworkElement focusBack;
        TextBlock status;
        string payrollFolder;
        /// <summary>
        /// The export's people: phones maps a person's UniqueKey to a phone number for the
        /// passwords, and people holds the persons of the last export, as People built them.
        /// </summary>
        Dictionary<string, object> phones = new Dictionary<string, object>();
        List<ExportedPerson> people;
        int periodIndex;
        bool night, russian, passwordText, dirty;
        string saveState;
        readonly DispatcherTimer autosave;
        TextBlock templateStatus;
        string bookSearch;
        List<string> sources;
        Dictionary<string, object> analysis, exported;
        Dictionary<string, object> jobReport;
        Dictionary<string, object>[] employees;
        string query;
        bool reviewOnly;
        readonly List<Photo> photos;
        int selectedPhoto, format, detector;
        bool straighten, keepManual;
        string combinedName;
        readonly string[] formats;
        readonly string[] methods;
        Bridge ocrBridge;
        bool reading, closing;
        Action refreshFields;
        string protectPath;
        string protectName;
        string sourceKey, newKey, repeatKey, protectHash;
        BitmapSource protectedPage;
        /// <summary>Whether the engine can write PDF files, as its init reports.</summary>
        bool pdfUsable;
        int protectedIndex, protectedCount;
        bool protectManual;
        readonly string[] section;
        readonly string[] glyph;
        int screen;
        bool slim, manualPanel;
        Grid main, body;
        /// <summary>
        /// Holds the one overlay currently placed on the main grid, either Run's spinner or a Popup
        /// panel; Run, Popup and Dismiss all read and replace it.
        /// </summary>
        Border dialog;
        readonly ImageSource logo;
        Border zoomLayer;
        FrameworkElement zoomReturn;

        /// <summary>
        /// Runs the blocking bridge.Ask on the thread pool so the UI thread stays responsive;
        /// awaiting the task resumes the caller with the reply dictionary.
        /// </summary>
        Task<Dictionary<string, object>> Call(string cmd, object args = null) { return Task.Run(() => bridge.Ask(cmd, args)); }
        /// <summary>
        /// The blocking form for handlers that need the reply at once. label names the job and is
        /// read only when the engine refuses it, to say which job failed.
        /// </summary>
        Dictionary<string, object> Call(string cmd, object args, Func<string> label)
        {
            try { return bridge.Ask(cmd, args); }
            catch (InvalidOperationException e) { throw new InvalidOperationException(e.Message + " (" + label() + ")", e); }
        }
        /// <summary>The same as the labelled Call, on the thread pool for awaiting callers.</summary>
        Task<Dictionary<string, object>> Job(string cmd, object args, Func<string> label) { return Task.Run(() => Call(cmd, args, label)); }
        /// <summary>
        /// Shows a notice from any thread; red marks a failure. A notice for a closed window is
        /// dropped.
        /// </summary>
        void Say(string message, string color = null) { OnUiThread(() => Prompt(message, color == red ? "Fehler" : "Hinweis", null)); }
        /// <summary>Sets the text of Run's progress card, from any thread.</summary>
        void Status(string text) { OnUiThread(() => { if (status != null) status.Text = text; }); }
        /// <summary>Shows a step's result on Run's card and leaves it there long enough to be read.</summary>
        async Task Speak(string text) { Status(text); await Task.Delay(700); }
        /// <summary>Runs action on the UI thread, unless the window has closed meanwhile.</summary>
        void OnUiThread(Action action) { Dispatcher.Invoke(() => { if (!IsClosed) action(); }); }
        bool IsClosed { get { return closing; } }
        static string JSON(object value) { return new JavaScriptSerializer { MaxJsonLength = 80000000 }.Serialize(value); }
        /// <summary>With ascii, every character beyond ASCII is written as a \u escape.</summary>
        static string JSON(object value, bool ascii) { string text = JSON(value); return ascii ? System.Text.RegularExpressions.Regex.Replace(text, "[^\\x00-\\x7F]", m => "\\u" + ((int)m.Value[0]).ToString("x4")) : text; }
        static string JS(object value) { return JSON(value); }
        /// <summary>One name=value part of a mailto query, with the value percent-encoded.</summary>
        static string Enc(string name, string value) { return name + "=" + Uri.EscapeDataString(value); }
        /// <summary>
        /// Ends the app when the engine still reports the terms as not accepted after Welcome
        /// accepted them, since nothing can be used without that.
        /// </summary>
        void Exit() { if (!ready) ScheduleClose(); }
        /// <summary>Hands the engine the working session (config, sources, analysis) to keep.</summary>
        void Persist() { bridge.Save(new { action = "session", config = Data.Obj(settings, "config"), sources, analysis }); }
        /// <summary>
        /// Passing null as accept makes Prompt show only a single acknowledge button, so the result
        /// is always false and is ignored here.
        /// </summary>
        void Warn(string message) { Prompt(message, "Hinweis", null); }
        bool Confirm(string message, string heading = "Bitte bestätigen", string accept = "Fortfahren") { return Prompt(message, heading, accept); }
        /// <summary>
        /// A non-null accept gives a title, Cancel and an accept button. A null accept gives an
        /// alert icon and one right-aligned button. The result is true only when the accept button
        /// sets DialogResult to true; the close tool, Escape and Enter all yield false.
        /// </summary>
        bool Prompt(string message, string heading, string accept)
        {
            bool confirm = accept != null;
            var prompt = new Window
            {
                Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Title = heading,
                ShowInTaskbar = false, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true,
                Background = Brushes.Transparent, SizeToContent = SizeToContent.Height, Width = 540, FontFamily = FontFamily, UseLayoutRounding = true
            };
            var scrollType = typeof(ScrollBar);
            // The prompt is a separate window and does not look up styles in this window's
            // resources, so the scroll-bar style is copied over to keep its scroll bar consistent.
            if (Resources.Contains(scrollType)) prompt.Resources[scrollType] = Resources[scrollType];
            Button safe = ActionBtn(confirm ? "Abbrechen" : "Verstanden", delegate { prompt.DialogResult = false; }, null, !confirm);
            // The non-committing button is both cancel and default, so Enter and Escape both
            // decline; accepting needs a click or Tab to the accept button.
            safe.IsCancel = true; safe.IsDefault = true;
            var top = G("* Auto", "*");
            TextBlock title = T(heading, 20, ink, 600);
            if (confirm) Add(top, title, 0, 0, 1);
            else Add(top, H(Icon("alert", amber, 21, 1.75), Gap(title, 10, 0, 0, 0)), 0, 0, 1);
            Add(top, Tool("close", "Schließen", delegate { prompt.DialogResult = false; }), 1, 0, 1);
            ScrollViewer text = Scroll(Note(message));
            // Keeps the message area between 90 and 320 pixels. For example, a 900-pixel work area
            // gives 675, which is capped at 320, and a 300-pixel work area gives 75, which is
            // raised to 90.
            text.MaxHeight = Math.Max(90d, Math.Min(320d, SystemParameters.WorkArea.Height - 225d));
            text.Padding = new Thickness(0, 0, 9, 0);
            UIElement buttons = safe;
            if (confirm) buttons = Pair(safe, ActionBtn(accept, delegate { prompt.DialogResult = true; }, null, true));
            else { safe.HorizontalAlignment = HorizontalAlignment.Right; safe.MinWidth = 145; }
            var row = V(top, Gap(text, 0, 11, 0, 20), buttons);
            Border box = Box(row, white, 16, line, 24, 22);
            Shadow(box, 28, 0.26, 2);
            prompt.Content = Gap(box, 22, 22, 22, 22);
            // Focus is set once the content has rendered, because the buttons are not yet shown
            // before ShowDialog.
            prompt.ContentRendered += delegate { safe.Focus(); };
            return prompt.ShowDialog() == true;
        }

        /// <summary>
        /// The accept button starts disabled and dimmed. Each click on the check box syncs
        /// IsEnabled and Opacity with its state. Accepting runs inside Run: it saves DE or RU from
        /// the russian flag, accepts the license, clears ready, awaits Init and then calls Exit.
        /// </summary>
        void Welcome(Grid area)
        {
            CheckBox agree = Check("Ich habe die Nutzungsbedingungen gelesen und akzeptiere sie.", false);
            Button open = ActionBtn("Akzeptieren und starten", delegate { Run(async delegate
            {
                await Call("settings.SaveLanguage", new { language = russian ? "RU" : "DE" });
                await Call("settings.AcceptLicense");
                ready = false; await Init(); Exit();
            }); }, "right", true, true);
            open.IsEnabled = false; open.Opacity = 0.5;
            agree.Click += delegate { open.IsEnabled = agree.IsChecked == true; open.Opacity = open.IsEnabled ? 1 : 0.5; };
            var content = V(T("Willkommen bei SELRIZO", 30, ink, 600), Gap(Note("Lohnunterlagen organisieren, PDFs schützen und E-Mail-Entwürfe vorbereiten. Kostenlos für private und betriebliche Zwecke."), 0, 14, 0, 20),
                ActionBtn("Nutzungsbedingungen und Datenschutz lesen", Legal, "legal"),
                Gap(agree, 0, 24, 0, 20), open);
            var middle = Align(Box(content, fog, 18, line, 32, 34), HorizontalAlignment.Center, VerticalAlignment.Center);
            middle.Width = 580;
            Add(area, middle, 0, 1, 1);
            agree.Focus();
        }

        /// <summary>
        /// Builds an implicit ScrollBar style as XAML text: a thin rounded thumb over invisible but
        /// clickable paging buttons. The thumb turns opaque on hover and takes the red colour while
        /// dragged. A horizontal orientation swaps the minimum thumb size, the track direction, the
        /// paging commands and the bar's width for a height of 10.
        /// </summary>
        void SetScrollbars()
        {
            string style = "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ScrollBar'>" +
                "<Setter Property='Width' Value='10'/><Setter Property='Background' Value='Transparent'/>" +
                "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>" +
                "<Grid Background='Transparent'>" +
                "<Track Name='PART_Track' IsDirectionReversed='True' Orientation='{TemplateBinding Orientation}'>" +
                "<Track.DecreaseRepeatButton><RepeatButton Name='up' Command='ScrollBar.PageUpCommand' Opacity='0'/></Track.DecreaseRepeatButton>" +
                "<Track.Thumb><Thumb Name='thumb' MinHeight='18'><Thumb.Template><ControlTemplate TargetType='Thumb'>" +
                "<Border Background='Transparent'><Border Name='rail' Margin='2' Background='" + (night ? "#828696" : "#9299A8") + "' Opacity='0.55' CornerRadius='4'/></Border>" +
                "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='rail' Property='Opacity' Value='1'/></Trigger>" +
                "<Trigger Property='IsDragging' Value='True'><Setter TargetName='rail' Property='Background' Value='" + red + "'/></Trigger></ControlTemplate.Triggers>" +
                "</ControlTemplate></Thumb.Template></Thumb></Track.Thumb>" +
                "<Track.IncreaseRepeatButton><RepeatButton Name='down' Command='ScrollBar.PageDownCommand' Opacity='0'/></Track.IncreaseRepeatButton>" +
                "</Track></Grid><ControlTemplate.Triggers><Trigger Property='Orientation' Value='Horizontal'>" +
                "<Setter TargetName='thumb' Property='MinHeight' Value='0'/><Setter TargetName='thumb' Property='MinWidth' Value='18'/><Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='False'/>" +
                "<Setter TargetName='up' Property='Command' Value='ScrollBar.PageLeftCommand'/><Setter TargetName='down' Property='Command' Value='ScrollBar.PageRightCommand'/>" +
                "</Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>" +
                "<Style.Triggers><Trigger Property='Orientation' Value='Horizontal'><Setter Property='Width' Value='Auto'/><Setter Property='Height' Value='10'/></Trigger></Style.Triggers></Style>";
            // Stored under the ScrollBar type key, so it applies to scroll bars inside this
            // window. The night colour is fixed into the string when this runs, so a theme change
            // takes effect only after another call.
            Resources[typeof(ScrollBar)] = (Style)XamlReader.Parse(style);
        }

        /// <summary>
        /// Null or empty input gives null, and input that is not valid Base64 throws
        /// FormatException. OnLoad caching reads the whole stream during EndInit, so disposing the
        /// stream afterwards is fine. Freeze lets the image be used from other threads.
        /// </summary>
        static BitmapImage Decode(string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return null;
            var image = new BitmapImage();
            using (var stream = new MemoryStream(Convert.FromBase64String(encoded)))
            {
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
            }
            return image;
        }

        /// <summary>
        /// Horizontal scrolling is disabled so the content is measured at the viewer's width and
        /// text can wrap. CanContentScroll false gives pixel-based scrolling, and the border
        /// padding keeps content clear of the bar.
        /// </summary>
        ScrollViewer Scroll(UIElement e)
        {
            var edge = new Border { Child = e, Padding = new Thickness(1, 2, 3, 7), SnapsToDevicePixels = true };
            return new ScrollViewer { Content = edge, CanContentScroll = false, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
        TextBlock Note(string s, string color = null) { var t = T(s, 14, color ?? muted); t.TextWrapping = TextWrapping.Wrap; t.LineHeight = 21; return t; }
        CheckBox Check(string label, bool value, Action<bool> changed = null)
        {
            TextBlock content = T(label, 14); content.TextWrapping = TextWrapping.Wrap; content.TextTrimming = TextTrimming.None;
            var c = new CheckBox { Content = content, IsChecked = value, VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Click is raised by user interaction but not when IsChecked is set in code, so
            // programmatic changes do not reach the callback.
            if (changed != null) c.Click += delegate { changed(c.IsChecked == true); };
            return c;
        }
        TextBox Input(string value, Action<string> changed = null, int height = 39)
        {
            var t = new TextBox { Text = value ?? "", Background = B(fog), Foreground = B(ink), CaretBrush = B(ink),
                BorderBrush = B(line), BorderThickness = new Thickness(1), FontSize = 14, Padding = Pad(9, 6), Height = height,
                VerticalContentAlignment = VerticalAlignment.Center };
            // A height above 60 turns the box into a multi-line editor with wrapping, Enter for
            // new lines, and text aligned at the top.
            if (height > 60) { t.TextWrapping = TextWrapping.Wrap; t.AcceptsReturn = true; t.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; t.VerticalContentAlignment = VerticalAlignment.Top; }
            // The initial text is set before subscribing, so only later edits reach changed,
            // including edits made in code.
            if (changed != null) t.TextChanged += delegate { changed(t.Text); };
            return t;
        }
        StackPanel Labeled(string title, FrameworkElement field)
        {
            // Gives the field an accessible name equal to the visible title, since the label is a
            // separate TextBlock.
            AutomationProperties.SetName(field, title);
            return Gap(V(T(title, 13, muted, 600), Gap(field, 0, 6, 0, 0)), 0, 0, 0, 15);
        }
        ComboBox Select(string[] labels, int index, Action<int> picked = null)
        {
            var box = new ComboBox { FontSize = 14, Height = 38, Padding = Pad(9, 5), VerticalContentAlignment = VerticalAlignment.Center,
                ItemsSource = labels, SelectedIndex = index, MaxDropDownHeight = 330, Foreground = B("#20232E") };
            // An index of -1, as when the selection is cleared, is not passed on.
            if (picked != null) box.SelectionChanged += delegate { if (box.SelectedIndex >= 0) picked(box.SelectedIndex); };
            return box;
        }
        ComboBox Language(string value, Action<string> changed)
        {
            string[] values = { "", "DE", "RU" };
            // A value outside the list gives IndexOf -1, which leaves nothing selected. For
            // example, "RU" selects index 2, "Russisch", and choosing "Standard" reports an empty
            // string.
            return Select(new[] { "Standard", "Deutsch", "Russisch" }, Array.IndexOf(values, value), delegate(int i) { changed(values[i]); });
        }
        Grid Pair(UIElement a, UIElement b)
        {
            // Three columns, with a fixed 12-pixel gap between two equal-width halves.
            var g = G("* 12 *", "*"); Add(g, a, 0, 0, 1); Add(g, b, 2, 0, 1); return g;
        }
        /// <summary>
        /// The main body is re-enabled only when no Run is in progress, and focus returns to the
        /// element that had it when the popup opened.
        /// </summary>
        void Dismiss()
        {
            if (dialog != null)
            {
                main.Children.Remove(dialog); dialog = null; body.IsEnabled = !busy;
                if (focusBack != null) focusBack.Focus();
            }
        }
        /// <summary>
        /// Removes any existing overlay first, so only one panel is shown at a time. Rows hold the
        /// header, a scrolling body and an optional footer under a rule. The panel height is capped
        /// at 820, the main body is disabled, and Tab cycles within the panel.
        /// </summary>
        void Popup(string title, UIElement content, double width = 540, UIElement footer = null)
        {
            Dismiss();
            focusBack = Keyboard.FocusedElement as FrameworkElement;
            var head = G("* Auto", "*");
            Add(head, T(title, 21, ink, 600), 0, 0, 1);
            Button close = Add(head, Tool("close", "Schließen", Dismiss), 1, 0, 1);
            var rows = G("*", "Auto * Auto");
            Add(rows, Gap(head, 0, 0, 0, 17), 0, 0, 1);
            var scroll = Scroll(content); scroll.Padding = new Thickness(0, 0, 5, 0);
            Add(rows, scroll, 0, 1, 1);
            if (footer != null) Add(rows, V(Gap(Rule(false), 0, 16, 0, 16), footer), 0, 2, 1);
            Border box = Align(Box(rows, white, 16, line, 25, 22), HorizontalAlignment.Center, VerticalAlignment.Center);
            box.Width = width; box.MaxHeight = 820; box.Margin = new Thickness(24, 38, 24, 24); Shadow(box, 38, 0.22, 2);
            dialog = Add(main, Box(box, "#650D1221", 0, null, 0, 0), 0, 0, 1);
            body.IsEnabled = false;
            KeyboardNavigation.SetTabNavigation(box, KeyboardNavigationMode.Cycle); close.Focus();
        }
        /// <summary>
        /// Returns an empty array when the dialog is cancelled, so callers check Length instead of
        /// testing for null.
        /// </summary>
        static string[] Pick(string filter, bool multi = false)
        {
            var d = new OpenFileDialog { Filter = filter, Multiselect = multi, CheckFileExists = true };
            return d.ShowDialog() == true ? d.FileNames : new string[0];
        }
        /// <summary>
        /// The path is quoted so folders with spaces open correctly. A missing directory is ignored
        /// without any message.
        /// </summary>
        void OpenPath(string p) { if (Directory.Exists(p)) Process.Start("explorer.exe", "\"" + p + "\""); }
        void Done(string label, Dictionary<string, object> result)
        {
            // Reads outputDirectory, name and files from the bridge reply; Data.S and Data.Arr
            // supply the values shown in the panel.
            string dir = Data.S(result, "outputDirectory");
            Popup(label, V(Note(Data.S(result, "name") + string.Join("\n", Data.Arr(result, "files").Select(Convert.ToString))),
                Gap(Note(dir), 0, 12, 0, 18), ActionBtn("Ordner öffnen", delegate { OpenPath(dir); }, "folder", true)));
        }
        /// <summary>
        /// Clipboard access can throw when another process holds the clipboard, so any failure
        /// becomes a notice instead of an exception.
        /// </summary>
        void Copy(string s) { try { Clipboard.SetText(s); } catch { Warn("Zwischenablage nicht verfügbar."); } }
        /// <summary>
        /// The file choice, the confirmation and the folder choice come first, and cancelling any
        /// of them returns before Run starts. Only the first chosen file is sent. A truthy backup
        /// entry shows the result panel; otherwise the reply's message is shown, with a default
        /// text when it has none.
        /// </summary>
        void RecoverPasswords()
        {
            string[] files = Pick("SELRIZO-Passwortliste|*.ympass");
            if (files.Length == 0) return;
            if (!Confirm("Die Excel-Datei enthält Passwörter im Klartext. Bitte wählen Sie einen geschützten Ordner außerhalb der PDF-Ausgabe.", "Sicherung als Excel speichern", "Ordner wählen")) return;
            string folder = Folder();
            if (folder == null) return;
            Run(async delegate
            {
                var result = await Call("workflow.ExportPasswordRecovery", new { vaultPath = files[0], folder = folder });
                if (Data.Yes(result, "backup")) Done("Sicherung gespeichert", result);
                else Warn(Data.S(result, "message", "Diese Sicherung enthält keine verwertbaren Einträge."));
            });
        }
        void ResetLocal()
        {
            if (!Confirm("Adressbuch, Vorlagen, Kontoeinstellungen und Design dieses Profils werden gelöscht. Nicht gespeicherte Änderungen gehen verloren. Die App wird geschlossen. Dateien, Sicherungen, Entwürfe und Windows-Anmeldeinformationen bleiben erhalten.", "Lokale Einstellungen löschen?", "Löschen und schließen")) return;
            // ResetProfile sends the reset, stops the autosave and schedules the close for after
            // Run has finished.
            Run(ResetProfile);
        }
        /// <summary>
        /// A parameterless form that matches the Action that ActionBtn accepts in Welcome; it
        /// forwards to Legal with 0.
        /// </summary>
        void Legal()
        {
            Legal(0);
        }
    }
}
