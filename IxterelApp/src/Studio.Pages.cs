/*
 * Loads pictures into the photo list, runs edge detection or crop-and-straighten over one photo or
 * all of them, applies a single corner or angle change, and opens a four-corner editor. AddPhotos,
 * ProcessBatch and Adjust each await Work first, send a "picture" request through Call and hand
 * the reply to ShowPhoto. Loops stop at the next picture once cancel is set, and per-picture
 * errors are gathered into one Popup instead of stopping the run. CornerEditor edits a copy of the
 * corners and writes them back only through Adjust.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Ixterel.App {
internal partial class Studio : Window {
  /// <summary>
  /// The options of the next batch: the tilt in degrees, the margin as a fraction of each side,
  /// and whether the corners are detected again.
  /// </summary>
  (double tilt, double edge, bool detect) opt = (0, 0, true);
  /// <summary>Lets Run's progress card render before the picture work starts.</summary>
  async Task Work() { await Dispatcher.Yield(DispatcherPriority.Background); }
  string[] PickPictures() { return Pick(Photos, true); }
  /// <summary>Loads the chosen or dropped pictures, or asks for them when none are given.</summary>
  async Task AddPhotos(object sender = null, RoutedEventArgs e = null, bool replace = false, string[] chosen = null) {
    await Work();
    var paths = chosen ?? PickPictures(); var loaded = new List<Photo>(); var failed = new List<string>();
    foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase)) {
      // Paths already loaded, compared case-insensitively, are skipped unless replacing, so
      // nothing in the existing list is touched.
      if (cancel) break; if (!replace && photos.Any(photo => photo.file.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
      var photo = new Photo { file = path }; status.Text = "Bild " + (loaded.Count + failed.Count + 1) + " von " + paths.Length + " laden …";
      try { ShowPhoto(photo, await Call("picture", new { path, quick = true })); loaded.Add(photo); } catch (Exception ex) { failed.Add(System.IO.Path.GetFileName(path) + " · " + ex.Message); }
    }
    // A cancelled replace keeps the old list. selectedPhoto points at the first new photo: with 3
    // photos kept and 2 loaded it becomes 3, and after a replace it is 0.
    if (loaded.Count > 0 && !(cancel && replace)) { if (replace) photos.Clear(); selectedPhoto = photos.Count; photos.AddRange(loaded); LinkPhotos(); Draw(); }
    if (failed.Count > 0) Popup("Bilder prüfen", Note(string.Join("\n", failed)));
  }
  async Task DetectAll(object _ = null, RoutedEventArgs e = null) { await ProcessBatch(null, true, null, false); }
  async Task ProcessBatch(Photo selected, bool all, double? manualTilt, bool crop) {
    // Options are read once, so changing them mid-run does not affect photos later in the batch.
    var optionTilt = manualTilt ?? opt.tilt; var optionEdge = opt.edge; var detect = opt.detect; var failed = new List<string>(); await Work();
    // ToArray takes a snapshot, so the loop is not affected if the photo list changes during the
    // awaited calls.
    var source = all ? photos.ToArray() : new[] { selected };
    int done = 0, skipped = 0;
    for (int i = 0; i < source.Length; i++) {
      // In a batch crop, photos edited by hand are left alone when keepManual is set and are
      // counted as skipped, not done.
      var photo = source[i]; if (cancel) break; if (all && crop && photo.manualEdit && keepManual) { skipped++; continue; } status.Text = (crop ? "Zuschneiden und ausrichten" : "Erkennen") + " · " + (++done) + " von " + source.Length;
      try {
        // Without detection, cropping reuses the stored corners and adds the tilt to the photo's
        // existing angle, so 2° stored plus 1° tilt sends 3°.
        var s = !crop || detect ? await Call("picture", photo.Args(false, crop && detect ? methods[detector] : null, false, straighten, optionTilt, optionEdge, all && photo.corners == null)) : await Call("picture", new { path = photo.file, digest = photo.digest, corners = photo.corners, mode = photo.corners == null && (crop && detect ? straighten : photo.rotate || straighten) ? "rotate" : null, angle = crop && detect ? optionTilt : photo.angle + optionTilt, inset = optionEdge, rotateText = crop && detect ? straighten : photo.rotate || straighten, ocr = false });
        // A reply with no corners keeps the previous ones. Any nonzero edge or tilt, or cropping
        // without detection, marks the photo as manually edited.
        if (crop) { if (Data.Arr(s, "corners").Length > 0) photo.corners = Data.Arr(s, "corners").Select(p => ((object[])p).Select(v => Convert.ToDouble(v)).ToArray()).ToArray(); photo.trim = null; photo.angle = crop && detect ? optionTilt : photo.angle + optionTilt; photo.inset = optionEdge; photo.rotate = crop && detect ? straighten : photo.rotate || straighten; photo.manualEdit = optionEdge != 0 || optionTilt != 0 || !detect; photo.review = Data.Yes(s, "review"); photo.onlyRotation = crop && detect ? Data.Yes(s, "rotationOnly") || detector == 3 : photo.onlyRotation || Data.S(s, "detector") == "manual"; if (photo.review) failed.Add(System.IO.Path.GetFileName(photo.file) + " · Ecken prüfen"); }
        ShowPhoto(photo, s);
      } catch (Exception ex) { photo.reason = "Bitte prüfen. " + ex.Message; failed.Add(System.IO.Path.GetFileName(photo.file) + " · " + ex.Message); }
    }
    LinkPhotos(); Draw();
    // Review flags count as failures: 10 photos with 2 skipped, 1 error and 1 flagged report 6
    // done, 2 kept, 2 to check.
    if (failed.Count > 0 || skipped > 0 || cancel) Popup("Stapelverarbeitung", Note((cancel ? "Abgebrochen. " : "") + (done - failed.Count) + " bearbeitet · " + skipped + " manuelle Zuschnitte beibehalten · " + failed.Count + " prüfen\n\n" + string.Join("\n", failed)));
  }

  /// <summary>
  /// saved must be computed before photo.corners is overwritten, and it compares references: only
  /// the photo's own corners array keeps its inset and its onlyRotation and review flags, while a
  /// fresh array clears them.
  /// </summary>
  async Task Adjust(Photo photo, double[][] points = null, double angle = 0, bool rotate = false, bool manual = false) { await Work(); double edge = manual && points == photo.corners ? photo.inset : 0; var s = await Call("picture", new { path = photo.file, digest = photo.digest, corners = points, angle, inset = edge, rotateText = rotate, ocr = false }); bool saved = points != null && points == photo.corners; photo.corners = points; photo.trim = null; photo.angle = angle; photo.inset = edge; photo.rotate = rotate; photo.manualEdit = manual; photo.onlyRotation = saved && photo.onlyRotation; photo.review = saved && photo.review; ShowPhoto(photo, s); Draw(); }

  /// <summary>
  /// The picture is scaled to fit 795×432, so 4000×3000 gives d=0.144 and a 576×432 canvas. Missing
  /// corners default to a 2% inset. Corners are stored as 0–1 fractions of that canvas. i copies k
  /// because the for variable is shared across closures. Dragging and one-pixel arrow nudges are
  /// both clamped to the canvas. Reset calls Adjust with no corners and clears the crop.
  /// </summary>
  async Task CornerEditor(Photo photo) { if (photo == null) return; await Work(); var s = await Call("picture", photo.Args(false, null, true, false, 0, 0, false)); var img = Decode(Data.S(s, "picture")); double d = Math.Min(795d / img.PixelWidth, 432d / img.PixelHeight), w = img.PixelWidth * d, h = img.PixelHeight * d; var canvas = new Canvas { Width = w, Height = h, Background = new ImageBrush(img) }; var outline = Add(canvas, new Polygon { Stroke = B("#E73431"), StrokeThickness = 2, Fill = B("#0CE73431") }, 0, 0, 1); double[][] points = photo.corners == null ? new double[][] { new double[]{.02, .02}, new double[]{.98, .02}, new double[]{.98, .98}, new double[]{.02, .98} } : photo.corners.Select(a => a.ToArray()).ToArray(); foreach (var p in points) outline.Points.Add(new Point(p[0] * w, p[1] * h)); for (int k = 0; k < 4; k++) { int i = k; var grip = Add(canvas, Box(Align(T((k + 1).ToString(), 12, "#FFFFFF", 600), HorizontalAlignment.Center, VerticalAlignment.Center), "#BD2525", 13, "#FFFFFF", 0, 0), 0, 0, 1); grip.Width = grip.Height = 25; grip.Cursor = Cursors.SizeAll; grip.Focusable = true; Action<double, double> move = (x, y) => { var pt = new Point(Math.Max(0d, Math.Min(w, x)), Math.Max(0d, Math.Min(h, y))); points[i] = new double[] { pt.X / w, pt.Y / h }; outline.Points[i] = pt; Canvas.SetLeft(grip, pt.X - 12.5); Canvas.SetTop(grip, pt.Y - 12.5); }; move(points[i][0] * w, points[i][1] * h); grip.MouseLeftButtonDown += (a, e) => { grip.Focus(); grip.CaptureMouse(); }; grip.MouseMove += (a, e) => { if (grip.IsMouseCaptured) { var pt = e.GetPosition(canvas); move(pt.X, pt.Y); } }; grip.MouseLeftButtonUp += (a, e) => grip.ReleaseMouseCapture(); grip.KeyDown += (a, e) => { var pt = outline.Points[i]; if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down) { move(pt.X + (e.Key == Key.Left ? -1 : e.Key == Key.Right ? 1 : 0), pt.Y + (e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0)); e.Handled = true; } }; } Popup("Dokumentecken anpassen", V(Box(canvas, "#252830", 12, null, 19, 19), Gap(Pair(ActionBtn("Zurücksetzen", () => Adjust(photo)), ActionBtn("Ecken speichern", () => Adjust(photo, points, photo.angle, straighten, true), null, true)), 0, 16, 0, 0)), 920); }
}

}
