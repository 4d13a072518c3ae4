/*
 * Overrules intercept grip, stretch and transform edits on drawing entities linked to a product
 * and report them to EditCache, either instead of or along with the normal geometry change. A line
 * that resolves to a product reference gets a single midpoint grip. Dragging that grip turns the
 * screen offset into a distance along the board face. The distance is previewed through
 * TransientOverlay when the entity is not stored, and recorded as an EditIntent otherwise.
 * EditCache's current operation kind decides whether a stretch or a pure translation becomes a
 * face edit, a move, or a plain touched mark. Other entities that carry a product id lose their
 * grips and are only marked touched.
 */
using System;
using Zennevio.Core;
using Zennevio.Geometry2;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ADB = Autodesk.AutoCAD.DatabaseServices;

namespace App.Cabinet.Ui;

internal sealed class LineGripOverrule : GripOverrule
{
    /// <summary>
    /// Only the first midpoint grip in the collection supplies the reference, and base is skipped
    /// for tagged grips, so the line itself is not moved here.
    /// </summary>
    public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
        ProductReference? reference = null;
        foreach (GripData gd in grips)
        {
            if (gd is LineMidpointGripData g) { reference = g.Tag; break; }
        }

        if (reference == null) { base.MoveGripPointsAt(entity, grips, offset, bitFlags); return; }

        var deltaAlongFace = ViewProjection.DeltaAlongFace(reference.View, reference.Face, offset.X, offset.Y);
        var db = entity.Database;

        // An entity without an ObjectId is not stored in the database, so the edit is only
        // previewed and nothing is recorded.
        if (entity.ObjectId.IsNull)
        {
            TransientOverlay.PreviewEdit(reference, deltaAlongFace, db);
            return;
        }

        EditCache.RecordEdit(db, reference.ProductId,
            new EditIntent(reference.BoardId, reference.Face, deltaAlongFace));
    }

    public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize,
        int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
        // Non-line entities, and lines with no resolvable reference, keep their standard grips.
        var tag = entity is Line ? BoardEntityReader.ResolveProductRef(entity) : null;
        if (tag == null) { base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags); return; }

        var line = (Line)entity;
        // This replaces all standard grips with one at the midpoint: for start (0,0) and end
        // (10,4), the grip sits at (5,2).
        grips.Add(new LineMidpointGripData(tag, line.StartPoint + (line.EndPoint - line.StartPoint) * 0.5));
    }

    public override void MoveStretchPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
    {
        ProductReference? reference = null;
        var db = entity.Database;

        if (entity is Line ln && !entity.ObjectId.IsNull)
        {
            reference = BoardEntityReader.ResolveProductRef(entity);
            if (reference != null && EditCache.IsStretchOp(db))
            {
                // Stretch index 0 marks the start point and index 1 the end point; any other index
                // is ignored.
                bool hasStart = false, hasEnd = false;
                foreach (int idx in indices)
                {
                    if (idx == 0) { hasStart = true; }
                    else if (idx == 1) { hasEnd = true; }
                }

                var product = EditCache.GetProduct(reference.ProductId, db);
                if (product != null)
                {
                    var startPt = new P2(ln.StartPoint.X, ln.StartPoint.Y);
                    var endPt = new P2(ln.EndPoint.X, ln.EndPoint.Y);
                    var edits = StretchMap.FromStretch(
                        product, reference.ViewId, reference.BoardId, reference.Face,
                        startPt, endPt, hasStart, hasEnd,
                        offset.X, offset.Y);

                    foreach (var edit in edits)
                        EditCache.RecordEdit(db, reference.ProductId, edit);
                }
            }
        }

        // Base always runs, so the line geometry stretches. The touched mark follows whenever a
        // reference was resolved, even outside a stretch operation.
        base.MoveStretchPointsAt(entity, indices, offset);

        if (reference != null)
            EditCache.RecordTouched(db, reference.ProductId);
    }
}

internal sealed class EntityTransformOverrule : TransformOverrule
{
    public override void TransformBy(Entity entity, Matrix3d transform)
    {
        // The base transform runs first, so geometry changes even for entities that are not stored
        // or not linked to a product.
        base.TransformBy(entity, transform);
        if (entity.ObjectId.IsNull) return;

        var db = entity.Database;

        if (entity is Line)
        {
            var reference = BoardEntityReader.ResolveProductRef(entity);
            if (reference == null) return;

            var cs = transform.CoordinateSystem3d;
            // Matrix axes equal to the world axes mean there is no rotation, scale or mirror, so
            // only the translation part matters.
            var isPureTranslation = cs.Xaxis.IsEqualTo(Vector3d.XAxis)
                && cs.Yaxis.IsEqualTo(Vector3d.YAxis)
                && cs.Zaxis.IsEqualTo(Vector3d.ZAxis);

            var translation = transform.Translation;

            if (EditCache.IsStretchOp(db) && isPureTranslation)
            {
                var deltaAlongFace = ViewProjection.DeltaAlongFace(
                    reference.View, reference.Face, translation.X, translation.Y);

                // A near-zero face delta produces no edit, yet the product is still marked touched
                // below.
                if (Math.Abs(deltaAlongFace) > 1e-6)
                {
                    EditCache.RecordEdit(db, reference.ProductId,
                        new EditIntent(reference.BoardId, reference.Face, deltaAlongFace));
                }

                EditCache.RecordTouched(db, reference.ProductId);
            }
            else if (EditCache.IsMoveOp(db) && isPureTranslation)
            {
                EditCache.RecordMove(db, reference, translation.X, translation.Y);
            }
            else
            {
                EditCache.RecordTouched(db, reference.ProductId);
            }
        }
        else
        {
            // Entities other than lines only report the product id they carry, if any.
            var productId = BoardEntityReader.ReadProductId(entity);
            if (productId != null)
                EditCache.RecordTouched(db, productId);
        }
    }
}

internal sealed class TaggedEntityGripOverrule : GripOverrule
{
    public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize,
        int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
        // Entities carrying a product id get no grips at all.
        if (BoardEntityReader.ReadProductId(entity) != null)
            return;

        base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
    }

    public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
        // A grip move on a tagged entity marks the product touched and skips base, leaving the
        // geometry unchanged.
        var productId = BoardEntityReader.ReadProductId(entity);
        if (productId != null)
        {
            EditCache.RecordTouched(entity.Database, productId);
            return;
        }

        base.MoveGripPointsAt(entity, grips, offset, bitFlags);
    }
}
