/*
 * Draws a live preview of one product edit as AutoCAD transient lines, keeping a separate line
 * list and throttle timer for each database, keyed by its unmanaged pointer. ApplyEdit loads the
 * tracked product, applies a single edit intent for a board face, and projects every view of the
 * result into 2D segments. If the edit fails, the unedited product is drawn instead. Each call
 * replaces the previous lines. ClearTransients erases and disposes the lines, and Forget also
 * drops the database's entry. When no database can be resolved, all calls share the NoDb state.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Zennevio.Core;
using Zennevio.Geometry2;

namespace App.Capture
{
    internal static class TransientOverlay
    {
        /// <summary>
        /// Guards Docs; each line list is locked separately.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<System.IntPtr, DatabaseState> Docs = new Dictionary<System.IntPtr, DatabaseState>();
        private static readonly DatabaseState NoDb = new DatabaseState();

        private sealed class DatabaseState
        {
            public readonly List<Line> transients = new List<Line>();
            public readonly Stopwatch timer = Stopwatch.StartNew();
            /// <summary>
            /// Starting at -100 lets the first call pass the throttle: 0 - (-100) = 100, which is
            /// at least 16.
            /// </summary>
            public long lastElapsedMs = -100;
        }

        public static void ApplyEdit(ProductLink state, double value, Database db = null)
        {
            Database target = db ?? CurrentDb;
            DatabaseState docState = For(target);
            // Rate-limit to ~60fps so a fast drag can't flood AutoCAD's transient graphics.
            long now = docState.timer.ElapsedMilliseconds;
            if (now - docState.lastElapsedMs < 16) { return; }
            docState.lastElapsedMs = now;

            Product previewBase = EditTracker.GetProduct(state.ProductId, target);
            // The timestamp is already updated, so a missing product still uses up the frame and
            // leaves the old lines on screen.
            if (previewBase == null) { return; }

            EditOutcome outcome = ProductEditor.Apply(
                previewBase,
                new[] { new EditIntent(state.BoardId, state.Face, value) });
            Product preview = outcome.Ok ? outcome.Result : previewBase;
            short color = outcome.Ok ? (short)4 : (short)1; // cyan for accepted, red for rejected

            // Old lines are removed first, so only the latest preview is visible.
            ClearTransients(target);
            TransientManager tm = TransientManager.CurrentTransientManager;
            foreach (ViewPlacement view in preview.Views)
            {
                foreach (EdgeSeg seg in ViewProjection.Project(preview, view))
                {
                    Line l = new Line(
                        new Point3d(seg.A.X, seg.A.Y, 0.0),
                        new Point3d(seg.B.X, seg.B.Y, 0.0));
                    l.ColorIndex = color;
                    tm.AddTransient(l, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                    // Locked because ClearTransients iterates and clears the same list.
                    lock (docState.transients)
                    {
                        docState.transients.Add(l);
                    }
                }
            }
        }

        public static void ClearTransients(Database db = null)
        {
            DatabaseState docState = For(db ?? CurrentDb);
            lock (docState.transients)
            {
                if (docState.transients.Count == 0)
                {
                    return;
                }

                TransientManager tm = TransientManager.CurrentTransientManager;
                foreach (Line l in docState.transients)
                {
                    tm.EraseTransient(l, new IntegerCollection());
                    // The overlay created these lines, so it disposes them once they are erased.
                    l.Dispose();
                }

                docState.transients.Clear();
            }
        }

        public static void Forget(Database db)
        {
            ClearTransients(db);
            System.IntPtr key = Key(db);
            // A zero key maps to the shared NoDb state, which is never stored in Docs.
            if (key == System.IntPtr.Zero)
            {
                return;
            }

            lock (Gate)
            {
                Docs.Remove(key);
            }
        }

        /// <summary>
        /// Creates the state on first use for each database.
        /// </summary>
        private static DatabaseState For(Database db)
        {
            System.IntPtr key = Key(db);
            if (key == System.IntPtr.Zero)
            {
                return NoDb;
            }

            lock (Gate)
            {
                DatabaseState state;
                if (!Docs.TryGetValue(key, out state))
                {
                    Docs[key] = state = new DatabaseState();
                }

                return state;
            }
        }

        /// <summary>
        /// Zero when no database resolves or reading UnmanagedObject throws.
        /// </summary>
        private static System.IntPtr Key(Database db)
        {
            Database target = db ?? CurrentDb;
            if (target == null)
            {
                return System.IntPtr.Zero;
            }

            try
            {
                return target.UnmanagedObject;
            }
            catch
            {
                return System.IntPtr.Zero;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "The active document accessor is unavailable while AutoCAD is closing or no document is open.")]
        private static Database CurrentDb
        {
            // Prefers the active document's database, falls back to the working database, and
            // returns null if either lookup throws.
            get
            {
                try
                {
                    return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument?.Database
                        ?? HostApplicationServices.WorkingDatabase;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
