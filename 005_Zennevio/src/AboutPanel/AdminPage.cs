using System.Windows;
using AppCore;
using Zennevio.Workbench;

namespace AboutPanel;

/// <summary>One page of the admin view, built on demand from the shared page context.</summary>
internal abstract class AdminPage
{
    protected AdminPage(PageContext ctx) => Ctx = ctx;

    public PageContext Ctx { get; }

    protected Theme Th => Ctx.Th;

    public abstract string Key { get; }

    public abstract string Title { get; }

    public abstract FrameworkElement BuildView();

    /// <summary>
    /// Called by the view's page command. The pages that override it put their section of the
    /// draft back to factory defaults and return true, after which the view rebuilds the page.
    /// </summary>
    public virtual bool ResetToDefaults() => false;
}
