/*
 * Draws a temporary line preview of a product after a single face edit, kept separately for each
 * drawing database. PreviewEdit throttles calls, applies the edit to the cached product, projects
 * each view into edge segments and registers one transient line per segment. Each state keeps the
 * lines it drew, so ClearPreview can erase and dispose them before a redraw, and ReleaseOverlay
 * clears the lines and then drops the state for a database. Gate only guards the dictionary; the
 * line list and tick of a state are used outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Zennevio.Core;
using Zennevio.Geometry2;

namespace App.Cabinet.Ui;

/// <summary>
/// Transient preview of an edited product. Uses AcGi transients, never
/// Database writes.
/// </summary>
internal static class TransientOverlay
{
    private sealed class OverlayState
    {
        public readonly List<Line> Lines = new();
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -100 lets the first call pass the throttle: at 0 ms, 0 - (-100) = 100, which
        /// is at least 16.
        /// </summary>
        public long LastTick = -100;
    }

    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by the database's unmanaged pointer.
    /// </summary>
    private static readonly Dictionary<nint, OverlayState> States = new();
    /// <summary>
    /// Used whenever no database pointer can be read; it is never stored in States, so it is never
    /// removed.
    /// </summary>
    private static readonly OverlayState DocumentlessState = new();

    private static Database? CurrentDb
    {
        get
        {
            // Any exception from the host while looking up the database gives null.
            try
            {
                return Application.DocumentManager?.MdiActiveDocument?.Database
                       ?? HostApplicationServices.WorkingDatabase;
            }
            catch { return null; }
        }
    }

    private static nint DbKey(Database? db)
    {
        Database? database = db ?? CurrentDb;
        if (database is null) return nint.Zero;
        try { return database.UnmanagedObject; }
        catch { return nint.Zero; }
    }

    private static OverlayState State(Database? db)
    {
        nint key = DbKey(db);
        // A zero key skips the lock and the dictionary entirely.
        if (key == nint.Zero) return DocumentlessState;
        lock (Gate)
        {
            if (!States.TryGetValue(key, out OverlayState? state))
            {
                States[key] = state = new OverlayState();
            }
            return state;
        }
    }

    public static void PreviewEdit(
        ProductReference reference,
        double deltaAlongFace,
        Database? db = null)
    {
        Database? target = db ?? CurrentDb;
        OverlayState transientState = State(target);

        long nowMs = transientState.Clock.ElapsedMilliseconds;
        // Calls less than 16 ms after the last drawn preview return at once; calls at 0 and 10 ms
        // draw only once.
        if (nowMs - transientState.LastTick < 16) { return; }
        transientState.LastTick = nowMs;

        Product? baseline = EditCache.GetProduct(reference.ProductId, target);
        if (baseline is null) { return; }

        EditOutcome outcome = ProductEditor.Apply(baseline, new[]
        {
            new EditIntent(reference.BoardId, reference.Face, deltaAlongFace)
        });
        // A failed edit redraws the unchanged product in a different color index.
        Product displayed = outcome.Ok ? outcome.Result! : baseline;
        int color = outcome.Ok ? 4 : 1;

        // Earlier lines are erased first, so only the latest preview is shown.
        ClearPreview(target);
        TransientManager manager = TransientManager.CurrentTransientManager;
        foreach (ViewPlacement placement in displayed.Views)
        {
            foreach (EdgeSeg segment in ViewProjection.Project(displayed, placement))
            {
                Line transient = new(
                    new Point3d(segment.A.X, segment.A.Y, 0),
                    new Point3d(segment.B.X, segment.B.Y, 0))
                {
                    ColorIndex = color
                };
                manager.AddTransient(
                    transient,
                    TransientDrawingMode.DirectTopmost,
                    128,
                    new IntegerCollection());
                // Kept so ClearPreview can later erase and dispose this line.
                transientState.Lines.Add(transient);
            }
        }
    }

    public static void ClearPreview(Database? db = null)
    {
        OverlayState state = State(db ?? CurrentDb);
        if (state.Lines.Count > 0)
        {
            TransientManager manager = TransientManager.CurrentTransientManager;
            foreach (Line drawable in state.Lines)
            {
                manager.EraseTransient(drawable, new IntegerCollection());
                drawable.Dispose();
            }
            state.Lines.Clear();
        }
    }

    public static void ReleaseOverlay(Database db)
    {
        // Clears before removing the entry, because ClearPreview needs that state to find the
        // lines.
        ClearPreview(db);
        nint key = DbKey(db);
        if (key == nint.Zero) return;
        lock (Gate) { States.Remove(key); }
    }
}
