using System;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;

namespace AppCore;

/// <summary>
/// What every admin page shares: the theme, the host, the settings draft and the status line.
/// </summary>
internal sealed class PageContext
{
    private readonly Func<AdminSettings> _getDraft;
    private readonly Action<string, bool> _setStatus;
    private readonly Action _reload;

    public PageContext(Theme th, AdminHost host, Func<AdminSettings> getDraft, Action<string, bool> setStatus, Action reload)
    {
        Th = th;
        Host = host;
        _getDraft = getDraft;
        _setStatus = setStatus;
        _reload = reload;
    }

    public Theme Th { get; }

    public AdminHost Host { get; }

    /// <summary>Read through the getter each time, as reload and import replace the draft.</summary>
    public AdminSettings Draft => _getDraft();

    public void ShowMessage(string message, bool ok) => _setStatus(message, ok);

    public void ShowResult(CommitResult result) => ShowMessage(result.Message, result.Ok);

    public void Reload() => _reload();
}
