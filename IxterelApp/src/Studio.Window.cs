/*
 * Builds and drives the main window of a WPF office tool that encrypts PDFs, turns photos into
 * PDFs, sends mail and keeps an address book. The constructor sets up shared state, the custom
 * title bar and window events, and Loaded starts Init. Every screen change, theme switch or
 * sidebar toggle calls Draw, which rebuilds the whole visual tree: a sidebar, a title bar and one
 * screen chosen by the screen index. Fit runs after each Draw and on every resize to switch the
 * sidebar between narrow and wide and to scale the content down on small windows. Protect builds
 * the password screen, whose fields write straight into shared fields that the save action later
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Ixterel.App;

partial class Studio : Window {
	/// <summary>
	/// Builds the PDF password screen. With no file chosen it shows only a drop placeholder;
	/// otherwise it shows a preview column and a form column with a spacer column between them.
	/// </summary>
	void Protect(Grid area) {
		StackPanel actions = H(ActionBtn("PDF auswählen", () => ChoosePdf(), "plus"));
		Add(area, Header("Dokument mit einem Passwort verschlüsseln", actions));
		Drop(area, ChoosePdf);
		if (protectPath == "")
			Empty(area, "lock", "PDF hier ablegen", "AES-256 · Die Originaldatei bleibt unverändert.", () => ChoosePdf());
		else {
			// Columns 0 and 2 hold the preview and the form; the 36-unit middle column only
			// separates them.
			Grid layout = Add(area, G("1.2* 36 *", "*"), 0, 1, 1);
			Grid preview = G("*", "60 * 52");
			Add(preview, Gap(T(Path.GetFileName(protectPath), 15, ink, 600), 19, 0, 0, 0));
			if (protectedPage != null) {
				Add(preview, Gap(ZoomTarget(new Image { Source = protectedPage }, Path.GetFileName(protectPath)), 18, 0, 0, 0), 0, 1, 1);
				// Paging is clamped at both ends: with 5 pages, Prev on index 0 stays on 0 and
				// Next on index 4 stays on 4. The label shows index + 1, for example "1 von 5".
				Add(preview, Align(H(Tool("prev", "Vorherige Seite", () => ViewPdf(Math.Max(0, protectedIndex - 1)), 34, 18), T((protectedIndex + 1) + " von " + protectedCount, 13), Tool("next", "Nächste Seite", () => ViewPdf(Math.Min(protectedCount - 1, protectedIndex + 1)), 34, 18)), HorizontalAlignment.Center, VerticalAlignment.Center), 0, 2, 1);
			} else
				Add(preview, Align(V(Align(Icon("lock", muted, 42), HorizontalAlignment.Center, VerticalAlignment.Center), Gap(T("Passwort prüfen oder Quelldatei ersetzen.", 14, muted), 0, 16, 0, 0)), HorizontalAlignment.Center, VerticalAlignment.Center), 0, 1, 1);
			Add(layout, Box(preview, fog, 16, line, 0, 0), 0, 0, 1);
			StackPanel form = V(Gap(T("Sicherheit", 20, ink, 600), 0, 7, 0, 18), Gap(H(Icon("shield", green, 20), Gap(T("AES-256-Verschlüsselung", 14, green, 600), 9, 0, 0, 0)), 0, 0, 0, 20));
			// Leaves the action if the folder picker returns null. The old password is sent as an
			// empty string when it is null.
			Button save = ActionBtn("PDF schützen", () => { var folder = Folder(); if (folder == null) return; Run(async () => { var data = await CryptographyTask(new { Action = "protect", Source = protectPath, SourceKey = sourceKey ?? "", Key = newKey, Folder = folder, Name = protectName }); await Speak("Datei geschützt."); await Speak("Datei gespeichert."); }); }, "lock", true);
			// actions is the same panel already placed in the header, so the save button still
			// appears beside "PDF auswählen".
			Add(actions, Gap(save, 10, 0, 0, 0));
			TextBlock hint = Note("", null);
			Action validate = () => {
				// A password is valid at 8 to 256 characters, and "same" also requires validity.
				// For example, "abc" typed twice shows the length hint and keeps save disabled.
				bool valid = newKey.Length >= 8 && newKey.Length <= 256, same = valid && newKey == repeatKey;
				hint.Text = !valid ? "8 bis 256 Zeichen verwenden." : !same ? "Passwörter stimmen nicht überein." : "Passwörter stimmen überein.";
				hint.Foreground = B(same ? green : muted);
				// Save also needs a non-blank output file name, which is why the file name input
				// calls validate too.
				save.IsEnabled = same && !string.IsNullOrWhiteSpace(protectName);
				save.Opacity = save.IsEnabled ? 1 : .5;
			};
			// Only the two new-password fields call validate; the old password does not affect
			// whether save is enabled.
			Secret old = Password("Bisheriges Passwort", sourceKey, x => { sourceKey = x; }), first = Password("Passwort", newKey, x => { newKey = x; validate(); }), repeated = Password("Passwort wiederholen", repeatKey, x => { repeatKey = x; validate(); });
			// The old-password field and "Vorschau laden" appear while no preview page is loaded,
			// or once an old password has been entered.
			if (protectedPage == null || sourceKey != "") {
				Add(form, Labeled("Bisheriges Passwort der PDF", old.field));
				Add(form, Gap(ActionBtn("Vorschau laden", () => ViewPdf(0)), 0, 0, 0, 14));
			}
			// The show-password checkbox toggles all three fields, including the old-password
			// field even when it is not on the form.
			Add(form, Labeled("Passwort", first.field)); Add(form, Labeled("Passwort wiederholen", repeated.field)); Add(form, hint); Add(form, Gap(Check("Passwort anzeigen", false, x => { first.Show(x); repeated.Show(x); old.Show(x); }), 0, 14, 0, 21)); Add(form, Rule());
			Add(form, Gap(T("Ausgabe", 19, ink, 600), 0, 18, 0, 15));
			Add(form, Labeled("Dateiname", Input(protectName, x => { protectManual = true; protectName = x; validate(); }, 39)));
			// This first validate call sets the initial hint text and save state before the user
			// types anything.
			Add(form, Note("Die Originaldatei bleibt unverändert.", null)); validate();
			Add(layout, Scroll(form), 2, 0, 1);
		}
	}

	/// <summary>Has the engine encrypt or decrypt a PDF as the task describes.</summary>
	System.Threading.Tasks.Task<Dictionary<string, object>> CryptographyTask(object task) { return Call("cryptography", task); }

	/// <summary>
	/// WPF requires the UI thread to be single-threaded apartment, so Main carries STAThread.
	/// </summary>
	[STAThread] static void Main(string[] args) => new Application().Run(new Studio());

	Studio() {
		saveState = "";
		autosave = new DispatcherTimer();
		// Empty strings and collections here let later code read these fields without null checks.
		bookSearch = ""; sources = new List<string>(); employees = new Dictionary<string, object>[0]; query = ""; photos = new List<Photo>(); straighten = true; keepManual = true; combinedName = "Dokumente"; formats = ["Einzelne PDFs", "Ein gemeinsames PDF", "JPEG pro Bild"]; methods = ["auto", "ai", "cv", "rotate"]; bridge = new Bridge(); protectPath = ""; protectName = sourceKey = newKey = repeatKey = protectHash = ""; section = ["Lohnunterlagen", "PDF schützen", "Bilder zu PDF", "E-Mail", "Adressbuch"]; glyph = ["pay", "lock", "image", "mail", "book"];
		Title = App.Title; FontFamily = new FontFamily("Segoe UI"); TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display); TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale); UseLayoutRounding = true;
		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IXTEREL.ico")) {
			// OnLoad decodes every frame while the stream is still open, so the frames remain
			// usable after the using block disposes it.
			ReadOnlyCollection<BitmapFrame> frames = new IconBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames;
			// Picks the widest icon frame; on a tie, the earlier frame is kept.
			BitmapFrame best = frames[0]; foreach (BitmapFrame frame in frames) if (frame.PixelWidth > best.PixelWidth) best = frame;
			logo = best; base.Icon = best;
		}
		Width = 1440; Height = 908; MinWidth = 860; MinHeight = 590; WindowStartupLocation = WindowStartupLocation.CenterScreen;
		// The top 43 pixels act as the drag area, and the system caption buttons are replaced by
		// the Tool buttons that Draw adds.
		WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 43, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false, CornerRadius = new CornerRadius(0) });
		WindowState = WindowState.Maximized;
		// The window's events go to the handlers in Studio.Startup.cs.
		SizeChanged += OnResized; StateChanged += OnStateChanged;
		PreviewKeyDown += OnKeyDown;
		Loaded += OnLoaded;
		Closing += OnClosing;
		Closed += OnClosed;
	}

	void Fit() {
		// Does nothing until Draw has built main and the window has a measured width.
		if (main == null || ActualWidth < 1) return;
		// Auto-switching stops once the user has toggled the sidebar by hand. The sidebar is
		// swapped at child index 0 because Draw always adds it to body first.
		if (!manualPanel && body != null && slim != ActualWidth < 1090) {
			slim = !slim;
			body.ColumnDefinitions[0].Width = new GridLength(slim ? 78 : 232);
			FrameworkElement panel = Sidebar(); Grid.SetRowSpan(panel, 2); body.Children.RemoveAt(0); body.Children.Insert(0, panel);
		}
		// Scales down only, never up. For example, a slim 1000×700 window gives min(1, 0.926,
		// 0.911), so the scale is 0.911.
		double scale = Math.Min(1, Math.Min(ActualWidth / (slim ? 1080.0 : 1230.0), ActualHeight / 768.0));
		main.LayoutTransform = new ScaleTransform(scale, scale);
		main.Margin = new Thickness(WindowState == WindowState.Maximized ? SystemParameters.WindowNonClientFrameThickness.Left : 0);
	}

	/// <summary>
	/// Reselecting the current screen does nothing. CanLeave can veto the switch, and then neither
	/// screen nor the view changes.
	/// </summary>
	void Go(int index) { if (index != screen && CanLeave()) { screen = index; Draw(); } }

	void Draw() {
		if (!manualPanel && ActualWidth > 0) slim = ActualWidth < 1090;
		// Clearing refreshFields and dialog matters because the old visual tree, and any dialog in
		// it, is discarded below.
		Background = B(white); refreshFields = null; SetScrollbars(); SetControls();
		// Body has a sidebar column of 78 or 232 wide and a content column, with a 46-high title
		// bar row above the content.
		main = G("*", "*"); main.Background = B(white); Content = main; dialog = null; body = Add(main, G((slim ? "78" : "232") + " *", "46 *"));
		FrameworkElement panel = Add(body, Sidebar(), 0, 0, 1); Grid.SetRowSpan(panel, 2);
		Grid titlebar = Add(body, G("Auto * Auto", "*"), 1, 0, 1);
		Button layoutButton = Add(titlebar, Gap(Tool("panel", "Seitenleiste", () => { manualPanel = true; slim = !slim; Draw(); }, 34, 18, muted), 18, 0, 0, 0));
		// Inside the chrome caption area clicks would otherwise start a window drag, so these
		// controls must be marked hit-testable.
		WindowChrome.SetIsHitTestVisibleInChrome(layoutButton, true);
		// The theme is stored through the bridge only when an entry assembly exists.
		StackPanel window = Add(titlebar, H(Gap(Tool(night ? "sun" : "moon", night ? "Helle Ansicht" : "Dunkle Ansicht", () => { night = !night; Draw(); Run(async () => { if (Assembly.GetEntryAssembly() != null) await bridge.Save(new { action = "theme", night }); }); }, 34, 18), 0, 0, 13, 0), Tool("minus", "Minimieren", () => WindowState = WindowState.Minimized, 44, 17), Tool("square", "Fenstergröße", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized, 44, 16), Tool("close", "Schließen", Close, 44, 17)), 2, 0, 1);
		WindowChrome.SetIsHitTestVisibleInChrome(window, true);
		Grid content = Add(body, Gap(G("*", "Auto *"), 32, 13, 32, 28), 1, 1, 1);
		// The indices follow the section array: 0 Payroll, 1 Protect, 2 Images, 4 Book, and any
		// other value goes to Mail. Welcome replaces them all until ready.
		if (!ready) Welcome(content); else if (screen == 0) Payroll(content); else if (screen == 2) Images(content); else if (screen == 4) Book(content); else if (screen == 1) Protect(content); else Mail(content);
		// The fade-in runs only when the system's client-area animation setting is on.
		Fit(); if (SystemParameters.ClientAreaAnimation) content.BeginAnimation(OpacityProperty, new DoubleAnimation(.65, 1, TimeSpan.FromMilliseconds(160)));
	}

	Border Header(string sub, FrameworkElement actions) {
		// The title comes from section[screen], so it always names the current screen.
		Grid row = G("* Auto", "*"); Add(row, V(T(section[screen], 32, ink, 600), Gap(T(sub, 14, muted), 0, 5, 0, 0))); Add(row, Align(actions, HorizontalAlignment.Right, VerticalAlignment.Center), 1, 0, 1);
		return Gap(Box(row), 0, 0, 0, 27);
	}

	FrameworkElement Sidebar() {
		// The rows are the logo, the nav items, a spacer, the support links and a 150-high
		// decorative band.
		Grid sidebar = G("*", "90 Auto * Auto 150"); sidebar.ClipToBounds = true; Border root = Box(sidebar, night ? "#191B21" : "#F5F6F9", 0, line); root.BorderThickness = new Thickness(0, 0, 1, 0);
		Image mark = new Image { Source = logo, Width = 44, Height = 44 }; RenderOptions.SetBitmapScalingMode(mark, BitmapScalingMode.HighQuality);
		Add(sidebar, slim ? Align(H(mark), HorizontalAlignment.Center, VerticalAlignment.Center) : Gap(H(mark, Gap(T("YMPDF", 23, ink, 700), 10, 0, 8, 0)), 21, 0, 0, 0));
		StackPanel items = Add(sidebar, Gap(V(), 13, 9, 13, 0), 0, 1, 1);
		// index copies i so that each Go lambda keeps its own value instead of sharing the loop
		// variable. The group headings show only in the wide sidebar.
		for (int i = 0; i < 5; i++) { int index = i; if ((i == 0 || i == 3) && !slim) Add(items, Gap(T(i == 0 ? "Werkzeuge" : "Kommunikation", 12, muted, 600), 14, i == 0 ? 0 : 26, 0, 10)); Add(items, Nav(glyph[i], section[i], () => Go(index), screen == i)); }
		StackPanel support = Add(sidebar, Gap(V(), 13, 0, 13, 0), 0, 3, 1);
		// The main nav and the support links stay disabled until ready.
		Add(support, Nav("legal", "Rechtliches", Legal)); Add(support, Nav("info", "Über YMPDF", About)); Add(support, Nav("heart", "PelroVia unterstützen", Support)); items.IsEnabled = ready; if (!ready) support.IsEnabled = false;
		// The decoration ignores hit-testing so that clicks pass through it.
		Viewbox silk = Add(sidebar, Silk(), 0, 4, 1); silk.IsHitTestVisible = false; return root;
	}

	Button Nav(string icon, string title, Action action, bool on = false) {
		// The active item and the heart entry draw their icon in red; others use the muted color.
		StackPanel content = H(Icon(icon, on || icon == "heart" ? red : muted, 21, on ? 2 : 1.75));
		if (!slim) Add(content, Gap(T(title, icon == "heart" ? 13.5 : 14, on ? red : ink, on ? 600 : 450), 11, 0, 0, 0));
		else Align(content, HorizontalAlignment.Center, VerticalAlignment.Center);
		// The active item's background depends on the theme, and other items get only the hover
		// brush.
		Button button = Click(content, title, action, on ? night ? "#47292F" : "#FCE4E3" : null, on ? redSoft : hover, null, 10, slim ? 0 : 12); button.Height = 45; button.ToolTip = title;
		return Gap(button, 0, 0, 0, 4);
	}

	Viewbox Silk() {
		// The paths start at x = -2 and reach x = 235 and y = 160, past this 232×150 canvas, so
		// clipping leaves no uncovered edges.
		Canvas canvas = new Canvas { Width = 232, Height = 150, ClipToBounds = true };
		string[] data = {
			"M-2 15 C57 11 109 118 235 59 V160 H-2Z","M-2 67 C82 106 119 14 235 37 V160 H-2Z","M-2 93 C76 143 122 42 235 35 V160 H-2Z","M-2 136 C91 140 134 107 235 35 V160 H-2Z","M-2 112 C81 60 162 122 235 100 V160 H-2Z","M-2 54 C65 119 95 161 235 93 V160 H-2Z","M-2 71 C64 172 130 117 235 130 V160 H-2Z"
		};
		string[] first = {"#99A8B6D7","#10FF8580","#FFFED4C1","#F95349","#BD0429","#FF9274","#E12931"};
		string[] final = {"#03BBC8E2","#98FFB7A3","#FF4E3A","#A7153C","#FFB9A2","#BF0820","#FF7253"};
		// data, first and final are indexed together, so all three must keep the same length.
		for (int i = 0; i < data.Length; i++) {
			// Even paths slope at 23°, odd paths at -36°, and paths 2 and 6 get one extra middle
			// stop.
			var brush = new LinearGradientBrush(C(first[i]), C(final[i]), i % 2 == 0 ? 23 : -36);
			if (i == 2) brush.GradientStops.Add(new GradientStop(C("#FF8061"), .65));
			if (i == 6) brush.GradientStops.Add(new GradientStop(C("#A90E32"), .38));
			Add(canvas, new System.Windows.Shapes.Path { Data = Geometry.Parse(data[i]), Fill = brush });
		}
		// Fill stretches the fixed 232×150 drawing to either sidebar width, and at night it is
		// drawn at 78% opacity.
		return new Viewbox { Child = canvas, Stretch = Stretch.Fill, Opacity = night ? .78 : 1 };
	}

	void TrimPhoto(Photo photo) {
		Run(() => ProcessBatch(photo, false, null, true));
	}

	void CloseZoom() {
		// Safe to call when no zoom is open, for example from the Escape handler.
		if (zoomLayer == null)
			return;
		main.Children.Remove(zoomLayer);
		zoomLayer = null;

		// Re-enables the open dialog if there is one, otherwise the main body.
		if (dialog != null)
			dialog.IsEnabled = true;
		else
			body.IsEnabled = true;

		// Focus returns to the saved element, and the reference is then cleared.
		if (zoomReturn != null)
			zoomReturn.Focus();

		zoomReturn = null;
	}

	Button ZoomTarget(Image image, string title) {
		Button button = Click(image, "Vorschau vergrößern", () => {
			// A click does nothing unless the image holds a BitmapSource, for example while no
			// source is set.
			if (image.Source is BitmapSource source)
				OpenZoom(source, title);
		}, null, null, null, 9);
		button.VerticalContentAlignment = VerticalAlignment.Stretch;
		button.ToolTip = "Klicken zum Vergrößern";
		return button;
	}
}
