/*
 * Builds an editable parameter sheet and a two-view preview drawing from two string maps, one of
 * entered values and one of defaults. Defaults() produces the baseline map, Initial() copies it
 * and changes three entries, and Build pairs them so every field knows its shown value and whether
 * it follows or overrides the default. Each read goes through the same chain: entered value, then
 * default, then a fixed fallback (0 for numbers, UiText.cvj() for text). ShelfDistances and
 * InnerHeight are shared by Build and BuildPreview, so the shelf table and the drawing always
 * agree on shelf positions for the same inputs.
 */
using System;
using System.Collections.Generic;
using UiText = Localization.UiText;

namespace Zennevio.Workbench.Params;

/// <summary>
/// Stateless: every method rebuilds its result from the dictionaries passed in, so nothing carries
/// over between calls.
/// </summary>
public static class DemoParams
{
    /// <summary>
    /// Formats a number through ParamText.Num for the shelf notes and shelf position values built
    /// in Build.
    /// </summary>
    private static string N(double value)
    {
        return ParamText.Num(value);
    }

    /// <summary>
    /// Returns a new map on each call, so callers such as Initial may change it freely. The ordinal
    /// comparer means keys must match exactly, with no case or culture folding.
    /// </summary>
    public static Dictionary<string, string> Defaults()
    {
        // Indexer-style initializers assign rather than Add, so a repeated key here would keep the
        // last value instead of throwing.
        var d = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [UiText.dkt()] = UiText.doh(), [UiText.dla()] = UiText.eat(), [UiText.diy()] = UiText.eau(),
            [UiText.eav()] = UiText.doe(), [UiText.eaw()] = UiText.eax(), [UiText.eay()] = UiText.doe(),
            [UiText.eaz()] = UiText.eba(), [UiText.ebb()] = UiText.dob(), [UiText.ebc()] = UiText.ebd(),
            [UiText.ebe()] = UiText.dnv(), [UiText.ebf()] = UiText.dnv(), [UiText.ebg()] = UiText.dnv(),
            [UiText.ebh()] = UiText.dnv(), [UiText.ebi()] = UiText.dnv(), [UiText.ebj()] = UiText.dnv(),
            [UiText.ebk()] = UiText.ebl(), [UiText.ebm()] = UiText.dnv(), [UiText.ebn()] = UiText.dnv(),
            [UiText.ebo()] = UiText.ebp(), [UiText.ebq()] = UiText.ebr(), [UiText.ebs()] = UiText.ebt(),
            [UiText.ebu()] = UiText.ebv(), [UiText.dpm()] = UiText.dpo(), [UiText.ebw()] = UiText.ebx(),
            [UiText.eby()] = UiText.ebx(), [UiText.dqd()] = UiText.ebz(), [UiText.dpy()] = UiText.dqa(),
            [UiText.eca()] = UiText.ecb(), [UiText.ecc()] = UiText.dob(), [UiText.ecd()] = UiText.ece(),
            [UiText.ecf()] = UiText.ebr(), [UiText.ecg()] = UiText.ebr(), [UiText.ech()] = UiText.ece(),
            [UiText.eci()] = UiText.ece(), [UiText.ecj()] = UiText.dqf(), [UiText.cxo()] = UiText.eck(),
            [UiText.ecl()] = UiText.doj(), [UiText.ecm()] = UiText.ecn(), [UiText.eco()] = UiText.ecp(),
            [UiText.ecq()] = UiText.ecp(), [UiText.dqj()] = UiText.dql(), [UiText.ecr()] = UiText.doe(),
            [UiText.ecs()] = UiText.ect(), [UiText.ecu()] = UiText.ecv(), [UiText.ecw()] = UiText.ecx(),
            [UiText.ecy()] = UiText.ecz(), [UiText.eda()] = UiText.dor(), [UiText.edb()] = UiText.edc(),
            [UiText.edd()] = UiText.duh(), [UiText.ede()] = UiText.edf(), [UiText.edg()] = UiText.edh(),
            [UiText.edi()] = UiText.dor(), [UiText.edj()] = UiText.edk(), [UiText.edl()] = UiText.ecp(),
            [UiText.edm()] = UiText.duh(), [UiText.edn()] = UiText.dor(), [UiText.edo()] = UiText.ecz(),
            [UiText.edp()] = UiText.edc(), [UiText.edq()] = UiText.edc(), [UiText.edr()] = UiText.dor()
        };
        // Generates the same set of suffixed keys for each of the four sections, as UiText.edt() +
        // section + suffix. Build and BuildPreview rebuild these exact concatenations to read them
        // back.
        foreach (var sec in new[] { UiText.djb(), UiText.eds(), UiText.dko(), UiText.dif() })
        {
            // Only the section equal to UiText.dif() starts in mode UiText.edw(). The other three
            // start in UiText.edv(), which BuildPreview skips for the side panels and for the top
            // piece.
            d[UiText.edt() + sec + UiText.edu()] = sec == UiText.dif() ? UiText.edw() : UiText.edv();
            d[UiText.edt() + sec + UiText.edx()] = UiText.ebl();
            d[UiText.edt() + sec + UiText.edy()] = UiText.ecp();
            d[UiText.edt() + sec + UiText.edz()] = UiText.ebr();
            d[UiText.edt() + sec + UiText.eea()] = UiText.ebx();
            d[UiText.edt() + sec + UiText.eeb()] = UiText.ebx();
            d[UiText.edt() + sec + UiText.eec()] = UiText.eed();
            d[UiText.edt() + sec + UiText.eee()] = UiText.ecp();
            d[UiText.edt() + sec + UiText.eef()] = UiText.ebr();
            d[UiText.edt() + sec + UiText.eeg()] = UiText.dnv();
            d[UiText.edt() + sec + UiText.eeh()] = UiText.dnv();
            d[UiText.edt() + sec + UiText.eei()] = UiText.ebx();
            d[UiText.edt() + sec + UiText.eej()] = UiText.ebr();
        }
        // These three plain keys are written after the loop, so they would overwrite any loop key
        // that happened to match.
        d[UiText.eek()] = UiText.eel();
        d[UiText.eem()] = UiText.een();
        d[UiText.eeo()] = UiText.eep();
        // Each edge key is UiText.eew() followed by the edge name, and the default value depends
        // only on how that name starts and ends.
        foreach (var edge in new[] { UiText.eeq(), UiText.eer(), UiText.ees(), UiText.eet(), UiText.dqu(), UiText.dqx(), UiText.eeu(), UiText.eev() })
        {
            // An edge name ending in UiText.eex() gets UiText.dqb(). So does a name that starts
            // with UiText.eey() and ends with UiText.eez(). Every other name gets UiText.dqa().
            d[UiText.eew() + edge] = edge.EndsWith(UiText.eex()) || (edge.StartsWith(UiText.eey()) && edge.EndsWith(UiText.eez()))
                ? UiText.dqb()
                : UiText.dqa();
        }
        // The caller owns the returned map. Nothing here keeps a reference to it.
        return d;
    }

    /// <summary>
    /// Because Build compares these entries with Defaults(), each of the three keys shows as
    /// Override unless its value here equals the default, or the key is absent from the defaults.
    /// </summary>
    public static Dictionary<string, string> Initial()
    {
        var d = Defaults();
        d[UiText.efa()] = UiText.efb();
        d[UiText.efc()] = UiText.efd();
        d[UiText.efe()] = UiText.dqc();
        return d;
    }

    /// <summary>
    /// Convenience overload. It builds fresh Initial and Defaults maps on every call.
    /// </summary>
    public static ParamSheet Build()
    {
        return Build(Initial(), Defaults());
    }

    /// <summary>
    /// Every field, note and bound is read from values first and defaults second. Changing one
    /// entry and calling Build again is enough to refresh hints, min/max limits and the preview,
    /// because this method keeps nothing between calls.
    /// </summary>
    public static ParamSheet Build(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> defaults)
    {
        double width = Number(values, defaults, UiText.dkt());
        double height = Number(values, defaults, UiText.diy());
        double singleDoorMax = Number(values, defaults, UiText.ecc());
        // Current is a local function declared further down. C# allows calling it before its
        // declaration.
        string doorMode = Current(UiText.dqd());
        // Uses the same rule as the automatic door count in BuildPreview: two doors only when
        // width exceeds the single-door maximum by more than 1e-6. For example, 900 against 900
        // gives 1, and 900.01 gives 2.
        int autoDoorCount = width > singleDoorMax + 0.000001 ? 2 : 1;
        var sheet = new ParamSheet { Title = UiText.eff(), Subtitle = UiText.efg() };

        // The three fields here take their min/max from the limit keys edited in the next section.
        // Their hints concatenate the current limit values, so the hint text tracks those limits
        // on every rebuild.
        var basic = new ParamSection { Key = UiText.efh(), Title = UiText.efi(), Note = UiText.efj() };
        // For example, if the values under eav() and eaw() are 300 and 2400, the hint shows both
        // values. The field gets Min 300 and Max 2400 through Number, which falls back to 0 when
        // neither map holds a parsable value.
        basic.Fields.Add(NumberField(UiText.dkt(), UiText.doy(), UiText.doz(),
            UiText.efk() + Current(UiText.eav()) + UiText.efl() + Current(UiText.eaw()) + UiText.efm() + Current(UiText.ecc()) + UiText.efn(),
            UiText.dkt(), Number(values, defaults, UiText.eav()), Number(values, defaults, UiText.eaw()), UiText.cvj(), null, UiText.cvj(), 0));
        basic.Fields.Add(NumberField(UiText.dla(), UiText.dpb(), UiText.doz(),
            UiText.efk() + Current(UiText.eay()) + UiText.efl() + Current(UiText.eaz()) + UiText.efo(),
            UiText.dla(), Number(values, defaults, UiText.eay()), Number(values, defaults, UiText.eaz()), UiText.cvj(), null, UiText.cvj(), 0));
        basic.Fields.Add(NumberField(UiText.diy(), UiText.dpe(), UiText.doz(),
            UiText.efk() + Current(UiText.ebb()) + UiText.efl() + Current(UiText.ebc()) + UiText.efp(),
            UiText.diy(), Number(values, defaults, UiText.ebb()), Number(values, defaults, UiText.ebc()), UiText.cvj(), null, UiText.cvj(), 0));
        sheet.Sections.Add(basic);

        // Each limit field's preview key points at the basic field it bounds, such as UiText.dkt()
        // for the first two.
        var limits = new ParamSection { Key = UiText.efq(), Title = UiText.efr(), Note = UiText.efs(), Columns = 2 };
        limits.Fields.Add(NumberField(UiText.eav(), UiText.eft(), UiText.doz(), UiText.cvj(), UiText.dkt(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        limits.Fields.Add(NumberField(UiText.eaw(), UiText.efu(), UiText.doz(), UiText.cvj(), UiText.dkt(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        limits.Fields.Add(NumberField(UiText.eay(), UiText.efv(), UiText.doz(), UiText.cvj(), UiText.dla(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        limits.Fields.Add(NumberField(UiText.eaz(), UiText.efw(), UiText.doz(), UiText.cvj(), UiText.dla(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        limits.Fields.Add(NumberField(UiText.ebb(), UiText.efx(), UiText.doz(), UiText.cvj(), UiText.diy(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        limits.Fields.Add(NumberField(UiText.ebc(), UiText.efy(), UiText.doz(), UiText.cvj(), UiText.diy(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        sheet.Sections.Add(limits);

        // Nine thickness fields in a wide, three-column section. BuildPreview reads the keys ebe()
        // through ebm() again as board thicknesses.
        var thickness = new ParamSection { Key = UiText.efz(), Title = UiText.ega(), Note = UiText.egb(), Wide = true, Columns = 3 };
        thickness.Fields.Add(NumberField(UiText.ebe(), UiText.dqq(), UiText.doz(), UiText.cvj(), UiText.egc(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        thickness.Fields.Add(NumberField(UiText.ebf(), UiText.dqt(), UiText.doz(), UiText.cvj(), UiText.egd(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        thickness.Fields.Add(NumberField(UiText.ebg(), UiText.dqv(), UiText.doz(), UiText.cvj(), UiText.eex(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        thickness.Fields.Add(NumberField(UiText.ebh(), UiText.dqy(), UiText.doz(), UiText.cvj(), UiText.eez(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        thickness.Fields.Add(NumberField(UiText.ebi(), UiText.cwa(), UiText.doz(), UiText.cvj(), UiText.cvz(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        thickness.Fields.Add(NumberField(UiText.ebj(), UiText.cwg(), UiText.doz(), UiText.cvj(), UiText.cwf(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        thickness.Fields.Add(NumberField(UiText.ebk(), UiText.cwv(), UiText.doz(), UiText.cvj(), UiText.cwu(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        thickness.Fields.Add(NumberField(UiText.ebm(), UiText.ege(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        thickness.Fields.Add(NumberField(UiText.ebn(), UiText.egf(), UiText.doz(), UiText.cvj(), UiText.egg(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        sheet.Sections.Add(thickness);

        // The fields below that use this array are shown only while the UiText.ebs() choice equals
        // UiText.ebt(). That is also the value Defaults gives that choice, so they start visible.
        string[] slotBackValues = { UiText.ebt() };
        var structure = new ParamSection { Key = UiText.egh(), Title = UiText.dqm(), Note = UiText.egi() };
        // BuildPreview treats any value other than UiText.egk() as full-height sides, so an
        // unexpected value draws the same way as UiText.ebp().
        structure.Fields.Add(ChoiceField(UiText.ebo(), UiText.egj(), new[] { UiText.ebp(), UiText.egk() }, UiText.egl(), UiText.egm(), UiText.cvj(), UiText.cvj(), null, false));
        structure.Fields.Add(NumberField(UiText.ebq(), UiText.egn(), UiText.doz(), UiText.ego(), UiText.egp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        // BuildPreview handles UiText.ebt() and UiText.egs() specially. Any other value, including
        // UiText.egr(), falls to the plain back-board layout.
        structure.Fields.Add(ChoiceField(UiText.ebs(), UiText.egq(), new[] { UiText.ebt(), UiText.egr(), UiText.egs() }, UiText.cwu(), UiText.cvj(), UiText.cvj(), UiText.cvj(), null, false));
        structure.Fields.Add(NumberField(UiText.ebu(), UiText.egt(), UiText.doz(), UiText.cvj(), UiText.cwu(), null, null, UiText.ebs(), slotBackValues, UiText.egu(), 0));
        structure.Fields.Add(NumberField(UiText.dpm(), UiText.egv(), UiText.doz(), UiText.cvj(), UiText.cwu(), null, null, UiText.ebs(), slotBackValues, UiText.cvj(), 0));
        structure.Fields.Add(NumberField(UiText.ebw(), UiText.egw(), UiText.doz(), UiText.cvj(), UiText.cwu(), null, null, UiText.ebs(), slotBackValues, UiText.egx(), 0));
        // Unlike its neighbours, this field stays visible for two of the three back options.
        structure.Fields.Add(NumberField(UiText.eby(), UiText.egy(), UiText.doz(), UiText.cvj(), UiText.cwu(), null, null, UiText.ebs(), new[] { UiText.ebt(), UiText.egr() }, UiText.egz(), 0));
        sheet.Sections.Add(structure);

        // Door settings. The mode and overlay choices here decide how many door rectangles
        // BuildPreview draws and where it places them.
        var doors = new ParamSection { Key = UiText.cwp(), Title = UiText.eha(), Note = UiText.ehb() };
        // The note shows the computed door count only when the door mode is UiText.ebz(), which is
        // its default. For example, when width exceeds the single-door maximum, the note contains
        // 2.
        doors.Fields.Add(ChoiceField(UiText.dqd(), UiText.dqe(), new[] { UiText.ebz(), UiText.ehc(), UiText.ehd(), UiText.ehe() }, UiText.cwp(), UiText.cvj(),
            doorMode == UiText.ebz() ? UiText.ehf() + autoDoorCount + UiText.ehg() : UiText.cvj(), UiText.cvj(), null, false));
        // BuildPreview places doors inside the opening for UiText.dqc(), on half the board for
        // UiText.dqb(), and on the full edge for anything else, including the default
        // UiText.dqa().
        doors.Fields.Add(ChoiceField(UiText.dpy(), UiText.dpz(), new[] { UiText.dqa(), UiText.dqb(), UiText.dqc() }, UiText.cwp(), UiText.cvj(), UiText.cvj(), UiText.cvj(), null, false));
        doors.Fields.Add(ChoiceField(UiText.eca(), UiText.ehh(), new[] { UiText.ecb(), UiText.ehi() }, UiText.cwp(), UiText.ehj(), UiText.cvj(), UiText.cvj(), null, false));
        doors.Fields.Add(NumberField(UiText.ecc(), UiText.ehk(), UiText.doz(), UiText.ehl(), UiText.ehm(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        doors.Fields.Add(NumberField(UiText.ecd(), UiText.ehn(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.eho(), 0));
        doors.Fields.Add(NumberField(UiText.ecf(), UiText.ehp(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        doors.Fields.Add(NumberField(UiText.ecg(), UiText.ehq(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        doors.Fields.Add(NumberField(UiText.ech(), UiText.ehr(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        doors.Fields.Add(NumberField(UiText.eci(), UiText.ehs(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        doors.Fields.Add(NumberField(UiText.ecj(), UiText.eht(), UiText.doz(), UiText.ehu(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        sheet.Sections.Add(doors);

        // Card-style section with one block per cover location. The four (section, title) pairs
        // match the four sections whose keys Defaults generates.
        var covers = new ParamSection { Key = UiText.ehv(), Title = UiText.ehw(), Note = UiText.ehx(), Wide = true, Kind = ParamSectionKind.Cards };
        foreach (var (sec, title) in new[] { (UiText.djb(), UiText.ehy()), (UiText.eds(), UiText.ehz()), (UiText.dko(), UiText.eia()), (UiText.dif(), UiText.eib()) })
        {
            // modeKey is the same concatenation Defaults writes with UiText.edu(). The dependent
            // fields in the block hang off it through ShowIfKey.
            string modeKey = UiText.edt() + sec + UiText.edu();
            string blockKey = UiText.edt() + sec;
            // Each array names the one mode value under which a group of number fields is shown,
            // so each block shows at most one group of mode fields.
            string[] coverValues = { UiText.eep() };
            string[] panelValues = { UiText.eic() };
            string[] wrapValues = { UiText.efb() };
            // The UiText.dif() block offers UiText.edw() instead of UiText.eic() in its mode
            // choice, and gets a different empty-state note.
            var block = new ParamBlock
            {
                Key = blockKey,
                Title = title,
                PreviewKey = blockKey,
                EmptyNote = sec == UiText.dif() ? UiText.eie() : UiText.eid(),
                Fields =
                {
                    ChoiceField(modeKey, UiText.eif(),
                        sec == UiText.dif()
                            ? new[] { UiText.edv(), UiText.edw(), UiText.eep(), UiText.efb() }
                            : new[] { UiText.edv(), UiText.eep(), UiText.eic(), UiText.efb() },
                        blockKey, UiText.cvj(), UiText.cvj(), UiText.cvj(), null, false)
                }
            };
            // These two plain keys, also set in Defaults, appear only in the UiText.dif() block
            // and only while its mode is UiText.edw().
            if (sec == UiText.dif())
            {
                block.Fields.Add(NumberField(UiText.eek(), UiText.eig(), UiText.doz(), UiText.cvj(), UiText.egg(), null, null, modeKey, new[] { UiText.edw() }, UiText.cvj(), 56));
                block.Fields.Add(NumberField(UiText.eem(), UiText.eih(), UiText.doz(), UiText.eii(), UiText.egg(), null, null, modeKey, new[] { UiText.edw() }, UiText.cvj(), 56));
            }
            // All block fields use an editor width of 56, unlike the section fields, which pass 0.
            block.Fields.Add(NumberField(UiText.edt() + sec + UiText.edx(), UiText.eij(), UiText.doz(), UiText.eik(), blockKey, null, null, modeKey, coverValues, UiText.cvj(), 56));
            block.Fields.Add(NumberField(UiText.edt() + sec + UiText.edy(), UiText.eil(), UiText.doz(), UiText.cvj(), blockKey, null, null, modeKey, coverValues, UiText.cvj(), 56));
            block.Fields.Add(NumberField(UiText.edt() + sec + UiText.edz(), UiText.eim(), UiText.doz(), UiText.ein(), blockKey, null, null, modeKey, coverValues, UiText.cvj(), 56));
            block.Fields.Add(NumberField(UiText.edt() + sec + UiText.eea(), UiText.eio(), UiText.doz(), UiText.cvj(), blockKey, null, null, modeKey, coverValues, UiText.cvj(), 56));
            block.Fields.Add(NumberField(UiText.edt() + sec + UiText.eeb(), UiText.eip(), UiText.doz(), UiText.cvj(), blockKey, null, null, modeKey, coverValues, UiText.cvj(), 56));
            // The panel fields are added only where UiText.eic() is one of the offered modes,
            // which means every section except UiText.dif().
            if (sec != UiText.dif())
            {
                block.Fields.Add(NumberField(UiText.edt() + sec + UiText.eec(), UiText.eij(), UiText.doz(), UiText.eik(), blockKey, null, null, modeKey, panelValues, UiText.cvj(), 56));
                block.Fields.Add(NumberField(UiText.edt() + sec + UiText.eee(), UiText.eil(), UiText.doz(), UiText.cvj(), blockKey, null, null, modeKey, panelValues, UiText.cvj(), 56));
                block.Fields.Add(NumberField(UiText.edt() + sec + UiText.eef(), UiText.eim(), UiText.doz(), UiText.cvj(), blockKey, null, null, modeKey, panelValues, UiText.cvj(), 56));
                block.Fields.Add(NumberField(UiText.edt() + sec + UiText.eeg(), UiText.ega(), UiText.doz(), UiText.eiq(), blockKey, null, null, modeKey, panelValues, UiText.cvj(), 56));
            }
            // The wrap fields come last and appear for every section, shown when the mode is
            // UiText.efb().
            block.Fields.Add(NumberField(UiText.edt() + sec + UiText.eeh(), UiText.ega(), UiText.doz(), UiText.cvj(), blockKey, null, null, modeKey, wrapValues, UiText.cvj(), 56));
            block.Fields.Add(NumberField(UiText.edt() + sec + UiText.eei(), UiText.eir(), UiText.doz(), UiText.eis(), blockKey, null, null, modeKey, wrapValues, UiText.cvj(), 56));
            block.Fields.Add(NumberField(UiText.edt() + sec + UiText.eej(), UiText.eit(), UiText.doz(), UiText.eiu(), blockKey, null, null, modeKey, wrapValues, UiText.cvj(), 56));
            covers.Blocks.Add(block);
        }
        sheet.Sections.Add(covers);

        // Single-field section. BuildPreview reads the UiText.cxo() value as the plan offset from
        // the wall line.
        var offset = new ParamSection { Key = UiText.cxo(), Title = UiText.eiv(), Note = UiText.eiw() };
        offset.Fields.Add(NumberField(UiText.cxo(), UiText.eix(), UiText.doz(), UiText.cvj(), UiText.cxo(), null, null, UiText.cvj(), null, UiText.eiy(), 0));
        sheet.Sections.Add(offset);

        // Table section with a restore action. It holds one row block per computed shelf instead
        // of fixed fields.
        var shelves = new ParamSection { Key = UiText.cvz(), Title = UiText.cwa(), Note = UiText.eiz(), Wide = true, Kind = ParamSectionKind.Table,
            RestoreKey = UiText.eja(), RestoreText = UiText.ejb() };
        // ShelfDistances rounds this count and clamps it to 0..20. The number of rows below
        // therefore follows the clamped count, not the raw entry.
        shelves.Fields.Add(NumberField(UiText.ecl(), UiText.ejc(), UiText.ejd(), UiText.eje(), UiText.cvz(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        // Distances are computed once and reused both for the rows here and for the door-cover
        // cell heights further down.
        var distances = ShelfDistances(values, defaults);
        double shelfT = Number(values, defaults, UiText.ebi());
        double innerH = InnerHeight(values, defaults);
        // prev holds the top of the previous shelf (its position plus its thickness), starting at
        // 0. Each gap is therefore clear space, not centre-to-centre distance.
        double prev = 0;
        for (int i = 0; i < distances.Count; i++)
        {
            string key = UiText.ejf() + i + UiText.ejg();
            string spacingKey = UiText.ejf() + i + UiText.eej();
            // For example, with shelves at 300 and 620 and thickness 18, the gaps are 300 and 620
            // - 318 = 302.
            double gap = distances[i] - prev;
            // A shelf is flagged when its position is negative or its top rises above the inner
            // height beyond 1e-6. With inner height 700 and thickness 18, position 682 passes and
            // 683 fails.
            bool invalid = distances[i] < 0 || distances[i] + shelfT > innerH + 0.000001;
            var block = new ParamBlock
            {
                Key = UiText.ejf() + i.ToString(),
                Title = UiText.ejh() + (i + 1),
                PreviewKey = UiText.ejf() + i.ToString(),
                Note = invalid ? UiText.ejj() + N(innerH) : UiText.eji() + N(Math.Round(gap))
            };
            // Built directly rather than through NumberField. Its state depends only on whether
            // values holds the key, so an entered value equal to the computed position still
            // counts as Override. Max is inner height minus shelf thickness, floored at 0.
            block.Fields.Add(new ParamField
            {
                Key = key, Label = UiText.ejk(), Value = N(distances[i]), Unit = UiText.doz(),
                State = values.ContainsKey(key) ? ParamState.Override : ParamState.Follow,
                PreviewKey = UiText.ejf() + i.ToString(), Min = 0, Max = Math.Max(0, innerH - shelfT), Hint = UiText.ejl()
            });
            // Reads only values, never defaults, with UiText.ebv() as the fallback. It is marked
            // Override only when an entry exists and differs from that fallback.
            block.Fields.Add(new ParamField
            {
                Key = spacingKey, Label = UiText.ejm(),
                Value = values.TryGetValue(spacingKey, out var sv) ? sv : UiText.ebv(), Unit = UiText.doz(),
                State = values.TryGetValue(spacingKey, out var sv2) && sv2 != UiText.ebv() ? ParamState.Override : ParamState.Follow,
                PreviewKey = UiText.ejf() + i.ToString()
            });
            shelves.Blocks.Add(block);
            // Advances prev even for a flagged shelf, so the next gap is measured from wherever
            // this shelf actually sits.
            prev = distances[i] + shelfT;
        }
        sheet.Sections.Add(shelves);

        // Drawing options in a wide, three-column section. Only the last field is derived rather
        // than stored.
        var drawing = new ParamSection { Key = UiText.dan(), Title = UiText.ejn(), Note = UiText.ejo(), Wide = true, Columns = 3 };
        drawing.Fields.Add(ChoiceField(UiText.ecm(), UiText.ejp(), new[] { UiText.ecn(), UiText.ejq() }, UiText.cwp(), UiText.cvj(), UiText.cvj(), UiText.cvj(), null, false));
        drawing.Fields.Add(NumberField(UiText.eco(), UiText.ejr(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        drawing.Fields.Add(NumberField(UiText.ecq(), UiText.ejs(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        drawing.Fields.Add(NumberField(UiText.dqj(), UiText.ejt(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        drawing.Fields.Add(NumberField(UiText.ecr(), UiText.eju(), UiText.doz(), UiText.ejv(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        drawing.Fields.Add(NumberField(UiText.ecs(), UiText.ejw(), UiText.doz(), UiText.ejx(), UiText.ejy(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        drawing.Fields.Add(ChoiceField(UiText.ecu(), UiText.ejz(), new[] { UiText.ecv(), UiText.eka(), UiText.ekb() }, UiText.cwp(), UiText.cvj(), UiText.cvj(), UiText.cvj(), null, false));
        drawing.Fields.Add(NumberField(UiText.ecw(), UiText.ekc(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        drawing.Fields.Add(NumberField(UiText.ecy(), UiText.ekd(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        drawing.Fields.Add(NumberField(UiText.eda(), UiText.eke(), UiText.doz(), UiText.ekf(), UiText.cwp(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        drawing.Fields.Add(NumberField(UiText.edb(), UiText.ekg(), UiText.doz(), UiText.ekh(), UiText.eki(), null, null, UiText.cvj(), null, UiText.cvj(), 0));
        // Read-only, with no stored key behind it. The text is VisualCount(height) followed by
        // UiText.ekl(), so it changes with the height value alone.
        drawing.Fields.Add(new ParamField { Key = UiText.ekj(), Label = UiText.ekk(), Kind = ParamFieldKind.ReadOnly,
            Value = VisualCount(height) + UiText.ekl(), PreviewKey = UiText.cwp() });
        sheet.Sections.Add(drawing);

        // Fields gated by this array are shown only while their toggle equals UiText.duh().
        // Defaults sets both toggles below to that value, so these fields start visible.
        string[] enabledValues = { UiText.duh() };
        var feature = new ParamSection { Key = UiText.dat(), Title = UiText.dau(), Note = UiText.ekm() };
        feature.Fields.Add(ToggleField(UiText.edd(), UiText.ekn(), UiText.cwp()));
        feature.Fields.Add(ChoiceField(UiText.ede(), UiText.eko(), new[] { UiText.edf(), UiText.ekp(), UiText.ekq() }, UiText.cwp(), UiText.cvj(), UiText.cvj(), UiText.edd(), enabledValues, false));
        feature.Fields.Add(NumberField(UiText.edg(), UiText.ekr(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.edd(), enabledValues, UiText.eks(), 0));
        feature.Fields.Add(NumberField(UiText.edi(), UiText.ekt(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.edd(), enabledValues, UiText.cvj(), 0));
        feature.Fields.Add(NumberField(UiText.edj(), UiText.eku(), UiText.doz(), UiText.cvj(), UiText.cwp(), null, null, UiText.edd(), enabledValues, UiText.cvj(), 0));
        feature.Fields.Add(NumberField(UiText.edl(), UiText.ejs(), UiText.doz(), UiText.ekv(), UiText.cwp(), null, null, UiText.edd(), enabledValues, UiText.cvj(), 0));
        sheet.Sections.Add(feature);

        // The toggle is placed in the initializer so it comes first. The dependent fields are
        // added after it and are gated on its key.
        var secondFeature = new ParamSection { Key = UiText.ekw(), Title = UiText.daz(), Note = UiText.ekx(),
            Fields = { ToggleField(UiText.edm(), UiText.eky(), UiText.ekz()) } };
        secondFeature.Fields.Add(NumberField(UiText.edn(), UiText.ekt(), UiText.doz(), UiText.cvj(), UiText.eki(), null, null, UiText.edm(), enabledValues, UiText.cvj(), 0));
        secondFeature.Fields.Add(NumberField(UiText.edo(), UiText.ela(), UiText.doz(), UiText.cvj(), UiText.eki(), null, null, UiText.edm(), enabledValues, UiText.cvj(), 0));
        secondFeature.Fields.Add(NumberField(UiText.edp(), UiText.elb(), UiText.doz(), UiText.cvj(), UiText.eki(), null, null, UiText.edm(), enabledValues, UiText.cvj(), 0));
        secondFeature.Fields.Add(NumberField(UiText.edq(), UiText.elc(), UiText.doz(), UiText.cvj(), UiText.eki(), null, null, UiText.edm(), enabledValues, UiText.cvj(), 0));
        secondFeature.Fields.Add(NumberField(UiText.edr(), UiText.eld(), UiText.doz(), UiText.ele(), UiText.eki(), null, null, UiText.edm(), enabledValues, UiText.cvj(), 0));
        sheet.Sections.Add(secondFeature);

        // Door-cover data for the first two shelf cells, taken from the same distances list as the
        // shelf table.
        double boardThickness = Number(values, defaults, UiText.ebe());
        // For example, width 1000 with both side thicknesses at 18 gives a cell width of 964.
        // boardThickness reads the same key as the first subtraction.
        double cellWidth = width - Number(values, defaults, UiText.ebe()) - Number(values, defaults, UiText.ebf());
        // With no shelves, the first cell takes the whole inner height.
        double firstHeight = distances.Count > 0 ? distances[0] : innerH;
        // With two or more shelves, this is the clear gap between them. Otherwise it is the space
        // left above the first cell, floored at 100. For example, inner height 700 with one shelf
        // at 340 and thickness 18 gives 342, and with no shelves it gives max(100, -18) = 100.
        double secondHeight = distances.Count > 1 ? distances[1] - distances[0] - shelfT : Math.Max(100, innerH - firstHeight - shelfT);
        // Shared by every DoorEdge field, so all edge choices offer the same three values in this
        // order.
        string[] edgeOptions = { UiText.dqc(), UiText.dqb(), UiText.dqa() };
        sheet.Sections.Add(new ParamSection
        {
            Key = UiText.elf(),
            Title = UiText.elg(),
            Kind = ParamSectionKind.DoorCover,
            DoorCovers =
            {
                new DoorCoverSpec
                {
                    // Gap 1.5 and DoorCount 2 are fixed here and do not follow the door mode or
                    // overlay chosen above.
                    Id = UiText.elh(), Title = UiText.eli(), CellWidth = cellWidth, CellHeight = firstHeight,
                    BoardThickness = boardThickness, Gap = 1.5, DoorCount = 2,
                    Edges =
                    {
                        DoorEdge(UiText.elj(), UiText.elk(), UiText.ell(), true),
                        DoorEdge(UiText.elm(), UiText.eln(), UiText.dqy(), false),
                        DoorEdge(UiText.elo(), UiText.ehy(), UiText.dqq(), false),
                        DoorEdge(UiText.elp(), UiText.ehz(), UiText.dqt(), false)
                    }
                },
                new DoorCoverSpec
                {
                    Id = UiText.elq(), Title = UiText.elr(), CellWidth = cellWidth, CellHeight = secondHeight,
                    BoardThickness = boardThickness, Gap = 1.5, DoorCount = 2,
                    Edges =
                    {
                        DoorEdge(UiText.efe(), UiText.elk(), UiText.els(), true),
                        DoorEdge(UiText.elt(), UiText.eln(), UiText.ell(), true),
                        DoorEdge(UiText.elu(), UiText.ehy(), UiText.dqq(), false),
                        DoorEdge(UiText.elv(), UiText.ehz(), UiText.dqt(), false)
                    }
                }
            }
        });

        // Uses the same two maps, so the preview matches the fields built above.
        sheet.Preview = BuildPreview(values, defaults);
        // The local functions below capture values, defaults and edgeOptions from this call.
        return sheet;

        // Returns the stored text unchanged, without numeric parsing. Number is the lookup that
        // parses.
        string Current(string key)
        {
            if (values.TryGetValue(key, out string current)) return current;
            if (defaults.TryGetValue(key, out string fallback)) return fallback;
            return UiText.cvj();
        }

        // Absent from values means Follow. Present with no default means Override. Otherwise the
        // two are compared as numbers within 1e-9 when ParamText.TryNum accepts both, and as
        // ordinal strings if not. So numerically equal texts such as 18 and 18.0 can count as
        // Follow.
        ParamState StateOf(string key)
        {
            if (!values.TryGetValue(key, out string current)) return ParamState.Follow;
            if (!defaults.TryGetValue(key, out string fallback)) return ParamState.Override;
            bool same = ParamText.TryNum(current, out double currentNumber) && ParamText.TryNum(fallback, out double fallbackNumber)
                ? Math.Abs(currentNumber - fallbackNumber) < 1e-9
                : current == fallback;
            return same ? ParamState.Follow : ParamState.Override;
        }

        // Every call in this file passes all arguments, so the optional defaults are not relied on
        // here. A null showValues becomes an empty array, so consumers never see null.
        ParamField NumberField(string key, string label, string unit = "mm", string hint = "", string preview = "",
            double? min = null, double? max = null, string showIfKey = "", string[] showValues = null, string note = "", double editorWidth = 0)
        {
            return new ParamField
            {
                Key = key,
                Label = label,
                Value = Current(key),
                Unit = unit,
                Kind = ParamFieldKind.Number,
                State = StateOf(key),
                Hint = hint,
                PreviewKey = preview,
                Min = min,
                Max = max,
                ShowIfKey = showIfKey,
                ShowIfValues = showValues ?? Array.Empty<string>(),
                Note = note,
                EditorWidth = editorWidth
            };
        }

        // Value is taken from Current and is not checked against options, so a stored value
        // outside the list is passed through as is.
        ParamField ChoiceField(string key, string label, string[] options, string preview = "", string hint = "", string note = "",
            string showIfKey = "", string[] showValues = null, bool dropdown = false)
        {
            return new ParamField
            {
                Key = key,
                Label = label,
                Value = Current(key),
                Kind = ParamFieldKind.Choice,
                Options = options,
                State = StateOf(key),
                PreviewKey = preview,
                Hint = hint,
                Note = note,
                ShowIfKey = showIfKey,
                ShowIfValues = showValues ?? Array.Empty<string>(),
                Dropdown = dropdown
            };
        }

        // Toggle fields carry no hint, note or show condition.
        ParamField ToggleField(string key, string label, string preview = "")
        {
            return new ParamField
            {
                Key = key,
                Label = label,
                Value = Current(key),
                Kind = ParamFieldKind.Toggle,
                State = StateOf(key),
                PreviewKey = preview
            };
        }

        // AutoValue is UiText.dqb() for an edge marked shared and UiText.dqa() otherwise. The
        // edge's editable field uses the shared edgeOptions and always previews under
        // UiText.cwp().
        DoorCoverEdge DoorEdge(string key, string side, string board, bool shared)
        {
            return new DoorCoverEdge
            {
                Side = side,
                Board = board,
                Shared = shared,
                AutoValue = shared ? UiText.dqb() : UiText.dqa(),
                Field = new ParamField
                {
                    Key = key,
                    Label = side + UiText.eml(),
                    Value = Current(key),
                    Kind = ParamFieldKind.Choice,
                    Options = edgeOptions,
                    State = StateOf(key),
                    PreviewKey = UiText.cwp()
                }
            };
        }
    }

    /// <summary>
    /// The thresholds are inclusive. For example, 900 gives 2, 901 gives 3, 1600 gives 3, 2000
    /// gives 4 and 2001 gives 5.
    /// </summary>
    static int VisualCount(double width)
    {
        if (width <= 900) return 2;
        if (width <= 1600) return 3;
        if (width <= 2000) return 4;
        return 5;
    }

    /// <summary>
    /// An entered value that fails ParamText.TryNum falls through to the default instead of
    /// becoming 0. Only when both fail does the result become 0. For example, an entry of abc with
    /// a default of 18 yields 18.
    /// </summary>
    static double Number(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> defaults, string key)
    {
        if (values.TryGetValue(key, out string current) && ParamText.TryNum(current, out double value)) return value;
        if (defaults.TryGetValue(key, out string fallback) && ParamText.TryNum(fallback, out double baseValue)) return baseValue;
        return 0;
    }

    /// <summary>
    /// Same lookup chain as Number but without parsing, so any stored text, even an empty one, wins
    /// over the default.
    /// </summary>
    static string Value(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> defaults, string key)
    {
        if (values.TryGetValue(key, out string current)) return current;
        if (defaults.TryGetValue(key, out string fallback)) return fallback;
        return UiText.cvj();
    }

    /// <summary>
    /// Non-zero only when the UiText.elw() value equals UiText.edw(). The height is then read under
    /// UiText.eek().
    /// </summary>
    static double BaseHeight(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> defaults)
    {
        if (Value(values, defaults, UiText.elw()) != UiText.edw()) return 0;
        return Number(values, defaults, UiText.eek());
    }

    /// <summary>
    /// No clamping, so thick boards or a tall base can make this negative. For example, 2000 - 0 -
    /// 18 - 18 = 1964.
    /// </summary>
    public static double InnerHeight(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> defaults)
    {
        return Number(values, defaults, UiText.diy()) - BaseHeight(values, defaults)
            - Number(values, defaults, UiText.ebg()) - Number(values, defaults, UiText.ebh());
    }

    /// <summary>
    /// Auto positions spread the shelves evenly, with n + 1 equal gaps. For example, inner height
    /// 1000, three shelves and thickness 20 give spacing (1000 - 60) / 4 = 235 and positions 235,
    /// 490 and 745, each leaving a clear gap of 235.
    /// </summary>
    public static List<double> ShelfDistances(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> defaults)
    {
        // Math.Round uses banker's rounding by default, so 2.5 shelves becomes 2. Negative and
        // oversized counts are clamped to 0 and 20.
        int n = (int)Math.Max(0, Math.Min(20, Math.Round(Number(values, defaults, UiText.ecl()))));
        double t = Number(values, defaults, UiText.ebi());
        double spacing = (InnerHeight(values, defaults) - n * t) / (n + 1);
        var result = new List<double>();
        for (int i = 0; i < n; i++)
        {
            // A per-shelf entry that parses replaces the computed position. It is not checked
            // against the neighbouring shelves; Build only flags it in the row note.
            string sk = UiText.ejf() + i + UiText.ejg();
            if (values.TryGetValue(sk, out string current) && ParamText.TryNum(current, out double value)) result.Add(value);
            else result.Add(Math.Round((i + 1) * spacing + i * t));
        }
        return result;
    }

    /// <summary>
    /// Convenience overload using fresh Initial and Defaults maps.
    /// </summary>
    public static ParamPreview BuildPreview()
    {
        return BuildPreview(Initial(), Defaults());
    }

    /// <summary>
    /// Produces two lists of rectangles. In the elevation, y grows upward from the floor at 0. In
    /// the plan, y grows outward from the wall line at 0, through the offset, to the front. The
    /// first four PreviewRect arguments are computed as left, bottom, width and height.
    /// </summary>
    public static ParamPreview BuildPreview(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> defaults)
    {
        double width = Num(UiText.dkt());
        double height = Num(UiText.diy());
        double depth = Num(UiText.dla());
        double planOffset = Num(UiText.cxo());
        double leftT = Num(UiText.ebe());
        double rightT = Num(UiText.ebf());
        double topT = Num(UiText.ebg());
        double bottomT = Num(UiText.ebh());
        double shelfT = Num(UiText.ebi());
        double backT = Num(UiText.ebk());
        double doorT = Num(UiText.ebm());
        double baseH = BaseHeight(values, defaults);
        // Anything other than UiText.egk() counts as full-height sides.
        bool sidesFullHeight = Text(UiText.ebo()) != UiText.egk();
        var elevation = new List<PreviewRect>();
        var plan = new List<PreviewRect>();

        // With full-height sides, the sides span from 0 to height and the top and bottom boards
        // fit between them. Otherwise the top and bottom span the full width and the sides fit
        // between them, above the base and bottom board.
        if (sidesFullHeight)
        {
            elevation.Add(new PreviewRect(0, 0, leftT, height, UiText.dqq(), UiText.elx(), PreviewStyle.Board));
            elevation.Add(new PreviewRect(width - rightT, 0, rightT, height, UiText.dqt(), UiText.ely(), PreviewStyle.Board));
            elevation.Add(new PreviewRect(leftT, height - topT, width - leftT - rightT, topT, UiText.dqv(), UiText.eex(), PreviewStyle.Board));
            elevation.Add(new PreviewRect(leftT, baseH, width - leftT - rightT, bottomT, UiText.dqy(), UiText.eez(), PreviewStyle.Board));
        }
        else
        {
            // Side height here is height minus top, base and bottom. For example, 2000 - 18 - 0 -
            // 18 = 1964.
            elevation.Add(new PreviewRect(0, baseH + bottomT, leftT, height - topT - baseH - bottomT, UiText.dqq(), UiText.elx(), PreviewStyle.Board));
            elevation.Add(new PreviewRect(width - rightT, baseH + bottomT, rightT, height - topT - baseH - bottomT, UiText.dqt(), UiText.ely(), PreviewStyle.Board));
            elevation.Add(new PreviewRect(0, height - topT, width, topT, UiText.dqv(), UiText.eex(), PreviewStyle.Board));
            elevation.Add(new PreviewRect(0, baseH, width, bottomT, UiText.dqy(), UiText.eez(), PreviewStyle.Board));
        }
        // The base is drawn only when BaseHeight returned a positive value, and only as an
        // outline.
        if (baseH > 0)
            elevation.Add(new PreviewRect(leftT, 0, width - leftT - rightT, baseH, UiText.edw(), UiText.elz(), PreviewStyle.Outline));

        List<double> distances = ShelfDistances(values, defaults);
        for (int i = 0; i < distances.Count; i++)
        {
            // Shelf positions are measured from the top of the bottom board, hence the baseH +
            // bottomT offset.
            elevation.Add(new PreviewRect(leftT, baseH + bottomT + distances[i], width - leftT - rightT, shelfT,
                UiText.ejh() + (i + 1), UiText.ema() + i, PreviewStyle.Board));
        }

        string doorMode = Text(UiText.dqd());
        int doorCount;
        // Explicit modes fix the count at 0, 1 or 2. Any other value, including the default
        // UiText.ebz(), uses the width-versus-maximum rule that Build shows in its note.
        if (doorMode == UiText.ehc()) doorCount = 0;
        else if (doorMode == UiText.ehd()) doorCount = 1;
        else if (doorMode == UiText.ehe()) doorCount = 2;
        else doorCount = width > Num(UiText.ecc()) + 0.000001 ? 2 : 1;

        string overlay = Text(UiText.dpy());
        double doorGap = Num(UiText.ecd());
        double doorLeft, doorRight, doorBottom, doorTop;
        // Inside placement: the doors sit within the opening, inset by the door gap on all four
        // sides.
        if (overlay == UiText.dqc())
        {
            doorLeft = leftT + doorGap;
            doorRight = width - rightT - doorGap;
            doorBottom = baseH + bottomT + doorGap;
            doorTop = height - topT - doorGap;
        }
        else if (overlay == UiText.dqb())
        {
            // Half-board placement: each door edge sits at half the board thickness, moved by its
            // own per-side value.
            doorLeft = leftT / 2 + Num(UiText.ech());
            doorRight = width - rightT / 2 - Num(UiText.eci());
            doorBottom = baseH + bottomT / 2 + Num(UiText.ecg());
            doorTop = height - topT / 2 - Num(UiText.ecf());
        }
        else
        {
            // Full placement: the door edges are measured from the outer carcass edges by the
            // per-side values.
            doorLeft = Num(UiText.ech());
            doorRight = width - Num(UiText.eci());
            doorBottom = baseH + Num(UiText.ecg());
            doorTop = height - Num(UiText.ecf());
        }
        // Doors are separated by 2 × gap. For example, edges at 20 and 980 with gap 2 and two
        // doors give (960 - 4) / 2 = 478, and the second door starts at 20 + 482 = 502, ending
        // exactly at 980.
        double doorWidth = doorCount > 0 ? (doorRight - doorLeft - (doorCount - 1) * 2 * doorGap) / doorCount : 0;
        for (int i = 0; i < doorCount; i++)
        {
            elevation.Add(new PreviewRect(doorLeft + i * (doorWidth + 2 * doorGap), doorBottom, doorWidth, doorTop - doorBottom,
                doorCount <= 1 ? UiText.ege() : UiText.emb() + (i + 1), UiText.cwp(), PreviewStyle.Door));
        }

        // Apart from inside placement, the front reference moves out by the UiText.ecj() value
        // plus the door thickness. The side covers in the plan are measured back from this line.
        double frontLine = planOffset + depth + (overlay == UiText.dqc() ? 0 : Num(UiText.ecj()) + doorT);
        double leftExtra = 0;
        double rightExtra = 0;
        // Only the two sides are drawn in this loop. The top is handled after it, using the
        // extents recorded here.
        string[] sides = { UiText.djb(), UiText.eds() };
        for (int i = 0; i < sides.Length; i++)
        {
            string side = sides[i];
            string mode = Text(UiText.edt() + side + UiText.edu());
            bool isLeft = side == UiText.djb();
            string key = UiText.edt() + side;
            string name = isLeft ? UiText.ehy() : UiText.ehz();
            double offset, thickness;
            if (mode == UiText.eep())
            {
                offset = Num(UiText.edt() + side + UiText.eea());
                thickness = Num(UiText.edt() + side + UiText.edx());
            }
            else if (mode == UiText.eic())
            {
                offset = Num(UiText.edt() + side + UiText.eea());
                thickness = Num(UiText.edt() + side + UiText.eec());
            }
            else
            {
                // Any mode other than the three drawn ones, such as UiText.edv(), skips the side
                // entirely and leaves its extra width at 0.
                if (mode != UiText.efb()) continue;
                offset = Num(UiText.edt() + side + UiText.eei());
                thickness = Num(UiText.edt() + side + UiText.eeh());
            }
            // The left piece is placed to the left of 0 by offset plus thickness, and the right
            // piece starts offset past the width. The recorded extra width is used later for the
            // top and the wall line.
            double x = isLeft ? -offset - thickness : width + offset;
            if (isLeft) leftExtra = offset + thickness;
            else rightExtra = offset + thickness;
            // The label and style name the mode. Wrap pieces are drawn as boards, and cover and
            // panel pieces in door style.
            string label = name + (mode == UiText.efb() ? UiText.efb() : mode == UiText.eic() ? UiText.eic() : UiText.eep());
            elevation.Add(new PreviewRect(x, 0, thickness, height, label, key, mode == UiText.efb() ? PreviewStyle.Board : PreviewStyle.Door));
            if (mode == UiText.eep())
            {
                double coverHeight = Num(UiText.edt() + side + UiText.edy());
                double coverLift = Num(UiText.edt() + side + UiText.edz());
                // In the plan, the cover piece is placed at its lift behind the front line and
                // extends back by its height.
                plan.Add(new PreviewRect(x, frontLine - coverLift - coverHeight, thickness, coverHeight, label, key, PreviewStyle.Board));
            }
            else if (mode == UiText.eic())
            {
                double returnDepth = Num(UiText.edt() + side + UiText.eee());
                double panelThickness = Num(UiText.edt() + side + UiText.eeg());
                double panelLift = Num(UiText.edt() + side + UiText.eef());
                // The panel's front face sits panelLift behind the front line.
                double panelY = frontLine - panelLift - panelThickness;
                plan.Add(new PreviewRect(x, panelY, thickness, panelThickness, label + UiText.dxd(), key, PreviewStyle.Board));
                // The return piece is aligned with the outer edge of the panel: its left edge on
                // the left side, its right edge on the right side. Its length excludes the panel
                // thickness and is floored at 0.
                double returnX = isLeft ? x : x + thickness - panelThickness;
                plan.Add(new PreviewRect(returnX, frontLine - panelLift - returnDepth, panelThickness, Math.Max(0, returnDepth - panelThickness),
                    label + UiText.emc(), key, PreviewStyle.Board));
            }
            else
            {
                double overhang = Num(UiText.edt() + side + UiText.eej());
                // A wrap piece runs in the plan from the offset line to the front line, plus its
                // overhang.
                plan.Add(new PreviewRect(x, planOffset, thickness, frontLine - planOffset + overhang, label, key, PreviewStyle.Board));
            }
        }

        // The top piece is skipped for UiText.edv(). For any other mode, it spans the width plus
        // both side extras recorded above.
        string topMode = Text(UiText.emd());
        if (topMode != UiText.edv())
        {
            // The height key depends on the mode. Any mode other than UiText.efb() or UiText.eic()
            // falls to UiText.eme().
            double topHeight = topMode == UiText.efb() ? Num(UiText.emg()) : topMode == UiText.eic() ? Num(UiText.emf()) : Num(UiText.eme());
            double topLift = topMode == UiText.efb() ? Num(UiText.emi()) : Num(UiText.emh());
            elevation.Add(new PreviewRect(-leftExtra, height + topLift, width + leftExtra + rightExtra, topHeight,
                UiText.eia() + topMode, UiText.emj(), topMode == UiText.efb() ? PreviewStyle.Board : PreviewStyle.Door));
        }

        // The wall line is a zero-height rectangle extending past each side by the larger of 60
        // and that side's extra width plus 40.
        plan.Add(new PreviewRect(-Math.Max(60, leftExtra + 40), 0, width + Math.Max(60, leftExtra + 40) + Math.Max(60, rightExtra + 40), 0,
            UiText.emk(), UiText.cxo(), PreviewStyle.Wall));
        // The offset marker is drawn only for a positive offset, as a strip 10% of the width wide,
        // starting at 45% of the width.
        if (planOffset > 0)
            plan.Add(new PreviewRect(width * 0.45, 0, width * 0.1, planOffset, UiText.eiv(), UiText.cxo(), PreviewStyle.Wall));

        string backMode = Text(UiText.ebs());
        // With UiText.egs(), the back board spans the full width and the sides start behind it.
        // Otherwise the sides start at the offset line.
        double sideStart = backMode == UiText.egs() ? planOffset + backT : planOffset;
        plan.Add(new PreviewRect(0, sideStart, leftT, planOffset + depth - sideStart, UiText.dqq(), UiText.elx(), PreviewStyle.Board));
        plan.Add(new PreviewRect(width - rightT, sideStart, rightT, planOffset + depth - sideStart, UiText.dqt(), UiText.ely(), PreviewStyle.Board));
        // With UiText.ebt(), the back board sits UiText.ebu() forward of the offset and reaches
        // UiText.dpm() into each side.
        if (backMode == UiText.ebt())
        {
            double slotDepth = Num(UiText.dpm());
            double inset = Num(UiText.ebu());
            plan.Add(new PreviewRect(leftT - slotDepth, planOffset + inset, width - leftT - rightT + 2 * slotDepth, backT,
                UiText.cwv(), UiText.cwu(), PreviewStyle.Board));
        }
        else
        {
            plan.Add(new PreviewRect(backMode == UiText.egs() ? 0 : leftT, planOffset, backMode == UiText.egs() ? width : width - leftT - rightT, backT,
                UiText.cwv(), UiText.cwu(), PreviewStyle.Board));
        }

        // Inside-placed doors sit within the carcass depth. Other placements put the doors in
        // front of it by the UiText.ecj() value.
        double doorLine = overlay == UiText.dqc() ? planOffset + depth - doorT : planOffset + depth + Num(UiText.ecj());
        for (int i = 0; i < doorCount; i++)
        {
            // Horizontal placement repeats the elevation formula, so door positions match in both
            // views.
            plan.Add(new PreviewRect(doorLeft + i * (doorWidth + 2 * doorGap), doorLine, doorWidth, doorT,
                doorCount <= 1 ? UiText.ege() : UiText.emb() + (i + 1), UiText.cwp(), PreviewStyle.Board));
        }

        return new ParamPreview
        {
            Width = width,
            Height = height,
            Depth = depth,
            PlanOffset = planOffset,
            Elevation = elevation,
            Plan = plan
        };

        // Shorthands that bind Number and Value to this call's maps.
        double Num(string key) => Number(values, defaults, key);

        string Text(string key) => Value(values, defaults, key);
    }

    /// <summary>
    /// Returns a new host on each call. Nothing is cached here.
    /// </summary>
    public static DemoParamsHost CreateHost()
    {
        return new DemoParamsHost();
    }
}
