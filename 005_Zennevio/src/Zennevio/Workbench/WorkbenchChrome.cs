/*
 * Builds a WPF resource dictionary of brushes and button and tooltip styles from a Theme, and
 * installs it on an element. Create turns each of the theme's eleven brushes into a #AARRGGBB
 * string with Hex, splices those strings into a XAML template, parses it, and tags the result with
 * a marker entry. Apply uses that marker to remove every marked dictionary from the element's
 * merged list and then merges a new one, so repeated calls leave a single marked dictionary there.
 */
namespace Zennevio.Workbench;
using System;
using System.Windows;

/// <summary>
/// Chrome / UI-kit slice of the Zennevio design system, as a themed
/// <see cref="ResourceDictionary"/>.
///
/// This is the one part of the kit that is genuinely reusable: it styles only
/// Zennevio's own <c>Wb*</c> controls and the elements that already have a unique
/// name inside a Zennevio window (<c>MinButton</c> / <c>MaxButton</c> /
/// <c>CloseButton</c>, the title text), so it cannot reach the host's
/// framework colors, titlebar brushes, or WindowChrome.
///
/// The colors come from a <see cref="Theme"/>, so the dictionary is generated
/// per palette and switches with it. Colors are baked in as literals rather
/// than bound: a theme switch already rebuilds the whole tree, so a binding
/// would only buy per-control observation — and make every color depend on
/// binding evaluation during load, which is exactly where the failures were.
/// </summary>
public static class WorkbenchChrome
{
    /// <summary>
    /// The key of the tag entry that Create adds to each dictionary it builds. Apply looks for this
    /// key to tell its own dictionaries apart from any others the host has merged, so Create and
    /// Apply must use the same value.
    /// </summary>
    private const string MarkerKey = "__ZennevioChrome";

    /// <summary>
    /// Reduces a brush to the text form that a XAML Color attribute accepts. Only a SolidColorBrush
    /// has a single color to report, so any other brush falls back to gray.
    /// </summary>
    private static string Hex(System.Windows.Media.Brush b)
    {
        // A gradient or image brush, or a null brush, gives null here, because the as cast returns
        // null instead of throwing.
        var s = b as System.Windows.Media.SolidColorBrush;
        // Gray stands in for every brush that is not solid, so a theme built from non-solid
        // brushes still yields a dictionary that parses, just in gray.
        var c = s != null ? s.Color : System.Windows.Media.Colors.Gray;
        // Using the invariant culture keeps the output the same on every machine locale. For
        // example, opaque red gives "#FFFF0000", and XAML parses that back into the same color.
        return c.ToString(System.Globalization.CultureInfo.InvariantCulture); // #AARRGGBB
    }

