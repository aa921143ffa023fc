/*
 * Gap filled (called by the licence dialog and the fitting view, declared nowhere): lays rows of
 * cells out as plain text, each column as wide as its widest cell, columns two spaces apart.
 */
namespace LorbeLix;

public static class TextTableUtilities
{
    public static string Format(IReadOnlyList<string[]> rows)
    {
        int columnCount = rows.Count == 0 ? 0 : rows.Max(row => row.Length);
        int[] widths = Enumerable.Range(0, columnCount)
            .Select(column => rows.Max(row => column < row.Length ? row[column].Length : 0))
            .ToArray();
        return string.Join(Environment.NewLine, rows.Select(row =>
            string.Join("  ", row.Select((cell, column) => cell.PadRight(widths[column]))).TrimEnd()));
    }
}
