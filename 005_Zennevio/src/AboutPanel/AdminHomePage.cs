/*
 * Two admin pages are defined here. ElevationPage asks the host for elevation panel groups and
 * draws each one as a card with a scaled floor plan of member rectangles. Draggable thumbs sit on
 * the vertical boundaries that adjacent members share, and releasing a thumb sends a whole-unit
 * offset to the host and then rebuilds that card from a fresh listing. GeneralSettingsPage binds
 * pickers, text boxes and toggles to the draft's General and CloudSync objects through a state
 * object whose setters write straight into them. Host callbacks are optional delegates, so buttons
 * are disabled when a delegate is null and calls are null-checked again.
 */
using AppCore;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AboutPanel
{
	/// <summary>
	/// Shows every elevation group the host lists, with open, insert and delete actions per group
	/// and a row of named edit actions under the list.
	/// </summary>
	internal sealed class ElevationPage : AdminPage
	{
		public override string Key => UiText.fqm();

		public override string Title => UiText.fir();

		public ElevationPage(PageContext ctx)
			: base(ctx)
		{
		}

		/// <summary>
		/// The list panel is owned by a GroupListState rather than held here, so each card's delete
		/// path can clear and refill the same panel later.
		/// </summary>
		public override FrameworkElement BuildView()
		{
			// Page must be set before RefreshGroups runs, because RefreshGroups reaches the host
			// through Page.Ctx.
			GroupListState groupList = new GroupListState();
			groupList.Page = this;
			StackPanel stackPanel = new StackPanel
			{
				Margin = new Thickness(0.0, 0.0, 0.0, 16.0)
			};
			stackPanel.Children.Add(InputFactory.CreateNoteBlock(Th, Title, UiText.fqn()));
			groupList.ListPanel = new StackPanel
			{
				Margin = new Thickness(22.0, 4.0, 22.0, 12.0)
			};
			// ListPanel has to be assigned before this call, since RefreshGroups starts by
			// clearing its children.
			groupList.RefreshGroups();
			stackPanel.Children.Add(groupList.ListPanel);
			return InputFactory.CreateScrollViewer(stackPanel);
		}

		/// <summary>
		/// Builds one group's card. content is the ContentControl that hosts the card, which lets a
		/// finished boundary drag swap in a rebuilt card without redrawing the whole list;
		/// onDeleted runs only after a successful delete.
		/// </summary>
		private FrameworkElement BuildGroupCard(ElevationPanelGroup group, ContentControl content, Action onDeleted)
		{
			GroupCardContext card = new GroupCardContext();
			card.Page = this;
			card.Group = group;
			card.Content = content;
			card.OnDeleted = onDeleted;
			StackPanel stackPanel = new StackPanel
			{
				Margin = new Thickness(10.0)
			};
			UIElementCollection children = stackPanel.Children;
			Theme th = Th;
			DefaultInterpolatedStringHandler header = new DefaultInterpolatedStringHandler(11, 3);
			header.AppendFormatted(card.Group.Name);
			header.AppendLiteral(UiText.fqo());
			header.AppendFormatted<double>(card.Group.Width, UiText.dtx());
			header.AppendLiteral(UiText.fqp());
			header.AppendFormatted<int>(card.Group.Members.Length);
			header.AppendLiteral(UiText.fqq());
			children.Add(ElementFactory.CreateText(th, header.ToStringAndClear(), Th.Text, 15.0, false, false));
			// The diagnostic line is added, in amber, only when the text is non-empty.
			if (card.Group.Diagnostic.Length > 0)
			{
				stackPanel.Children.Add(ElementFactory.CreateText(Th, card.Group.Diagnostic, Th.Amber, 13.0, false, false));
			}
			// The plan is drawn only for positive width and height and at least one member, which
			// also keeps the scale division below away from zero.
			if (card.Group.Width > 0.0 && card.Group.Height > 0.0 && card.Group.Members.Length != 0)
			{
				FloorPlanState plan = new FloorPlanState();
				plan.Card = card;
				// Group width is mapped onto a fixed 640-pixel canvas. For example, width 3200
				// gives a scale of 0.2, and height 1500 then gives a canvas 300 pixels tall.
				plan.Scale = 640.0 / plan.Card.Group.Width;
				Canvas canvas = new Canvas
				{
					Width = 640.0,
					Height = plan.Card.Group.Height * plan.Scale
				};
				canvas.Background = Th.Canvas;
				plan.Canvas = canvas;
				// Each member becomes a clipped rectangle sized by the same scale, with its
				// dimensions in the tooltip and its name and width in a centered label.
				foreach (ElevationPanelMember member in plan.Card.Group.Members)
				{
					Border border = new Border();
					border.Width = member.Width * plan.Scale;
					border.Height = member.Height * plan.Scale;
					border.BorderThickness = new Thickness(1.0);
					border.BorderBrush = Th.Teal;
					border.Background = Th.TealSoft;
					border.ClipToBounds = true;
					DefaultInterpolatedStringHandler tooltip = new DefaultInterpolatedStringHandler(17, 5);
					tooltip.AppendFormatted(member.Name);
					tooltip.AppendLiteral(UiText.dna());
					tooltip.AppendFormatted(member.Layer);
					tooltip.AppendLiteral(UiText.fqr());
					tooltip.AppendFormatted<double>(member.Width, UiText.dtx());
					tooltip.AppendLiteral(UiText.fqs());
					tooltip.AppendFormatted<double>(member.Height, UiText.dtx());
					tooltip.AppendLiteral(UiText.fqt());
					tooltip.AppendFormatted<double>(member.Z, UiText.dtx());
					tooltip.AppendLiteral(UiText.equ());
					border.ToolTip = tooltip.ToStringAndClear();
					TextBlock label = new TextBlock();
					DefaultInterpolatedStringHandler labelText = new DefaultInterpolatedStringHandler(1, 2);
					labelText.AppendFormatted(member.Name);
					labelText.AppendLiteral(UiText.ewp());
					labelText.AppendFormatted<double>(member.Width, UiText.dtx());
					label.Text = labelText.ToStringAndClear();
					label.Foreground = Th.Text;
					label.TextAlignment = TextAlignment.Center;
					label.HorizontalAlignment = HorizontalAlignment.Center;
					label.VerticalAlignment = VerticalAlignment.Center;
					border.Child = label;
					// SetBottom is used instead of SetTop, so Z counts upward from the canvas
					// floor. A member at Z 0 sits on the bottom edge.
					Canvas.SetLeft(border, member.X * plan.Scale);
					Canvas.SetBottom(border, member.Z * plan.Scale);
					plan.Canvas.Children.Add(border);
				}
				plan.Caption = ElementFactory.CreateText(Th, UiText.fqu(), Th.Muted, 12.0, false, false);
				ElevationPanelMember[] members = plan.Card.Group.Members;
				// For each member, every neighbour that IsAdjacent accepts gets its own thumb. A
				// pair is found only from the left member's side, because the test looks at the
				// member's right edge.
				for (int i = 0; i < members.Length; i++)
				{
					AdjacentMemberFilter filter = new AdjacentMemberFilter();
					filter.Plan = plan;
					filter.Member = members[i];
					foreach (ElevationPanelMember neighbour in filter.Plan.Card.Group.Members.Where(filter.IsAdjacent))
					{
						BoundaryDragState drag = new BoundaryDragState();
						drag.Filter = filter;
						drag.Neighbour = neighbour;
						// Thumbs are added only when the host can move boundaries. Without that
						// delegate, the plan is view-only.
						if (Ctx.Host.MoveElevationBoundary != null)
						{
							// The boundary is the member's right edge in pixels. For example, X
							// 1000 and width 600 at scale 0.2 give 320, and the 8-pixel thumb is
							// centred by placing it 4 pixels to the left.
							drag.BoundaryX = (drag.Filter.Member.X + drag.Filter.Member.Width) * drag.Filter.Plan.Scale;
							drag.Thumb = new Thumb
							{
								Width = 8.0,
								Height = (Math.Min(drag.Filter.Member.Z + drag.Filter.Member.Height, drag.Neighbour.Z + drag.Neighbour.Height) - Math.Max(drag.Filter.Member.Z, drag.Neighbour.Z)) * drag.Filter.Plan.Scale
							};
							drag.Thumb.Opacity = 0.5;
							drag.Thumb.Cursor = Cursors.SizeWE;
							drag.Thumb.ToolTip = UiText.fqv();
							Canvas.SetLeft(drag.Thumb, drag.BoundaryX - 4.0);
							// The thumb starts at the higher of the two bottoms, where the overlap
							// begins.
							Canvas.SetBottom(drag.Thumb, Math.Max(drag.Filter.Member.Z, drag.Neighbour.Z) * drag.Filter.Plan.Scale);
							drag.Filter.Plan.Canvas.Children.Add(drag.Thumb);
							drag.DragStartX = 0.0;
							drag.DragOffset = 0.0;
							// All four handlers share this one drag object, so the start position
							// and offset recorded while dragging are the ones the completion
							// handler commits.
							drag.Thumb.DragStarted += new DragStartedEventHandler(drag.OnThumbDragStarted);
							drag.Thumb.DragDelta += new DragDeltaEventHandler(drag.OnThumbDragDelta);
							drag.Thumb.PreviewKeyDown += new KeyEventHandler(drag.OnThumbKeyDown);
							drag.Thumb.DragCompleted += new DragCompletedEventHandler(drag.OnThumbDragCompleted);
						}
					}
				}
				// The caption is added above the plan; drags overwrite its text with a width
				// preview.
				stackPanel.Children.Add(plan.Caption);
				// The Viewbox shrinks the 640-wide canvas so it is never taller than 300 pixels;
				// canvas coordinates and the scale stay unchanged.
				Viewbox viewbox = new Viewbox
				{
					MaxHeight = 300.0
				};
				viewbox.Child = plan.Canvas;
				viewbox.HorizontalAlignment = HorizontalAlignment.Left;
				viewbox.Cursor = Cursors.Hand;
				// Left clicks on the plan go to OnGroupDoubleClick, which acts only on a double
				// click.
				viewbox.MouseLeftButtonDown += new MouseButtonEventHandler(plan.Card.OnGroupDoubleClick);
				stackPanel.Children.Add(viewbox);
				UIElementCollection trimChildren = stackPanel.Children;
				Theme th2 = Th;
				DefaultInterpolatedStringHandler trims = new DefaultInterpolatedStringHandler(18, 2);
				trims.AppendLiteral(UiText.fqw());
				trims.AppendFormatted<double>(plan.Card.Group.LeftTrim, UiText.dtx());
				trims.AppendLiteral(UiText.fqx());
				trims.AppendFormatted<double>(plan.Card.Group.RightTrim, UiText.dtx());
				trims.AppendLiteral(UiText.equ());
				trimChildren.Add(ElementFactory.CreateText(th2, trims.ToStringAndClear(), Th.Muted, 12.0, false, false));
			}
			// Buttons are disabled when the matching host delegate is missing; the card methods
			// still check for null themselves.
			Border openButton = InputFactory.CreateButtonBorder(Th, UiText.fqy(), new Action(card.OpenGroup), ElementFactory.ButtonKind.Primary, null);
			openButton.IsEnabled = Ctx.Host.OpenElevation != null;
			Border insertButton = InputFactory.CreateButtonBorder(Th, UiText.fqz(), new Action(card.InsertGroup), ElementFactory.ButtonKind.Default, null);
			insertButton.IsEnabled = Ctx.Host.InsertElevation != null;
			Border deleteButton = InputFactory.CreateButtonBorder(Th, UiText.fra(), new Action(card.DeleteGroup), ElementFactory.ButtonKind.Danger, null);
			deleteButton.IsEnabled = Ctx.Host.DeleteElevation != null;
			WrapPanel buttons = InputFactory.CreateWrapPanel(new UIElement[3] { openButton, insertButton, deleteButton });
			buttons.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
			stackPanel.Children.Add(buttons);
			return stackPanel;
		}

		/// <summary>
		/// Holds the list panel and rebuilds its entire contents whenever RefreshGroups is called.
		/// </summary>
		private sealed class GroupListState
		{
			public StackPanel ListPanel;

			public ElevationPage Page;

			/// <summary>
			/// Clears and refills the list. A null ListElevations delegate, or a null result from
			/// it, becomes an empty array, so the page shows the placeholder text instead of
			/// failing.
			/// </summary>
			internal void RefreshGroups()
			{
				ListPanel.Children.Clear();
				ElevationPanelGroup[] groups = Page.Ctx.Host.ListElevations?.Invoke() ?? Array.Empty<ElevationPanelGroup>();
				foreach (ElevationPanelGroup group in groups)
				{
					ContentControl content = new ContentControl();
					// Each card gets RefreshGroups as its delete callback, so a successful delete
					// reloads the whole list from the host.
					content.Content = Page.BuildGroupCard(group, content, new Action(RefreshGroups));
					Border border = new Border
					{
						BorderBrush = Page.Th.LineSoft,
						BorderThickness = new Thickness(1.0),
						CornerRadius = new CornerRadius(4.0),
						Background = Page.Th.Chrome
					};
					border.Margin = new Thickness(0.0, 0.0, 0.0, 10.0);
					border.Child = content;
					ListPanel.Children.Add(border);
				}
				if (groups.Length == 0)
				{
					ListPanel.Children.Add(InputFactory.CreateTextBlock(Page.Th, UiText.gcq(), Page.Th.Muted, 13.0, new Thickness(0.0, 8.0, 0.0, 12.0)));
				}
				// Five fixed edit actions are appended after the groups on every refresh. Each
				// pairs a label with the name passed to EditElevation, and only the first is
				// styled as primary.
				List<UIElement> buttons = new List<UIElement>();
				(string Label, string ElevationName, ElementFactory.ButtonKind Kind)[] actions = new (string, string, ElementFactory.ButtonKind)[5]
				{
					(UiText.gcr(), UiText.gcs(), ElementFactory.ButtonKind.Primary),
					(UiText.gct(), UiText.gcu(), ElementFactory.ButtonKind.Default),
					(UiText.gcv(), UiText.gcw(), ElementFactory.ButtonKind.Default),
					(UiText.gcx(), UiText.gcy(), ElementFactory.ButtonKind.Default),
					(UiText.gcz(), UiText.gda(), ElementFactory.ButtonKind.Default)
				};
				foreach ((string label, string elevationName, ElementFactory.ButtonKind kind) in actions)
				{
					// A separate handler per action lets each button keep its own elevation name.
					EditActionHandler handler = new EditActionHandler();
					handler.Owner = this;
					handler.ElevationName = elevationName;
					Border button = InputFactory.CreateButtonBorder(Page.Th, label, new Action(handler.InvokeEdit), kind, null);
					button.IsEnabled = Page.Ctx.Host.EditElevation != null;
					buttons.Add(button);
				}
				WrapPanel wrapPanel = InputFactory.CreateWrapPanel(buttons.ToArray());
				wrapPanel.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
				ListPanel.Children.Add(wrapPanel);
			}
		}

		/// <summary>
		/// Carries one edit button's elevation name back to the host's EditElevation delegate.
		/// </summary>
		private sealed class EditActionHandler
		{
			public string ElevationName;

			public GroupListState Owner;

			internal void InvokeEdit()
			{
				Owner.Page.Ctx.Host.EditElevation?.Invoke(ElevationName);
			}
		}

		/// <summary>
		/// Per-card state: the group shown, its hosting ContentControl and the callback to run
		/// after deletion.
		/// </summary>
		private sealed class GroupCardContext
		{
			public ElevationPage Page;

			public ElevationPanelGroup Group;

			public ContentControl Content;

			public Action OnDeleted;

			/// <summary>
			/// Matches by Id only, which is used to find the same group in a fresh listing after a
			/// boundary move.
			/// </summary>
			internal bool MatchesGroup(ElevationPanelGroup candidate)
			{
				return candidate.Id == Group.Id;
			}

			/// <summary>
			/// Single clicks are ignored. A double click is marked handled and opens the group, but
			/// only when the host provides OpenElevation.
			/// </summary>
			internal void OnGroupDoubleClick(object sender, MouseButtonEventArgs e)
			{
				if (e.ClickCount == 2 && Page.Ctx.Host.OpenElevation != null)
				{
					e.Handled = true;
					Page.Ctx.Host.OpenElevation(Group.Id);
				}
			}

			internal void OpenGroup()
			{
				Page.Ctx.Host.OpenElevation?.Invoke(Group.Id);
			}

			internal void InsertGroup()
			{
				Page.Ctx.Host.InsertElevation?.Invoke(Group.Id);
			}

			/// <summary>
			/// The host's result is shown whether or not the delete succeeded, and the list is
			/// rebuilt only when result.Ok is true.
			/// </summary>
			internal void DeleteGroup()
			{
				if (Page.Ctx.Host.DeleteElevation == null)
				{
					return;
				}
				CommitResult result = Page.Ctx.Host.DeleteElevation(Group.Id);
				Page.Ctx.ShowResult(result);
				if (result.Ok)
				{
					OnDeleted();
				}
			}
		}

		/// <summary>
		/// Shared by every thumb on one card: the canvas, the pixels-per-unit scale and the caption
		/// that drag previews write into.
		/// </summary>
		private sealed class FloorPlanState
		{
			public Canvas Canvas;

			public double Scale;

			public TextBlock Caption;

			public GroupCardContext Card;
		}

		/// <summary>
		/// Holds one member and tests candidates as its right-hand neighbours.
		/// </summary>
		private sealed class AdjacentMemberFilter
		{
			public ElevationPanelMember Member;

			public FloorPlanState Plan;

			/// <summary>
			/// A candidate qualifies when it is a different member, its left edge lies within 0.5
			/// units of this member's right edge, and the vertical overlap exceeds 0.001. So a
			/// member at X 0 with width 600 accepts a candidate at X 600.3, while members that only
			/// touch at a corner are rejected.
			/// </summary>
			internal bool IsAdjacent(ElevationPanelMember candidate)
			{
				return candidate.Id != Member.Id && Math.Abs(candidate.X - Member.X - Member.Width) <= 0.5 && Math.Min(candidate.Z + candidate.Height, Member.Z + Member.Height) > Math.Max(candidate.Z, Member.Z) + 0.001;
			}
		}

		/// <summary>
		/// Drag state for one boundary thumb between a member and its right-hand neighbour.
		/// </summary>
		private sealed class BoundaryDragState
		{
			public ElevationPanelMember Neighbour;

			public double DragStartX;

			public double DragOffset;

			public Thumb Thumb;

			public double BoundaryX;

			public AdjacentMemberFilter Filter;

			/// <summary>
			/// The start point is read from the mouse in canvas coordinates, so the offset is
			/// measured against the same coordinate space the thumb is placed in.
			/// </summary>
			internal void OnThumbDragStarted(object sender, DragStartedEventArgs e)
			{
				DragStartX = Mouse.GetPosition(Filter.Plan.Canvas).X;
				DragOffset = 0.0;
			}

			internal void OnThumbDragDelta(object sender, DragDeltaEventArgs e)
			{
				Point position = Mouse.GetPosition(Filter.Plan.Canvas);
				// The pixel movement is converted to model units and rounded to a whole number. At
				// scale 0.2, a 23-pixel move becomes 115 units, and Math.Round sends halves to the
				// even number.
				DragOffset = Math.Round((position.X - DragStartX) / Filter.Plan.Scale);
				// The thumb is redrawn at the rounded offset, so it snaps to whole-unit positions
				// instead of following the mouse exactly.
				Canvas.SetLeft(Thumb, BoundaryX - 4.0 + DragOffset * Filter.Plan.Scale);
				TextBlock caption = Filter.Plan.Caption;
				// The preview shows the member widened by the offset and the neighbour narrowed by
				// the same amount, so their combined width stays constant.
				DefaultInterpolatedStringHandler text = new DefaultInterpolatedStringHandler(11, 4);
				text.AppendFormatted(Filter.Member.Name);
				text.AppendLiteral(UiText.fxe());
				text.AppendFormatted<double>(Filter.Member.Width + DragOffset, UiText.dtx());
				text.AppendLiteral(UiText.gdb());
				text.AppendFormatted(Neighbour.Name);
				text.AppendLiteral(UiText.fxe());
				text.AppendFormatted<double>(Neighbour.Width - DragOffset, UiText.dtx());
				text.AppendLiteral(UiText.equ());
				caption.Text = text.ToStringAndClear();
			}

			/// <summary>
			/// Escape cancels the drag. The completion handler then runs with Canceled set, puts
			/// the thumb back and sends nothing to the host.
			/// </summary>
			internal void OnThumbKeyDown(object sender, KeyEventArgs e)
			{
				if (e.Key == System.Windows.Input.Key.Escape)
				{
					Thumb.CancelDrag();
					e.Handled = true;
				}
			}

			internal void OnThumbDragCompleted(object sender, DragCompletedEventArgs e)
			{
				// The thumb always returns to its original spot. After a commit, the rebuilt card
				// replaces it anyway.
				Canvas.SetLeft(Thumb, BoundaryX - 4.0);
				// A cancelled drag or a zero offset only restores the default caption and skips
				// the host call.
				if (e.Canceled || DragOffset == 0.0)
				{
					Filter.Plan.Caption.Text = UiText.fqu();
					return;
				}
				try
				{
					GroupCardContext card = Filter.Plan.Card;
					// The group's revision is passed together with both member ids and the
					// whole-unit offset.
					CommitResult commitResult = card.Page.Ctx.Host.MoveElevationBoundary(card.Group.Id, card.Group.Revision, Filter.Member.Id, Neighbour.Id, DragOffset);
					Func<ElevationPanelGroup[]> listElevations = card.Page.Ctx.Host.ListElevations;
					// The groups are listed again and this card's group is found by Id. If it is
					// found, a new card is built into the same ContentControl with the same delete
					// callback; otherwise the old card stays.
					ElevationPanelGroup elevationPanelGroup = (listElevations != null) ? listElevations().FirstOrDefault(card.MatchesGroup) : null;
					if (elevationPanelGroup != null)
					{
						card.Content.Content = card.Page.BuildGroupCard(elevationPanelGroup, card.Content, card.OnDeleted);
					}
					// The commit result is shown after any rebuild, whether or not it succeeded.
					card.Page.Ctx.ShowResult(commitResult);
				}
				catch (Exception ex)
				{
					// Any exception from the commit or the refresh shows its innermost message in
					// this card's caption.
					Filter.Plan.Caption.Text = ex.GetBaseException().Message;
				}
			}
		}
	}

	/// <summary>
	/// Edits the general and cloud-sync parts of the draft settings and can reset both to defaults.
	/// </summary>
	internal sealed class GeneralSettingsPage : AdminPage
	{
		public override string Key => UiText.frb();

		public override string Title => UiText.dmb();

		public GeneralSettingsPage(PageContext ctx)
			: base(ctx)
		{
		}

		public override FrameworkElement BuildView()
		{
			// The state captures the current Draft.General and Draft.CloudSync objects. Because
			// ResetToDefaults replaces those objects, the view must be built again before edits
			// reach the new ones.
			GeneralSettingsState state = new GeneralSettingsState();
			state.Page = this;
			state.Settings = Ctx.Draft.General;
			StackPanel stackPanel = new StackPanel
			{
				Margin = new Thickness(0.0, 0.0, 0.0, 16.0)
			};
			stackPanel.Children.Add(InputFactory.CreateNoteBlock(Th, UiText.dmb(), UiText.frc()));
			stackPanel.Children.Add(InputFactory.CreateSectionCard(Th, UiText.frd(), UiText.cvj(), out StackPanel unitSection));
			// The unit picker has a single option, and SetUnit writes that fixed text whatever
			// index it receives.
			unitSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.fre(), InputFactory.CreateSegmentPicker(Th, new string[1] { UiText.doz() }, 0, new Action<int>(state.SetUnit)), UiText.cvj(), UiText.frf(), 128.0, 0.0));
			// A default scale not found in GeneralSettings.Scales gives IndexOf −1, which Max
			// turns into 0. The picker then highlights the first scale, but nothing is written
			// until the user picks one.
			int scaleIndex = Math.Max(0, Array.IndexOf(GeneralSettings.Scales, state.Settings.DefaultScale));
			unitSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.frg(), InputFactory.CreateSegmentPicker(Th, GeneralSettings.Scales, scaleIndex, new Action<int>(state.SetScale)), UiText.cvj(), UiText.frh(), 128.0, 0.0));
			TextBox dimStyleBox = InputFactory.CreateTextBox(Th, state.Settings.DimStyle, new Action<string>(state.SetDimStyle), true);
			unitSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.fri(), dimStyleBox, UiText.cvj(), UiText.frj(), 128.0, 180.0));
			stackPanel.Children.Add(InputFactory.CreateSectionCard(Th, UiText.frk(), UiText.cvj(), out StackPanel templateSection));
			TextBox templateBox = InputFactory.CreateTextBox(Th, state.Settings.DefaultTemplate, new Action<string>(state.SetDefaultTemplate), false);
			templateSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.dmf(), templateBox, UiText.cvj(), UiText.frl(), 128.0, 180.0));
			stackPanel.Children.Add(InputFactory.CreateSectionCard(Th, UiText.frm(), UiText.cvj(), out StackPanel behaviorSection));
			string[] themeItems = new string[3]
			{
				UiText.frn(),
				UiText.duz(),
				UiText.dvt()
			};
			// The picker index is the integer value of AdminThemeMode, so themeItems must follow
			// that enum's order.
			behaviorSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.fro(), InputFactory.CreateSegmentPicker(Th, themeItems, (int)state.Settings.Theme, new Action<int>(state.SetTheme)), UiText.cvj(), UiText.frp(), 128.0, 0.0));
			behaviorSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.dde(), InputFactory.CreateToggle(Th, state.Settings.AutoRecognize, new Action<bool>(state.SetAutoRecognize), UiText.duh(), UiText.dug()), UiText.cvj(), UiText.frq(), 128.0, 0.0));
			behaviorSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.frr(), InputFactory.CreateToggle(Th, state.Settings.PanelAutoHide, new Action<bool>(state.SetPanelAutoHide), UiText.duh(), UiText.dug()), UiText.cvj(), UiText.frs(), 128.0, 0.0));
			state.CloudSync = Ctx.Draft.CloudSync;
			string[] syncItems = new string[2]
			{
				UiText.frt(),
				UiText.fru()
			};
			// The fallback label is used when the host has no account delegate or the delegate
			// returns null.
			string accountLabel = Ctx.Host.CurrentAccountLabel?.Invoke() ?? UiText.frv();
			stackPanel.Children.Add(InputFactory.CreateSectionCard(Th, UiText.frw(), UiText.frx(), out StackPanel cloudSection));
			cloudSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.fry(), ElementFactory.CreateText(Th, accountLabel, Th.Text, 12.5, true, false), UiText.cvj(), UiText.cvj(), 128.0, 0.0));
			// In each sync picker, index 0 means on and 1 means off. The ternary turns true into
			// 0, and the setters turn 0 back into true.
			cloudSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.frz(), InputFactory.CreateSegmentPicker(Th, syncItems, (!state.CloudSync.SyncSettings) ? 1 : 0, new Action<int>(state.SetSyncSettings)), UiText.cvj(), UiText.fsa(), 128.0, 0.0));
			cloudSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.fsb(), InputFactory.CreateSegmentPicker(Th, syncItems, (!state.CloudSync.SyncTemplates) ? 1 : 0, new Action<int>(state.SetSyncTemplates)), UiText.cvj(), UiText.fsc(), 128.0, 0.0));
			cloudSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.fsd(), InputFactory.CreateSegmentPicker(Th, syncItems, (!state.CloudSync.SyncModules) ? 1 : 0, new Action<int>(state.SetSyncModules)), UiText.cvj(), UiText.fse(), 128.0, 0.0));
			WrapPanel accountButtons = InputFactory.CreateWrapPanel(new UIElement[2]
			{
				InputFactory.CreateButtonBorder(Th, UiText.fsf(), new Action(state.UploadProfile), ElementFactory.ButtonKind.Primary, UiText.fsg()),
				InputFactory.CreateButtonBorder(Th, UiText.fsh(), new Action(state.RestoreProfile), ElementFactory.ButtonKind.Default, UiText.fsi())
			});
			cloudSection.Children.Add(InputFactory.CreateFormRow(Th, UiText.fsj(), accountButtons, UiText.cvj(), UiText.cvj(), 128.0, 0.0));
			return InputFactory.CreateScrollViewer(stackPanel);
		}

		/// <summary>
		/// Replaces both settings objects with fresh defaults and reports that a reset happened.
		/// </summary>
		public override bool ResetToDefaults()
		{
			Ctx.Draft.General = new GeneralSettings();
			Ctx.Draft.CloudSync = new CloudSyncSettings();
			return true;
		}

		private sealed class GeneralSettingsState
		{
			public GeneralSettings Settings;

			public CloudSyncSettings CloudSync;

			public GeneralSettingsPage Page;

			internal void SetUnit(int index)
			{
				Settings.Unit = UiText.doz();
			}

			internal void SetScale(int index)
			{
				Settings.DefaultScale = GeneralSettings.Scales[index];
			}

			internal void SetDimStyle(string value)
			{
				Settings.DimStyle = value;
			}

			/// <summary>
			/// The template id is replaced with the cvj text only when the name actually changes,
			/// so setting the same name again keeps the stored id.
			/// </summary>
			internal void SetDefaultTemplate(string value)
			{
				if (Settings.DefaultTemplate != value)
				{
					Settings.DefaultTemplate = value;
					Settings.DefaultTemplateId = UiText.cvj();
				}
			}

			/// <summary>
			/// Casts the picker index directly, relying on the picker order matching
			/// AdminThemeMode.
			/// </summary>
			internal void SetTheme(int index)
			{
				Settings.Theme = (AdminThemeMode)index;
			}

			internal void SetAutoRecognize(bool value)
			{
				Settings.AutoRecognize = value;
			}

			internal void SetPanelAutoHide(bool value)
			{
				Settings.PanelAutoHide = value;
			}

			internal void SetSyncSettings(int index)
			{
				CloudSync.SyncSettings = index == 0;
			}

			internal void SetSyncTemplates(int index)
			{
				CloudSync.SyncTemplates = index == 0;
			}

			internal void SetSyncModules(int index)
			{
				CloudSync.SyncModules = index == 0;
			}

			/// <summary>
			/// A missing host delegate shows a message instead. Otherwise the whole draft is
			/// written to AdminSettings.DefaultPath before the upload delegate runs, and the upload
			/// result is shown.
			/// </summary>
			internal void UploadProfile()
			{
				Func<CommitResult> upload = Page.Ctx.Host.UploadAccountProfile;
				if (upload == null)
				{
					Page.Ctx.ShowMessage(UiText.fdh(), false);
					return;
				}
				Page.Ctx.Draft.Save(AdminSettings.DefaultPath);
				Page.Ctx.ShowResult(upload());
			}

			/// <summary>
			/// Nothing is saved first. The draft is reloaded only when the restore succeeds, and
			/// the result is shown in both cases.
			/// </summary>
			internal void RestoreProfile()
			{
				Func<CommitResult> restore = Page.Ctx.Host.RestoreAccountProfile;
				if (restore == null)
				{
					Page.Ctx.ShowMessage(UiText.fdh(), false);
					return;
				}
				CommitResult result = restore();
				if (result.Ok)
				{
					Page.Ctx.Reload();
				}
				Page.Ctx.ShowResult(result);
			}
		}
	}
}
