/*
 * Tests the geometry layer against the default base cabinet built by CabinetFactory. The layer
 * covers projecting boards into placed views, creating and placing sections, classifying
 * hand-drawn lines, view marks, mapping stretched edges to face shifts, and dimension chains. Each
 * test builds a fresh cabinet through Cabinet(), so edits in one test never reach another. Views
 * are looked up by key, and drawn coordinates are checked against values worked out from the
 * layout comment: a view's origin plus the board's position in cabinet millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennevio.Core;
using Zennevio.Geometry2;

namespace ZennevioGeometry2.Tests;

public class GeometryTests
{
    // Default base cabinet 800 x 560 x 720: sides 18, kick 100, bottom 100..118, shelf 401..419,
    // top 702..720, two doors. Views: front with doors at 0,0; front without doors (open) at
    // 1300,0; side at 3160,0; top (plan) at 0,-1060.
    static readonly string Front = j.fh.bnx(), Open = j.fh.bny(), SideView = j.fh.bnz(), Plan = j.fh.avv();
    /// <summary>
    /// Board ids come from CabinetIds rather than literals, so these tests follow whatever ids the
    /// factory assigns to the first shelf and first door.
    /// </summary>
    static readonly string Shelf0 = CabinetIds.Shelf(0), Door0 = CabinetIds.Door(0);
    static Product Cabinet()
    {
        // The base template is used with every optional argument null or zero; if creation fails,
        // the factory's error text becomes the assertion message.
        var p = CabinetFactory.Create(TemplateCatalog.Base(), null, null, null, 0, 0, out var error);
        Assert.True(p != null, error);
        return p!;
    }

    /// <summary>
    /// Single throws unless exactly one view has the key, so a missing or duplicated view fails the
    /// test here.
    /// </summary>
    static ViewPlacement View(Product p, string key) => p.Views.Single(v => v.Key == key);

    /// <summary>
    /// A segment matches in either direction, because projection may emit an edge from either end.
    /// </summary>
    static bool Has(IEnumerable<EdgeSeg> segs, string board, double x0, double y0, double x1, double y1)
        => segs.Any(s => s.BoardId == board && (Near(s.A, x0, y0) && Near(s.B, x1, y1) || Near(s.A, x1, y1) && Near(s.B, x0, y0)));

    /// <summary>
    /// Exact to 1e-6 on each axis, so coordinates must come out as whole or half millimetres, with
    /// no rounding slack.
    /// </summary>
    static bool Near(P2 p, double x, double y) => Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6;

    [Fact]
    public void Project_PlacesBoardOutlinesInFrontSideAndTopViews()
    {
        var p = Cabinet();
        // In the open view the left side's outer edge sits at the view origin 1300 and its inner
        // face at 1318. The shelf runs between the side faces, from 1300+18=1318 to
        // 1300+800-18=2082, with its top at 419.
        var front = ViewProjection.Project(p, View(p, Open));
        Assert.True(Has(front, "side.L", 1300, 0, 1300, 720));
        Assert.True(Has(front, "side.L", 1318, 0, 1318, 720));
        Assert.True(Has(front, Shelf0, 1318, 419, 2082, 419));
        Assert.DoesNotContain(front, s => s.BoardId.StartsWith(厨.片门前缀));

        // Doors shown: they hide the carcass behind them, but not the side's outer edge.
        var withDoors = ViewProjection.Project(p, View(p, Front));
        // The first door starts at x 1.5, its reveal, and spans the carcass height above the kick,
        // 100..720.
        Assert.True(Has(withDoors, Door0, 1.5, 100, 1.5, 720));
        Assert.DoesNotContain(withDoors, s => s.BoardId == Shelf0);
        Assert.True(Has(withDoors, "side.L", 0, 0, 0, 720));

        // Side view runs with -Y to the right: the door front (Y 0) is the rightmost edge.
        var side = ViewProjection.Project(p, View(p, SideView));
        Assert.True(Has(side, Door0, 3160, 100, 3160, 720));
        // Depth runs leftward from the door front at 3160, so the back at depth 560 lands at
        // 3160-560=2600.
        Assert.Equal(3160 - 560, side.Min(s => Math.Min(s.A.X, s.B.X)), 6);

        var top = ViewProjection.Project(p, View(p, Plan));
        // Either board may own this edge in plan, depending on which outline survives the
        // hidden-line pass. Y from 20 to 560 is shifted by the plan origin -1060.
        Assert.True(Has(top, "top", 18, -1060 + 20, 18, -1060 + 560) || Has(top, "side.L", 18, -1060 + 20, 18, -1060 + 560));
        // The plan origin maps cabinet Y 0, the front, to -1060, and the full 800 width ends at x
        // 800.
        Assert.Equal(-1060, top.Min(s => Math.Min(s.A.Y, s.B.Y)), 6);
        Assert.Equal(800, top.Max(s => Math.Max(s.A.X, s.B.X)), 6);
    }

    [Fact]
    public void Project_CutKeepsWhatLiesBeyondThePlaneAndMarksCutEdges()
    {
        var p = Cabinet();
        // A front cut at depth 300 drops everything in front of the plane: the doors and the front
        // kick. Boards crossing the plane, like the shelf, are flagged Cut; boards wholly behind
        // it, like the rear kick, are not.
        var cut = new ViewPlacement { Id = "cut", Kind = ViewKind.Front, CutAt = 300, ShowDoors = true };
        var segs = ViewProjection.Project(p, cut);
        Assert.DoesNotContain(segs, s => s.BoardId.StartsWith(厨.片门前缀) || s.BoardId == "kick");
        Assert.Contains(segs, s => s.BoardId == Shelf0 && s.Cut);
        Assert.Contains(segs, s => s.BoardId == "kick.rear" && !s.Cut);
    }

    [Fact]
    public void Sections_CutsACabinetAndRefusesACutOutsideIt()
    {
        var p = Cabinet();
        // The pick at x 1700 lies in the open view, 1700-1300=400 across the width. A front view
        // cut across its width yields a side section cut at 400.
        Assert.True(Sections.TryCreate(p, Open, 1700, 300, true, out var sec, out var msg), msg);
        Assert.Equal(ViewKind.Side, sec.Kind);
        Assert.Equal(400, sec.CutAt!.Value, 6);
        // Beside the reference elevation, aligned on Y, 500 clear of the rightmost view.
        Assert.Equal(Front, sec.AlignTo);
        Assert.Equal(0, sec.OriginY, 6);
        // The section is placed 500 clear of the rightmost view, which is the side view at 3160,
        // so its left edge is 3660.
        Assert.Equal(3160 + 500, Sections.Extents(p, sec).MinX, 6);
        // AddPlaced returns a new product with five views and leaves the original's four views
        // untouched.
        var outcome = Sections.AddPlaced(p, sec, msg);
        Assert.True(outcome.Ok);
        Assert.Equal(5, outcome.Result.Views.Count);
        Assert.Equal(4, p.Views.Count);

        // x 1250 falls in the gap between the open view's right edge at 1300+800=2100 ... rather,
        // between the doors view (0..800) and the open view starting at 1300, so no view is hit.
        // An unknown view key fails too, and the two failures must give different messages.
        Assert.False(Sections.TryCreate(p, Open, 1250, 300, true, out _, out var outside));
        Assert.False(Sections.TryCreate(p, "nope", 1700, 300, true, out _, out var noView));
        Assert.NotEqual(outside, noView);
    }

    [Fact]
    public void QuickDraw_ClassifiesLinesInsideAViewAsShelfOrUpright()
    {
        var p = Cabinet();
        // A horizontal line from the inner left face to the inner right face, at height 300,
        // becomes a shelf centred at 300. Ref 400 is the line's midpoint across the width,
        // 1700-1300.
        var shelf = QuickDraw.Classify(p, new P2(1318, 300), new P2(2082, 300));
        Assert.NotNull(shelf);
        Assert.Equal(AddedKind.Shelf, shelf!.Kind);
        Assert.Equal(300, shelf.Center, 6);
        Assert.Equal(400, shelf.Ref, 6);
        Assert.Equal(Open, shelf.ViewKey);

        // A vertical line from the bottom's top (118) to the shelf's underside (401), at x 1700,
        // becomes an upright centred 400 across the width.
        var upright = QuickDraw.Classify(p, new P2(1700, 118), new P2(1700, 401));
        Assert.NotNull(upright);
        Assert.Equal(AddedKind.Upright, upright!.Kind);
        Assert.Equal(400, upright.Center, 6);

        // Diagonal, or not ending on edges: nothing.
        Assert.Null(QuickDraw.Classify(p, new P2(1318, 300), new P2(2082, 500)));
        // Both ends must land on board edges; 1500 and 1900 fall inside the opening.
        Assert.Null(QuickDraw.Classify(p, new P2(1500, 300), new P2(1900, 300)));
    }

    [Fact]
    public void QuickDraw_RestoresARemovedShelfDrawnOverItsPlace()
    {
        var p = Cabinet();
        p.Cabinet!.Tweaks[Shelf0] = new BoardTweak { Removed = true };
        // 410 lies inside the removed shelf's old band 401..419, so the drawn line restores that
        // board instead of adding a new one.
        var add = QuickDraw.Classify(p, new P2(1318, 410), new P2(2082, 410));
        Assert.NotNull(add);
        Assert.Equal(Shelf0, add!.RestoreBoardId);
        Assert.Equal(410, add.Center, 6);
    }

    [Fact]
    public void MlsFinder_FindsTheStackedFrontPairInTheSideView()
    {
        var p = new Product
        {
            Boards =
            {
                new Board { Id = "low", Role = BoardRole.Door, Min = new Vec3(0, 0, 100), Max = new Vec3(400, 18, 400) },
                new Board { Id = "up", Role = BoardRole.DrawerFace, Min = new Vec3(0, 0, 425), Max = new Vec3(400, 18, 720) },
                new Board { Id = "far", Role = BoardRole.DrawerFace, Min = new Vec3(0, 0, 800), Max = new Vec3(400, 18, 900) },
            },
        };
        var side = new ViewPlacement { Kind = ViewKind.Side };
        // The pick at height 412 falls in the 25 gap between the top of "low" at 400 and the
        // bottom of "up" at 425. At 600 the pick is inside "up", and no pair is found.
        var pair = MlsFinder.Find(p, side, 0, 412, 20);
        Assert.NotNull(pair);
        Assert.Equal(("low", "up", 25d), (pair!.LowerId, pair.UpperId, pair.Gap));
        Assert.Null(MlsFinder.Find(p, side, 0, 600, 20));
        // Depth runs to the left in the side view: a pick at -9 is the middle of the 18 deep pair.
        Assert.NotNull(MlsFinder.Find(p, side, -9, 412, 5));
        // The same boards give no pair in a front view.
        Assert.Null(MlsFinder.Find(p, new ViewPlacement { Kind = ViewKind.Front }, 0, 412, 20));
    }

    [Fact]
    public void ViewMarks_MarksHingeHolesAndDoorOpenings()
    {
        var p = Cabinet();
        var v = View(p, Front);
        v.ShowOpenLines = true; v.ShowHoles = true;
        var marks = ViewMarks.For(p, v);
        var open = marks.Where(m => m.Kind == MarkKind.OpenLine).ToList();
        Assert.Equal(2, open.Count);
        // The left door hinges on its left edge: apex there, both ends on the knob edge.
        var left = open.Single(m => m.Key == ViewMarks.Prefix + Door0);
        // The left door spans x 1.5..398.5 and z 100..720. The apex sits on the hinge edge at
        // mid-height (100+720)/2=410.
        Assert.Equal(new[] { new P2(398.5, 100), new P2(1.5, 410), new P2(398.5, 720) }, left.Points);
        var holes = marks.Where(m => m.Kind == MarkKind.Hole).ToList();
        // Four hinge-cup holes for the two doors; one has radius 17.5 and is centred 24 in and 180
        // up.
        Assert.Equal(4, holes.Count);
        Assert.All(holes, h => Assert.Equal(HoleKind.HingeCup, h.HoleKind));
        Assert.Contains(holes, h => h.Center == new P2(24, 180) && h.Radius == 17.5);
        Assert.DoesNotContain(marks, m => m.Kind == MarkKind.Wall);

        // Adding a mark's key to HiddenMarks suppresses that mark alone.
        v.HiddenMarks.Add(left.Key);
        Assert.Single(ViewMarks.For(p, v), m => m.Kind == MarkKind.OpenLine);
    }

    [Fact]
    public void ViewMarks_MarksTheCavitiesOfTheOpenCarcass()
    {
        var p = Cabinet();
        var v = View(p, Open);
        v.ShowCavity = true;
        var cavities = ViewMarks.For(p, v).Where(m => m.Kind == MarkKind.Cavity).ToList();
        Assert.Equal(2, cavities.Count);
        // The lower cavity runs from the inner left face and the bottom's top (1318,118) to the
        // inner right face and the shelf's underside (2082,401). A second cavity sits above the
        // shelf.
        Assert.Contains(cavities, m => m.Points[0] == new P2(1318, 118) && m.Points[2] == new P2(2082, 401));
    }

    [Fact]
    public void ViewMarks_DrawsTheWallOnlyForAWallPreset()
    {
        var p = Cabinet();
        p.Cabinet!.Wall = WallPreset.Standard;
        var front = ViewMarks.For(p, View(p, Front)).Where(m => m.Kind == MarkKind.Wall).ToList();
        Assert.Equal(2, front.Count);
        Assert.All(front, m => Assert.StartsWith(ViewMarks.Prefix + "wall", m.Key));
        // Only the face and the plan get a wall; the plan is left out for the starter lower cabinet.
        Assert.DoesNotContain(ViewMarks.For(p, View(p, SideView)), m => m.Kind == MarkKind.Wall);
        Assert.DoesNotContain(ViewMarks.For(p, View(p, Plan)), m => m.Kind == MarkKind.Wall);
        // The plan wall is withheld only while TemplateId names the starter lower cabinet; any
        // other id brings it back.
        p.Cabinet.TemplateId = "other";
        Assert.Single(ViewMarks.For(p, View(p, Plan)), m => m.Kind == MarkKind.Wall);
        p.Cabinet.Wall = WallPreset.None;
        Assert.DoesNotContain(ViewMarks.For(p, View(p, Front)), m => m.Kind == MarkKind.Wall);
    }

    [Fact]
    public void StretchMap_TurnsAMovedEdgeIntoAFaceShift()
    {
        var p = Cabinet();
        // Drag the shelf's top edge (both ends) up by 10 in the open front view.
        var moved = StretchMap.FromStretch(p, Open, Shelf0, Face.ZMax, new P2(1318, 419), new P2(2082, 419), true, true, 0, 10);
        Assert.Equal(new EditIntent(Shelf0, Face.ZMax, 10), Assert.Single(moved));
        // The side view runs mirrored: dragging the door front to the right pulls it forward (-Y).
        var side = StretchMap.FromStretch(p, SideView, Door0, Face.YMin, new P2(3160, 100), new P2(3160, 720), true, true, 5, 0);
        Assert.Equal(-5, Assert.Single(side).Delta, 6);
    }

    /// <summary>
    /// Turns break positions into consecutive lengths, rounded to 6 places; breaks 0,100,118 give
    /// 100,18.
    /// </summary>
    static List<double> Lengths(DimChain c) => c.Breaks.Zip(c.Breaks.Skip(1), (a, b) => Math.Round(b - a, 6)).ToList();

    [Fact]
    public void Dimensioner_GivesOverallAndPartChains()
    {
        var p = Cabinet();
        var chains = Dimensioner.ForProduct(p, new DimOptions { TextHeight = 2.5, FirstGapFactor = 2, LayerGapFactor = 3 });
        var open = chains.Where(c => c.Key.StartsWith(Open + "|")).ToList();
        var total = open.Single(c => c.Category == DimCategory.Total && c.Horizontal);
        Assert.Equal(new[] { 800d }, Lengths(total));
        Assert.Equal(new[] { 720d }, Lengths(open.Single(c => c.Category == DimCategory.Total && !c.Horizontal)));
        var parts = open.Single(c => c.Category == DimCategory.Segment && !c.Horizontal);
        // Kick 100, bottom 18, lower opening 401-118=283, shelf 18, upper opening 702-419=283, top
        // 18; the total is 720.
        Assert.Equal(new[] { 100d, 18, 283, 18, 283, 18 }, Lengths(parts));
        // Part chain first (5 below the view), overall chain one layer further out (12.5).
        Assert.Equal((DimSide.Left, 1300d, 1295d), (parts.Side, parts.ExtFrom, parts.LinePos));
        Assert.Equal((DimSide.Bottom, 0d, -12.5), (total.Side, total.ExtFrom, total.LinePos));

        // Doors: reveals 1.5 and 3 are too small for their text, which is lifted off the line.
        var doors = chains.Single(c => c.Key.StartsWith(Front + "|") && c.Category == DimCategory.Door && c.Horizontal);
        // Reveals 1.5, 3 and 1.5 around two 397 doors sum to 800. The reveals sit at indices 0, 2
        // and 4, and the middle one's text is lifted by 2.5.
        Assert.Equal(new[] { 1.5, 397, 3, 397, 1.5 }, Lengths(doors));
        Assert.Equal(DimSide.Top, doors.Side);
        Assert.Equal(new[] { 0, 2, 4 }, doors.Small.OrderBy(i => i));
        Assert.Equal(2.5, doors.TextOffset[2]);
        // Chain keys must be unique across all views.
        Assert.Equal(chains.Count, chains.Select(c => c.Key).Distinct().Count());
    }

    [Fact]
    public void Dimensioner_FollowsTheProductsDimensionSettings()
    {
        var p = Cabinet();
        p.Dims = new DimSettings();
        // Limiting the open view to Total leaves only its horizontal and vertical overall chains.
        p.Dims.Views[Open] = new List<DimCategory> { DimCategory.Total };
        var open = Dimensioner.ForProduct(p, new DimOptions()).Where(c => c.Key.StartsWith(Open + "|")).ToList();
        Assert.Equal(2, open.Count);
        Assert.All(open, c => Assert.Equal(DimCategory.Total, c.Category));

        var front = View(p, Front);
        front.ShowHoles = true;
        p.Dims.Views[Front] = new List<DimCategory> { DimCategory.Holes };
        var holes = Dimensioner.ForProduct(p, new DimOptions()).Single(c => c.Key.StartsWith(Front + "|") && c.Horizontal);
        // Hole breaks start at the view edge 0 and mark the hinge-cup centres 24 in from each
        // outer door edge: 24, and 800-24=776.
        Assert.Equal(new[] { 0d, 24, 776 }, holes.Breaks);

        // With dimensions disabled, no chains come back for any view.
        p.Dims.Enabled = false;
        Assert.Empty(Dimensioner.ForProduct(p, new DimOptions()));
    }
}
