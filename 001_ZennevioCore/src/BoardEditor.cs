/*
 * Holds board-editing message keys in a nested Columns class, and each constant's value is its own
 * name.
 */
namespace Zennevio.Core;

public static class BoardEditor
{
    /// <summary>板材编辑的提示文字。</summary>
    public static class Columns
    {
        /// <summary>
        /// Renaming a constant also changes the value it holds.
        /// </summary>
        public const string Applied = nameof(Applied);
        public const string Conflict = nameof(Conflict);
        public const string EmptyAfterDelete = nameof(EmptyAfterDelete);
        public const string Mismatch = nameof(Mismatch);
        public const string Missing = nameof(Missing);
        public const string RemovedPrefix = nameof(RemovedPrefix);
        public const string Zero = nameof(Zero);
    }
}
