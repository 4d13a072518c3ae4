namespace App.Cabinet.Ui;

/// <summary>A value and the text shown for it, as a list item.</summary>
internal sealed record Pair2<TKey, TValue>(TKey Key, TValue Value);
