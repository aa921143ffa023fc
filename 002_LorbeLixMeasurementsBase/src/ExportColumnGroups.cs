/*
 * Turns arrays and matrices into a grid of invariant-culture strings that a table exporter reads
 * one row at a time. The implicit conversions let callers pass these types directly, and each one
 * is wrapped in an array or matrix adapter: long, int, double, bool or string arrays; long, int or
 * double matrices; or double data paired with a format string. Length is the row count and Width
 * is the number of columns the group adds. The indexer takes the row first and the column second.
 */
using LorbeLix.Foundation;

#pragma warning disable CS9113

namespace LorbeLix.Measurements.Base;

public abstract class ExportColumnGroup
{
    public abstract int        Length { get; }
    public abstract int        Width  { get; }
    public abstract string     this[int i, int j] { get; }

    public static implicit operator ExportColumnGroup(long[]   array) => new ArrayExportColumnGroup< long>(array);
    public static implicit operator ExportColumnGroup(int[]    array) => new ArrayExportColumnGroup< int>(array);
    public static implicit operator ExportColumnGroup(double[] array) => new ArrayExportColumnGroup<double>(array);

    public static implicit operator ExportColumnGroup(bool[]   array) => new ArrayExportColumnGroup< bool>(array);
    public static implicit operator ExportColumnGroup(string[] array) => new ArrayExportColumnGroup<string>(array);

    public static implicit operator ExportColumnGroup(long[,]   matrix) => new MatrixExportColumnGroup< long>(matrix);
    public static implicit operator ExportColumnGroup(int[,]    matrix) => new MatrixExportColumnGroup< int>(matrix);
    public static implicit operator ExportColumnGroup(double[,] matrix) => new MatrixExportColumnGroup<double>(matrix);

    public static implicit operator ExportColumnGroup((double[],  string Format) tuple) => new  ArrayExportColumnGroup<double>(tuple.Item1, tuple.Format);
    public static implicit operator ExportColumnGroup((double[,] Matrix, string Format) tuple) => new MatrixExportColumnGroup<double>(tuple.Matrix, tuple.Format);

    /// <summary>
    /// A given format such as "F3" becomes "{0:F3}". Without one, doubles use G17 so they
    /// round-trip, and every other type uses plain "{0}".
    /// </summary>
    protected static string GetFormat<T>(string? format) =>
        format is not null
            ? $"{{0:{format}}}"
            : typeof(T) == typeof(double)
                ? "{0:G17}"
                : "{0}";
}

internal class MatrixExportColumnGroup<T>(T[,] matrix, string? format = null) : ExportColumnGroup
{
    private readonly string _format = GetFormat<T>(format);

    /// <summary>
    /// The matrix's first dimension holds columns. A [3,100] matrix therefore has Width 3 and
    /// Length 100, which is why the indexer reads matrix[j, i].
    /// </summary>
    public override int    Length => matrix.GetLength(1);
    public override int    Width  => matrix.GetLength(0);

    public override string this[int i, int j] => string.Format(System.Globalization.CultureInfo.InvariantCulture, _format, matrix[j, i]);
}

internal class ArrayExportColumnGroup<T>(T[] array, string? format = null) : ExportColumnGroup
{
    private readonly string _format = GetFormat<T>(format);

    public override int    Length => array.Length;
    public override int    Width  => 1;

    public override string this[int i, int j]
    {
        get
        {
            // An array group is exactly one column wide, so any column index other than 0 fails
            // this check.
            Checker.MustBe(j == 0, "j == 0");
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, _format, array[i]);
        }
    }
}
