/*
 * Keeps a cabinet's board material ids per category: Carcass, Door, Back and Drawer. Get and Set
 * switch on MaterialSlot the same way, and any slot not named explicitly falls to Carcass.
 */
namespace Zennevio.Core;

/// <summary>柜体的板材分类数据。</summary>
public sealed class CabinetMaterials
{
    public string? Carcass { get; set; }
    public string? Door { get; set; }
    public string? Back { get; set; }
    public string? Drawer { get; set; }

    /// <summary>取某分类的板材 id(未设置返回 null)。</summary>
    public string? Get(MaterialSlot slot) => slot switch
    {
        MaterialSlot.Door => Door,
        MaterialSlot.Back => Back,
        MaterialSlot.Drawer => Drawer,
        _ => Carcass,
    };

    /// <summary>设某分类的板材 id(空=清除)。</summary>
    public void Set(MaterialSlot slot, string? id)
    {
        // Blank or whitespace ids become null, so clearing a slot and setting it to blank both
        // leave it unset for Get.
        var v = string.IsNullOrWhiteSpace(id) ? null : id;
        switch (slot)
        {
            case MaterialSlot.Door:    Door    = v; break;
            case MaterialSlot.Back:    Back    = v; break;
            case MaterialSlot.Drawer:  Drawer  = v; break;
            // Carcass and any unlisted slot write here, mirroring the default branch of Get.
            default:                   Carcass = v; break;
        }
    }
}
