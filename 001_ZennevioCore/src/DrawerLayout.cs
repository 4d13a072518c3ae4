using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennevio.Core;

/// <summary>
/// Pure-box 抽斗/麻雀 geometry shared by the 2D plan and the 3D model.
/// A drawer unit stacks whole boxes in its cell, so this solves ONE box and
/// repeats it. Everything is in mm.
/// </summary>
public static class DrawerLayout
{
    /// <summary>Box depth: the AutoDepth (or BoxDepth) result, capped at 540
    /// and snapped down to the largest fitting depth tier.</summary>
    public static double Depth(DrawerUnit d, double cellDepth, double faceT)
    {
        // Room behind the face: cell depth less recess, face, face gap and back gap. Never
        // negative.
        var max = Math.Max(0, cellDepth - (d.FrontRecess + faceT + d.FaceFrontGap) - d.MinBackGap);
        var depth = Math.Min(540, d.AutoDepth ? max : Math.Min(d.BoxDepth, max));
        // The .01 tolerance lets a depth that misses a tier by rounding still snap to it. For
        // example, 489.995 gives 490.
        var best = d.DepthTiers.Where(t => t <= depth + .01).DefaultIfEmpty(-1).Max();
        // If no tier fits (or the list is empty), the unsnapped depth is used as is. -1 is only a
        // marker for "no tier".
        return best > 0 ? best : Math.Max(0, depth);
    }

