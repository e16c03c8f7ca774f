/*
 * Main-window logic for previewing scans, running background work behind a blocking overlay and
 * starting up. OnLoaded hands Init to Run, which sets busy, covers the window with a progress card
 * and disables the body and any dialog. Init queries the backend through Call, sets the theme,
 * legacy and acceptance flags, and then either runs Enter (optional import, settings, address
 * book) or just draws. Shared fields such as busy, cancel, ready, dialog and zoomLayer decide
 * which keys OnKeyDown handles and what Run re-enables when it finishes. OpenZoom adds a
 * full-window zoom overlay, and Secret swaps a password between a masked and a plain field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace Ixterel.App {
 internal partial class Studio : Window {
  /// <summary>
  /// Per-scan record holding the file, its digest, detected corners, angle, inset, trim and
  /// rotation, plus recognized names and flags recording which fields were set by hand.
  /// </summary>
  private class Photo {
   public string file, digest, name = "", kind = "", first = "", last = "";
   public int revision; public bool pending, review, onlyRotation, manualType, manualFirst, manualLast, manualName, manualEdit, rotate;
   public double[][] corners; public double angle, inset; public double[] trim;
   // The original picture's size, the margin the engine found ideal (its Y in pixels) and the
   // picture's values from the engine, such as pdf_dpi.
   public Size original; public Point? ideal; public Dictionary<string, object> values;
   public string reason = "Dokument erkennen oder Angaben ergänzen.", linked = "";
   public BitmapSource image, thumb;
   /// <summary>
   /// True as soon as any field carries a manual flag.
   /// </summary>
   public bool Edited { get { return manualType || manualFirst || manualLast || manualName || manualEdit; } }
   /// <summary>
   /// Builds the backend argument object. With mode null it sends the stored corners, angle, inset,
   /// trim and rotate. With a mode it sends null corners and trim, uses tilt and edge as angle and
   /// inset, and uses auto as rotateText.
   /// </summary>
   public object Args(bool ocr = false, string mode = null, bool original = false, bool auto = false, double tilt = 0, double edge = 0, bool fallback = false) {
    return new { path = file, digest, corners = mode == null ? corners : null, angle = mode == null ? angle : tilt, inset = mode == null ? inset : edge,
     fallback, trim = mode == null ? trim : null, mode, rotateText = mode == null ? rotate : auto, ocr, original };
   }
  }
  /// <summary>
  /// Only one zoom overlay can exist, and the previously focused element is saved in zoomReturn.
  /// </summary>
  private void OpenZoom(BitmapSource source, string title) {
   if (zoomLayer != null) return;
   zoomReturn = Keyboard.FocusedElement as FrameworkElement;
   var layer = G("*", "Auto *"); var inner = G("* Auto", "*");
   Add(inner, T(title, 16, ink, 600), 0, 0);
   var image = new Image { Source = source, Stretch = Stretch.Uniform, Cursor = Cursors.Hand };
   RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
   var scroll = new ScrollViewer { Content = image, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
    VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalContentAlignment = HorizontalAlignment.Center,
    VerticalContentAlignment = VerticalAlignment.Center, CanContentScroll = false };
   var percent = T("100 %", 14, ink, 600); percent.Width = 68; percent.TextAlignment = TextAlignment.Center;
   double zoom = 1;
   Action<double> set = delegate (double target) {
    // Zoom is clamped to 1–6, where 1 means the whole image fits the viewport.
    zoom = Math.Max(1, Math.Min(6, target));
    // The fit scale leaves a 14-pixel margin. A 1600×1200 bitmap in an 814×614 viewer fits at
    // min(800/1600, 600/1200) = 0.5, so zoom 2 gives scale 1 and a 1600×1200 image.
    var scale = zoom * Math.Min(Math.Max(1, scroll.ActualWidth - 14) / source.PixelWidth, Math.Max(1, scroll.ActualHeight - 14) / source.PixelHeight);
    // The visible centre is taken as a fraction of the old extent before resizing, so the same
    // spot stays centred. Math.Max(1, …) avoids dividing by zero before the first layout pass.
    var centerX = (scroll.HorizontalOffset + scroll.ViewportWidth / 2) / Math.Max(1, scroll.ExtentWidth);
    var centerY = (scroll.VerticalOffset + scroll.ViewportHeight / 2) / Math.Max(1, scroll.ExtentHeight);
    image.Width = source.PixelWidth * scale; image.Height = source.PixelHeight * scale;
    percent.Text = Math.Round(zoom * 100) + " %";
    // Scrolls to put the remembered fraction back in the middle of the resized image, never below
    // offset 0.
    scroll.ScrollToHorizontalOffset(Math.Max(0, image.Width * centerX - scroll.ViewportWidth / 2));
    scroll.ScrollToVerticalOffset(Math.Max(0, image.Height * centerY - scroll.ViewportHeight / 2));
   };
   var close = Tool("close", "Zurück zur Bearbeitung", CloseZoom, 38, 18);
   // The buttons step by a factor of 1.3, and Einpassen returns to the fit view. Zooming out from
   // 1 stays at 1 because of the clamp.
   Add(inner, H(Tool("minus", "Verkleinern", delegate { set(zoom / 1.3); }, 34, 18), percent,
    Tool("plus", "Vergrößern", delegate { set(zoom * 1.3); }, 34, 18), Gap(ActionBtn("Einpassen", delegate { set(1); }, null, false, false), 12, 0, 18, 0), close), 1, 0);
   Add(layer, Gap(inner, 0, 0, 0, 12), 0, 0);
   Add(layer, Box(scroll, fog, 10, null, 9, 9), 0, 1);
   Point origin = new Point(); double left = 0, top = 0;
   // A double-click toggles between fit and 200 %. A single press records the start point and
   // offsets and captures the mouse so dragging keeps working outside the image.
   image.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) { set(zoom == 1 ? 2 : 1); return; } origin = e.GetPosition(scroll); left = scroll.HorizontalOffset; top = scroll.VerticalOffset; image.CaptureMouse(); };
   // Panning subtracts the drag distance, so the content follows the pointer.
   image.MouseMove += (s, e) => { if (!image.IsMouseCaptured) return; var p = e.GetPosition(scroll) - origin; scroll.ScrollToHorizontalOffset(left - p.X); scroll.ScrollToVerticalOffset(top - p.Y); };
   image.MouseLeftButtonUp += delegate { image.ReleaseMouseCapture(); };
   // A resize reapplies the current zoom so the fit scale tracks the new viewport size.
   scroll.SizeChanged += delegate { set(zoom); };
   scroll.PreviewMouseWheel += (s, e) => {
    // Only Ctrl+wheel zooms, by a factor of 1.2, and marks the event handled. A plain wheel still
    // scrolls.
    if (Keyboard.Modifiers == ModifierKeys.Control) { set(e.Delta > 0 ? zoom * 1.2 : zoom / 1.2); e.Handled = true; }
   };
   var panel = Gap(Box(layer, white, 16, line, 20, 16), 26, 34, 26, 24);
   // Cycle keeps Tab focus inside the overlay.
   KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
   // Disables whatever is underneath, the dialog if one is open or else the body. Run reads
   // zoomLayer later to decide what to re-enable.
   if (dialog != null) dialog.IsEnabled = false; else body.IsEnabled = false;
   // Setting zoomLayer makes later OpenZoom calls return early and routes Escape to CloseZoom.
   zoomLayer = Add(main, Box(panel, "#AD0C1221", 0, null, 0, 0), 0, 0);
   close.Focus();
  }
  /// <summary>
  /// Icons as WPF path markup in roughly a 24-unit square, keyed by name.
  /// </summary>
  private static readonly Dictionary<string, string> paths = new Dictionary<string, string> {
   { "pay", "M6 3H18Q20 3 20 5V21L16 19 12 21 8 19 4 21V5Q4 3 6 3Z M8 8H16 M8 12H13 M8 16H11 M16 15V16" },
   { "lock", "M7 10V7A5 5 0 0 1 17 7V10 M6 10H18Q20 10 20 12V19Q20 21 18 21H6Q4 21 4 19V12Q4 10 6 10Z M12 14V17" },
   { "image", "M6 3H18Q21 3 21 6V18Q21 21 18 21H6Q3 21 3 18V6Q3 3 6 3Z M4 17L9 12L12 15L17 9L21 14 M10 8A1.5 1.5 0 1 1 7 8A1.5 1.5 0 1 1 10 8Z" },
   { "mail", "M5 4H19Q22 4 22 7V17Q22 20 19 20H5Q2 20 2 17V7Q2 4 5 4Z M3 6L11 12Q12 13 13 12L21 6" },
   { "book", "M7 3H18Q20 3 20 5V19Q20 21 18 21H7Q5 21 5 19V5Q5 3 7 3Z M3 8H7 M3 16H7 M15 9A2 2 0 1 1 11 9A2 2 0 1 1 15 9 M9.5 16Q10 13.5 13 13.5Q16 13.5 16.5 16" },
   { "info", "M22 12A10 10 0 1 0 2 12A10 10 0 1 0 22 12Z M11 11H12V17 M12 7V7.3" },
   { "legal", "M12 2V20 M7 21H17 M4 6H20 M5.5 6L2 14H9Z M2 14Q5.5 18 9 14 M18.5 6L15 14H22Z M15 14Q18.5 18 22 14" },
   { "heart", "M12 21L3.8 12.5C-2 5 7 0 12 6C17 0 26 5 20.2 12.5Z" },
   { "shield", "M12 2Q17 5 21 5V10Q21 18 12 22Q3 18 3 10V5Q7 5 12 2Z M8.5 11.5L11 14L16 9" },
   { "moon", "M21 14A9 9 0 0 1 10 3A9.4 9.4 0 1 0 21 14Z" },
   { "sun", "M17 12A5 5 0 1 1 7 12A5 5 0 1 1 17 12Z M12 1V3 M12 21V23 M1 12H3 M21 12H23 M4 4L5.5 5.5 M18.5 18.5L20 20 M4 20L5.5 18.5 M18.5 5.5L20 4" },
   { "panel", "M5 4H19Q22 4 22 7V17Q22 20 19 20H5Q2 20 2 17V7Q2 4 5 4Z M9 4V20" },
   { "minus", "M5 12H19" }, { "plus", "M12 4V20 M4 12H20" }, { "square", "M5 5H19V19H5Z" }, { "close", "M5 5L19 19 M5 19L19 5" },
   { "next", "M9 5L16 12L9 19" }, { "prev", "M15 5L8 12L15 19" }, { "down", "M5 9L12 16L19 9" }, { "right", "M3 12H21 M14 5L21 12L14 19" },
   { "search", "M17 10A7 7 0 1 1 3 10A7 7 0 1 1 17 10 M15 15L21 21" }, { "check", "M4 12L9 17L20 6" }, { "ok", "M22 12A10 10 0 1 1 2 12A10 10 0 1 1 22 12Z M7.5 12L10.5 15L16.5 9" },
   { "alert", "M22 12A10 10 0 1 1 2 12A10 10 0 1 1 22 12Z M12 7V12.5 M12 16V16.3" }, { "page", "M5 2H14L20 8V22H5Z M14 2V8H20 M9 12H16 M9 16H14" }, { "pages", "M8 3H16L21 8V18H8Z M16 3V8H21 M4 6V21H17" },
   { "expand", "M3 9V3H9 M15 3H21V9 M3 15V21H9 M15 21H21V15" }, { "rotate", "M4 5V11H10 M4 11A8.5 8.5 0 1 1 6 18" },
   { "corners", "M2 3H6V7H2Z M18 2H22V6H18Z M3 18H7V22H3Z M17 17H21V21H17Z M6 5L18 4 M20 6L19 17 M17 19L7 20 M5 18L4 7" },
   { "crop", "M2 6H18V22 M6 2V18H22 M10 14L21 3" }, { "spark", "M11 5Q12 13 20 14Q12 15 11 23Q10 15 2 14Q10 13 11 5Z M19 1V7 M16 4H22" },
   { "dots", "M5 12V12.3 M12 12V12.3 M19 12V12.3" }, { "upload", "M12 16V3 M6 9L12 3L18 9 M3 15V21H21V15" }, { "calendar", "M3 5H21V21H3Z M3 10H21 M8 3V7 M16 3V7" },
   { "folder", "M2 6Q2 4 4 4H9L12 7H20Q22 7 22 9V18Q22 20 20 20H4Q2 20 2 18Z M3 10H21" }
  };
  /// <summary>
  /// Only raises the flag. Run resets it to false each time it starts.
  /// </summary>
  private void StopAfterCurrent() { cancel = true; }
  private void OnResized(object sender, SizeChangedEventArgs e) { Fit(); }
  private void OnStateChanged(object sender, EventArgs e) { Fit(); }
  private void OnKeyDown(object sender, KeyEventArgs e) {
   // While work runs every key is ignored. With zoom open only Escape is handled, and then Escape
   // closes an open dialog.
   if (busy) return;
   if (zoomLayer != null) { if (e.Key == Key.Escape) { CloseZoom(); e.Handled = true; } return; }
   if (e.Key == Key.Escape && dialog != null) { Dismiss(); e.Handled = true; return; }
   if (!ready) return;
   // Ctrl+1 to Ctrl+5 map to Go(0) through Go(4), so Ctrl+3 calls Go(2). This works only after
   // startup and with no dialog open.
   if (Keyboard.Modifiers == ModifierKeys.Control && e.Key >= Key.D1 && e.Key <= Key.D5 && dialog == null) Go((int)e.Key - (int)Key.D1);
  }
  private void OnLoaded(object sender, RoutedEventArgs e) { Run(Init, false); }
  /// <summary>
  /// The window cannot close during work or when SaveBeforeExit returns false.
  /// </summary>
  private void OnClosing(object sender, CancelEventArgs e) { if (busy) e.Cancel = true; else if (!SaveBeforeExit()) e.Cancel = true; }
  /// <summary>
  /// closing is set before both bridges are disposed. ocrBridge may not exist.
  /// </summary>
  private void OnClosed(object sender, EventArgs e) { closing = true; bridge.Dispose(); if (ocrBridge != null) ocrBridge.Dispose(); }
  private async void Run(Func<Task> work, bool stoppable = false) {
   // Single-flight guard: a second Run while busy is dropped without running its work.
   if (busy) return;
   busy = true; cancel = false;
   // The host is captured so the same shade is removed in finally.
   var host = main;
   var shade = Box(null, "#450A101E", 0, null, 0, 0);
   status = T("Wird verarbeitet …", 15, ink, 600);
   var bar = new ProgressBar { IsIndeterminate = true, Height = 4, Foreground = B(red) };
   var stack = V(status, Gap(bar, 0, 14, 0, 0));
   if (stoppable) Add(stack, Gap(ActionBtn("Nach diesem Bild stoppen", StopAfterCurrent, null, false, false), 0, 16, 0, 0), 0, 0);
   var card = Align(Box(stack, white, 14, line, 25, 20), HorizontalAlignment.Center, VerticalAlignment.Center);
   card.Width = 400;
   shade.Child = card;
   // Before the main grid exists, the shade becomes the whole window content.
   if (host != null) { Add(host, shade, 0, 0); body.IsEnabled = false; if (dialog != null) dialog.IsEnabled = false; }
   else Content = shade;
   Mouse.OverrideCursor = Cursors.Wait;
   try {
    try { await work(); }
    catch (Exception ex) { Warn(ex.Message); if (host == null) { busy = false; Close(); } }
   } finally {
    busy = false; Mouse.OverrideCursor = null;
    if (host != null) host.Children.Remove(shade);
    // The body is re-enabled only if no dialog or zoom overlay remains, and a dialog only if zoom
    // is closed.
    if (body != null) body.IsEnabled = dialog == null && zoomLayer == null;
    if (dialog != null) dialog.IsEnabled = zoomLayer == null;
   }
  }
  private async Task Init() {
   // The bridge is started once, on the first Init before the window is drawn and before any
   // Call; Welcome runs Init again after the terms are accepted, and a second Start would fail.
   if (main == null) bridge.Start(false);
   var init = await Call("init", null);
   var profile = await Call("profile-info", null);
   vaultPath = Data.S(profile, "vault");
   profilePath = Data.S(profile, "profile");
   types = Data.Obj(init, "types");
   pdfUsable = Data.Yes(init, "pdf");
   night = Data.Yes(init, "theme");
   legacy = Data.Yes(init, "legacy");
   // ready comes from the backend's accepted flag. If it is false, only Draw runs, and the
   // keyboard shortcuts stay off.
   ready = Data.Yes(init, "accepted");
   if (ready) await Enter(); else Draw();
  }
  private async Task Enter() {
   // For legacy data the user either imports it through migrate or declines through skip-import.
   // Both answers are sent to the backend.
   if (legacy) {
    if (Confirm("Adressbuch, Vorlagen und Postfacheinstellungen aus Version 5 kopieren? Das IMAP-Passwort müssen Sie in Version 6 erneut eingeben.", "Bitte bestätigen", "Fortfahren")) await Call("migrate", null);
    else await Call("skip-import", null);
   }
   settings = await Call("settings", null);
   book = await Call("address-book", new { action = "list" });
   // Set true here as well because Enter can also be reached after acceptance.
   ready = true;
   Draw();
  }
  private static readonly Dictionary<string, ControlTemplate> templates = new Dictionary<string, ControlTemplate>();
  /// <summary>
  /// Password input that can be shown in plain text. Only the control that is visible holds the
  /// value.
  /// </summary>
  private class Secret {
   public PasswordBox hidden; public TextBox visible; public Grid field; public bool shown;
   public string Value { get { return shown ? visible.Text : hidden.Password; } }
   public void Show(bool enable) {
    // Returns early when nothing changes, because continuing would clear the only copy of the
    // value.
    if (enable == shown) return;
    // Value is read before shown flips, because the getter picks its source from shown.
    string value = Value; shown = enable;
    if (enable) { visible.Text = value; hidden.Clear(); } else { hidden.Password = value; visible.Clear(); }
    visible.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
    hidden.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
   }
  }
 }
}
