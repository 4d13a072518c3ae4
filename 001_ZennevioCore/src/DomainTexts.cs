/*
 * Holds message keys for operations on a single cabinet cell. Each constant's value is its own
 * identifier through nameof, so renaming a constant also changes the text it carries, and anything
 * stored or compared under the old text stops matching.
 */
namespace Zennevio.Core;

/// <summary>单格加件的提示文字。</summary>
public static class DomainTexts
{
    /// <summary>
    /// The _Occupied keys cover door, drawer and rod, and all constants are listed alphabetically
    /// rather than grouped by operation.
    /// </summary>
    public const string CellDoor_Occupied = nameof(CellDoor_Occupied);
    public const string CellDrawer_Occupied = nameof(CellDrawer_Occupied);
    /// <summary>
    /// CellGroup_Over20 is a key name only, and no limit of 20 is checked in this class.
    /// </summary>
    public const string CellGroup_Over20 = nameof(CellGroup_Over20);
    public const string CellMls_NoJoint = nameof(CellMls_NoJoint);
    public const string CellMls_NotFound = nameof(CellMls_NotFound);
    public const string CellMls_Removed = nameof(CellMls_Removed);
    /// <summary>
    /// The CellOp_ keys share one prefix and each is a plain word, not a sentence.
    /// </summary>
    public const string CellOp_Added = nameof(CellOp_Added);
    public const string CellOp_DoorAdded = nameof(CellOp_DoorAdded);
    public const string CellOp_DoorLeaves = nameof(CellOp_DoorLeaves);
    public const string CellOp_DoorsWhole = nameof(CellOp_DoorsWhole);
    public const string CellOp_DoorsWhole_Auto = nameof(CellOp_DoorsWhole_Auto);
    public const string CellOp_DoorsWhole_Cleared = nameof(CellOp_DoorsWhole_Cleared);
    public const string CellOp_DoorsWhole_Full = nameof(CellOp_DoorsWhole_Full);
    public const string CellOp_DrawerAdded = nameof(CellOp_DrawerAdded);
    public const string CellOp_DrawerLayers = nameof(CellOp_DrawerLayers);
    public const string CellOp_End_Front = nameof(CellOp_End_Front);
    public const string CellOp_End_Rear = nameof(CellOp_End_Rear);
    /// <summary>
    /// Keys ending in Template are named that way, but their values hold no format placeholders.
    /// </summary>
    public const string CellOp_FrontSepTemplate = nameof(CellOp_FrontSepTemplate);
    public const string CellOp_FullDoorCleared = nameof(CellOp_FullDoorCleared);
    public const string CellOp_FullDoorExited = nameof(CellOp_FullDoorExited);
    public const string CellOp_LightAdded = nameof(CellOp_LightAdded);
    public const string CellOp_LightCountTemplate = nameof(CellOp_LightCountTemplate);
    public const string CellOp_LightGapTemplate = nameof(CellOp_LightGapTemplate);
    /// <summary>
    /// The CellOp_Mls keys come in five forms: add, ends, lower, single and upper.
    /// </summary>
    public const string CellOp_MlsAdd = nameof(CellOp_MlsAdd);
    public const string CellOp_MlsAddEnds = nameof(CellOp_MlsAddEnds);
    public const string CellOp_MlsAddLower = nameof(CellOp_MlsAddLower);
    public const string CellOp_MlsAddSingle = nameof(CellOp_MlsAddSingle);
    public const string CellOp_MlsAddUpper = nameof(CellOp_MlsAddUpper);
    public const string CellOp_QualityAppend = nameof(CellOp_QualityAppend);
    public const string CellOp_RodAdded = nameof(CellOp_RodAdded);
    public const string CellOp_SlotDepthTemplate = nameof(CellOp_SlotDepthTemplate);
    public const string CellRod_Occupied = nameof(CellRod_Occupied);
    /// <summary>
    /// This is the only key here without a Cell prefix.
    /// </summary>
    public const string Product_NotGeneratedProject = nameof(Product_NotGeneratedProject);
}
