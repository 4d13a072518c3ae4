namespace Zennevio.Workbench.Core;

/// <summary>Admin messages by key. The text table is not part of this source: a key stands for its text.</summary>
public static class AdminResources
{
    public static string S(string key) => key;
}
