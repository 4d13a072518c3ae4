/*
 * Turns an embedded resource stream into a frozen bitmap, giving null on a missing resource or any
 * error, and caches the logo lazily.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AppCore;

/// <summary>从程序集资源路径取 <see cref="ImageSource"/>。取不到或解码失败返回 <c>null</c>。</summary>
internal static class LogoLoader
{
    /// <summary>
    /// Lazy's default mode runs the loader only once under concurrent access, and it caches a null
    /// result too.
    /// </summary>
    private static readonly Lazy<ImageSource?> Logo = new(() => LoadImageResource(Localization.UiText.fkk()));

    /// <summary>产品 logo，首次取用时加载并缓存。</summary>
    internal static ImageSource? LogoIcon => Logo.Value;

    /// <param name="path">程序集内资源逻辑名。</param>
    internal static ImageSource? LoadImageResource(string path)
    {
        try
        {
            using var stream = typeof(LogoLoader).Assembly.GetManifestResourceStream(path);
            if (stream is null) return null;
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole stream inside EndInit. This is needed because the using
            // declaration disposes the stream on return.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = stream;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}