    /// <summary>
    /// Solve the drawer stack. L/R are the cell's X extents, F/B its Y extents
    /// (front/back) and Zb/Zt its height range. On failure the result carries
    /// an Error instead of pieces.
    /// </summary>
    public static Result Compute(
        DrawerUnit d, double L, double R, double F, double B,
        double Zb, double Zt, double faceT)
    {
        var r = new Result();
        // Count is clamped to 1..99. AutoFaceHeight clamps only the lower end, so above 99 the
        // face height and the row count disagree.
        int n = Math.Max(1, Math.Min(99, d.Count));
        double cellH = Zt - Zb;
        double W = R - L, D = B - F;
        double fh = d.AutoHeight ? d.AutoFaceHeight(cellH) : d.FaceHeight;
        r.FaceHeight = fh;
        // A fixed FaceHeight is checked here too, but only against the 30 mm minimum. Overflow is
        // caught by the stack check below.
        if (fh < 30)
        {
            r.Error = $"前板高さ {fh:0.0}。全{cellH:0.0}mmを{n}段で埋められません";
            return r;
        }
        bool bottom = d.Mount == DrawerMount.Bottom;
        double shelfT = bottom ? Math.Max(0, d.UpperShelfThickness) : 0;
        double stack = n * fh + (n - 1) * d.MidGap
                     + d.TopGap + (bottom ? d.BottomGap : 0);
        // 1e-6 lets a stack that exactly fills the cell pass despite floating-point error.
        if (stack + shelfT > cellH + 1e-6)
        {
            r.Error = $"{n}段 x {fh:0}で全{cellH:0}mmに入りません";
            return r;
        }
        // Bottom mount stacks up from Zb; otherwise the stack hangs from Zt.
        double stackBottom = bottom ? Zb : Zt - stack;  // bottom of the stack
        double stackTop = bottom ? Zb + stack : Zt;     // top of the stack
        r.StackBottom = stackBottom; r.StackTop = stackTop;
        // The stack bounds are already set, so a result with an error here still reports them.
        if (d.BottomThickness <= 0)
        { r.Error = "底板厚70が0以下です"; return r; }
        if (d.TopGap < 0 || d.MidGap < 0 || d.BottomGap < 0
            || d.BoxSideClearance < 0 || d.BottomDrop < 0 || d.FrontRecess < 0)
        { r.Error = "間隔/下降/隙間にマイナスは入りません"; return r; }
        double side = Math.Max(0, d.SideWidth);
        double inst = d.InstallSideThickness;
        double board = Math.Max(1, d.BoxBoardThickness);
        double bottomT = d.BottomThickness;
        // Box side outer faces: inside the fixed installation sides.
        double innerX0 = L + side + inst + d.BoxSideClearance;
        double innerX1 = R - side - inst - d.BoxSideClearance;
        double span = innerX1 - innerX0;
        // The box must hold two side boards plus at least 50 mm between them.
        if (span <= 2 * board + 50)
        { r.Error = $"{W:0}mmに引出しが入りません"; return r; }
        double faceTh = Math.Max(1, faceT);
        double recess = d.FrontRecess;
        double faceY0 = F + recess;
        double faceY1 = faceY0 + faceTh;
        // Rails and installation sides start this far back, so they never overlap the face.
        double channelY = faceY1 + d.FaceFrontGap;
        double boxD = Depth(d, D, faceTh);
        r.BoxDepth = boxD;
        // The box starts at the back of the face; its back stops MinBackGap
        // short of the cell back.
        double boxYa = faceY1;
        // Depth already subtracts MinBackGap, so this Min matters only when BoxDepth or the tier
        // is larger than that room.
        double boxYb = Math.Min(boxYa + boxD, B - d.MinBackGap);
        // Depth can legitimately return 0 here, so a 150 mm minimum depth is enforced.
        if (boxYb - boxYa < 150)
        { r.Error = $"奥行{D:0}mmに引出しが入りません"; return r; }
        double s = board;          // wall thickness == 箱板厚 for every box board
        // The bottom board reaches into each side's groove by the smaller of groove depth and
        // insert, but never deeper than the side board.
        double stub = Math.Min(s,
            Math.Min(Math.Max(0, d.BottomGrooveDepth), Math.Max(0, d.BottomGrooveInsert)));
        // 受け横: left/right bands outside the installation sides.
        if (side > 1e-6)
        {
            foreach (bool left in new[] { true, false })
            {
                // Front rail, then back rail; each is skipped when too short.
                double y0 = left ? L : R - side, y1 = left ? L + side : R;
                double frontStart = channelY + d.RailFrontInset;
                // The front rail is cut off at the cell back if RailDepth would run past it.
                double frontEnd = Math.Min(B, frontStart + d.RailDepth);
                if (frontEnd > frontStart + 1)
                    AddPiece(DrawerPart.Rail, 0, left, y0, frontStart,
                        stackBottom, y1, frontEnd, stackTop, r);
                // The back rail ends at B and never starts before the front rail ends. If they
                // would meet, it is skipped as too short.
                double backStart = Math.Max(frontEnd, B - d.RailDepth);
                if (B > backStart + 1)
                    AddPiece(DrawerPart.Rail, 1, left, y0, backStart,
                        stackBottom, y1, B, stackTop, r);
            }
        }
        // Installation sides run the full stack height to the cell back.
        if (inst > 1e-6)
        {
            AddPiece(DrawerPart.InstallSide, -1, true, L + side, channelY,
                stackBottom, L + side + inst, B, stackTop, r);
            AddPiece(DrawerPart.InstallSide, -1, false, R - side - inst, channelY,
                stackBottom, R - side, B, stackTop, r);
        }
        // Drawer faces and boxes.
        for (int k = 0; k < n; k++)
        {
            // Bottom mount: first row at the bottom; otherwise at the top.
            double bottomFace = bottom
                ? Zb + d.BottomGap + k * (fh + d.MidGap)
                : Zt - d.TopGap - k * (fh + d.MidGap) - fh;
            double topFace = bottomFace + fh;
            AddPiece(DrawerPart.Face, k,
                false, L + side, faceY0, bottomFace, R - side, faceY1, topFace, r);
            // Box height.
            double bIn = Math.Max(bottomFace + Math.Max(20, d.BoxBottomOffset),
                                  Zb + 20);
            // Box height is floored to whole mm and leaves at least 8 mm under the face top.
            double boxHeight = Math.Floor(topFace - Math.Max(8, d.BoxTopClearance) - bIn);
            // The box must be taller than the drop plus the bottom board, or the bottom would not
            // fit inside the sides.
            if (boxHeight <= Math.Max(1, d.BottomDrop + bottomT))
            { r.Error = $"{fh:0}mm板高ではボックス高さが足りません"; return r; }
            double bTop = bIn + boxHeight;
            double bBase = bIn + Math.Max(0, d.BottomDrop);
            AddPiece(DrawerPart.BoxSide, k, true, innerX0,
                boxYa, bIn, innerX0 + s, boxYb, bTop, r);
            AddPiece(DrawerPart.BoxSide, k, false, innerX1 - s,
                boxYa, bIn, innerX1, boxYb, bTop, r);
            AddPiece(DrawerPart.BoxBottom, k, false,
                innerX0 + s - stub, boxYa, bBase,
                innerX1 - s + stub, boxYb, bBase + bottomT, r);
            // The back stands on the bottom board and spans between the box sides.
            AddPiece(DrawerPart.BoxBack, k, false, innerX0 + s, boxYb - s,
                bBase + bottomT, innerX1 - s, boxYb, bTop, r);
            if (d.HasInnerFront)
                AddPiece(DrawerPart.InnerFront, k, false, innerX0 + s, boxYa,
                    bBase + bottomT, innerX1 - s, boxYa + s, bTop, r);
        }
        // Upper shelf above the stack.
        if (bottom && shelfT > 1e-6)
            AddPiece(DrawerPart.UpperShelf, -1, false, L, faceY0, stackTop, R, B,
                stackTop + shelfT, r);
        // Vertical offset: every piece shifts along Z; negative offset =
        // downward. The shifted pieces must stay inside the cell.
        if (Math.Abs(d.OffsetZ) > 1e-6)
        {
            for(int i = 0; i < r.Pieces.Count; i++)
            {
                var p = r.Pieces[i];
                r.Pieces[i] = p with
                {
                    Min = p.Min with { Z = p.Min.Z + d.OffsetZ },
                    Max = p.Max with { Z = p.Max.Z + d.OffsetZ },
                };
            }
            r.StackBottom += d.OffsetZ;
            r.StackTop += d.OffsetZ;
            // Both shelf and stack can move, so the check uses the extremes of all pieces, not the
            // stack bounds.
            double minZ = r.Pieces.Min(x => x.Min.Z), maxZ = r.Pieces.Max(x => x.Max.Z);
            if (minZ < Zb - 1e-6 || maxZ > Zt + 1e-6)
            {
                r.Error = $"オフセットで高さ{cellH:0.0}mmに入りません";
                // On failure the pieces are dropped, so Ok false always comes with an empty list.
                // Earlier errors happen before any piece is added.
                r.Pieces.Clear();
                return r;
            }
        }
        return r;
    }

