/*
 * Builds the payroll screen of the main window and the dialogs opened from it: a header with file
 * and analysis status, a filterable table of employees, a list of excluded pages, and page and
 * person editors with preview images. Window state (sources, analysis, employees, query,
 * reviewOnly, exported) decides what each view shows. Actions send commands through Call or Job,
 * then replace analysis and employees or refresh the view. RecognitionIssue is the one rule for
 * whether a page needs attention, and Review, the row tooltips, the help panel and the page
 * switcher all depend on it. The last three methods prepare photo entries: ShowPhoto stores a
 * decoded picture and thumbnail, names the entry and queues text recognition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ixterel.App
{
    internal partial class Studio : Window
    {
        /// <summary>
        /// Rebuilds the whole view inside area from current state. The main header button moves
        /// through three stages: with an analysis but no employees it opens the excluded pages,
        /// before export it prepares the export, and after export it opens the result.
        /// </summary>
        void Payroll(Grid area)
        {
            // New paths are appended to the current sources, not swapped in; this code does not
            // remove duplicates before handing the combined sequence to ChangeFiles.
            Action<string[]> append = paths => ChangeFiles(sources.Concat(paths));
            Action add = delegate { append(Pick(PDF, true)); };
            Drop(area, append);
            var head = H(ActionBtn("PDFs hinzufügen", add, "plus", false, false));
            // Example: one source gives "1 PDF-Datei" and three give "3 PDF-Dateien"; with no
            // sources a prompt sentence is shown instead of a count.
            var status = sources.Count == 0
             ? "Abrechnungen und Bescheinigungen je Person zusammenstellen"
             : sources.Count + (sources.Count == 1 ? " PDF-Datei" : " PDF-Dateien");
            if (analysis != null)
            {
                status += "  ·  " + Data.N(analysis, "total") + " Seiten  ·  " + employees.Length + " Personen";
                // Label and icon are chosen separately: no employees gives "Seiten zuordnen", a
                // null exported gives "Export vorbereiten" with the right arrow, otherwise
                // "Ergebnis öffnen" with the folder icon.
                head.Children.Add(Gap(ActionBtn(employees.Length == 0 ? "Seiten zuordnen" : (exported == null ? "Export vorbereiten" : "Ergebnis öffnen"), delegate
                {
                    if (employees.Length == 0) Unassigned();
                    else if (exported == null) ExportOptions();
                    else Result();
                }, exported == null ? "right" : "folder", true, true), 10, 0, 0, 0));
            }
            else if (sources.Count > 0)
                head.Children.Add(Gap(ActionBtn("PDFs analysieren", delegate { Run(async delegate
                {
                    // Analysis is offered only when files are chosen but no analysis result exists
                    // yet.
                    await AnalyzeSources();
                }, false); }, "spark", true, false), 10, 0, 0, 0));
            Add(area, Header(status, head), 0, 0, 1);
            // With no sources the view ends at the empty state, which reuses the add action so
            // clicking it opens the same file picker.
            if (sources.Count == 0)
            {
                Empty(area, "pages", "Lohnunterlagen hier ablegen", "PDFs mit Abrechnungen, SV-Meldungen und Lohnsteuerbescheinigungen", add);
                return;
            }

            // Row 0 of bar holds the action strip; row 1 holds either the file list or the
            // employee table.
            var bar = Add(area, G("*", "Auto *"), 0, 1, 1);
            var actions = G("Auto * Auto", "*");
            if (analysis != null) Add(actions, ActionBtn("Quelldateien", delegate
            {
                Popup("Quelldateien", FileRows(), 710, null);
            }, "pages", false, false), 0, 0, 1);
            // Passing an empty array to ChangeFiles drops every chosen file.
            Add(actions, ActionBtn("Neue Auswahl", delegate { ChangeFiles(new string[0]); }, null, false, false), 2, 0, 1);
            Add(bar, Gap(actions, 0, 0, 0, 17), 0, 0, 1);
            // Before analysis only the file list can be shown, because the table needs analysis
            // results.
            if (analysis == null)
            {
                Add(actions, T("Zur Analyse ausgewählt", 18, ink, 600), 0, 0, 1);
                Add(bar, Scroll(FileRows()), 0, 1, 1);
                return;
            }

            var excluded = Data.Arr(analysis, "excluded");
            // The link to excluded pages appears only when there is at least one, and it opens the
            // same popup as the header button.
            if (excluded.Length > 0) Add(actions,Gap(Align(
                    Click(T(excluded.Length + " Seiten ohne Zuordnung", 14, amber, 600), "Seiten prüfen", Unassigned, white, hover, null, 8,
                        12, 8), HorizontalAlignment.Left, VerticalAlignment.Center), 14, 0, 0, 0), 1, 0, 1);
            var body = Add(bar, G("*", "Auto Auto * Auto"), 0, 1, 1);
            var rows = V();
            var info = T("", 13, muted, 400);
            // render clears and refills rows on every call; it runs once below for the first fill,
            // and again from the search and filter callbacks.
            Action render = delegate
            {
                rows.Children.Clear();
                int shown = 0;
                foreach (var m in employees)
                {
                    // The query is matched case-insensitively against name, number and e-mail
                    // joined by spaces, so an empty query matches every row and a query spanning
                    // two fields, such as a surname followed by a number, can also match.
                    if ((Full(m) + " " + Data.S(m, "employeeId") + " " + Data.S(m, "email")).IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (reviewOnly && !Review(m)) continue;
                    shown++;
                    // These column widths must stay equal to those of the title grid further down,
                    // or headings and cells stop lining up.
                    var grid = G("* 135 140 155 32", "*");
                    Add(grid, Person(m), 0, 0, 1);
                    Add(grid, T(Data.S(m, "period"), 14, null, 400), 1, 0, 1);
                    var docs = Data.Obj(m, "documents");
                    // Three badges in fixed order; each is green when documents holds at least one
                    // entry under its key and muted otherwise.
                    Add(grid, H(new[] { "payroll", "sv", "lst" }.Select(delegate(string key, int i)
                    {
                        var label = new[] { "Lohn", "SV", "LSt" }[i];
                        return Gap(Box(T(label, 12, Data.Arr(docs, key).Length > 0 ? green : muted, 600), fog, 5, null, 5, 4), 0, 0, 4, 0);
                    }).ToArray()), 2, 0, 1);
                    // The tooltip lists each distinct issue text once across all pages of the
                    // person; clean pages return "" and are dropped.
                    var problems = new[] { "payroll", "sv", "lst" }.SelectMany(k => Data.Rows(docs, k)).Select(RecognitionIssue).Where(x => x != "").Distinct().ToArray();
                    var needs = Review(m);
                    Add(grid, H(Icon(needs ? "alert" : "ok", needs ? amber : green, 16, 1.75), Gap(T(needs ? "Prüfen" : "Vollständig", 13, needs ? amber : green, 600), 6, 0, 0, 0)), 3, 0, 1);
                    Add(grid, Icon("next", muted, 16, 1.75), 4, 0, 1);
                    // foreach gives each closure its own m, so every row opens the editor for its
                    // own employee.
                    var row = Click(grid, Full(m), delegate { EditEmployee(m); }, white, hover, null, 7, 12, 9);
                    row.Height = 64;
                    if (problems.Length > 0) row.ToolTip = string.Join(Environment.NewLine, problems);
                    Add(rows, row, 0, 0, 1);
                    Add(rows, Rule(false), 0, 0, 1);
                }
                info.Text = shown + " von " + employees.Length + " Personen";
            };
            // The search callback stores the text in query, so a rebuilt view restores it through
            // field.Text.
            var field = Search(out var search,"Name, Nummer oder E-Mail", 265, v => { query = v; render(); });
            field.Text = query;
            var controls = G("Auto * Auto", "*");
            Add(controls, search, 0, 0, 1);
            // The count in the label is taken once over all employees and does not follow the
            // search text.
            Add(controls, Gap(Check("Nur zu prüfen (" + employees.Count(Review) + ")", reviewOnly, b => { reviewOnly = b; render(); }), 20, 0, 0, 0), 1, 0, 1);
            Add(controls, info, 2, 0, 1);
            Add(body, Gap(controls, 0, 0, 0, 14), 0, 0, 1);
            var titles = G("* 135 140 155 32", "*");
            int c = 0;
            foreach (var title in new[] { "Mitarbeitende", "Zeitraum", "Dokumente", "Status" })
                Add(titles, T(title, 13, muted, 600), c++, 0, 1);
            Add(body, Box(titles, fog, 8, null, 12, 12), 0, 1, 1);
            Add(body, Scroll(rows), 0, 2, 1);
            render();
            Add(body, Gap(Note("Zeile öffnen, um Seiten, Kontaktdaten und Abrechnungsmonat zu prüfen.", null), 0, 12, 0, 0), 0, 3, 1);
        }

        /// <summary>Turns on the "Nur zu prüfen" filter when any person still needs checking.</summary>
        void Review() { reviewOnly = employees.Any(Review); Draw(); }

        /// <summary>
        /// True when period, e-mail, first name or surname is empty, when any warning exists, or
        /// when any of the three document kinds has no entry or has a page with an issue. Example:
        /// a person with payroll and SV pages but no LSt page needs review even if every page was
        /// read cleanly.
        /// </summary>
        bool Review(Dictionary<string, object> m)
        {
            return Data.S(m, "period") == "" || Data.S(m, "email") == "" || Data.S(m, "firstName") == "" ||
                Data.S(m, "surname") == "" || Data.Arr(m, "warnings").Length > 0 || new[] { "sv", "lst", "payroll" }.Any(s =>
                    Data.Arr(Data.Obj(m, "documents"), s).Length == 0 || Data.Rows(Data.Obj(m, "documents"), s).Any(page => RecognitionIssue(page) != ""));
        }

        /// <summary>
        /// Asks for e-mail addresses of the people listed under plan.missing and returns without a
        /// popup when that list is empty.
        /// </summary>
        void PromptContacts()
        {
            var plan = Data.Obj(analysis, "plan");
            var missing = Data.Rows(plan, "missing");
            if (missing.Length == 0) return;
            var list = V(Gap(Note("Neue Personen im Adressbuch speichern. Auch leere Adressen werden danach nicht erneut abgefragt.", null), 0, 0, 0, 15));
            var entries = new List<Dictionary<string, object>>();
            foreach (var u in missing)
            {
                // The first listed index picks the employee whose names prefill the row.
                var m = employees[Convert.ToInt32(Data.Arr(u, "indexes").First())];
                var item = new Dictionary<string, object>
                {
                    {"firstName", Data.S(m, "firstName")}, {"surname", Data.S(m, "surname")},
                    {"email", ""}, {"language", Data.S(u, "language")}
                };
                // The input and language callbacks write into item, so entries holds the typed
                // values when save runs.
                entries.Add(item);
                var row = G("* 305 145", "*");
                Add(row, T(Full(m), 14, ink, 600), 0, 0, 1);
                Add(row, Gap(Input("", v => item["email"] = v.Trim(), 39), 0, 0, 10, 0), 1, 0, 1);
                Add(row, Language(Data.S(item, "language"), v => item["language"] = v), 2, 0, 1);
                Add(list, Gap(row, 0, 4, 0, 5), 0, 0, 1);
            }
            var save = ActionBtn("Speichern und weiter", delegate
            {
                // For each entry with a non-empty e-mail, contacts is set to copies of all such
                // entries and the contact command is sent with that entry's names; entries left
                // empty send nothing.
                foreach (var m in entries)
                {
                    if (Data.S(m, "email") != "")
                    {
                        analysis["contacts"] = entries.Where(x => Data.S(x, "email") != "")
                            .Select(x => new Dictionary<string, object>(x)).ToArray();
                        var p = new Dictionary<string, object> { { "firstName", Data.S(m, "firstName") }, { "surname", Data.S(m, "surname") } };
                        Call("payroll.contact.manage", p, () => "payroll-contact");
                    }
                }
                Dismiss();
                // The typed addresses then go to the people they belong to, and the book is reloaded.
                Run(new ContactCompletion { owner = this, plan = plan, entries = entries, missing = missing }.CompleteContacts);
            }, "check", true, false);
            Popup("E-Mail-Adressen ergänzen", list, 825, Align(H(Gap(ActionBtn("Später", Dismiss, null, false, false), 0, 0, 10, 0), save),
                HorizontalAlignment.Right, VerticalAlignment.Center));
        }

        /// <summary>
        /// Returns "" for a page that needs no attention, otherwise a German message. Unknown pages
        /// count as fine only with the employer-copy warning or a warning starting with
        /// "Lohnsteuerinformation". Recognised pages need name and personnel number, and payroll
        /// pages also a period. Example: an SV page without number gives "SV-Meldebescheinigung
        /// erkannt. Nicht gelesen: Personalnummer."; any type other than payroll or sv gets the
        /// wage tax label.
        /// </summary>
        static string RecognitionIssue(Dictionary<string, object> page)
        {
            string type = Data.S(page, "docType");
            if (type == "unknown")
            {
                if (Data.S(page, "warning") == "Arbeitgeberexemplar" ||
                    Data.S(page, "warning").StartsWith("Lohnsteuerinformation")) return "";
                return "Dokumenttyp nicht erkannt. " +
                    "Bitte Typ und Person auswählen.";
            }
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(Data.S(page, "name"))) missing.Add("Name");
            if (string.IsNullOrWhiteSpace(Data.S(page, "employeeId"))) missing.Add("Personalnummer");
            if (type == "payroll" && string.IsNullOrWhiteSpace(Data.S(page, "period"))) missing.Add("Abrechnungsmonat");
            if (missing.Count == 0) return "";
            var label = type == "payroll" ? "Entgeltabrechnung" : (type == "sv" ? "SV-Meldebescheinigung" : "Lohnsteuerbescheinigung");
            return label + " erkannt. Nicht gelesen: " + string.Join(", ", missing) + ".";
        }

        /// <summary>
        /// Builds the recognition help section and hands out update, which sets the reason for a
        /// page, hides the section when there is none and collapses the expanded parts. Until
        /// update runs the section is visible with an empty note, so both callers run it before
        /// showing the popup.
        /// </summary>
        StackPanel RecognitionHelp(out Action<Dictionary<string, object>> update)
        {
            var section = V();
            var reason = Note("", amber);
            var more = V();
            more.Visibility = Visibility.Collapsed;
            // Toggles the sample-document details open or closed.
            var offer = ActionBtn("Muster anbieten", delegate { more.Visibility = more.IsVisible ? Visibility.Collapsed : Visibility.Visible; }, "mail", false, false);
            Add(section, reason, 0, 0, 1);
            Add(section, Gap(offer, 0, 9, 0, 0), 0, 0, 1);
            Add(section, Gap(more, 0, 10, 0, 0), 0, 0, 1);
            Add(more, Note("Nur Muster mit vollständig erfundenen Daten senden", amber), 0, 0, 1);
            Add(more, Gap(Note("Erstellen Sie ein Test-PDF in Ihrer Lohnsoftware. Verwenden Sie auch für Firmen, Personalnummern und Beträge nur erfundene Angaben. Prüfen Sie Dateinamen und PDF-Eigenschaften. Senden Sie keine Originale, auch nicht geschwärzt.", ink), 0, 8, 0, 0), 0, 0, 1);
            Add(more, Gap(Note("YMPDF anonymisiert keine Dateien und fügt nichts an. Sie können das Problem auch ohne Muster beschreiben. PelroVia nutzt freiwillig eingesandte Beispiele zur Verbesserung der Erkennung.", null), 0, 8, 0, 0), 0, 0, 1);
            var privacy = Input("", null, 170);
            privacy.IsReadOnly = true;
            privacy.Visibility = Visibility.Collapsed;
            Add(more, Gap(ActionBtn("Datenschutzhinweise", delegate
            {
                // A second click hides the text; each opening reads the file from the resources
                // folder again.
                if (privacy.IsVisible) { privacy.Visibility = Visibility.Collapsed; return; }
                privacy.Text = File.ReadAllText(Path.Combine(Bridge.Resources, "DATENSCHUTZ_YMPDF_DE.txt"));
                privacy.Visibility = Visibility.Visible;
                privacy.ScrollToHome();
            }, null, false, false), 0, 9, 0, 0), 0, 0, 1);
            Add(more, privacy, 0, 0, 1);
            Add(more, Gap(Note("An support@pelrovia.example · Sie prüfen und versenden die E-Mail selbst.", null), 0, 10, 0, 0), 0, 0, 1);
            // Opens the default mail program through a mailto URI with a prefilled subject and
            // body and no attachment; if starting it throws, a warning box is shown instead.
            Add(more, Gap(ActionBtn("E-Mail ohne Anhang vorbereiten", delegate { Run(async delegate
            {
                try
                {
                    // Uri.EscapeDataString encodes spaces, umlauts and CRLF breaks so the whole
                    // template stays one valid URI.
                    Process.Start("mailto:support@pelrovia.example?subject=" + Uri.EscapeDataString("YMPDF: Dokumenterkennung verbessern") +
                    "&body=" + Uri.EscapeDataString("YMPDF Version: " + App.Version + "\r\n" +
                    "Quell-PDF und angebotene Seite: \r\nDokumenttyp: \r\nArbeitgeber/Unternehmen: \r\nPerson: \r\nZeitraum: \r\n" +
                    "Angezeigte Seite: \r\nErwartetes Ergebnis: \r\nZusätzliche Anmerkungen: \r\n\r\n" +
                    "Für ein Muster erstelle ich ein Test-PDF mit ausschließlich erfundenen Daten in meiner Lohnsoftware. " +
                    "Die Datei enthält keine echten Namen, Anschriften, Personal- oder Versicherungsnummern, steuerlichen Kennzeichen, Löhne, Beträge, Kontodaten oder Unterschriften. " +
                    "Ich habe den Dateinamen und die PDF-Eigenschaften geprüft, sende keine Originale und füge keine echten Kundendokumente an. Wenn ich das PDF sende, dürfen der Absender und PelroVia die erfundenen Muster innerhalb von 5 Jahren und 30 Tagen nach der Bereitstellung zur Verbesserung der Erkennung kopieren und rechtlich vervielfältigen. Das Patent bleibt unberührt.\r\n"));
                }catch(Exception){MessageBox.Show("E-Mail-Programm oder Ablageordner konnte nicht geöffnet werden.", App.Title, MessageBoxButton.OK, MessageBoxImage.Warning);}
            }, false); }, "mail", true, false), 0, 9, 0, 0), 0, 0, 1);
            update = delegate (Dictionary<string, object> page)
            {
                reason.Text = RecognitionIssue(page);
                section.Visibility = reason.Text == "" ? Visibility.Collapsed : Visibility.Visible;
                // The chained assignment collapses the details and the privacy text, so each newly
                // shown page starts folded.
                more.Visibility = privacy.Visibility = Visibility.Collapsed;
            };
            return section;
        }

        /// <summary>
        /// Lists the excluded entries by their text; the clicked position goes to AssignPage, which
        /// reads the unassigned rows by that same index, so both lists must keep the same order.
        /// </summary>
        void Unassigned()
        {
            var rows = V(Note("Diese Seiten sind vom Export ausgeschlossen. Öffnen Sie eine Seite, um Dokumenttyp und Person zu prüfen.", null));
            var skipped = Data.Arr(analysis, "excluded");
            for (int i = 0; i < skipped.Length; i++)
            {
                // A copy of i per pass, since the for variable is shared by all closures and would
                // hold skipped.Length when clicked.
                var j = i;
                Add(rows, Gap(Click(Note(Convert.ToString(skipped[i]), ink), "Seite zuordnen", delegate { AssignPage(j); }, fog, hover, line, 8, 12, 10), 0, 9, 0, 0), 0, 0, 1);
            }
            Popup("Seiten ohne Zuordnung", rows, 715, null);
        }

        void AssignPage(int index)
        {
            var pages = Data.Rows(analysis, "unassigned");
            var pg = pages[index];
            // keys order must match the labels of kind, with index 0 standing for "unknown".
            var keys = new[] { "unknown", "payroll", "sv", "lst" };
            // A docType not in keys gives IndexOf -1, which Math.Max turns into index 0.
            var kind = Select(new[] { "Dokumenttyp auswählen", "Abrechnung", "Sozialversicherung", "Lohnsteuerbescheinigung" }, Math.Max(0, Array.IndexOf(keys, Data.S(pg, "docType"))), delegate { });
            // Entry 0 is "Neue Person …", so employee k sits at list index k + 1; the assign
            // handler subtracts 1.
            var list = Select(new[] { "Neue Person …" }.Concat(employees.Select(delegate(Dictionary<string, object> m)
            {
                return Full(m) + " · " + Data.S(m, "employeeId") + " · " + Data.S(m, "period");
            })).ToArray(), 0, delegate { });
            var first = Input("", null, 39);
            var last = Input("", null, 39);
            var period = Input(Data.S(pg, "period"), null, 39);
            var fields = V(Pair(Labeled("Vorname", first), Labeled("Nachname", last)), Labeled("Monat und Jahr", period));
            // Name fields are shown only for a new person; they start visible because index 0 is
            // preselected.
            list.SelectionChanged += delegate { fields.Visibility = list.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed; };
            var form = V(Labeled("Dokumenttyp", kind), Labeled("Zuordnen zu", list), fields);
            var img = new Image { Height = 405, Stretch = Stretch.Uniform };
            var pane = G("* 24 375", "*");
            Add(pane, V(Note(Data.S(pg, "fileName") + " · Seite " + Data.N(pg, "pageNo"), null),
                Gap(Box(ZoomTarget(img, Data.S(pg, "fileName")), fog, 8, null, 8, 8), 0, 10, 0, 0)), 0, 0, 1);
            Add(pane, form, 2, 0, 1);
            var add = ActionBtn("Seite zuordnen", delegate
            {
                // For a new person only the typed names are sent on; the other keys of this
                // dictionary are not read here.
                var m = list.SelectedIndex == 0
                    ? new Dictionary<string, object> { { "firstName", first.Text.Trim() }, { "surname", last.Text.Trim() }, { "email", "" }, { "language", "de" }, { "payload", "{}" } }
                    : employees[list.SelectedIndex - 1];
                var p = new Dictionary<string, object>
                {
                    {"fileName", Data.S(pg, "fileName")}, {"pageNo", Data.N(pg, "pageNo")}, {"type", keys[kind.SelectedIndex]},
                    {"firstName", m["firstName"]}, {"surname", m["surname"]}, {"period", period.Text.Trim()}
                };
                // The returned state replaces analysis and employees; the list reopens while pages
                // remain, otherwise the popup closes.
                var res = Call("payroll.page.assign", p, () => "payroll-assign");
                analysis = Data.Obj(res, "state");
                employees = Data.Rows(analysis, "employees");
                if (Data.N(analysis, "unassignedCount") > 0) Unassigned(); else Dismiss();
            }, "check", true, false);
            Add(form, Gap(add, 0, 9, 0, 0), 0, 0, 1);
            var help = RecognitionHelp(out var helpUpdate);
            Add(form, Gap(help, 0, 12, 0, 0), 0, 0, 1);
            helpUpdate(pg);
            // The popup opens first and the preview loads after it; on failure Alert shows the
            // message and the image stays empty.
            Run(async delegate
            {
                Popup("Seite zuordnen", pane, 785, null);
                try
                {
                    // Previews are addressed as file name, "#", page number.
                    var res = await Job("payroll.preview", new Dictionary<string, object> { { "id", Data.S(pg, "fileName") + "#" + pg["pageNo"] } }, () => "payroll-page");
                    BitmapImage bmp = Decode(Data.S(res, "image"));
                    img.Source = bmp;
                }
                catch (Exception ex) { Warn(ex.Message); }
            }, false);
        }

        /// <summary>
        /// Opens a person editor with name, period, e-mail and language fields, filtered warnings
        /// and a page switcher with preview.
        /// </summary>
        void EditEmployee(Dictionary<string, object> m)
        {
            var first = Input(Data.S(m, "firstName"), null, 39);
            var last = Input(Data.S(m, "surname"), null, 39);
            var period = Input(Data.S(m, "period"), null, 39);
            var email = Input(Data.S(m, "email"), null, 39);
            string lang = Data.S(m, "language");
            var language = Language(lang, v => lang = v);
            var rows = V(Pair(Labeled("Vorname", first), Labeled("Nachname", last)), Labeled("Monat und Jahr", period),
                Labeled("E-Mail-Adresse", email), Labeled("Sprache", language));
            // Warnings are split on ';', trimmed and deduplicated, and parts ending in "nicht
            // erkannt" are skipped. Example: "Name nicht erkannt; E-Mail fehlt" shows only "E-Mail
            // fehlt".
            foreach (var notice in Data.Arr(m, "warnings")
                .SelectMany(x => Convert.ToString(x).Split(';'))
                .Select(x => x.Trim()).Distinct())
                if (!notice.EndsWith("nicht erkannt")) Add(rows, Note(notice, amber), 0, 0, 1);
            var pages = new[] { "payroll", "sv", "lst" }.SelectMany(s => Data.Rows(Data.Obj(m, "documents"), s)).ToArray();
            var help = RecognitionHelp(out var helpUpdate);
            var img = new Image { Height = 405, Stretch = Stretch.Uniform };
            var msg = Note("", null);
            // generation counts preview requests so that only the latest one may set the image.
            int generation = 0;
            Action<int> open = delegate(int i)
            {
                // With no pages at all there is nothing to index, help for or preview.
                if (pages.Length == 0) return;
                var pg = pages[i];
                helpUpdate(pg);
                var key = Data.S(pg, "fileName") + "#" + Data.S(pg, "pageNo");
                Run(async delegate
                {
                    // Example: opening page 1 and then page 2 quickly gives tickets 1 and 2; when
                    // page 1's preview arrives generation is 2, so it is dropped.
                    int ticket = ++generation;
                    img.Source = null;
                    msg.Text = "Vorschau wird geladen ...";
                    try
                    {
                        var res = await Job("payroll.preview", new Dictionary<string, object> { { "id", key } }, () => "payroll-detail");
                        BitmapImage bmp = Decode(Data.S(res, "image"));
                        if (ticket != generation) return;
                        img.Source = bmp; msg.Text = "";
                    }
                    catch (Exception ex) { if (ticket != generation) return; img.Source = null; msg.Text = ""; Warn(ex.Message); }
                }, false);
            };
            // Starts at the first page with an issue, or at page 0 when FindIndex returns -1.
            int start = Math.Max(0, Array.FindIndex(pages, delegate(Dictionary<string, object> p) { return RecognitionIssue(p) != ""; }));
            if (pages.Length > 0) helpUpdate(pages[start]);
            // Pages with an issue are marked "Prüfen" in the switcher, and choosing one calls
            // open.
            var switcher = Select(pages.Select(delegate(Dictionary<string, object> p)
            {
                return Data.S(p, "fileName") + " · S. " + Data.S(p, "pageNo") + (RecognitionIssue(p) == "" ? "" : " · Prüfen");
            }).ToArray(), start, open);
            var apply = ActionBtn("Änderungen übernehmen", delegate
            {
                // With no indexes FirstOrDefault yields null, and Convert.ToInt32(null) gives 0,
                // so index 0 is used.
                int i = Convert.ToInt32(Data.Arr(m, "indexes").FirstOrDefault());
                var plan = Data.Obj(analysis, "plan");
                // Only the plan row whose first index equals the person's first index is updated,
                // with that row's indexes; the contact command also runs when a deferred contact
                // is set. If no row matches, a message box explains this.
                foreach (Dictionary<string, object> row in Data.Rows(plan, "existing"))
                {
                    if (Convert.ToInt32(Data.Arr(row, "indexes").FirstOrDefault()) != i) continue;
                    var p = new Dictionary<string, object>
                    {
                        {"analysis", Data.S(analysis, "analysis")}, {"indexes", Data.Arr(row, "indexes")},
                        {"firstName", first.Text.Trim()}, {"surname", last.Text.Trim()},
                        {"period", period.Text.Trim()}, {"email", email.Text.Trim()}, {"language", lang}
                    };
                    // The returned state replaces analysis and employees, as a page assignment's does.
                    var res = Call("payroll.employee.override", p, () => "payroll-override");
                    analysis = Data.Obj(res, "state");
                    employees = Data.Rows(analysis, "employees");
                    var deferred = Data.S(analysis, "deferredContact");
                    if (!string.IsNullOrEmpty(deferred)) Call("payroll.contact.manage", new Dictionary<string, object> { { "firstName", first.Text.Trim() }, { "surname", last.Text.Trim() } }, () => "payroll-contact");
                    Draw(); Dismiss(); return;
                }
                MessageBox.Show("Nicht erkannte Seiten fehlen für diese Person. Nutzen Sie die gestrichelte Kachel.");
            }, "check", true, false);
            Add(rows, Gap(apply, 0, 12, 0, 0), 0, 0, 1);
            Add(rows, Gap(help, 0, 10, 0, 0), 0, 0, 1);
            var pane = G("* 24 375", "*");
            Add(pane, V(switcher, Gap(Box(ZoomTarget(img, Full(m)), fog, 8, null, 8, 8), 0, 10, 0, 0), msg), 0, 0, 1);
            Add(pane, rows, 2, 0, 1);
            Popup(Full(m), pane, 930, null);
            // The popup is already shown when open loads the first preview.
            open(start);
        }

        /// <summary>
        /// Uses the title from types for the kind, or the file name without extension when kind is
        /// empty, then adds the trimmed person name after a dash. Example: no kind, file
        /// "scan1.jpg" and only a first name set gives "scan1 – " and that name.
        /// </summary>
        string Proposed(Photo photo)
        {
            string title = photo.kind == "" ? Path.GetFileNameWithoutExtension(photo.file) : Data.S(types, photo.kind);
            string person = (photo.first + " " + photo.last).Trim();
            return title + (person == "" ? "" : " – " + person);
        }

        void ShowPhoto(Photo photo, Dictionary<string, object> res)
        {
            photo.digest = Data.S(res, "digest");
            photo.image = Decode(Data.S(res, "picture"));
            // The first picture of a photo is its original; a reply may bring the ideal margin and
            // the picture's values.
            if (photo.original == default(Size)) photo.original = new Size(photo.image.PixelWidth, photo.image.PixelHeight);
            var ideal = Data.Arr(res, "ideal"); if (ideal.Length == 2) photo.ideal = new Point(Convert.ToDouble(ideal[0]), Convert.ToDouble(ideal[1]));
            photo.values = Data.Obj(res, "values") ?? photo.values;
            // Scales the longest side to at most 156 pixels and never enlarges. Example: 3120 ×
            // 2080 gives 156 / 3120 = 0.05 and a 156 × 104 thumbnail; 100 × 80 keeps scale 1.
            double scale = Math.Min(1, 156.0 / Math.Max(photo.image.PixelWidth, photo.image.PixelHeight));
            photo.thumb = new TransformedBitmap(photo.image, new ScaleTransform(scale, scale));
            // Marks a new picture version as pending before RecognizePhotos reads it.
            photo.revision++;
            photo.pending = true;
            photo.reason = "Texterkennung läuft …";
            // A name the user set by hand is kept; otherwise the proposed name follows the new
            // data.
            if (!photo.manualName) photo.name = Proposed(photo);
            RecognizePhotos();
        }

        string Reason(Photo photo)
        {
            // Review entries get a prefix before the reason: the corner hint when only rotation
            // applies, the crop hint otherwise; entries not under review show the reason alone.
            return (photo.review ? photo.onlyRotation ? "Keine sicheren Ränder. Ecken manuell setzen. " : "Zuschnitt prüfen. " : "") + photo.reason;
        }
    }
}
