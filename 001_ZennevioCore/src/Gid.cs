/*
 * Makes a new id: a GUID written as 32 hex digits with no hyphens.
 */
namespace Zennevio.Core;

/// <summary>新的唯一 id。</summary>
public static class Gid
{
    public static string New() => Guid.NewGuid().ToString("N");
}