    public sealed class Result
    {
        public List<DrawerPiece> Pieces { get; } = new();
        public double FaceHeight { get; set; }
        public double BoxDepth { get; set; }
        public double StackBottom { get; set; }
        public double StackTop { get; set; }
        /// <summary>Non-empty iff the layout could not be built.</summary>
        public string Error { get; set; } = "";
        /// <summary>
        /// Callers should test Ok rather than Pieces. Without an offset, an error can still leave
        /// FaceHeight or stack bounds set.
        /// </summary>
        public bool Ok => Error.Length == 0;
    }

    public static string PartName(DrawerPart p, bool left) => p switch
    {
        DrawerPart.Face => "前 化粧",
        DrawerPart.InstallSide => left ? "左 入れ込み側板" : "右 入れ込み側板",
        DrawerPart.Rail => left ? "左 引出受け横" : "右 引出受け横",
        DrawerPart.BoxSide => left ? "左 箱側板" : "右 箱側板",
        DrawerPart.BoxBottom => "底板",
        DrawerPart.BoxBack => "箱背面",
        DrawerPart.InnerFront => "内付け前板",
        _ => "開き抽斗",
    };

    /// <summary>One-letter 2D plan layer for each drawer part.</summary>
    public static string Layer2D(DrawerPart p, string view) => p switch
    {
        DrawerPart.Rail => "R",
        DrawerPart.InstallSide => "S",
        DrawerPart.UpperShelf => "H",
        DrawerPart.BoxSide => view == "F" ? "T" : "R",
        _ => "T",
    };

    private static void AddPiece(DrawerPart part, int index, bool left,
        double x0, double y0, double z0, double x1, double y1, double z1, Result r)
        => r.Pieces.Add(new DrawerPiece(part, index, left,
            new Vec3(x0, y0, z0), new Vec3(x1, y1, z1)));
}
