using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AppCore;
using AboutPanel;
using Localization;

namespace Zennevio.Workbench.Admin;

public sealed partial class AdminView
{
    private AdminSettings GetDraft() => _draft;

    /// <summary>Reload the draft from file; the current page is rebuilt on the new draft.</summary>
    private void ReloadSettings()
    {
        // Any unsaved edits to the draft are dropped. LoadError is not refreshed here and keeps
        // the value from startup.
        _draft = AdminSettings.Load(_settingsPath);
        ShowPage(_pageIndex);
    }

    private string GetSettingsPath() => _settingsPath;
    private string GetModuleRoot() => _store.Root;
    private string GetLoadError() => LoadError;
    private void Cancel() => Cancelled?.Invoke();

    private void OnSaveClicked() => Save();

    private void ResetPage()
    {
        // Puts the page's section of the draft back to factory defaults and rebuilds the page from
        // the draft; nothing is written to file.
        AdminPage page = _pages[_pageIndex];
        if (page.ResetToDefaults())
        {
            // The page reference is taken before the rebuild, so its title stays valid for the
            // message after ShowPage.
            ShowPage(_pageIndex);   // rebuild the page from the draft
            SetStatus(UiText.est() + page.Title + UiText.fhy(), true);
        }
        else
        {
            // A page with no defaults to restore reports a warning rather than success.
            SetStatus(UiText.est() + page.Title + UiText.fhz(), false);
        }
    }

    // On the alias page a file is loaded into that page; on other pages it replaces the settings draft.
    private void ImportFile()
    {
        bool isAliasPage = _pages[_pageIndex] is AliasSettingsPage;
        OpenFileDialog dialog = new()
        {
            Filter = isAliasPage ? UiText.dnj() : UiText.fia(),
            Title = isAliasPage ? UiText.dnk() : UiText.fib()
        };
        if (dialog.ShowDialog() != true)
            return;

        // The pattern also checks that an alias page exists; otherwise the file goes through the
        // settings import.
        if (isAliasPage && Commands is AliasSettingsPage commitPage)
        {
            CommitResult result = commitPage.LoadFromFile(dialog.FileName);
            // The page is rebuilt only when the load succeeded, so after a failure the user's
            // edits are still on screen.
            if (result.Ok) ShowPage(_pageIndex);
            SetStatus(result.Message, result.Ok);
            return;
        }

        CommitResult settingsResult = ImportSettings(dialog.FileName);
        SetStatus(settingsResult.Message, settingsResult.Ok);
    }

    /// <summary>Loads settings from a file into the draft. The caller decides whether to save.</summary>
    /// <returns>The import result.</returns>
    public CommitResult ImportSettings(string file)
    {
        AdminSettings settings = AdminSettings.Load(file);
        // A file with any load warning is rejected whole and the current draft stays untouched.
        if (settings.LoadError.Length > 0)
            return new CommitResult(false, settings.LoadError);

        // Replaces the draft only; nothing is saved until Save is called.
        _draft = settings;
        ShowPage(_pageIndex);
        return new CommitResult(true, UiText.fic());
    }

    private void ExportFile()
    {
        // Same rule as import: the alias page exports its own file, other pages export the settings draft.
        bool isAliasPage = _pages[_pageIndex] is AliasSettingsPage;
        SaveFileDialog dialog = new()
        {
            Filter = UiText.fid(),
            FileName = isAliasPage
                ? UiText.dnl()
                : UiText.fie(),
            Title = isAliasPage ? UiText.dnm() : UiText.fif()
        };
        if (dialog.ShowDialog() != true)
            return;

        if (isAliasPage && Commands is AliasSettingsPage commitPage)
        {
            CommitResult result = commitPage.SaveToFile(dialog.FileName);
            SetStatus(result.Message, result.Ok);
            return;
        }

        try
        {
            // The export writes the draft as it is, with no validation, so a draft with errors can
            // still be exported.
            _draft.Save(dialog.FileName);
            SetStatus(UiText.fig(), true);
        }
        catch (Exception ex)
        {
            SetStatus(UiText.dno() + ex.Message, false);
        }
    }
}
