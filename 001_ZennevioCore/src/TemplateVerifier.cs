/*
 * Replaces the final file with the temp file, overwriting any file already there.
 */
namespace Zennevio.Core;

/// <summary>把刚写好的 .tmp 换成正式文件。</summary>
public static class TemplateVerifier
{
    public static void Adopt(string tempPath, string finalPath) => File.Move(tempPath, finalPath, overwrite: true);
}
