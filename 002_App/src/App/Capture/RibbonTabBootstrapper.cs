/*
 * Builds a custom tab in the Autodesk ribbon from the panels in RibbonSpec and the features in
 * FeatureCatalog, and draws each button's icon in code. Initialize builds the tab at once when
 * ComponentManager.Ribbon already exists. Otherwise it waits for an ItemInitialized event that
 * finds the ribbon present. BuildRibbonTab removes any tab with the same id before adding a fresh
 * one, so calling it again replaces the tab instead of duplicating it. Icons are cached statically
 * per feature id and pixel size, and every button routes clicks through one shared command handler
 * that hands the feature id to PaletteHost.RunFeature.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Strings;
using Autodesk.Windows;
using Zennevio.Workbench;

namespace App.Capture
{
    internal static class RibbonTabBootstrapper
    {
        /// <summary>
        /// Keyed by feature id and pixel size, so the 16 and 32 pixel versions of one feature are
        /// separate entries. No code here removes entries, so a rebuild of the tab reuses icons
        /// that were already drawn.
        /// </summary>
        private static readonly Dictionary<(string Id, int Size), BitmapSource> IconCache = new Dictionary<(string, int), BitmapSource>();

        /// <summary>
        /// Exceptions from the check or the subscription are written to Trace and swallowed, so a
        /// failure here does not propagate to the caller.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if (ComponentManager.Ribbon != null)
                {
                    BuildRibbonTab();
                    return;
                }
                // ItemInitialized can fire many times, and the handler ignores every event while
                // Ribbon is still null.
                ComponentManager.ItemInitialized += OnItemInitialized;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        private static void OnItemInitialized(object sender, RibbonItemEventArgs e)
        {
            if (ComponentManager.Ribbon == null)
                return;
            // Unsubscribing before building means this handler builds the tab at most once, even
            // though ItemInitialized keeps firing for other items.
            ComponentManager.ItemInitialized -= OnItemInitialized;
            BuildRibbonTab();
        }

        /// <summary>
        /// Returns without doing anything when there is no ribbon. The old tab is removed first and
        /// the new tab is added only at the end, so an exception in between leaves neither tab in
        /// place.
        /// </summary>
        public static void BuildRibbonTab()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
                return;
            try
            {
                // Matching is by id, not by title.
                RibbonTab ribbonTab = ribbon.Tabs.FirstOrDefault((RibbonTab t) => t.Id == StringTable.RibbonTabId());
                if (ribbonTab != null)
                {
                    ribbon.Tabs.Remove(ribbonTab);
                }
                RibbonTab ribbonTab2 = new RibbonTab
                {
                    Title = StringTable.RibbonTabTitle(),
                    Id = StringTable.RibbonTabId()
                };
                foreach (Zennevio.Workbench.RibbonPanel panel in RibbonSpec.Panels)
                {
                    RibbonPanelSource ribbonPanelSource = new RibbonPanelSource
                    {
                        Title = panel.Title
                    };
                    RibbonRowPanel ribbonRowPanel = null;
                    foreach (var Button in panel.Buttons)
                    {
                        // Spec buttons whose FeatureId is not in the catalog are skipped without
                        // any message.
                        Feature feature = FeatureCatalog.Find(Button.FeatureId);
                        if (feature == null)
                        {
                            continue;
                        }
                        // The first alias becomes the command key shown in the label and tooltip.
                        // If the feature has no alias, StringTable.StringAt5() is used instead.
                        string key = PaletteHost.Aliases.For(feature).FirstOrDefault() ?? StringTable.StringAt5();
                        // isWorking only changes the tooltip suffix. The button is enabled either
                        // way.
                        bool isWorking = PaletteHost.knownCommands.Contains(feature.Internal);
                        // Both image sizes are always set, and Size decides which one the ribbon
                        // shows. Large buttons stack their text under the icon, while standard
                        // buttons lay it out beside the icon.
                        Autodesk.Windows.RibbonButton ribbonButton = new Autodesk.Windows.RibbonButton
                        {
                            Text = ((!Button.Large) ? (feature.Name + StringTable.StandardButtonSeparator() + key) : (feature.Name + StringTable.LargeButtonSeparator() + key)),
                            ShowText = true,
                            ShowImage = true,
                            Image = MakeIcon(feature.Id, 16),
                            LargeImage = MakeIcon(feature.Id, 32),
                            Size = (Button.Large ? RibbonItemSize.Large : RibbonItemSize.Standard),
                            Orientation = (Button.Large ? Orientation.Vertical : Orientation.Horizontal),
                            CommandParameter = feature.Id,
                            CommandHandler = RibbonCommandHandler.Instance,
                            ToolTip = feature.Name + StringTable.ToolTipCommandLabel() + key + StringTable.ToolTipDescriptionLabel() + feature.Description + StringTable.ToolTipInternalLabel() + feature.Internal + (isWorking ? StringTable.StringAt5() : StringTable.ToolTipNotWorkingSuffix()),
                            IsEnabled = true
                        };
                        // Large buttons become direct panel items. Runs of standard buttons are
                        // gathered into one RibbonRowPanel, with a RibbonRowBreak between them so
                        // they stack vertically. For the order S, S, L, S, the panel gets a row of
                        // [S, break, S], then L, then a row of [S].
                        if (Button.Large)
                        {
                            // A large button closes the open row first, so the panel items keep
                            // the order given in the spec.
                            if (ribbonRowPanel != null)
                            {
                                ribbonPanelSource.Items.Add(ribbonRowPanel);
                                ribbonRowPanel = null;
                            }
                            ribbonPanelSource.Items.Add((RibbonItem)ribbonButton);
                            continue;
                        }
                        if (ribbonRowPanel == null)
                        {
                            ribbonRowPanel = new RibbonRowPanel();
                        }
                        if (ribbonRowPanel.Items.Count > 0)
                        {
                            ribbonRowPanel.Items.Add(new RibbonRowBreak());
                        }
                        ribbonRowPanel.Items.Add((RibbonItem)ribbonButton);
                    }
                    // Flushes a row of standard buttons that was still open when the panel's
                    // button list ended.
                    if (ribbonRowPanel != null)
                    {
                        ribbonPanelSource.Items.Add(ribbonRowPanel);
                    }
                    // A panel whose buttons all failed the catalog lookup is still added, with no
                    // items.
                    ribbonTab2.Panels.Add(new Autodesk.Windows.RibbonPanel
                    {
                        Source = ribbonPanelSource
                    });
                }
                ribbon.Tabs.Add(ribbonTab2);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Draws on a 16-unit grid and scales it by size / 16. Every shape is laid out once in
        /// 16-unit coordinates. pen draws outlines in the theme's Text brush, and pen2 draws
        /// accents in Teal.
        /// </summary>
        private static BitmapSource MakeIcon(string featureId, int size)
        {
            if (IconCache.TryGetValue((featureId, size), out var value))
            {
                return value;
            }
            Theme current = Theme.Current;
            // Pen widths are in grid units and get scaled as well. At size 32 the factor is 2, so
            // the 1.8 outline becomes 3.6 pixels wide.
            Pen pen = new Pen(current.Text, (size >= 32) ? 1.8 : 1.2)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            Pen pen2 = new Pen(current.Teal, (size >= 32) ? 2.0 : 1.3)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            // Frozen pens can no longer be modified, and WPF can use them without tracking
            // changes.
            pen.Freeze();
            pen2.Freeze();
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                // Worked example: size 32 gives num = 2.0, so the grid centre at 8 lands on pixel
                // 16.
                double num = (double)size / 16.0;
                dc.PushTransform(new ScaleTransform(num, num));
                // Each feature id selects one drawing. Several ids share a drawing, such as the
                // three Span ids, and any id that matches no branch falls through to the nested
                // squares at the end.
                if (featureId == StringTable.FeatureIdSplitFrame())
                {
                    dc.DrawRectangle(null, pen, new Rect(2.5, 2.0, 11.0, 12.0));
                    dc.DrawLine(pen, new Point(8.0, 2.0), new Point(8.0, 12.0));
                    dc.DrawLine(pen2, new Point(2.5, 12.0), new Point(13.5, 12.0));
                }
                else if (featureId == StringTable.FeatureIdLayoutBlocks())
                {
                    dc.DrawRectangle(null, pen, new Rect(1.5, 3.0, 4.0, 10.0));
                    dc.DrawRectangle(null, pen2, new Rect(6.0, 2.0, 4.0, 5.0));
                    dc.DrawRectangle(null, pen, new Rect(6.0, 8.5, 4.0, 4.5));
                    dc.DrawRectangle(null, pen, new Rect(10.5, 2.0, 4.0, 11.0));
                }
                else if (featureId == StringTable.StringAt157())
                {
                    dc.DrawLine(pen2, new Point(2.0, 4.0), new Point(14.0, 4.0));
                    dc.DrawLine(pen2, new Point(2.0, 8.0), new Point(14.0, 8.0));
                    dc.DrawLine(pen2, new Point(2.0, 12.0), new Point(14.0, 12.0));
                }
                else if (featureId == StringTable.FeatureIdParallel())
                {
                    dc.DrawLine(pen2, new Point(5.0, 2.0), new Point(5.0, 14.0));
                    dc.DrawLine(pen2, new Point(11.0, 2.0), new Point(11.0, 14.0));
                }
                else if (featureId == StringTable.FeatureIdStackedFrame())
                {
                    dc.DrawRectangle(null, pen, new Rect(2.0, 2.5, 12.0, 11.0));
                    dc.DrawLine(pen, new Point(2.0, 8.0), new Point(14.0, 8.0));
                    dc.DrawLine(pen2, new Point(6.0, 5.2), new Point(10.0, 5.2));
                    dc.DrawLine(pen2, new Point(6.0, 10.8), new Point(10.0, 10.8));
                }
                else if (featureId == StringTable.StringAt165())
                {
                    dc.DrawRectangle(null, pen, new Rect(2.0, 2.0, 12.0, 12.0));
                    dc.DrawLine(pen2, new Point(8.0, 2.0), new Point(8.0, 14.0));
                }
                else if (featureId == StringTable.FeatureIdCenterLine())
                {
                    dc.DrawRectangle(null, pen, new Rect(2.5, 2.5, 11.0, 11.0));
                    dc.DrawLine(pen2, new Point(8.0, 1.0), new Point(8.0, 15.0));
                }
                else if (featureId == StringTable.FeatureIdSpan1() || featureId == StringTable.FeatureIdSpan2() || featureId == StringTable.FeatureIdSpan3())
                {
                    dc.DrawLine(pen, new Point(2.0, 4.0), new Point(2.0, 12.0));
                    dc.DrawLine(pen, new Point(14.0, 4.0), new Point(14.0, 12.0));
                    dc.DrawLine(pen2, new Point(2.0, 8.0), new Point(14.0, 8.0));
                }
                else if (featureId == StringTable.FeatureIdTarget1() || featureId == StringTable.FeatureIdTarget2() || featureId == StringTable.FeatureIdTarget3())
                {
                    dc.DrawEllipse(null, pen2, new Point(8.0, 8.0), 4.2, 4.2);
                    dc.DrawEllipse(current.Teal, null, new Point(8.0, 8.0), 1.4, 1.4);
                }
                else if (featureId == StringTable.FeatureIdSliders1() || featureId == StringTable.FeatureIdSliders2() || featureId == StringTable.FeatureIdSliders3())
                {
                    dc.DrawLine(pen, new Point(2.0, 4.0), new Point(14.0, 4.0));
                    dc.DrawEllipse(current.Teal, null, new Point(6.0, 4.0), 1.6, 1.6);
                    dc.DrawLine(pen, new Point(2.0, 8.5), new Point(14.0, 8.5));
                    dc.DrawEllipse(current.Teal, null, new Point(10.5, 8.5), 1.6, 1.6);
                    dc.DrawLine(pen, new Point(2.0, 13.0), new Point(14.0, 13.0));
                    dc.DrawEllipse(current.Teal, null, new Point(5.0, 13.0), 1.6, 1.6);
                }
                else if (featureId == StringTable.FeatureIdPerson())
                {
                    dc.DrawEllipse(null, pen, new Point(8.0, 5.0), 2.6, 2.6);
                    // The figure's body comes from a path string in StringTable that
                    // Geometry.Parse turns into a geometry.
                    dc.DrawGeometry(null, pen2, Geometry.Parse(StringTable.PersonIconPath()));
                }
                else if (featureId == StringTable.FeatureIdDownload())
                {
                    dc.DrawLine(pen2, new Point(8.0, 2.5), new Point(8.0, 11.5));
                    dc.DrawLine(pen2, new Point(4.5, 8.0), new Point(8.0, 11.5));
                    dc.DrawLine(pen2, new Point(11.5, 8.0), new Point(8.0, 11.5));
                    dc.DrawLine(pen, new Point(3.0, 13.5), new Point(13.0, 13.5));
                }
                else
                {
                    // Default icon for feature ids that have no dedicated drawing.
                    dc.DrawRectangle(null, pen, new Rect(2.5, 2.5, 11.0, 11.0));
                    dc.DrawRectangle(null, pen2, new Rect(5.5, 5.5, 5.0, 5.0));
                }
            }
            // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
            // size by size pixels and the scaled 16-unit grid fills it.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);
            // The bitmap is frozen before caching, so a single instance can be shared by the cache
            // and by any number of buttons.
            renderTargetBitmap.Freeze();
            IconCache[(featureId, size)] = renderTargetBitmap;
            return renderTargetBitmap;
        }

        /// <summary>
        /// A single stateless instance serves every button. CanExecute always returns true and
        /// nothing raises CanExecuteChanged, so the ribbon never disables a button through this
        /// handler.
        /// </summary>
        private sealed class RibbonCommandHandler : ICommand
        {
            public static readonly RibbonCommandHandler Instance = new RibbonCommandHandler();

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                // Takes the feature id from CommandParameter when the parameter is a RibbonButton.
                // Otherwise it uses the parameter directly if that is a string. Any other
                // parameter, or null, runs nothing.
                string text = ((parameter as Autodesk.Windows.RibbonButton)?.CommandParameter as string) ?? (parameter as string);
                if (text != null)
                {
                    PaletteHost.RunFeature(text);
                }
            }
        }
    }
}
