// 单柜参数窗口:读取 CabinetSpec/ElevationGroup 各字段 → 拼 ParamSheet;回传校验后写回、调 onCommit。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zennevio.Core;
using Zennevio.Workbench;
using Zennevio.Workbench.Params;
using static Localization.StringTable;
using ParamState = Zennevio.Workbench.ParamState;

namespace App.Cabinet.Ui
{
    /// <summary>
    /// Builds the cabinet parameter sheet from a CabinetSpec and an optional elevation placement,
    /// and parses edited field values back into the spec. The window factories keep a committed
    /// copy and a working copy, and route live preview, batch commit and reset through those
    /// copies.
    /// </summary>
    internal static class ParamSheetFactory
    {
        /// <summary>
        /// Invariant culture keeps number parsing and formatting independent of the OS locale. The
        /// ShelfZ dictionary keys are also written with it, so Shelves and ResetParam look up the
        /// same index text.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>委托版:onCommit 不传组。</summary>
        public static CabinetParamsWindow CreateParamsWindow(string title, string subtitle, CabinetSpec spec,
            Func<CabinetSpec, (bool Ok, string Error, CabinetSpec Result)> onCommit,
            bool isLever = false, string? initialDoorId = null)
        {
            // Wraps the single-cabinet callback in the group-aware signature so both entry points
            // share one implementation. The group argument is ignored and the returned group is
            // always null, so the commit path never rebuilds a placement here.
            return CreateParamsWindowAttached(title, subtitle, spec, null,
                (s, _) => { var r = onCommit(s); return (r.Ok, r.Error, r.Result, (ElevationGroup?)null); },
                isLever, initialDoorId);
        }

        /// <summary>attached 指明本对象属于哪个组件(null=单柜);onCommitWithGroup 在校验通过后连同组件一起交给调用方落库。</summary>
        public static CabinetParamsWindow CreateParamsWindowAttached(string title, string subtitle, CabinetSpec spec,
            ElevationPlacement? attached,
            Func<CabinetSpec, ElevationGroup?, (bool Ok, string Error, CabinetSpec? Result, ElevationGroup? Group)> onCommitWithGroup,
            bool isLever = false, string? initialDoorId = null)
        {
            // committedSpec:最近一次成功提交的真源;working:实时预览的尝试值。
            var committedSpec = spec.Clone();
            // The working copy starts equal to the committed copy. Each successful edit replaces
            // it as a whole, so a rejected edit leaves the previous preview state untouched.
            var working = committedSpec.Clone();
            // The placement is copied so that group edits made while trying values do not reach
            // the caller's placement before a commit.
            var committedAttached = attached?.Copy();
            var workingAttached = committedAttached?.Copy();

            // The local functions below capture committedSpec, working and the attached copies by
            // reference. Their reassignments persist between calls for as long as the window holds
            // the delegates.
            var sheet = BuildParamSheet(committedSpec, title, subtitle, committedAttached);
            // ApplyTextParam serves live single-field preview, ApplyBatch serves section commit,
            // and ResetParam restores defaults. All three mutate the shared locals declared above.
            var win = new CabinetParamsWindow(sheet, ApplyTextParam, ApplyBatch, ResetParam, null);
            // The lever prefix string is prepended to the caller's title only when isLever is set.
            if (isLever) win.Title = GetCachedString140() + title;

            // 选中门扇区时滚动并选中对应条目。
            if (!string.IsNullOrEmpty(initialDoorId))
            {
                // BuildParamSheet adds the door-cover section only when the cabinet has cell
                // doors, so this lookup can return null.
                var coverSection = sheet.Sections.FirstOrDefault(s => s.Kind == ParamSectionKind.DoorCovers);
                if (coverSection != null)
                {
                    // FindIndex returns -1 when no cover has the requested door id, and in that
                    // case nothing is selected.
                    var idx = coverSection.DoorCovers.FindIndex(d => d.Id == initialDoorId);
                    if (idx >= 0) win.View.SelectDoorCover(idx);
                }
            }
            // The local functions are declared after this return but remain callable, because they
            // are passed as delegates above.
            return win;

            // 单字段试算:只动预览态,不落库。
            ParamApplyResult ApplyTextParam(string key, string value)
            {
                // This special key discards all uncommitted preview edits by copying the committed
                // state back into working. It then returns a preview of that committed state.
                if (key == GetCachedString1657())
                {
                    working = committedSpec.Clone();
                    workingAttached = committedAttached?.Copy();
                    return ParamApplyResult.Success(GetCachedString2(), null, Preview(working, null, workingAttached));
                }
                // TrySetValue mutates the objects it receives, so it works on clones. When it
                // fails the clones are dropped and working keeps its last good value.
                var candidate = working.Clone();
                var candidateAttached = workingAttached?.Copy();
                if (!TrySetValue(candidate, candidateAttached, key, value, out var error))
                    return ParamApplyResult.Fail(error, null);
                // Single-field edits stack on the current working copy. ApplyBatch starts from the
                // committed copy instead, so preview-only edits not repeated in its changes are
                // lost at commit.
                working = candidate;
                workingAttached = candidateAttached;
                return ParamApplyResult.Success(GetCachedString2(), null, Preview(working, null, workingAttached));
            }

            // 区域提交:整批校验(任一失败整体拒绝)→ 重建 → 回调落库。
            ParamApplyResult ApplyBatch(IReadOnlyDictionary<string, string> changes)
            {
                // A batch always starts from the last committed state, so a failed batch changes
                // neither committed nor working.
                var candidate = committedSpec.Clone();
                var candidateAttached = committedAttached?.Copy();
                var errors = new Dictionary<string, string>();
                // Keys are applied in KeyGroup rank order, and OrderBy is stable within a rank.
                // For example, a side style key (rank 2) creates or switches the end panel before
                // its thickness key (rank 3) edits it. Outer W/D/H (rank 4) go last, so the extent
                // they subtract is computed from the already-updated spec and group.
                foreach (var (key, value) in changes.OrderBy(p => KeyGroup(p.Key)))
                {
                    // Every key is tried and each failure is recorded under its key, so the window
                    // can flag all bad fields at once rather than only the first.
                    if (!TrySetValue(candidate, candidateAttached, key, value, out var error)) errors[key] = error;
                }
                // The summary message is a prefix plus the first recorded error, and the full
                // per-key map is returned alongside it.
                if (errors.Count > 0) return ParamApplyResult.Fail(GetCachedString1658() + errors.Values.First(), errors);

                // The candidate must also build without errors before the callback runs. The
                // builder's messages are joined into one failure text.
                var preview = CabinetBuilder.Build(candidate);
                if (!preview.Ok) return ParamApplyResult.Fail(string.Join(GetCachedString728(), preview.Errors), null);

                // The callback receives the candidate and the candidate's group copy, which group
                // keys may have changed. It may hand back a replacement spec and an updated group.
                var (ok, message, result, group) = onCommitWithGroup(candidate, candidateAttached?.Group);
                if (!ok) return ParamApplyResult.Fail(message, null);

                // The callback's result wins over the candidate when it is non-null. It is cloned
                // so that later edits never alias an object the caller holds.
                committedSpec = (result ?? candidate).Clone();
                // When the callback returns a group, the placement is rebuilt around a clone of
                // that group. The member is re-found by ProductId, falling back to the old member,
                // and the old X/Z offsets are kept. Otherwise the candidate's group edits are
                // adopted directly.
                if (group != null && committedAttached != null)
                    committedAttached = new ElevationPlacement(group.Clone(),
                        group.Find(committedAttached.Member.ProductId) ?? committedAttached.Member,
                        committedAttached.MemberOuterX, committedAttached.MemberZ);
                else if (candidateAttached != null) committedAttached = candidateAttached.Copy();
                // After a commit, working restarts from the committed state so the preview matches
                // what was saved.
                working = committedSpec.Clone();
                workingAttached = committedAttached?.Copy();
                // A fresh sheet is returned so the Overridden/Inherited states, the visible
                // sections and the shelf blocks reflect the committed values.
                return ParamApplyResult.Success(message, BuildParamSheet(committedSpec, title, subtitle, committedAttached),
                    Preview(committedSpec, null, committedAttached));
            }

            // 恢复默认:清掉覆盖值后提交。
            ParamApplyResult ResetParam(string key)
            {
                // A reset edits a clone of the committed spec only, and it skips the build check
                // that ApplyBatch performs.
                var candidate = committedSpec.Clone();
                // This key clears every override at once: kick height and setback, door count and
                // split, shelf heights, hinge positions, tweaks and thickness overrides.
                if (key == GetCachedString585())
                {
                    candidate.KickHeight = null;
                    candidate.KickSetback = null;
                    candidate.DoorCount = null;
                    candidate.DoorSplit = null;
                    candidate.ShelfZ.Clear();
                    candidate.HingeZ.Clear();
                    candidate.Tweaks.Clear();
                    candidate.ThicknessOverride.Clear();
                }
                else if (key == GetCachedString221()) candidate.KickHeight = null;
                else if (key == GetCachedString223()) candidate.KickSetback = null;
                else if (key == GetCachedString171()) candidate.DoorCount = null;
                else if (key.StartsWith(GetCachedString388(), StringComparison.Ordinal)) candidate.ThicknessOverride.Remove(key);
                else if (key.StartsWith(GetCachedString262(), StringComparison.Ordinal) && key.EndsWith(GetCachedString264(), StringComparison.Ordinal))
                {
                    // Shelf keys are split on '.', and the second segment is the shelf index text
                    // used as the ShelfZ key by Shelves and TrySetSpecValue.
                    var shelf = key.Split('.', StringSplitOptions.None)[1];
                    candidate.ShelfZ.Remove(shelf);
                }

                // The committed group copy is passed unchanged, because a reset never edits group
                // values.
                var (ok, message, result, group) = onCommitWithGroup(candidate, committedAttached?.Group);
                if (!ok) return ParamApplyResult.Fail(message, null);

                // As in ApplyBatch, the callback's spec wins over the candidate and is cloned
                // before being stored.
                committedSpec = (result ?? candidate).Clone();
                // There is no candidate-group fallback here. When the callback returns no group,
                // committedAttached keeps its previous value.
                if (group != null && committedAttached != null)
                    committedAttached = new ElevationPlacement(group.Clone(),
                        group.Find(committedAttached.Member.ProductId) ?? committedAttached.Member,
                        committedAttached.MemberOuterX, committedAttached.MemberZ);
                // Working is reset to the new committed state so the next preview starts from it.
                working = committedSpec.Clone();
                workingAttached = committedAttached?.Copy();
                return ParamApplyResult.Success(message, BuildParamSheet(committedSpec, title, subtitle, committedAttached),
                    Preview(committedSpec, null, committedAttached));
            }
        }

