using System.Collections.Generic;
using Localization;
using Zennevio.Core;

namespace App.Cabinet.Ui;

/// <summary>
/// Drawing check of one product: the warnings its last build registered, and boards with no
/// extent along some axis. Each finding names the board in its text, so the caller can point at it.
/// </summary>
internal static class DrawingCheck
{
    public static List<(string Level, string Text)> Run(Product product)
    {
        var found = new List<(string Level, string Text)>();
        foreach (string warning in product.Warnings)
        {
            found.Add((StringTable.CheckLevelWarning(), warning));
        }

        foreach (Board board in product.Boards)
        {
            if (board.Max.X - board.Min.X <= 1e-6 || board.Max.Y - board.Min.Y <= 1e-6 || board.Max.Z - board.Min.Z <= 1e-6)
            {
                found.Add((StringTable.CheckLevelError(), board.Name + StringTable.CheckEmptyBoard()));
            }
        }

        return found;
    }
}
