/*
 * Builds a WPF window in code that asks a LicenseClient whether a newer release exists, downloads
 * the installer with a progress bar, and launches it. The constructor picks a light or dark
 * palette, lays out the version card, status box and button row, and starts a check once the
 * window loads. CheckAsync stores the server reply in _response, which UpdateButton_Click needs
 * before it will download. A successful download stores _installerPath, which the install button
 * uses to show the file in Explorer. Both async operations share _isBusy and one
 * CancellationTokenSource, which each operation replaces and which closing the window cancels.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zennevio.License
{
    /// <summary>
    /// 在线更新窗口。
    /// </summary>
    public sealed class UpdateWindow : Window
    {
        /// <summary>
        /// Frozen brushes assigned once by ChoosePalette in the constructor.
        /// </summary>
        private readonly Brush _backdrop;
        private readonly Brush _card;
        private readonly Brush _button;
        private readonly Brush _border;
        private readonly Brush _text;
        private readonly Brush _secondaryText;
        private readonly Brush _emphasis;
        private readonly Brush _danger;
        private readonly Brush _warning;

        /// <summary>
        /// Supplies the current version, the update check and the download; the constructor throws
        /// on null.
        /// </summary>
        private readonly LicenseClient _client;
        private readonly TextBlock _currentVersionText = new TextBlock();
        private readonly TextBlock _latestVersionText = new TextBlock();
        private readonly TextBlock _releaseNotesText = new TextBlock() { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        private readonly TextBlock _statusText = new TextBlock() { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        /// <summary>
        /// Assigned in the constructor because the button helpers read instance brushes, which C#
        /// field initializers cannot reference.
        /// </summary>
        private readonly Button _checkButton;
        private readonly Button _updateButton;
        private readonly Button _installButton;
        /// <summary>
        /// Hidden until a download starts; the 0..100 range matches the percent computed in
        /// ReportProgress.
        /// </summary>
        private readonly ProgressBar _progressBar = new ProgressBar() { Height = 8, Minimum = 0, Maximum = 100, Value = 0, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };

        /// <summary>
        /// The last check reply that had a LatestVersion. It is cleared when the server reports
        /// none, and UpdateButton_Click does nothing while it is null.
        /// </summary>
        private UpdateCheckResponse _response;
        /// <summary>
        /// Path returned by the last successful download; InstallButton_Click acts only while the
        /// file still exists.
        /// </summary>
        private string _installerPath;
        /// <summary>
        /// Shared by check and download: each cancels and disposes the previous source before
        /// creating its own, and CancelInProgress clears it on close.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Keeps a check and a download from overlapping, since both replace the shared token
        /// source and change the same controls.
        /// </summary>
        private bool _isBusy;

        public UpdateWindow(LicenseClient client, bool lightTheme = false)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            // Passing readonly fields as out arguments is allowed here only because this runs
            // inside the constructor.
            ChoosePalette(lightTheme, out _backdrop, out _card, out _button, out _border, out _text, out _secondaryText, out _emphasis, out _danger, out _warning);

            // Null when the embedded resource is missing or fails to decode; the window then keeps
            // its default icon and the header shows no image.
            ImageSource icon = LoadIcon("Zennevio.License._32.ico");
            if (icon != null)
            {
                this.Icon = icon;
            }
            Title = "在线更新";

            // The work area is clamped before scaling. For example, a 1920-wide area gives Width =
            // min(480, 1728) = 480, while a 400-wide area gives min(480, 360) = 360, which
            // MinWidth then raises to 380.
            double workingWidth = Math.Max(380.0, SystemParameters.WorkArea.Width);
            double workingHeight = Math.Max(360.0, SystemParameters.WorkArea.Height);
            this.Width = Math.Min(480.0, workingWidth * 0.90);
            this.MinWidth = 380;
            this.MinHeight = 320;
            this.MaxHeight = workingHeight * 0.88;
            // Height follows the content up to MaxHeight, which is 88% of the work area height;
            // the grip still lets the user resize.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.Background = _backdrop;
            this.Foreground = _text;
            this.FontFamily = new FontFamily("Microsoft YaHei UI");
            this.FontSize = 13;
            this.UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            // Must run after _emphasis is assigned, because the scrollbar style reads its colour.
            SetDictionaryResources(this);

            Border root = new Border() { Background = _backdrop, Padding = new Thickness(18, 16, 18, 16) };
            StackPanel panel = new StackPanel();

            StackPanel header = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            if (icon != null)
            {
                header.Children.Add(new Image() { Source = icon, Width = 32, Height = 32, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            }
            StackPanel title = new StackPanel() { VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(new TextBlock() { Text = "在线更新", FontSize = 19, FontWeight = FontWeights.SemiBold, Foreground = this._text });
            title.Children.Add(new TextBlock() { Text = "检查并安装程序更新", FontSize = 12, Foreground = this._secondaryText, Margin = new Thickness(0, 2, 0, 0) });
            header.Children.Add(title);
            panel.Children.Add(header);

            Border details = new Border() { Background = _card, BorderBrush = _border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 12, 14, 12) };
            StackPanel detailPanel = new StackPanel();
            _currentVersionText.Text = _client.Options.ClientVersion;
            _latestVersionText.Text = "正在获取";
            detailPanel.Children.Add(MakeInfoRow("当前版本", _currentVersionText, this._text));
            detailPanel.Children.Add(MakeInfoRow("最新版本", _latestVersionText, this._emphasis));

            _releaseNotesText.Foreground = _secondaryText;
            _releaseNotesText.Margin = new Thickness(0, 8, 0, 0);
            _releaseNotesText.Text = "正在检查更新...";
            detailPanel.Children.Add(_releaseNotesText);

            _progressBar.Foreground = _emphasis;
            _progressBar.Background = _button;
            _progressBar.BorderBrush = _border;
            _progressBar.BorderThickness = new Thickness(1);
            detailPanel.Children.Add(_progressBar);
            details.Child = detailPanel;
            panel.Children.Add(details);

            _statusText.Foreground = _secondaryText;
            Border statusBorder = new Border() { Background = _card, BorderBrush = _border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 12, 0, 0), Child = _statusText };
            panel.Children.Add(statusBorder);

            // A WrapPanel lets the buttons move to a second line when the window is narrow.
            WrapPanel actions = new WrapPanel() { Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            _checkButton = MakeSecondaryButton("重新检查");
            _checkButton.Click += CheckButton_Click;
            _updateButton = MakePrimaryButton("立即更新");
            _updateButton.Margin = new Thickness(0, 4, 8, 4);
            // Stays disabled until CheckAsync finds an available version.
            _updateButton.IsEnabled = false;
            _updateButton.Click += UpdateButton_Click;
            _installButton = MakeSecondaryButton("安装");
            // Made visible only after a download returns a path.
            _installButton.Visibility = Visibility.Collapsed;
            _installButton.Click += InstallButton_Click;
            Button closeButton = MakeSecondaryButton("关闭");
            closeButton.Margin = new Thickness(0, 4, 0, 4);
            closeButton.Click += CloseButton_Click;

            actions.Children.Add(_installButton);
            actions.Children.Add(_checkButton);
            actions.Children.Add(_updateButton);
            actions.Children.Add(closeButton);

            panel.Children.Add(actions);
            root.Child = panel;
            this.Content = root;
            // Each load starts a check, and ConfigureAwait(true) keeps the continuation on the UI
            // thread that owns the controls.
            this.Loaded += async (s, e) => await CheckAsync().ConfigureAwait(true);
            // Closing cancels any check or download still running, so the client call sees a
            // cancelled token.
            Closed += (s, e) => CancelInProgress();
            // PreviewKeyDown tunnels from the window before child controls get the key, so Escape
            // closes the window whichever control has focus.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { Close(); } };
        }

        /// <summary>
        /// Public so callers can start a check. It returns at once while another check or download
        /// is running, and it disables both buttons until the reply is handled.
        /// </summary>
        public async Task CheckAsync()
        {
            if (_isBusy)
            {
                return;
            }
            _isBusy = true;
            _checkButton.IsEnabled = false;
            _updateButton.IsEnabled = false;
            _progressBar.Visibility = Visibility.Collapsed;
            SetStatus("正在检查是否有可用更新...", true);

            try
            {
                // The old source can be replaced here because _isBusy was clear, so no other
                // operation is using it.
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
                UpdateCheckResponse response = await _client.CheckUpdateAsync(_cancellationTokenSource.Token).ConfigureAwait(true);
                // A null reply is shown as a warning, and the update button stays disabled from
                // the start of this method.
                if (response == null)
                {
                    _latestVersionText.Text = "无法获取";
                    _latestVersionText.Foreground = _warning;
                    _releaseNotesText.Text = "已验证的更新服务器通报暂不可用。";
                    SetStatus("当前无法获取更新信息，请稍后再试。", false);
                    return;
                }
                // A reply without LatestVersion counts as up to date; _response is cleared so
                // UpdateButton_Click refuses to download.
                if (string.IsNullOrWhiteSpace(response.LatestVersion))
                {
                    _response = null;
                    _latestVersionText.Text = $"已是最新（{_client.Options.ClientVersion}）";
                    _latestVersionText.Foreground = _emphasis;
                    _releaseNotesText.Text = "服务器未返回可用的更新信息。";
                    SetStatus("当前已是最新版本。", true);
                    return;
                }

                _response = response;
                // For example, LatestVersion "2.1.0" shows as "v2.1.0" in the emphasis colour, or,
                // when ForceUpdate is set, with an added note in the danger colour.
                _latestVersionText.Text = response.ForceUpdate ? "v" + response.LatestVersion + "（此版本需要安装更新）" : "v" + response.LatestVersion;
                _latestVersionText.Foreground = response.ForceUpdate ? _danger : _emphasis;
                _releaseNotesText.Text = string.IsNullOrWhiteSpace(response.ReleaseNotes) ? "暂无发行说明。" : response.ReleaseNotes;
                _updateButton.IsEnabled = true;
                SetStatus($"检查到可用更新 {response.LatestVersion}。若您已下载过，安装将直接开始。", true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Any other failure shows its message, and the update button stays disabled.
                SetStatus("检查更新时出现异常：" + exception.Message, false);
            }
            finally
            {
                // Runs on every path, including the early returns and a cancellation, so the check
                // button always becomes usable again.
                _isBusy = false;
                _checkButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// async void to fit the Click event; failures from the download are caught below and shown
        /// in the status box.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Needs a prior successful check; repeated clicks during a download are ignored
            // through _isBusy.
            if (_isBusy || _response == null || string.IsNullOrWhiteSpace(_response.LatestVersion))
            {
                return;
            }
            _isBusy = true;
            _checkButton.IsEnabled = false;
            _updateButton.IsEnabled = false;
            _progressBar.Value = 0;
            _progressBar.Visibility = Visibility.Visible;
            SetStatus($"正在下载安装包... {_response.LatestVersion}", true);
            try
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
                // A Progress created on the UI thread posts each report back to that thread, so
                // ReportProgress can set control properties directly.
                Progress<double> progress = new Progress<double>(ReportProgress);
                // Item1 is the installer path, or null when the download failed, in which case
                // Item2 holds the message to show.
                var result = await _client.DownloadUpdateAsync(_response, progress, _cancellationTokenSource.Token).ConfigureAwait(true);
                string path = result.Item1;
                string message = result.Item2;
                if (path == null)
                {
                    SetStatus(message, false);
                    // Re-enabled so the user can retry the same version.
                    _updateButton.IsEnabled = true;
                    return;
                }
                // Set to 100 whatever the last reported fraction was.
                _progressBar.Value = 100;
                _installerPath = path;
                // The install button appears even if launching fails, so the user can still find
                // the file.
                _installButton.Visibility = Visibility.Visible;
                string launchMessage;
                // launchMessage is an out argument, so it is assigned on both outcomes and starts
                // the status text either way.
                if (LicenseClient.LaunchInstaller(path, out launchMessage))
                {
                    SetStatus(launchMessage + "，请按安装向导完成。", true);
                }
                else
                {
                    SetStatus(launchMessage, false);
                }
            }
            catch (OperationCanceledException)
            {
                // After cancellation the update button stays disabled until a new check enables
                // it.
                SetStatus("更新已取消。", false);
            }
            catch (Exception exception)
            {
                SetStatus("下载更新时出错：" + exception.Message, false);
                _updateButton.IsEnabled = true;
            }
            finally
            {
                _isBusy = false;
                _checkButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the downloaded installer selected in Explorer instead of running it; nothing
        /// happens once the file no longer exists.
        /// </summary>
        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_installerPath) || !File.Exists(_installerPath))
            {
                return;
            }
            try
            {
                // The path is quoted after "/select," so paths with spaces stay one argument; any
                // failure to start Explorer is ignored.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _installerPath + "\"") { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SetStatus(string message, bool isPositive)
        {
            _statusText.Text = message;
            // True selects the emphasis colour, false the warning colour.
            _statusText.Foreground = isPositive ? _emphasis : _warning;
        }

        /// <summary>
        /// Takes a 0..1 fraction. For example, 0.437 becomes 43.7 on the bar and "44%" in the text,
        /// and 1.2 clamps to 100. _response is non-null here because the click handler checked it
        /// before downloading.
        /// </summary>
        private void ReportProgress(double value)
        {
            double percent = Math.Max(0, Math.Min(100, value * 100));
            _progressBar.Value = percent;
            _statusText.Text = $"正在下载 {_response.LatestVersion}... {percent:0}%";
        }

        /// <summary>
        /// The brushes of the light or the dark theme; LoginWindow uses them too.
        /// </summary>
        internal static void ChoosePalette(bool lightTheme, out Brush backdrop, out Brush card, out Brush button, out Brush border, out Brush text, out Brush secondaryText, out Brush emphasis, out Brush danger, out Brush warning)
        {
            // Both branches assign every out parameter; only the colour values differ.
            if (lightTheme)
            {
                backdrop = CreateBrush("#f6f6f6");
                card = CreateBrush("#ffffff");
                button = CreateBrush("#f6f6f6");
                border = CreateBrush("#c9c9c9");
                text = CreateBrush("#1f1f1f");
                secondaryText = CreateBrush("#615f5f");
                emphasis = CreateBrush("#337ea9");
                danger = CreateBrush("#c42b1c");
                warning = CreateBrush("#c75500");
            }
            else
            {
                backdrop = CreateBrush("#1f1f1f");
                card = CreateBrush("#252525");
                button = CreateBrush("#303030");
                border = CreateBrush("#3d3d3d");
                text = CreateBrush("#ececec");
                secondaryText = CreateBrush("#b5b1b1");
                emphasis = CreateBrush("#6cc7f2");
                danger = CreateBrush("#ff857d");
                warning = CreateBrush("#ffb367");
            }
        }

        internal static Brush CreateBrush(string hex)
        {
            // The cast assumes a colour string, which BrushConverter turns into a SolidColorBrush.
            // A malformed string throws.
            SolidColorBrush brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            // Freezing makes the brush read-only, so it can be shared across controls and with
            // other windows.
            brush.Freeze();
            return brush;
        }

        private static ImageSource LoadIcon(string resourceName)
        {
            try
            {
                using (Stream stream = typeof(UpdateWindow).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the stream can be disposed
                    // when the using block ends.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception)
            {
                // A decode failure returns null, the same as a missing resource.
                return null;
            }
        }

        private void SetDictionaryResources(FrameworkElement element)
        {
            // Color.ToString yields #AARRGGBB text, which XAML accepts. The literal is used only
            // when _emphasis is not a SolidColorBrush.
            string hexText = (_emphasis as SolidColorBrush)?.Color.ToString() ?? "#6cc7f2";
            // The colour is spliced into XAML text, so the markup parses only while hexText is a
            // valid colour literal.
            string xml = @"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
<Style TargetType=""{x:Type ScrollBar}"">
<Setter Property=""Background"" Value=""" + hexText + @""" />
</Style>
</ResourceDictionary>";
            try
            {
                // As an implicit style in a merged dictionary, it gives every ScrollBar inside the
                // window the emphasis background. A parse failure is only traced, leaving the
                // default scrollbars.
                element.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(xml));
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
            }
        }

        private Button MakePrimaryButton(string text)
        {
            // White text on the emphasis fill in both themes; callers set the Margin themselves.
            return new Button()
            {
                Content = text,
                Background = _emphasis,
                Foreground = CreateBrush("#ffffff"),
                BorderBrush = _emphasis,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 6, 14, 6),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
        }

        private Button MakeSecondaryButton(string text)
        {
            // The default right margin of 8 separates buttons in the row; the close button
            // overrides it because it comes last.
            return new Button()
            {
                Content = text,
                Background = _button,
                Foreground = _text,
                BorderBrush = _border,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 4, 8, 4),
                Cursor = Cursors.Hand
            };
        }

        private Grid MakeInfoRow(string label, TextBlock value, Brush brush)
        {
            // Builds a fixed 82-unit label column beside a star column for the value.
            Grid grid = new Grid() { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(82) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock labelText = new TextBlock() { Text = label, Foreground = _secondaryText };
            // Restyles the passed TextBlock rather than copying it, so CheckAsync's later changes
            // to the field show in this row.
            value.Foreground = brush;
            value.FontWeight = FontWeights.SemiBold;
            value.TextWrapping = TextWrapping.Wrap;
            Grid.SetColumn(value, 1);
            grid.Children.Add(labelText);
            grid.Children.Add(value);
            return grid;
        }

        private async void CheckButton_Click(object sender, RoutedEventArgs e)
        {
            // CheckAsync catches its own failures, so this handler needs no try block.
            await CheckAsync();
        }

        private void CancelInProgress()
        {
            // Called from Closed. Exceptions from cancelling or disposing are swallowed, and the
            // field is always nulled.
            try
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
            }
            catch
            {
            }
            _cancellationTokenSource = null;
        }
    }
}
