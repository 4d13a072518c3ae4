/*
 * Converts between the stored administrator quick-draw settings and the live
 * Zennevio.Core.QuickDrawSettings object, in both directions. LoadSettings reads the stored
 * settings and fills the shelf, upright, light, rod, drawer and door groups. SaveSettings reloads
 * the stored settings, overwrites the same fields from the live object and saves them. Nullable
 * thicknesses stand for "follow another part", and door edge covers are kept as enum names that
 * ParseDoorEdgeCover reads back.
 */
using System.Linq;
using Localization;
using Zennevio.Workbench.Admin;

namespace App.Cabinet.Ui;

/// <summary>Адаптер настроек администратора ↔ живой QuickDrawSettings (загрузка/сохранение).</summary>
internal static class QuickDrawConverter
{
    public static Zennevio.Core.QuickDrawSettings LoadSettings()
    {
        var a = AdminSettings.Load();
        // A load error is only reported. Loading still goes on with whatever values
        // AdminSettings.Load returned.
        if (a.LoadError.Length > 0)
            WorkbenchHost.ShowMessage(StringTable.AdminSettingsLoadError() + a.LoadError);
        var d = a.QuickDraw;
        var s = new Zennevio.Core.QuickDrawSettings
        {
            ShelfCount = d.Shelf.Count, ShelfThickness2D = d.Shelf.Thickness,
            ShelfThickness = d.Shelf.FollowProductThickness ? (double?)null : d.Shelf.Thickness,
            ShelfFrontInset = d.Shelf.FrontInset, ShelfRearGap = d.Shelf.BackGap,
            UprightCount = d.Upright.Count, UprightThickness2D = d.Upright.Thickness,
            LightFromFront = d.Light.FromFront, LightGrooveWidth = d.Light.GrooveWidth,
            LightGrooveDepth = d.Light.GrooveDepth,
            RodIndent = d.Rod.Inset, LightFromRear = d.Light.FromRear
        };
        var dr = d.Drawer;
        s.Drawer = new Zennevio.Core.DrawerUnit
        {
            Count = System.Math.Max(1, dr.Count), AutoHeight = dr.HeightMode == DrawerHeightMode.Auto,
            FaceHeight = dr.UnitHeight, SideWidth = dr.SideWidth,
            TopGap = dr.TopGap, MidGap = dr.MidGap, BottomGap = dr.BottomGap,
            Mount = dr.Mount == DrawerMount.Rails ? Zennevio.Core.DrawerMount.Rails : Zennevio.Core.DrawerMount.SideDies,
            FaceThickness = dr.FaceFollowDoor ? (double?)null : dr.FaceThickness,
            FrontRecess = dr.FrontRecess, HasInnerFront = dr.HasInnerFront, UpperShelfThickness = dr.UpperShelfThickness,
            RailFrontInset = dr.RailFrontInset, RailDepth = dr.RailDepth,
            BoxBoardThickness = dr.BoxBoard, BottomThickness = dr.BottomBoard,
            BottomDrop = dr.BottomSink, BottomGrooveInsert = dr.BottomGroove,
            BottomGrooveDepth = dr.BottomGrooveDepth, BoxSideClearance = dr.BoxSideGap,
            AutoDepth = dr.AutoDepth, BoxDepth = dr.BoxDepth,
            DepthTiers = dr.DepthSteps.Count > 0 ? dr.DepthSteps.Select(t => (double)t).ToList() : new() { 540, 490, 440, 390, 340, 290, 260, 240 }
        };
        s.Door = new Zennevio.Core.CellDoor
        {
            LeftCover = ParseDoorEdgeCover(d.Door.LeftCover), RightCover = ParseDoorEdgeCover(d.Door.RightCover),
            TopCover = ParseDoorEdgeCover(d.Door.TopCover), BottomCover = ParseDoorEdgeCover(d.Door.BottomCover),
            Count = d.Door.Count,
            // Админ редактирует одну величину «Зазор по бокам» — две оси синхронно
            RevealLeft = d.Door.SideGap, RevealRight = d.Door.SideGap,
            RevealTop = d.Door.TopBottomGap, RevealBottom = d.Door.TopBottomGap,
            MidGap = d.Door.MidGap
        };
        return s;
    }

