using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Zennevio.Cad;
using Zennevio.Core;
using Zennevio.License;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;

namespace App.Cabinet.Ui;

/// <summary>
/// Keeps the account profile (settings file, command aliases, user templates and user modules) and
/// the system module catalog in step with the licence server. An automatic sync carries only the
/// scopes the CloudSyncSettings switches leave on; an interactive one (the admin window's upload and
/// restore buttons) carries them all.
/// </summary>
internal static class CloudSyncService
{
    /// <summary>Uploads the local profile.</summary>
    public static async Task<(bool ok, string message)> PushProfileAsync(bool interactive)
    {
        LicenseClient? client = LicenseHost.Client;
        if (client is null) return (false, L.Get("license.error.initFailed"));

        CloudSyncSettings sync = AdminSettings.Load().CloudSync;
        var request = new UserProfileUploadRequest
        {
            IncludeAdmin = interactive || sync.SyncSettings,
            IncludeCommands = interactive || sync.SyncSettings,
            IncludeTemplates = interactive || sync.SyncTemplates,
            IncludeModules = interactive || sync.SyncModules,
        };
        if (request.IncludeAdmin) request.AdminJson = ReadFile(AdminSettings.DefaultPath);
        if (request.IncludeCommands) request.CommandsJson = ReadFile(AliasSettings.DefaultPath);
        if (request.IncludeTemplates)
            request.Templates = TemplateStore.ExportAllUserRaw()
                .Select(t => new UserProfileFileItem { Id = t.id, Json = t.raw }).ToList();
        if (request.IncludeModules)
            request.Modules = new ModuleStore().ExportAllUserRaw()
                .Select(m => new UserProfileFileItem { Id = m.Id, Json = m.Json }).ToList();

        var (ok, message, _) = await client.PushProfileAsync(request).ConfigureAwait(false);
        return (ok, message);
    }

    /// <summary>Downloads the profile and replaces the local copies with it.</summary>
    public static async Task<(bool ok, string message)> PullProfileAsync(bool interactive)
    {
        LicenseClient? client = LicenseHost.Client;
        if (client is null) return (false, L.Get("license.error.initFailed"));

        var (ok, message, profile) = await client.PullProfileAsync().ConfigureAwait(false);
        if (!ok || profile is null) return (false, message);
        // A profile that was never uploaded (revision zero) leaves the local files in place
        // instead of clearing them.
        if (profile.Revision <= 0) return (true, message);

        CloudSyncSettings sync = AdminSettings.Load().CloudSync;
        bool aliasesChanged = false;
        if ((interactive || sync.SyncSettings) && !string.IsNullOrWhiteSpace(profile.AdminJson))
            WriteFile(AdminSettings.DefaultPath, profile.AdminJson);
        if ((interactive || sync.SyncSettings) && !string.IsNullOrWhiteSpace(profile.CommandsJson))
        {
            WriteFile(AliasSettings.DefaultPath, profile.CommandsJson);
            aliasesChanged = true;
        }
        if (interactive || sync.SyncTemplates)
            TemplateStore.ReplaceUserCache(profile.Templates.Select(t => (t.Id, t.Json)));
        if (interactive || sync.SyncModules)
            new ModuleStore().ReplaceUserCache(profile.Modules.Select(m => (m.Id, m.Json)));

        // The pulled aliases are applied without pushing them straight back.
        if (aliasesChanged)
            LicenseHost.RunOnMainThread(() => WorkbenchHost.ApplyAliasSettings(AliasSettings.Load(AliasSettings.DefaultPath), false));
        return (true, message);
    }

    /// <summary>Replaces the system module cache with the server catalog.</summary>
    public static async Task<(bool ok, string message)> FetchSystemModulesAsync()
    {
        LicenseClient? client = LicenseHost.Client;
        if (client is null) return (false, L.Get("license.error.initFailed"));
        var (ok, message, catalog) = await client.FetchSystemModulesAsync().ConfigureAwait(false);
        if (!ok || catalog is null) return (false, message);
        // An empty catalog at revision zero leaves the existing system cache in place, as for
        // the template catalog.
        if (catalog.Revision > 0 || catalog.Modules.Count > 0)
            ModuleStore.ReplaceSystemCache(catalog.Modules.Select(m => (m.Id, m.Version, m.Json)));
        return (true, message);
    }

    public static void RunPushProfileInBackground() => RunInBackground(() => PushProfileAsync(false));

    public static void RunPullProfileInBackground() => RunInBackground(() => PullProfileAsync(false));

    public static void RunModuleCheckInBackground() => RunInBackground(FetchSystemModulesAsync);

    /// <summary>Background runs report nothing: a failure is only traced.</summary>
    private static void RunInBackground(Func<Task<(bool ok, string message)>> job)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var (ok, message) = await job().ConfigureAwait(false);
                if (!ok) Trace.WriteLine(message);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        });
    }

    private static string ReadFile(string path) => File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";

    private static void WriteFile(string path, string text)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }
}
