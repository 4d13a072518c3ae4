/*
 * Hosts a CommandSettingsView in a window centred on its owner and kept off the taskbar. It
 * forwards the view's saved AliasSettings through its own Saved event, and it closes when the view
 * saves or cancels.
 */
using System;
using System.Windows;

namespace Zennevio.Workbench
{
    public sealed class CommandSettingsWindow : Window
    {
        public event Action<AliasSettings> Saved;

        public CommandSettingsWindow(AliasSettings current, System.Collections.Generic.IReadOnlyDictionary<string, string> autocadNames, string path = null, Theme theme = null)
        {
            var t = theme ?? Theme.Current;
            Title = "命令设置";
            Icon = AppCore.LogoLoader.LogoIcon;
            Width = 1040; Height = 680; MinWidth = 820; MinHeight = 480;
            Background = t.Panel;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            var v = new CommandSettingsView(current, autocadNames, path, t);
            v.Saved += OnViewSaved;
            v.Cancelled += Close;
            Content = v;
        }

        /// <summary>
        /// Saved is raised before Close, so handlers receive the settings while the window is still
        /// open. With no subscriber, the window simply closes.
        /// </summary>
        private void OnViewSaved(AliasSettings settings)
        {
            Saved?.Invoke(settings);
            Close();
        }
    }
}
