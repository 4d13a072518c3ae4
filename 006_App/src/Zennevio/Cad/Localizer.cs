/*
 * Supplies the plug-in's display texts as static properties, plus the keyed lookup L. Each
 * Localizer property returns its own name through nameof, fixed at compile time. L.Get returns its
 * key unchanged, and L.Format uses the key itself as a composite format string. Callers therefore
 * receive these identifiers wherever translated text would appear, and other classes, such as
 * ExtKeys, use some of the values as keys.
 */
namespace Zennevio.Cad;

/// <summary>Named texts of the plug-in. The texts are not in the repository: each member returns its own name.</summary>
internal static class Localizer
{
    /// <summary>
    /// Renaming any property here also changes the text it returns, since the value comes from
    /// nameof rather than from a stored string.
    /// </summary>
    public static string AboutVersionUnknown => nameof(AboutVersionUnknown);
    public static string AccountNotSignedIn => nameof(AccountNotSignedIn);
    public static string AdminAdded => nameof(AdminAdded);
    public static string AdminBackThickness => nameof(AdminBackThickness);
    public static string AdminBuiltin => nameof(AdminBuiltin);
    public static string AdminBuiltinDeleteDenied => nameof(AdminBuiltinDeleteDenied);
    public static string AdminBuiltinEditNoPermission => nameof(AdminBuiltinEditNoPermission);
    public static string AdminCopied => nameof(AdminCopied);
    public static string AdminCopiedTail => nameof(AdminCopiedTail);
    public static string AdminCopySuffix => nameof(AdminCopySuffix);
    public static string AdminDefaultSet => nameof(AdminDefaultSet);
    public static string AdminDefaultSetTail => nameof(AdminDefaultSetTail);
    public static string AdminDeleteFailed => nameof(AdminDeleteFailed);
    public static string AdminDeleted => nameof(AdminDeleted);
    public static string AdminEnterprise => nameof(AdminEnterprise);
    public static string AdminExportFailed => nameof(AdminExportFailed);
    public static string AdminExported => nameof(AdminExported);
    public static string AdminGone => nameof(AdminGone);
    public static string AdminHingeDistance => nameof(AdminHingeDistance);
    public static string AdminHingeDistanceSeparator => nameof(AdminHingeDistanceSeparator);
    public static string AdminHingeRelief => nameof(AdminHingeRelief);
    public static string AdminImportFailed => nameof(AdminImportFailed);
    public static string AdminImported => nameof(AdminImported);
    public static string AdminLimits => nameof(AdminLimits);
    public static string AdminModulePending => nameof(AdminModulePending);
    public static string AdminNewTemplateName => nameof(AdminNewTemplateName);
    public static string AdminNoDocument => nameof(AdminNoDocument);
    public static string AdminNoPreview => nameof(AdminNoPreview);
    public static string AdminOpenFailed => nameof(AdminOpenFailed);
    public static string AdminPlaceCancelled => nameof(AdminPlaceCancelled);
    public static string AdminPlaced => nameof(AdminPlaced);
    public static string AdminPlacedTail => nameof(AdminPlacedTail);
    public static string AdminSaved => nameof(AdminSaved);
    public static string AdminSizeLabels => nameof(AdminSizeLabels);
    public static string AdminSpec => nameof(AdminSpec);
    public static string AdminTemplatePending => nameof(AdminTemplatePending);
    public static string AdminVersionDot => nameof(AdminVersionDot);
    public static string BendFailedOf => nameof(BendFailedOf);
    public static string BendFailedTail => nameof(BendFailedTail);
    public static string BendNoWarnings => nameof(BendNoWarnings);
    public static string BendPassedTail => nameof(BendPassedTail);
    public static string BendWarningsPrefix => nameof(BendWarningsPrefix);
    public static string BendWarningsTail => nameof(BendWarningsTail);
    public static string DrillPitch => nameof(DrillPitch);
    public static string DrillVariant => nameof(DrillVariant);
    public static string ElevationBoundaryApplied => nameof(ElevationBoundaryApplied);
    public static string ElevationBoundaryApplyFailed => nameof(ElevationBoundaryApplyFailed);
    public static string ElevationDeleted => nameof(ElevationDeleted);
    public static string ElevationMoveFailed => nameof(ElevationMoveFailed);
    public static string ElevationNameTail => nameof(ElevationNameTail);
    public static string ElevationNotFound => nameof(ElevationNotFound);
    public static string ElevationPickCancelled => nameof(ElevationPickCancelled);
    public static string ElevationPickTarget => nameof(ElevationPickTarget);
    public static string ElevationRelocated => nameof(ElevationRelocated);
    public static string ElevationRevisionChanged => nameof(ElevationRevisionChanged);
    public static string EnumBackInset => nameof(EnumBackInset);
    public static string EnumBackOverlay => nameof(EnumBackOverlay);
    public static string EnumBackRecessed => nameof(EnumBackRecessed);
    public static string EnumDoorHalf => nameof(EnumDoorHalf);
    public static string EnumDoorInset => nameof(EnumDoorInset);
    public static string EnumDoorOverlay => nameof(EnumDoorOverlay);
    /// <summary>
    /// Returns "LengthFormat", which has no placeholders. Used as a format string, it comes back
    /// unchanged and any arguments are ignored.
    /// </summary>
    public static string LengthFormat => nameof(LengthFormat);
    public static string LicenseNotInitialized => nameof(LicenseNotInitialized);
    public static string LimitFormat => nameof(LimitFormat);
    public static string LocalBadgeAccount => nameof(LocalBadgeAccount);
    public static string MatToeKick => nameof(MatToeKick);
    public static string MatTopTrim => nameof(MatTopTrim);
    public static string ParamGroupMaterial => nameof(ParamGroupMaterial);
    public static string ParamGroupStructure => nameof(ParamGroupStructure);
    /// <summary>
    /// Returns "Product". Inside this class the name refers to the property, so the Zennevio.Core
    /// type of the same name must be reached by its qualified name here.
    /// </summary>
    public static string Product => nameof(Product);
    public static string PropDepth => nameof(PropDepth);
    public static string PropHeight => nameof(PropHeight);
    public static string PropPanelThickness => nameof(PropPanelThickness);
    public static string PropWidth => nameof(PropWidth);
    public static string SettingsLive => nameof(SettingsLive);
    public static string StruBackStyle => nameof(StruBackStyle);
    public static string StruDoorBackGap => nameof(StruDoorBackGap);
    public static string StruOverlay => nameof(StruOverlay);
    public static string SystemModuleNoPermission => nameof(SystemModuleNoPermission);
    public static string SystemModulePublishFailed => nameof(SystemModulePublishFailed);
    public static string SystemModulePublished => nameof(SystemModulePublished);
    public static string SystemModuleReplaced => nameof(SystemModuleReplaced);
    /// <summary>
    /// ExtKeys.TopTrimHeight returns this value, so the top-trim key passed to CabinetSpec.T is the
    /// string "ThickKeyTopTrim". ExtKeys.ToeKickHeight instead takes the constant ThickKeys.Kick.
    /// </summary>
    public static string ThickKeyTopTrim => nameof(ThickKeyTopTrim);
    public static string UpdateAlreadyLatest => nameof(UpdateAlreadyLatest);
    public static string UpdateCannotGet => nameof(UpdateCannotGet);
    public static string UpdateFetchFailed => nameof(UpdateFetchFailed);
    public static string UpdateLatestIsPrefix => nameof(UpdateLatestIsPrefix);
    public static string UpdateNoNew => nameof(UpdateNoNew);
}

/// <summary>Keyed texts: each lookup returns its key; Format formats the key with its arguments.</summary>
internal static class L
{
    /// <summary>
    /// The key is the whole result. CloudSyncService reports a missing licence client with the
    /// message "license.error.initFailed".
    /// </summary>
    public static string Get(string key) => key;

    /// <summary>
    /// The key is the format. L.Format("{0} of {1}", 2, 5) gives "2 of 5". A key without
    /// placeholders comes back unchanged, and a key with unbalanced braces or an index beyond the
    /// arguments makes string.Format throw FormatException.
    /// </summary>
    public static string Format(string key, params object?[] args) => string.Format(key, args);
}
