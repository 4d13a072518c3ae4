/*
 * Turns a drag of a straight board edge shown in a named view into at most one EditIntent that
 * moves one face of the board. When both endpoints move, lineFace itself moves by the drag
 * projected onto that face. When one endpoint moves, the board face at that endpoint's position is
 * found and moved by the signed drag component. Any input that does not fit these cases yields an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennevio.Core;

namespace Zennevio.Geometry2;

public static class StretchMap
{
    private const double MinDelta = 1e-6;
    public static IReadOnlyList<EditIntent> FromStretch(Product p, string viewKey, string boardId, Face lineFace, P2 start, P2 end, bool movedStart, bool movedEnd, double dx, double dy)
    {
        var intents = new List<EditIntent>(1);
        var view = p.Views.FirstOrDefault(a => a.Key == viewKey);
        var board = p.FindBoard(boardId);
        // The list is empty when the view or board is missing, when nothing moved, or when the
        // segment is neither horizontal nor vertical within 0.0001.
        if (view is null || board is null || (!movedStart && !movedEnd) || (Math.Abs(start.X - end.X) > 0.0001 && Math.Abs(start.Y - end.Y) > 0.0001)) return intents;
        if (movedStart && movedEnd)
        {
            var delta = ViewProjection.DeltaAlongFace(view.Kind, lineFace, dx, dy);
            // Moves of 1e-6 or less add nothing, so the caller gets an empty list.
            if (Math.Abs(delta) > MinDelta) intents.Add(new EditIntent(boardId, lineFace, delta));
            return intents;
        }
        var (alongAxis, crossAxis) = ViewAxes.Of(view.Kind);
        var (sx, sy) = ViewAxes.SignOf(view.Kind);
        var lineAlongX = FaceInfo.AxisOf(lineFace) == alongAxis;
        // A component above 0.5 in the checked direction rejects the drag.
        if (Math.Abs(lineAlongX ? dx : dy) > .5) return intents;
        var positionAxis = lineAlongX ? crossAxis : alongAxis;
        var endpoint = movedStart ? start : end;
        var position = ViewProjection.ToModel(view, !lineAlongX, lineAlongX ? endpoint.Y : endpoint.X);
        Face positionFace;
        // The endpoint must lie within 0.0001 of the board's min or max on that axis, and this
        // picks the low or high face; otherwise nothing is moved.
        if (Math.Abs(position - board.Min[positionAxis]) <= 0.0001) positionFace = FaceInfo.Of(positionAxis, false);
        else if (Math.Abs(position - board.Max[positionAxis]) <= 0.0001) positionFace = FaceInfo.Of(positionAxis, true);
        else return intents;
        // The screen delta is multiplied by the view's axis sign to get a model-space delta.
        var positionDelta = lineAlongX ? sy * dy : sx * dx;
        if (Math.Abs(positionDelta) > MinDelta) intents.Add(new EditIntent(boardId, positionFace, positionDelta));
        return intents;
    }
}
