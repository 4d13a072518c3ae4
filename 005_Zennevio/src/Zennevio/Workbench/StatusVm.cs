/*
 * Holds session counters and the auto-recognize flag for the workbench status display. `Update`
 * replaces all the counters at once. `SetAutoRecognize` changes the flag and can optionally
 * forward the change to `AutoRecognizeChanged`.
 */
using System;

namespace Zennevio.Workbench;

/// <summary>Session stats + auto-recognize switch.</summary>
public sealed class StatusVm : Observable
{
    public bool KernelOn { get; private set; } = true;
    public int Products { get; private set; }
    public int Boards { get; private set; }
    public int Holes { get; private set; }
    public double LastUpdateMs { get; private set; }
    public int UndoSteps { get; private set; }
    public int PlainLines { get; private set; }
    public string Snap { get; private set; } = "Auto";
    public bool AutoRecognize { get; private set; } = true;

    public Action<bool>? AutoRecognizeChanged { get; set; }

    public void Update(int products, int boards, int holes, double lastUpdateMs, int undoSteps, int plainLines, bool kernelOn = true)
    {
        Products = products; Boards = boards; Holes = holes; LastUpdateMs = lastUpdateMs;
        UndoSteps = undoSteps; PlainLines = plainLines; KernelOn = kernelOn;
        // A single notification with no property name covers the whole batch of fields set above.
        Raise(null);
    }

    /// <summary>Pass notify=false to update UI without firing the callback (loop avoidance).</summary>
    public void SetAutoRecognize(bool on, bool notify = true)
    {
        // An unchanged value returns before raising or calling back, so repeating the same state
        // does nothing.
        if (AutoRecognize == on) return;
        AutoRecognize = on;
        Raise(nameof(AutoRecognize));
        if (notify) AutoRecognizeChanged?.Invoke(on);
    }
}
