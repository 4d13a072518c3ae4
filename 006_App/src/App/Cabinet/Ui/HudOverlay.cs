/*
 * Wraps AutoCAD prompt calls (point, entity, keywords, number, selection) so that a transient
 * one-line MText hint follows the cursor while the prompt is open. ShowHud disposes whichever hint
 * is held in the static _activePreview and builds a new PointHud. That PointHud adds the text as a
 * topmost transient, sets OSMODE to 0 and moves itself on each PointMonitor event. Each wrapper
 * disposes the hint when its prompt returns, which restores OSMODE and erases the text. Placement
 * converts world points to pixel offsets from the view centre, clamps them inside the screen and
 * converts them back. TransientDiagram uses the same projection to draw a titled box of lines
 * below a picked point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Zennevio.Geometry2;

namespace App.Cabinet.Ui
{
    /// <summary>
    /// 命令提示期间在光标旁显示的 AutoCAD 临时提示。
    /// 这里只执行 GetPoint、GetEntity、GetKeywords、GetDouble 或 GetSelection 调用，
    /// 提示本身不改变用户输入结果。
    /// </summary>
    internal static class HudOverlay
    {
        /// <summary>
        /// AutoCAD Color Index used when a caller passes no color; TransientDiagram's title uses
        /// the same value as a literal.
        /// </summary>
        public const int DefaultColorIndex = 2;

        /// <summary>
        /// Holds at most one hint created through ShowHud; PointHud.Dispose clears it only while it
        /// still refers to that instance, so disposing an older hint cannot drop a newer one.
        /// </summary>
        private static PointHud? _activePreview;

        /// <summary>
        /// PointMonitor 最近一次报告光标位置的编辑器及该位置。
        /// </summary>
        private static Editor? _trackedEditor;
        /// <summary>
        /// Read only when _trackedEditor is the editor asking; before any report it stays at the
        /// default origin and is not used.
        /// </summary>
        private static Point3d _lastWorldPoint;

        /// <summary>
        /// The same empty collection instance is passed to every add, update and erase call in this
        /// class, so each transient is erased with the collection it was added with.
        /// </summary>
        private static readonly IntegerCollection PreviewViewportLayers = new();

        /// <summary>
        /// 启动命令提示预览，并关闭之前仍在显示的提示。
        /// 任何临时图元添加失败都只回退到普通 AutoCAD 提示。
        /// </summary>
        public static IHud? ShowHud(Editor editor, string message, int colorIndex = DefaultColorIndex)
        {
            // Returning null is harmless for the wrappers, because a using declaration over null
            // disposes nothing.
            if (editor == null || string.IsNullOrWhiteSpace(message))
            {
                return null;
            }

            try
            {
                _activePreview?.Dispose();
                // Cleared before construction so that if the PointHud constructor throws, the
                // field does not keep pointing at the hint that was just disposed.
                _activePreview = null;
                _activePreview = new PointHud(editor, message, colorIndex);
                return _activePreview;
            }
            catch (Exception ex)
            {
                // Any failure is logged and null is returned, so the caller's prompt still runs,
                // just without a hint.
                Trace.WriteLine(ex);
                return null;
            }
        }

        public static PromptPointResult GetPointWithHud(Editor editor, PromptPointOptions options, string? hudMessage = null)
        {
            // The hint lives until GetPoint returns, whatever the result status, and the using
            // declaration then erases it and restores OSMODE; an explicit hudMessage replaces the
            // prompt text.
            using var preview = ShowHud(editor, hudMessage ?? NormalizeMessage(options.Message));
            return editor.GetPoint(options);
        }

        public static PromptPointResult GetPointWithHud(Editor editor, string message, string? hudMessage = null)
        {
            using var preview = ShowHud(editor, hudMessage ?? NormalizeMessage(message));
            return editor.GetPoint(message);
        }

        public static PromptEntityResult GetEntityWithHud(Editor editor, string message, string? hudMessage = null)
        {
            using var preview = ShowHud(editor, hudMessage ?? NormalizeMessage(message));
            return editor.GetEntity(message);
        }

        public static PromptEntityResult GetEntityWithHud(Editor editor, PromptEntityOptions options, string? hudMessage = null)
        {
            using var preview = ShowHud(editor, hudMessage ?? NormalizeMessage(options.Message));
            return editor.GetEntity(options);
        }

        public static PromptResult GetKeywordsWithHud(Editor editor, PromptKeywordOptions options, string? hudMessage = null)
        {
            // The default hint is the prompt message plus the names of its enabled keywords.
            using var preview = ShowHud(editor, hudMessage ?? GetKeywordPromptText(options));
            return editor.GetKeywords(options);
        }

        public static PromptDoubleResult GetDoubleWithHud(Editor editor, PromptDoubleOptions options, string? hudMessage = null)
        {
            using var preview = ShowHud(editor, hudMessage ?? NormalizeMessage(options.Message));
            return editor.GetDouble(options);
        }

        public static PromptSelectionResult GetSelectionWithHud(Editor editor,
                                                                PromptSelectionOptions options,
                                                                SelectionFilter? filter = null,
                                                                string? hudMessage = null)
        {
            // Selection options have no single message, so the text shown while adding objects is
            // used.
            using var preview = ShowHud(editor, hudMessage ?? NormalizeMessage(options.MessageForAdding));
            // Calls the filtered overload only when a filter was supplied.
            return filter == null ? editor.GetSelection(options) : editor.GetSelection(options, filter);
        }

        /// <summary>
        /// 在提示文字后附加当前可用的关键字名称。
        /// </summary>
        private static string GetKeywordPromptText(PromptKeywordOptions options)
        {
            var baseText = NormalizeMessage(options.Message);
            // With no keywords the normalized message is returned unchanged.
            if (options.Keywords.Count == 0)
            {
                return baseText;
            }

            var names = new List<string>(options.Keywords.Count);
            foreach (Keyword keyword in options.Keywords)
            {
                // Disabled keywords and keywords without a display name are left out of the hint.
                if (keyword.Enabled && !string.IsNullOrEmpty(keyword.DisplayName))
                {
                    names.Add(keyword.DisplayName);
                }
            }

            // Example: message "Pick side: " with enabled keywords Left and Right normalizes to
            // "Pick side" and returns "Pick side（Left/Right）"; if no keyword passes the filter,
            // only "Pick side" is returned.
            return names.Count <= 0
                ? baseText
                : baseText + "（" + string.Join("/", names) + "）";
        }

        internal static string NormalizeMessage(string? message)
        {
            // Example: "\nSelect point: " trims to "Select point:", then TrimEnd strips the
            // trailing colon to give "Select point"; full-width colons and spaces are stripped
            // from the end in any mix.
            return (message ?? string.Empty).Trim().TrimStart('\r', '\n').TrimEnd('：', ':', ' ');
        }

        internal static string SanitizeMessage(string? message)
        {
            // Folds a possibly multi-line prompt into one line, for example
            // "Pick：\nCorner\r\n(opt)" becomes "Pick:\nCorner\n(opt)", then "Pick:，Corner，(opt)",
            // and finally "Pick:，Corner(opt)".
            return (message ?? string.Empty)
                .Trim()
                .Replace("\r\n", "\n")
                .Replace("：\n", ":\n")
                .Replace("\n", "，")
                .Replace("\r", string.Empty)
                .Replace("，(", "(");
        }

        internal static (double X, double Y) ClampAbove(double cursorX, double cursorY,
                                                        double screenWidth, double screenHeight,
                                                        double hudWidth, double hudHeight)
        {
            // Coordinates are pixels from the screen centre with Y up; the hint's bottom-left
            // corner goes 26 px right of and 42 px above the cursor, matching the BottomLeft
            // attachment of the hint text.
            return GetScreenBoundPosition(cursorX + 26d, cursorY + 42d, screenWidth, screenHeight, hudWidth, hudHeight);
        }

        internal static (double X, double Y) ClampBelow(double selectionMarkerX,
                                                        double selectionMarkerY,
                                                        double screenWidth,
                                                        double screenHeight,
                                                        double hudWidth,
                                                        double hudHeight)
        {
            // The returned point is the box's bottom-left corner, so subtracting the height puts
            // the box's top edge 22 px below the marker and its left edge 26 px to the right.
            return GetScreenBoundPosition(selectionMarkerX + 26d,
                                          selectionMarkerY - 22d - hudHeight,
                                          screenWidth,
                                          screenHeight,
                                          hudWidth,
                                          hudHeight);
        }

        /// <summary>
        /// 把以屏幕中心为原点的像素位置限制在屏幕内，四周保留 8px 边距。
        /// </summary>
        private static (double X, double Y) GetScreenBoundPosition(double x, double y,
                                                                   double screenWidth, double screenHeight,
                                                                   double hudWidth, double hudHeight)
        {
            // Example on a 1600×900 screen with a 300×40 hint: minX −792, minY −442, maxX 492,
            // maxY 402, so a requested (726, 442) is clamped to (492, 402).
            var minX = -screenWidth / 2d + 8d;
            var minY = -screenHeight / 2d + 8d;
            // Math.Max keeps the range non-empty; a hint wider or taller than the screen is pinned
            // to the left or bottom margin instead of inverting the clamp.
            var maxX = Math.Max(minX, screenWidth / 2d - 8d - hudWidth);
            var maxY = Math.Max(minY, screenHeight / 2d - 8d - hudHeight);
            return (Math.Max(minX, Math.Min(x, maxX)), Math.Max(minY, Math.Min(y, maxY)));
        }

        /// <summary>
        /// 在光标旁绘制单行 MText 临时提示，并在显示期间关闭对象捕捉。
        /// </summary>
        private sealed class PointHud : IHud
        {
            private readonly Editor _editor;
            private readonly MText _hudText;
            private readonly TransientManager _transientManager;
            private bool _disposed;
            private bool _isDrawn;
            /// <summary>
            /// OSMODE value read before it was zeroed; null means the read or write failed, and
            /// Dispose then writes nothing back.
            /// </summary>
            private object? _savedObjectDetection;
            /// <summary>
            /// MinValue lets the first PointMonitor event through the 16 ms throttle.
            /// </summary>
            private DateTime _lastReportUtc = DateTime.MinValue;

            public PointHud(Editor editor, string message, int colorIndex)
            {
                _editor = editor;
                // Captured once so the add, update and erase calls all go to the same manager.
                _transientManager = TransientManager.CurrentTransientManager;
                _hudText = new MText
                {
                    Contents = SanitizeMessage(message),
                    Attachment = AttachmentPoint.BottomLeft
                };
                _hudText.ColorIndex = (short)colorIndex;
                using (var view = editor.GetCurrentView())
                {
                    // Positions the text before it is added, starting at the last cursor point
                    // reported for this editor, or at the view target when none is recorded.
                    RelocateHud(ReferenceEquals(editor, _trackedEditor) ? _lastWorldPoint : view.Target);
                }

                // A false result disposes the MText and throws; ShowHud catches the exception and
                // returns null.
                _isDrawn = _transientManager.AddTransient(_hudText,
                                                         TransientDrawingMode.DirectTopmost,
                                                         128,
                                                         PreviewViewportLayers);
                if (!_isDrawn)
                {
                    _hudText.Dispose();
                    throw new InvalidOperationException("无法添加 AutoCAD 临时提示。");
                }

                try
                {
                    // Object snap is switched off while the hint is shown; if either call throws,
                    // nothing is saved and OSMODE is left as it was read or partly set.
                    _savedObjectDetection = Application.GetSystemVariable("OSMODE");
                    Application.SetSystemVariable("OSMODE", 0);
                }
                catch
                {
                    _savedObjectDetection = null;
                }

                // Subscribed only after the transient exists, so the handler never updates a text
                // that was not added; Dispose unsubscribes.
                _editor.PointMonitor += OnEditorPointMonitor;
            }

            public void UpdateText(string previewChanged)
            {
                // Blank text is ignored and the previous text stays on screen.
                if (_disposed || !_isDrawn || string.IsNullOrWhiteSpace(previewChanged))
                {
                    return;
                }

                try
                {
                    _hudText.Contents = SanitizeMessage(previewChanged);
                    // New contents change the measured size, so the text is re-clamped around the
                    // last cursor point, or around its own current location if no cursor point is
                    // recorded for this editor.
                    RelocateHud(ReferenceEquals(_editor, _trackedEditor) ? _lastWorldPoint : _hudText.Location);
                    _transientManager.UpdateTransient(_hudText, PreviewViewportLayers);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }

            public void UpdatePoint(Point3d pointChanged)
            {
                if (_disposed || !_isDrawn)
                {
                    return;
                }

                try
                {
                    // Also recorded in the shared fields, so the next hint shown in this editor
                    // starts at this point.
                    _trackedEditor = _editor;
                    _lastWorldPoint = pointChanged;
                    RelocateHud(pointChanged);
                    _transientManager.UpdateTransient(_hudText, PreviewViewportLayers);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }

            private void RelocateHud(Point3d reportedPoint)
            {
                using var view = _editor.GetCurrentView();
                // SCREENSIZE gives the viewport size in pixels as a Point2d; any other value falls
                // back to 1600×900.
                var screenSizeVariable = Application.GetSystemVariable("SCREENSIZE");
                var screen = screenSizeVariable is Point2d size
                    ? size
                    : new Point2d(1600.0, 900.0);
                // Drawing units per pixel, for example a view height of 450 units on 900 px gives
                // 0.5; Math.Max prevents dividing by zero.
                var unitsPerPixel = view.Height / Math.Max(1.0, screen.Y);
                // Builds the screen's right and up directions in world space from the view
                // direction, then rotates them by the negative view twist so they follow the
                // twisted display.
                var cameraToScreen = Matrix3d.PlaneToWorld(view.ViewDirection);
                var cameraX = Vector3d.XAxis.TransformBy(cameraToScreen)
                    .RotateBy(-view.ViewTwist, view.ViewDirection);
                var cameraY = Vector3d.YAxis.TransformBy(cameraToScreen)
                    .RotateBy(-view.ViewTwist, view.ViewDirection);
                _hudText.Normal = view.ViewDirection;
                _hudText.Direction = cameraX;
                // A 16 px text height becomes 8 units at 0.5 units per pixel; the floor keeps the
                // height positive.
                _hudText.TextHeight = Math.Max(0.001, 16.0 * unitsPerPixel);
                // The wrap width is 640 px, or the screen width less 16 px when that is smaller,
                // and never below 1 px, converted to units.
                _hudText.Width = Math.Max(1.0, Math.Min(640.0, screen.X - 16.0)) * unitsPerPixel;

                // The view centre point is given relative to the target along the screen axes, so
                // this yields the world point at the screen centre.
                var screenCenter = view.Target
                    + (cameraX * view.CenterPoint.X)
                    + (cameraY * view.CenterPoint.Y);
                var cursorOffset = reportedPoint - screenCenter;
                // Projects the cursor offset onto the screen axes and divides by the scale to get
                // pixels; ActualWidth and ActualHeight are read after height and width are set, so
                // the clamp uses the measured text size.
                var visibleAnchor = ClampAbove(cursorOffset.DotProduct(cameraX) / unitsPerPixel,
                                               cursorOffset.DotProduct(cameraY) / unitsPerPixel,
                                               screen.X,
                                               screen.Y,
                                               _hudText.ActualWidth / unitsPerPixel,
                                               _hudText.ActualHeight / unitsPerPixel);
                // Converts the clamped pixel offset back into a world position for the text's
                // bottom-left anchor.
                _hudText.Location = screenCenter + (cameraX * (visibleAnchor.X * unitsPerPixel))
                    + (cameraY * (visibleAnchor.Y * unitsPerPixel));
            }

            private void OnEditorPointMonitor(object sender, PointMonitorEventArgs e)
            {
                if (_disposed)
                {
                    return;
                }

                var now = DateTime.UtcNow;
                // Events closer than 16 ms to the last accepted one are dropped entirely and do
                // not update the recorded cursor point.
                if ((now - _lastReportUtc).TotalMilliseconds < 16)
                {
                    return;
                }
                _lastReportUtc = now;

                try
                {
                    _trackedEditor = _editor;
                    // The point AutoCAD computed for this cursor event is kept so that later hints
                    // and text updates start from it.
                    _lastWorldPoint = e.Context.ComputedPoint;
                    RelocateHud(_lastWorldPoint);
                    _transientManager.UpdateTransient(_hudText, PreviewViewportLayers);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                // Set first so a repeated Dispose, or a PointMonitor event arriving during
                // teardown, returns early.
                _disposed = true;
                _editor.PointMonitor -= OnEditorPointMonitor;
                if (_savedObjectDetection != null)
                {
                    try
                    {
                        // Errors while restoring OSMODE are ignored so the rest of the cleanup
                        // still runs.
                        Application.SetSystemVariable("OSMODE", _savedObjectDetection);
                    }
                    catch
                    {
                    }
                    _savedObjectDetection = null;
                }

                try
                {
                    if (_isDrawn)
                    {
                        _transientManager.EraseTransient(_hudText, PreviewViewportLayers);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
                // The MText is disposed after being erased from the transient display.
                _hudText.Dispose();
                if (ReferenceEquals(_activePreview, this))
                {
                    _activePreview = null;
                }
            }
        }

        /// <summary>
        /// The handle returned by ShowHud; callers may change the text or position while their
        /// prompt runs, and disposing it removes the hint.
        /// </summary>
        public interface IHud : IDisposable
        {
            void UpdateText(string previewChanged);
            void UpdatePoint(Point3d pointChanged);
        }

        /// <summary>
        /// 在拾取点附近以屏幕像素为单位绘制带标题的示意图框。
        /// </summary>
        internal sealed class TransientDiagram : IDisposable
        {
            /// <summary>
            /// Only entities that AddTransient accepted, so Clear erases and disposes exactly what
            /// is on screen.
            /// </summary>
            private readonly List<Entity> _graphics = new();
            private readonly TransientManager _transientManager = TransientManager.CurrentTransientManager;

            /// <summary>
            /// Box width, height and line coordinates are in pixels, with the origin at the box's
            /// bottom-left and Y pointing up.
            /// </summary>
            public void DrawDiagram(Editor editor, Point3d reportedPoint, DiagramBox box)
            {
                DrawingFrame transform = default;
                // Removes the previous drawing, so repeated calls replace it rather than stacking.
                this.Clear();
                try
                {
                    using var view = editor.GetCurrentView();
                    var screenSizeVariable = Application.GetSystemVariable("SCREENSIZE");
                    var screen = screenSizeVariable is Point2d size
                        ? size
                        : new Point2d(1600.0, 900.0);
                    // Same units-per-pixel and screen-axis projection as PointHud.RelocateHud.
                    transform.Scale = view.Height / Math.Max(1.0, screen.Y);
                    var cameraToScreen = Matrix3d.PlaneToWorld(view.ViewDirection);
                    transform.XAxis = Vector3d.XAxis.TransformBy(cameraToScreen)
                        .RotateBy(-view.ViewTwist, view.ViewDirection);
                    transform.YAxis = Vector3d.YAxis.TransformBy(cameraToScreen)
                        .RotateBy(-view.ViewTwist, view.ViewDirection);
                    var viewCenter = view.Target
                        + transform.XAxis * view.CenterPoint.X
                        + transform.YAxis * view.CenterPoint.Y;

                    var reportedOffset = reportedPoint - viewCenter;
                    // Clamps the box in pixel space so that it stays on screen below and to the
                    // right of the reported point.
                    var clampedPoint = ClampBelow(reportedOffset.DotProduct(transform.XAxis) / transform.Scale,
                                                  reportedOffset.DotProduct(transform.YAxis) / transform.Scale,
                                                  screen.X,
                                                  screen.Y,
                                                  box.Width,
                                                  box.Height);
                    // World position of the box's bottom-left corner, which every later
                    // ToWorldPoint call is measured from.
                    transform.Origin = viewCenter
                        + transform.XAxis * (clampedPoint.X * transform.Scale)
                        + transform.YAxis * (clampedPoint.Y * transform.Scale);

                    // 四条边首尾相连，最后一条回到起始顶点以闭合。
                    var bottomLeft = ToWorldPoint(0.0, 0.0, ref transform);
                    var bottomRight = ToWorldPoint(box.Width, 0.0, ref transform);
                    var topRight = ToWorldPoint(box.Width, box.Height, ref transform);
                    var topLeft = ToWorldPoint(0.0, box.Height, ref transform);
                    // The frame edges use color index 8.
                    this.AddLine(bottomLeft, bottomRight, 8);
                    this.AddLine(bottomRight, topRight, 8);
                    this.AddLine(topRight, topLeft, 8);
                    this.AddLine(topLeft, bottomLeft, 8);

                    // 标题放在顶部 22px 内，下方用分隔线隔开。
                    this.AddLine(ToWorldPoint(6.0, box.Height - 22.0, ref transform), ToWorldPoint(box.Width - 6.0, box.Height - 22.0, ref transform), 8);
                    var title = new MText
                    {
                        Contents = SanitizeMessage(box.Title),
                        Attachment = AttachmentPoint.TopLeft
                    };
                    title.ColorIndex = 2;
                    title.Normal = view.ViewDirection;
                    title.Direction = transform.XAxis;
                    title.TextHeight = Math.Max(0.001, 11.5 * transform.Scale);
                    // The title wraps within the box width minus 6 px of inset on each side.
                    title.Width = (box.Width - 12.0) * transform.Scale;
                    // The TopLeft anchor sits 5 px below the top edge, so 11.5 px text fits in the
                    // 22 px band above the separator.
                    title.Location = ToWorldPoint(7.0, box.Height - 5.0, ref transform);
                    if (_transientManager.AddTransient(title, TransientDrawingMode.DirectTopmost, 128, PreviewViewportLayers))
                    {
                        _graphics.Add(title);
                    }
                    else
                    {
                        title.Dispose();
                    }

                    // Each diagram line is drawn in the same pixel frame with its own color.
                    foreach (DiagramLine line in box.Lines)
                    {
                        this.AddLine(ToWorldPoint(line.X1, line.Y1, ref transform), ToWorldPoint(line.X2, line.Y2, ref transform), line.ColorIndex);
                    }
                }
                catch (Exception ex)
                {
                    // A failure part-way leaves the already added entities in _graphics, so the
                    // next Clear or Dispose still erases them.
                    Trace.WriteLine(ex);
                }
            }

            private void AddLine(Point3d start, Point3d end, int colorIndex)
            {
                // Lines shorter than 1e-8 drawing units, including zero-length ones, are not
                // added.
                if (start.DistanceTo(end) < 1e-8)
                {
                    return;
                }

                var line = new Line(start, end);
                line.ColorIndex = colorIndex;
                if (_transientManager.AddTransient(line,
                                                   TransientDrawingMode.DirectTopmost,
                                                   128,
                                                   PreviewViewportLayers))
                {
                    _graphics.Add(line);
                }
                else
                {
                    line.Dispose();
                }
            }

            public void Clear()
            {
                if (_graphics.Count == 0)
                {
                    return;
                }

                foreach (var graphic in _graphics)
                {
                    // An erase failure is only logged; the entity is still disposed and the list
                    // is emptied afterwards.
                    try
                    {
                        _transientManager.EraseTransient(graphic, PreviewViewportLayers);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex);
                    }
                    graphic.Dispose();
                }

                _graphics.Clear();
            }

            public void Dispose()
            {
                this.Clear();
            }

            internal static Point3d ToWorldPoint(double x, double y, ref DrawingFrame frame)
            {
                // Example: with Scale 0.5, pixel (100, 20) maps to Origin + XAxis·50 + YAxis·10.
                return frame.Origin + frame.XAxis * (x * frame.Scale) + frame.YAxis * (y * frame.Scale);
            }

            /// <summary>
            /// Auto layout lets the runtime order the fields; the frame is only handled in managed
            /// code, passed by ref.
            /// </summary>
            [StructLayout(LayoutKind.Auto)]
            internal struct DrawingFrame
            {
                public Point3d Origin;
                public Vector3d XAxis;
                public double Scale;
                public Vector3d YAxis;
            }
        }
    }
}
