using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace SelleLix.AutoCADPlugin.Drawing
{
    /// <summary>
    /// Raster capture of a drawing's current viewport.
    ///
    /// <see cref="DocumentExtension.CapturePreviewImage"/> renders the document's current
    /// viewport, so the view is framed first, rendered, and then put back. "Frame, render,
    /// restore" runs in one call, with the restore in a finally, so a failed render does not
    /// leave the user's view changed.
    ///
    /// The view to put back is snapshotted immediately before any change, so a restored view
    /// is the view the user was actually looking at.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class ViewCapture
    {
        /// <summary>The most element handles one request may frame; a request over it is
        /// refused.</summary>
        private const int MaxElements = 500;

        /// <summary>Factor applied to the merged extents of the framed elements, so they are not
        /// drawn right up against the image edge.</summary>
        private const double ElementPad = 1.4;

        /// <summary>Longest PNG edge requested from the renderer.</summary>
        private const int PrimaryPixelSize = 1568;
        /// <summary>The re-render when the first image was too big to attach. Must genuinely get
        /// smaller or the size check below could never pass.</summary>
        private const int RetryPixelSize = 1024;

        /// <summary>Largest encoded image that is attached; a bigger PNG is re-rendered smaller
        /// and, if that still doesn't fit, re-saved as JPEG.</summary>
        private const int MaxImageBytes = 3500000;
        private const long JpegQuality = 85L;

        private const string BlankNote = "the sampled grid found a single colour — the view appears empty where the user is looking";

        /// <summary>Capture the drawing's viewport as a raster. Never throws: every failure is
        /// returned as a note the assistant can report.</summary>
        internal static CaptureResult Capture(Document doc, CaptureRequest? request = null)
        {
            try
            {
                // The snapshot comes before any layout, view or zoom change. Every early Fail
                // inside CaptureFramed still passes through the restore below.
                var saved = ViewFraming.Snapshot(doc);
                try
                {
                    return CaptureFramed(doc, request);
                }
                finally
                {
                    // If the restore throws, the outer catch turns that into a failure note, which
                    // replaces whatever CaptureFramed returned.
                    ViewFraming.Apply(doc, saved);
                }
            }
            catch (Exception ex) { return Fail(ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>Everything that needs the restore snapshot around it.</summary>
        private static CaptureResult CaptureFramed(Document doc, CaptureRequest? request)
        {
            var space = DescribeSpace();
            var note = "";

            // 1. Where to point the camera: a layout of that name first, then a named view.
            if (!string.IsNullOrWhiteSpace(request?.Target))
            {
                var target = request!.Target!.Trim();
                // A layout is tried first, so a name that is both a layout and a named view
                // resolves to the layout.
                if (ViewFraming.TrySetLayout(doc, target, out var layoutNote))
                {
                    space = layoutNote;
                }
                else if (ViewFraming.TrySetNamedView(doc, target, out var viewNote))
                {
                    space = viewNote;
                }
                else
                {
                    // Only the first eight names are listed, which keeps the failure note short in
                    // a drawing with many layouts or views.
                    var layouts = string.Join(", ", ViewFraming.LayoutNames(doc).Take(8));
                    var views = string.Join(", ", ViewFraming.NamedViewNames(doc).Take(8));
                    return Fail($"no layout or named view called \"{target}\" — " +
                                $"layouts: {(layouts.Length == 0 ? "(none)" : layouts)}; " +
                                $"named views: {(views.Length == 0 ? "(none)" : views)}");
                }
            }

            // An empty Elements array is treated as absent and lets Region apply. A non-empty one
            // takes precedence over Region.
            if (request?.Elements is { Length: > 0 } handles)
            {
                if (handles.Length > MaxElements)
                {
                    return Fail($"capture_elements accepts at most {MaxElements} handles");
                }
                var ids = new List<ObjectId>();
                var missed = new List<string>();
                foreach (var handle in handles)
                {
                    // Each bad handle is recorded with its reason and skipped. Framing goes ahead
                    // on whatever did resolve.
                    try { ids.Add(ViewFraming.ResolveHandle(doc.Database, handle)); }
                    catch (Exception ex) { missed.Add(handle + " (" + ex.Message + ")"); }
                }
                if (ids.Count == 0)
                {
                    return Fail("none of those handles resolved: " + string.Join("; ", missed.Take(8)));
                }
                Extents3d ext;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    ext = ViewFraming.ExtentsOf(tr, ids);
                    tr.Commit(); // read-only, but close it cleanly
                }
                ViewFraming.SetViewTo(doc.Editor, ext, ElementPad);
                note = $" framed on {ids.Count} element{(ids.Count == 1 ? "" : "s")}";
                if (missed.Count > 0)
                {
                    note += $" ({missed.Count} handle(s) not found: {string.Join(", ", missed.Take(3))})";
                }
                if (request!.Region != null)
                {
                    note += "; capture_region ignored — element framing is more specific";
                }
            }
            else if (request?.Region is { Length: 4 } r)
            {
                ViewFraming.SetViewToWindow(doc.Editor, r[0], r[1], r[2], r[3]);
                note = $", window ({r[0]:0.0##},{r[1]:0.0##})-({r[2]:0.0##},{r[3]:0.0##})";
            }

            // The current space is described again after the framing steps, since they run before
            // this point.
            if (request?.Target == null)
            {
                // Without a target the note describes whichever space is current now.
                space = DescribeSpace();
            }

            // 2. Refresh, then render at the view's own aspect ratio.
            var editor = doc.Editor;
            // A view reporting zero width or height falls back to a square render.
            double aspect = 1.0;
            using (var view = editor.GetCurrentView())
            {
                if (view.Width > 0 && view.Height > 0)
                    aspect = view.Width / view.Height;
            }
            // A failed refresh is only logged and rendering still goes ahead.
            try { editor.UpdateScreen(); }
            catch (Exception ex) { PluginLog.Debug("ViewCapture", "UpdateScreen failed: " + ex.Message); }

            using var image = Render(doc, PrimaryPixelSize, aspect);
            if (image == null) return Fail("AutoCAD produced no image for the current view");
            // The blank test runs before any encoding, so an empty view is reported without
            // building an image payload.
            if (IsBlank(image)) return Fail(BlankNote);

            var bytes = EncodeBitmap(image, jpeg: false);
            var mediaType = "image/png";
            // The fallback order is a 1568 PNG, then a 1024 PNG, then a 1024 JPEG at quality 85.
            // Each step is used only if the one before is over MaxImageBytes.
            if (bytes.Length > MaxImageBytes)
            {
                using var smaller = Render(doc, RetryPixelSize, aspect);
                if (smaller == null)
                    return Fail("the view image was too large to attach and the smaller re-render failed");
                if (IsBlank(smaller)) return Fail(BlankNote);
                bytes = EncodeBitmap(smaller, jpeg: false);
                if (bytes.Length > MaxImageBytes)
                {
                    bytes = EncodeBitmap(smaller, jpeg: true);
                    mediaType = "image/jpeg";
                }
            }

            // 3. Still too big after a smaller render and JPEG: say what happened instead
            //    of attaching it.
            if (bytes.Length > MaxImageBytes)
                return Fail("the captured view image was too large to attach");

            return new CaptureResult
            {
                Base64 = Convert.ToBase64String(bytes),
                MediaType = mediaType,
                Note = note.Length == 0 && request?.Target == null
                    ? space + " at the user's current zoom"
                    : space + note,
            };
        }

        /// <summary>An invalid capture request comes back in the same shape as every other
        /// failure.</summary>
        internal static CaptureResult CaptureArgError(string why) => Fail(why);

        /// <summary>Render the current viewport. The wide dimension is fixed and the narrow one
        /// follows the view's own width/height ratio, so the image is not distorted.</summary>
        private static Bitmap? Render(Document doc, int longEdge, double aspect)
        {
            uint w, h;
            // Example: a long edge of 1568 at aspect 1.6 gives 1568 x 980, and at aspect 0.5 gives
            // 784 x 1568. Max(1, …) keeps an extreme ratio from producing a zero-pixel side.
            if (aspect >= 1.0) { w = (uint)longEdge; h = (uint)Math.Max(1, (int)Math.Round(longEdge / aspect)); }
            else { h = (uint)longEdge; w = (uint)Math.Max(1, (int)Math.Round(longEdge * aspect)); }
            return doc.CapturePreviewImage(w, h);
        }

        private static byte[] EncodeBitmap(Bitmap bmp, bool jpeg)
        {
            using var ms = new MemoryStream();
            if (jpeg)
            {
                // First throws if no JPEG encoder is installed. Capture's catch reports that as a
                // failure note.
                var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using var p = new EncoderParameters(1);
                p.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
                bmp.Save(ms, encoder, p);
            }
            else
            {
                bmp.Save(ms, ImageFormat.Png);
            }
            return ms.ToArray();
        }

        /// <summary>Samples a grid of about 128 x 128 pixels; the image counts as blank when
        /// every sample has the colour of the top-left pixel.</summary>
        private static bool IsBlank(Bitmap bmp)
        {
            // An image under 2 pixels on either side is treated as blank.
            if (bmp.Width < 2 || bmp.Height < 2) return true;
            var first = bmp.GetPixel(0, 0).ToArgb();
            // Example: 1568 x 980 gives steps of 12 and 7, about 131 x 140 samples. Below 256
            // pixels on a side the step is 1, so every pixel on that axis is checked.
            int xs = Math.Max(1, bmp.Width / 128), ys = Math.Max(1, bmp.Height / 128);
            for (int y = 0; y < bmp.Height; y += ys)
                for (int x = 0; x < bmp.Width; x += xs)
                    if (bmp.GetPixel(x, y).ToArgb() != first) return false;
            return true;
        }

        private static string DescribeSpace()
        {
            try
            {
                var name = LayoutManager.Current.CurrentLayout ?? "";
                // The layout name is compared without regard to case, so any casing of "Model"
                // reads as model space.
                return string.Equals(name, "Model", StringComparison.OrdinalIgnoreCase)
                    ? "model space"
                    : "layout \"" + name + "\"";
            }
            catch (Exception ex)
            {
                PluginLog.Debug("ViewCapture", "DescribeSpace failed: " + ex.Message);
                return "the current view";
            }
        }

        private static CaptureResult Fail(string note) => new() { Note = note };

        internal sealed class CaptureResult
        {
            /// <summary>null when the capture failed; <see cref="Note"/> then says why.</summary>
            public string? Base64;
            public string? MediaType;
            public string Note = "";
            /// <summary>
            /// Success is judged only by Base64 being set. A failure carries just a Note.
            /// </summary>
            public bool Ok => Base64 != null;
        }

        /// <summary>No elements and no region keeps the user's current framing; more than
        /// <see cref="MaxElements"/> elements is refused. A Region is a rectangle in drawing
        /// coordinates; it is ignored (and said so) when Elements is present.</summary>
        internal sealed class CaptureRequest
        {
            /// <summary>A layout or named view to make current before rendering.</summary>
            public string? Target;
            public double[]? Region;
            public string[]? Elements;
        }
    }
}
