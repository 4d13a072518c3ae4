/*
 * Builds a custom ribbon tab from the panel and button specs in RibbonSpec and gives each button a
 * small drawn icon. It hooks a command handler that runs the chosen feature through WorkbenchHost.
 * Initialize either builds at once or waits for ComponentManager.ItemInitialized until a ribbon
 * exists. BuildRibbonTab turns each spec panel into a RibbonPanelSource, packing small buttons
 * into rows and placing large ones on their own. Icons are drawn on a 16-unit grid, scaled to the
 * requested pixel size, and cached per feature id and size. Button clicks route through the one
 * FeatureCommand instance, which reads back the feature id stored as the button's
 * CommandParameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Windows;
using Localization;
using Zennevio.Workbench;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace App.Cabinet.Ui {
    /// <summary>
    /// Ribbon construction built from Zennevio.Workbench.RibbonSpec.
    /// </summary>
    internal static class RibbonBootstrap {
        // ── Public entry point ───────────────────────────────────────────────

        /// <summary>Build the tab now, or hook ItemInitialized once until Autodesk.Windows.ComponentManager.Ribbon is available.</summary>
        public static void Initialize() {
            // Any exception while checking the ribbon or subscribing is written to Trace and not
            // rethrown, so the caller never sees it.
            try {
                if (Autodesk.Windows.ComponentManager.Ribbon != null) {
                    BuildRibbonTab();
                } else {
                    // With no ribbon yet, building waits for OnRibbonInitialized, which fires per
                    // initialized item and retries the check each time.
                    Autodesk.Windows.ComponentManager.ItemInitialized += OnRibbonInitialized;
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        private static void OnRibbonInitialized(object sender, RibbonItemEventArgs e) {
            // Returning early keeps the subscription alive, so a later item event can still
            // trigger the build once the ribbon appears.
            if (Autodesk.Windows.ComponentManager.Ribbon == null) return;
            // Unsubscribing before building means the tab is built from this handler at most once.
            Autodesk.Windows.ComponentManager.ItemInitialized -= OnRibbonInitialized;
            BuildRibbonTab();
        }

        // ── Build the tab ────────────────────────────────────────────────────

        /// <summary>Construct the tab from RibbonSpec.Panels (remove any existing copy first).</summary>
        public static void BuildRibbonTab() {
            // A null ribbon makes this a no-op, so a direct call before the ribbon exists adds
            // nothing.
            RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) return;

            try {
                // Remove any previously-registered tab (avoids duplicate tabs).
                RibbonTab existing = ribbon.Tabs.FirstOrDefault(t => t.Id == StringTable.dmv());
                if (existing != null) ribbon.Tabs.Remove(existing);

                // The new tab is added to the ribbon only after every panel is built; an exception
                // part way leaves the old tab removed and no new one added.
                RibbonTab tab = new RibbonTab {
                    Title = StringTable.dmu(),
                    Id    = StringTable.dmv()
                };

                // Panels appear in the tab in the order of RibbonSpec.Panels; a panel whose
                // buttons all fail lookup is still added, just empty.
                foreach (Zennevio.Workbench.RibbonPanel panelSpec in RibbonSpec.Panels) {
                    RibbonPanelSource src = new RibbonPanelSource {
                        Title = panelSpec.Title
                    };

                    // Small buttons are grouped into RibbonRowPanel rows.
                    // Large buttons flow as individual RibbonPanelSource items.
                    RibbonRowPanel currentRow = null;

                    foreach (var rb in panelSpec.Buttons) {
                        Feature f = FeatureCatalog.Find(rb.FeatureId);
                        // Buttons naming a feature id unknown to FeatureCatalog are skipped
                        // without any message.
                        if (f == null) continue;

                        // Only the first alias is shown; a feature with no aliases falls back to
                        // GetCachedString2().
                        string preferredAlias = WorkbenchHost.Aliases.For(f).FirstOrDefault() ?? StringTable.GetCachedString2();
                        // isFresh only chooses which suffix ends the tooltip.
                        bool isFresh = WorkbenchHost.internalCommandNames.Contains(f.Internal);

                        // Large and standard buttons differ only in the separator placed between
                        // the feature name and alias. CommandParameter carries f.Id so
                        // FeatureCommand can tell which feature was clicked.
                        Autodesk.Windows.RibbonButton btn = new Autodesk.Windows.RibbonButton {
                            Text      = rb.Large ? f.Name + StringTable.cid() + preferredAlias : f.Name + StringTable.cgb() + preferredAlias,
                            ShowText  = true,
                            ShowImage = true,
                            Image      = LoadOrSynth(f.Id, 16),
                            LargeImage = LoadOrSynth(f.Id, 32),
                            Size      = rb.Large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                            // Orientation controls text layout. Horizontal = text
                            // beside the icon; Vertical = text below.
                            Orientation = rb.Large ? Orientation.Vertical : Orientation.Horizontal,
                            CommandParameter = f.Id,
                            CommandHandler = FeatureCommand.Instance,
                            ToolTip   = f.Name + StringTable.cia() + preferredAlias
                                        + StringTable.dmw() + f.Description
                                        + StringTable.dmx() + f.Internal
                                        + (isFresh ? StringTable.GetCachedString2() : StringTable.dmy()),
                            IsEnabled = true
                        };

                        // Example: small, small, large, small yields a row of two buttons with a
                        // break between them, then the large button, then a one-button row flushed
                        // after the loop.
                        if (rb.Large) {
                            // Flush any in-progress row, then emit this large button
                            // directly as its own panel-source item.
                            if (currentRow != null) {
                                src.Items.Add(currentRow);
                                currentRow = null;
                            }
                            src.Items.Add(btn);
                        } else {
                            // Pack into a row, separating items with a RibbonRowBreak.
                            // (The first item of a row doesn't need a break before it.)
                            if (currentRow == null) currentRow = new RibbonRowPanel();
                            // The break goes before every button but the first, so a row of n
                            // buttons holds n-1 breaks.
                            if (currentRow.Items.Count > 0) currentRow.Items.Add(new RibbonRowBreak());
                            currentRow.Items.Add(btn);
                        }
                    }

                    // Flush a trailing row (if the panel ended on small buttons).
                    if (currentRow != null) src.Items.Add(currentRow);

                    // Each panel spec becomes its own ribbon panel wrapping the source filled
                    // above.
                    tab.Panels.Add(new Autodesk.Windows.RibbonPanel { Source = src });
                }

                // Adding the tab last means it appears at the end of the ribbon's tab list.
                ribbon.Tabs.Add(tab);
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        // ── Icons ────────────────────────────────────────────────────────────

        private static readonly Dictionary<(string, int), BitmapSource> IconCache = new Dictionary<(string, int), BitmapSource>();

        /// <summary>Return the cached icon for a feature, or draw one at the requested pixel size.</summary>
        private static BitmapSource LoadOrSynth(string featureId, int size) {
            // The key pairs id with size, so the 16 and 32 pixel images of one feature are drawn
            // and cached separately.
            if (IconCache.TryGetValue((featureId, size), out BitmapSource cached)) {
                return cached;
            }

            // Theme colours are read only on a cache miss, so icons already cached keep the
            // colours of the theme current when they were first drawn.
            Brush accent = Zennevio.Workbench.Theme.Current.Teal;
            // Pen widths are in grid units and get scaled with the glyph: at size 32 the 1.8
            // stroke becomes 3.6 pixels, at size 16 the 1.2 stroke stays 1.2.
            Pen stroke = new Pen(Zennevio.Workbench.Theme.Current.Text, size >= 32 ? 1.8 : 1.2) {
                StartLineCap = PenLineCap.Round,
                EndLineCap   = PenLineCap.Round,
                LineJoin     = PenLineJoin.Round
            };
            Pen accentPen = new Pen(accent, size >= 32 ? 2.0 : 1.3) {
                StartLineCap = PenLineCap.Round,
                EndLineCap   = PenLineCap.Round
            };
            // Frozen pens are immutable, which lets WPF skip change tracking while rendering.
            stroke.Freeze();
            accentPen.Freeze();

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen()) {
                // DrawGlyph works on a 16-unit grid; at size 32 the scale is 2.0, so the grid
                // centre (8,8) lands at pixel (16,16).
                double scale = size / 16.0;
                dc.PushTransform(new ScaleTransform(scale, scale));
                DrawGlyph(dc, featureId, stroke, accentPen, accent);
            }

            // At 96 DPI one device-independent unit is one pixel, so the scaled glyph fills
            // exactly size by size pixels; Pbgra32 keeps undrawn areas transparent.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing the bitmap makes the cached instance immutable so both button images and
            // later lookups can share it.
            bitmap.Freeze();
            IconCache[(featureId, size)] = bitmap;
            return bitmap;
        }

        /// <summary>Draw the glyph for a feature on a 16×16 grid.</summary>
        private static void DrawGlyph(DrawingContext dc, string featureId, Pen stroke, Pen accentPen, Brush accent) {
            // Branches compare the id against StringTable values in order and the first match
            // wins; ids with no match fall to the final square-in-square glyph.
            if (featureId == StringTable.dmz()) {
                dc.DrawRectangle(null, stroke, new Rect(2.5, 2, 11, 12));
                dc.DrawLine(stroke, new Point(8, 2), new Point(8, 12));
                dc.DrawLine(accentPen, new Point(2.5, 12), new Point(13.5, 12));
            } else if (featureId == StringTable.dnd()) {
                dc.DrawRectangle(null, stroke, new Rect(1.5, 3, 4, 10));
                dc.DrawRectangle(null, accentPen, new Rect(6, 2, 4, 5));
                dc.DrawRectangle(null, stroke, new Rect(6, 8.5, 4, 4.5));
                dc.DrawRectangle(null, stroke, new Rect(10.5, 2, 4, 11));
            } else if (featureId == StringTable.GetCachedString169()) {
                dc.DrawLine(accentPen, new Point(2, 4), new Point(14, 4));
                dc.DrawLine(accentPen, new Point(2, 8), new Point(14, 8));
                dc.DrawLine(accentPen, new Point(2, 12), new Point(14, 12));
            } else if (featureId == StringTable.dna()) {
                dc.DrawLine(accentPen, new Point(5, 2), new Point(5, 14));
                dc.DrawLine(accentPen, new Point(11, 2), new Point(11, 14));
            } else if (featureId == StringTable.dni()) {
                dc.DrawRectangle(null, stroke, new Rect(2, 2.5, 12, 11));
                dc.DrawLine(stroke, new Point(2, 8), new Point(14, 8));
                dc.DrawLine(accentPen, new Point(6, 5.2), new Point(10, 5.2));
                dc.DrawLine(accentPen, new Point(6, 10.8), new Point(10, 10.8));
            } else if (featureId == StringTable.GetCachedString177()) {
                dc.DrawRectangle(null, stroke, new Rect(2, 2, 12, 12));
                dc.DrawLine(accentPen, new Point(8, 2), new Point(8, 14));
            } else if (featureId == StringTable.dnb()) {
                dc.DrawRectangle(null, stroke, new Rect(2.5, 2.5, 11, 11));
                dc.DrawLine(accentPen, new Point(8, 1), new Point(8, 15));
            } else if (featureId == StringTable.ckm() || featureId == StringTable.dnl() || featureId == StringTable.dnm()) {
                dc.DrawLine(stroke, new Point(2, 4), new Point(2, 12));
                dc.DrawLine(stroke, new Point(14, 4), new Point(14, 12));
                dc.DrawLine(accentPen, new Point(2, 8), new Point(14, 8));
            } else if (featureId == StringTable.dne() || featureId == StringTable.dnf() || featureId == StringTable.dnk()) {
                dc.DrawEllipse(null, accentPen, new Point(8, 8), 4.2, 4.2);
                dc.DrawEllipse(accent, null, new Point(8, 8), 1.4, 1.4);
            } else if (featureId == StringTable.dng() || featureId == StringTable.dnh() || featureId == StringTable.dnn()) {
                dc.DrawLine(stroke, new Point(2, 4), new Point(14, 4));
                dc.DrawEllipse(accent, null, new Point(6, 4), 1.6, 1.6);
                dc.DrawLine(stroke, new Point(2, 8.5), new Point(14, 8.5));
                dc.DrawEllipse(accent, null, new Point(10.5, 8.5), 1.6, 1.6);
                dc.DrawLine(stroke, new Point(2, 13), new Point(14, 13));
                dc.DrawEllipse(accent, null, new Point(5, 13), 1.6, 1.6);
            } else if (featureId == StringTable.dnc()) {
                dc.DrawEllipse(null, stroke, new Point(8, 5), 2.6, 2.6);
                // The path markup from dno() is parsed anew on each call, which only happens on a
                // cache miss.
                dc.DrawGeometry(null, accentPen, Geometry.Parse(StringTable.dno()));
            } else if (featureId == StringTable.dnj()) {
                dc.DrawLine(accentPen, new Point(8, 2.5), new Point(8, 11.5));
                dc.DrawLine(accentPen, new Point(4.5, 8), new Point(8, 11.5));
                dc.DrawLine(accentPen, new Point(11.5, 8), new Point(8, 11.5));
                dc.DrawLine(stroke, new Point(3, 13.5), new Point(13, 13.5));
            } else {
                // Fallback glyph used for any feature id not matched above.
                dc.DrawRectangle(null, stroke, new Rect(2.5, 2.5, 11, 11));
                dc.DrawRectangle(null, accentPen, new Rect(5.5, 5.5, 5, 5));
            }
        }

        // ── Command execution handler ────────────────────────────────────────

        /// <summary>Ribbon command handler that runs the feature named by the button's command parameter.</summary>
        private sealed class FeatureCommand : ICommand {
            /// <summary>
            /// One shared instance serves every button; it holds no state, so sharing it is
            /// harmless.
            /// </summary>
            public static readonly FeatureCommand Instance = new FeatureCommand();

            /// <summary>
            /// Reports every feature as runnable, so buttons are never disabled through the
            /// command.
            /// </summary>
            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) {
                // The parameter may arrive as the button itself or as a bare string; a button
                // whose CommandParameter is not a string yields null and nothing runs.
                string featureId = (parameter as Autodesk.Windows.RibbonButton)?.CommandParameter as string
                                   ?? parameter as string;
                if (featureId == null) return;
                // Only the id is passed on; WorkbenchHost.ExecuteFeature decides what running that
                // feature means.
                WorkbenchHost.ExecuteFeature(featureId);
            }

            public event EventHandler CanExecuteChanged;
        }
    }
}
