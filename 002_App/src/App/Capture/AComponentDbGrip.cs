/*
 * Routes AutoCAD grip edits, stretches and transforms of entities carrying a ProductLink or
 * product id into EditTracker records instead of leaving them as plain geometry changes.
 * LineGripOverrule replaces a tagged Line's grips with a single midpoint grip that holds its tag.
 * A drag of that grip becomes a delta along the tag's face, applied at once through
 * TransientOverlay for entities outside a database, or queued as an EditIntent otherwise. Stretch
 * and transform hooks branch on the active command: a stretch yields edit intents, a
 * pure-translation move records a move, and anything else just marks the product touched.
 * TagGripOverrule hides grips on other tagged entities.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Zennevio.Core;
using Zennevio.Geometry2;

namespace App.Capture
{
    /// <summary>
    /// Holds the ProductLink of the line it was made for, so MoveGripPointsAt can recover the tag
    /// from the grip collection without reading the entity again.
    /// </summary>
    internal sealed class LineGripData : GripData
    {
        private readonly ProductLink _tag;
        public ProductLink Tag => _tag;
        public LineGripData(ProductLink tag, Point3d point)
        {
            _tag = tag;
            GripPoint = point;
        }
    }

    internal sealed class LineGripOverrule : GripOverrule
    {
        public override void GetGripPoints(
            Entity entity,
            GripDataCollection grips,
            double curViewUnitSize,
            int gripSize,
            Vector3d curViewDir,
            GetGripPointsFlags bitFlags)
        {
            // Only Line entities are checked for a tag; any other entity, or a line with no tag,
            // falls through to the default grips.
            ProductLink c =
                entity is Line ? BoardConverter.TryRead(entity) : null;
            if (c == null)
            {
                base.GetGripPoints(
                    entity,
                    grips,
                    curViewUnitSize,
                    gripSize,
                    curViewDir,
                    bitFlags);
                return;
            }
            Line line = (Line)entity;
            // The one grip sits at the midpoint: start (0,0) and end (10,4) give (5,2). No default
            // grips are added, so the endpoints cannot be dragged one at a time.
            grips.Add(new LineGripData(c, line.StartPoint + (line.EndPoint - line.StartPoint) * 0.5));
        }
        public override void MoveGripPointsAt(
            Entity entity,
            GripDataCollection grips,
            Vector3d offset,
            MoveGripPointsFlags bitFlags)
        {
            LineGripData g = null;
            // The first LineGripData found is used; if there is none, the drag came from default
            // grips and is handed to the base.
            foreach (GripData gripData in grips)
            {
                LineGripData gs = gripData as LineGripData;
                if (gs != null)
                {
                    g = gs;
                    break;
                }
            }

            if (g == null)
            {
                base.MoveGripPointsAt(entity, grips, offset, bitFlags);
                return;
            }

            // Only the X and Y of the drag offset are projected onto the face, giving a signed
            // scalar edit amount.
            double delta = ViewProjection.DeltaAlongFace(g.Tag.View, g.Tag.Face,
                                                         offset.X, offset.Y);
            Database db = entity.Database;
            // A null ObjectId means the entity is not in a database, so the edit goes straight to
            // the overlay instead of being queued against the product.
            if (entity.ObjectId.IsNull)
                TransientOverlay.ApplyEdit(g.Tag, delta, db);
            else
                EditTracker.AddEditIntent(
                    db, g.Tag.ProductId,
                    new EditIntent(g.Tag.BoardId, g.Tag.Face, delta));
        }

        /// <summary>
        /// Edit intents are recorded before the base call moves the points, so s and e below are
        /// the line's coordinates before the stretch.
        /// </summary>
        public override void MoveStretchPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
        {
            ProductLink tag = null;
            Database db = entity.Database;
            Line line = entity as Line;
            if (line != null && !entity.ObjectId.IsNull)
            {
                tag = BoardConverter.TryRead(entity);
                if (tag != null && EditTracker.IsStretchCommand(db))
                {
                    // Stretch indices 0 and 1 are the start and end of the line; other indices are
                    // ignored, and both flags stay false when neither is selected.
                    Boolean startMoved = false, endMoved = false;
                    var enu = indices.GetEnumerator();
                    while (enu.MoveNext())
                    {
                        int index = enu.Current;
                        if (index == 0) startMoved = true;
                        else if (index == 1) endMoved = true;
                    }
                    // If no product is found, no intent is queued, but the product is still marked
                    // touched after the base stretch.
                    Zennevio.Core.Product product = EditTracker.GetProduct(tag.ProductId, db);
                    if (product != null)
                    {
                        P2 s = new P2(line.StartPoint.X, line.StartPoint.Y);
                        P2 e = new P2(line.EndPoint.X, line.EndPoint.Y);
                        foreach (EditIntent intent in StretchMap.FromStretch(
                            product, tag.ViewId, tag.BoardId, tag.Face, s, e,
                            startMoved, endMoved, offset.X, offset.Y))
                        {
                            EditTracker.AddEditIntent(db, tag.ProductId, intent);
                        }
                    }
                }
            }

            // The base always stretches the geometry; touched is recorded for any tagged line in a
            // database, whether or not the stretch command is active.
            base.MoveStretchPointsAt(entity, indices, offset);
            if (tag != null) EditTracker.AddTouched(db, tag.ProductId);
        }
    }

    internal sealed class LineTransformOverrule : TransformOverrule
    {
        public override void TransformBy(Entity entity, Matrix3d transform)
        {
            base.TransformBy(entity, transform);
            // Entities outside a database get the base transform and nothing else.
            if (entity.ObjectId.IsNull) return;
            Database db = entity.Database;
            if (entity is Line)
            {
                ProductLink t = BoardConverter.TryRead(entity);
                if (t == null) return;
                CoordinateSystem3d cs = transform.CoordinateSystem3d;
                // True only when the transform's axes match the world axes within default
                // tolerance, meaning there is no rotation, scale or mirror, so the transform is a
                // pure translation.
                bool also0rigin = cs.Xaxis.IsEqualTo(Vector3d.XAxis)
                    && cs.Yaxis.IsEqualTo(Vector3d.YAxis)
                    && cs.Zaxis.IsEqualTo(Vector3d.ZAxis);
                Vector3d t0 = transform.Translation;
                if (EditTracker.IsStretchCommand(db) && also0rigin)
                {
                    double delta = ViewProjection.DeltaAlongFace(t.View, t.Face,
                                                                 t0.X, t0.Y);
                    // A translation with no part along the face, such as one at right angles to
                    // it, gives a delta near zero and queues no intent.
                    if (Math.Abs(delta) > 1e-6)
                    {
                        EditTracker.AddEditIntent(
                            db, t.ProductId,
                            new EditIntent(t.BoardId, t.Face, delta));
                    }
                    EditTracker.AddTouched(db, t.ProductId);
                }
                else if (EditTracker.IsMoveCommand(db) && also0rigin)
                {
                    // The XY translation is stored together with the whole tag, not just its
                    // product id.
                    EditTracker.AddMoved(db, t, t0.X, t0.Y);
                }
                else EditTracker.AddTouched(db, t.ProductId);
                return;
            }

            // Entities that are not lines only need a product id, and that product is marked
            // touched after any transform.
            string productId = BoardConverter.TryReadProductId(entity);
            if (productId != null) EditTracker.AddTouched(db, productId);
        }
    }

    internal sealed class TagGripOverrule : GripOverrule
    {
        public override void GetGripPoints(
            Entity entity,
            GripDataCollection grips,
            double curViewUnitSize,
            int gripSize,
            Vector3d curViewDir,
            GetGripPointsFlags bitFlags)
        {
            // Returning without the base call leaves the grip collection as it was passed in, so
            // tagged entities show no grips.
            if (BoardConverter.TryReadProductId(entity) != null) return;
            base.GetGripPoints(
                entity,
                grips,
                curViewUnitSize,
                gripSize,
                curViewDir,
                bitFlags);
        }

        public override void MoveGripPointsAt(
            Entity entity,
            GripDataCollection grips,
            Vector3d offset,
            MoveGripPointsFlags bitFlags)
        {
            // The entity itself is not moved; its product is only flagged as touched.
            string productId = BoardConverter.TryReadProductId(entity);
            if (productId != null)
            {
                EditTracker.AddTouched(
                    entity.Database, productId);
                return;
            }
            base.MoveGripPointsAt(
                entity,
                grips,
                offset,
                bitFlags);
        }
    }
}