    /// <summary>Build the chrome dictionary for <paramref name="th"/>.</summary>
    public static ResourceDictionary Create(Theme th)
    {
        // Each theme brush is converted once, and the result is reused wherever the template needs
        // it. One palette entry feeds several keys: for example, line fills WbBorderBrush,
        // WbBorder, WbInputBdr, Border and ThLine.
        var bg      = Hex(th.Background);
        var chrome  = Hex(th.Chrome);
        var panel   = Hex(th.Panel);
        var raise   = Hex(th.Raise);
        var line    = Hex(th.Line);
        var lineSoft= Hex(th.LineSoft);
        var text    = Hex(th.Text);
        var muted   = Hex(th.Muted);
        var dim     = Hex(th.Dim);
        var teal    = Hex(th.Teal);
        var tealSoft= Hex(th.TealSoft);

        // This is an interpolated verbatim string. Doubled quotes produce single quotes, and
        // doubled braces produce literal braces. That lets markup extensions such as {x:Type
        // Button} and {DynamicResource WbChrome} reach the XAML parser, while single braces like
        // {teal} are replaced with the hex strings. The styles refer to the brushes through
        // DynamicResource, so they resolve against whatever dictionary is merged when the styles
        // are applied. BasedOn uses StaticResource, which only resolves keys defined earlier in
        // the markup, so WbIconButton and WbToolTip must stay above the styles derived from them.
        string xaml = $@"
<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">

    <!-- Zennevio shell palette (literals, baked per theme) -->
    <SolidColorBrush x:Key=""WbBorderBrush""      Color=""{line}""/>
    <SolidColorBrush x:Key=""WbDim""              Color=""{dim}""/>
    <SolidColorBrush x:Key=""WbTeal""             Color=""{teal}""/>
    <SolidColorBrush x:Key=""WbChrome""           Color=""{chrome}""/>
    <SolidColorBrush x:Key=""WbText""             Color=""{text}""/>
    <SolidColorBrush x:Key=""WbBorder""           Color=""{line}""/>
    <SolidColorBrush x:Key=""WbPanel""            Color=""{panel}""/>
    <SolidColorBrush x:Key=""WbApp""              Color=""{bg}""/>
    <SolidColorBrush x:Key=""WbBtnBg""            Color=""{raise}""/>
    <SolidColorBrush x:Key=""WbSelectFg""         Color=""{teal}""/>
    <SolidColorBrush x:Key=""WbBtnHover""         Color=""{tealSoft}""/>
    <SolidColorBrush x:Key=""WbBtnBdr""           Color=""{teal}""/>
    <SolidColorBrush x:Key=""WbBtnFg""            Color=""{text}""/>
    <SolidColorBrush x:Key=""WbTargetBanner""     Color=""{bg}""/>
    <SolidColorBrush x:Key=""WbInput""            Color=""{bg}""/>
    <SolidColorBrush x:Key=""WbInputHover""       Color=""{tealSoft}""/>
    <SolidColorBrush x:Key=""WbInputBdr""         Color=""{line}""/>
    <SolidColorBrush x:Key=""WbInputFocus""       Color=""{teal}""/>
    <SolidColorBrush x:Key=""WbInputFg""          Color=""{text}""/>
    <SolidColorBrush x:Key=""WbPlaceholder""      Color=""{dim}""/>
    <SolidColorBrush x:Key=""WbCaret""            Color=""{teal}""/>
    <SolidColorBrush x:Key=""WbSelBg""            Color=""{tealSoft}""/>
    <SolidColorBrush x:Key=""WbSelFg""            Color=""{text}""/>
    <SolidColorBrush x:Key=""WbScrollbarThumb""   Color=""{raise}""/>
    <SolidColorBrush x:Key=""WbScrollbarThumbHover"" Color=""{raise}""/>
    <SolidColorBrush x:Key=""WbScrollbarThumbPressed"" Color=""{line}""/>
    <SolidColorBrush x:Key=""WbScrollbarArrow""   Color=""{muted}""/>
    <SolidColorBrush x:Key=""WbScrollbarArrowHover"" Color=""{teal}""/>
    <SolidColorBrush x:Key=""WbAccentBg""         Color=""{teal}""/>
    <SolidColorBrush x:Key=""WbAccentFg""         Color=""{bg}""/>
    <SolidColorBrush x:Key=""WbAccentHover""      Color=""{teal}""/>
    <SolidColorBrush x:Key=""WbLineBtnBdr""       Color=""{line}""/>
    <SolidColorBrush x:Key=""MutedText""          Color=""{muted}""/>
    <SolidColorBrush x:Key=""TealText""           Color=""{teal}""/>
    <SolidColorBrush x:Key=""PanelBg""            Color=""{panel}""/>
    <SolidColorBrush x:Key=""PanelBg2""           Color=""{chrome}""/>
    <SolidColorBrush x:Key=""RaiseBg""            Color=""{raise}""/>
    <SolidColorBrush x:Key=""Border""             Color=""{line}""/>
    <SolidColorBrush x:Key=""BorderSoft""         Color=""{lineSoft}""/>
    <SolidColorBrush x:Key=""TealSoft""           Color=""{tealSoft}""/>

    <SolidColorBrush x:Key=""ThBg""               Color=""{bg}""/>
    <SolidColorBrush x:Key=""ThChrome""           Color=""{chrome}""/>
    <SolidColorBrush x:Key=""ThPanel""            Color=""{panel}""/>
    <SolidColorBrush x:Key=""ThRaise""            Color=""{raise}""/>
    <SolidColorBrush x:Key=""ThLine""             Color=""{line}""/>
    <SolidColorBrush x:Key=""ThLineSoft""         Color=""{lineSoft}""/>
    <SolidColorBrush x:Key=""ThText""             Color=""{text}""/>
    <SolidColorBrush x:Key=""ThMuted""            Color=""{muted}""/>
    <SolidColorBrush x:Key=""ThDim""              Color=""{dim}""/>
    <SolidColorBrush x:Key=""ThTeal""             Color=""{teal}""/>
    <SolidColorBrush x:Key=""ThTealSoft""         Color=""{tealSoft}""/>

    <!-- Workbench chrome: Wb* controls + uniquely-named chrome buttons -->
    <Style TargetType=""{{x:Type Button}}"" x:Key=""WbIconButton"">
        <Setter Property=""Foreground"" Value=""{{DynamicResource WbChrome}}""/>
        <Setter Property=""Background"" Value=""Transparent""/>
        <Setter Property=""BorderBrush"" Value=""{{DynamicResource WbBorderBrush}}""/>
        <Setter Property=""BorderThickness"" Value=""1""/>
        <Setter Property=""Width"" Value=""44""/>
        <Setter Property=""Height"" Value=""44""/>
        <Setter Property=""Cursor"" Value=""Arrow""/>
        <Style.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter Property=""Background"" Value=""{{DynamicResource WbChrome}}""/>
                <Setter Property=""Foreground"" Value=""{{DynamicResource WbApp}}""/>
            </Trigger>
        </Style.Triggers>
    </Style>

    <Style TargetType=""{{x:Type ToolTip}}"" x:Key=""WbToolTip"">
        <Setter Property=""Background"" Value=""{{DynamicResource WbPanel}}""/>
        <Setter Property=""Foreground"" Value=""{{DynamicResource WbText}}""/>
        <Setter Property=""BorderBrush"" Value=""{{DynamicResource WbBorderBrush}}""/>
        <Setter Property=""BorderThickness"" Value=""1""/>
        <Setter Property=""Padding"" Value=""8,6""/>
        <Setter Property=""HorizontalOffset"" Value=""8""/>
        <Setter Property=""VerticalOffset"" Value=""6""/>
    </Style>

    <Style TargetType=""{{x:Type Button}}"" x:Key=""WbChromeButton"" BasedOn=""{{StaticResource WbIconButton}}"">
        <Setter Property=""Content"" Value=""X""/>
    </Style>
    <Style TargetType=""{{x:Type ToolTip}}"" x:Key=""WbChromeToolTip"" BasedOn=""{{StaticResource WbToolTip}}""/>
    <Style TargetType=""{{x:Type Button}}"" x:Key=""WbToolButton"">
        <Setter Property=""Background"" Value=""Transparent""/>
        <Setter Property=""Foreground"" Value=""{{DynamicResource WbText}}""/>
        <Setter Property=""BorderThickness"" Value=""1""/>
        <Setter Property=""Padding"" Value=""7,2""/>
        <Setter Property=""Cursor"" Value=""Hand""/>
        <Setter Property=""MinHeight"" Value=""20""/>
        <Setter Property=""VerticalContentAlignment"" Value=""Center""/>
        <Setter Property=""BorderBrush"" Value=""{{DynamicResource WbLineBtnBdr}}""/>
        <Style.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter Property=""Background"" Value=""{{DynamicResource WbBtnHover}}""/>
                <Setter Property=""Foreground"" Value=""{{DynamicResource WbText}}""/>
                <Setter Property=""BorderBrush"" Value=""{{DynamicResource WbTeal}}""/>
            </Trigger>
        </Style.Triggers>
    </Style>
    <Style TargetType=""{{x:Type Button}}"" x:Key=""WbWowButton"">
        <Setter Property=""Background"" Value=""{{DynamicResource WbBtnBg}}""/>
        <Setter Property=""Foreground"" Value=""{{DynamicResource WbBtnFg}}""/>
        <Setter Property=""BorderBrush"" Value=""{{DynamicResource WbBtnBdr}}""/>
        <Setter Property=""BorderThickness"" Value=""1""/>
        <Style.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter Property=""Background"" Value=""{{DynamicResource WbBtnHover}}""/>
                <Setter Property=""Foreground"" Value=""{{DynamicResource WbText}}""/>
                <Setter Property=""BorderBrush"" Value=""{{DynamicResource WbTeal}}""/>
            </Trigger>
        </Style.Triggers>
    </Style>

    <Style TargetType=""{{x:Type Button}}"" x:Key=""WbAccentButton"">
        <Setter Property=""Background"" Value=""{{DynamicResource WbAccentBg}}""/>
        <Setter Property=""Foreground"" Value=""{{DynamicResource WbAccentFg}}""/>
        <Setter Property=""HorizontalAlignment"" Value=""Left""/>
        <Setter Property=""Height"" Value=""20""/>
        <Setter Property=""Cursor"" Value=""Hand""/>
        <Setter Property=""BorderThickness"" Value=""0""/>
        <Setter Property=""Padding"" Value=""8,0""/>
        <Style.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter Property=""Background"" Value=""{{DynamicResource WbAccentHover}}""/>
                <Setter Property=""Foreground"" Value=""{{DynamicResource WbAccentFg}}""/>
            </Trigger>
            <Trigger Property=""IsEnabled"" Value=""False"">
                <Setter Property=""Background"" Value=""{{DynamicResource WbBorderBrush}}""/>
                <Setter Property=""Foreground"" Value=""{{DynamicResource WbDim}}""/>
                <Setter Property=""Cursor"" Value=""Arrow""/>
            </Trigger>
        </Style.Triggers>
    </Style>
</ResourceDictionary>";

        // The parser turns the finished markup into live brushes and styles. If a color string or
        // a property name is invalid, it throws a XamlParseException, and no dictionary is
        // returned or merged.
        var dict = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(xaml);
        // The key and the value are the same string. Only the presence of the key matters, because
        // Apply tests the key with Contains and never reads the value.
        dict[MarkerKey] = MarkerKey;
        // The caller receives a new dictionary on each call, and no instances are cached or shared
        // between calls.
        return dict;
    }

    /// <summary>
    /// Replace any previously applied chrome dictionary in
    /// <paramref name="root"/> with a fresh one for <paramref name="th"/>.
    /// Merged dictionaries carry the theme-specific colors, so on a switch
    /// the old one must go rather than merely be added over.
    /// </summary>
    public static void Apply(FrameworkElement root, Theme th)
    {
        // Only the root's merged list is touched. Dictionaries merged at descendant elements, and
        // the root's own resource entries, stay as they are.
        var merged = root.Resources.MergedDictionaries;
        // The loop walks backward so that RemoveAt never shifts an entry that has not been checked
        // yet. Every marked dictionary is removed, including duplicates left by earlier calls.
        for (int i = merged.Count - 1; i >= 0; i--)
            if (merged[i].Contains(MarkerKey)) merged.RemoveAt(i);
        // The new dictionary is added last. Later merged dictionaries take precedence for keys
        // they share, so its brushes and styles override any earlier merged dictionaries that
        // define the same keys.
        merged.Add(Create(th));
    }
}