        /// <summary>
        /// Returns the sort rank ApplyBatch uses. Rank 0 covers group-prefixed and added-board
        /// keys, 1 the filler cover flag, 2 the filler and end-panel style keys, 3 everything else,
        /// and 4 the outer W/D/H keys, which are applied last.
        /// </summary>
        private static int KeyGroup(string k)
        {
            if (k.StartsWith(GetCachedString141(), StringComparison.Ordinal)
             || k.StartsWith(GetCachedString142(), StringComparison.Ordinal)) return 0;
            if (k == GetCachedString143()) return 1;
            // This rank matches the style keys FillerBlock builds as prefix + side + suffix, so
            // style changes run before that side's numeric fields.
            if (k.StartsWith(GetCachedString144(), StringComparison.Ordinal) && k.EndsWith(GetCachedString145(), StringComparison.Ordinal)) return 2;
            return k == GetCachedString146() || k == GetCachedString147() || k == GetCachedString148() ? 4 : 3;
        }
        #region Build → ParamSheet

        /// <summary>
        /// Builds the cabinet once and shares the result with Shelves, CoverDoors and Preview, so
        /// the whole sheet costs a single build.
        /// </summary>
        public static ParamSheet BuildParamSheet(CabinetSpec c, string title, string subtitle, ElevationPlacement? attached = null)
        {
            // The build's Ok flag is not checked here. Its boards are used as they come for shelf
            // heights, door cell sizes and preview rectangles.
            var existingBuild = CabinetBuilder.Build(c);
            var sections = new List<ParamSection>
            {
                Dims(c, attached), Structure(c), Back(c), Kick(c), Filler(c), Shelves(c, existingBuild),
                Limits(c)
            };
            // The decor section appears only when the cabinet is in a group or has added boards,
            // since otherwise it would have no blocks.
            if (attached != null || c.Added.Count > 0) sections.Add(Decor(c, attached));
            // The door-cover section appears only when there are cell doors, which is why the
            // window's initial door selection can find nothing.
            if (c.CellDoors.Count > 0) sections.Add(CoverDoors(c, existingBuild));
            return new ParamSheet
            {
                Title = title,
                Subtitle = subtitle,
                Preview = Preview(c, existingBuild, attached),
                Sections = sections
            };
        }

        /// <summary>
        /// Outer-size fields plus wall gap, wall preset, shelf count and door count. When the
        /// cabinet sits in a group, the sizes are shown as totals that include the group's extra
        /// extent.
        /// </summary>
        private static ParamSection Dims(CabinetSpec c, ElevationPlacement? attached = null)
        {
            // A lone cabinet gets zero extras, so its totals equal the raw width, depth and
            // height. With a placement, for example width 600 and ExtraW 20, the field shows 620
            // and its range becomes MinWidth+20 to MaxWidth+20.
            var outer = attached?.ComputeOuterExtent(c) ?? new ElevationEngine.OuterExtent(c.Width, c.Depth, c.Height, 0, 0, 0);
            // Labels switch only when an extra exceeds 1e-6, so floating-point noise does not mark
            // a lone cabinet as extended.
            var section = new ParamSection
            {
                Key = GetCachedString149(), Title = GetCachedString150(), Wide = true, Columns = 2,
                Fields =
                {
                    Fld(GetCachedString146(), outer.ExtraW > 1e-6 ? GetCachedString151() : GetCachedString25(),
                        outer.TotalW, c.Limits.MinWidth + outer.ExtraW, c.Limits.MaxWidth + outer.ExtraW, GetCachedString146(),
                        FormatValueRange(GetCachedString31(), c.Width, outer.ExtraW, c.Limits.MinWidth, c.Limits.MaxWidth, GetCachedString2()), GetCachedString152()),
                    Fld(GetCachedString147(), outer.ExtraD > 1e-6 ? GetCachedString153() : GetCachedString28(),
                        outer.TotalD, c.Limits.MinDepth + outer.ExtraD, c.Limits.MaxDepth + outer.ExtraD, GetCachedString147(),
                        FormatValueRange(GetCachedString31(), c.Depth, outer.ExtraD, c.Limits.MinDepth, c.Limits.MaxDepth, GetCachedString154()), GetCachedString152()),
                    Fld(GetCachedString148(), outer.ExtraH > 1e-6 ? GetCachedString155() : GetCachedString29(),
                        outer.TotalH, c.Limits.MinHeight + outer.ExtraH, c.Limits.MaxHeight + outer.ExtraH, GetCachedString148(),
                        FormatValueRange(GetCachedString31(), c.Height, outer.ExtraH, c.Limits.MinHeight, c.Limits.MaxHeight, GetCachedString2()), GetCachedString152()),
                    Fld(GetCachedString156(), GetCachedString157(),
                        c.WallGap, 0, 500, GetCachedString156(), GetCachedString158(), GetCachedString152()),
                    new ParamField { Key = GetCachedString159(), Label = GetCachedString160(),
                        Kind = ParamFieldKind.Enum, PreviewKey = GetCachedString161(),
                        Value = c.Wall.ToString(),
                        Options = new[] { GetCachedString162(), GetCachedString163(), GetCachedString164(), GetCachedString165(), GetCachedString166() },
                        State = ParamState.Default },
                    Fld(GetCachedString167(), GetCachedString168(),
                        c.ShelfCount, 0, 20, GetCachedString169(), GetCachedString2(), GetCachedString170())
                }
            };
            // Door count is Inherited while the spec leaves it null. The note then shows the
            // effective count and the maximum single-door width that drive the automatic choice.
            section.Fields.Add(new ParamField
            {
                Key = GetCachedString171(), Label = GetCachedString172(),
                Kind = ParamFieldKind.Enum,
                Value = DoorCountText(c.DoorCount),
                Options = new[] { GetCachedString173(), GetCachedString174(), GetCachedString175(), GetCachedString176() },
                State = c.DoorCount.HasValue ? ParamState.Overridden : ParamState.Inherited,
                PreviewKey = GetCachedString177(),
                Note = c.DoorCount.HasValue
                    ? GetCachedString2()
                    : GetCachedString178() + c.EffectiveDoorCount + GetCachedString179()
                      + c.MaxSingleDoorWidth.ToString(GetCachedString26()) + GetCachedString180()
            });
            return section;
        }

        /// <summary>
        /// Carcass, door and back thicknesses, plus one field per board-type thickness override.
        /// </summary>
        private static ParamSection Structure(CabinetSpec c)
        {
            // Each Thk field shows the effective thickness from c.T(key) and is marked Overridden
            // only when ThicknessOverride holds that key. ResetParam removes the entry to fall
            // back to the inherited value.
            return new ParamSection
            {
                Key = GetCachedString181(), Title = GetCachedString30(), Note = GetCachedString182(), Wide = true, Columns = 3,
                Fields =
                {
                    Fld(GetCachedString183(), GetCachedString184(), c.Thickness, 5, 60, GetCachedString183(), GetCachedString2(), GetCachedString152()),
                    Fld(GetCachedString185(), GetCachedString186(), c.DoorThickness, 5, 60, GetCachedString177(), GetCachedString2(), GetCachedString152()),
                    Fld(GetCachedString187(), GetCachedString188(), c.BackThickness, 3, 40, GetCachedString189(), GetCachedString2(), GetCachedString152()),
                    Thk(GetCachedString190(), GetCachedString191()),
                    Thk(GetCachedString192(), GetCachedString193()),
                    Thk(GetCachedString194(), GetCachedString195()),
                    Thk(GetCachedString196(), GetCachedString197()),
                    Thk(GetCachedString36(), GetCachedString198()),
                    Thk(GetCachedString199(), GetCachedString200()),
                    Thk(GetCachedString34(), GetCachedString201()),
                    Thk(GetCachedString202(), GetCachedString203()),
                    Thk(GetCachedString204(), GetCachedString205())
                }
            };

            // 板件厚度覆盖:有覆盖值时标为已改。
            ParamField Thk(string key, string label) => new ParamField
            {
                Key = key, Label = label, Value = Fmt(c.T(key)), Unit = GetCachedString152(), Min = 1, Max = 80,
                PreviewKey = key,
                State = c.ThicknessOverride.ContainsKey(key) ? ParamState.Overridden : ParamState.Inherited
            };
        }

