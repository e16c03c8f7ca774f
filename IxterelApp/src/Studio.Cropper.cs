/*
 * Shows a crop dialog for one page and declares COM interfaces for a native file dialog. Cropper
 * awaits a backend call for a page picture, decodes it and scales it to fit 790 by 406 pixels,
 * then lays a shading mask, a frame and eight handles over it on a canvas. The handle, frame and
 * button handlers all share one crop array of page fractions, and each handler redraws everything
 * through the paint delegate after changing it. IFileDialog and IShellItem map COM vtables, so their
 * declaration order matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Ixterel.App
{
    internal partial class Studio : Window
    {
        private async Task Cropper(Photo photo, double[] frame = null)
        {
            Dictionary<string, object> draft = await Call("picture", new
            {
                path = photo.file,
                digest = photo.digest,
                corners = photo.corners,
                angle = photo.angle,
                inset = photo.inset,
                rotateText = photo.rotate
            });
            BitmapSource source = Decode(Data.S(draft, "picture"));
            // The smaller ratio keeps the whole picture inside the box. For example, 1000 by 2000
            // pixels gives min(0.79, 0.203) = 0.203, which is about 203 by 406. A picture smaller
            // than the box gets a scale above 1.
            double scale = Math.Min(790 / (double)source.PixelWidth, 406 / (double)source.PixelHeight);
            double width = source.PixelWidth * scale;
            double height = source.PixelHeight * scale;
            Canvas box = new Canvas
            {
                Width = width,
                Height = height,
                Background = new ImageBrush(source)
            };
            Path mask = Add(box, new Path { Fill = B("#720C121D") }, 0, 0, 1);
            Rectangle rect = Add(box, new Rectangle { Stroke = B("#E93132"), StrokeThickness = 2, Fill = Brushes.Transparent, Cursor = Cursors.SizeAll }, 0, 0, 1);
            Border[] handles = new Border[8];
            // Holds left, top, right and bottom as fractions from 0 to 1 of the picture. Without a
            // trim value it starts as the given frame, or else as the whole page. paint reads
            // indices 0 to 3, so a trim must have at least four values.
            double[] crop = photo.trim != null ? photo.trim.ToArray() : frame ?? new double[] { 0, 0, 1, 1 };
            // Bit flags name the edges each handle moves: 1 is left, 2 is top, 4 is right and 8 is
            // bottom. Corners combine two edges, so top-left is 3 and bottom-left is 9. The order
            // matches the spot points in paint.
            int[] sides = new int[] { 1, 3, 2, 6, 4, 12, 8, 9 };
            Action paint = null;
            paint = delegate
            {
                double left = crop[0] * width;
                double top = crop[1] * height;
                double right = crop[2] * width;
                double bottom = crop[3] * height;
                Canvas.SetLeft(rect, left);
                Canvas.SetTop(rect, top);
                rect.Width = right - left;
                rect.Height = bottom - top;
                // The path is the full canvas plus the crop rectangle. Under the even-odd fill
                // rule that Geometry.Parse uses by default, the inner rectangle becomes a hole, so
                // only the area outside the crop is shaded. Invariant culture keeps the decimal
                // points valid in the path syntax under a German locale.
                mask.Data = Geometry.Parse(string.Format(CultureInfo.InvariantCulture, "M0,0 L{0},0 {0},{1} 0,{1}Z M{2},{3} L{2},{4} {5},{4} {5},{3}Z", width, height, left, top, bottom, right));
                double[][] spot = new double[][]
                {
                    new double[] { left, (top + bottom) / 2 },
                    new double[] { left, top },
                    new double[] { (left + right) / 2, top },
                    new double[] { right, top },
                    new double[] { right, (top + bottom) / 2 },
                    new double[] { right, bottom },
                    new double[] { (left + right) / 2, bottom },
                    new double[] { left, bottom }
                };
                for (int k = 0; k < 8; k += 1)
                {
                    // Subtracting 7, half of the 14-pixel handle size, centres each handle on its
                    // point.
                    Canvas.SetLeft(handles[k], spot[k][0] - 7);
                    Canvas.SetTop(handles[k], spot[k][1] - 7);
                }
            };
            for (int i = 0; i < 8; i += 1)
            {
                int side = sides[i];
                handles[i] = Add(box, Box(null, "#FFFFFF", 4, "#EA3030", 0, 0), 0, 0, 1);
                handles[i].Width = handles[i].Height = 14;
                // Even indices are edge midpoints: 0 and 4 resize horizontally, 2 and 6
                // vertically. Among the corners, 1 and 5 lie on the NW-SE diagonal, and 3 and 7 on
                // the NE-SW diagonal.
                handles[i].Cursor = i % 2 == 0 ? (i % 4 == 0 ? Cursors.SizeWE : Cursors.SizeNS) : ((i % 4 == 1) ? Cursors.SizeNWSE : Cursors.SizeNESW);
                // Capturing the mouse keeps move events arriving after the pointer leaves the
                // small handle. Marking the event handled stops the frame underneath from starting
                // a move.
                handles[i].MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
                {
                    ((UIElement)sender).CaptureMouse();
                    e.Handled = true;
                };
                handles[i].MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e)
                {
                    ((UIElement)sender).ReleaseMouseCapture();
                    e.Handled = true;
                };
                handles[i].MouseMove += delegate(object sender, MouseEventArgs e)
                {
                    if (ReferenceEquals(Mouse.Captured, sender))
                    {
                        Point local = e.GetPosition(box);
                        double px = Math.Max(0, Math.Min(1, local.X / width));
                        double py = Math.Max(0, Math.Min(1, local.Y / height));
                        // Each edge keeps at least 0.04 from its opposite edge. For example, with
                        // right at 0.5 and the pointer at 0.48, left becomes min(0.46, 0.48) =
                        // 0.46.
                        if ((side & 1) == 1)
                        {
                            crop[0] = Math.Min(crop[2] - 0.04, px);
                        }
                        if ((side & 2) == 2)
                        {
                            crop[1] = Math.Min(crop[3] - 0.04, py);
                        }
                        if ((side & 4) == 4)
                        {
                            crop[2] = Math.Max(crop[0] + 0.04, px);
                        }
                        if ((side & 8) == 8)
                        {
                            crop[3] = Math.Max(crop[1] + 0.04, py);
                        }
                        paint();
                    }
                    e.Handled = true;
                };
            }
            // start is the press point in canvas pixels, and prev is the crop's top-left fraction
            // at that press. Both are shared by the frame handlers.
            Point start = new Point();
            Point? prev = null;
            rect.MouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e)
            {
                ((UIElement)o).CaptureMouse();
                prev = new Point(crop[0], crop[1]);
                start = e.GetPosition(box);
                e.Handled = true;
            };
            rect.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e)
            {
                ((UIElement)o).ReleaseMouseCapture();
                e.Handled = true;
            };
            rect.MouseMove += delegate(object o, MouseEventArgs e)
            {
                // prev has no value until the first press, so a move arriving before any press is
                // ignored.
                if (ReferenceEquals(Mouse.Captured, o) && prev.HasValue)
                {
                    Point now = e.GetPosition(box);
                    double frameWidth = crop[2] - crop[0];
                    double frameHeight = crop[3] - crop[1];
                    // The clamp keeps the whole frame on the page. For example, with frameWidth 0.5
                    // and prev.X 0.4, a 200-pixel drag on a 400-pixel width gives 0.9, which is
                    // clamped to 0.5, so right lands on 1.
                    crop[0] = Math.Max(0, Math.Min(1 - frameWidth, prev.Value.X + ((now.X - start.X) / width)));
                    crop[1] = Math.Max(0, Math.Min(1 - frameHeight, prev.Value.Y + ((now.Y - start.Y) / height)));
                    // Right and bottom are rebuilt from the saved size, so dragging moves the
                    // frame without resizing it.
                    crop[2] = crop[0] + frameWidth;
                    crop[3] = crop[1] + frameHeight;
                    paint();
                    e.Handled = true;
                }
            };
            // The first paint places the frame, mask and handles before the dialog appears.
            paint();
            Grid card = Pair(ActionBtn("Ganze Seite", delegate
            {
                crop[0] = 0;
                crop[1] = 0;
                crop[2] = 1;
                crop[3] = 1;
                paint();
            }, null, false, false), ActionBtn("Ausschnitt übernehmen", delegate
            {
                // The frame becomes the photo's trim, a hand edit, and ProcessBatch has the engine
                // render the photo with its stored edit.
                photo.trim = crop;
                photo.manualEdit = true;
                Dismiss();
                Run(() => ProcessBatch(photo, false, null, false), false);
            }, "check", true, false));
            Popup("Ausschnitt festlegen", V(Box(box, "#252830", 12, null, 17, 17), Gap(card, 0, 15, 0, 0)), 900, null);
        }

        /// <summary>
        /// For an IUnknown-based COM interface, the declaration order fixes each method's vtable
        /// slot. The parameterless entries keep later methods such as SetTitle and GetResult at
        /// their slots.
        /// </summary>
        [ComImport]
        [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            /// <summary>
            /// PreserveSig returns the HRESULT as an int instead of throwing, so a non-success
            /// result such as a cancel can be checked by value.
            /// </summary>
            [PreserveSig]
            int Show(IntPtr owner);

            void SetFileTypes();

            void SetFileTypeIndex();

            void GetFileTypeIndex();

            void Advise();

            void Unadvise();

            void SetOptions(uint flags);

            void GetOptions(out uint flags);

            void SetDefaultFolder();

            void SetFolder();

            void GetFolder();

            void GetCurrentSelection();

            void SetFileName();

            void GetFileName();

            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);

            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);

            void SetFileNameLabel();

            void GetResult(out IShellItem item);
        }

        /// <summary>
        /// GetDisplayName must be the third method after IUnknown, so the two earlier entries only
        /// hold slots.
        /// </summary>
        [ComImport]
        [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler();

            void GetParent();

            void GetDisplayName(uint mode, [MarshalAs(UnmanagedType.LPWStr)] out string path);
        }
    }
}