    /// <summary>
    /// Reads the stored settings fresh before writing, so stored fields this method does not touch
    /// keep their values. Any exception is written to Trace and shown to the user, and it is not
    /// rethrown. In that case Save is not reached.
    /// </summary>
    public static void SaveSettings(Zennevio.Core.QuickDrawSettings v)
    {
        try
        {
            var a = AdminSettings.Load();
            var d = a.QuickDraw;
            d.Shelf.Count = v.ShelfCount;
            d.Shelf.FollowProductThickness = v.ShelfThickness == null;
            // When ShelfThickness is null, the 2D thickness is stored instead. For example, null
            // with 16 stores FollowProductThickness = true and Thickness = 16, which LoadSettings
            // turns back into null and 16.
            d.Shelf.Thickness = v.ShelfThickness ?? v.ShelfThickness2D;
            d.Shelf.FrontInset = v.ShelfFrontInset; d.Shelf.BackGap = v.ShelfRearGap;
            d.Upright.Count = v.UprightCount;
            d.Upright.Thickness = v.UprightThickness ?? v.UprightThickness2D;
            var dr = d.Drawer;
            dr.Count = System.Math.Max(1, v.Drawer.Count);
            dr.HeightMode = v.Drawer.AutoHeight ? DrawerHeightMode.Auto : DrawerHeightMode.Fixed;
            dr.UnitHeight = v.Drawer.FaceHeight;
            dr.SideWidth = v.Drawer.SideWidth;
            dr.TopGap = v.Drawer.TopGap; dr.MidGap = v.Drawer.MidGap; dr.BottomGap = v.Drawer.BottomGap;
            dr.Mount = v.Drawer.Mount == Zennevio.Core.DrawerMount.Rails ? DrawerMount.Rails : DrawerMount.SideDies;
            dr.FaceFollowDoor = v.Drawer.FaceThickness == null;
            // The stored face thickness changes only when a value is set. When the face follows
            // the door, the last stored number is kept.
            if (v.Drawer.FaceThickness is { } fth) dr.FaceThickness = fth;
            dr.FrontRecess = v.Drawer.FrontRecess; dr.HasInnerFront = v.Drawer.HasInnerFront; dr.UpperShelfThickness = v.Drawer.UpperShelfThickness;
            dr.RailFrontInset = v.Drawer.RailFrontInset; dr.RailDepth = v.Drawer.RailDepth;
            dr.BoxBoard = v.Drawer.BoxBoardThickness; dr.BottomBoard = v.Drawer.BottomThickness;
            dr.BottomSink = v.Drawer.BottomDrop; dr.BottomGroove = v.Drawer.BottomGrooveInsert;
            dr.BottomGrooveDepth = v.Drawer.BottomGrooveDepth; dr.BoxSideGap = v.Drawer.BoxSideClearance;
            dr.AutoDepth = v.Drawer.AutoDepth; dr.BoxDepth = v.Drawer.BoxDepth;
            // Tiers are rounded to whole numbers and any that are not positive are dropped. For
            // example, {540.4, 0, -5} is stored as {540}.
            dr.DepthSteps = v.Drawer.DepthTiers.Select(t => (int)System.Math.Round(t)).Where(t => t > 0).ToList();
            d.Light.FromFront = v.LightFromFront;
            d.Light.GrooveWidth = v.LightGrooveWidth;
            d.Light.GrooveDepth = v.LightGrooveDepth;
            d.Rod.Inset = v.RodIndent; d.Light.FromRear = v.LightFromRear;
            d.Door.LeftCover = v.Door.LeftCover.ToString(); d.Door.RightCover = v.Door.RightCover.ToString();
            d.Door.TopCover = v.Door.TopCover.ToString(); d.Door.BottomCover = v.Door.BottomCover.ToString();
            d.Door.Count = v.Door.Count;
            // Only the left and top reveals are written. The right and bottom reveals are restored
            // from these same two values on load.
            d.Door.SideGap = v.Door.RevealLeft;
            d.Door.TopBottomGap = v.Door.RevealTop;
            d.Door.MidGap = v.Door.MidGap;
            a.Save();
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(ex);
            WorkbenchHost.ShowMessage(StringTable.QuickDrawSaveError() + ex.Message);
        }
    }

    /// <summary>
    /// Falls back to Cover when the string cannot be parsed. IsDefined also rejects numeric strings
    /// that TryParse accepts but that match no named member. Saving with ToString writes names that
    /// this method can read back.
    /// </summary>
    internal static Zennevio.Core.DoorEdgeCover ParseDoorEdgeCover(string s)
        => System.Enum.TryParse(s, out Zennevio.Core.DoorEdgeCover c) && System.Enum.IsDefined(typeof(Zennevio.Core.DoorEdgeCover), c)
            ? c : Zennevio.Core.DoorEdgeCover.Cover;
}