        /// <summary>
        /// Top and bottom cover flags, back style, back inset and groove depth.
        /// </summary>
        private static ParamSection Back(CabinetSpec c)
        {
            // The inset field is shown only while the back style is the third option, which ToText
            // and TrySetSpecValue both map to BackStyle.None.
            return new ParamSection
            {
                Key = GetCachedString206(), Title = GetCachedString207(), Columns = 1,
                Fields =
                {
                    Flag(GetCachedString208(), GetCachedString209(), c.TopCoversSides, GetCachedString210()),
                    Flag(GetCachedString211(), GetCachedString212(), c.BottomCoversSides, GetCachedString213()),
                    new ParamField { Key = GetCachedString214(), Label = GetCachedString38(),
                        Kind = ParamFieldKind.Enum, PreviewKey = GetCachedString189(),
                        Value = ToText(c.BackStyle),
                        Options = new[] { GetCachedString63(), GetCachedString61(), GetCachedString62() },
                        State = ParamState.Default },
                    new ParamField { Key = GetCachedString215(), Label = GetCachedString216(),
                        Value = Fmt(c.BackInset), Unit = GetCachedString152(), Min = 0, Max = 200,
                        PreviewKey = GetCachedString189(), ShowIfKey = GetCachedString214(), ShowIfValues = new[] { GetCachedString63() },
                        State = ParamState.Default },
                    Fld(GetCachedString217(), GetCachedString218(), c.BackGroove, 0, 20,
                        GetCachedString189(), GetCachedString2(), GetCachedString152())
                }
            };
        }

        /// <summary>
        /// Besides the kick fields, this section also carries door overlay, door gaps, single-door
        /// hinge side and the handle toggle.
        /// </summary>
        private static ParamSection Kick(CabinetSpec c)
        {
            // Kick height and setback show effective values and are Inherited while the spec
            // fields are null. The hinge field shows the Left option for HingeSide.Left and the
            // other option for anything else.
            return new ParamSection
            {
                Key = GetCachedString219(), Title = GetCachedString220(), Columns = 1,
                Fields =
                {
                    new ParamField { Key = GetCachedString221(), Label = GetCachedString222(),
                        Value = Fmt(c.EffectiveKickHeight), Unit = GetCachedString152(), Min = 0, Max = 400,
                        PreviewKey = GetCachedString221(),
                        State = c.KickHeight.HasValue ? ParamState.Overridden : ParamState.Inherited },
                    new ParamField { Key = GetCachedString223(), Label = GetCachedString224(),
                        Value = Fmt(c.EffectiveKickSetback), Unit = GetCachedString152(), Min = 0, Max = 300,
                        PreviewKey = GetCachedString221(),
                        State = c.KickSetback.HasValue ? ParamState.Overridden : ParamState.Inherited },
                    Flag(GetCachedString225(), GetCachedString226(), c.RearKick, GetCachedString221()),
                    Fld(GetCachedString227(), GetCachedString228(), c.RearKickInset, 0, 200,
                        GetCachedString221(), GetCachedString2(), GetCachedString152()),
                    Flag(GetCachedString229(), GetCachedString230(), c.ContinuousKick, GetCachedString221()),
                    Fld(GetCachedString231(), GetCachedString232(), c.KickStretcherMaxSpan, 0, 3000,
                        GetCachedString221(), GetCachedString233(), GetCachedString152()),
                    new ParamField { Key = GetCachedString234(), Label = GetCachedString235(),
                        Kind = ParamFieldKind.Enum, PreviewKey = GetCachedString177(),
                        Value = ToText(c.Overlay),
                        Options = new[] { GetCachedString60(), GetCachedString58(), GetCachedString59() },
                        State = ParamState.Default },
                    Fld(GetCachedString236(), GetCachedString237(), c.DoorGap, 0, 20,
                        GetCachedString177(), GetCachedString2(), GetCachedString152()),
                    Fld(GetCachedString238(), GetCachedString239(), c.DoorBackGap, 0, 20,
                        GetCachedString177(), GetCachedString2(), GetCachedString152()),
                    new ParamField { Key = GetCachedString240(), Label = GetCachedString241(),
                        Kind = ParamFieldKind.Enum, PreviewKey = GetCachedString177(),
                        Value = c.SingleDoorHinge == HingeSide.Left ? GetCachedString243() : GetCachedString242(),
                        Options = new[] { GetCachedString243(), GetCachedString242() }, State = ParamState.Default },
                    Flag(GetCachedString244(), GetCachedString245(), c.Handle.Enabled, GetCachedString177())
                }
            };
        }

