/*
 * Builds the admin page that edits the draft's hardware preset libraries as four PresetListEditor
 * cards (hinges, handles, shelf pins, drawer slides), stacked inside a scroll viewer. Each card
 * gets three things: a getter that reads its list from Ctx.Draft.Hardware on every call, a factory
 * for a named new preset, and one of the Build*Editor methods, which it calls to fill its editor
 * column for the selected preset. Field rows write straight back into that preset through setter
 * lambdas, and a freshly constructed preset supplies each numeric field's fallback value.
 * ResetToDefaults swaps in a new HardwareLibrary on the draft.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AppCore;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;

namespace AboutPanel
{
    /// <summary>
    /// Hardware page — the preset libraries for hinges, handles, shelf pins and
    /// drawer slides, each with its own default preset.
    /// </summary>
    internal sealed class HardwareSettingsPage : AdminPage
    {
        /// <summary>
        /// Label column width shared by every form row built on this page (NumRow, TextRow, the
        /// hinge direction row and the slide lengths row), so the labels line up.
        /// </summary>
        private const double LabelWidth = 110;
        /// <summary>
        /// Input width for numeric rows only; text rows use 150 and the slide lengths box uses 260.
        /// </summary>
        private const double ParamBoxWidth = 90;

        public HardwareSettingsPage(PageContext ctx) : base(ctx) { }

        public override string Key => UiText.PageKey_Hardware();
        public override string Title => UiText.Page_Hardware();

        public override FrameworkElement BuildView()
        {
            StackPanel stack = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            stack.Children.Add(InputFactory.CreateNoteBlock(Th, UiText.Page_Hardware(), UiText.Adm_Hardware_Intro()));
            // The list is passed as a getter rather than as the list itself, so the card re-reads
            // Ctx.Draft.Hardware each time and sees a library replaced by ResetToDefaults. The
            // factory only sets a name; PresetListEditor makes it unique and decides IsDefault.
            stack.Children.Add(new PresetListEditor<HingePreset>(
                Ctx,
                UiText.Adm_Hardware_Hinges(), UiText.Adm_Hardware_Hinges_Intro(),
                Hinges,
                () => new HingePreset { Name = UiText.Adm_Hardware_NewHinge() },
                BuildHingeEditor).Build());
            stack.Children.Add(new PresetListEditor<HandlePreset>(
                Ctx,
                UiText.Adm_Hardware_Handles(), UiText.Adm_Hardware_Handles_Intro(),
                Handles,
                () => new HandlePreset { Name = UiText.Adm_Hardware_NewHandle() },
                BuildHandleEditor).Build());
            stack.Children.Add(new PresetListEditor<ShelfPinPreset>(
                Ctx,
                UiText.Label_ShelfPin(), UiText.Adm_Hardware_ShelfPins_Intro(),
                ShelfPins,
                () => new ShelfPinPreset { Name = UiText.Adm_Hardware_NewShelfPin() },
                BuildShelfPinEditor).Build());
            stack.Children.Add(new PresetListEditor<SlidePreset>(
                Ctx,
                UiText.Label_Slides(), UiText.Adm_Hardware_Slides_Intro(),
                Slides,
                () => new SlidePreset { Name = UiText.Adm_Hardware_NewSlide() },
                BuildSlideEditor).Build());
            return InputFactory.CreateScrollViewer(stack);
        }

        public override bool ResetToDefaults()
        {
            // Replaces the hardware libraries with a fresh built-in library.
            Ctx.Draft.Hardware = new HardwareLibrary();
            return true;
        }

        /// <summary>
        /// Fills the hinge editor in two columns, bottom-hole and plate fields on the left and
        /// spacing fields on the right. Most bounds are NumRow's 0 to 10000, except cup diameter (1
        /// to 100), cup depth (1 to 50) and max spacing (50 to 5000).
        /// </summary>
        private void BuildHingeEditor(StackPanel host, HingePreset editing)
        {
            // Constructed only to read its default values as per-field fallbacks; it is never
            // added to any list.
            HingePreset defaults = new HingePreset();
            (StackPanel left, StackPanel right) = HardwareColumns(host);

            left.Children.Add(TextRow(UiText.Field_Brand(), editing.Brand,
                v => editing.Brand = v, UiText.Blank()));
            left.Children.Add(NumRow(UiText.Label_CupDiameter(), editing.CupDiameter, defaults.CupDiameter,
                v => editing.CupDiameter = v, UiText.Hint_CupDiameter(), min: 1, max: 100));
            left.Children.Add(NumRow(UiText.Label_CupDepth(), editing.CupDepth, defaults.CupDepth,
                v => editing.CupDepth = v, UiText.Blank(), min: 1, max: 50));
            left.Children.Add(NumRow(UiText.Label_K(), editing.K, defaults.K,
                v => editing.K = v, UiText.Hint_K(), min: 0));
            left.Children.Add(NumRow(UiText.Label_PilotSpacing(), editing.PilotSpacing, defaults.PilotSpacing,
                v => editing.PilotSpacing = v, UiText.Hint_PilotSpacing(), min: 0));
            left.Children.Add(NumRow(UiText.Label_PilotOffset(), editing.PilotOffset, defaults.PilotOffset,
                v => editing.PilotOffset = v, UiText.Hint_PilotOffset(), min: 0));
            left.Children.Add(NumRow(UiText.Label_PlateFront(), editing.PlateFront, defaults.PlateFront,
                v => editing.PlateFront = v, UiText.Hint_PlateFront(), min: 0));

            right.Children.Add(NumRow(UiText.Label_PlatePitch(), editing.PlatePitch, defaults.PlatePitch,
                v => editing.PlatePitch = v, UiText.Hint_PlatePitch(), min: 0));
            right.Children.Add(NumRow(UiText.Label_EndTop(), editing.EndTop, defaults.EndTop,
                v => editing.EndTop = v, UiText.Hint_EndTop(), min: 0));
            right.Children.Add(NumRow(UiText.Label_EndBottom(), editing.EndBottom, defaults.EndBottom,
                v => editing.EndBottom = v, UiText.Hint_EndBottom(), min: 0));
            right.Children.Add(NumRow(UiText.Label_MaxSpacing(), editing.MaxSpacing, defaults.MaxSpacing,
                v => editing.MaxSpacing = v, UiText.Hint_MaxSpacing(), min: 50, max: 5000));
            right.Children.Add(NumRow(UiText.Label_ShelfAvoid(), editing.ShelfAvoid, defaults.ShelfAvoid,
                v => editing.ShelfAvoid = v, UiText.Hint_ShelfAvoid(), min: 0));
            // Direction is stored as the localized text itself. Only a value equal to the current
            // Hinge_Down text selects index 1. Anything else, including an empty string, shows Up.
            // Picking writes choices[i] back into the preset.
            string[] choices = { UiText.Hinge_Up(), UiText.Hinge_Down() };
            right.Children.Add(InputFactory.CreateFormRow(Th, UiText.Field_Direction(),
                InputFactory.CreateSegmentPicker(Th, choices, editing.Direction == UiText.Hinge_Down() ? 1 : 0,
                    i => editing.Direction = choices[i]),
                UiText.Blank(), UiText.Blank(),
                LabelWidth, 0));
        }

        /// <summary>
        /// Handle presets need only three distances, so they stack in the host's single column,
        /// each with NumRow's default 0 to 10000 range.
        /// </summary>
        private void BuildHandleEditor(StackPanel host, HandlePreset editing)
        {
            HandlePreset defaults = new HandlePreset();
            host.Children.Add(NumRow(UiText.Label_HoleSpacing(), editing.HoleSpacing, defaults.HoleSpacing,
                v => editing.HoleSpacing = v, UiText.Hint_HoleSpacing(), min: 0));
            host.Children.Add(NumRow(UiText.Label_EdgeDistance(), editing.EdgeDistance, defaults.EdgeDistance,
                v => editing.EdgeDistance = v, UiText.Hint_EdgeDistance(), min: 0));
            host.Children.Add(NumRow(UiText.Label_EndDistance(), editing.EndDistance, defaults.EndDistance,
                v => editing.EndDistance = v, UiText.Hint_EndDistance(), min: 0));
        }

        private void BuildShelfPinEditor(StackPanel host, ShelfPinPreset editing)
        {
            ShelfPinPreset defaults = new ShelfPinPreset();
            // The bore-diameter label edits the HoleDiameter field, bounded 1 to 20; depth is 1 to
            // 50 and below-board is 0 to 50.
            host.Children.Add(NumRow(UiText.Label_BoreDiameter(), editing.HoleDiameter, defaults.HoleDiameter,
                v => editing.HoleDiameter = v, UiText.Blank(), min: 1, max: 20));
            host.Children.Add(NumRow(UiText.Label_BoreDepth(), editing.HoleDepth, defaults.HoleDepth,
                v => editing.HoleDepth = v, UiText.Blank(), min: 1, max: 50));
            host.Children.Add(NumRow(UiText.Label_FrontBack(), editing.FrontBack, defaults.FrontBack,
                v => editing.FrontBack = v, UiText.Hint_FrontBack(), min: 0));
            host.Children.Add(NumRow(UiText.Field_BelowBoard(), editing.BelowBoard, defaults.BelowBoard,
                v => editing.BelowBoard = v, UiText.Hint_BelowBoard(), min: 0, max: 50));
        }

        /// <summary>
        /// A drawer slide's brand, type and list of available lengths.
        /// </summary>
        private void BuildSlideEditor(StackPanel host, SlidePreset editing)
        {
            // A fresh preset is used only for its default lengths, which are formatted and passed
            // to the lengths box below.
            SlidePreset defaults = new SlidePreset();
            host.Children.Add(TextRow(UiText.Field_Brand(), editing.Brand,
                v => editing.Brand = v, UiText.Blank()));
            host.Children.Add(TextRow(UiText.Label_SlideKind(), editing.Kind,
                v => editing.Kind = v, UiText.Hint_SlideKind()));
            // All available lengths are edited in one integer-list box that writes a whole new
            // list back to editing.Lengths. It gets a wider 260 input than the numeric rows
            // because it holds several values.
            host.Children.Add(InputFactory.CreateFormRow(Th, UiText.Hw_Lengths(),
                InputFactory.CreateIntListBox(Th, editing.Lengths, v => editing.Lengths = v,
                    InputFactory.FormatIntList(defaults.Lengths)),
                UiText.Num_Unit_mm(), UiText.Hint_SlideLengths(),
                LabelWidth, 260));
        }

        /// <summary>
        /// Adds a grid with two equal star columns to host and returns one stack per column for the
        /// caller to fill. The left stack keeps column 0 by default and has a 12-unit right margin
        /// as the gutter; only the right stack needs Grid.SetColumn.
        /// </summary>
        private static (StackPanel left, StackPanel right) HardwareColumns(StackPanel host)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel left = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            StackPanel right = new StackPanel();
            Grid.SetColumn(right, 1);
            grid.Children.Add(left);
            grid.Children.Add(right);
            host.Children.Add(grid);
            return (left, right);
        }

        /// <summary>
        /// Builds every numeric row in millimetres. min and max default to 0 and 10000 unless the
        /// caller narrows them; for example, cup diameter passes 1 and 100. The value, setter,
        /// fallback and bounds all go to CreateDoubleBox.
        /// </summary>
        private FrameworkElement NumRow(string label, double value, double fallback,
            Action<double> set, string hint = "", double min = 0, double max = 10000)
        {
            return InputFactory.CreateFormRow(Th, label,
                InputFactory.CreateDoubleBox(Th, value, set, fallback, min, max),
                UiText.Num_Unit_mm(), hint,
                LabelWidth, ParamBoxWidth);
        }

        /// <summary>
        /// Text rows carry no unit, use a 150 input width, and pass false as CreateTextBox's last
        /// argument.
        /// </summary>
        private FrameworkElement TextRow(string label, string value, Action<string> set, string hint = "")
        {
            return InputFactory.CreateFormRow(Th, label,
                InputFactory.CreateTextBox(Th, value, set, false),
                UiText.Blank(), hint,
                LabelWidth, 150);
        }

        /// <summary>
        /// These getters do not cache the lists, so each call follows whatever library the draft
        /// currently holds.
        /// </summary>
        private List<HingePreset> Hinges() => Ctx.Draft.Hardware.Hinges;
        private List<HandlePreset> Handles() => Ctx.Draft.Hardware.Handles;
        private List<ShelfPinPreset> ShelfPins() => Ctx.Draft.Hardware.ShelfPins;
        private List<SlidePreset> Slides() => Ctx.Draft.Hardware.Slides;
    }
}
