/*
 * Defines a quick-settings dialog and the Theme type that the view and element factory draw with.
 * The window hosts a QuickSettingsView and turns its cancel and confirm events, plus the Esc and
 * Enter keys, into a DialogResult. It sizes itself against the screen work area. Its Values and
 * Get methods read through to the view, so results can be collected after it closes. Theme
 * provides two prebuilt instances, Dark and Light, and a static Current whose changes are
 * announced through Changed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AppCore;
using Localization;

namespace Zennevio.Workbench;

/// <summary>
/// 快捷设置弹窗：承载任意数量的分组参数行，自身只负责展现与收集结果。
/// Esc 取消；Enter 校验并提交。
/// </summary>
public sealed class QuickSettingsWindow : Window
{
    public QuickSettingsWindow(string title, string subtitle, IReadOnlyList<QuickSection> sections, string confirmText = "确定", double width = 520, double height = 560, Theme? theme = null)
    {
        // A null theme falls back to the theme current at construction. Later changes to Current
        // do not reach this window.
        var theme_ = theme ?? Theme.Current;
        Title = UiText.窗口标题前缀() + title;
        Icon = LogoLoader.LogoIcon;
        Background = theme_.Panel;
        // Sizes are clamped to the work area. On a 1366 by 728 area the default 520 by 560 stays
        // as is. On a 400-wide area, Width becomes 360 but MinWidth becomes 400, and MinWidth
        // wins.
        var area = SystemParameters.WorkArea;
        MinWidth = Math.Min(420, area.Width);
        MinHeight = Math.Min(260, area.Height);
        Width = Math.Min(width, area.Width - 40);
        Height = Math.Min(height, area.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.CanResize;
        _view = new QuickSettingsView(title, subtitle, sections, confirmText, theme_);
        _view.CancelRequested += () =>
        {
            // Setting DialogResult expects the window to have been opened with ShowDialog.
            DialogResult = false;
            Close();
        };
        _view.ConfirmRequested += () =>
        {
            DialogResult = true;
            Close();
        };
        Content = _view;
        // Handling keys in the window's preview phase sees Esc and Enter before the focused child
        // control does, so Enter inside a text field submits the dialog.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Esc closes without validating or committing anything.
                DialogResult = false;
                Close();
                e.Handled = true;
                return;
            }
            // Only a bare Enter submits. Shift+Enter or Ctrl+Enter pass on to the focused control.
            if (e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // If validation fails, the window stays open but the key is still consumed.
                if (_view.ValidateAndCommit())
                {
                    DialogResult = true;
                    Close();
                }
                e.Handled = true;
            }
        };
    }

    private readonly QuickSettingsView _view;

    public QuickSettingsView View => _view;
    public IReadOnlyDictionary<string, string> Values => View.Values;

    public Boolean GetBool(string key) => View.GetBool(key);

    public String GetString(string key) => View.GetString(key);

    public Double GetDouble(string key, double fallback = 0) => View.GetDouble(key, fallback);

    public Int32 GetInt(string key, int fallback = 0) => View.GetInt(key, fallback);
}

// 界面主题：一组画刷与字体。Dark / Light 为内置主题；
// 设置 Current 时通知订阅 Changed 的窗口重绘。
public sealed class Theme
{
    /// <summary>
    /// The init accessors are private, so only the initializers inside Theme can set these. A Theme
    /// created elsewhere keeps the plain fallback brushes.
    /// </summary>
    public string Name { get; private init; } = UiText.主题默认名称();
    public System.Windows.Media.Brush? Background { get; private init; } = Brushes.Black;
    /// <summary>
    /// Bg is a second name for Background.
    /// </summary>
    public System.Windows.Media.Brush? Bg => Background;
    public System.Windows.Media.Brush? Chrome { get; private init; } = Brushes.Black;
    public System.Windows.Media.Brush? Panel { get; private init; } = Brushes.Black;
    public System.Windows.Media.Brush? Raise { get; private init; } = Brushes.Black;
    public System.Windows.Media.Brush? Line { get; private init; } = Brushes.Gray;
    public System.Windows.Media.Brush? LineSoft { get; private init; } = Brushes.Gray;
    public System.Windows.Media.Brush? Canvas { get; private init; } = Brushes.Black;
    public System.Windows.Media.Brush? Text { get; private init; } = Brushes.White;
    public System.Windows.Media.Brush? Muted { get; private init; } = Brushes.Gray;
    public System.Windows.Media.Brush? Dim { get; private init; } = Brushes.Gray;
    public System.Windows.Media.Brush? Teal { get; private init; } = Brushes.Teal;
    public System.Windows.Media.Brush? TealSoft { get; private init; } = Brushes.Transparent;
    public System.Windows.Media.Brush? TealLine { get; private init; } = Brushes.Teal;
    public System.Windows.Media.Brush? OnTeal { get; private init; } = Brushes.Black;
    public System.Windows.Media.Brush? Amber { get; private init; } = Brushes.Orange;
    public System.Windows.Media.Brush? AmberSoft { get; private init; } = Brushes.Transparent;
    public System.Windows.Media.Brush? AmberLine { get; private init; } = Brushes.Orange;
    public System.Windows.Media.Brush? Error { get; private init; } = Brushes.Red;
    public System.Windows.Media.Brush? ErrorSoft { get; private init; } = Brushes.Transparent;

    /// <summary>
    /// The fonts have no setter and are built per instance from the same localized names, so every
    /// theme uses the same families.
    /// </summary>
    public System.Windows.Media.FontFamily? Sans { get; } = new(UiText.主题正文字体());
    public System.Windows.Media.FontFamily? Mono { get; } = new(UiText.主题数值字体());

    private static System.Windows.Media.SolidColorBrush C(string hex)
    {
        // The colour string is parsed by WPF's ColorConverter. Freezing makes the brush read-only,
        // so it can be shared across windows and threads.
        var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    public static Theme Dark { get; } = new()
    {
        Name = UiText.主题暗色名称(),
        Background = C(UiText.颜色_暗_Background()),
        Chrome = C(UiText.颜色_暗_Chrome()),
        Panel = C(UiText.颜色_暗_Panel()),
        Raise = C(UiText.颜色_暗_Raise()),
        Line = C(UiText.颜色_暗_Line()),
        LineSoft = C(UiText.颜色_暗_LineSoft()),
        Canvas = C(UiText.颜色_暗_Canvas()),
        Muted = C(UiText.颜色_暗_Muted()),
        Dim = C(UiText.颜色_暗_Dim()),
        Teal = C(UiText.颜色_暗_Teal()),
        TealSoft = C(UiText.颜色_暗_TealSoft()),
        TealLine = C(UiText.颜色_暗_TealLine()),
        OnTeal = C(UiText.颜色_暗_OnTeal()),
        Amber = C(UiText.颜色_暗_Amber()),
        AmberSoft = C(UiText.颜色_暗_AmberSoft()),
        AmberLine = C(UiText.颜色_暗_AmberLine()),
        Error = C(UiText.颜色_暗_Error()),
        ErrorSoft = C(UiText.颜色_暗_ErrorSoft()),
        Text = C(UiText.颜色_暗_Text()),
    };

    /// <summary>
    /// Light reuses its background colour for Canvas and OnTeal, so text on teal fills is drawn in
    /// the page background colour.
    /// </summary>
    public static Theme Light { get; } = new()
    {
        Name = UiText.主题亮色名称(),
        Background = C(UiText.颜色_亮_Background()),
        Chrome = C(UiText.颜色_亮_Chrome()),
        Panel = C(UiText.颜色_亮_Panel()),
        Raise = C(UiText.颜色_亮_Raise()),
        Line = C(UiText.颜色_亮_Line()),
        LineSoft = C(UiText.颜色_亮_LineSoft()),
        Canvas = C(UiText.颜色_亮_Background()),
        Muted = C(UiText.颜色_亮_Muted()),
        Dim = C(UiText.颜色_亮_Dim()),
        Teal = C(UiText.颜色_亮_Teal()),
        TealSoft = C(UiText.颜色_亮_TealSoft()),
        TealLine = C(UiText.颜色_亮_TealLine()),
        OnTeal = C(UiText.颜色_亮_Background()),
        Amber = C(UiText.颜色_亮_Amber()),
        AmberSoft = C(UiText.颜色_亮_AmberSoft()),
        AmberLine = C(UiText.颜色_亮_AmberLine()),
        Error = C(UiText.颜色_亮_Error()),
        ErrorSoft = C(UiText.颜色_亮_ErrorSoft()),
        Text = C(UiText.颜色_亮_Text()),
    };

    /// <summary>
    /// 当前界面主题；切换时通知 <see cref="Changed"/> 订阅者。
    /// </summary>
    public static event Action<Theme>? Changed;

    public static Theme Current
    {
        get => _current;
        set
        {
            // Assigning null or the theme that is already current is ignored and raises no event.
            if (value is null || ReferenceEquals(_current, value)) return;
            _current = value;
            Changed?.Invoke(value);
        }
    }

    /// <summary>
    /// Static initializers run in textual order, so Dark is built before this field reads it.
    /// Moving this field above Dark would leave Current null.
    /// </summary>
    private static Theme _current = Dark;
}
