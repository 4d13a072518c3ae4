/*
 * Shows a floating text tooltip at the cursor while an AutoCAD editor prompt is active, and draws
 * a boxed line diagram as transient graphics near a given point. Each `Get...WithHud` wrapper
 * opens a tooltip through `ShowHud`, runs the matching `Editor` prompt, and disposes the tooltip
 * when the prompt returns or throws. Only one tooltip is live at a time, held in `_activeCursor`.
 * The static fields `_lastEditor` and `_lastPointCoordinate` carry the last cursor point across
 * tooltips, so a new one starts where the previous one was last moved. Both overlays convert world
 * points to pixel offsets from the view centre and clamp them so the text or box stays inside the
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Zennevio.Geometry2;
using App.Strings;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App.Capture
{
    internal static class PromptHud
    {
        /// <summary>
        /// ACI colour index used for every tooltip opened by the wrappers below and for the diagram
        /// title.
        /// </summary>
        public const int DefaultColorIndex = 2;

        /// <summary>
        /// One shared, never-filled collection passed to every add, update and erase of a transient
        /// in this file, including those made by `DiagramOverlay`.
        /// </summary>
        private static readonly IntegerCollection TransientIds = new IntegerCollection();
        /// <summary>
        /// The tooltip currently on screen, or null. `ShowHud` replaces it, and
        /// `PointTooltip.Dispose` clears it only when it still refers to the tooltip being
        /// disposed.
        /// </summary>
        private static PointTooltip _activeCursor;
        /// <summary>
        /// Editor and point of the last cursor move or `SetPoint` call. A later tooltip on the same
        /// editor is placed at this point instead of the view target.
        /// </summary>
        private static Editor _lastEditor;
        private static Point3d _lastPointCoordinate;

        /// <summary>
        /// Returns null, and shows nothing, when the editor is null, the message is blank, or the
        /// tooltip constructor throws. Callers can still wrap the result in `using`, because C#
        /// skips disposal of a null resource.
        /// </summary>
        public static IHudMessage ShowHud(Editor e, string message, int c = DefaultColorIndex)
        {
            if (e == null || string.IsNullOrWhiteSpace(message)) return null;
            try
            {
                // The previous tooltip is disposed first, so its transient text is erased and its
                // event handler detached before the replacement subscribes.
                _activeCursor?.Dispose();
                _activeCursor = null;
                _activeCursor = new PointTooltip(e, message, c);
                return _activeCursor;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// When no explicit HUD text is given, the prompt's own message is normalized and shown.
        /// The `using` disposes the tooltip as soon as `GetPoint` returns, whether it succeeds, is
        /// cancelled or throws.
        /// </summary>
        public static PromptPointResult GetPointWithHud(Editor e, PromptPointOptions o,
            string hudMessage = null)
        {
            using (ShowHud(e, hudMessage ?? NormalizeMessage(o.Message), DefaultColorIndex))
                return e.GetPoint(o);
        }

        public static PromptPointResult GetPointWithHudText(Editor e, string message,
            string hudMessage = null)
        {
            using (ShowHud(e, hudMessage ?? NormalizeMessage(message), DefaultColorIndex))
                return e.GetPoint(message);
        }

        public static PromptEntityResult GetEntityWithHudText(Editor e, string message,
            string hudMessage = null)
        {
            using (ShowHud(e, hudMessage ?? NormalizeMessage(message), DefaultColorIndex))
                return e.GetEntity(message);
        }

        public static PromptEntityResult GetEntityWithHud(Editor e, PromptEntityOptions o,
            string hudMessage = null)
        {
            using (ShowHud(e, hudMessage ?? NormalizeMessage(o.Message), DefaultColorIndex))
                return e.GetEntity(o);
        }

        /// <summary>
        /// The default HUD text lists the prompt's usable keywords after its message; see
        /// `BuildKeywordMessage`.
        /// </summary>
        public static PromptResult GetKeywordWithHud(Editor e, PromptKeywordOptions o,
            string hudMessage = null)
        {
            using (ShowHud(e, hudMessage ?? BuildKeywordMessage(o), DefaultColorIndex))
                return e.GetKeywords(o);
        }

        public static PromptDoubleResult GetDoubleWithHud(Editor e, PromptDoubleOptions o,
            string hudMessage = null)
        {
            using (ShowHud(e, hudMessage ?? NormalizeMessage(o.Message), DefaultColorIndex))
                return e.GetDouble(o);
        }

        /// <summary>
        /// The HUD text comes from `MessageForAdding`. The filter overload of `GetSelection` is
        /// used only when a filter is supplied.
        /// </summary>
        public static PromptSelectionResult GetSelectionWithHud(Editor e, PromptSelectionOptions o,
            SelectionFilter filter = null, string hudMessage = null)
        {
            using (ShowHud(e, hudMessage ?? NormalizeMessage(o.MessageForAdding), DefaultColorIndex))
                return filter == null ? e.GetSelection(o) : e.GetSelection(o, filter);
        }

        /// <summary>
        /// Builds the keyword prompt text: the normalized message, a string-table opener, the
        /// display names joined by a string-table separator, then a string-table closer. For
        /// example, enabled keywords with display names A and B give `base + dca + "A" + dcb + "B"
        /// + dcc`.
        /// </summary>
        private static string BuildKeywordMessage(PromptKeywordOptions o)
        {
            string baseMessage = NormalizeMessage(o.Message);
            // With no keywords at all, the message is returned unchanged, with no empty bracket
            // pair.
            if (o.Keywords.Count == 0) return baseMessage;

            List<string> labels = new List<string>(o.Keywords.Count);
            // Disabled keywords and keywords without a display name are skipped. If none remain,
            // the result is just the base message.
            foreach (Keyword keyword in o.Keywords)
                if (keyword.Enabled && !string.IsNullOrEmpty(keyword.DisplayName))
                    labels.Add(keyword.DisplayName);

            return labels.Count == 0
                ? baseMessage
                : baseMessage + StringTable.dca() + string.Join(StringTable.dcb(), labels) + StringTable.dcc();
        }

        /// <summary>
        /// A null message becomes `StringTable.StringAt5()`. The text is trimmed, and any trailing
        /// full-width colons, colons or spaces are removed, so "Pick point: " becomes "Pick point".
        /// </summary>
        internal static string NormalizeMessage(string message) =>
            (message ?? StringTable.StringAt5()).Trim()
                .TrimStart('\r', '\n')
                .TrimEnd('：', ':', ' ');

        /// <summary>
        /// A null input gets the same fallback as `NormalizeMessage`, then the trimmed text goes
        /// through five string-table substitutions in order. Each replacement works on the output
        /// of the one before it, so reordering them can change the result.
        /// </summary>
        internal static string FormatHudText(string c) =>
            (c ?? StringTable.StringAt5()).Trim()
                .Replace(StringTable.dcd(), StringTable.dce())
                .Replace(StringTable.ckc(), StringTable.dcf())
                .Replace(StringTable.cke(), StringTable.dcg())
                .Replace(StringTable.dch(), StringTable.StringAt5())
                .Replace(StringTable.cxs(), StringTable.dci());

        /// <summary>
        /// Draws a box diagram as topmost transient lines and text, and owns every entity it
        /// manages to register. Calling `DrawDiagram` again replaces the previous drawing, and
        /// `Dispose` erases it.
        /// </summary>
        internal sealed class DiagramOverlay : IDisposable
        {
            private readonly List<Entity> _ents = new List<Entity>();
            private readonly TransientManager _tm = TransientManager.CurrentTransientManager;

            /// <summary>
            /// `window` is a world point. The box is laid out in screen pixels, with its own origin
            /// at the bottom-left, and is placed to the right of and below that point. `box.Lines`
            /// coordinates use the same pixel frame.
            /// </summary>
            public void DrawDiagram(Editor editor, Point3d window, DiagramBox box)
            {
                // Erases the previous diagram first, so repeated calls never stack drawings.
                ClearTransients();
                try
                {
                    using (var view = editor.GetCurrentView())
                    {
                        // The system variable is used as the screen size in pixels when it is a
                        // `Point2d`; otherwise 1600x900 is assumed.
                        object screenValue = Application.GetSystemVariable(StringTable.dck());
                        Point2d screen = screenValue is Point2d screenSize
                            ? screenSize
                            : new Point2d(1600.0, 900.0);
                        // Drawing units per pixel, taken from the view height. For example, a view
                        // 450 units tall on a 900-pixel screen gives 0.5. `Max(1.0, …)` keeps a
                        // zero height from dividing by zero.
                        double perPixel = view.Height / System.Math.Max(1.0, screen.Y);
                        // `ex` and `ey` are the screen's right and up directions in world space:
                        // the plane axes of the view direction, rotated back by the view twist.
                        Matrix3d owcs = Matrix3d.PlaneToWorld(view.ViewDirection);
                        Vector3d ex = Vector3d.XAxis.TransformBy(owcs)
                            .RotateBy(-view.ViewTwist, view.ViewDirection);
                        Vector3d ey = Vector3d.YAxis.TransformBy(owcs)
                            .RotateBy(-view.ViewTwist, view.ViewDirection);
                        // The world point at the centre of the view, which is the origin of the
                        // pixel offsets below.
                        Point3d origin = view.Target + view.CenterPoint.X * ex
                                                     + view.CenterPoint.Y * ey;
                        Vector3d delta = (window - origin);
                        // Projects the target point onto `ex` and `ey` and divides by `perPixel`
                        // to get a pixel offset from the centre. The clamp then returns where the
                        // box's bottom-left corner goes.
                        var clamped = ClampBelowPointOffset(
                            delta.DotProduct(ex) / perPixel,
                            delta.DotProduct(ey) / perPixel,
                            screen.X,
                            screen.Y,
                            box.Width,
                            box.Height);
                        Point3d bl = origin + ex * (clamped.X * perPixel)
                                            + ey * (clamped.Y * perPixel);
                        // Maps a pixel position inside the box to a world point, measured from the
                        // clamped bottom-left corner.
                        Point3d ToWorldPoint(double x, double y) =>
                            bl + ex * (x * perPixel) + ey * (y * perPixel);
                        Point3d p0 = ToWorldPoint(0.0, 0.0);
                        Point3d p1 = ToWorldPoint(box.Width, 0.0);
                        Point3d p2 = ToWorldPoint(box.Width, box.Height);
                        Point3d p3 = ToWorldPoint(0.0, box.Height);
                        // Colour 8 is used for the border and the title separator.
                        Line(p0, p1, 8);
                        Line(p1, p2, 8);
                        Line(p2, p3, 8);
                        Line(p3, p0, 8);
                        Line(ToWorldPoint(6.0, box.Height - 22.0),
                            ToWorldPoint(box.Width - 6.0, box.Height - 22.0), 8);
                        // The title hangs from its top-left corner, 7 pixels in and 5 pixels below
                        // the top edge. It is 11.5 pixels high, floored at 0.001 units, and wraps
                        // at the box width minus 12 pixels.
                        MText title = new MText
                        {
                            Contents = FormatHudText(box.Title),
                            Attachment = AttachmentPoint.TopLeft,
                            ColorIndex = DefaultColorIndex,
                            Normal = view.ViewDirection,
                            Direction = ex,
                            TextHeight = System.Math.Max(0.001, 11.5 * perPixel),
                            Width = (box.Width - 12.0) * perPixel,
                            Location = ToWorldPoint(7.0, box.Height - 5.0)
                        };
                        // An entity is kept for later erasing only when the transient manager
                        // accepted it; a rejected title is disposed at once.
                        if (_tm.AddTransient(title, TransientDrawingMode.DirectTopmost, 128, TransientIds))
                            _ents.Add(title);
                        else
                            title.Dispose();
                        // Each diagram line is drawn in its own colour from box pixel coordinates;
                        // lines of near-zero length are dropped by `Line`.
                        foreach (DiagramLine line in box.Lines)
                            Line(ToWorldPoint(line.X1, line.Y1), ToWorldPoint(line.X2, line.Y2),
                                line.ColorIndex);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }

            /// <summary>
            /// Adds one topmost transient line and takes ownership of it only if it was registered.
            /// </summary>
            private void Line(Point3d a, Point3d b, int c)
            {
                // Skips segments shorter than 1e-8 units, for example a diagram line whose two
                // endpoints are the same.
                if (a.DistanceTo(b) < 1e-8) return;
                Autodesk.AutoCAD.DatabaseServices.Line l = new Autodesk.AutoCAD.DatabaseServices.Line(a, b)
                {
                    ColorIndex = c
                };
                if (_tm.AddTransient(l, TransientDrawingMode.DirectTopmost, 128, TransientIds))
                    _ents.Add(l);
                else
                    l.Dispose();
            }

            /// <summary>
            /// Erases and disposes every entity drawn so far, then empties the list, so a second
            /// call does nothing.
            /// </summary>
            public void ClearTransients()
            {
                if (_ents.Count == 0) return;
                foreach (Entity e in _ents)
                {
                    try
                    {
                        _tm.EraseTransient(e, TransientIds);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex);
                    }

                    // Each entity is disposed even when erasing it threw, so no entity is left
                    // undisposed.
                    e.Dispose();
                }

                _ents.Clear();
            }

            public void Dispose() => ClearTransients();
        }

        /// <summary>
        /// Works in pixels relative to the screen centre and keeps an 8-pixel margin. The HUD is
        /// placed 26 pixels right of and 42 pixels above the cursor, then pulled back inside the
        /// screen. Example: a 1600x900 screen, a 200x30 HUD and the cursor at (700, 400) give x =
        /// 726 clamped to 592 and y = 442 clamped to 412.
        /// </summary>
        internal static (double X, double Y) ClampToolTipOffset(double cursorX, double cursorY,
            double viewWidth, double viewHeight, double hudWidth, double hudHeight)
        {
            double left = -viewWidth / 2.0 + 8.0;
            double bottom = -viewHeight / 2.0 + 8.0;
            // When the HUD is wider or taller than the screen minus the margins, the upper limit
            // falls back to the lower one, so the HUD is pinned to the left or bottom edge.
            double maxLeft = System.Math.Max(left, viewWidth / 2.0 - 8.0 - hudWidth);
            double maxBottom = System.Math.Max(bottom, viewHeight / 2.0 - 8.0 - hudHeight);
            double x = cursorX + 26.0;
            double y = cursorY + 42.0;
            return (System.Math.Max(left, System.Math.Min(x, maxLeft)),
                System.Math.Max(bottom, System.Math.Min(y, maxBottom)));
        }

        /// <summary>
        /// Same clamping as `ClampToolTipOffset`, but the preview's top edge sits 22 pixels below
        /// the cursor. Example: the cursor at (0, -400) on a 900-pixel-high screen with a 100-pixel
        /// preview gives y = -522, which is raised to the bottom limit of -442.
        /// </summary>
        internal static (double X, double Y) ClampBelowPointOffset(double cursorX, double cursorY,
            double viewWidth, double viewHeight, double previewWidth, double previewHeight)
        {
            double left = -viewWidth / 2.0 + 8.0;
            double bottom = -viewHeight / 2.0 + 8.0;
            double maxLeft = System.Math.Max(left, viewWidth / 2.0 - 8.0 - previewWidth);
            double maxBottom = System.Math.Max(bottom, viewHeight / 2.0 - 8.0 - previewHeight);
            double x = cursorX + 26.0;
            double y = cursorY - 22.0 - previewHeight;
            return (System.Math.Max(left, System.Math.Min(x, maxLeft)),
                System.Math.Max(bottom, System.Math.Min(y, maxBottom)));
        }

        /// <summary>
        /// Handle returned by `ShowHud`, so a caller can change the text or position while the
        /// prompt runs. Disposing it removes the tooltip.
        /// </summary>
        public interface IHudMessage : IDisposable
        {
            void SetText(string c);
            void SetPoint(Point3d c);
        }

        /// <summary>
        /// Tooltip made of one `MText` transient that follows the cursor through the editor's
        /// `PointMonitor` event. While it is alive, the system variable named by
        /// `StringTable.dzg()` is held at 0.
        /// </summary>
        private sealed class PointTooltip : IHudMessage
        {
            private readonly Editor _editor;
            private readonly MText _text;
            private readonly TransientManager _tm;
            private bool _dispose;
            private DateTime _lastMoveTime = DateTime.MinValue;
            private bool _shown;
            private object _oldOsnap;

            /// <summary>
            /// Positions the text before registering it, so the first frame already appears at the
            /// last known cursor point or the view target. If registration fails, the text is
            /// disposed and the constructor throws; `ShowHud` catches this and returns null.
            /// </summary>
            public PointTooltip(Editor editor, string c, int e)
            {
                _editor = editor;
                _tm = TransientManager.CurrentTransientManager;
                _text = new MText
                {
                    Contents = FormatHudText(c),
                    Attachment = AttachmentPoint.BottomLeft,
                    ColorIndex = (short)e
                };
                using (ViewTableRecord v = editor.GetCurrentView())
                    PositionText(_editor == _lastEditor ? _lastPointCoordinate : v.Target);
                _shown = _tm.AddTransient(_text, TransientDrawingMode.DirectTopmost,
                    128, TransientIds);
                if (!_shown)
                {
                    _text.Dispose();
                    throw new InvalidOperationException(StringTable.dzf());
                }

                // If reading or setting the variable fails, `_oldOsnap` stays null and `Dispose`
                // restores nothing.
                try
                {
                    _oldOsnap = Application.GetSystemVariable(StringTable.dzg());
                    Application.SetSystemVariable(StringTable.dzg(), 0);
                }
                catch
                {
                    _oldOsnap = null;
                }

                // Subscribed last, so the handler only runs once the text is registered.
                _editor.PointMonitor += new PointMonitorEventHandler(PointMonitorHandler);
            }

            /// <summary>
            /// Blank text is ignored, and so is any call after disposal or when the text was never
            /// shown.
            /// </summary>
            public void SetText(string c)
            {
                if (_dispose || !_shown || string.IsNullOrWhiteSpace(c)) return;
                try
                {
                    _text.Contents = FormatHudText(c);
                    // Repositions after the text changes because the clamp uses the text's
                    // measured size. The last cursor point is used when this editor set it;
                    // otherwise the current location is reclamped.
                    PositionText(_editor == _lastEditor ? _lastPointCoordinate : _text.Location);
                    _tm.UpdateTransient(_text, TransientIds);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }
            }

            /// <summary>
            /// Also records the point as the shared last position, so a later tooltip on this
            /// editor starts there.
            /// </summary>
            public void SetPoint(Point3d p)
            {
                if (_dispose || !_shown) return;
                try
                {
                    _lastEditor = _editor;
                    _lastPointCoordinate = p;

                    PositionText(p);
                    _tm.UpdateTransient(_text, TransientIds);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }
            }

            /// <summary>
            /// Sets size, orientation and position in the order the clamp needs: `ActualWidth` and
            /// `ActualHeight` are read only after the contents, height and wrap width are set.
            /// </summary>
            private void PositionText(Point3d point)
            {
                using (ViewTableRecord view = _editor.GetCurrentView())
                {
                    object screenValue = Application.GetSystemVariable(StringTable.dck());
                    Point2d screen = screenValue is Point2d screenSize
                        ? screenSize
                        : new Point2d(1600.0, 900.0);
                    double perPixel = view.Height / System.Math.Max(1.0, screen.Y);
                    Matrix3d owcs = Matrix3d.PlaneToWorld(view.ViewDirection);
                    Vector3d ex = Vector3d.XAxis.TransformBy(owcs)
                        .RotateBy(-view.ViewTwist, view.ViewDirection);
                    Vector3d ey = Vector3d.YAxis.TransformBy(owcs)
                        .RotateBy(-view.ViewTwist, view.ViewDirection);
                    _text.Normal = view.ViewDirection;
                    _text.Direction = ex;
                    // Text is 16 pixels high, floored at 0.001 drawing units.
                    _text.TextHeight = System.Math.Max(0.001, 16.0 * perPixel);
                    // The wrap width is 640 pixels or the screen width minus 16, whichever is
                    // smaller, and never below 1 pixel.
                    _text.Width = System.Math.Max(1.0, System.Math.Min(640.0, screen.X - 16.0)) * perPixel;
                    Point3d origin = view.Target + view.CenterPoint.X * ex
                                                 + view.CenterPoint.Y * ey;
                    Vector3d delta = point - origin;
                    var clamped = ClampToolTipOffset(
                        delta.DotProduct(ex) / perPixel,
                        delta.DotProduct(ey) / perPixel,
                        screen.X,
                        screen.Y,
                        _text.ActualWidth / perPixel,
                        _text.ActualHeight / perPixel);
                    // The bottom-left attachment point is placed at the clamped pixel offset,
                    // converted back to world space.
                    _text.Location = origin + ex * (clamped.X * perPixel)
                                            + ey * (clamped.Y * perPixel);
                }
            }

            /// <summary>
            /// Follows the computed cursor point, updating the shared last position and redrawing
            /// the text.
            /// </summary>
            private void PointMonitorHandler(object sender, PointMonitorEventArgs e)
            {
                if (_dispose) return;
                DateTime now = DateTime.UtcNow;
                // Updates come at most once per 16 ms. The first event always passes because
                // `_lastMoveTime` starts at `DateTime.MinValue`.
                if ((now - _lastMoveTime).TotalMilliseconds < 16.0) return;
                _lastMoveTime = now;

                try
                {
                    _lastEditor = _editor;
                    _lastPointCoordinate = e.Context.ComputedPoint;
                    PositionText(_lastPointCoordinate);
                    _tm.UpdateTransient(_text, TransientIds);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }

            /// <summary>
            /// Can be called more than once; only the first call restores the variable, erases and
            /// disposes the text, and detaches the handler.
            /// </summary>
            public void Dispose()
            {
                if (_dispose) return;
                _dispose = true;
                // A new delegate over the same instance method compares equal to the one that was
                // added, so the subscription is removed.
                _editor.PointMonitor -= new PointMonitorEventHandler(PointMonitorHandler);
                if (_oldOsnap != null)
                {
                    try
                    {
                        Application.SetSystemVariable(StringTable.dzg(), _oldOsnap);
                    }
                    catch
                    {
                    }

                    _oldOsnap = null;
                }

                try
                {
                    if (_shown) _tm.EraseTransient(_text, TransientIds);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }

                _text.Dispose();
                // Clears the shared slot only if it still refers to this tooltip, so disposing an
                // older tooltip never drops a newer one.
                if (ReferenceEquals(_activeCursor, this)) _activeCursor = null;
            }
        }
    }
}
