/*
 * Builds the cabinet parameter window and applies its edits to the cabinet. BuildParamSheet turns
 * a CabinetSpec, and optionally its ElevationPlacement in an elevation group, into a ParamSheet of
 * sections, fields and a geometry preview, built from a single CabinetBuilder.Build result. The
 * window calls back into three closures made in CreateAttachedCabinetParamsWindow. ApplyParam
 * changes one field on a preview copy only. ApplyParams validates a batch of changes, does a
 * dry-run build and then hands the result to the caller's commit callback. ApplyReset clears
 * overrides and commits. All three route each key through TryApplyParam, which handles group,
 * added-board and outer-dimension keys and passes every other key to TryApplyCabinetParam.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Strings;
using Zennevio.Core;
using Zennevio.Workbench;
using Zennevio.Workbench.Params;

namespace App.Capture
{
    /// <summary>柜体参数窗口：左侧分组字段 + 右侧几何预览。填表实时重建预览，提交时回写柜体。</summary>
    internal static class CabinetParamsFactory
    {
        /// <summary>
        /// Every number is parsed and formatted with the invariant culture, so the decimal
        /// separator in field values does not depend on the user's locale.
        /// </summary>
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>单柜体参数窗（无标高组）。</summary>
        public static CabinetParamsWindow CreateCabinetParamsWindow(string cabinetTitle, string cabinetSubtitle, CabinetSpec spec,
            Func<CabinetSpec, (bool ok, string message, CabinetSpec? spec)> onCommit,
            bool setTitle = false, string? initialDoorId = null)
        {
            // 兼容包装：没有组上下文，回调返回的 group 恒为 null。
            return CreateAttachedCabinetParamsWindow(cabinetTitle, cabinetSubtitle, spec, null, (next, _) =>
            {
                // The single-cabinet callback knows nothing about groups, so its three-part result
                // is widened with a null group to fit the group-aware signature.
                var (ok, message, result) = onCommit(next);
                // Because attached is passed as null, the group branches in ApplyParams and
                // ApplyReset never run for windows made here.
                return (ok, message, result, null);
            }, setTitle, initialDoorId);
        }

        /// <summary>带组上下文的柜体参数窗。
        /// onCommitWithGroup：(newSpec, 当前 ElevationGroup?) → (ok, message, spec?, group?)；
        /// 返回新组时按新组重建本柜定位。</summary>
        public static CabinetParamsWindow CreateAttachedCabinetParamsWindow(string cabinetTitle, string cabinetSubtitle, CabinetSpec spec,
            ElevationPlacement? attached,
            Func<CabinetSpec, ElevationGroup?, (bool ok, string message, CabinetSpec? spec, ElevationGroup? group)> onCommitWithGroup,
            bool setTitle = false, string? initialDoorId = null)
        {
            // 给窗口镜像一份（不直接改传进来的实体）
            CabinetSpec workingSpec = spec.Clone();
            // Two copies are kept. working* holds the state the commit callback last accepted.
            // committed* holds what the preview shows, including single-field edits that have not
            // been committed yet. Both start out equal.
            CabinetSpec committedSpec = workingSpec.Clone();
            // CloneForGroup copies the placement, so edits to the group's countertop, wall panel
            // or free boards stay local until the callback accepts them.
            ElevationPlacement? workingAttached = attached?.CloneForGroup();
            // Null when there is no group; every later use goes through ?. so a window without a
            // group takes the same code path.
            ElevationPlacement? committedAttached = workingAttached?.CloneForGroup();

            // The first sheet is built from the working copy, so it reflects the cabinet exactly
            // as it was passed in.
            ParamSheet sheet = BuildParamSheet(workingSpec, cabinetTitle, cabinetSubtitle, workingAttached);

            // Live-preview path for one field: it changes only the committed* copy and returns a
            // new preview, with a null sheet so the form keeps its layout. It never calls
            // onCommitWithGroup.
            ParamApplyResult ApplyParam(string key, string value)
            {
                // This key copies the working state back into the committed copy, discarding all
                // single-field preview edits made since the last commit or reset.
                if (key == StringTable.StringAt1570())
                {
                    // It clones from workingSpec rather than assigning it, so later preview edits
                    // cannot change the working copy.
                    committedSpec = workingSpec.Clone();
                    committedAttached = workingAttached?.CloneForGroup();
                    // The preview is rebuilt from the restored state so the drawing matches the
                    // last accepted cabinet again.
                    return ParamApplyResult.Success(StringTable.StringAt5(), null, BuildPreview(committedSpec, null, committedAttached));
                }

                // Edits build on top of the previous preview state rather than the working state,
                // so a series of single-field changes adds up. Example: width 600→700 and then
                // depth 560→580 gives a preview with both changes.
                CabinetSpec next = committedSpec.Clone();
                ElevationPlacement? nextAttached = committedAttached?.CloneForGroup();
                // On failure, next and nextAttached are thrown away and the committed copy keeps
                // its earlier value, so a bad entry never leaves a partly changed preview.
                if (!TryApplyParam(next, nextAttached, key, value, out string message))
                {
                    // A null error map means the message is not tied to a particular field.
                    return ParamApplyResult.Fail(message, null);
                }

                // The preview copy is replaced only after the field has been applied successfully.
                committedSpec = next;
                committedAttached = nextAttached;
                // The success message here is the same fixed table string that TryApplyParam
                // starts its message with.
                return ParamApplyResult.Success(StringTable.StringAt5(), null, BuildPreview(committedSpec, null, committedAttached));
            }

            // Commit path: it applies a batch of field changes to a fresh copy of the working
            // state, so any unsaved single-field preview edits are replaced by the batch.
            ParamApplyResult ApplyParams(IReadOnlyDictionary<string, string> changes)
            {
                // Starting from workingSpec means the batch is taken as the full set of changes
                // made since the last commit.
                CabinetSpec next = workingSpec.Clone();
                ElevationPlacement? nextAttached = workingAttached?.CloneForGroup();
                // Errors are collected per key, and the loop does not stop at the first failure,
                // so the window can mark every bad field in one pass.
                Dictionary<string, string> errors = new Dictionary<string, string>();
                // ParamOrder sorts the keys before they are applied. Group and added-board keys go
                // first, style keys before the sub-fields of the panel or filler they create, and
                // outer width/depth/height last, so their group extras are computed after the
                // group has changed. OrderBy is stable, so keys of equal rank keep the
                // dictionary's order.
                foreach (KeyValuePair<string, string> item in changes.OrderBy(pair => ParamOrder(pair.Key)))
                {
                    // Unpacks the key and value of the pair.
                    TupleHelpers.DeconstructPair(item, out string key, out string value);
                    if (!TryApplyParam(next, nextAttached, key, value, out string message))
                    {
                        // A key that appears twice in one batch is not possible with a dictionary,
                        // so each key holds at most one message.
                        errors[key] = message;
                    }
                }
                if (errors.Count > 0)
                {
                    // The summary message shows only the first collected error after a fixed
                    // prefix. The full map goes back with it for marking each field.
                    return ParamApplyResult.Fail(StringTable.StringAt1571() + errors.Values.First(), errors);
                }

                // 先整组校验，再改写窗口当前镜像和外部回调源。
                // 这样任一字段失败都不会留下半套尺寸/位置修改。
                CabinetBuild dryRun = CabinetBuilder.Build(next);
                // The dry run builds the whole cabinet from the edited copy, so a set of values
                // that each pass their own checks but cannot be built together, such as boards
                // that no longer fit, is rejected before the callback runs.
                if (!dryRun.Ok)
                {
                    // All build errors are joined into one message. No field map is given because
                    // these errors belong to the cabinet as a whole.
                    return ParamApplyResult.Fail(string.Join(StringTable.StringAt679(), dryRun.Errors), null);
                }
                // The callback gets the edited spec and the edited group, or null when there is no
                // group. It may reject the change, or return its own normalised spec and group.
                var (ok, resultMessage, resultSpec, resultGroup) = onCommitWithGroup(next, nextAttached?.Group);
                if (!ok)
                {
                    return ParamApplyResult.Fail(resultMessage, null);
                }

                // A spec returned by the callback wins over the local edit. It is cloned so the
                // window does not share an object with the caller.
                workingSpec = (resultSpec ?? next).Clone();
                // When the callback returns a group, the placement is rebuilt around a clone of
                // it. The member is looked up by ProductId and falls back to the old member when
                // it is not found. The outer X and Z of the old placement are kept.
                if (resultGroup != null && workingAttached != null)
                {
                    workingAttached = new ElevationPlacement(resultGroup.Clone(),
                        resultGroup.Find(workingAttached.Member.ProductId) ?? workingAttached.Member,
                        workingAttached.MemberOuterX, workingAttached.MemberZ);
                }
                else if (nextAttached != null)
                {
                    // Without a returned group, the locally edited group copy becomes the working
                    // one, so countertop or free-board edits are kept.
                    workingAttached = nextAttached.CloneForGroup();
                }
                // After a commit the preview copy is reset to match the working state, so the next
                // single-field edit starts from what was just saved.
                committedSpec = workingSpec.Clone();
                committedAttached = workingAttached?.CloneForGroup();
                // Unlike ApplyParam, a commit returns a freshly built sheet as well. Sections can
                // appear or vanish with the new values, for example door cover or elevation
                // blocks, and shelf rows change with the shelf count.
                return ParamApplyResult.Success(resultMessage,
                    BuildParamSheet(workingSpec, cabinetTitle, cabinetSubtitle, workingAttached),
                    BuildPreview(workingSpec, null, workingAttached));
            }

            // Reset path: it clears overrides on a copy of the working state and commits straight
            // away. No dry-run build is done here.
            ParamApplyResult ApplyReset(string key)
            {
                CabinetSpec next = workingSpec.Clone();
                // Whole-cabinet reset: nullable values go back to null so that the Effective*
                // values and the door count rule apply again, and the per-item override
                // collections are emptied. Other settings such as width or thickness stay as they
                // are.
                if (key == StringTable.StringAt559())
                {
                    // 整柜恢复默认：清掉所有手动覆盖
                    next.KickHeight = null;
                    next.KickSetback = null;
                    next.DoorCount = null;
                    next.DoorSplit = null;
                    next.ShelfZ.Clear();
                    next.HingeZ.Clear();
                    next.Tweaks.Clear();
                    next.ThicknessOverride.Clear();
                }
                else if (key == StringTable.StringAt207())
                {
                    next.KickHeight = null;
                }
                else if (key == StringTable.StringAt209())
                {
                    next.KickSetback = null;
                }
                else if (key == StringTable.StringAt159())
                {
                    next.DoorCount = null;
                }
                else if (key.StartsWith(StringTable.StringAt372(), StringComparison.Ordinal))
                {
                    // The field key itself is the dictionary key in ThicknessOverride, so removing
                    // it makes spec.T fall back to the inherited thickness.
                    next.ThicknessOverride.Remove(key);
                }
                else if (key.StartsWith(StringTable.StringAt248(), StringComparison.Ordinal) && key.EndsWith(StringTable.StringAt304(), StringComparison.Ordinal))
                {
                    // Shelf position keys have the form prefix.index.suffix. The middle part is
                    // the shelf index as text, the same key ShelfZ is indexed by. Example: a key
                    // with the middle part "2" removes ShelfZ["2"], so shelf 3 goes back to its
                    // computed height.
                    string index = key.Split('.')[1];
                    next.ShelfZ.Remove(index);
                }

                // A key that matches none of the branches above still reaches the callback with an
                // unchanged copy, so it behaves like a plain re-commit.
                var (ok, message, resultSpec, resultGroup) = onCommitWithGroup(next, workingAttached?.Group);
                if (!ok)
                {
                    return ParamApplyResult.Fail(message, null);
                }

                // Same handling of the callback result as in ApplyParams. When no group is
                // returned, workingAttached is left as it was, because resetting never changes the
                // group.
                workingSpec = (resultSpec ?? next).Clone();
                if (resultGroup != null && workingAttached != null)
                {
                    workingAttached = new ElevationPlacement(resultGroup.Clone(),
                        resultGroup.Find(workingAttached.Member.ProductId) ?? workingAttached.Member,
                        workingAttached.MemberOuterX, workingAttached.MemberZ);
                }
                // Both copies are brought back in step, so any pending preview edits are dropped
                // by a reset.
                committedSpec = workingSpec.Clone();
                committedAttached = workingAttached?.CloneForGroup();
                // The sheet is rebuilt so reset fields show their inherited values and their
                // Inherited state again.
                return ParamApplyResult.Success(message,
                    BuildParamSheet(workingSpec, cabinetTitle, cabinetSubtitle, workingAttached),
                    BuildPreview(workingSpec, null, workingAttached));
            }

            // The window gets the first sheet and the three closures. The closures share the
            // working* and committed* variables captured above for as long as the window lives.
            CabinetParamsWindow window = new CabinetParamsWindow(sheet, ApplyParam, ApplyParams, ApplyReset, null);
            if (setTitle)
            {
                // The title is a fixed prefix followed by the cabinet title. It is set only when
                // the caller asks for it.
                window.Title = StringTable.StringAt128() + cabinetTitle;
            }
            // An empty or null door id leaves the window on its default selection.
            if (!string.IsNullOrEmpty(initialDoorId))
            {
                // 选中门板时直接落到门板参数组里对应的格门。
                ParamSection? doorSection = sheet.Sections.FirstOrDefault(s => s.Kind == ParamSectionKind.DoorCovers);
                // The door cover section exists only when the cabinet has cell doors, so it may be
                // missing.
                if (doorSection != null)
                {
                    // The index in DoorCovers follows the order of spec.CellDoors, because
                    // BuildDoorCoverSection adds one cover per cell door in that order.
                    int index = doorSection.DoorCovers.FindIndex(d => d.Id == initialDoorId);
                    if (index >= 0)
                    {
                        // An id not found in the list gives -1 and is silently skipped.
                        window.View.SelectDoorCover(index);
                    }
                }
            }
            return window;
        }

        /// <summary>
        /// Sort rank for batch keys; lower ranks are applied first. Example: a batch holding a
        /// filler style key (rank 2), one of its width fields (rank 3) and an outer width key (rank
        /// 4) is applied in that order.
        /// </summary>
        static int ParamOrder(string key)
        {
            // Group-level keys and added-board keys come first, since the outer-dimension
            // conversion reads the group extent.
            if (key.StartsWith(StringTable.StringAt129(), StringComparison.Ordinal) || key.StartsWith(StringTable.StringAt130(), StringComparison.Ordinal))
            {
                return 0;
            }
            // The filler top/bottom cover mode goes before per-side filler edits.
            if (key == StringTable.StringAt131())
            {
                return 1;
            }
            // Filler/end-panel style keys go before their sub-fields, because choosing a style is
            // what creates or removes the EndPanel or FillerSpec those fields edit.
            if (key.StartsWith(StringTable.StringAt132(), StringComparison.Ordinal) && key.EndsWith(StringTable.StringAt133(), StringComparison.Ordinal))
            {
                return 2;
            }
            // Outer width, depth and height go last. With a group they are converted using extras
            // taken from the spec and group as edited so far.
            if (key == StringTable.StringAt134() || key == StringTable.StringAt135() || key == StringTable.StringAt136())
            {
                return 4;
            }
            // Every other key shares rank 3 and keeps its original relative order.
            return 3;
        }

        /// <summary>按柜体规格拼出参数单（各参数组 + 预览）。</summary>
        public static ParamSheet BuildParamSheet(CabinetSpec spec, string title, string subtitle, ElevationPlacement? attached = null)
        {
            // Built once here and passed to the shelf section, the door cover section and the
            // preview, so each sheet costs a single CabinetBuilder.Build.
            CabinetBuild build = CabinetBuilder.Build(spec);
            // The seven fixed sections always appear, in this order. The optional sections are
            // appended after them.
            List<ParamSection> sections = new List<ParamSection>
            {
                BuildGeometrySection(spec, attached),
                BuildBoardsSection(spec),
                BuildBackSection(spec),
                BuildKickDoorSection(spec),
                BuildFillerSection(spec),
                BuildShelfSection(spec, build),
                BuildLimitsSection(spec)
            };
            // 标高组/加板、格门板两组仅在对应内容存在时插入。
            if (attached != null || spec.Added.Count > 0)
            {
                // The elevation section holds both group attachments and added boards, so it
                // appears when either of them exists.
                sections.Add(BuildElevationSection(spec, attached));
            }
            if (spec.CellDoors.Count > 0)
            {
                // The door cover section needs the build to measure each cell from its door
                // panels.
                sections.Add(BuildDoorCoverSection(spec, build));
            }

            // The preview is drawn from the same build as the sections, so shelf heights shown in
            // fields and drawing agree.
            return new ParamSheet
            {
                Title = title,
                Subtitle = subtitle,
                Preview = BuildPreview(spec, build, attached),
                Sections = sections
            };
        }

        /// <summary>
        /// Outer dimensions section. With a group, the width/depth/height fields show and take the
        /// outer size, meaning the cabinet plus the group's extras. Without one, the extras are
        /// zero and outer equals the cabinet's own size.
        /// </summary>
        static ParamSection BuildGeometrySection(CabinetSpec spec, ElevationPlacement? attached = null)
        {
            // 带组上下文时按组计算外包尺寸，否则外包即本柜尺寸
            ElevationEngine.OuterExtent extent = attached?.ComputeExtent(spec)
                ?? new ElevationEngine.OuterExtent(spec.Width, spec.Depth, spec.Height, 0, 0, 0);
            // Field ranges shift by the extras as well. Example: width 600, ExtraW 20, limits
            // 300–1200 gives a shown value of 620 with a range of 320–1220. A different label is
            // used once an extra exceeds 1e-6.
            ParamSection geometry = new ParamSection
            {
                Key = StringTable.StringAt137(),
                Title = StringTable.StringAt138(),
                Wide = true,
                Columns = 2,
                Fields =
                {
                    NumberField(StringTable.StringAt134(), extent.ExtraW > 1e-6 ? StringTable.StringAt139() : StringTable.StringAt28(), extent.TotalW,
                        spec.Limits.MinWidth + extent.ExtraW, spec.Limits.MaxWidth + extent.ExtraW, StringTable.StringAt134(),
                        FormatDimensionRange(StringTable.StringAt33(), spec.Width, extent.ExtraW, spec.Limits.MinWidth, spec.Limits.MaxWidth, StringTable.StringAt5()), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt135(), extent.ExtraD > 1e-6 ? StringTable.StringAt141() : StringTable.StringAt30(), extent.TotalD,
                        spec.Limits.MinDepth + extent.ExtraD, spec.Limits.MaxDepth + extent.ExtraD, StringTable.StringAt135(),
                        FormatDimensionRange(StringTable.StringAt33(), spec.Depth, extent.ExtraD, spec.Limits.MinDepth, spec.Limits.MaxDepth, StringTable.StringAt142()), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt136(), extent.ExtraH > 1e-6 ? StringTable.StringAt143() : StringTable.StringAt31(), extent.TotalH,
                        spec.Limits.MinHeight + extent.ExtraH, spec.Limits.MaxHeight + extent.ExtraH, StringTable.StringAt136(),
                        FormatDimensionRange(StringTable.StringAt33(), spec.Height, extent.ExtraH, spec.Limits.MinHeight, spec.Limits.MaxHeight, StringTable.StringAt5()), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt144(), StringTable.StringAt145(), spec.WallGap, 0, 500, StringTable.StringAt144(), StringTable.StringAt146(), StringTable.StringAt140()),
                    new ParamField
                    {
                        Key = StringTable.StringAt147(), Label = StringTable.StringAt148(), Kind = ParamFieldKind.Segmented, PreviewKey = StringTable.StringAt149(),
                        Value = spec.Wall.ToString(),
                        Options = new[] { StringTable.StringAt150(), StringTable.StringAt151(), StringTable.StringAt152(), StringTable.StringAt153(), StringTable.StringAt154() },
                        State = ParamState.Normal
                    },
                    NumberField(StringTable.StringAt155(), StringTable.StringAt156(), spec.ShelfCount, 0, 20, StringTable.StringAt157(), StringTable.StringAt5(), StringTable.StringAt158()),
                    new ParamField
                    {
                        Key = StringTable.StringAt159(), Label = StringTable.StringAt160(), Kind = ParamFieldKind.Segmented,
                        Value = DoorCountText(spec.DoorCount),
                        Options = new[] { StringTable.StringAt161(), StringTable.StringAt162(), StringTable.StringAt163(), StringTable.StringAt164() },
                        State = spec.DoorCount.HasValue ? ParamState.Explicit : ParamState.Inherited,
                        PreviewKey = StringTable.StringAt165(),
                        Note = !spec.DoorCount.HasValue
                            ? string.Format(StringTable.StringAt166(), spec.EffectiveDoorCount, spec.MaxSingleDoorWidth)
                            : StringTable.StringAt5()
                    }
                }
            };
            return geometry;
        }

        static ParamSection BuildBoardsSection(CabinetSpec spec)
        {
            // Local helper for one per-part thickness field. Its value is spec.T(key), the
            // effective thickness for that part.
            ParamField ThicknessField(string key, string label)
            {
                // The field is Explicit only when ThicknessOverride holds this exact key.
                // Otherwise it is Inherited, and ApplyReset with this key removes the override.
                bool overridden = spec.ThicknessOverride.ContainsKey(key);
                return new ParamField
                {
                    Key = key,
                    Label = label,
                    Value = FormatNumber(spec.T(key)),
                    Unit = StringTable.StringAt140(),
                    Min = 1,
                    Max = 80,
                    PreviewKey = key,
                    State = overridden ? ParamState.Explicit : ParamState.Inherited
                };
            }

            // Three columns: the first three fields set the overall, door and back thicknesses,
            // and the rest are per-part overrides that inherit from them.
            ParamSection boards = new ParamSection
            {
                Key = StringTable.StringAt167(), Title = StringTable.StringAt32(), Note = StringTable.StringAt168(), Wide = true, Columns = 3,
                Fields =
                {
                    NumberField(StringTable.StringAt169(), StringTable.StringAt170(), spec.Thickness, 5, 60, StringTable.StringAt169(), StringTable.StringAt5(), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt171(), StringTable.StringAt172(), spec.DoorThickness, 5, 60, StringTable.StringAt165(), StringTable.StringAt5(), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt173(), StringTable.StringAt174(), spec.BackThickness, 3, 40, StringTable.StringAt175(), StringTable.StringAt5(), StringTable.StringAt140()),
                    ThicknessField(StringTable.StringAt176(), StringTable.StringAt177()),
                    ThicknessField(StringTable.StringAt178(), StringTable.StringAt179()),
                    ThicknessField(StringTable.StringAt180(), StringTable.StringAt181()),
                    ThicknessField(StringTable.StringAt182(), StringTable.StringAt183()),
                    ThicknessField(StringTable.StringAt39(), StringTable.StringAt184()),
                    ThicknessField(StringTable.StringAt185(), StringTable.StringAt186()),
                    ThicknessField(StringTable.StringAt37(), StringTable.StringAt187()),
                    ThicknessField(StringTable.StringAt188(), StringTable.StringAt189()),
                    ThicknessField(StringTable.StringAt190(), StringTable.StringAt191())
                }
            };
            return boards;
        }

        static ParamSection BuildBackSection(CabinetSpec spec)
        {
            // Back panel section: top/bottom-covers-sides toggles, back style, inset and groove.
            ParamSection back = new ParamSection
            {
                Key = StringTable.StringAt192(), Title = StringTable.StringAt193(), Columns = 1,
                Fields =
                {
                    ToggleField(StringTable.StringAt194(), StringTable.StringAt195(), spec.TopCoversSides, StringTable.StringAt196()),
                    ToggleField(StringTable.StringAt197(), StringTable.StringAt198(), spec.BottomCoversSides, StringTable.StringAt199()),
                    new ParamField
                    {
                        Key = StringTable.StringAt200(), Label = StringTable.StringAt41(), Kind = ParamFieldKind.Segmented, PreviewKey = StringTable.StringAt175(),
                        Value = BackStyleText(spec.BackStyle),
                        Options = new[] { StringTable.StringAt64(), StringTable.StringAt62(), StringTable.StringAt63() },
                        State = ParamState.Normal
                    },
                    new ParamField
                    {
                        Key = StringTable.StringAt201(), Label = StringTable.StringAt202(),
                        Value = FormatNumber(spec.BackInset), Unit = StringTable.StringAt140(), Min = 0, Max = 200,
                        PreviewKey = StringTable.StringAt175(),
                        ShowIfKey = StringTable.StringAt200(), ShowIfValues = new[] { StringTable.StringAt64() },
                        State = ParamState.Normal
                    },
                    NumberField(StringTable.StringAt203(), StringTable.StringAt204(), spec.BackGroove, 0, 20, StringTable.StringAt175(), StringTable.StringAt5(), StringTable.StringAt140())
                }
            };
            return back;
        }

        /// <summary>
        /// Kick and door section. The kick height and setback fields show the Effective* values,
        /// with Explicit or Inherited state depending on whether an override is stored.
        /// </summary>
        static ParamSection BuildKickDoorSection(CabinetSpec spec)
        {
            ParamSection kickDoor = new ParamSection
            {
                Key = StringTable.StringAt205(), Title = StringTable.StringAt206(), Columns = 1,
                Fields =
                {
                    new ParamField
                    {
                        // Shows EffectiveKickHeight even when no override exists, so the user sees
                        // the value in use, and the Inherited state marks it as not set by hand.
                        Key = StringTable.StringAt207(), Label = StringTable.StringAt208(),
                        Value = FormatNumber(spec.EffectiveKickHeight), Unit = StringTable.StringAt140(), Min = 0, Max = 400,
                        PreviewKey = StringTable.StringAt207(),
                        State = spec.KickHeight.HasValue ? ParamState.Explicit : ParamState.Inherited
                    },
                    new ParamField
                    {
                        Key = StringTable.StringAt209(), Label = StringTable.StringAt210(),
                        Value = FormatNumber(spec.EffectiveKickSetback), Unit = StringTable.StringAt140(), Min = 0, Max = 300,
                        PreviewKey = StringTable.StringAt207(),
                        State = spec.KickSetback.HasValue ? ParamState.Explicit : ParamState.Inherited
                    },
                    ToggleField(StringTable.StringAt211(), StringTable.StringAt212(), spec.RearKick, StringTable.StringAt207()),
                    NumberField(StringTable.StringAt213(), StringTable.StringAt214(), spec.RearKickInset, 0, 200, StringTable.StringAt207(), StringTable.StringAt5(), StringTable.StringAt140()),
                    ToggleField(StringTable.StringAt215(), StringTable.StringAt216(), spec.ContinuousKick, StringTable.StringAt207()),
                    NumberField(StringTable.StringAt217(), StringTable.StringAt218(), spec.KickStretcherMaxSpan, 0, 3000, StringTable.StringAt207(), StringTable.StringAt219(), StringTable.StringAt140()),
                    new ParamField
                    {
                        Key = StringTable.StringAt220(), Label = StringTable.StringAt221(), Kind = ParamFieldKind.Segmented, PreviewKey = StringTable.StringAt165(),
                        Value = OverlayText(spec.Overlay),
                        Options = new[] { StringTable.StringAt61(), StringTable.StringAt59(), StringTable.StringAt60() },
                        State = ParamState.Normal
                    },
                    NumberField(StringTable.StringAt222(), StringTable.StringAt223(), spec.DoorGap, 0, 20, StringTable.StringAt165(), StringTable.StringAt5(), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt224(), StringTable.StringAt225(), spec.DoorBackGap, 0, 20, StringTable.StringAt165(), StringTable.StringAt5(), StringTable.StringAt140()),
                    new ParamField
                    {
                        Key = StringTable.StringAt226(), Label = StringTable.StringAt227(), Kind = ParamFieldKind.Segmented, PreviewKey = StringTable.StringAt165(),
                        Value = spec.SingleDoorHinge == HingeSide.Left ? StringTable.StringAt229() : StringTable.StringAt228(),
                        Options = new[] { StringTable.StringAt229(), StringTable.StringAt228() },
                        State = ParamState.Normal
                    },
                    ToggleField(StringTable.StringAt230(), StringTable.StringAt231(), spec.Handle.Enabled, StringTable.StringAt165())
                }
            };
            return kickDoor;
        }

        /// <summary>
        /// Filler/end-panel section, one block per side: left, right, top, bottom. Each block has a
        /// style selector and fields that show only for the matching style.
        /// </summary>
        static ParamSection BuildFillerSection(CabinetSpec spec)
        {
            // Builds one side's block. isEnd is true only for left/right, which can use an
            // EndPanel as well as a filler. ep is the side's last end panel and filler is the
            // side's FillerSpec; either may be null.
            ParamBlock FillerBlock(string side, string title, bool isEnd, EndPanel? ep, FillerSpec? filler)
            {
                // The style key is the block key plus a suffix. Its value is what the ShowIfKey of
                // every sub-field below refers to.
                string styleKey = StringTable.StringAt132() + side + StringTable.StringAt133();
                string blockKey = StringTable.StringAt132() + side;
                // For ends, an existing end panel decides the shown style before the filler does.
                // See EndStyleText.
                string style = isEnd ? EndStyleText(ep, filler) : FillerStyleText(filler?.Style ?? FillerStyle.None);
                // Left/right offer five styles, the three filler styles plus the two end-panel
                // styles. Top/bottom offer only the three filler styles.
                string[] options = isEnd
                    ? new[] { StringTable.StringAt150(), StringTable.StringAt374(), StringTable.StringAt375(), StringTable.StringAt376(), StringTable.StringAt377() }
                    : new[] { StringTable.StringAt150(), StringTable.StringAt376(), StringTable.StringAt377() };
                List<ParamField> fields = new List<ParamField>
                {
                    new ParamField
                    {
                        Key = styleKey, Label = StringTable.StringAt399(), Kind = ParamFieldKind.Segmented, PreviewKey = blockKey,
                        Value = style, Options = options, State = ParamState.Normal, Dropdown = isEnd
                    }
                };
                // End-panel fields are only built for left and right blocks.
                if (isEnd)
                {
                    // endStyles shows a field for both end-panel styles; plainEnd and haitangEnd
                    // restrict it to one of them.
                    string[] endStyles = { StringTable.StringAt374(), StringTable.StringAt375() };
                    string[] plainEnd = { StringTable.StringAt374() };
                    string[] haitangEnd = { StringTable.StringAt375() };
                    // When the side has no end panel yet, the fields show the values a new panel
                    // would start from: the cabinet thickness, a gap of 1, and so on. These match
                    // what the fields then edit once a panel is created.
                    fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt400(), StringTable.StringAt32(),
                        ep?.Thickness ?? spec.Thickness, 5, 60, blockKey, endStyles, styleKey, StringTable.StringAt5()));
                    fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt401(), StringTable.StringAt402(),
                        ep?.CabinetGap ?? 1, 0, 30, blockKey, endStyles, styleKey, StringTable.StringAt403()));
                    fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt404(), StringTable.StringAt405(),
                        ep?.FrontReveal ?? 0, -20, 50, blockKey, plainEnd, styleKey, StringTable.StringAt406()));
                    fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt407(), StringTable.StringAt408(),
                        ep?.HaitangReveal ?? 5, 1, 30, blockKey, haitangEnd, styleKey, StringTable.StringAt409()));
                    fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt410(), StringTable.StringAt411(),
                        ep?.HaitangFlat ?? 4, 0, 20, blockKey, haitangEnd, styleKey, StringTable.StringAt412()));
                    fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt413(), StringTable.StringAt414(),
                        ep?.BackExtra ?? 0, -200, 300, blockKey, endStyles, styleKey, StringTable.StringAt415()));
                    // The rear filler toggle reads false when there is no panel, since
                    // ep?.RearFiller == true is false for null.
                    fields.Add(new ParamField
                    {
                        Key = StringTable.StringAt132() + side + StringTable.StringAt416(), Label = StringTable.StringAt417(), Kind = ParamFieldKind.Toggle,
                        Value = ep?.RearFiller == true ? StringTable.StringAt394() : StringTable.StringAt393(),
                        PreviewKey = blockKey, ShowIfKey = styleKey, ShowIfValues = endStyles,
                        State = ParamState.Normal, Hint = StringTable.StringAt418()
                    });
                }

                // Filler fields are added for every side. Their ShowIf values hide them unless the
                // style selector is on the matching filler style.
                string[] flatStyle = { StringTable.StringAt376() };
                string[] haitangStyle = { StringTable.StringAt377() };
                // Width defaults differ per style: 9 for flat, 60 for Haitang. A stored width is
                // shown only under the style it belongs to, so switching styles in the form does
                // not carry a flat width over to Haitang.
                double flatWidth = filler != null && filler.Style == FillerStyle.Flat ? filler.Width : 9;
                // Example: a Flat filler 12 wide shows 12 in the flat width field and the default
                // 60 in the Haitang width field.
                double haitangWidth = filler != null && filler.Style == FillerStyle.Haitang ? filler.Width : 60;
                fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt297(), StringTable.StringAt419(),
                    flatWidth, 2, 300, blockKey, flatStyle, styleKey, StringTable.StringAt5()));
                // The flat and Haitang depth fields both read the same filler.Depth, default 80,
                // but have different minimums: 10 and 20.
                fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt298(), StringTable.StringAt420(),
                    filler?.Depth ?? 80, 10, 300, blockKey, flatStyle, styleKey, StringTable.StringAt5()));
                fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt421(), StringTable.StringAt419(),
                    haitangWidth, 20, 300, blockKey, haitangStyle, styleKey, StringTable.StringAt5()));
                fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt422(), StringTable.StringAt420(),
                    filler?.Depth ?? 80, 20, 300, blockKey, haitangStyle, styleKey, StringTable.StringAt5()));
                // Filler thickness is offered only for the Haitang style and falls back to the
                // cabinet thickness.
                fields.Add(CreateFieldWithOptions(StringTable.StringAt132() + side + StringTable.StringAt423(), StringTable.StringAt424(),
                    filler?.Thickness ?? spec.Thickness, 5, 40, blockKey, haitangStyle, styleKey, StringTable.StringAt425()));

                // EmptyNote gives end blocks and top/bottom blocks different notes.
                return new ParamBlock
                {
                    Key = blockKey,
                    Title = title,
                    PreviewKey = blockKey,
                    EmptyNote = isEnd ? StringTable.StringAt427() : StringTable.StringAt426(),
                    Fields = fields
                };
            }

            // One section-level field, the filler top/bottom cover mode, sits above the four side
            // blocks.
            ParamSection fillers = new ParamSection
            {
                Key = StringTable.StringAt232(), Title = StringTable.StringAt233(), Note = StringTable.StringAt234(), Wide = true, Columns = 1,
                Kind = ParamSectionKind.HierarchicalGroups,
                Fields =
                {
                    new ParamField
                    {
                        // The stored bool is shown as one of two option strings.
                        // TryApplyCabinetParam stores true only when the value equals the second
                        // option.
                        Key = StringTable.StringAt131(), Label = StringTable.StringAt235(), Kind = ParamFieldKind.Segmented,
                        Value = spec.FillerTopBottomCoversSides ? StringTable.StringAt237() : StringTable.StringAt236(),
                        Options = new[] { StringTable.StringAt236(), StringTable.StringAt237() },
                        PreviewKey = StringTable.StringAt238(),
                        State = ParamState.Normal,
                        Note = spec.FillerTopBottomCoversSides ? StringTable.StringAt240() : StringTable.StringAt239()
                    }
                }
            };
            // LastOrDefault is used because EndPanels may hold several panels per side. The last
            // one is the one edited, matching GetOrCreateEndPanel and the end-field branch of
            // TryApplyCabinetParam.
            fillers.Blocks.Add(FillerBlock(StringTable.StringAt241(), StringTable.StringAt242(), true, spec.EndPanels.LastOrDefault(p => p.Left), spec.LeftFiller));
            fillers.Blocks.Add(FillerBlock(StringTable.StringAt243(), StringTable.StringAt244(), true, spec.EndPanels.LastOrDefault(p => !p.Left), spec.RightFiller));
            // Top and bottom never get an end panel, so null is passed with isEnd false.
            fillers.Blocks.Add(FillerBlock(StringTable.StringAt169(), StringTable.StringAt245(), false, null, spec.TopFiller));
            fillers.Blocks.Add(FillerBlock(StringTable.StringAt246(), StringTable.StringAt247(), false, null, spec.BottomFiller));
            return fillers;
        }

        /// <summary>
        /// One block per shelf, for indexes 0 to ShelfCount-1, each with a single height field.
        /// </summary>
        static ParamSection BuildShelfSection(CabinetSpec spec, CabinetBuild build)
        {
            List<ParamBlock> blocks = new List<ParamBlock>();
            for (int i = 0; i < spec.ShelfCount; i++)
            {
                // The built shelf board, found by CabinetIds.Shelf(i), gives the real height in
                // use, including one computed automatically.
                Board? board = build.Boards.FirstOrDefault(b => b.Id == CabinetIds.Shelf(i));
                // Order of preference: the built board's bottom Z, then the stored manual value,
                // then 0. Example: no board built for shelf 1 and ShelfZ["1"] = 350 shows 350.
                double value = board != null
                    ? board.Min.Z
                    : spec.ShelfZ.TryGetValue(i.ToString(Invariant), out double stored) ? stored : 0;
                // Manual means a ShelfZ entry exists for this index, whatever value the built
                // board has.
                bool manual = spec.ShelfZ.ContainsKey(i.ToString(Invariant));
                blocks.Add(new ParamBlock
                {
                    Key = StringTable.StringAt248() + i.ToString(),
                    Title = string.Format(StringTable.StringAt249(), i + 1),
                    PreviewKey = string.Format(StringTable.StringAt250(), i),
                    Fields =
                    {
                        new ParamField
                        {
                            // The height range runs from 0 to the cabinet height. The key format
                            // puts the index in the second dot-separated part, the part that
                            // ApplyReset and TryApplyCabinetParam read back.
                            Key = string.Format(StringTable.StringAt251(), i), Label = StringTable.StringAt252(),
                            Value = FormatNumber(value), Unit = StringTable.StringAt140(), Min = 0, Max = spec.Height,
                            PreviewKey = string.Format(StringTable.StringAt250(), i),
                            State = manual ? ParamState.Explicit : ParamState.Inherited
                        }
                    }
                });
            }

            ParamSection section = new ParamSection
            {
                Key = StringTable.StringAt253(), Title = StringTable.StringAt254(), Kind = ParamSectionKind.ShelfBlocks, Blocks = blocks
            };
            return section;
        }

        /// <summary>
        /// Size limits section. These limits also set the ranges of the outer dimension fields in
        /// the geometry section.
        /// </summary>
        static ParamSection BuildLimitsSection(CabinetSpec spec)
        {
            ParamSection limits = new ParamSection
            {
                Key = StringTable.StringAt255(), Title = StringTable.StringAt27(), Columns = 2,
                Fields =
                {
                    NumberField(StringTable.StringAt256(), StringTable.StringAt257(), spec.Limits.MinWidth, 50, 5000, StringTable.StringAt134(), StringTable.StringAt5(), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt258(), StringTable.StringAt259(), spec.Limits.MaxWidth, 50, 5000, StringTable.StringAt134(), StringTable.StringAt5(), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt260(), StringTable.StringAt261(), spec.Limits.MinDepth, 50, 2000, StringTable.StringAt135(), StringTable.StringAt5(), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt262(), StringTable.StringAt263(), spec.Limits.MaxDepth, 50, 2000, StringTable.StringAt135(), StringTable.StringAt5(), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt264(), StringTable.StringAt265(), spec.Limits.MinHeight, 50, 5000, StringTable.StringAt136(), StringTable.StringAt5(), StringTable.StringAt140()),
                    NumberField(StringTable.StringAt266(), StringTable.StringAt267(), spec.Limits.MaxHeight, 50, 5000, StringTable.StringAt136(), StringTable.StringAt5(), StringTable.StringAt140())
                }
            };
            return limits;
        }

        /// <summary>
        /// Door cover section: one DoorCoverSpec per cell door, in spec.CellDoors order, each with
        /// four edge fields.
        /// </summary>
        static ParamSection BuildDoorCoverSection(CabinetSpec spec, CabinetBuild build)
        {
            List<DoorCoverSpec> covers = new List<DoorCoverSpec>();
            for (int i = 0; i < spec.CellDoors.Count; i++)
            {
                CellDoor cellDoor = spec.CellDoors[i];

                // Builds the edge field for one side. Its key is the door prefix, door id,
                // separator and part, which TryApplyCabinetParam splits into three dot-separated
                // parts.
                DoorCoverEdge BuildDoorCoverEdge(string side, string part, DoorEdgeCover edgeCover, string board, bool shared, string autoValue)
                {
                    // AutoValue is the option text shown for what the Auto setting resolves to.
                    // Every caller here passes the same option string.
                    DoorCoverEdge edge = new DoorCoverEdge { Side = side, Board = board, Shared = shared, AutoValue = autoValue };
                    // The options do not include the Auto text. Auto is shown through the
                    // Inherited state instead, and Enum.TryParse on a chosen option sets the edge
                    // explicitly.
                    edge.Field = new ParamField
                    {
                        Key = StringTable.StringAt392() + cellDoor.Id + StringTable.StringAt1040() + part,
                        Label = side + StringTable.StringAt1569(),
                        Kind = ParamFieldKind.Segmented,
                        Value = edgeCover.ToString(),
                        Options = new[] { StringTable.StringAt61(), StringTable.StringAt59(), StringTable.StringAt60(), StringTable.StringAt819() },
                        State = edgeCover == DoorEdgeCover.Auto ? ParamState.Inherited : ParamState.Explicit
                    };
                    return edge;
                }

                // The door's panels are the built boards whose Id starts with the same prefix used
                // for this door's edge keys.
                List<Board> panels = build.Boards
                    .Where(b => b.Id.StartsWith(StringTable.StringAt392() + cellDoor.Id + StringTable.StringAt1040(), StringComparison.Ordinal))
                    .ToList();
                // Cell width comes from the combined X extent of the door's panels. With no panels
                // it falls back to the inner width, at least 200. Example: width 600, thickness 18
                // gives 564; width 220 gives 184, raised to 200.
                double cellW = panels.Count > 0 ? panels.Max(b => b.Max.X) - panels.Min(b => b.Min.X) : Math.Max(200, spec.Width - 2 * spec.Thickness);
                // Height works the same way. The fallback removes the effective kick height and
                // two board thicknesses, with the same 200 minimum.
                double cellH = panels.Count > 0 ? panels.Max(b => b.Max.Z) - panels.Min(b => b.Min.Z) : Math.Max(200, spec.Height - spec.EffectiveKickHeight - 2 * spec.Thickness);
                // Gap uses the door's left reveal only. The title format gets the 1-based index
                // and the door's leaf count.
                covers.Add(new DoorCoverSpec
                {
                    Id = cellDoor.Id, Title = string.Format(StringTable.StringAt268(), i + 1, cellDoor.Count),
                    CellWidth = cellW, CellHeight = cellH, BoardThickness = spec.Thickness, Gap = cellDoor.RevealLeft, DoorCount = cellDoor.Count,
                    Edges =
                    {
                        BuildDoorCoverEdge(StringTable.StringAt269(), StringTable.StringAt169(), cellDoor.TopCover, StringTable.StringAt270(), false, StringTable.StringAt61()),
                        BuildDoorCoverEdge(StringTable.StringAt271(), StringTable.StringAt246(), cellDoor.BottomCover, StringTable.StringAt272(), false, StringTable.StringAt61()),
                        BuildDoorCoverEdge(StringTable.StringAt273(), StringTable.StringAt241(), cellDoor.LeftCover, StringTable.StringAt274(), false, StringTable.StringAt61()),
                        BuildDoorCoverEdge(StringTable.StringAt275(), StringTable.StringAt243(), cellDoor.RightCover, StringTable.StringAt276(), false, StringTable.StringAt61())
                    }
                });
            }

            ParamSection edgeSection = new ParamSection
            {
                Key = StringTable.StringAt277(), Title = StringTable.StringAt278(), Kind = ParamSectionKind.DoorCovers, DoorCovers = covers
            };
            return edgeSection;
        }

        /// <summary>标高组附属件（台面、吊柜底板、相邻自由板）与加板的参数块。</summary>
        static ParamSection BuildElevationSection(CabinetSpec spec, ElevationPlacement? attached)
        {
            List<ParamBlock> blocks = new List<ParamBlock>();
            if (attached != null)
            {
                ElevationGroup group = attached.Group;
                // Countertop settings belong to the group but are offered only when this cabinet
                // is in the counter layer.
                if (attached.Member.Layer == ElevationLayer.Counter)
                {
                    // A stored thickness of 0 or less is shown as 20, the same default that
                    // TryApplyParam sets when the countertop is switched on and BuildPreview
                    // draws.
                    double th = group.CounterThickness > 0 ? group.CounterThickness : 20;
                    blocks.Add(new ParamBlock
                    {
                        Key = StringTable.StringAt279(), Title = StringTable.StringAt280(), PreviewKey = StringTable.StringAt279(),
                        Fields =
                        {
                            ToggleField(StringTable.StringAt281(), StringTable.StringAt282(), group.CountertopEnabled, StringTable.StringAt279()),
                            NumberField(StringTable.StringAt283(), StringTable.StringAt284(), th, 5, 100, StringTable.StringAt279(), StringTable.StringAt285(), StringTable.StringAt140()),
                            NumberField(StringTable.StringAt286(), StringTable.StringAt287(), group.CountertopOverhang, 0, 200, StringTable.StringAt279(), StringTable.StringAt288(), StringTable.StringAt140())
                        }
                    });
                }
                // The wall bottom panel block appears only for wall-layer members. It falls back
                // to 18 the same way.
                if (attached.Member.Layer == ElevationLayer.Wall)
                {
                    double th = group.WallBottomPanelThickness > 0 ? group.WallBottomPanelThickness : 18;
                    blocks.Add(new ParamBlock
                    {
                        Key = StringTable.StringAt289(), Title = StringTable.StringAt290(), PreviewKey = StringTable.StringAt289(),
                        Fields =
                        {
                            ToggleField(StringTable.StringAt291(), StringTable.StringAt292(), group.WallBottomPanelEnabled, StringTable.StringAt289()),
                            NumberField(StringTable.StringAt293(), StringTable.StringAt183(), th, 5, 60, StringTable.StringAt289(), StringTable.StringAt294(), StringTable.StringAt140())
                        }
                    });
                }
                for (int i = 0; i < group.FreeBoards.Count; i++)
                {
                    // Proximity test: a board is skipped when it lies more than 25 to the left or
                    // right of the member, or when its Z range is separated from the member's by
                    // at least 1. Example: member at X 1000, width 600, means X 975–1625 is kept.
                    // A board at Z 721 over a member spanning Z 0–720 is skipped; one at Z 720.5
                    // is kept.
                    ElevationFreeBoard fb = group.FreeBoards[i];
                    // 多柜组只列出与本柜相邻或重叠的自由板
                    if (group.Members.Count > 1 && (fb.X + fb.Width < attached.MemberOuterX - 25
                        || fb.X > attached.MemberOuterX + spec.Width + 25
                        || Math.Min(fb.Z + fb.Height, attached.MemberZ + spec.Height) <= Math.Max(fb.Z, attached.MemberZ) - 1))
                    {
                        // With a single member every free board is listed, since the whole group
                        // belongs to this cabinet.
                        continue;
                    }
                    // The block key includes the index in the group's FreeBoards list, not the
                    // count of listed boards. TryApplyParam parses that index back and looks it up
                    // in the same list.
                    string cap = string.Format(StringTable.StringAt295(), i);
                    blocks.Add(new ParamBlock
                    {
                        Key = cap, Title = StringTable.StringAt296() + fb.Name, PreviewKey = cap,
                        Fields =
                        {
                            NumberField(cap + StringTable.StringAt297(), StringTable.StringAt28(), fb.Width, 1, 5000, cap, StringTable.StringAt5(), StringTable.StringAt140()),
                            NumberField(cap + StringTable.StringAt298(), StringTable.StringAt30(), fb.Depth, 1, 2000, cap, StringTable.StringAt5(), StringTable.StringAt140()),
                            NumberField(cap + StringTable.StringAt299(), StringTable.StringAt31(), fb.Height, 1, 5000, cap, StringTable.StringAt5(), StringTable.StringAt140()),
                            NumberField(cap + StringTable.StringAt300(), StringTable.StringAt301(), fb.X, -5000, 10000, cap, StringTable.StringAt5(), StringTable.StringAt140()),
                            NumberField(cap + StringTable.StringAt302(), StringTable.StringAt303(), fb.Y, -1000, 2000, cap, StringTable.StringAt5(), StringTable.StringAt140()),
                            NumberField(cap + StringTable.StringAt304(), StringTable.StringAt305(), fb.Z, -5000, 10000, cap, StringTable.StringAt5(), StringTable.StringAt140())
                        }
                    });
                }
            }
            // Added boards are listed whether or not there is a group. Their keys are the added
            // prefix plus the board id, the same id BuildPreview uses as pickId.
            foreach (AddedBoard board in spec.Added)
            {
                bool vertical = board.Kind == AddedKind.Vertical;
                // An added board without its own thickness shows spec.T of one of two per-part
                // keys, chosen by whether the board is vertical.
                double fallback = spec.T(vertical ? StringTable.StringAt185() : StringTable.StringAt39());
                // The position range runs up to the cabinet width for vertical boards and up to
                // the height otherwise.
                string key = StringTable.StringAt130() + board.Id;
                blocks.Add(new ParamBlock
                {
                    Key = key, Title = StringTable.StringAt306() + board.Name, PreviewKey = key,
                    Fields =
                    {
                        NumberField(key + StringTable.StringAt307(), vertical ? StringTable.StringAt309() : StringTable.StringAt308(), board.Pos, 0, vertical ? spec.Width : spec.Height,
                            key, StringTable.StringAt5(), StringTable.StringAt140()),
                        NumberField(key + StringTable.StringAt310(), StringTable.StringAt32(), board.Thickness ?? fallback, 5, 80, key, StringTable.StringAt5(), StringTable.StringAt140())
                    }
                });
            }

            // HierarchicalGroups is the same section kind as the filler section, so these blocks
            // are shown as nested groups too.
            ParamSection elevation = new ParamSection
            {
                Key = StringTable.StringAt311(), Title = StringTable.StringAt312(), Note = StringTable.StringAt313(), Wide = true, Columns = 1,
                Kind = ParamSectionKind.HierarchicalGroups, Blocks = blocks
            };
            return elevation;
        }

        /// <summary>
        /// Builds two 2D projections of the built boards: an elevation view from X and Z, and a
        /// plan view from X and Y. Group attachments are drawn as extra rectangles. A build that
        /// was already done can be passed in to avoid building twice.
        /// </summary>
        static ParamPreview BuildPreview(CabinetSpec spec, CabinetBuild? existingBuild = null, ElevationPlacement? attached = null)
        {
            // The single-field path in ApplyParam passes null, so each preview there does its own
            // build.
            CabinetBuild build = existingBuild ?? CabinetBuilder.Build(spec);
            List<PreviewRect> elevation = new List<PreviewRect>();
            List<PreviewRect> plan = new List<PreviewRect>();
            foreach (Board board in build.Boards)
            {
                // Decor and Revision boards are drawn as Secondary. Door-role boards and boards
                // with a given id prefix are drawn as Door, and everything else as Body.
                PreviewStyle style = board.Role == BoardRole.Decor || board.Role == BoardRole.Revision
                    ? PreviewStyle.Secondary
                    : board.Role == BoardRole.Door || board.Id.StartsWith(StringTable.StringAt314(), StringComparison.Ordinal)
                        ? PreviewStyle.Door : PreviewStyle.Body;
                // The label doubles as the pick id that links a rectangle to a form block. Filler
                // boards are told apart by id, and shelves with a non-negative Index get an
                // indexed label. Any other board uses its Id.
                string label = board.Role switch
                {
                    BoardRole.Top => StringTable.StringAt315(),
                    BoardRole.Bottom => StringTable.StringAt316(),
                    BoardRole.LeftSide => StringTable.StringAt317(),
                    BoardRole.RightSide => StringTable.StringAt318(),
                    BoardRole.Back => StringTable.StringAt319(),
                    BoardRole.Door => StringTable.StringAt320(),
                    BoardRole.Decor => StringTable.StringAt321(),
                    BoardRole.Filler when board.Id == StringTable.StringAt322() || board.Id.StartsWith(StringTable.StringAt323(), StringComparison.Ordinal) => StringTable.StringAt324(),
                    BoardRole.Filler when board.Id == StringTable.StringAt325() || board.Id.StartsWith(StringTable.StringAt326(), StringComparison.Ordinal) => StringTable.StringAt327(),
                    BoardRole.Filler when board.Id.StartsWith(StringTable.StringAt328(), StringComparison.Ordinal) => StringTable.StringAt329(),
                    BoardRole.Filler when board.Id.StartsWith(StringTable.StringAt330(), StringComparison.Ordinal) => StringTable.StringAt331(),
                    BoardRole.Filler => StringTable.StringAt238(),
                    BoardRole.Shelf when board.Index >= 0 => string.Format(StringTable.StringAt332(), board.Index, board.Index),
                    _ => board.Id
                };
                // Added boards are linked by prefix plus id, so clicking one selects its block in
                // the elevation section.
                string pickId = CabinetIds.IsAdded(board.Id) ? StringTable.StringAt130() + board.Id : label;
                elevation.Add(new PreviewRect(board.Min.X, board.Min.Z, board.Size(Axis.X), board.Size(Axis.Z), board.Name, pickId, style));
                // The plan Y is flipped against the depth. Example: depth 560 and a board with
                // Max.Y 560 and Y size 18 gives a rectangle at 0 with height 18.
                plan.Add(new PreviewRect(board.Min.X, spec.Depth - board.Max.Y, board.Size(Axis.X), board.Size(Axis.Y), board.Name, pickId, style));
            }

            // The preview frame starts at the cabinet size and only grows when attachments are
            // drawn outside it.
            double pw = spec.Width;
            double ph = spec.Height;
            double pd = spec.Depth;
            if (attached != null)
            {
                ElevationGroup group = attached.Group;
                // The countertop is drawn only when this member is in the counter layer and the
                // group has the countertop switched on.
                if (attached.Member.Layer == ElevationLayer.Counter && group.CountertopEnabled)
                {
                    // The same 20 fallback as the form field, so the drawing matches the value
                    // shown.
                    double th = group.CounterThickness > 0 ? group.CounterThickness : 20;
                    double oh = Math.Max(0, group.CountertopOverhang);
                    elevation.Add(new PreviewRect(0, spec.Height, spec.Width, th, StringTable.StringAt333(), StringTable.StringAt334(), PreviewStyle.Body));
                    // In plan, the countertop covers the full depth plus the overhang. A negative
                    // overhang is clamped to 0 when drawn.
                    plan.Add(new PreviewRect(0, 0, spec.Width, spec.Depth + oh, StringTable.StringAt333(), StringTable.StringAt335(), PreviewStyle.Door));
                    // Example: height 720 with a 20 thick top gives a frame height of 740.
                    ph = Math.Max(ph, spec.Height + th);
                    pd = Math.Max(pd, spec.Depth + oh);
                }
                // The wall bottom panel sits below Z 0, so its rectangle starts at -th. The frame
                // height still grows by th.
                if (attached.Member.Layer == ElevationLayer.Wall && group.WallBottomPanelEnabled)
                {
                    double th = group.WallBottomPanelThickness > 0 ? group.WallBottomPanelThickness : 18;
                    // The frame is measured from Z 0, so the user interface has to allow for the
                    // negative Z of this rectangle.
                    elevation.Add(new PreviewRect(0, -th, spec.Width, th, StringTable.StringAt336(), StringTable.StringAt337(), PreviewStyle.Body));
                    ph = Math.Max(ph, spec.Height + th);
                }
            }

            // PlanOffset passes the wall gap on so the plan can show the cabinet's distance from
            // the wall.
            return new ParamPreview
            {
                Width = pw, Height = ph, Depth = pd, PlanOffset = spec.WallGap,
                Elevation = elevation, Plan = plan
            };
        }

        /// <summary>
        /// Applies one key/value to the given spec and optional placement in place. Returns false
        /// with a message only when the value is rejected. Keys it does not recognise succeed
        /// without changing anything. Callers always pass clones, so a failed change can simply be
        /// thrown away.
        /// </summary>
        static bool TryApplyParam(CabinetSpec spec, ElevationPlacement? attached, string key, string value, out string message)
        {
            message = StringTable.StringAt5();

            // Numbers are trimmed and parsed with the invariant culture, then checked by
            // MathUtil.IsFiniteInRange. A null value is replaced by a table string before parsing.
            bool TryParseNumber(out double number)
            {
                return double.TryParse((value ?? StringTable.StringAt5()).Trim(), NumberStyles.Float, Invariant, out number)
                    && MathUtil.IsFiniteInRange(number);
            }

            // Group keys. Without a placement they are accepted and ignored, since there is no
            // group to change.
            if (key.StartsWith(StringTable.StringAt129(), StringComparison.Ordinal))
            {
                if (attached == null)
                {
                    return true;
                }
                ElevationGroup group = attached.Group;
                if (key == StringTable.StringAt281())
                {
                    // Switching the countertop on with no usable thickness sets 20, so the preview
                    // and form never show a countertop of zero thickness.
                    group.CountertopEnabled = ParamText.IsOn(value);
                    if (group.CountertopEnabled && group.CounterThickness <= 0)
                    {
                        group.CounterThickness = 20;
                    }
                    return true;
                }
                if (key == StringTable.StringAt283())
                {
                    // Thickness must be above 0 and overhang at least 0.
                    if (!TryParseNumber(out double counterThickness) || counterThickness <= 0) { message = StringTable.StringAt338(); return false; }
                    group.CounterThickness = counterThickness;
                    return true;
                }
                if (key == StringTable.StringAt286())
                {
                    if (!TryParseNumber(out double overhang) || overhang < 0) { message = StringTable.StringAt339(); return false; }
                    group.CountertopOverhang = overhang;
                    return true;
                }
                if (key == StringTable.StringAt291())
                {
                    // Same rule for the wall bottom panel, with a default thickness of 18.
                    group.WallBottomPanelEnabled = ParamText.IsOn(value);
                    if (group.WallBottomPanelEnabled && group.WallBottomPanelThickness <= 0)
                    {
                        group.WallBottomPanelThickness = 18;
                    }
                    return true;
                }
                if (key == StringTable.StringAt293())
                {
                    if (!TryParseNumber(out double panelThickness) || panelThickness <= 0) { message = StringTable.StringAt340(); return false; }
                    group.WallBottomPanelThickness = panelThickness;
                    return true;
                }

                // 自由板字段：按序号改尺寸或位置。
                string[] parts = key.Split('.');
                // Free board keys have four dot-separated parts with the index in the third. An
                // index that does not parse or is out of range falls through to the final return
                // true and is ignored.
                if (parts.Length == 4 && parts[1] == StringTable.StringAt341()
                    && int.TryParse(parts[2], NumberStyles.Integer, Invariant, out int index)
                    && index >= 0 && index < group.FreeBoards.Count)
                {
                    // The number is parsed before the field name is checked, so even an unknown
                    // field name fails on a non-numeric value.
                    if (!TryParseNumber(out double number)) { message = StringTable.StringAt342(); return false; }
                    ElevationFreeBoard fb = group.FreeBoards[index];
                    string field = parts[3];
                    // Width, depth and height must be above 0. X, Y and Z take any finite value,
                    // including negatives.
                    if (field == StringTable.StringAt343())
                    {
                        if (number <= 0) { message = StringTable.StringAt349(); return false; }
                        fb.Width = number;
                    }
                    else if (field == StringTable.StringAt344())
                    {
                        if (number <= 0) { message = StringTable.StringAt350(); return false; }
                        fb.Depth = number;
                    }
                    else if (field == StringTable.StringAt345())
                    {
                        if (number <= 0) { message = StringTable.StringAt351(); return false; }
                        fb.Height = number;
                    }
                    else if (field == StringTable.StringAt346())
                    {
                        fb.X = number;
                    }
                    else if (field == StringTable.StringAt347())
                    {
                        fb.Y = number;
                    }
                    else if (field == StringTable.StringAt348())
                    {
                        fb.Z = number;
                    }
                    return true;
                }
                // Any other key under the group prefix is accepted without effect.
                return true;
            }

            // Added-board keys: prefix.id.field. A key with another number of parts, or an id not
            // in spec.Added, is accepted without change.
            if (key.StartsWith(StringTable.StringAt130(), StringComparison.Ordinal))
            {
                string[] idParts = key.Split('.');
                if (idParts.Length == 3)
                {
                    AddedBoard? board = spec.Added.FirstOrDefault(b => b.Id == idParts[1]);
                    if (board == null)
                    {
                        return true;
                    }
                    // Position takes any finite number, and thickness must be above 0.
                    if (!TryParseNumber(out double number)) { message = StringTable.StringAt342(); return false; }
                    if (idParts[2] == StringTable.StringAt352())
                    {
                        board.Pos = number;
                    }
                    else if (idParts[2] == StringTable.StringAt353())
                    {
                        if (number <= 0) { message = StringTable.StringAt354(); return false; }
                        board.Thickness = number;
                    }
                }
                return true;
            }

            // With a group, the outer dimension keys convert an outer size back to the cabinet's
            // own size. Without a group these keys fall through to TryApplyCabinetParam.
            if (attached != null && (key == StringTable.StringAt134() || key == StringTable.StringAt135() || key == StringTable.StringAt136()))
            {
                // 带组上下文时按外包值改内尺寸（减去组增量）
                if (!TryParseNumber(out double outer)) { message = StringTable.StringAt355(); return false; }
                // The extras are computed from the spec before this change is made. Example: outer
                // 1220 with ExtraW 20 gives Width = 1200.
                ElevationEngine.OuterExtent extent = attached.ComputeExtent(spec);
                if (key == StringTable.StringAt134())
                {
                    spec.Width = outer - extent.ExtraW;
                }
                else if (key == StringTable.StringAt135())
                {
                    spec.Depth = outer - extent.ExtraD;
                }
                else
                {
                    spec.Height = outer - extent.ExtraH;
                }
                return true;
            }

            // Everything that is not group, added-board or outer-dimension-with-group goes to the
            // plain cabinet handler.
            return TryApplyCabinetParam(spec, key, value, out message);
        }

        /// <summary>
        /// Applies a key that only touches CabinetSpec. Keys are matched in order, and each branch
        /// validates its own range. Like TryApplyParam, a key that matches nothing returns true
        /// without change.
        /// </summary>
        static bool TryApplyCabinetParam(CabinetSpec spec, string key, string value, out string message)
        {
            message = StringTable.StringAt5();

            bool TryParseNumber(out double number)
            {
                return double.TryParse((value ?? StringTable.StringAt5()).Trim(), NumberStyles.Float, Invariant, out number)
                    && MathUtil.IsFiniteInRange(number);
            }

            // The literal keys "W", "D", "H", "T" and "K" set width, depth, height, thickness and
            // kick height directly. Width, depth and height take any finite number; range checks
            // are left to the form's Min/Max and to the build.
            if (key == "W")
            {
                if (!TryParseNumber(out double number)) { message = StringTable.StringAt356(); return false; }
                spec.Width = number;
                return true;
            }
            if (key == "D")
            {
                if (!TryParseNumber(out double number)) { message = StringTable.StringAt357(); return false; }
                spec.Depth = number;
                return true;
            }
            if (key == "H")
            {
                if (!TryParseNumber(out double number)) { message = StringTable.StringAt358(); return false; }
                spec.Height = number;
                return true;
            }
            if (key == StringTable.StringAt144())
            {
                if (!TryParseNumber(out double number) || number < 0) { message = StringTable.StringAt359(); return false; }
                spec.WallGap = number;
                return true;
            }
            // A wall value that Enum.TryParse cannot read is ignored and still counts as success.
            if (key == StringTable.StringAt147())
            {
                if (Enum.TryParse(value, out WallPreset wall))
                {
                    spec.Wall = wall;
                }
                return true;
            }
            if (key == StringTable.StringAt155())
            {
                // The shelf count is checked as a double from 0 to 20, then rounded with
                // Math.Round, which rounds halves to even by default. Example: 2.5 gives 2 and 3.5
                // gives 4.
                if (!TryParseNumber(out double number) || number < 0 || number > 20) { message = StringTable.StringAt360(); return false; }
                spec.ShelfCount = (int)Math.Round(number);
                return true;
            }
            if (key == StringTable.StringAt159())
            {
                // The four options map to null (automatic), 0, 1 and 2, matching DoorCountText.
                // Any other value leaves DoorCount unchanged.
                if (value == StringTable.StringAt161())
                {
                    spec.DoorCount = null;
                }
                else if (value == StringTable.StringAt162())
                {
                    spec.DoorCount = 0;
                }
                else if (value == StringTable.StringAt163())
                {
                    spec.DoorCount = 1;
                }
                else if (value == StringTable.StringAt164())
                {
                    spec.DoorCount = 2;
                }
                return true;
            }
            if (key == "T")
            {
                if (!TryParseNumber(out double number) || number <= 0) { message = StringTable.StringAt354(); return false; }
                spec.Thickness = number;
                return true;
            }
            if (key == StringTable.StringAt171())
            {
                if (!TryParseNumber(out double number) || number <= 0) { message = StringTable.StringAt361(); return false; }
                spec.DoorThickness = number;
                return true;
            }
            if (key == StringTable.StringAt173())
            {
                if (!TryParseNumber(out double number) || number <= 0) { message = StringTable.StringAt362(); return false; }
                spec.BackThickness = number;
                return true;
            }
            if (key == StringTable.StringAt200())
            {
                // The back style mapping sends any value other than the two named options to
                // Inset, so the Inset option and unknown values behave alike.
                spec.BackStyle = value == StringTable.StringAt62()
                    ? BackStyle.Overlay
                    : value == StringTable.StringAt63() ? BackStyle.None : BackStyle.Inset;
                return true;
            }
            if (key == StringTable.StringAt201())
            {
                if (!TryParseNumber(out double number) || number < 0) { message = StringTable.StringAt363(); return false; }
                spec.BackInset = number;
                return true;
            }
            if (key == StringTable.StringAt203())
            {
                if (!TryParseNumber(out double number) || number < 0) { message = StringTable.StringAt364(); return false; }
                spec.BackGroove = number;
                return true;
            }
            if (key == StringTable.StringAt194())
            {
                spec.TopCoversSides = ParamText.IsOn(value);
                return true;
            }
            if (key == StringTable.StringAt197())
            {
                spec.BottomCoversSides = ParamText.IsOn(value);
                return true;
            }
            if (key == StringTable.StringAt131())
            {
                // Only the second option turns this mode on. Any other value turns it off.
                spec.FillerTopBottomCoversSides = value == StringTable.StringAt237();
                return true;
            }
            // A kick height above 0 removes the bottom filler. Choosing a bottom filler style does
            // the reverse and sets the kick height to 0, so the two are never both active after
            // one of these edits.
            if (key == "K")
            {
                if (!TryParseNumber(out double number) || number < 0) { message = StringTable.StringAt365(); return false; }
                spec.KickHeight = number;
                if (number > 0)
                {
                    spec.BottomFiller = null;
                }
                return true;
            }
            if (key == StringTable.StringAt209())
            {
                if (!TryParseNumber(out double number) || number < 0) { message = StringTable.StringAt366(); return false; }
                spec.KickSetback = number;
                return true;
            }
            if (key == StringTable.StringAt211())
            {
                spec.RearKick = ParamText.IsOn(value);
                return true;
            }
            if (key == StringTable.StringAt213())
            {
                if (!TryParseNumber(out double number) || number < 0) { message = StringTable.StringAt367(); return false; }
                spec.RearKickInset = number;
                return true;
            }
            if (key == StringTable.StringAt215())
            {
                spec.ContinuousKick = ParamText.IsOn(value);
                return true;
            }
            if (key == StringTable.StringAt217())
            {
                if (!TryParseNumber(out double number) || number < 0) { message = StringTable.StringAt368(); return false; }
                spec.KickStretcherMaxSpan = number;
                return true;
            }
            if (key == StringTable.StringAt220())
            {
                // Overlay values other than the Outer and Inner options become None. OverlayText
                // maps None back to the option that was not matched here.
                spec.Overlay = value == StringTable.StringAt59()
                    ? DoorOverlay.Outer
                    : value == StringTable.StringAt60() ? DoorOverlay.Inner : DoorOverlay.None;
                return true;
            }
            if (key == StringTable.StringAt222())
            {
                if (!TryParseNumber(out double number) || number < 0) { message = StringTable.StringAt369(); return false; }
                spec.DoorGap = number;
                return true;
            }
            if (key == StringTable.StringAt224())
            {
                if (!TryParseNumber(out double number) || number < 0) { message = StringTable.StringAt370(); return false; }
                spec.DoorBackGap = number;
                return true;
            }
            if (key == StringTable.StringAt226())
            {
                // Only the Right option sets Right; every other value gives Left.
                spec.SingleDoorHinge = value == StringTable.StringAt228() ? HingeSide.Right : HingeSide.Left;
                return true;
            }
            if (key == StringTable.StringAt230())
            {
                spec.Handle.Enabled = ParamText.IsOn(value);
                return true;
            }
            // Limits take any finite value. Min and max are stored independently, and the next
            // build uses them.
            if (key == StringTable.StringAt256())
            {
                if (!TryParseNumber(out double number)) { message = StringTable.StringAt371(); return false; }
                spec.Limits.MinWidth = number;
                return true;
            }
            if (key == StringTable.StringAt258())
            {
                if (!TryParseNumber(out double number)) { message = StringTable.StringAt371(); return false; }
                spec.Limits.MaxWidth = number;
                return true;
            }
            if (key == StringTable.StringAt260())
            {
                if (!TryParseNumber(out double number)) { message = StringTable.StringAt371(); return false; }
                spec.Limits.MinDepth = number;
                return true;
            }
            if (key == StringTable.StringAt262())
            {
                if (!TryParseNumber(out double number)) { message = StringTable.StringAt371(); return false; }
                spec.Limits.MaxDepth = number;
                return true;
            }
            if (key == StringTable.StringAt264())
            {
                if (!TryParseNumber(out double number)) { message = StringTable.StringAt371(); return false; }
                spec.Limits.MinHeight = number;
                return true;
            }
            if (key == StringTable.StringAt266())
            {
                if (!TryParseNumber(out double number)) { message = StringTable.StringAt371(); return false; }
                spec.Limits.MaxHeight = number;
                return true;
            }

            // Any key with this prefix is stored as a per-part thickness override under the full
            // key. It must be above 0.
            if (key.StartsWith(StringTable.StringAt372(), StringComparison.Ordinal))
            {
                if (!TryParseNumber(out double thickness) || thickness <= 0) { message = StringTable.StringAt354(); return false; }
                spec.SetThickness(key, thickness);
                return true;
            }

            // Shelf height keys store an override under the middle key part, which can be any
            // finite number. The shelf count is not checked here.
            if (key.StartsWith(StringTable.StringAt248(), StringComparison.Ordinal) && key.EndsWith(StringTable.StringAt304(), StringComparison.Ordinal))
            {
                if (!TryParseNumber(out double shelfZ)) { message = StringTable.StringAt358(); return false; }
                // Example: a key whose middle part is "0" sets ShelfZ["0"], so the first shelf
                // becomes Explicit in the next sheet.
                string index = key.Split('.')[1];
                spec.ShelfZ[index] = shelfZ;
                return true;
            }

            // Filler/end keys have the form prefix.side.field. With another number of parts they
            // fall through to the door check and then the final return true.
            if (key.StartsWith(StringTable.StringAt132(), StringComparison.Ordinal))
            {
                string[] parts = key.Split('.');
                if (parts.Length == 3)
                {
                    string side = parts[1];
                    string field = parts[2];
                    bool isLeftSide = side == StringTable.StringAt241();
                    bool isRightSide = side == StringTable.StringAt243();
                    // isEnd is true only for the left and right side names. Any other side is
                    // handled as top or bottom.
                    bool isEnd = isLeftSide | isRightSide;

                    // Returns the side's FillerSpec, creating it on first use; top and bottom
                    // fillers are created with TopBottom = true. An unknown side name ends up on
                    // the bottom filler. A style, when given, replaces the filler's style.
                    FillerSpec GetOrCreateFiller(FillerStyle? style = null)
                    {
                        FillerSpec filler;
                        if (side == StringTable.StringAt241())
                        {
                            filler = spec.LeftFiller ??= new FillerSpec();
                        }
                        else if (side == StringTable.StringAt243())
                        {
                            filler = spec.RightFiller ??= new FillerSpec();
                        }
                        else if (side == StringTable.StringAt169())
                        {
                            filler = spec.TopFiller ??= new FillerSpec { TopBottom = true };
                        }
                        else
                        {
                            filler = spec.BottomFiller ??= new FillerSpec { TopBottom = true };
                        }
                        if (style.HasValue)
                        {
                            filler.Style = style.Value;
                        }
                        return filler;
                    }

                    // Makes the side's last end panel the only one for that side and moves it to
                    // the end of the list. A new panel starts with the cabinet thickness. Example:
                    // two left panels collapse into the last one, with its Haitang flag updated.
                    EndPanel GetOrCreateEndPanel(bool haitang)
                    {
                        EndPanel? panel = spec.EndPanels.LastOrDefault(p => p.Left == isLeftSide);
                        if (panel == null)
                        {
                            panel = new EndPanel { Left = isLeftSide, Thickness = spec.Thickness, Haitang = haitang };
                            spec.EndPanels.Add(panel);
                        }
                        else
                        {
                            // The panel found above is removed together with the other panels for
                            // the side and is then added back once.
                            spec.EndPanels.RemoveAll(p => p.Left == isLeftSide);
                            panel.Haitang = haitang;
                            spec.EndPanels.Add(panel);
                        }
                        return panel;
                    }

                    // Style selection for the side, the field that the sheet's ShowIf rules depend
                    // on.
                    if (field == StringTable.StringAt373())
                    {
                        if (isEnd)
                        {
                            // End-panel styles replace the side's filler with an end panel; the
                            // second option makes it a Haitang panel.
                            if (value == StringTable.StringAt374() || value == StringTable.StringAt375())
                            {
                                // 选侧板类样式：清掉该侧大填板，改用（海棠）侧板
                                if (isLeftSide)
                                {
                                    spec.LeftFiller = null;
                                }
                                else
                                {
                                    spec.RightFiller = null;
                                }

                                // A panel that already exists keeps its thickness, gaps and
                                // reveals. Only its Haitang flag changes.
                                GetOrCreateEndPanel(value == StringTable.StringAt375());
                            }
                            else
                            {
                                // 其余样式走大填板，并移除该侧侧板
                                spec.EndPanels.RemoveAll(p => p.Left == isLeftSide);
                                // Filler styles drop every end panel on this side. An unmatched
                                // value, such as the none option, still creates or keeps a
                                // FillerSpec, with style None.
                                FillerStyle style = value == StringTable.StringAt376()
                                    ? FillerStyle.Flat
                                    : value == StringTable.StringAt377() ? FillerStyle.Haitang : FillerStyle.None;
                                FillerSpec filler = GetOrCreateFiller(style);
                                // Widths are brought into a sensible range for the new style:
                                // Haitang below 20 becomes 60, flat above 30 becomes 9. Example: a
                                // flat filler 9 wide switched to Haitang becomes 60, and switching
                                // back sets 9 again.
                                if (style == FillerStyle.Haitang && filler.Width < 20)
                                {
                                    filler.Width = 60;
                                }
                                else if (style == FillerStyle.Flat && filler.Width > 30)
                                {
                                    filler.Width = 9;
                                }
                            }
                        }
                        else
                        {
                            // Top and bottom only have filler styles, with the same width
                            // adjustment.
                            FillerStyle style = value == StringTable.StringAt376()
                                ? FillerStyle.Flat
                                : value == StringTable.StringAt377() ? FillerStyle.Haitang : FillerStyle.None;
                            FillerSpec filler = GetOrCreateFiller(style);
                            if (style == FillerStyle.Haitang && filler.Width < 20)
                            {
                                filler.Width = 60;
                            }
                            else if (style == FillerStyle.Flat && filler.Width > 30)
                            {
                                filler.Width = 9;
                            }

                            // Giving the bottom a filler style other than None sets the kick
                            // height to 0. It is stored as an explicit 0, not cleared to null.
                            if (side == StringTable.StringAt246() && style != FillerStyle.None)
                            {
                                // 底部填板启用样式时柜脚高度归零
                                spec.KickHeight = 0;
                            }
                        }

                        return true;
                    }

                    // These field names belong to the end panel. All other field names are treated
                    // as filler fields below.
                    bool endField = field == StringTable.StringAt378() || field == StringTable.StringAt379() || field == StringTable.StringAt380()
                        || field == StringTable.StringAt381() || field == StringTable.StringAt382()
                        || field == StringTable.StringAt383() || field == StringTable.StringAt384();
                    if (endField)
                    {
                        // 侧板字段：改该侧最后一块侧板
                        EndPanel? panel = spec.EndPanels.LastOrDefault(p => p.Left == isLeftSide);
                        // With no end panel on this side, the end fields are accepted without
                        // effect, since the sheet hides them unless an end style is chosen.
                        if (panel == null)
                        {
                            return true;
                        }
                        // The rear filler toggle is handled before number parsing because its
                        // value is an on/off string.
                        if (field == StringTable.StringAt384())
                        {
                            panel.RearFiller = ParamText.IsOn(value);
                            return true;
                        }
                        // Thickness and Haitang reveal must be above 0, and cabinet gap and
                        // Haitang flat at least 0. Front reveal and back extra take any finite
                        // value, including negatives.
                        if (!TryParseNumber(out double endValue)) { message = StringTable.StringAt342(); return false; }

                        if (field == StringTable.StringAt378())
                        {
                            if (endValue <= 0) { message = StringTable.StringAt354(); return false; }
                            panel.Thickness = endValue;
                        }
                        else if (field == StringTable.StringAt381())
                        {
                            if (endValue < 0) { message = StringTable.StringAt370(); return false; }
                            panel.CabinetGap = endValue;
                        }
                        else if (field == StringTable.StringAt382())
                        {
                            panel.FrontReveal = endValue;
                        }
                        else if (field == StringTable.StringAt379())
                        {
                            if (endValue <= 0) { message = StringTable.StringAt385(); return false; }
                            panel.HaitangReveal = endValue;
                        }
                        else if (field == StringTable.StringAt380())
                        {
                            if (endValue < 0) { message = StringTable.StringAt386(); return false; }
                            panel.HaitangFlat = endValue;
                        }
                        else if (field == StringTable.StringAt383())
                        {
                            panel.BackExtra = endValue;
                        }

                        return true;
                    }

                    // 其余视为大填板子字段
                    FillerSpec sideFiller = GetOrCreateFiller();
                    // GetOrCreateFiller has already run by this point, so even a value that then
                    // fails parsing creates a filler on the copy being edited.
                    if (!TryParseNumber(out double fillerValue)) { message = StringTable.StringAt342(); return false; }
                    // The flat and Haitang variants of width and of depth write the same
                    // FillerSpec property, and each must be above 0.
                    if (field == StringTable.StringAt343() || field == StringTable.StringAt387())
                    {
                        if (fillerValue <= 0) { message = StringTable.StringAt390(); return false; }
                        sideFiller.Width = fillerValue;
                    }
                    else if (field == StringTable.StringAt344() || field == StringTable.StringAt388())
                    {
                        if (fillerValue <= 0) { message = StringTable.StringAt391(); return false; }
                        sideFiller.Depth = fillerValue;
                    }
                    else if (field == StringTable.StringAt389())
                    {
                        if (fillerValue <= 0) { message = StringTable.StringAt354(); return false; }
                        sideFiller.Thickness = fillerValue;
                    }

                    return true;
                }
            }

            // Door edge keys: prefix.doorId.edge. An unknown door or a value that is not a
            // DoorEdgeCover name leaves everything unchanged and still returns true.
            if (key.StartsWith(StringTable.StringAt392(), StringComparison.Ordinal))
            {
                string[] doorParts = key.Split('.');
                if (doorParts.Length == 3)
                {
                    CellDoor? door = spec.CellDoors.FirstOrDefault(d => d.Id == doorParts[1]);
                    // Enum.TryParse accepts the enum names that the edge options show, because
                    // BuildDoorCoverSection writes the field value with edgeCover.ToString().
                    if (door != null && Enum.TryParse(value, out DoorEdgeCover cover))
                    {
                        string edge = doorParts[2];
                        if (edge == StringTable.StringAt169())
                        {
                            door.TopCover = cover;
                        }
                        else if (edge == StringTable.StringAt246())
                        {
                            door.BottomCover = cover;
                        }
                        else if (edge == StringTable.StringAt241())
                        {
                            door.LeftCover = cover;
                        }
                        else if (edge == StringTable.StringAt243())
                        {
                            door.RightCover = cover;
                        }

                        return true;
                    }
                }
            }

            // Fallback: unknown keys are accepted without change, so a batch never fails on a key
            // it does not handle.
            return true;
        }

        /// <summary>
        /// Numeric field with State Normal, with optional Min/Max for the form. The unit defaults
        /// to the literal "mm" when not given.
        /// </summary>
        static ParamField NumberField(string key, string label, double value, double? min, double? max, string previewKey = "", string hint = "",
            string unit = "mm")
        {
            return new ParamField
            {
                Key = key,
                Label = label,
                Value = FormatNumber(value),
                Unit = unit,
                Min = min,
                Max = max,
                PreviewKey = previewKey,
                Hint = hint,
                State = ParamState.Normal
            };
        }

        /// <summary>
        /// The toggle's value is one of two table strings. ParamText.IsOn reads it back when it is
        /// applied.
        /// </summary>
        static ParamField ToggleField(string key, string label, bool on, string previewKey = "")
        {
            return new ParamField
            {
                Key = key,
                Label = label,
                Kind = ParamFieldKind.Toggle,
                Value = on ? StringTable.StringAt394() : StringTable.StringAt393(),
                PreviewKey = previewKey,
                State = ParamState.Normal
            };
        }

        /// <summary>
        /// All field values go through this invariant format, so TryParseNumber can read them back.
        /// </summary>
        static string FormatNumber(double value)
        {
            return value.ToString(StringTable.StringAt395(), Invariant);
        }

        /// <summary>
        /// Null means automatic, and 0 and 1 have their own text. Any other count, 2 and above or
        /// negative, shows the third option.
        /// </summary>
        static string DoorCountText(int? count)
        {
            return count switch
            {
                null => StringTable.StringAt161(),
                0 => StringTable.StringAt162(),
                1 => StringTable.StringAt163(),
                _ => StringTable.StringAt164()
            };
        }

        /// <summary>
        /// Inset and any other value share the default text, which also triggers the inset field's
        /// ShowIf rule in the back section.
        /// </summary>
        static string BackStyleText(BackStyle style)
        {
            return style switch
            {
                BackStyle.Overlay => StringTable.StringAt62(),
                BackStyle.None => StringTable.StringAt63(),
                _ => StringTable.StringAt64()
            };
        }

        /// <summary>
        /// None is the default arm. This text is also the AutoValue passed for every door cover
        /// edge.
        /// </summary>
        static string OverlayText(DoorOverlay overlay)
        {
            return overlay switch
            {
                DoorOverlay.Outer => StringTable.StringAt59(),
                DoorOverlay.Inner => StringTable.StringAt60(),
                _ => StringTable.StringAt61()
            };
        }

        /// <summary>
        /// Unknown styles show the same text as None.
        /// </summary>
        static string FillerStyleText(FillerStyle style)
        {
            return style switch
            {
                FillerStyle.Flat => StringTable.StringAt376(),
                FillerStyle.Haitang => StringTable.StringAt377(),
                _ => StringTable.StringAt150()
            };
        }

        /// <summary>
        /// An end panel decides the style before the filler does, so a side that has both shows the
        /// end-panel style.
        /// </summary>
        static string EndStyleText(EndPanel? panel, FillerSpec? filler)
        {
            if (panel == null)
            {
                return FillerStyleText(filler?.Style ?? FillerStyle.None);
            }
            return panel.Haitang ? StringTable.StringAt375() : StringTable.StringAt374();
        }

        /// <summary>
        /// With an extra above 1e-6 the text shows the inner size, the extra and the shifted range.
        /// Otherwise it shows the plain range, with a note first if one is given. Example: inner
        /// 600, extra 20, limits 300–1200 passes 600, 20, 320 and 1220.
        /// </summary>
        internal static string FormatDimensionRange(string label, double inner, double extra, double min, double max, string note = "")
        {
            return extra > 1e-6
                ? string.Format(StringTable.StringAt396(), label, FormatNumber(inner), FormatNumber(extra), min + extra, max + extra)
                : note.Length <= 0 ? string.Format(StringTable.StringAt397(), min, max) : string.Format(StringTable.StringAt398(), note, min, max);
        }

        /// <summary>
        /// Numeric field that is shown only when showIfKey holds one of showIfValues. It uses a
        /// fixed editor width of 58 so the compact filler/end-panel blocks stay aligned.
        /// </summary>
        internal static ParamField CreateFieldWithOptions(string key, string label, double value, double min, double max, string previewKey,
            string[] showIfValues, string showIfKey, string hint = "")
        {
            return new ParamField
            {
                Key = key,
                Label = label,
                Value = FormatNumber(value),
                Unit = StringTable.StringAt140(),
                Min = min,
                Max = max,
                PreviewKey = previewKey,
                ShowIfKey = showIfKey,
                ShowIfValues = showIfValues,
                State = ParamState.Normal,
                EditorWidth = 58,
                Hint = hint
            };
        }
    }
}
