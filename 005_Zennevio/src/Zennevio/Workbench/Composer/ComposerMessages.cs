namespace Zennevio.Workbench.Composer;

/// <summary>Composer messages by key. The text table is not part of this source: a key stands for its text.</summary>
public static class ComposerMessages
{
    public static string Get(string key) => key;
}
