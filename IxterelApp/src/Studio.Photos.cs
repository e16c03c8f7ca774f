/*
 * Runs the photo side of the studio window: it loads, orders, crops, straightens and saves the
 * photos, builds the image page, and opens a single PDF for the protection preview. The shared
 * list photos and the index selectedPhoto sit at the centre, and every action reads or changes
 * them. Slow image work runs inside Run on a Task.Run worker. Each processing step raises the
 * photo's revision and passes that number, with the result, to Apply. Page-building code redraws
 * through Draw once state has changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ixterel.App {
    partial class Studio : Window {
        /// <summary>
        /// Fills in missing first or last names from other photos that share the same linked value,
        /// when both are of a krankenkasse kind. Names are copied only when the group holds exactly
        /// one distinct complete name pair. Anonymous types compare by value, so Distinct merges
        /// equal pairs. For example, members named Anna Berg and Anna Bergen give two pairs, and
        /// nothing is copied. Any field the user typed by hand is kept.
        /// </summary>
        void LinkPhotos()
        {
            foreach (var photo in photos.Where(a => a.linked != "" && (a.first == "" || a.last == "")))
            {
                var names = photos.Where(a => a.linked == photo.linked && a.first != "" && a.last != "" && a.kind.StartsWith("krankenkasse")).Select(a => new { a.first, a.last }).Distinct().ToList();
                if (names.Count != 1 || !photo.kind.StartsWith("krankenkasse"))
                    continue;
                if (!photo.manualFirst)
                    photo.first = names[0].first;
                if (!photo.manualLast)
                    photo.last = names[0].last;
                if (!photo.manualName)
                    photo.name = Proposed(photo);
            }
        }

        void ChoosePhotos(bool replace, string[] paths = null)
        {
            // With no paths given, the file picker is opened. Dropped files arrive already filled
            // in.
            paths = paths ?? Pick(Photos, true);
            if (paths.Length == 0)
                return;
            // Replacing the selection would discard hand edits, so the user must confirm first.
            // Adding photos never asks.
            if (replace && photos.Any(p => p.Edited) && !Confirm("Auswahl ersetzen und manuelle Änderungen verwerfen?", "Bitte bestätigen", "Fortfahren"))
                return;
            Run(() => AddPhotos(null, null, replace, paths), true);
        }

        /// <summary>
        /// Opens a popup that applies one rotation, tilt, margin and crop choice to every photo.
        /// </summary>
        void FineBatch()
        {
            var turn = Select(new[] { "Keine Drehung", "90° links", "90° rechts", "180°" }, 0);
            var tilt = Input("0");
            var border = Input("0");
            var detect = Check("Dokumente neu zuschneiden", true);
            Popup("Alle Bilder bearbeiten", V(Note("Mit automatischem Zuschnitt wird jedes Bild vom Original aus bearbeitet. Ohne Zuschnitt bleiben die bisherigen Ecken erhalten."),
                Gap(detect, 0, 15, 0, 16), Labeled("Drehung", turn), Pair(Labeled("Neigung (−15 bis 15°)", tilt), Labeled("Rand je Seite (0 bis 20 %)", border)),
                ActionBtn("Auf alle anwenden", () => { double angle, frame;
                    // Input like "2,5" is read with the invariant culture after the comma becomes
                    // a point. NaN is checked separately because TryParse accepts "NaN", and NaN
                    // compares false, so it would slip past the range tests. Infinity fails the
                    // range tests.
                    if (!double.TryParse(tilt.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out angle) || !double.TryParse(border.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out frame) || double.IsNaN(angle) || double.IsNaN(frame) || Math.Abs(angle) > 15 || frame < 0 || frame > 20) { Warn("Bitte Werte im angegebenen Bereich eintragen."); return; }
                    // The rotation choice picks an offset of 0, -90, 90 or 180 that is added to
                    // the tilt, and the border percentage becomes a fraction. For example, "90°
                    // rechts" with tilt 2.5 and border 5 gives the angle 92.5 and the margin 0.05.
                    Dismiss(); Batch(true, true, angle + new[] { 0, -90, 90, 180 }[turn.SelectedIndex], frame / 100, detect.IsChecked == true); }, "spark", true)), 540);
        }

        void SelectPhoto(int index) { selectedPhoto = index; Draw(); }
        /// <summary>Picks the output format: 0 one PDF per photo, 1 one combined PDF, 2 JPEG files.</summary>
        void SelectOutput(int index) { format = index; Draw(); }
        /// <summary>A file name typed by hand is kept when recognition proposes another.</summary>
        static void MarkEdited(Photo photo) { photo.manualName = true; }

        /// <summary>
        /// Swaps the selected photo one place forward or back, and the selection moves with it. A
        /// step past either end does nothing.
        /// </summary>
        void MovePhoto(int step)
        {
            int index = selectedPhoto + step;
            if (index < 0 || index >= photos.Count)
                return;
            Photo item = photos[selectedPhoto];
            photos.RemoveAt(selectedPhoto);
            photos.Insert(index, item);
            selectedPhoto = index;
            Draw();
        }

        /// <summary>
        /// With crop false, the photos are only queued again for text recognition and no image work
        /// is done. With crop true, they are analysed again from the original image.
        /// </summary>
        void Batch(bool all, bool crop, double tilt = 0, double edge = 0, bool detect = true)
        {
            var selected = photos[selectedPhoto];
            if (!crop)
            {
                foreach (var photo in photos)
                {
                    photo.revision++;
                    photo.pending = true;
                    photo.reason = "Texterkennung läuft …";
                }
                RecognizePhotos();
                Draw();
                return;
            }
            // Only a single-photo auto crop asks before it overwrites a hand-made crop.
            if (!all && crop && selected.manualEdit && !Confirm("Manuellen Zuschnitt ersetzen?", "Bitte bestätigen", "Fortfahren"))
                return;
            // The batch itself goes to the engine through ProcessBatch, with these choices as its
            // options.
            opt = (tilt, edge, detect);
            Run(() => ProcessBatch(selected, all, null, true), true);
        }

        /// <summary>
        /// Opens the corner editor for the photo; saving there marks it as a manual edit.
        /// </summary>
        Task Corners(Photo photo)
        {
            return CornerEditor(photo);
        }

        /// <summary>
        /// Applies a toolbar action to the selected photo inside Run. A picture change or an editor
        /// that the action starts runs to its end. A preview with showGrid opens the crop frame
        /// (Cropper), starting from the frame that the action returns when the photo has no crop
        /// yet, which becomes its crop only when the frame is applied; with showCorners the action
        /// opens the corner editor itself. refreshPreview and actions without a preview redraw the
        /// page afterwards.
        /// </summary>
        void ApplyToSelected(Func<Photo, object> action, bool preview = false, bool showGrid = false, bool showCorners = false, bool refreshPreview = false)
        {
            if (selectedPhoto < 0) return;
            var photo = photos[selectedPhoto];
            Run(async () =>
            {
                var result = action(photo);
                if (result is Task task) await task;
                if (preview && showGrid && result is double[][] frame)
                {
                    await Cropper(photo, new[] { frame[0][0], frame[0][1], frame[2][0], frame[2][1] });
                }
                if (refreshPreview || !preview) Draw();
            }, false);
        }

        /// <summary>
        /// The four corners of a frame with the same margin in pixels on every side, as fractions
        /// of the picture; margin is a fraction of its height. For example, 0.025 on 1000×2000
        /// gives 0.05 from the left and right and 0.025 from the top and bottom.
        /// </summary>
        static double[][] Frame(Size original, double margin)
        {
            double x = margin * original.Height / original.Width, y = margin;
            return new[] { new[] { x, y }, new[] { 1 - x, y }, new[] { 1 - x, 1 - y }, new[] { x, 1 - y } };
        }

        /// <summary>
        /// The photo as edited, rendered by the engine for saving: mode 0 at full size, mode 2 as a
        /// PDF page. Runs on a worker.
        /// </summary>
        Dictionary<string, object> Render(Photo photo, int mode)
        {
            return bridge.Ask("picture", new { path = photo.file, digest = photo.digest, corners = photo.corners, angle = photo.angle, inset = photo.inset, trim = photo.trim, rotateText = photo.rotate, ocr = false, render = mode });
        }
        /// <summary>The width and height in pixels of a rendered picture.</summary>
        static Tuple<int, int> Size(Dictionary<string, object> render)
        {
            var image = Decode(Data.S(render, "picture"));
            return Tuple.Create(image.PixelWidth, image.PixelHeight);
        }
        /// <summary>Has the engine write a rendered picture as a PDF page at dpi.</summary>
        void SavePdf(Dictionary<string, object> render, string path, int dpi)
        {
            bridge.Ask("pdf", new { action = "save", picture = Data.S(render, "picture"), path, dpi });
        }
        /// <summary>Writes a rendered picture as a JPEG file of the given quality.</summary>
        static void SaveJpeg(Dictionary<string, object> render, string path, int quality)
        {
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(Decode(Data.S(render, "picture"))));
            using (var file = File.Create(path)) encoder.Save(file);
        }

        /// <summary>
        /// The protection preview's overview of protectPath from the engine: one entry a page, the
        /// first with the page count, each with its image. Without from, the engine opens the file
        /// anew with the old password; with it, it reads its open copy from that page on.
        /// </summary>
        Dictionary<string, object>[] PdfOverview(int? from = null)
        {
            return Data.Rows(bridge.Ask("pdf", new { action = "overview", path = protectPath, password = sourceKey, from }), "pages");
        }

        /// <summary>
        /// Format 0 writes one PDF per photo, format 1 one combined PDF, and format 2 JPEG files,
        /// as the button labels on the page show.
        /// </summary>
        void SavePhotos()
        {
            // Asks first if recognition is still running for a photo whose name could still
            // change.
            if (format != 1 && photos.Any(p => p.pending && !p.manualName) && !Confirm("Die Texterkennung läuft noch. Mit den aktuell angezeigten Dateinamen speichern?", "Bitte bestätigen", "Fortfahren"))
                return;
            // Separate outputs need a name on every photo. The combined output needs only
            // combinedName.
            if ((photos.Any(photo => string.IsNullOrWhiteSpace(photo.name)) && format != 1) || (format == 1 && string.IsNullOrWhiteSpace(combinedName)))
            {
                Warn("Bitte Dateinamen eintragen.");
                return;
            }
            string dir = Folder();
            if (dir == null)
                return;
            // First measures every photo by rendering it in mode 0, then asks once if any side is
            // larger than 1000 pixels.
            Run(async () =>
            {
                var sizeResult = new Dictionary<Photo, Tuple<int, int>>();
                foreach (var photo in photos)
                {
                    Status("Prüfe " + (photo.name == "" ? Path.GetFileNameWithoutExtension(photo.file) : photo.name) + " …");
                    sizeResult[photo] = await Task.Run(() => Size(Render(photo, 0)));
                }
                int oversized = sizeResult.Values.Count(v => v.Item1 > 1000 || v.Item2 > 1000);
                if (oversized > 0 && !Confirm(oversized + (oversized == 1 ? " Dokument überschreitet" : " Dokumente überschreiten") + " 1000 Pixel in Breite oder Höhe. Trotzdem speichern?", "Bitte bestätigen", "Fortfahren"))
                    return;
                Status("Dateien werden gespeichert …");
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(dir);
                    if ((format == 0 || format == 1) && !pdfUsable)
                        throw new InvalidOperationException("Im integrierten Python-Modul fehlt die Funktion zum Speichern von PDF-Dateien. Bitte das Modul durch eine aktuelle Fassung ersetzen und erneut starten. JPEG-Dateien können bereits gespeichert werden.");
                    // The combined PDF holds one page a photo, in the order of the strip, each
                    // rendered as format 0 renders it.
                    if (format == 1)
                    {
                        string combined = combinedName.Trim() + ".pdf";
                        bridge.Ask("pdf", new { action = "save", pages = photos.Select(photo => new { picture = Data.S(Render(photo, 2), "picture"), dpi = int.Parse(Data.S(photo.values, "pdf_dpi")) }).ToArray(), path = Path.Combine(dir, combined) });
                        Status("Gespeichert: " + combined);
                        return;
                    }
                    // Names are compared without regard to case within this save. A second
                    // "Rechnung.pdf" or "rechnung.pdf" becomes "rechnung (2).pdf", and a third
                    // gets "(3)".
                    var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    int n = 1;
                    foreach (var photo in photos)
                    {
                        var render = format == 0 ? Render(photo, 2) : Render(photo, 0);
                        string extension = format == 0 ? ".pdf" : ".jpg";
                        // An empty name falls back to the source file name without its extension.
                        string baseName = (string.IsNullOrWhiteSpace(photo.name) ? Path.GetFileNameWithoutExtension(photo.file) : photo.name).Trim();
                        string name = baseName + extension;
                        for (int i = 2; !used.Add(name); i++)
                            name = baseName + " (" + i + ")" + extension;
                        string path = Path.Combine(dir, name);
                        if (format == 0)
                            SavePdf(render, path, int.Parse(Data.S(photo.values, "pdf_dpi")));
                        else
                            SaveJpeg(render, path, 90);
                        Status("Gespeichert: " + name);
                        // Waits 350 ms between files but not after the last one, since n counts
                        // the photos saved so far.
                        if (n++ < photos.Count)
                            Thread.Sleep(350);
                    }
                });
                // Opens the output folder in the shell once all files are written.
                Process.Start(dir);
            }, false);
        }

        /// <summary>
        /// Builds the image page with a thumbnail strip, a work area and a details panel, laid out
        /// as the columns 110, * and 308. With no photos it shows only the drop target and returns
        /// before photos[selectedPhoto] is read.
        /// </summary>
        void Images(Grid area)
        {
            var buttons = H(ActionBtn("Bilder hinzufügen", () => ChoosePhotos(false), "plus"));
            if (photos.Count > 0)
            {
                buttons.Children.Add(Gap(ActionBtn("Alle automatisch bearbeiten", () => Batch(true, true), "spark"), 9, 0, 0, 0));
                buttons.Children.Add(Gap(ActionBtn(new[] { "PDFs erstellen", "PDF erstellen", "JPEG speichern" }[format], SavePhotos, "right", true, true), 9, 0, 0, 0));
            }
            // A photo counts as cropped when it has corners and is not just rotated.
            Add(area, Header(photos.Count == 0 ? "Bilder ausrichten und als PDF oder JPEG speichern" : photos.Count + (photos.Count == 1 ? " Bild" : " Bilder") + "    ·    " + photos.Count(p => p.corners != null && !p.onlyRotation) + " zugeschnitten", buttons), 0, 0, 1);
            Drop(area, files => ChoosePhotos(false, files));
            if (photos.Count == 0) { Empty(area, "image", "Bilder hier ablegen", "JPG, PNG, GIF, BMP, TIFF oder WebP", () => ChoosePhotos(false)); return; }
            var photo = photos[selectedPhoto];
            var col = Add(area, G("110 * 308", "*"), 0, 1, 1);
            var strip = V();
            if (photos.Count > 1)
                Add(strip, Gap(Align(H(Tool("prev", "Bild nach vorne", () => MovePhoto(-1), 34, 18), Tool("next", "Bild nach hinten", () => MovePhoto(1), 34, 18)), HorizontalAlignment.Center), 0, 0, 0, 6), 0, 0, 1);
            // The loop index is copied into index, so each thumbnail's click selects its own photo
            // and not the last one. The selected thumbnail scrolls into view once it has loaded.
            for (int k = 0; k < photos.Count; k++) { var p = photos[k]; bool selected = k == selectedPhoto; int index = k; var b = Click(new Image { Source = p.thumb, Width = 68, Height = 88 }, "Bild " + (k + 1), () => SelectPhoto(index), selected ? redSoft : fog, hover, selected ? red : line, 9, 7, 8); b.Width = 86; b.ToolTip = p.file; Add(strip, b, 0, 0, 1); Add(strip, Gap(Align(T("Bild " + (k + 1), 12, selected ? red : muted), HorizontalAlignment.Center), 0, 5, 0, 12), 0, 0, 1); if (selected) b.Loaded += delegate { b.BringIntoView(); }; }
            Add(col, Gap(Scroll(strip), 0, 0, 9, 0), 0, 0, 1);
            var work = G("*", "60 * Auto");
            // The crop tool's margin is ideal.Y divided by the image height, kept between 0.015
            // and 0.25. For example, 50 of 1000 gives 0.05, 400 of 1000 is cut to 0.25, and no
            // ideal gives 0.025. Removing the last photo leaves selectedPhoto at -1, and Draw then
            // shows the empty state.
            var bar = H(Click(H(Icon("spark", red, 18, 1.75), Gap(T("Auto-Zuschnitt", 14, red, 600), 8, 0, 0, 0)), "Auto-Zuschnitt", () => Batch(false, true), white, hover, line, 8, 13, 8),
                Gap(Rule(true), 12, 8, 9, 8), Tool("rotate", "90° drehen", () => ApplyToSelected(current => Adjust(current, Frame(current.original, 0.025), current.angle < 0 ? 0 : -current.angle, true, true))),
                Tool("crop", "Ausschnitt festlegen", () => ApplyToSelected(current => Frame(current.original, Math.Min(.25, Math.Max(.015, current.ideal == null ? 0.025 : current.ideal.Value.Y / current.original.Height))), preview: true, showGrid: true)),
                Tool("corners", "Vier Ecken anpassen", () => ApplyToSelected(current => Corners(current), preview: true, showCorners: true)),
                Tool("expand", "Original zeigen", () => ApplyToSelected(current => Adjust(current, null, current.angle < 0 ? 0 : -current.angle, true, true))), Tool("close", "Bild entfernen", delegate { photos.RemoveAt(selectedPhoto); selectedPhoto = Math.Min(selectedPhoto, photos.Count - 1); Draw(); }));
            work.Children.Add(Align(bar, HorizontalAlignment.Center));
            Add(work, Gap(ZoomTarget(new Image { Source = photo.image, Stretch = Stretch.Uniform }, Path.GetFileName(photo.file)), 12, 0, 12, 10), 0, 1, 1);
            // The slider shows the angle's offset from the nearest multiple of 90. For example, 93
            // gives 3 and 87 gives -3.
            var slider = new Slider { Minimum = -15, Maximum = 15, Value = photo.angle - Math.Round(photo.angle / 90) * 90, Width = 145, VerticalAlignment = VerticalAlignment.Center };
            var deg = T(slider.Value.ToString("0.0") + "°", 12, muted); deg.Width = 46;
            slider.ValueChanged += delegate { deg.Text = slider.Value.ToString("0.0") + "°"; };
            // The toolbar's changes are hand edits. "Übernehmen" applies the slider value with
            // rotate false. "90° links" rounds (angle − 90) / 90, so 0 becomes -90 and 93 becomes 0.
            Add(work, Gap(Align(H(T("Neigung", 13, muted), Gap(slider, 10, 0, 9, 0), deg, Tool("check", "Übernehmen", () => ApplyToSelected(current => Adjust(current, null, slider.Value, false, true), refreshPreview: true)), Tool("prev", "90° links", () => ApplyToSelected(current => Adjust(current, null, Math.Round((current.angle - 90) / 90) * 90, true, true)), 34, 18),
                Tool("minus", "Original verwenden", () => ApplyToSelected(current => Adjust(current, null, current.angle < 0 ? 0 : -current.angle, true, true)))), HorizontalAlignment.Center), 0, 0, 0, 12), 0, 2, 1);
            Add(col, Box(work, fog, 14, line, 0, 0), 1, 0, 1);
            var reason = Note(Reason(photo));
            var side = V(T("Dokumentdetails", 19, ink, 600), Gap(reason, 0, 6, 0, 13));
            // The auto flag is set while code writes into the box, so those writes are not taken
            // as user edits.
            var filename = Input(photo.name); bool auto = false;
            filename.TextChanged += delegate { if (!auto) { photo.name = filename.Text; MarkEdited(photo); } };
            Action propose = delegate { if (photo.manualName) return; auto = true; photo.name = Proposed(photo); filename.Text = photo.name; auto = false; };
            var keys = types.Keys.ToArray();
            // A kind picked here is kept when recognition proposes another. Changing to a kind
            // that is not krankenkasse clears the names that were not typed by hand, then
            // proposes a new file name unless the name was set by hand.
            var kind = Select(keys.Select(types.S).ToArray(), Array.IndexOf(keys, photo.kind), i => { photo.kind = keys[i]; photo.manualType = true; bool next = photo.kind.StartsWith("krankenkasse"); if (!next) { if (!photo.manualFirst) photo.first = ""; if (!photo.manualLast) photo.last = ""; } if (!photo.manualName) propose(); });
            // Typing a name marks that name as manual but frees the file name, so a new one is
            // proposed from the input.
            var first = Input(photo.first, v => { photo.first = v; photo.manualFirst = true; photo.manualName = false; propose(); }); var last = Input(photo.last, v => { photo.last = v; photo.manualLast = true; photo.manualName = false; propose(); });
            // Kept in a field so that other code can push changed values into these boxes without
            // marking them as edited.
            refreshFields = delegate { auto = true; first.Text = photo.first; last.Text = photo.last; filename.Text = photo.name; auto = false; };
            side.Children.Add(Labeled("Dokumenttyp", kind));
            side.Children.Add(Pair(Labeled("Vorname", first), Labeled("Nachname", last)));
            side.Children.Add(Labeled("Dateiname", filename));
            side.Children.Add(Gap(T("Ausgabe", 17, ink, 600), 0, 0, 0, 6));
            // n holds a copy of k for the click handler. The chosen option is shown with a red
            // icon and a tick.
            for (int k = 0; k < 3; k++) { int n = k; bool chosen = n == format; var option = G("Auto * Auto", "*"); Add(option, Icon(new[] { "page", "pages", "image" }[n], chosen ? red : muted, 20, 1.75), 0, 0, 1); Add(option, Gap(T(formats[n], 14, ink, 600), 10, 0, 0, 0), 1, 0, 1); if (chosen) Add(option, Icon("ok", red, 17, 2), 2, 0, 1); side.Children.Add(Gap(Click(option, formats[n], () => SelectOutput(n), chosen ? redSoft : white, fog, chosen ? red : line, 9, 12, 10), 0, 0, 0, 7)); }
            // The combined file name box appears only for the single-PDF format.
            if (format == 1) { var nameInput = Input(combinedName); nameInput.TextChanged += delegate { combinedName = nameInput.Text; }; side.Children.Add(Labeled("Gemeinsamer Dateiname", nameInput)); }
            side.Children.Add(Gap(T("Automatik", 17, ink, 600), 0, 10, 0, 9));
            var detectors = new[] { "Automatisch · CV + KI", "KI · Präzision", "Schnell · CV", "Nur Text drehen" };
            side.Children.Add(Select(detectors, detector, i => detector = i));
            side.Children.Add(Gap(Check("Text ausrichten", straighten, v => straighten = v), 0, 10, 0, 0));
            side.Children.Add(Gap(Check("Manuelle Zuschnitte behalten", keepManual, v => keepManual = v), 0, 10, 0, 13));
            side.Children.Add(Gap(ActionBtn("Stapeloptionen", FineBatch), 0, 0, 0, 8));
            side.Children.Add(ActionBtn("Alle Dokumente erkennen", () => Batch(true, false)));
            side.Children.Add(Gap(ActionBtn("Auswahl ersetzen", () => ChoosePhotos(true)), 0, 8, 0, 0));
            Add(col, Gap(Scroll(side), 23, 0, 0, 0), 2, 0, 1);
        }

        /// <summary>
        /// Stacks a PasswordBox and a collapsed TextBox in one grid cell, so a show toggle can
        /// switch between them. Both get the same automation name.
        /// </summary>
        Secret Password(string label, string value = "", Action<string> changed = null)
        {
            var secret = new Secret { hidden = new PasswordBox { Background = B(fog), Foreground = B(ink), CaretBrush = B(ink), BorderBrush = B(line), Height = 39, Padding = Pad(9, 6), VerticalContentAlignment = VerticalAlignment.Center, Password = value }, visible = Input(""), field = G("*", "*") };
            AutomationProperties.SetName(secret.hidden, label);
            AutomationProperties.SetName(secret.visible, label);
            Add(secret.field, secret.hidden);
            Add(secret.field, secret.visible);
            secret.visible.Visibility = Visibility.Collapsed;
            if (changed != null)
            {
                // Only the box that is shown at the moment reports changes, so one edit is not
                // reported twice.
                secret.hidden.PasswordChanged += delegate { if (!secret.shown) changed(secret.Value); };
                secret.visible.TextChanged += delegate { if (secret.shown) changed(secret.Value); };
            }
            return secret;
        }

        /// <summary>
        /// Takes exactly one PDF, from the picker or from a drop, and resets all preview state for
        /// it.
        /// </summary>
        void ChoosePdf(string[] files = null)
        {
            if (files == null)
                files = Pick(PDF, false);
            if (files.Length == 0)
                return;
            if (files.Length != 1)
            {
                Warn("Bitte genau eine PDF auswählen.");
                return;
            }
            protectPath = files[0];
            // The empty protectHash never equals a key built as path:password, so the next ViewPdf
            // loads the document in full.
            sourceKey = "";
            protectedPage = null;
            protectedIndex = protectedCount = 0;
            protectHash = "";
            // Proposes "<name>_geschützt" unless the user has typed an output name.
            if (!protectManual)
                protectName = Path.GetFileNameWithoutExtension(protectPath) + "_geschützt";
            // The page is drawn for the new file at once, so that the old-password field shows
            // when the overview fails.
            Draw();
            ViewPdf(0);
        }

        /// <summary>
        /// Loads the PDF overview on a worker, clamps the page index and renders that page's
        /// preview.
        /// </summary>
        void ViewPdf(int index)
        {
            Run(async () =>
            {
                string key = protectPath + ":" + sourceKey;
                // The key pairs path and old password. A changed key, such as a new password, leads
                // to the call without an argument.
                var pages = await Task.Run(() => protectHash == key ? PdfOverview(0) : PdfOverview());
                protectHash = key;
                // The page count comes from the first entry. A missing or bad count leaves 0, and
                // then 1 is used.
                protectedCount = 0; if (pages.Length > 0) int.TryParse(Data.S(pages[0], "count"), out protectedCount);
                if (protectedCount <= 0) protectedCount = 1;
                // Clamps the index to the pages. With 3 pages, 5 becomes 2 and -1 becomes 0.
                protectedIndex = index < 0 ? 0 : index >= protectedCount ? protectedCount - 1 : index;
                // No preview is made when the overview returned fewer entries than the chosen
                // index needs.
                protectedPage = protectedIndex < pages.Length ? await Task.Run(() => Decode(Data.S(pages[protectedIndex], "image"))) : null;
                Draw();
            }, false);
        }

        void Drop(Grid area, Action<string[]> accept)
        {
            area.AllowDrop = true;
            // A transparent background makes the whole area hit-testable, so drag events fire even
            // over empty space.
            area.Background = Brushes.Transparent;
            area.DragOver += (sender, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            area.Drop += (sender, e) =>
            {
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Drops are ignored while busy is set.
                if (paths != null && !busy)
                    accept(paths);
            };
        }

        /// <summary>
        /// Builds a centred, clickable placeholder in row 1 that calls open, just as the file
        /// button does.
        /// </summary>
        void Empty(Grid area, string icon, string label, string subtitle, Action open)
        {
            var empty = V(Align(Box(Icon(icon, red, 34, 1.75), redSoft, 19, null, 19, 19), HorizontalAlignment.Center),
                Gap(Align(T(label, 24, ink, 600), HorizontalAlignment.Center), 0, 18, 0, 9), Align(T(subtitle, 15, muted), HorizontalAlignment.Center),
                Gap(Align(H(Icon("upload", red, 19, 1.75), Gap(T("Dateien auswählen", 14, red, 600), 8, 0, 0, 0)), HorizontalAlignment.Center), 0, 24, 0, 0));
            Add(area, Click(Align(empty, HorizontalAlignment.Center), label, open, fog, hover, line, 18, 0, 0), 0, 1, 1);
        }
    }
}
