/*
 * Supplies a fixed sample composer model and a ComposerHost whose Apply checks a model with
 * ComposerLayout.Compute. Build returns a new model on each call, with five cabinet groups and
 * three free boards. Host can record every model passed to Apply before the layout check, so the
 * list also keeps models that are rejected.
 */
using Texts = Localization.UiText;
using System.Collections.Generic;

namespace Zennevio.Workbench.Composer;

/// <summary>DemoComposer — 데모 구성 모델과 적용 콜백.</summary>
public static class DemoComposer
{
    public static ComposerModel Build()
    {
        // Group widths use three modes: one fixed at 900, one module-based with value 50, and
        // three automatic. Board positions are absolute; for example, the top board starts at X 28
        // and spans 3572, which ends it at 3600, the total length.
        return new ComposerModel
        {
            Id = Texts.fao(), Name = Texts.fap(),
            TotalLength = 3600, TotalHeight = 2400, TotalDepth = 600, WallGap = 10,
            BaseHeight = 800, WallBottom = 1500, TopLine = 2200, WallDepth = 350, LeftTrim = 10,
            LeftClosure = Texts.faq(), RightClosure = Texts.edv(), TopClosure = Texts.far(), BottomClosure = Texts.fas(),
            Groups =
            {
                new ComposerGroup { Id = Texts.fat(), Name = Texts.fau(), Kind = ComposerKind.Tall, Door = ComposerDoor.Double, WidthMode = ComposerWidthMode.Fixed, WidthValue = 900 },
                new ComposerGroup { Id = Texts.fav(), Name = Texts.faw(), Kind = ComposerKind.Base, Door = ComposerDoor.Drawer, WidthMode = ComposerWidthMode.Auto },
                new ComposerGroup { Id = Texts.fax(), Name = Texts.fay(), Kind = ComposerKind.Wall, Door = ComposerDoor.Double, WidthMode = ComposerWidthMode.Auto },
                new ComposerGroup { Id = Texts.faz(), Name = Texts.fba(), Kind = ComposerKind.Tall, Door = ComposerDoor.Double, WidthMode = ComposerWidthMode.Auto },
                new ComposerGroup { Id = Texts.fbb(), Name = Texts.fbc(), Kind = ComposerKind.Tall, Door = ComposerDoor.Single, WidthMode = ComposerWidthMode.Module, WidthValue = 50, RightPanel = true },
            },
            Boards =
            {
                new FreeBoard { Id = Texts.fbd(), Name = Texts.fbe(), X = 8, Z = 0, Width = 18, Height = 2400, Thickness = 18, Depth = 600, Joint = FreeBoardJoint.SideOverTop },
                new FreeBoard { Id = Texts.fbf(), Name = Texts.far(), X = 28, Z = 2200, Width = 3572, Height = 18, Thickness = 18, Depth = 600, Joint = FreeBoardJoint.Miter45 },
                new FreeBoard { Id = Texts.fbg(), Name = Texts.fbh(), X = 928, Z = 800, Width = 884, Height = 25, Thickness = 25, Depth = 600, Joint = FreeBoardJoint.TopOverSide },
            },
        };
    }

    public static ComposerHost Host(List<ComposerModel>? applied = null)
    {
        return new ComposerHost
        {
            Apply = model =>
            {
                // The model is recorded before the layout runs, so failed models are kept too. A
                // clone is stored instead of the passed instance.
                applied?.Add(model.Clone());
                var layout = ComposerLayout.Compute(model);
                // On failure only the first layout error is returned. On success the message
                // reports the group and board counts between localized texts. The third tuple item
                // is null in both cases.
                if (!layout.Ok) return (false, layout.Errors[0], null);
                return (true, $"{Texts.fmu()}{model.Groups.Count}{Texts.fmv()}{model.Boards.Count}{Texts.fmw()}", null);
            },
        };
    }
}
