/*
 * Holds settings for seat-mounted hinges: the layout mode, end and spacing distances, a table
 * mapping door height to hinge count, avoidance options and cup and plate hole sizes. CountFor
 * turns a door height into a count using the table. LayoutName and AvoidName return translated
 * labels for the two enum settings.
 */
namespace Zennevio.Core;

/// <summary>蝶番の個数表の 1 行</summary>
public sealed class HingeRow
{
    /// <summary>この高さまでは以下の個数を使う</summary>
    public double MaxDoorHeight { get; set; }   // mm
    /// <summary>
    /// CountFor raises any count below 2 to 2.
    /// </summary>
    public int Count { get; set; }
}

/// <summary>座付蝶番の配置と穴の指定</summary>
public sealed class HingeSpec
{
    public HingeLayoutMode Layout { get; set; }
    public double BottomDistance { get; set; } = 80;
    public double TopDistance { get; set; } = 80;
    public double Spacing { get; set; } = 640;
    public double MinGapToTop { get; set; } = 300;
    public double TopPairSpacing { get; set; } = 80;
    public double TopPairMinDoorHeight { get; set; } = 1000;
    /// <summary>扉の高さごとの個数表</summary>
    public List<HingeRow> Table { get; set; } = new()
    {
        new HingeRow { MaxDoorHeight = 900, Count = 2 },
        new HingeRow { MaxDoorHeight = 1600, Count = 3 },
        new HingeRow { MaxDoorHeight = 2000, Count = 4 },
        new HingeRow { MaxDoorHeight = 2400, Count = 5 },
        new HingeRow { MaxDoorHeight = 2800, Count = 6 },
    };
    public double ShelfClearance { get; set; } = 30;
    public HingeAvoid Avoid { get; set; }
    public double MinEndDistance { get; set; } = 50;
    public double MinHingeSpacing { get; set; } = 100;
    public double CupDiameter { get; set; } = 35;
    public double CupDepth { get; set; } = 12;
    public double CupEdgeDistance { get; set; } = 5;
    public double CupPilotSpacing { get; set; } = 45;
    public double CupPilotOffset { get; set; } = 9.5;
    public double CupPilotDiameter { get; set; } = 3;
    public double CupPilotDepth { get; set; } = 10;
    public double PlateSetback { get; set; } = 37;
    public double PlatePilotSpacing { get; set; } = 32;
    public double PlatePilotDiameter { get; set; } = 5;
    public double PlatePilotDepth { get; set; } = 12;

    /// <summary>表から個数を引く (最低 2)。表に収まらなければ -1</summary>
    public int CountFor(double doorHeight)
    {
        // Rows are sorted first, so Table may be stored in any order. The first row whose
        // MaxDoorHeight reaches the door height, with a 1e-6 tolerance, wins. With the defaults,
        // 1700 gives 4, 900 gives 2 and 3000 gives -1.
        foreach (var row in Table.OrderBy(r => r.MaxDoorHeight))
            if (doorHeight <= row.MaxDoorHeight + 1e-6) return Math.Max(2, row.Count);
        return -1;
    }

    /// <summary>
    /// Any mode other than Table gets the Spacing label.
    /// </summary>
    public static string LayoutName(HingeLayoutMode m) =>
        m == HingeLayoutMode.Table ? Translation.Get().HingeLayoutTable : Translation.Get().HingeLayoutSpacing;

    /// <summary>
    /// Any value other than Down or Up gets the "none" label.
    /// </summary>
    public static string AvoidName(HingeAvoid a) => a switch
    {
        HingeAvoid.Down => Translation.Get().Down,
        HingeAvoid.Up => Translation.Get().Up,
        _ => Translation.Get().HingeAvoidNone,
    };
}
