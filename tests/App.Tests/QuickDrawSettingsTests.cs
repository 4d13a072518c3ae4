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
        // AdminSettings.DataDirectory lies under the user's ApplicationData folder (XDG_CONFIG_HOME here).
        var home = Directory.CreateTempSubdirectory();
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home.FullName);
        try
        {
            Assert.StartsWith(home.FullName, AdminSettings.DefaultPath);
            QuickDrawSettings? s = null;
            var output = Run("SJ2_QD_SHELF", () => s = QuickDrawConverter.LoadSettings());
            Assert.DoesNotContain(StringTable.AdminSettingsLoadError(), output);
            Assert.Equal(new QuickDrawDefaults().Shelf.Count, s!.ShelfCount);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            home.Delete(true);
        }
    }
}
