// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors namespace: only the types and members the plug-in calls.
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod
{
    ByLayer = 192,
    ByAci = 195,
    ByColor = 194,
}

/// <summary>A colour value: an index (with its method) or RGB.</summary>
public sealed class Color : IEquatable<Color>
{
    private Color(ColorMethod method, short index, byte r, byte g, byte b)
    {
        ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b;
    }

    /// <summary>
    /// Internal here, whereas AutoCAD's Color exposes ColorMethod, ColorIndex, Red, Green and Blue
    /// publicly.
    /// </summary>
    internal ColorMethod ColorMethod { get; }
    internal short ColorIndex { get; }
    internal byte Red { get; }
    internal byte Green { get; }
    internal byte Blue { get; }

    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) =>
        new(colorMethod, colorMethod == ColorMethod.ByLayer ? (short)256 : colorIndex, 0, 0, 0);

    public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, 0, red, green, blue);

    public bool Equals(Color? other) => other is not null && ColorMethod == other.ColorMethod && ColorIndex == other.ColorIndex
        && Red == other.Red && Green == other.Green && Blue == other.Blue;
    public override bool Equals(object? obj) => Equals(obj as Color);
    public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);
    public override string ToString() => ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorMethod == ColorMethod.ByLayer ? "BYLAYER" : ColorIndex.ToString();
}
