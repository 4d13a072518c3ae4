/*
 * Builds an admin page that shows the template library as a gallery of clickable cards beside a
 * detail panel for the selected card, under a header and a toolbar of actions. All data and
 * selection live in TemplateLibraryVm, and the page keeps only a root Border whose child is
 * rebuilt from scratch after every click or action. BuildView asks the view model to load once, on
 * its first call, and then always rebuilds. Each toolbar handler calls one view-model method and
 * passes the returned CommitResult to ApplyResult, which reports it and rebuilds. The reload
 * button reports its own result instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using AppCore;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;
namespace AboutPanel
{
    /// <summary>
    /// Returns the same _root Border from every BuildView call, so a rebuild only swaps that
    /// Border's child and the element the host already holds stays valid.
    /// </summary>
    internal sealed class TemplateLibraryTab : AdminPage
    {
        /// <summary>
        /// Source of rows, selection, detail, bend report and connection state; created once per
        /// page from the host in the constructor.
        /// </summary>
        private readonly TemplateLibraryVm _vm;

        /// <summary>
        /// Set after the first Reload so later BuildView calls reuse what the view model already
        /// holds; ReloadTemplates is the way to load again.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// Stable outer element whose Child is replaced by each Rebuild.
        /// </summary>
        private readonly Border _root = new Border();

        public TemplateLibraryTab(PageContext context) : base(context)
        {
            _vm = new TemplateLibraryVm(context.Host);
        }

        public override string Key
        {
            get
            {
                return UiText.gbh();
            }
        }

        public override string Title
        {
            get
            {
                return UiText.cvl();
            }
        }

        public TemplateLibraryVm Vm
        {
            get
            {
                return _vm;
            }
        }

        public override FrameworkElement BuildView()
        {
            if (!_loaded)
            {
                // Load happens before the first Rebuild so the first gallery shows rows rather
                // than the empty-state text.
                _vm.Reload();
                _loaded = true;
            }

            Rebuild();
            return _root;
        }

        /// <summary>
        /// Replaces the whole page: header and toolbar are docked to the top, and the grid added
        /// last fills the rest because LastChildFill is true, so it must stay the final child.
        /// </summary>
        private void Rebuild()
        {
            DockPanel dockPanel = new DockPanel
            {
                LastChildFill = true
            };
            FrameworkElement header = InputFactory.CreateNoteBlock(Th, UiText.cvl(), UiText.gbi());
            DockPanel.SetDock(header, Dock.Top);
            dockPanel.Children.Add(header);

            // Buttons appear in this order and wrap when the page is narrow; each one calls a
            // handler near the end of the class.
            WrapPanel wrapPanel = InputFactory.CreateWrapPanel(new UIElement[]
            {
            InputFactory.CreateButtonBorder(Th, UiText.gbj(), new Action(NewTemplate), ElementFactory.ButtonKind.Primary, null),
            InputFactory.CreateButtonBorder(Th, UiText.fag(), new Action(InsertTemplate), ElementFactory.ButtonKind.Primary, UiText.gbk()),
            InputFactory.CreateButtonBorder(Th, UiText.exu(), new Action(CopyTemplate), ElementFactory.ButtonKind.Normal, null),
            InputFactory.CreateButtonBorder(Th, UiText.gbl(), new Action(EditTemplate), ElementFactory.ButtonKind.Normal, null),
            InputFactory.CreateButtonBorder(Th, UiText.exy(), new Action(DeleteTemplate), ElementFactory.ButtonKind.Danger, null),
            InputFactory.CreateButtonBorder(Th, UiText.fkb(), new Action(SetDefaultTemplate), ElementFactory.ButtonKind.Normal, UiText.gbm()),
            InputFactory.CreateButtonBorder(Th, UiText.dco(), new Action(RunBendTest), ElementFactory.ButtonKind.Normal, UiText.gbn()),
            InputFactory.CreateButtonBorder(Th, UiText.dmv(), new Action(ImportTemplate), ElementFactory.ButtonKind.Normal, null),
            InputFactory.CreateButtonBorder(Th, UiText.dmw(), new Action(ExportTemplate), ElementFactory.ButtonKind.Normal, null),
            InputFactory.CreateButtonBorder(Th, UiText.gbo(), new Action(SyncCloud), ElementFactory.ButtonKind.Normal, UiText.gbp()),
            InputFactory.CreateButtonBorder(Th, UiText.fvu(), new Action(ReloadTemplates), ElementFactory.ButtonKind.Normal, null)
            });
            wrapPanel.Margin = new Thickness(22.0, 4.0, 22.0, 8.0);
            DockPanel.SetDock(wrapPanel, Dock.Top);
            dockPanel.Children.Add(wrapPanel);

            // Three columns: the gallery takes the remaining width, a fixed 14 gap, then a fixed
            // 330 detail column.
            Grid grid = new Grid
            {
                Margin = new Thickness(22.0, 0.0, 22.0, 14.0)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(14.0)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(330.0)
            });
            // The gallery has no column set, so it lands in column 0; only the detail panel is
            // moved to column 2.
            grid.Children.Add(BuildGallery());
            FrameworkElement detailPanel = BuildDetailPanel();
            Grid.SetColumn(detailPanel, 2);
            grid.Children.Add(detailPanel);
            dockPanel.Children.Add(grid);
            _root.Child = dockPanel;
        }

        /// <summary>
        /// Lays out one fixed-width card per row in a wrapping, scrollable panel; the selected card
        /// is picked by comparing Id with the view model's SelectedId.
        /// </summary>
        private FrameworkElement BuildGallery()
        {
            WrapPanel wrapPanel = new WrapPanel();
            foreach (TemplateRow row in _vm.Rows)
            {

                bool isSelected = row.Id == _vm.SelectedId;
                StackPanel cardBody = new StackPanel();

                // 图片预览：模板折线（Y 取反，使图形正立）；无折线时绘类别简图
                Grid previewGrid = new Grid
                {
                    Height = 86.0,
                    Background = Th.Canvas,
                    ClipToBounds = true
                };
                // Each preview segment becomes its own open, unfilled figure, so unconnected
                // segments are not joined.
                if (row.Preview.Length > 0)
                {
                    System.Windows.Media.StreamGeometry streamGeometry = new System.Windows.Media.StreamGeometry();
                    using (System.Windows.Media.StreamGeometryContext streamGeometryContext = streamGeometry.Open())
                    {
                        foreach (TemplateLine line in row.Preview)
                        {
                            streamGeometryContext.BeginFigure(new System.Windows.Point(line.X1, -line.Y1), false, false);
                            streamGeometryContext.LineTo(new System.Windows.Point(line.X2, -line.Y2), true, false);
                        }
                    }
                    streamGeometry.Freeze();
                    // Uniform stretch scales the geometry to fit the 86-high preview inside an 8
                    // margin, so the template's own coordinate units never affect card size.
                    previewGrid.Children.Add(new Path
                    {
                        Data = streamGeometry,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        Stroke = Th.Text,
                        StrokeThickness = 1.0,
                        Margin = new Thickness(8.0)
                    });
                }
                else
                {
                    previewGrid.Children.Add(CreateThumb(row));
                }
                cardBody.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(3.0, 3.0, 0.0, 0.0),
                    Child = previewGrid,
                    ClipToBounds = true
                });

                StackPanel metaStack = new StackPanel
                {
                    Margin = new Thickness(10.0, 7.0, 10.0, 9.0)
                };
                metaStack.Children.Add(ElementFactory.CreateText(Th, row.Name, Th.Text, 12.5, false, true));
                // The default badge matches by DefaultTemplateId when one is set, and falls back
                // to matching the row name against DefaultTemplate when the id is null or empty;
                // in that fallback every row sharing the name is marked default.
                bool isDefault = string.IsNullOrEmpty(Ctx.Draft.General.DefaultTemplateId) ? row.Name == Ctx.Draft.General.DefaultTemplate : row.Id == Ctx.Draft.General.DefaultTemplateId;
                metaStack.Children.Add(ElementFactory.CreateText(Th,
                    row.Category + UiText.dna() + row.Version + (row.ReadOnly ? UiText.gbq() : UiText.cvj()) + (isDefault ? UiText.gbr() : UiText.cvj()),
                    Th.Muted, 11.0, false, false));
                cardBody.Children.Add(metaStack);

                // Range text from the row's width, depth and height ranges, passed to
                // CreateClickable with the card.
                string cardRangeText = UiText.gbs() + row.WidthRange + UiText.gbt() + row.DepthRange + UiText.fqs() + row.HeightRange + UiText.equ();

                // Copied to a local so the click handler selects this card's row.
                string rowId = row.Id;
                // A click selects and then rebuilds the whole page, which moves the highlight and
                // refills the detail panel.
                Border card = ElementFactory.CreateClickable(cardBody, delegate
                {
                    _vm.Select(rowId);
                    Rebuild();
                },
                isSelected ? Th.TealSoft : Th.Chrome,
                isSelected ? Th.TealSoft : Th.Raise, cardRangeText);
                card.Width = 166.0;
                card.Margin = new Thickness(0.0, 0.0, 10.0, 10.0);
                card.BorderBrush = (isSelected ? Th.Teal : Th.LineSoft);
                card.BorderThickness = new Thickness(1.0);
                card.CornerRadius = new CornerRadius(4.0);
                wrapPanel.Children.Add(card);
            }
            // With no rows, an error from the view model takes priority; otherwise the text
            // depends on whether it is connected.
            if (_vm.Rows.Count == 0)
            {
                wrapPanel.Children.Add(InputFactory.CreateTextBlock(Th, (_vm.Error.Length > 0) ? _vm.Error : (_vm.Connected ? UiText.gbu() : UiText.fdh()), Th.Muted, 12.0, null));
                return InputFactory.CreateScrollViewer(wrapPanel);
            }
            return InputFactory.CreateScrollViewer(wrapPanel);
        }

        #region 卡片图示
        /// <summary>
        /// The category or name is checked for two markers; the multi marker wins the height, so a
        /// row with both gets 66 but still only the centre line because the straight marker is set.
        /// </summary>
        private UIElement CreateThumb(TemplateRow row)
        {
            // 按类别绘一个 54 宽的矩形简图：直杆型只画竖中线，
            // 其余另加底部横线；多步型再加一道上部横线
            bool is24Straight = row.Category.Contains(UiText.gbv()) || row.Name.Contains(UiText.gbv());
            bool isMulti = row.Category.Contains(UiText.dpe()) || row.Name.Contains(UiText.dpe());
            double bladeWidth = 54.0;
            double bladeHeight = isMulti ? 66 : (is24Straight ? 42 : 52);

            StreamGeometry gridGeometry = new StreamGeometry();
            using (StreamGeometryContext c = gridGeometry.Open())
            {
                // The rectangle figure is closed, so the three LineTo calls plus the implicit
                // closing edge draw all four sides.
                c.BeginFigure(new Point(0, 0), false, true);
                c.LineTo(new Point(bladeWidth, 0), true, false);
                c.LineTo(new Point(bladeWidth, bladeHeight), true, false);
                c.LineTo(new Point(0, bladeHeight), true, false);
                if (!is24Straight)
                {
                    // Bottom cross line sits 7 above the lower edge, e.g. 45 for a height of 52,
                    // and the centre line stops one unit above it at 44.
                    double r = bladeHeight - 7.0;
                    c.BeginFigure(new Point(0, r), false, false);
                    c.LineTo(new Point(bladeWidth, r), true, false);
                    c.BeginFigure(new Point(bladeWidth / 2.0, 2.0), false, false);
                    c.LineTo(new Point(bladeWidth / 2.0, r - 1.0), true, false);
                }
                else
                {
                    c.BeginFigure(new Point(bladeWidth / 2.0, 2.0), false, false);
                    c.LineTo(new Point(bladeWidth / 2.0, bladeHeight - 2.0), true, false);
                }
                if (isMulti)
                {
                    // Upper line at 36% of the height, e.g. 0.36 × 66 = 23.76.
                    c.BeginFigure(new Point(2.0, bladeHeight * 0.36), false, false);
                    c.LineTo(new Point(bladeWidth - 2.0, bladeHeight * 0.36), true, false);
                }
            }
            gridGeometry.Freeze();
            // No Stretch is set, so the sketch keeps its 54-wide size and is centred in the
            // preview.
            return new Path
            {
                Data = gridGeometry,
                Stroke = Th.Teal,
                StrokeThickness = 1.2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        #endregion

        /// <summary>
        /// Without a selection only a prompt is shown; with one, the name and subtitle come from
        /// the detail when non-empty and otherwise from the row, parameter groups appear only when
        /// detail exists, and the bend section is always added.
        /// </summary>
        private FrameworkElement BuildDetailPanel()
        {
            StackPanel sidePanel = new StackPanel
            {
                Margin = new Thickness(14.0, 12.0, 14.0, 12.0)
            };
            TemplateDetail detail = _vm.Detail;

            TemplateRow selectedRow = _vm.Selected;
            if (selectedRow == null)
            {
                sidePanel.Children.Add(InputFactory.CreateTextBlock(Th, UiText.gbw(), Th.Dim, 12.5, null));
            }
            else
            {
                sidePanel.Children.Add(ElementFactory.CreateText(Th, (detail != null && detail.Name.Length > 0) ? detail.Name : selectedRow.Name, Th.Text, 14.0, false, true));
                // Subtitle fallback joins category and version with the same separator the gallery
                // cards use.
                string text = (detail != null && detail.Subtitle.Length > 0) ? detail.Subtitle : (selectedRow.Category + UiText.dna() + selectedRow.Version);
                TextBlock textBlock = ElementFactory.CreateText(Th, text, Th.Muted, 11.5, false, false);
                textBlock.Margin = (new Thickness(0.0, 2.0, 0.0, 6.0));
                sidePanel.Children.Add(textBlock);
                if (detail == null)
                {
                    sidePanel.Children.Add(InputFactory.CreateTextBlock(Th, _vm.Connected ? UiText.gbx() : UiText.fdh(), Th.Dim, 12.0, null));
                }
                else
                {
                    foreach (ParamGroup @group in detail.Groups)
                    {
                        AddParamGroup(sidePanel, @group);
                    }
                }
                AddBendSection(sidePanel);
            }
            return new Border
            {
                BorderBrush = Th.LineSoft,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(4.0),
                Background = Th.Chrome,
                Child = InputFactory.CreateScrollViewer(sidePanel)
            };
        }

        /// <summary>
        /// Docked-right items are added before the fill item, so the note and each value sit at the
        /// right edge and the title and label take the remaining width.
        /// </summary>
        private void AddParamGroup(StackPanel panel, ParamGroup group)
        {
            DockPanel header = new DockPanel
            {
                Margin = new Thickness(0.0, 8.0, 0.0, 3.0)
            };
            if (group.Note.Length > 0)
            {
                TextBlock note = ElementFactory.CreateText(Th, group.Note, Th.Dim, 11.0, false, false);
                DockPanel.SetDock(note, Dock.Right);
                header.Children.Add(note);
            }
            header.Children.Add(ElementFactory.CreateText(Th, group.Title, Th.Dim, 11.0, false, false));
            panel.Children.Add(header);
            foreach (ParamRow row in group.Rows)
            {
                DockPanel dockPanel2 = new DockPanel
                {
                    Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
                };
                // The unit is appended after a separator only when it is non-empty, so unitless
                // values show alone.
                TextBlock valueText = ElementFactory.CreateText(Th, (row.Unit.Length > 0) ? (row.Value + UiText.drk() + row.Unit) : row.Value, Th.Text, 12.5, true, false);
                valueText.Margin = (new Thickness(8.0, 0.0, 0.0, 0.0));
                // Overridden parameters are coloured amber to set them apart from the rest.
                if (row.State == ParamState.Override)
                {
                    valueText.Foreground = (Th.Amber);
                }
                DockPanel.SetDock(valueText, Dock.Right);
                dockPanel2.Children.Add(valueText);
                TextBlock labelText = ElementFactory.CreateText(Th, row.Label, Th.Muted, 12.5, false, false);
                if (row.Hint.Length > 0)
                {
                    labelText.ToolTip = row.Hint;
                }
                dockPanel2.Children.Add(labelText);
                panel.Children.Add(dockPanel2);
            }
        }

        /// <summary>
        /// Writes a heading, then either a no-report line or a summary box followed by one row per
        /// case.
        /// </summary>
        private void AddBendSection(StackPanel panel)
        {
            TextBlock heading = ElementFactory.CreateText(Th, UiText.dco(), Th.Dim, 11.0, false, false);
            heading.Margin = (new Thickness(0.0, 12.0, 0.0, 4.0));
            panel.Children.Add(heading);
            BendTestReport bend = _vm.Bend;
            if (bend == null)
            {
                panel.Children.Add(InputFactory.CreateTextBlock(Th, UiText.gby(), Th.Dim, 12.0, null));
                return;
            }
            // Failing cases are counted to build a fallback summary when the report has none, e.g.
            // 5 cases with 2 failing gives the count 2 followed by the failure text, and 0 failing
            // gives the all-passed text with the total 5.
            int count = bend.Cases.Count(item => !item.Ok);
            string result;
            if (bend.Summary.Length <= 0)
            {
                if (count != 0)
                {
                    result = count + UiText.gbz();
                }
                else
                {
                    result = UiText.gca() + bend.Cases.Count + UiText.gcb();
                }
            }
            else
            {
                result = bend.Summary;
            }
            // Box colours follow bend.Ok, while the fallback text follows the per-case count.
            Border border = new Border
            {
                BorderBrush = (bend.Ok ? Th.TealLine : Th.AmberLine),
                Background = (bend.Ok ? Th.TealSoft : Th.AmberSoft),
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(3.0),
                Padding = new Thickness(8.0, 4.0, 8.0, 4.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 6.0),
                Child = ElementFactory.CreateText(Th, result + UiText.ewm() + bend.At.ToString(UiText.gcc(), InputFactory.InvariantCulture), bend.Ok ? Th.Teal : Th.Amber, 12.0, false, false)
            };
            panel.Children.Add(border);
            foreach (BendCase @case in bend.Cases)
            {
                // Narrow 18-wide first column for the pass or fail mark, second column for the
                // wrapped case text.
                Grid grid = InputFactory.CreateColumnGrid(new double[]
                {
                18.0,
                -1.0
                });
                InputFactory.AddToColumn(grid, 0, ElementFactory.CreateText(Th, @case.Ok ? UiText.gce() : UiText.gcd(), @case.Ok ? Th.Teal : Th.Amber, 12.0, false, true));
                TextBlock caseText = new TextBlock
                {
                    FontFamily = Th.Sans,
                    FontSize = 12.0,
                    Foreground = Th.Text,
                    TextWrapping = TextWrapping.Wrap
                };
                // The label is set in the mono font; a non-empty message follows after a
                // separator, muted when the case passed and amber when it failed.
                caseText.Inlines.Add(new Run(@case.Label)
                {
                    FontFamily = Th.Mono
                });
                if (@case.Message.Length > 0)
                {
                    caseText.Inlines.Add(new Run(UiText.dmz() + @case.Message)
                    {
                        Foreground = (@case.Ok ? Th.Muted : Th.Amber)
                    });
                }
                InputFactory.AddToColumn(grid, 1, caseText);
                grid.Margin = (new Thickness(0.0, 2.0, 0.0, 2.0));
                panel.Children.Add(grid);
            }
        }

        /// <summary>
        /// Every toolbar action except reload goes through here, so the result is shown and the
        /// page is rebuilt from the view model's new state.
        /// </summary>
        private void ApplyResult(CommitResult result)
        {
            Ctx.ShowResult(result);
            Rebuild();
        }

        /// <summary>
        /// The view model must allow import first; cancelling the dialog, or a null dialog result,
        /// returns without any message or rebuild.
        /// </summary>
        private void ImportTemplate()
        {
            if (!_vm.CanImport)
            {
                Ctx.ShowMessage(UiText.fdh(), false);
                return;
            }
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = UiText.gcf(),
                Title = UiText.gcg()
            };
            if (!openFileDialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            ApplyResult(_vm.Import(openFileDialog.FileName));
        }

        /// <summary>
        /// Export needs both permission and a selected row; the suggested file name is the row name
        /// plus a fixed suffix.
        /// </summary>
        private void ExportTemplate()
        {
            if (!_vm.CanExport)
            {
                Ctx.ShowMessage(UiText.fdh(), false);
                return;
            }
            TemplateRow selected = _vm.Selected;
            if (selected == null)
            {
                Ctx.ShowMessage(UiText.fdl(), false);
                return;
            }
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = UiText.gch(),
                FileName = selected.Name + UiText.fjg(),
                Title = UiText.gci()
            };
            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            ApplyResult(_vm.Export(saveFileDialog.FileName));
        }

        private void NewTemplate()
        {
            ApplyResult(_vm.New());
        }

        private void InsertTemplate()
        {
            ApplyResult(_vm.Insert());
        }

        private void CopyTemplate()
        {
            ApplyResult(_vm.Copy());
        }

        private void EditTemplate()
        {
            ApplyResult(_vm.Edit());
        }

        private void DeleteTemplate()
        {
            ApplyResult(_vm.Delete());
        }

        private void SetDefaultTemplate()
        {
            // Passes the same draft that BuildGallery reads for its default badge, so the badge
            // can move after the rebuild.
            ApplyResult(_vm.SetDefault(Ctx.Draft));
        }

        private void RunBendTest()
        {
            ApplyResult(_vm.RunBendTest());
        }

        private void SyncCloud()
        {
            ApplyResult(_vm.SyncCloud());
        }

        /// <summary>
        /// Reload reports itself instead of using ApplyResult: success adds a prefix to the
        /// message, failure shows it plain, and the page is rebuilt either way.
        /// </summary>
        private void ReloadTemplates()
        {
            CommitResult result = _vm.Reload();
            Ctx.ShowMessage(result.Ok ? (UiText.gcj() + result.Message) : result.Message, result.Ok);
            Rebuild();
        }
    }
}