        /// <summary>
        /// A section-level toggle for whether top and bottom fillers cover the sides, followed by
        /// one block each for left, right, top and bottom.
        /// </summary>
        private static ParamSection Filler(CabinetSpec c)
        {
            // Side blocks use the last end panel listed for that side, matching the LastOrDefault
            // lookups in TrySetSpecValue.
            return new ParamSection
            {
                Key = GetCachedString246(), Title = GetCachedString247(), Note = GetCachedString248(), Wide = true, Columns = 1,
                Kind = ParamSectionKind.Blocks,
                Fields = { new ParamField { Key = GetCachedString143(), Label = GetCachedString249(),
                    Kind = ParamFieldKind.Enum, Value = c.FillerTopBottomCoversSides ? GetCachedString251() : GetCachedString250(),
                    Options = new[] { GetCachedString250(), GetCachedString251() }, PreviewKey = GetCachedString252(), State = ParamState.Default,
                    Note = c.FillerTopBottomCoversSides ? GetCachedString254() : GetCachedString253() } },
                Blocks =
                {
                    FillerBlock(GetCachedString255(), GetCachedString256(), true, c.EndPanels.LastOrDefault(e => e.Left), c.LeftFiller),
                    FillerBlock(GetCachedString257(), GetCachedString258(), true, c.EndPanels.LastOrDefault(e => !e.Left), c.RightFiller),
                    FillerBlock(GetCachedString183(), GetCachedString259(), false, null, c.TopFiller),
                    FillerBlock(GetCachedString260(), GetCachedString261(), false, null, c.BottomFiller)
                }
            };

            // 单侧区块:侧边可选端板(两种样式)或杂件;顶/底只有杂件。
            ParamBlock FillerBlock(string side, string title, bool isSide, EndPanel? ep, FillerSpec? filler)
            {
                // TrySetSpecValue later splits these keys on '.' and expects three segments,
                // taking the side from the second segment.
                var styleKey = string.Concat(GetCachedString144(), side, GetCachedString145());
                var previewKey = string.Concat(GetCachedString144(), side);
                // On the sides, an existing end panel wins over any filler when the current style
                // is chosen, because SideStyleText checks the panel first.
                var style = isSide ? SideStyleText(ep, filler) : ToText(filler?.Style ?? FillerStyle.None);
                // Sides offer two end-panel styles in addition to none, strip and panel. Top and
                // bottom offer only none, strip and panel.
                var options = isSide
                    ? new[] { GetCachedString162(), GetCachedString390(), GetCachedString391(), GetCachedString392(), GetCachedString393() }
                    : new[] { GetCachedString162(), GetCachedString392(), GetCachedString393() };
                var fields = new List<ParamField>
                {
                    new ParamField { Key = styleKey, Label = GetCachedString419(), Kind = ParamFieldKind.Enum, PreviewKey = previewKey,
                        Value = style, Options = options, State = ParamState.Default, Dropdown = isSide }
                };
                // End-panel fields appear only for panel styles through ShowIfKey. Some show for
                // both panel styles, one only for the plain style and two only for the haitang
                // style. Without a panel the defaults are cabinet thickness, gap 1, reveal 0,
                // haitang reveal 5, flat 4 and back extra 0.
                if (isSide)
                {
                    var panelStyles = new[] { GetCachedString390(), GetCachedString391() };
                    var plainStyles = new[] { GetCachedString390() };
                    var haitangStyles = new[] { GetCachedString391() };
                    fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString420()), GetCachedString30(),
                        ep?.Thickness ?? c.Thickness, 5, 60, previewKey, panelStyles, styleKey, GetCachedString2()));
                    fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString421()), GetCachedString422(),
                        ep?.CabinetGap ?? 1, 0, 30, previewKey, panelStyles, styleKey, GetCachedString423()));
                    fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString424()), GetCachedString425(),
                        ep?.FrontReveal ?? 0, -20, 50, previewKey, plainStyles, styleKey, GetCachedString426()));
                    fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString427()), GetCachedString428(),
                        ep?.HaitangReveal ?? 5, 1, 30, previewKey, haitangStyles, styleKey, GetCachedString429()));
                    fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString430()), GetCachedString431(),
                        ep?.HaitangFlat ?? 4, 0, 20, previewKey, haitangStyles, styleKey, GetCachedString432()));
                    fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString433()), GetCachedString434(),
                        ep?.BackExtra ?? 0, -200, 300, previewKey, panelStyles, styleKey, GetCachedString435()));
                    fields.Add(new ParamField { Key = string.Concat(GetCachedString144(), side, GetCachedString436()), Label = GetCachedString437(),
                        Kind = ParamFieldKind.Toggle, Value = ep?.RearFiller == true ? GetCachedString410() : GetCachedString409(),
                        PreviewKey = previewKey, ShowIfKey = styleKey, ShowIfValues = panelStyles,
                        State = ParamState.Default, Hint = GetCachedString438() });
                }
                // Strip and wide-panel fields are kept separate and each is shown only for its own
                // style.
                var stripStyles = new[] { GetCachedString392() };
                var wideStyles = new[] { GetCachedString393() };
                // The strip width field shows the filler's width only when the filler is currently
                // a strip, and 9 otherwise. The wide width shows it only for a panel filler, and
                // 60 otherwise. This keeps a 60 mm panel width from showing up as a strip width.
                var stripWidth = filler != null && filler.Style == FillerStyle.Strip ? filler.Width : 9;
                var wideWidth = filler != null && filler.Style == FillerStyle.Panel ? filler.Width : 60;
                fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString312()), GetCachedString439(),
                    stripWidth, 2, 300, previewKey, stripStyles, styleKey, GetCachedString2()));
                // Both depth fields read the same filler.Depth, with 80 as the fallback when there
                // is no filler.
                fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString313()), GetCachedString440(),
                    filler?.Depth ?? 80, 10, 300, previewKey, stripStyles, styleKey, GetCachedString2()));
                fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString441()), GetCachedString439(),
                    wideWidth, 20, 300, previewKey, wideStyles, styleKey, GetCachedString2()));
                fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString442()), GetCachedString440(),
                    filler?.Depth ?? 80, 20, 300, previewKey, wideStyles, styleKey, GetCachedString2()));
                fields.Add(CreateConditionalNumericField(string.Concat(GetCachedString144(), side, GetCachedString443()), GetCachedString444(),
                    filler?.Thickness ?? c.Thickness, 5, 40, previewKey, wideStyles, styleKey, GetCachedString445()));
                // The block key doubles as its preview key, so selecting the block highlights that
                // side's boards.
                return new ParamBlock
                {
                    Key = previewKey, Title = title, PreviewKey = previewKey,
                    EmptyNote = isSide ? GetCachedString447() : GetCachedString446(),
                    Fields = fields
                };
            }
        }

        /// <summary>
        /// One block per shelf, from 0 to ShelfCount-1, each with a single height field bounded by
        /// the cabinet height.
        /// </summary>
        private static ParamSection Shelves(CabinetSpec c, CabinetBuild build)
        {
            var blocks = new List<ParamBlock>();
            for (var i = 0; i < c.ShelfCount; i++)
            {
                // The built board's bottom Z is preferred. If the builder produced no board with
                // that shelf id, the stored override is used, or 0 when there is none.
                var board = build.Boards.FirstOrDefault(b => b.Id == CabinetIds.Shelf(i));
                var z = board == null
                    ? (c.ShelfZ.TryGetValue(i.ToString(Inv), out var stored) ? stored : 0)
                    : board.Min.Z;
                // The field is Overridden only when ShelfZ holds the invariant index text, the
                // same key that TrySetSpecValue writes.
                var overridden = c.ShelfZ.ContainsKey(i.ToString(Inv));
                blocks.Add(new ParamBlock
                {
                    Key = string.Concat(GetCachedString262(), i.ToString()),
                    Title = GetCachedString263() + (i + 1),
                    PreviewKey = GetCachedString262() + i,
                    Fields =
                    {
                        new ParamField { Key = GetCachedString262() + i + GetCachedString264(), Label = GetCachedString265(),
                            Value = Fmt(z), Unit = GetCachedString152(), Min = 0, Max = c.Height,
                            PreviewKey = GetCachedString262() + i,
                            State = overridden ? ParamState.Overridden : ParamState.Inherited }
                    }
                });
            }
            return new ParamSection { Key = GetCachedString266(), Title = GetCachedString267(), Kind = ParamSectionKind.Shelves, Blocks = blocks };
        }

        /// <summary>
        /// Editable min/max bounds for outer width, depth and height. These are the bounds that
        /// Dims adds the extra extent to.
        /// </summary>
        private static ParamSection Limits(CabinetSpec c)
        {
            return new ParamSection
            {
                Key = GetCachedString268(), Title = GetCachedString24(), Columns = 2,
                Fields =
                {
                    Fld(GetCachedString269(), GetCachedString270(),
                        c.Limits.MinWidth, 50, 5000, GetCachedString146(), GetCachedString2(), GetCachedString152()),
                    Fld(GetCachedString271(), GetCachedString272(),
                        c.Limits.MaxWidth, 50, 5000, GetCachedString146(), GetCachedString2(), GetCachedString152()),
                    Fld(GetCachedString273(), GetCachedString274(),
                        c.Limits.MinDepth, 50, 2000, GetCachedString147(), GetCachedString2(), GetCachedString152()),
                    Fld(GetCachedString275(), GetCachedString276(),
                        c.Limits.MaxDepth, 50, 2000, GetCachedString147(), GetCachedString2(), GetCachedString152()),
                    Fld(GetCachedString277(), GetCachedString278(),
                        c.Limits.MinHeight, 50, 5000, GetCachedString148(), GetCachedString2(), GetCachedString152()),
                    Fld(GetCachedString279(), GetCachedString280(),
                        c.Limits.MaxHeight, 50, 5000, GetCachedString148(), GetCachedString2(), GetCachedString152())
                }
            };
        }

        // 每个门扇生成四条边的覆盖条目。
        private static ParamSection CoverDoors(CabinetSpec c, CabinetBuild build)
        {
            // Each door cover entry gets the cell size from the door's own built boards when there
            // are any.
            var covers = new List<DoorCoverSpec>();
            for (var i = 0; i < c.CellDoors.Count; i++)
            {
                var door = c.CellDoors[i];
                // Boards are matched by id prefix: prefix + door id + separator, the same stem the
                // cover field keys use.
                var boards = build.Boards.Where(b => b.Id.StartsWith(GetCachedString408() + door.Id + GetCachedString1091(), StringComparison.Ordinal)).ToList();
                // The fallback width is max(200, W - 2T). For example, W 600 and T 18 give 564.
                var cellWidth = boards.Count > 0
                    ? boards.Max(b => b.Max.X) - boards.Min(b => b.Min.X)
                    : Math.Max(200, c.Width - 2 * c.Thickness);
                // The fallback height is max(200, H - kick - 2T). For example, H 720, kick 100 and
                // T 18 give 584.
                var cellHeight = boards.Count > 0
                    ? boards.Max(b => b.Max.Z) - boards.Min(b => b.Min.Z)
                    : Math.Max(200, c.Height - c.EffectiveKickHeight - 2 * c.Thickness);
                var spec = new DoorCoverSpec
                {
                    Id = door.Id,
                    Title = GetCachedString281() + (i + 1) + GetCachedString282() + door.Count + GetCachedString283(),
                    CellWidth = cellWidth,
                    CellHeight = cellHeight,
                    BoardThickness = c.Thickness,
                    Gap = door.RevealLeft,
                    DoorCount = door.Count
                };
                // Four edges are added in top, bottom, left, right order. Shared is always false,
                // and the auto value is the same first overlay option for every edge.
                spec.Edges.Add(CreateEdge(GetCachedString284(), GetCachedString183(), door.TopCover, GetCachedString285(), false, GetCachedString60()));
                spec.Edges.Add(CreateEdge(GetCachedString286(), GetCachedString260(), door.BottomCover, GetCachedString287(), false, GetCachedString60()));
                spec.Edges.Add(CreateEdge(GetCachedString288(), GetCachedString255(), door.LeftCover, GetCachedString289(), false, GetCachedString60()));
                spec.Edges.Add(CreateEdge(GetCachedString290(), GetCachedString257(), door.RightCover, GetCachedString291(), false, GetCachedString60()));
                covers.Add(spec);

                // The field key is prefix + door id + separator + part, which TrySetSpecValue
                // splits into three segments. The value is the enum name, parsed back with
                // Enum.TryParse, and Auto counts as Inherited.
                DoorCoverEdge CreateEdge(string side, string part, DoorEdgeCover cover, string board, bool shared, string autoValue) => new DoorCoverEdge
                {
                    Side = side, Board = board, Shared = shared, AutoValue = autoValue,
                    Field = new ParamField
                    {
                        Key = GetCachedString408() + door.Id + GetCachedString1091() + part,
                        Label = side + GetCachedString1656(),
                        Kind = ParamFieldKind.Enum,
                        Value = cover.ToString(),
                        Options = new[] { GetCachedString60(), GetCachedString58(), GetCachedString59(), GetCachedString868() },
                        State = cover == DoorEdgeCover.Auto ? ParamState.Inherited : ParamState.Overridden
                    }
                };
            }
            return new ParamSection { Key = GetCachedString292(), Title = GetCachedString293(), Kind = ParamSectionKind.DoorCovers, DoorCovers = covers };
        }

        // 装饰:台面/吊墙底板/组内自由板/附加板。
        private static ParamSection Decor(CabinetSpec c, ElevationPlacement? attached)
        {
            // Group blocks are added first, then one block per added board. With no placement,
            // only added boards appear.
            var blocks = new List<ParamBlock>();
            if (attached != null)
            {
                var g = attached.Group;
                // Countertop settings appear only for counter-layer members. A thickness of zero
                // or less is shown as 20, the same default TrySetValue writes when the countertop
                // is enabled.
                if (attached.Member.Layer == ElevationLayer.Counter)
                {
                    var ct = g.CounterThickness > 0 ? g.CounterThickness : 20;
                    blocks.Add(new ParamBlock
                    {
                        Key = GetCachedString294(), Title = GetCachedString295(), PreviewKey = GetCachedString294(),
                        Fields =
                        {
                            Flag(GetCachedString296(), GetCachedString297(), g.CountertopEnabled, GetCachedString294()),
                            Fld(GetCachedString298(), GetCachedString299(), ct, 5, 100, GetCachedString294(), GetCachedString300(), GetCachedString152()),
                            Fld(GetCachedString301(), GetCachedString302(), g.CountertopOverhang, 0, 200, GetCachedString294(), GetCachedString303(), GetCachedString152())
                        }
                    });
                }
                // Bottom-panel settings appear only for wall-layer members, with 18 standing in
                // for a thickness of zero or less.
                if (attached.Member.Layer == ElevationLayer.Wall)
                {
                    var bt = g.WallBottomPanelThickness > 0 ? g.WallBottomPanelThickness : 18;
                    blocks.Add(new ParamBlock
                    {
                        Key = GetCachedString304(), Title = GetCachedString305(), PreviewKey = GetCachedString304(),
                        Fields =
                        {
                            Flag(GetCachedString306(), GetCachedString307(), g.WallBottomPanelEnabled, GetCachedString304()),
                            Fld(GetCachedString308(), GetCachedString197(), bt, 5, 60, GetCachedString304(), GetCachedString309(), GetCachedString152())
                        }
                    });
                }
                // Free boards are keyed by their index in FreeBoards, which TrySetValue parses
                // back and range-checks.
                for (var i = 0; i < g.FreeBoards.Count; i++)
                {
                    var fb = g.FreeBoards[i];
                    // In a group of one member, every free board is listed. Otherwise only boards
                    // near this member are listed: the X span must touch the member's span widened
                    // by 25 on each side, and the Z ranges must overlap within 1. For example, a
                    // member at X 1000 with width 600 accepts boards reaching into 975..1625.
                    if (g.Members.Count <= 1
                        || (fb.X + fb.Width >= attached.MemberOuterX - 25
                            && fb.X <= attached.MemberOuterX + c.Width + 25
                            && Math.Min(fb.Z + fb.Height, attached.MemberZ + c.Height) > Math.Max(fb.Z, attached.MemberZ) - 1))
                    {
                        var key = GetCachedString310() + i;
                        blocks.Add(new ParamBlock
                        {
                            Key = key, Title = GetCachedString311() + fb.Name, PreviewKey = key,
                            Fields =
                            {
                                Fld(key + GetCachedString312(), GetCachedString25(), fb.Width, 1, 5000, key, GetCachedString2(), GetCachedString152()),
                                Fld(key + GetCachedString313(), GetCachedString28(), fb.Depth, 1, 2000, key, GetCachedString2(), GetCachedString152()),
                                Fld(key + GetCachedString314(), GetCachedString29(), fb.Height, 1, 5000, key, GetCachedString2(), GetCachedString152()),
                                Fld(key + GetCachedString315(), GetCachedString316(), fb.X, -5000, 10000, key, GetCachedString2(), GetCachedString152()),
                                Fld(key + GetCachedString317(), GetCachedString318(), fb.Y, -1000, 2000, key, GetCachedString2(), GetCachedString152()),
                                Fld(key + GetCachedString264(), GetCachedString319(), fb.Z, -5000, 10000, key, GetCachedString2(), GetCachedString152())
                            }
                        });
                    }
                }
            }
            // Each added board gets a position field limited to the width for vertical boards and
            // to the height otherwise.
            foreach (var add in c.Added)
            {
                var vertical = add.Kind == AddedKind.Vertical;
                // The shown thickness falls back to the effective thickness of the vertical or
                // horizontal board key when the added board has none of its own.
                var defaultThickness = c.T(vertical ? GetCachedString199() : GetCachedString36());
                var id = GetCachedString142() + add.Id;
                blocks.Add(new ParamBlock
                {
                    Key = id, Title = GetCachedString320() + add.Name, PreviewKey = id,
                    Fields =
                    {
                        Fld(id + GetCachedString321(), vertical ? GetCachedString323() : GetCachedString322(), add.Pos, 0,
                            vertical ? c.Width : c.Height, id, GetCachedString2(), GetCachedString152()),
                        Fld(id + GetCachedString324(), GetCachedString30(), add.Thickness.GetValueOrDefault(defaultThickness), 5, 80,
                            id, GetCachedString2(), GetCachedString152())
                    }
                });
            }
            return new ParamSection
            {
                Key = GetCachedString325(), Title = GetCachedString326(), Note = GetCachedString327(), Wide = true, Columns = 1,
                Kind = ParamSectionKind.Blocks, Blocks = blocks
            };
        }

        /// <summary>
        /// Turns the built boards into front elevation and top plan rectangles, then adds group
        /// decor and widens the preview bounds to fit it.
        /// </summary>
        private static ParamPreview Preview(CabinetSpec c, CabinetBuild? existingBuild = null, ElevationPlacement? attached = null)
        {
            // A build passed in by BuildParamSheet is reused, and a new build is made only when
            // none is given.
            var build = existingBuild ?? CabinetBuilder.Build(c);
            var elevation = new List<PreviewRect>();
            var plan = new List<PreviewRect>();
            foreach (var board in build.Boards)
            {
                // End panels and fillers use the filler style. Backs, plus boards with one id
                // prefix, use the back style. Everything else uses the body style.
                var style = board.Role == BoardRole.EndPanel || board.Role == BoardRole.Filler
                    ? PreviewStyle.Filler
                    : board.Role == BoardRole.Back || board.Id.StartsWith(GetCachedString328(), StringComparison.Ordinal)
                        ? PreviewStyle.Back
                        : PreviewStyle.Body;
                string previewKey;
                switch (board.Role)
                {
                    case BoardRole.LeftSide: previewKey = GetCachedString329(); break;
                    case BoardRole.RightSide: previewKey = GetCachedString330(); break;
                    case BoardRole.Top: previewKey = GetCachedString331(); break;
                    case BoardRole.Bottom: previewKey = GetCachedString332(); break;
                    case BoardRole.Door: previewKey = GetCachedString333(); break;
                    case BoardRole.Back: previewKey = GetCachedString334(); break;
                    case BoardRole.EndPanel: previewKey = GetCachedString335(); break;
                    case BoardRole.Other:
                        // Role Other is split by id, exact match or prefix, into several preview
                        // keys, with a catch-all key for the rest.
                        if (board.Id == GetCachedString336() || board.Id.StartsWith(GetCachedString337(), StringComparison.Ordinal)) previewKey = GetCachedString338();
                        else if (board.Id == GetCachedString339() || board.Id.StartsWith(GetCachedString340(), StringComparison.Ordinal)) previewKey = GetCachedString341();
                        else if (board.Id.StartsWith(GetCachedString342(), StringComparison.Ordinal)) previewKey = GetCachedString343();
                        else if (board.Id.StartsWith(GetCachedString344(), StringComparison.Ordinal)) previewKey = GetCachedString345();
                        else previewKey = GetCachedString252();
                        break;
                    // Shelves with a non-negative index get a composite key built from their
                    // index, so they link to that shelf's block. Roles not listed fall back to the
                    // board id.
                    case BoardRole.Shelf when board.Index >= 0:
                        previewKey = GetCachedString346() + board.Index + GetCachedString347() + board.Index + GetCachedString348();
                        break;
                    default: previewKey = board.Id; break;
                }
                // Added boards always get the added prefix, whatever role-based key was chosen
                // above.
                if (CabinetIds.IsAdded(board.Id)) previewKey = GetCachedString142() + board.Id;
                // The elevation view uses X across and Z up.
                elevation.Add(new PreviewRect(board.Min.X, board.Min.Z, board.Size(Axis.X), board.Size(Axis.Z), board.Name, previewKey, style));
                // The plan view flips Y so that Depth - Max.Y is the distance from the front. For
                // example, with depth 580 a board reaching Y 580 starts at 0.
                plan.Add(new PreviewRect(board.Min.X, c.Depth - board.Max.Y, board.Size(Axis.X), board.Size(Axis.Y), board.Name, previewKey, style));
            }

            var width = c.Width;
            var height = c.Height;
            var depth = c.Depth;
            if (attached != null)
            {
                var g = attached.Group;
                // An enabled countertop is drawn on top of the cabinet at Z = Height. Negative
                // overhang is clamped to 0 before extending the plan depth.
                if (attached.Member.Layer == ElevationLayer.Counter && g.CountertopEnabled)
                {
                    var ct = g.CounterThickness > 0 ? g.CounterThickness : 20;
                    var ov = Math.Max(0, g.CountertopOverhang);
                    elevation.Add(new PreviewRect(0, c.Height, c.Width, ct, GetCachedString349(), GetCachedString350(), PreviewStyle.Body));
                    plan.Add(new PreviewRect(0, 0, c.Width, c.Depth + ov, GetCachedString349(), GetCachedString351(), PreviewStyle.Back));
                    height = Math.Max(height, c.Height + ct);
                    depth = Math.Max(depth, c.Depth + ov);
                }
                // An enabled wall bottom panel is drawn below the cabinet at Z = -thickness, and
                // the preview height grows by the same amount.
                if (attached.Member.Layer == ElevationLayer.Wall && g.WallBottomPanelEnabled)
                {
                    var bt = g.WallBottomPanelThickness > 0 ? g.WallBottomPanelThickness : 18;
                    elevation.Add(new PreviewRect(0, -bt, c.Width, bt, GetCachedString352(), GetCachedString353(), PreviewStyle.Body));
                    height = Math.Max(height, c.Height + bt);
                }
            }

            // PlanOffset carries the wall gap so the plan view can place the cabinet away from the
            // wall.
            return new ParamPreview
            {
                Width = width, Height = height, Depth = depth, PlanOffset = c.WallGap,
                Elevation = elevation, Plan = plan
            };
        }
        #endregion
        #region 回传 → Spec

        // 组件相关键(台面/吊墙底板/自由板)、附加板、外形尺寸先处理;其余交给单柜字段。
        private static bool TrySetValue(CabinetSpec c, ElevationPlacement? attached, string key, string value, out string error)
        {
            // The result is true unless a value fails to parse or breaks a range. Unknown or
            // unmatched keys are silently accepted so a batch is not blocked by them.
            error = GetCachedString2();
            // Group keys are accepted but ignored when the cabinet is not in a group, since there
            // is no group to write to.
            if (key.StartsWith(GetCachedString141(), StringComparison.Ordinal))
            {
                if (attached == null) return true;
                var g = attached.Group;
                if (key == GetCachedString296())
                {
                    // Turning the countertop on when its thickness is zero or less sets the same
                    // default of 20 that Decor and Preview display.
                    g.CountertopEnabled = ParamText.IsOn(value);
                    if (g.CountertopEnabled && g.CounterThickness <= 0) g.CounterThickness = 20;
                    return true;
                }
                if (key == GetCachedString298())
                {
                    // Thickness must parse and be strictly positive, while overhang may be zero.
                    if (!Num(out var thickness) || thickness <= 0) { error = GetCachedString354(); return false; }
                    g.CounterThickness = thickness; return true;
                }
                if (key == GetCachedString301())
                {
                    if (!Num(out var overhang) || overhang < 0) { error = GetCachedString355(); return false; }
                    g.CountertopOverhang = overhang; return true;
                }
                if (key == GetCachedString306())
                {
                    g.WallBottomPanelEnabled = ParamText.IsOn(value);
                    // Enabling the wall bottom panel with no thickness sets the default of 18 used
                    // elsewhere.
                    if (g.WallBottomPanelEnabled && g.WallBottomPanelThickness <= 0) g.WallBottomPanelThickness = 18;
                    return true;
                }
                if (key == GetCachedString308())
                {
                    if (!Num(out var panel) || panel <= 0) { error = GetCachedString356(); return false; }
                    g.WallBottomPanelThickness = panel; return true;
                }
                // Free-board keys need four segments, a matching second segment and an in-range
                // index. Any other group key falls through to success without changes.
                var segs = key.Split('.', StringSplitOptions.None);
                if (segs.Length == 4 && segs[1] == GetCachedString357() && int.TryParse(segs[2], NumberStyles.Integer, Inv, out var fbIdx) && fbIdx >= 0 && fbIdx < g.FreeBoards.Count)
                {
                    // Width, depth and height must be positive, while X, Y and Z take any finite
                    // value.
                    if (!Num(out var fv)) { error = GetCachedString358(); return false; }
                    var fb = g.FreeBoards[fbIdx];
                    var field = segs[3];
                    if (field == GetCachedString359())
                    {
                        if (fv <= 0) { error = GetCachedString365(); return false; }
                        fb.Width = fv;
                    }
                    else if (field == GetCachedString360())
                    {
                        if (fv <= 0) { error = GetCachedString366(); return false; }
                        fb.Depth = fv;
                    }
                    else if (field == GetCachedString361())
                    {
                        if (fv <= 0) { error = GetCachedString367(); return false; }
                        fb.Height = fv;
                    }
                    else if (field == GetCachedString362()) fb.X = fv;
                    else if (field == GetCachedString363()) fb.Y = fv;
                    else if (field == GetCachedString364()) fb.Z = fv;
                    return true;
                }
                return true;
            }
            // Added-board keys have three segments. An id no longer in Added, or an unknown field
            // name, is accepted without changes.
            if (key.StartsWith(GetCachedString142(), StringComparison.Ordinal))
            {
                var parts = key.Split('.', StringSplitOptions.None);
                if (parts.Length == 3)
                {
                    var added = c.Added.FirstOrDefault(a => a.Id == parts[1]);
                    if (added == null) return true;
                    if (!Num(out var av)) { error = GetCachedString358(); return false; }
                    if (parts[2] == GetCachedString368()) added.Pos = av;
                    else if (parts[2] == GetCachedString369())
                    {
                        if (av <= 0) { error = GetCachedString370(); return false; }
                        added.Thickness = av;
                    }
                }
                return true;
            }
            // For grouped cabinets, outer sizes are stored as inner sizes by subtracting the
            // extent extra. For example, 620 typed with ExtraW 20 stores Width 600. Lone cabinets
            // go to TrySetSpecValue instead.
            if (attached != null && (key == GetCachedString146() || key == GetCachedString147() || key == GetCachedString148()))
            {
                if (!Num(out var outer)) { error = GetCachedString371(); return false; }
                var extent = attached.ComputeOuterExtent(c);
                if (key == GetCachedString146()) c.Width = outer - extent.ExtraW;
                else if (key == GetCachedString147()) c.Depth = outer - extent.ExtraD;
                else c.Height = outer - extent.ExtraH;
                return true;
            }
            return TrySetSpecValue(c, key, value, out error);

            // Trims the text, parses it with the invariant float style, and rejects NaN and
            // infinities. A null value is replaced by the fallback string first.
            bool Num(out double parsed) =>
                double.TryParse((value ?? GetCachedString2()).Trim(), NumberStyles.Float, Inv, out parsed) && Utility.IsFinite(parsed);
        }

        /// <summary>
        /// Writes one field of the cabinet spec itself, validating signs where a field requires it.
        /// Unrecognized keys fall through to success.
        /// </summary>
        private static bool TrySetSpecValue(CabinetSpec c, string key, string value, out string error)
        {
            error = GetCachedString2();
            switch (key)
            {
                // W, D and H are checked only for being finite numbers, so any bounds beyond that
                // must come from elsewhere, such as the build check in ApplyBatch.
                case "W":
                    if (!Num(out var width)) { error = GetCachedString372(); return false; }
                    c.Width = width; return true;
                case "D":
                    if (!Num(out var depth)) { error = GetCachedString373(); return false; }
                    c.Depth = depth; return true;
                case "H":
                    if (!Num(out var height)) { error = GetCachedString374(); return false; }
                    c.Height = height; return true;
                case "T":
                    if (!Num(out var thickness) || thickness <= 0) { error = GetCachedString370(); return false; }
                    c.Thickness = thickness; return true;
                // Any positive kick height removes the bottom filler. Choosing a bottom filler
                // style sets the kick to 0, so the two do not coexist.
                case "K":
                    if (!Num(out var kick) || kick < 0) { error = GetCachedString381(); return false; }
                    c.KickHeight = kick;
                    if (kick > 0) c.BottomFiller = null;
                    return true;
            }
            if (key == GetCachedString156())
            {
                if (!Num(out var wg) || wg < 0) { error = GetCachedString375(); return false; }
                c.WallGap = wg; return true;
            }
            if (key == GetCachedString159())
            {
                // An unparseable wall preset leaves the current preset and still reports success.
                if (Enum.TryParse<WallPreset>(value, out var wp)) c.Wall = wp;
                return true;
            }
            if (key == GetCachedString167())
            {
                // Accepts 0 to 20 and then rounds with the default to-even rule. For example, 2.5
                // stores 2 and 3.5 stores 4.
                if (!Num(out var sc) || sc < 0 || sc > 20) { error = GetCachedString376(); return false; }
                c.ShelfCount = (int)Math.Round(sc); return true;
            }
            if (key == GetCachedString171())
            {
                // Options map to null (automatic), 0, 1 or 2 doors. Any other text keeps the
                // current value.
                c.DoorCount = value == GetCachedString173() ? null
                    : value == GetCachedString174() ? 0
                    : value == GetCachedString175() ? 1
                    : value == GetCachedString176() ? 2
                    : c.DoorCount;
                return true;
            }
            if (key == GetCachedString185())
            {
                if (!Num(out var v) || v <= 0) { error = GetCachedString377(); return false; }
                c.DoorThickness = v; return true;
            }
            if (key == GetCachedString187())
            {
                if (!Num(out var v) || v <= 0) { error = GetCachedString378(); return false; }
                c.BackThickness = v; return true;
            }
            if (key == GetCachedString214())
            {
                // Only the two known options set Solid or Wrap, and any other text means no back.
                c.BackStyle = value == GetCachedString61() ? BackStyle.Solid : value == GetCachedString62() ? BackStyle.Wrap : BackStyle.None;
                return true;
            }
            if (key == GetCachedString215())
            {
                if (!Num(out var v) || v < 0) { error = GetCachedString379(); return false; }
                c.BackInset = v; return true;
            }
            if (key == GetCachedString217())
            {
                if (!Num(out var v) || v < 0) { error = GetCachedString380(); return false; }
                c.BackGroove = v; return true;
            }
            if (key == GetCachedString208()) { c.TopCoversSides = ParamText.IsOn(value); return true; }
            if (key == GetCachedString211()) { c.BottomCoversSides = ParamText.IsOn(value); return true; }
            if (key == GetCachedString143()) { c.FillerTopBottomCoversSides = value == GetCachedString251(); return true; }
            if (key == GetCachedString223())
            {
                if (!Num(out var v) || v < 0) { error = GetCachedString382(); return false; }
                c.KickSetback = v; return true;
            }
            if (key == GetCachedString225()) { c.RearKick = ParamText.IsOn(value); return true; }
            if (key == GetCachedString227())
            {
                if (!Num(out var v) || v < 0) { error = GetCachedString383(); return false; }
                c.RearKickInset = v; return true;
            }
            if (key == GetCachedString229()) { c.ContinuousKick = ParamText.IsOn(value); return true; }
            if (key == GetCachedString231())
            {
                if (!Num(out var v) || v < 0) { error = GetCachedString384(); return false; }
                c.KickStretcherMaxSpan = v; return true;
            }
            if (key == GetCachedString234())
            {
                c.Overlay = value == GetCachedString58() ? DoorOverlay.HalfCoverLeft : value == GetCachedString59() ? DoorOverlay.HalfCoverRight : DoorOverlay.FullCover;
                return true;
            }
            if (key == GetCachedString236())
            {
                if (!Num(out var v) || v < 0) { error = GetCachedString385(); return false; }
                c.DoorGap = v; return true;
            }
            if (key == GetCachedString238())
            {
                if (!Num(out var v) || v < 0) { error = GetCachedString386(); return false; }
                c.DoorBackGap = v; return true;
            }
            if (key == GetCachedString240()) { c.SingleDoorHinge = value == GetCachedString242() ? HingeSide.Right : HingeSide.Left; return true; }
            if (key == GetCachedString244()) { c.Handle.Enabled = ParamText.IsOn(value); return true; }
            // Limit values are checked only for being finite. Min is not compared against max
            // here.
            if (key == GetCachedString269()) { if (!Num(out var v)) { error = GetCachedString387(); return false; } c.Limits.MinWidth = v; return true; }
            if (key == GetCachedString271()) { if (!Num(out var v)) { error = GetCachedString387(); return false; } c.Limits.MaxWidth = v; return true; }
            if (key == GetCachedString273()) { if (!Num(out var v)) { error = GetCachedString387(); return false; } c.Limits.MinDepth = v; return true; }
            if (key == GetCachedString275()) { if (!Num(out var v)) { error = GetCachedString387(); return false; } c.Limits.MaxDepth = v; return true; }
            if (key == GetCachedString277()) { if (!Num(out var v)) { error = GetCachedString387(); return false; } c.Limits.MinHeight = v; return true; }
            if (key == GetCachedString279()) { if (!Num(out var v)) { error = GetCachedString387(); return false; } c.Limits.MaxHeight = v; return true; }

            // 板件厚度覆盖
            if (key.StartsWith(GetCachedString388(), StringComparison.Ordinal))
            {
                if (!Num(out var v) || v <= 0) { error = GetCachedString370(); return false; }
                c.SetThickness(key, v); return true;
            }
            // 层板高度
            if (key.StartsWith(GetCachedString262(), StringComparison.Ordinal) && key.EndsWith(GetCachedString264(), StringComparison.Ordinal))
            {
                if (!Num(out var v)) { error = GetCachedString374(); return false; }
                var shelf = key.Split('.', StringSplitOptions.None)[1];
                c.ShelfZ[shelf] = v;
                return true;
            }
            // 端板/杂件
            if (key.StartsWith(GetCachedString144(), StringComparison.Ordinal))
            {
                // Keys need three segments: prefix, side and field. Other lengths fall through and
                // are accepted without changes.
                var parts = key.Split('.', StringSplitOptions.None);
                if (parts.Length == 3)
                {
                    var side = parts[1];
                    var field = parts[2];
                    var isLeft = side == GetCachedString255();
                    var isRight = side == GetCachedString257();
                    var isSide = isLeft | isRight;
                    // Style changes for a side either switch it to an end panel or to a filler
                    // style. The other kind of part on that side is removed.
                    if (field == GetCachedString389())
                    {
                        if (isSide)
                        {
                            // Choosing a panel style clears the side filler, then creates the end
                            // panel or updates its haitang flag.
                            if (value == GetCachedString390() || value == GetCachedString391())
                            {
                                if (isLeft) c.LeftFiller = null;
                                else c.RightFiller = null;
                                GetEndPanel(value == GetCachedString391());
                            }
                            else
                            {
                                // Choosing a filler style removes that side's end panels. A filler
                                // is created even for the none style, with its style set to none.
                                c.EndPanels.RemoveAll(e => e.Left == isLeft);
                                var style = value == GetCachedString392() ? FillerStyle.Strip : value == GetCachedString393() ? FillerStyle.Panel : FillerStyle.None;
                                var filler = GetFiller(style);
                                // The width is snapped when switching styles. A panel narrower
                                // than 20 becomes 60 and a strip wider than 30 becomes 9, so
                                // switching from a 9 mm strip yields a 60 mm panel.
                                if (style == FillerStyle.Panel && filler.Width < 20) filler.Width = 60;
                                else if (style == FillerStyle.Strip && filler.Width > 30) filler.Width = 9;
                            }
                        }
                        else
                        {
                            var style = value == GetCachedString392() ? FillerStyle.Strip : value == GetCachedString393() ? FillerStyle.Panel : FillerStyle.None;
                            var filler = GetFiller(style);
                            if (style == FillerStyle.Panel && filler.Width < 20) filler.Width = 60;
                            else if (style == FillerStyle.Strip && filler.Width > 30) filler.Width = 9;
                            // A non-none bottom filler forces the kick height to 0, the reverse of
                            // the rule in the K case.
                            if (side == GetCachedString260() && style != FillerStyle.None) c.KickHeight = 0;
                        }
                        return true;
                    }
                    // End-panel numeric and toggle fields do nothing when the side has no end
                    // panel yet. In a batch they run after the style key (rank 2), which can
                    // create the panel.
                    if (field == GetCachedString394() || field == GetCachedString395() || field == GetCachedString396()
                        || field == GetCachedString397() || field == GetCachedString398() || field == GetCachedString399()
                        || field == GetCachedString400())
                    {
                        var ep = c.EndPanels.LastOrDefault(e => e.Left == isLeft);
                        if (ep == null) return true;
                        if (field == GetCachedString400())
                        {
                            ep.RearFiller = ParamText.IsOn(value);
                            return true;
                        }
                        // Thickness and haitang reveal must be positive, cabinet gap and flat must
                        // be non-negative, and front reveal and back extra take any finite value.
                        if (!Num(out var ev)) { error = GetCachedString358(); return false; }
                        if (field == GetCachedString394())
                        {
                            if (ev <= 0) { error = GetCachedString370(); return false; }
                            ep.Thickness = ev;
                        }
                        else if (field == GetCachedString397())
                        {
                            if (ev < 0) { error = GetCachedString386(); return false; }
                            ep.CabinetGap = ev;
                        }
                        else if (field == GetCachedString398()) ep.FrontReveal = ev;
                        else if (field == GetCachedString395())
                        {
                            if (ev <= 0) { error = GetCachedString401(); return false; }
                            ep.HaitangReveal = ev;
                        }
                        else if (field == GetCachedString396())
                        {
                            if (ev < 0) { error = GetCachedString402(); return false; }
                            ep.HaitangFlat = ev;
                        }
                        else if (field == GetCachedString399()) ep.BackExtra = ev;
                        return true;
                    }
                    // The remaining fields edit the filler. GetFiller without a style creates one
                    // if the side has none but leaves its style unchanged.
                    var target = GetFiller();
                    if (!Num(out var fv)) { error = GetCachedString358(); return false; }
                    // Strip and wide-panel fields use different key names for width and depth, but
                    // both write the same filler's Width and Depth.
                    if (field == GetCachedString359() || field == GetCachedString403())
                    {
                        if (fv <= 0) { error = GetCachedString406(); return false; }
                        target.Width = fv;
                    }
                    else if (field == GetCachedString360() || field == GetCachedString404())
                    {
                        if (fv <= 0) { error = GetCachedString407(); return false; }
                        target.Depth = fv;
                    }
                    else if (field == GetCachedString405())
                    {
                        if (fv <= 0) { error = GetCachedString370(); return false; }
                        target.Thickness = fv;
                    }
                    return true;

                    // Lazily creates the filler for the side, marking top and bottom fillers as
                    // TopBottom. Any side that is not left, right or top is treated as the bottom.
                    FillerSpec GetFiller(FillerStyle? style = null)
                    {
                        FillerSpec filler;
                        if (side == GetCachedString255()) filler = c.LeftFiller ??= new FillerSpec();
                        else if (side == GetCachedString257()) filler = c.RightFiller ??= new FillerSpec();
                        else if (side == GetCachedString183()) filler = c.TopFiller ??= new FillerSpec { TopBottom = true };
                        else filler = c.BottomFiller ??= new FillerSpec { TopBottom = true };
                        if (style.HasValue) filler.Style = style.Value;
                        return filler;
                    }

                    // An existing panel is removed along with any other panel on the same side and
                    // added back at the end. This collapses duplicates to one, and LastOrDefault
                    // keeps finding it.
                    EndPanel GetEndPanel(bool haitang)
                    {
                        var panel = c.EndPanels.LastOrDefault(e => e.Left == isLeft);
                        if (panel == null)
                        {
                            panel = new EndPanel { Left = isLeft, Thickness = c.Thickness, Haitang = haitang };
                            c.EndPanels.Add(panel);
                        }
                        else
                        {
                            c.EndPanels.RemoveAll(e => e.Left == isLeft);
                            panel.Haitang = haitang;
                            c.EndPanels.Add(panel);
                        }
                        return panel;
                    }
                }
            }
            // 柜门分割覆盖 → 逐边写回
            if (key.StartsWith(GetCachedString408(), StringComparison.Ordinal))
            {
                // Door cover keys have three segments: prefix, door id and edge part. An unknown
                // door or an unparseable enum value falls through to success.
                var parts = key.Split('.', StringSplitOptions.None);
                if (parts.Length == 3)
                {
                    var door = c.CellDoors.FirstOrDefault(d => d.Id == parts[1]);
                    if (door != null && Enum.TryParse<DoorEdgeCover>(value, out var cover))
                    {
                        var edge = parts[2];
                        if (edge == GetCachedString183()) door.TopCover = cover;
                        else if (edge == GetCachedString260()) door.BottomCover = cover;
                        else if (edge == GetCachedString255()) door.LeftCover = cover;
                        else if (edge == GetCachedString257()) door.RightCover = cover;
                        return true;
                    }
                }
            }
            // Keys matched by no branch end here and are reported as applied.
            return true;

            bool Num(out double parsed) =>
                double.TryParse((value ?? GetCachedString2()).Trim(), NumberStyles.Float, Inv, out parsed) && Utility.IsFinite(parsed);
        }
        #endregion
        #region ParamField 工厂

        /// <summary>
        /// Plain numeric field in Default state, with the value formatted by Fmt and optional
        /// bounds.
        /// </summary>
        private static ParamField Fld(string key, string label, double value, double? min, double? max,
            string previewKey = "", string hint = "", string unit = "mm") => new ParamField
        {
            Key = key, Label = label, Value = Fmt(value), Unit = unit, Min = min, Max = max,
            PreviewKey = previewKey, Hint = hint, State = ParamState.Default
        };

        /// <summary>
        /// On/off toggle whose value is one of two fixed option strings, which the setters read
        /// back through ParamText.IsOn.
        /// </summary>
        private static ParamField Flag(string key, string label, bool on, string previewKey = "") => new ParamField
        {
            Key = key, Label = label, Kind = ParamFieldKind.Toggle,
            Value = on ? GetCachedString410() : GetCachedString409(),
            PreviewKey = previewKey, State = ParamState.Default
        };

        /// <summary>
        /// Numeric field shown only while the field named by showIfKey holds one of showIfValues.
        /// It uses a fixed editor width of 58.
        /// </summary>
        internal static ParamField CreateConditionalNumericField(string key, string label, double value, double min, double max,
            string previewKey, string[] showIfValues, string showIfKey, string hint = "") => new ParamField
        {
            Key = key, Label = label, Value = Fmt(value), Unit = GetCachedString152(), Min = min, Max = max,
            PreviewKey = previewKey, ShowIfKey = showIfKey, ShowIfValues = showIfValues,
            State = ParamState.Default, EditorWidth = 58, Hint = hint
        };

        /// <summary>
        /// With a positive extra, the text shows the inner value, the extra and the shifted range.
        /// For example, value 600, extra 20 and limits 300..1200 show 600, 20 and 320..1220.
        /// Without an extra, it shows the plain range, prefixed by the note when one is given.
        /// </summary>
        internal static string FormatValueRange(string label, double value, double extra, double min, double max, string note = "")
        {
            if (extra > 1e-6)
                return GetCachedString412() + label + GetCachedString413() + Fmt(value) + GetCachedString414() + Fmt(extra)
                    + GetCachedString415() + (min + extra).ToString(GetCachedString26()) + GetCachedString27()
                    + (max + extra).ToString(GetCachedString26()) + GetCachedString416();
            if (note.Length <= 0)
                return GetCachedString417() + min.ToString(GetCachedString26()) + GetCachedString27() + max.ToString(GetCachedString26());
            return note + GetCachedString418() + min.ToString(GetCachedString26()) + GetCachedString27() + max.ToString(GetCachedString26());
        }

        /// <summary>
        /// All displayed numbers use one format string under the invariant culture, so they parse
        /// back through Num unchanged.
        /// </summary>
        private static string Fmt(double v) => v.ToString(GetCachedString411(), Inv);

        /// <summary>
        /// Null means automatic. Counts above 2 have no option of their own and are shown as the
        /// two-door option.
        /// </summary>
        private static string DoorCountText(int? count)
        {
            if (!count.HasValue) return GetCachedString173();
            switch (count.Value)
            {
                case 0: return GetCachedString174();
                case 1: return GetCachedString175();
                case 2: return GetCachedString176();
                default: return GetCachedString176();
            }
        }

        /// <summary>
        /// Solid and Wrap have their own options, and every other value shows the third option.
        /// </summary>
        private static string ToText(BackStyle style)
        {
            switch (style)
            {
                case BackStyle.Solid: return GetCachedString61();
                case BackStyle.Wrap: return GetCachedString62();
                default: return GetCachedString63();
            }
        }

        /// <summary>
        /// Full cover and any unlisted overlay value share the first option.
        /// </summary>
        private static string ToText(DoorOverlay overlay)
        {
            switch (overlay)
            {
                case DoorOverlay.HalfCoverLeft: return GetCachedString58();
                case DoorOverlay.HalfCoverRight: return GetCachedString59();
                default: return GetCachedString60();
            }
        }

        /// <summary>
        /// Strip and panel have their own options, and none or any other style shows the none
        /// option.
        /// </summary>
        private static string ToText(FillerStyle style)
        {
            switch (style)
            {
                case FillerStyle.Strip: return GetCachedString392();
                case FillerStyle.Panel: return GetCachedString393();
                default: return GetCachedString162();
            }
        }

        /// <summary>
        /// An end panel takes priority over a filler on the same side. Without a panel, the filler
        /// style is shown, or none when there is no filler.
        /// </summary>
        private static string SideStyleText(EndPanel? ep, FillerSpec? filler)
        {
            if (ep == null) return ToText(filler?.Style ?? FillerStyle.None);
            return ep.Haitang ? GetCachedString391() : GetCachedString390();
        }
        #endregion
    }
}
