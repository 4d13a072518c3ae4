namespace Zennevio.Workbench;

/// <summary>Application texts by key. The text table is not part of this source: a key stands for its text.</summary>
public static class ApplicationI18n
{
    public static string Translate(string key) => key;
}

/// <summary>Settings texts by key. The text table is not part of this source: a key stands for its text.</summary>
public static class L10n
{
    public static string Text(string key) => key;
}
