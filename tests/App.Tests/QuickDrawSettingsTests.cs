using App.Cabinet.Ui;
using Localization;
using Zennevio.Core;
using Zennevio.Workbench.Admin;

namespace App.Tests;

/// <summary>The quick-draw settings as the SJ2_QD_* commands load them.</summary>
public sealed class QuickDrawSettingsTests : CadTest
{
    public QuickDrawSettingsTests(LicenceFixture licence) : base(licence) { }

    [Fact] // First start: no settings file gives the defaults and no load error.
    public void First_start_loads_the_defaults_without_a_load_error()
    {
        Assert.False(File.Exists(AdminSettings.DefaultPath));
        QuickDrawSettings? s = null;
        var output = Run("SJ2_QD_SHELF", () => s = QuickDrawConverter.LoadSettings());
        Assert.DoesNotContain(StringTable.AdminSettingsLoadError(), output);
        Assert.Equal(new QuickDrawDefaults().Shelf.Count, s!.ShelfCount);
    }
}
