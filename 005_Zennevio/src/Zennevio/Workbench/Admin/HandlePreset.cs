/*
 * Holds the door-handle design defaults as plain get/set properties over fields that start from
 * built-in values. HardwareLibrary creates one of these, marked as the default.
 */
using Zennevio.Workbench;

namespace Zennevio.Workbench.Admin;

/// <summary>
/// 门板把手 设计默認值。
/// 把手间距/孔距 + 距门板边 + 距门板顶底。
/// </summary>
public sealed class HandlePreset : IAdminPreset
{
    private string _name = Localization.UiText.HandleFactoryName();
    private bool _isDefault;
    /// <summary>
    /// Built-in handle spacing is 128, with 40 from the door edge and 80 from the top or bottom.
    /// Any double is kept, because no range check is made.
    /// </summary>
    private double _holeSpacing = 128.0;
    private double _edgeDistance = 40.0;
    private double _endDistance = 80.0;

    public string Name
    {
        get => _name;
        set => _name = value;
    }
    public bool IsDefault
    {
        get => _isDefault;
        set => _isDefault = value;
    }
    public double HoleSpacing
    {
        get => _holeSpacing;
        set => _holeSpacing = value;
    }
    public double EdgeDistance
    {
        get => _edgeDistance;
        set => _edgeDistance = value;
    }
    public double EndDistance
    {
        get => _endDistance;
        set => _endDistance = value;
    }
}
