/*
 * Builds the main window's dialogs and panels for mail account setup, the staff address book and
 * the list of source PDFs. Mail settings are edited on a working copy of the config, which is
 * written to settings only on Speichern. Connection test, folder creation and auto-detection run
 * in the background, then reopen the dialog with their result. Address-book edits, deletions and
 * imports change book["rows"], write them through Entries.Write, rewrite the analysis annotation
 * and redraw through RefreshBook and Draw. Changing the PDF selection clears the analysis and
 * rebuilds it in the background from the new sources.
 */
namespace Ixterel.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq; using System.Text; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives;
partial class Studio : Window {
	/// <summary>
	/// Shows the mail settings dialog. edited, secret and report carry state when the dialog
	/// reopens itself after a background action: the working config, the typed password and the
	/// last server report, whose folders and warnings are shown.
	/// </summary>
	void Configure(Dictionary<string, object> edited = null, string secret = "", Dictionary<string, object> report = null) {
		// Works on a copy of the stored config unless a working copy is passed in, so the stored
		// config stays unchanged until Speichern.
		Dictionary<string, object> c = edited ?? new Dictionary<string, object>(Data.Obj(settings, "config"));
        Dictionary<string, object>[] clients = Data.Rows(settings, "mailClients");
        // The stored client is the one whose protocol and id equal mailType and mailSchema; with
        // no match the index is -1 and the combo opens with nothing chosen.
        int selected = Array.FindIndex(clients, delegate (Dictionary<string, object> item) { return Data.S(item, "protocol") == Data.S(c, "mailType") && Data.S(item, "id") == Data.S(c, "mailSchema"); });
        var mail = Select(clients.Select(delegate (Dictionary<string, object> item) { return Data.S(item, "name"); }).ToArray(), selected, delegate (int i) {
            Dictionary<string, object> client = clients[i];
            c["mailType"] = Data.S(client, "protocol");
            c["mailSchema"] = Data.S(client, "id");
            // SelectClient also names the client as mailClient, under which the mail page shows it.
            SelectClient(c, clients, i);
            // Non-IMAP clients only set type and schema; IMAP clients also copy their server
            // preset, keeping a typed user name when the preset has none.
            if (Data.S(client, "protocol") != "imap") return;
            c["imapHost"] = Data.S(client, "host"); c["imapPort"] = Data.S(client, "port");
            c["imapSecurity"] = Data.S(client, "security"); c["imapAuth"] = Data.S(client, "auth");
            if (Data.S(client, "username") != "") c["imapUsername"] = Data.S(client, "username");
            c["imapFolder"] = Data.S(client, "folder");
        });
		if (selected < 0) mail.ToolTip = "Bitte wählen Sie Ihr E-Mail-Programm aus.";
		// Any value other than RU preselects Deutsch.
		var language = Select(new[] { "Deutsch", "Russisch" }, Data.S(c, "defaultLanguage") == "RU" ? 1 : 0, delegate (int i) { c["defaultLanguage"] = i == 1 ? "RU" : "DE"; });
		// Each text field writes straight into the working config on every change.
		Func<string, TextBox> Field = delegate (string k) { return Input(Data.S(c, k), delegate (string v) { c[k] = v; }); };
		StackPanel panel = V(Pair(Labeled(selected < 0 ? "E-Mail-Programm auswählen …" : "E-Mail-Programm", mail), Labeled("Standardsprache", language)));
		StackPanel imapPanel = V();
		Add(panel, imapPanel);
		Secret password = Password("IMAP-Passwort", secret, null);
        TextBox folder = null;
        // Run ignores every further button press, Speichern included, while an action runs.
        Action<string> execute = delegate (string action) {
            if (action == "Speichern") { settings["config"] = c; Dismiss(); MailAction("configure", c, password, Data.S(c, "imapFolder"), report); Say("E-Mail-Einstellungen gespeichert"); return; }
            // Automatisch erkennen asks the engine for connection settings; the other actions run
            // a check on the server, which creates the draft folder when the action is Ordner
            // anlegen. MailAction reopens the dialog with the result.
            MailAction(action == "Automatisch erkennen" ? "discover" : action == "Ordner anlegen" ? "create-folder" : "check", c, password, Data.S(c, "imapFolder"), report);
		};
        var user = Field("username");
        var host = Field("imapHost");
        folder = Field("imapFolder");
        Add(imapPanel, Pair(Labeled("E-Mail-Adresse", user), Gap(ActionBtn("Automatisch erkennen", delegate { execute("Automatisch erkennen"); }, "spark"), 0, 14, 0, 0)));
        Add(imapPanel, Pair(Labeled("IMAP-Server", host), Labeled("Benutzername (optional)", Field("imapUsername"))));
        Add(imapPanel, Pair(Labeled("Passwort · leer für gespeichertes", password.@field), Labeled("Entwurfsordner · leer für Suche", folder)));
        Add(imapPanel, Gap(Check("Passwort anzeigen", false, password.Show), 0, 0, 0, 13));
        // Only folders flagged selectable in the report are offered; with no report the list is
        // empty and no folder picker appears.
        string[] folders = Data.Rows(report, "folders").Where(delegate (Dictionary<string, object> f) { return Data.Yes(f, "selectable"); }).Select(delegate (Dictionary<string, object> f) { return Data.S(f, "name"); }).ToArray();
        // Picking a folder also updates the text field so both show the same value; a stored
        // folder that is not in the list leaves the picker unselected.
        if (folders.Length > 0) Add(imapPanel, Labeled("Ordner auf dem Server", Select(folders, Array.IndexOf(folders, Data.S(c, "imapFolder")), delegate (int i) { c["imapFolder"] = folders[i]; folder.Text = folders[i]; })));
        // The choices map to fixed values: anything other than tls shows STARTTLS, anything other
        // than password shows Microsoft, and only windows shows Windows storage.
        StackPanel options = V(
            Pair(Labeled("Port", Field("imapPort")), Labeled("Verschlüsselung", Select(new[] { "SSL/TLS", "STARTTLS" }, Data.S(c, "imapSecurity") == "tls" ? 0 : 1, delegate (int i) { c["imapSecurity"] = i == 0 ? "tls" : "starttls"; }))),
            Pair(Labeled("Anmeldung", Select(new[] { "Passwort", "Microsoft" }, Data.S(c, "imapAuth") == "password" ? 0 : 1, delegate (int i) { c["imapAuth"] = i == 0 ? "password" : "microsoft"; })), Labeled("Passwort speichern", Select(new[] { "Nur Sitzung", "Windows" }, Data.S(c, "imapPasswordMode") == "windows" ? 1 : 0, delegate (int i) { c["imapPasswordMode"] = i == 1 ? "windows" : "session"; }))));
        Add(imapPanel, Gap(new Expander { Header = "Weitere Optionen", Foreground = B(ink), Content = Gap(options, 0, 12, 0, 0) }, 0, 0, 0, 12));
        // Client ID and tenant for Microsoft sign-in.
        Grid graph = Add(panel, Pair(Labeled("Microsoft Client-ID", Field("clientId")), Labeled("Mandant", Field("tenant"))));
        Button create = ActionBtn("Ordner anlegen", delegate { execute("Ordner anlegen"); }, "folder");
        Action refresh = delegate {
            bool imap = Data.S(c, "mailType") == "imap";
            imapPanel.Visibility = imap ? Visibility.Visible : Visibility.Collapsed;
            // The Microsoft fields show for any chosen mail type except IMAP with password login;
            // for example, IMAP with Microsoft login shows both the IMAP panel and these fields.
            graph.Visibility = Data.S(c, "mailType") != "" && !(imap && Data.S(c, "imapAuth") == "password") ? Visibility.Visible : Visibility.Collapsed;
            create.Visibility = imapPanel.Visibility;
        };
        mail.SelectionChanged += delegate { refresh(); };
        // SelectionChanged bubbles up from the combo boxes inside the options, so changing the
        // login method there also re-runs refresh.
        options.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(delegate { refresh(); }));
        refresh();
        // Without a report, the stored warnings from settings are shown; with a folder warning,
        // the message adds the suggested folder; otherwise it reports success with the folder and
        // any settings warning.
        string message = report == null ? Data.S(settings, "folderSelectionWarning") + Data.S(settings, "credentialWarning") : Data.S(report, "folderWarning") != "" ? Data.S(report, "folderWarning") + " Vorschlag: " + Data.S(report, "suggestedFolder") : "Verbindung erfolgreich. " + Data.S(report, "folder") + " " + Data.S(report, "settingsWarning");
        // The note is green only for a report without a folder warning; every other note is amber.
        if (message != "") Add(panel, Gap(Note(message, Data.S(report, "folderWarning") == "" && report != null ? green : amber), 0, 0, 0, 14));
        Add(panel, Gap(create, 0, 0, 0, 10));
        Add(panel, Pair(ActionBtn("Verbindung testen", delegate { execute("Verbindung testen"); }), ActionBtn("Speichern", delegate { execute("Speichern"); }, null, true)));
        Popup("E-Mail-Einstellungen", panel, 752, null);
	}
	
    /// <summary>
    /// Trim removes the gap when one of the two names is missing.
    /// </summary>
    string Full(Dictionary<string, object> m) { return (Data.S(m, "firstName") + " " + Data.S(m, "surname")).Trim(); }
    /// <summary>What makes an address-book row one person: the key of the full name.</summary>
    string UniqueKey(Dictionary<string, object> m) { return Text.Key(Full(m)); }
    /// <summary>
    /// Gives a book row's address and language to the employee at index, or with index -1 to every
    /// employee with the row's unique key.
    /// </summary>
    void Fill(int index, Dictionary<string, object> row) {
        foreach (Dictionary<string, object> e in index < 0 ? employees.Where(delegate (Dictionary<string, object> x) { return UniqueKey(x) == UniqueKey(row); }).ToArray() : new[] { employees[index] }) { e["email"] = Data.S(row, "email"); e["language"] = Data.S(row, "language"); }
    }
	FrameworkElement Person(Dictionary<string, object> m) {
		string[] name = Full(m).Split(' ');
		// Initials are the first letters of the first two non-empty name words; for example, Anna
		// Maria Schmidt gives AM.
		string initials = string.Concat(name.Where(delegate (string s) { return s.Length > 0; }).Take(2).Select(delegate (string s) { return s.Substring(0, 1); })).ToUpperInvariant();
		Border avatar = Box(Align(T(initials, 13, red, 600), HorizontalAlignment.Center, VerticalAlignment.Center), redSoft, 19); avatar.Width = avatar.Height = 37;
		StackPanel text = V(T(Full(m), 14, ink, 600)); if (Data.S(m, "employeeId") != "") Add(text, T("Nr. " + Data.S(m, "employeeId"), 12, muted, 400));
		Grid wrap = G("Auto *", "*"); Add(wrap, avatar); Add(wrap, Gap(Align(text, HorizontalAlignment.Left, VerticalAlignment.Center), 11, 0, 0, 0), 1); return wrap;
	}
	void ChangeEntry(int idx) {
		// Edits go to a copy of the book row, so closing the dialog without saving leaves the book
		// as it was.
		Dictionary<string, object> row = idx < 0 ? new Dictionary<string, object>() : new Dictionary<string, object>(Data.Rows(book, "rows")[idx]);
		Action<string> save = delegate (string action) {
			if (action != "Speichern") return;
			row["firstName"] = Data.S(row, "firstName").Trim();
			row["surname"] = Data.S(row, "surname").Trim();
			// The address is trimmed and lowercased. An empty address is allowed and skips the
			// format check, which needs one @, a dot after it, and no spaces or angle brackets.
			string address = Data.S(row, "email").Trim().ToLower();
			if (address != "" && !Regex.IsMatch(address, "^[^@\\s<>]+@[^@\\s<>]+\\.[^@\\s<>]+$")) {
				Say("Bitte geben Sie eine gültige E-Mail-Adresse ein.", red); return; }
			row["email"] = address;
			// A new row is refused when another row already has the same unique key.
			Dictionary<string, object>[] rows = Data.Rows(book, "rows").ToArray();
			if (idx >= 0) {
				// When the edit changes the row's unique key and the user declines removing the
				// original, the edited row is added beside it; otherwise it replaces the original
				// in place.
				if (UniqueKey(rows[idx]) != UniqueKey(row) && !Confirm("Den ursprünglichen Eintrag wirklich löschen? Falsche Schreibweisen bei Namen können dadurch teilweise bestehen bleiben.", "Namensänderung", "OK")) rows = rows.Concat(new[] { row }).ToArray();
				else rows[idx] = row;
			}
			else if (!rows.Any(delegate (Dictionary<string, object> m) { return UniqueKey(m) == UniqueKey(row); })) rows = rows.Concat(new[] { row }).ToArray();
			else { Say("Dieser Mitarbeiter ist bereits im Adressbuch.", red); return; }
			book["rows"] = rows;
			Dictionary<string, object>[] seen = new Dictionary<string, object>[rows.Length];
			int fresh = 0;
			// Each row is compared with the later rows that have the same first name and surname,
			// ignoring case; a later row with the same address or with no address counts as a
			// merge partner.
			for (int i = 0; i < rows.Length; i++) {
				Dictionary<string, object> m = rows[i];
				var other = rows.Skip(i + 1).FirstOrDefault(delegate (Dictionary<string, object> n) { return string.Equals(Data.S(n, "firstName"), Data.S(m, "firstName"), StringComparison.OrdinalIgnoreCase) && string.Equals(Data.S(n, "surname"), Data.S(m, "surname"), StringComparison.OrdinalIgnoreCase); });
				bool merge = other != null && (Data.S(m, "email") == Data.S(other, "email") || Data.S(other, "email") == "");
				// Rows without such a partner are gathered at the front of seen and counted in
				// fresh; rows with one take data from it below. Every row goes through Fill.
				if (!merge) { seen[fresh++] = m; Fill(-1, m); continue; }
				// A merged row stays Manual if either side was entered manually, otherwise it
				// becomes Look-up. It takes the partner's language when its own is UNBEKANNT.
				m["emailSource"] = Data.S(other, "emailSource") == "Manual" || Data.S(m, "emailSource") == "Manual" ? "Manual" : "Look-up";
				if (Data.S(m, "language") == "UNBEKANNT" && Data.S(other, "language") != "UNBEKANNT") m["language"] = Data.S(other, "language");
				Fill(-1, m);
			}
			// A pending exported analysis becomes the current one before its contact entries are
			// replaced. Before any PDF was analysed there is no analysis, and only the book is
			// written.
			if (exported != null) { analysis = exported; exported = null; }
			if (analysis != null) Data.Obj(analysis, "contacts")["entries"] = Enumerable.Range(0, fresh).Select(delegate (int i) { return seen[i]; }).ToArray();
			book["rows"] = rows;
			// The book is written off the UI thread; the continuation runs back on the UI context
			// so it can update the window.
			Task.Run(delegate { Entries.Write(settings, book); }).ContinueWith(delegate (Task saved) {
				// A fault shows the inner exception's message, except the message "More data is
				// available.", which is replaced by a general notice.
				if (saved.IsFaulted) { Exception detail = saved.Exception == null ? null : saved.Exception.InnerException ?? saved.Exception; Say(detail != null && detail.Message != "More data is available." ? detail.Message : "Änderung konnte nicht gespeichert werden.", red); return; }
				if (analysis != null) analysis["annotation"] = Analysis.Write(settings, analysis);
				RefreshBook(); Say("Änderung gespeichert"); Draw();
			}, TaskScheduler.FromCurrentSynchronizationContext());
		};
		StackPanel actions = H(ActionBtn("Speichern", delegate { save("Speichern"); }, null, true));
		// Deleting drops every row with the same unique key and puts rows with an address before
		// rows without. It writes the book at once and rewrites the annotation, using only the
		// contacts part when analysis is the exported one.
		if (idx >= 0) Add(actions, Gap(ActionBtn("Löschen", delegate { if (!Confirm("Mitarbeiter „" + Full(row) + "“ wirklich löschen?", "Löschen", "OK")) return; Dictionary<string, object>[] rows = Data.Rows(book, "rows").Where(delegate (Dictionary<string, object> m) { return UniqueKey(m) != UniqueKey(row); }).ToArray(); Dictionary<string, object>[] kept = rows.Where(delegate (Dictionary<string, object> m) { return Data.S(m, "email") != ""; }).ToArray(); Dictionary<string, object>[] blank = rows.Where(delegate (Dictionary<string, object> m) { return Data.S(m, "email") == ""; }).ToArray(); book["rows"] = kept.Concat(blank).ToArray(); Entries.Write(settings, book); if (analysis != null) analysis["annotation"] = Analysis.Write(settings, analysis == exported ? Data.Obj(analysis, "contacts") : analysis); RefreshBook(); Draw(); Dismiss(); }), 10, 0, 0, 0));
		Popup(idx < 0 ? "Kontakt hinzufügen" : "Kontakt bearbeiten", V(
			Pair(Labeled("Vorname", Input(Data.S(row, "firstName"), delegate (string v) { row["firstName"] = v; }, 39)), Labeled("Nachname", Input(Data.S(row, "surname"), delegate (string v) { row["surname"] = v; }, 39))),
			Labeled("E-Mail-Adresse", Input(Data.S(row, "email"), delegate (string v) { row["email"] = v; }, 39)),
			Labeled("Sprache", Language(Data.S(row, "language"), delegate (string v) { row["language"] = v; })), actions), 540, null);
	}
	/// <summary>
	/// Builds the address-book page: a header with import, export and add actions, a search bar,
	/// the column header, the row list and a multi-selection delete. selection holds positions in
	/// rows, and indices holds the positions that match the current search.
	/// </summary>
	void Book(Grid area) {
		rows = Data.Rows(book, "rows");
		selection = new HashSet<int>();
		indices = new int[0];
		Action export = ExportMenu;
		// The number of rows without an address is the total minus the book's contactCount.
		Add(area, Header(rows.Length + " Mitarbeitende    ·    " + (rows.Length - Data.N(book, "contactCount")) + " ohne E-Mail-Adresse", H(
			ActionBtn("Importieren", delegate {
				string f = Pick("Kontakte|*.xlsx;*.csv", false).FirstOrDefault() ?? "";
				// Importing needs a chosen file and confirmation; the file is read in the
				// background.
				if (f.Length > 0 && Confirm("Adressen importieren? Vorhandene Einträge mit gleichem Namen werden ersetzt.", "Bitte bestätigen", "Fortfahren")) Run(async delegate {
					string[] lines = await Task.Factory.StartNew(delegate { return Excel.Open(settings, f); });
					// Names come from tab-separated lines with exactly two fields, skipping the
					// Name header line, and are lowercased for comparison.
					HashSet<string> names = new HashSet<string>(lines.Select(delegate (string s) { return s.Split('\t'); }).Where(delegate (string[] v) { return v.Length == 2 && v[0] != "Name"; }).Select(delegate (string[] v) { return v[0].ToLower(); }));
					Dictionary<string, object>[] kept = new Dictionary<string, object>[0];
					// kept collects the existing book rows whose full name appears in the imported
					// file.
					for (int i = 0; i < rows.Length; i++) if (names.Contains((Data.S(rows[i], "firstName") + " " + Data.S(rows[i], "surname")).Trim().ToLower())) kept = kept.Concat(new[] { rows[i] }).ToArray();
					// The analysis is rebuilt from the current sources and the imported lines, and
					// any exported analysis is dropped.
					analysis = Analysis.Build(settings, sources, lines); exported = null;
					// Each kept row takes the employee number and language from the new entry with
					// the same source file, page range and case-insensitive names.
					kept = kept.Select(delegate (Dictionary<string, object> m) {
						Dictionary<string, object> match = null;
						foreach (Dictionary<string, object> item in Data.Rows(Data.Obj(analysis, "contacts"), "entries"))
							if (Data.S(item, "sourceFile") == Data.S(m, "sourceFile") && Data.S(item, "pageRange") == Data.S(m, "pageRange") && Data.S(item, "firstName").ToLower() == Data.S(m, "firstName").ToLower() && Data.S(item, "surname").ToLower() == Data.S(m, "surname").ToLower()) { match = item; break; }
						if (match == null) return m;
						m["employeeId"] = Data.S(match, "employeeId"); m["language"] = Data.S(match, "language");
						return m;
					}).ToArray();
					IEnumerable<Dictionary<string, object>> current = Data.Rows(Data.Obj(analysis, "contacts"), "entries").ToList();
					// Each kept row replaces the first new entry it matches. Source file and page
					// range must agree; then either the name keys are equal, or the name words
					// decide. At least two words must be shared, and equal word counts must match
					// as sorted lists. Otherwise, the entry's words left after removing the shared
					// ones must stay unmatched by the row's words. For example, Müller Anna Maria
					// against Müller Anna shares Müller and Anna, and the leftover Maria is absent
					// from the row, so it matches.
					foreach (Dictionary<string, object> m in kept) { int i = current.ToList().FindIndex(delegate (Dictionary<string, object> item) {
						if (Data.S(item, "sourceFile") != Data.S(m, "sourceFile") || Data.S(item, "pageRange") != Data.S(m, "pageRange")) return false;
						if (Text.Key(Full(item)) == Text.Key(Full(m))) return true;
						var a = (Data.S(item, "surname") + " " + Data.S(item, "firstName")).Split(); var b = (Data.S(m, "surname") + " " + Data.S(m, "firstName")).Split();
						var matching = a.Intersect(b, StringComparer.OrdinalIgnoreCase).ToArray();
						if (matching.Length < 2) return false;
						if (a.Length == b.Length) { a = a.OrderBy(delegate (string s) { return s; }).ToArray(); b = b.OrderBy(delegate (string s) { return s; }).ToArray(); return a.SequenceEqual(b, StringComparer.OrdinalIgnoreCase); }
						List<string> keep = a.ToList();
						matching.ToList().ForEach(delegate (string s) { if (!item.ContainsKey("employeeId") || Data.S(item,"employeeId") != s) keep.Remove(s); });
						HashSet<string> unknown = new HashSet<string>(keep);
						b.ToList().ForEach(delegate (string s) { if (!m.ContainsKey("employeeId") || Data.S(m,"employeeId") != s) unknown.Remove(s); });
						return unknown.SetEquals(keep);
					}); if (i < 0) continue; current = current.Select(delegate (Dictionary<string, object> item, int j) { return i == j ? m : item; }).ToList(); }
					// The badge counts entries with an address after the import.
					Data.Obj(analysis, "contacts")["entries"] = current.ToArray(); Data.Obj(analysis, "contacts")["badge"] = current.Count(delegate (Dictionary<string, object> m) { return Data.S(m, "email") != ""; });
					analysis["annotation"] = Analysis.Write(settings, analysis);
					// The export time is stored as day.month.year, hours:minutes.
					analysis["contactExportedAt"] = DateTime.Now.ToString("d.M.yyyy, HH:mm");
					Persist(); RefreshBook(); bookSearch = ""; Draw();
					Say("Adressbuch importiert");
				}, false);
			}, "folder"), Gap(ActionBtn("Excel exportieren", export, "upload"), 9, 0, 9, 0), ActionBtn("Kontakt hinzufügen", delegate { ChangeEntry(-1); }, "plus", true))), 0, 0);
		// A contact list dropped on the page is imported by the engine (ImportBook).
		Drop(area, ImportBook);
		// Board rows, top to bottom: search bar, column header, scrolling list, page area.
		Grid board = Add(area, G("*", "52 38 * Auto"), 0, 1);
		list = V();
		viewport = Add(board, Scroll(list), 0, 2);
		pages = Add(board, V(), 0, 3);
		all = Check("", false, null); System.Windows.Automation.AutomationProperties.SetName(all, "Alle Suchergebnisse auswählen"); all.ToolTip = "Alle Treffer auf allen Seiten auswählen";
		checkboxes = new Dictionary<int, CheckBox>();
		count = T("", 14, muted, 600);
		sync = null;
		Button delete = ActionBtn("Auswahl löschen", DeleteSelection, null, true);
		// SyncSelection shows the count and the delete action while anything is selected, and the
		// header box's state; ToggleAll selects or clears every match of the search, on all pages.
		actions = H(count, Gap(delete, 14, 0, 0, 0)); sync = SyncSelection;
		all.Click += ToggleAll;
		// The header and the rows share the same column definition so the labels align with the
		// cells.
		Grid head = G("36 1.15* 1.4* .58* 22", "*"); string[] labels = { "Mitarbeitende", "E-Mail-Adresse", "Sprache" };
		Add(head, all, 0); for (int i = 0; i < 3; i++) Add(head, T(labels[i], 13, muted, 600), i + 1);
		Add(board, Box(head, fog, 8, null, 15, 0), 0, 1);

		Border searchField; Action<string> search = delegate (string text) {
			// Searching clears review-only mode. The trimmed text becomes the query, while
			// bookSearch keeps the raw text for restoring the field.
			query = (text ?? "").Trim(); reviewOnly = false;
			bookSearch = text ?? "";
			string needle = query.ToLowerInvariant();
			// A row matches when the lowercased query is empty or occurs in the full name or the
			// address.
			indices = Enumerable.Range(0, rows.Length).Where(delegate (int i) { return needle == "" || Full(rows[i]).ToLowerInvariant().Contains(needle) || Data.S(rows[i], "email").ToLowerInvariant().Contains(needle); }).ToArray();
			list.Children.Clear(); pages.Children.Clear(); checkboxes.Clear();
			foreach (int n in indices) {
				Dictionary<string, object> m = rows[n];
				Grid row = G("36 1.15* 1.4* .58* 22", "*");
				row.Cursor = System.Windows.Input.Cursors.Hand;
				System.Windows.Automation.AutomationProperties.SetName(row, (Data.S(m, "email") == "" ? "E‑Mail‑Adresse zuordnen: " : "Bearbeiten: ") + Full(m));
				// Checkbox state comes from selection, so marks survive a new search.
				CheckBox mark = Check("", selection.Contains(n), null); System.Windows.Automation.AutomationProperties.SetName(mark, "„" + Full(m) + "“ auswählen"); mark.Click += delegate { if (mark.IsChecked == true) selection.Add(n); else selection.Remove(n); sync(); };
				checkboxes[n] = mark; Add(row, mark, 0); Add(row, Person(m), 1);
				Add(row, Align(T(Data.S(m, "email"), 14, ink, 400), HorizontalAlignment.Left, VerticalAlignment.Center), 2);
				Add(row, Align(T(Data.S(m, "language"), 14, muted, 400), HorizontalAlignment.Left, VerticalAlignment.Center), 3);
				// Clicking a row opens the edit dialog for that book position.
				row.MouseLeftButtonUp += delegate { ChangeEntry(n); };
				Add(list, Box(row, "Transparent", 7, null, 18, 1));
			}
			viewport.ScrollToTop();
			sync();
		};
		TextBox searchBox = Search(out searchField, "Name oder E-Mail suchen", 310, Search);
		searchBox.Text = bookSearch;
		Add(board, Align(H(searchField, Gap(actions, 16, 0, 0, 0)), HorizontalAlignment.Left, VerticalAlignment.Top), 0, 0);
		// Runs the stored search once so the page opens with the previous filter; Search lists
		// the matches a hundred to a page.
		Search(bookSearch);
	}

	/// <summary>
	/// Has the engine write a copy of the export's contacts or passwords into a chosen folder after
	/// a warning; cancelling the warning or the folder dialog ends without writing.
	/// </summary>
	void SaveList(string kind, string filename) {
		if (!Confirm("Die Datei enthält " + (kind == "contacts" ? "Kontaktdaten" : "Passwörter im Klartext") + ". Speichern Sie sie getrennt von den PDFs in einem geschützten Ordner.", "Unverschlüsselte Kopie", "Ordner wählen")) return;
		string folder = Folder();
		if (folder == null) return;
		SaveResult(kind, filename, folder);
	}

	/// <summary>
	/// Accepts only .pdf paths, ignoring case, without duplicates. An unchanged list does nothing,
	/// and removing exactly one file gets its own wording. Confirmation is asked only once an
	/// analysis exists, since the change resets it.
	/// </summary>
	void ChangeFiles(IEnumerable<string> paths) { var next = paths.Where(delegate (string p) { return Path.GetExtension(p).ToLowerInvariant() == ".pdf"; }).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); if (sources.SequenceEqual(next)) return; var left = sources.Except(next, StringComparer.OrdinalIgnoreCase).ToList(); bool remove = left.Count == 1 && next.Count == sources.Count - 1; string one = remove ? "„" + Path.GetFileName(left[0]) + "“ wird aus der Auswahl entfernt. " : ""; if (analysis != null && !Confirm(one + "Die Zuordnung und der Zugriff auf die Entwürfe werden zurückgesetzt. Bereits gespeicherte Dateien bleiben erhalten.", remove ? "Quelldatei entfernen?" : "Auswahl ändern?", remove ? "Entfernen" : "Auswahl ändern")) return;
		// All work derived from the old selection is cleared before redrawing.
		sources = next; employees = new Dictionary<string, object>[0]; analysis = exported = jobReport = null; reviewOnly = false; query = "";
		Draw();
		Run(async delegate {
			// The await hands control back to the dispatcher before the build is queued.
			await Task.Delay(10);
			// jobReport was set to null above, so the build starts without a job report.
			Dictionary<string, object> built = await Task.Factory.StartNew(delegate { return Analysis.Build(settings, sources, jobReport); });
			// The build's source list replaces the selection.
			sources = Data.Paths(built, "sourceFiles").ToList();
			analysis = built; employees = Data.Rows(Data.Obj(analysis, "contacts"), "entries"); query = ""; bookSearch = "";
			analysis["annotation"] = Analysis.Write(settings, analysis);
			// Paging restarts at the first page, and review opens after the rebuild.
			Persist(); RefreshBook(); paging = 0; Draw(); Say("Arbeitsvorgang wiederhergestellt"); Review();
		}, false);
	}

	StackPanel FileRows() {
		StackPanel panel = V();
		foreach (string file in sources) {
			Grid row = G("Auto * Auto", "*");
			Add(row, Icon("page", muted, 20, 1.75), 0, 0);
			Add(row, Gap(T(Path.GetFileName(file), 14, ink, 600), 12, 0, 0, 0), 1);
			row.ToolTip = file;
			// The close button passes every other path, so ChangeFiles sees a single removal and,
			// when an analysis exists, asks with the remove wording.
			Add(row, Tool("close", "Datei entfernen", delegate { ChangeFiles(sources.Where(delegate (string p) { return p != file; })); }), 2);
			Add(panel, Gap(Box(row, fog, 10, line, 14, 9), 0, 0, 0, 7));
		}
		return panel;
	}
}
