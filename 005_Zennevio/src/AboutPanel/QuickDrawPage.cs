/*
 * Builds an admin page that edits the quick-draw settings held in the context's draft. BuildView
 * reads the draft's QuickDraw object and a freshly built QuickDrawDefaults, then lays out section
 * cards in two equal columns: shelf, upright, door and light on the left, drawer and rod on the
 * right. Each row's lambda assigns the edited value into the object captured from the draft, and
 * the fresh instance supplies only each box's default value. ResetToDefaults swaps the whole draft
 * object for a new default instance. The private CreateRow overloads choose a double box, an int
 * box or a segment picker and wrap it in a form row.
 */
namespace AboutPanel
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using AppCore;
    using Localization;
    using Zennevio.Workbench.Admin;

    
    /// <summary>
    /// Admin page whose primary-constructor context is passed straight to AdminPage; its Key and
    /// Title both come from UiText, and Title also heads the note block at the top of the view.
    /// </summary>
    internal sealed class QuickDrawPage(PageContext ctx) : AdminPage(ctx)
    {
        public override string Key => UiText.fzd();
        public override string Title => UiText.fil();

        public override FrameworkElement BuildView()
        {
            // labelWidth and listWidth are used only by the depth-steps list row near the end;
            // every other row gets widths 112 and 90 inside CreateRow, so the list input is 230
            // wide against 90 for a number box.
            QuickDrawDefaults current=Ctx.Draft.QuickDraw;const double labelWidth = 112, listWidth = 230;
            // Read-only source of per-field default values for the boxes; no lambda writes to it.
            var defaults = new QuickDrawDefaults();
            // The grid's right margin of 22 balances the left margin of 22 that CreateSection
            // gives each card, so the two-column block has the same gutter on both sides.
            var root = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };root.Children.Add(InputFactory.CreateNoteBlock(Th, UiText.fil(), UiText.fze()));var columns = new Grid { Margin = new Thickness(0, 0, 22, 0) };
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var leftColumn = new StackPanel();  // 左列
            var rightColumn = new StackPanel();
            // leftColumn needs no call because column 0 is the Grid default.
            Grid.SetColumn(rightColumn, 1);
            columns.Children.Add(leftColumn); columns.Children.Add(rightColumn);
            // CreateSection places the card first and hands its inner body back through the out
            // parameter, so rows are added to a card already in the tree; this count row is
            // limited to 1 to 50.
            root.Children.Add(columns);StackPanel shelfBody;leftColumn.Children.Add(CreateSection(UiText.cwa(), UiText.cwd(), out shelfBody));shelfBody.Children.Add(CreateRow(UiText.fys(), current.Shelf.Count, defaults.Shelf.Count, value=>{current.Shelf.Count=value;}, UiText.ejd(), UiText.fzf(),1, 50));
            shelfBody.Children.Add(CreateRow(UiText.ega(), current.Shelf.Thickness, defaults.Shelf.Thickness, value=>{current.Shelf.Thickness=value;}, UiText.doz(), UiText.fzg(),1, 100));
            // Picker index 0 stands for FollowProductThickness true and index 1 for false, so
            // choosing the first option writes value == 0, which is true.
            shelfBody.Children.Add(CreateRow(UiText.fzh(), [UiText.fng(), UiText.fzi()], current.Shelf.FollowProductThickness ? 0 : 1, value=> { current.Shelf.FollowProductThickness=value == 0; }, UiText.fzj()));
            // With no min or max given, this call binds to the double overload and takes its range
            // of 0 to 100000.
            shelfBody.Children.Add(CreateRow(UiText.ejm(), current.Shelf.FrontInset, defaults.Shelf.FrontInset, value=>{current.Shelf.FrontInset=value;}, UiText.doz(), UiText.fzk()));
            shelfBody.Children.Add(CreateRow(UiText.fzl(), current.Shelf.BackGap, defaults.Shelf.BackGap, value => { current.Shelf.BackGap=value; }, UiText.doz(), UiText.fzm()));StackPanel uprightBody;leftColumn.Children.Add(CreateSection(UiText.cwg(), UiText.cwi(), out uprightBody));
            uprightBody.Children.Add(CreateRow(UiText.fys(), current.Upright.Count, defaults.Upright.Count, value=>{current.Upright.Count=value;}, UiText.ejd(), UiText.fzn(),1, 50));
            uprightBody.Children.Add(CreateRow(UiText.ega(), current.Upright.Thickness, defaults.Upright.Thickness, value=>{current.Upright.Thickness=value;}, UiText.doz(), UiText.cvj(),1, 100));StackPanel doorBody;leftColumn.Children.Add(CreateSection(UiText.cwq(), UiText.cws(), out doorBody));
            doorBody.Children.Add(CreateRow(UiText.dqe(), current.Door.Count, defaults.Door.Count, value=>{current.Door.Count=value;}, UiText.fzo(), UiText.fzp(), 1, 8));
            doorBody.Children.Add(CreateRow(UiText.fzq(), current.Door.SideGap, defaults.Door.SideGap, value => { current.Door.SideGap=value; }, UiText.doz(), UiText.fzr(), 0, 50));
            doorBody.Children.Add(CreateRow(UiText.fzs(), current.Door.TopBottomGap, defaults.Door.TopBottomGap, value => { current.Door.TopBottomGap=value; }, UiText.doz(), UiText.cvj(), 0, 50));
            doorBody.Children.Add(CreateRow(UiText.ehn(), current.Door.MidGap, defaults.Door.MidGap, value => { current.Door.MidGap=value; }, UiText.doz(), UiText.fzt(), 0, 50));StackPanel lightBody;leftColumn.Children.Add(CreateSection(UiText.cxf(), UiText.cxh(), out lightBody));
            // The mapping here runs the other way from the shelf picker: index 1 means FromRear is
            // true, so a stored true shows the second option.
            lightBody.Children.Add(CreateRow(UiText.fzu(), [UiText.fzv(), UiText.fzw()], current.Light.FromRear ? 1 : 0, value => { current.Light.FromRear=value == 1; }, UiText.fzx()));
            lightBody.Children.Add(CreateRow(UiText.fzy(), current.Light.FromFront, defaults.Light.FromFront, value => { current.Light.FromFront=value; }, UiText.doz(), UiText.fzz()));
            lightBody.Children.Add(CreateRow(UiText.gaa(), current.Light.GrooveWidth, defaults.Light.GrooveWidth, value => { current.Light.GrooveWidth=value; }, UiText.doz(), UiText.cvj(), 1, 200));
            lightBody.Children.Add(CreateRow(UiText.gab(), current.Light.GrooveDepth, defaults.Light.GrooveDepth, value => { current.Light.GrooveDepth=value; }, UiText.doz(), UiText.cvj(), 1, 100));
            // Local alias for the draft's drawer settings; the drawer lambdas below assign through
            // it.
            var drawer = current.Drawer;
            var drawerDefaults = defaults.Drawer;StackPanel drawerBody;rightColumn.Children.Add(CreateSection(UiText.cwl(), UiText.cwn(), out drawerBody));
            // Any height mode other than Unit shows as index 1, and choosing index 1 always writes
            // Equal.
            drawerBody.Children.Add(CreateRow(UiText.gac(), [UiText.ebz(), UiText.dwm()], drawer.HeightMode is DrawerHeightMode.Unit ? 0 : 1, value => { drawer.HeightMode=value == 0 ? DrawerHeightMode.Unit : DrawerHeightMode.Equal; }, UiText.gad()));
            // Unit height is limited to 20 to 2000, a narrower floor than the other drawer gaps,
            // which may be 0.
            drawerBody.Children.Add(CreateRow(UiText.gae(), drawer.UnitHeight, drawerDefaults.UnitHeight, value => { drawer.UnitHeight=value; }, UiText.doz(), UiText.gaf(), 20, 2000));
            drawerBody.Children.Add(CreateRow(UiText.gag(), drawer.SideWidth, drawerDefaults.SideWidth, value => { drawer.SideWidth=value; }, UiText.doz(), UiText.gah()));
            drawerBody.Children.Add(CreateRow(UiText.gai(), drawer.TopGap, drawerDefaults.TopGap, value => { drawer.TopGap=value; }, UiText.doz(), UiText.cvj(), 0, 500));
            drawerBody.Children.Add(CreateRow(UiText.ehn(), drawer.MidGap, drawerDefaults.MidGap, value => { drawer.MidGap=value; }, UiText.doz(), UiText.gaj(), 0, 100));
            drawerBody.Children.Add(CreateRow(UiText.gak(), drawer.BottomGap, drawerDefaults.BottomGap, value => { drawer.BottomGap=value; }, UiText.doz(), UiText.cvj(), 0, 500));
            // As with height mode, any mount other than Hidden shows as index 1, and choosing it
            // writes Side.
            drawerBody.Children.Add(CreateRow(UiText.gal(), [UiText.gam(), UiText.gan()], drawer.Mount is DrawerMount.Hidden ? 0 : 1, value => { drawer.Mount=value == 0 ? DrawerMount.Hidden : DrawerMount.Side; }, UiText.gao()));
            drawerBody.Children.Add(CreateRow(UiText.gaq(), [UiText.gar(), UiText.gas()], drawer.FaceFollowDoor ? 0 : 1, value => { drawer.FaceFollowDoor=value == 0; }, UiText.cvj()));
            drawerBody.Children.Add(CreateRow(UiText.gat(), drawer.FaceThickness, drawerDefaults.FaceThickness, value => { drawer.FaceThickness=value; }, UiText.doz(), UiText.gau(), 1, 100));
            drawerBody.Children.Add(CreateRow(UiText.gav(), drawer.BoxBoard, drawerDefaults.BoxBoard, value => { drawer.BoxBoard=value; }, UiText.doz(), UiText.cvj(), 1, 100));
            drawerBody.Children.Add(CreateRow(UiText.gaw(), drawer.BottomBoard, drawerDefaults.BottomBoard, value => { drawer.BottomBoard=value; }, UiText.doz(), UiText.cvj(), 1, 100));
            drawerBody.Children.Add(CreateRow(UiText.gax(), drawer.BottomSink, drawerDefaults.BottomSink, value => { drawer.BottomSink=value; }, UiText.doz(), UiText.gay(), 0, 100));
            drawerBody.Children.Add(CreateRow(UiText.gaz(), drawer.BottomGroove, drawerDefaults.BottomGroove, value => { drawer.BottomGroove=value; }, UiText.doz(), UiText.gba(), 0, 50));
            drawerBody.Children.Add(CreateRow(UiText.gbb(), drawer.BoxSideGap, drawerDefaults.BoxSideGap, value => { drawer.BoxSideGap=value; }, UiText.doz(), UiText.gbc(), 0, 50));
            // Depth steps are edited as a list of integers rather than a single number; the
            // formatted default list is passed as the box's default text, and this row uses the
            // wider labelWidth/listWidth pair instead of CreateRow.
            drawerBody.Children.Add(InputFactory.CreateFormRow(Th, UiText.gbd(), InputFactory.CreateIntListBox(Th, drawer.DepthSteps, value => { drawer.DepthSteps=value; }, InputFactory.FormatIntList(drawerDefaults.DepthSteps)), UiText.doz(), UiText.gbe(), labelWidth, listWidth));StackPanel rodBody;rightColumn.Children.Add(CreateSection(UiText.cxa(), UiText.cxc(), out rodBody));
            rodBody.Children.Add(CreateRow(UiText.gbf(), current.Rod.Inset, defaults.Rod.Inset, value => { current.Rod.Inset=value; }, UiText.doz(), UiText.gbg()));
            // The whole stacked layout is returned inside a scroll viewer so long sections stay
            // reachable.
            return InputFactory.CreateScrollViewer(root);
        }

        /// <summary>
        /// Replaces the draft's entire quick-draw object with a new default instance and reports
        /// success with true; rows built earlier keep the object they captured in BuildView.
        /// </summary>
        public override bool ResetToDefaults()
        {
            Ctx.Draft.QuickDraw=new QuickDrawDefaults();
            return true;
        }

        private Border CreateSection(string title, string description, out StackPanel body)
        {
            // The card's margin is set here after creation, giving each card a left margin of 22
            // with 8 above and 6 below.
            var card = InputFactory.CreateSectionCard(Th, title, description, out body);
            card.Margin = new Thickness(22, 8, 0, 6);
            return card;
        }
        /// <summary>
        /// Six-argument callers rely on the defaults here: unit "mm", empty hint and a range of 0
        /// to 100000; the row uses label width 112 and input width 90.
        /// </summary>
        private FrameworkElement CreateRow(string label, double value, double defaultValue, Action<double> onChange, string unit = "mm", string hint = "", double min = 0.0, double max = 100000.0)
        {
            return InputFactory.CreateFormRow(Th, label, InputFactory.CreateDoubleBox(Th, value, onChange, defaultValue, min, max), unit, hint, 112, 90);
        }
        /// <summary>
        /// Unlike the double overload, every parameter is required, so each integer row must state
        /// its own unit, hint and range.
        /// </summary>
        private FrameworkElement CreateRow(string label, int value, int defaultValue, Action<int> onChange, string unit, string hint, int min, int max)
        {
            return InputFactory.CreateFormRow(Th, label, InputFactory.CreateIntBox(Th, value, onChange, defaultValue, min, max), unit, hint, 112, 90);
        }
        /// <summary>
        /// The picker row passes an input width of 0 instead of 90, and UiText.cvj() as its unit,
        /// and the picker reports the chosen index to onChange.
        /// </summary>
        private FrameworkElement CreateRow(string label, string[] options, int selectedIndex, Action<int> onChange, string hint)
        {
            return InputFactory.CreateFormRow(Th, label, InputFactory.CreateSegmentPicker(Th, options, selectedIndex, onChange), UiText.cvj(), hint, 112, 0);
        }
    }
}
