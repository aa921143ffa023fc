/*
 * Presents export data as a rectangular grid of strings, with Length rows and Width columns.
 * Implicit conversions wrap a one-dimensional array as a single column, or wrap a matrix whose
 * first dimension selects the column, in internal generic subclasses. Each subclass builds a
 * composite format string once with GetFormat and formats every cell with the invariant culture. A
 * double array converts with no format, while a (double[], string) tuple carries a format such as
 * "F3".
 */
using System.Globalization;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base
{
    /// <summary>
    /// Data for a named column group in a tabular export, such as CSV, JSON, or Excel.
    /// <para>Each group corresponds to a number of columns with the same name: A column group could be 
    /// called "Histogram7" and include four data series called "Center", "Counts", "Timebase" and 
    /// "Count rate" that each have the same length.</para>
    /// <para>But tabular data often has different lengths for different columns. If the data of a column
    /// group does not fill all columns, write empty strings. An empty string indicates "missing data",
    /// but is not a valid value in any format.</para>
    /// <para>ExportColumnGroup supports formatting numbers with a provided number format. If no number 
    /// format is provided, numbers are formatted with too many decimal places, e.g. 28 instead of the 
    /// required 2-8. It is advisable to provide number formats.</para>
    /// <para>There exist implicit conversions from long/int/double/string matrices and arrays to 
    /// ExportColumnGroups.</para>
    /// </summary>
    public abstract class ExportColumnGroup
    {
        /// <summary>
        /// The length of the column group, i.e. the number of existing rows.
        /// </summary>
        public abstract int Length { get; }

        /// <summary>
        /// The width of the column group, i.e. the number of existing columns.
        /// </summary>
        public abstract int Width { get; }


        /// <summary>
        /// Returns the formatted value of the column group at position [i, j] as a string, such
        /// that ColumnGroup[i, 0] accesses the first existing row, ColumnGroup[i, 1] the second 
        /// existing row and so on. ColumnGroup[0, j] accesses the first existing column, 
        /// ColumnGroup[1, j] the second existing column and so on. 
        /// </summary>
        /// <param name="i">The row.</param>
        /// <param name="j">The column.</param>
        /// <exception cref="IndexOutOfRangeException">If the position or residing cell does not exists.</exception>
        /// <returns>A string.</returns>
        public abstract string this[int i, int j] { get; }


        /// <summary>
        /// Create an ExportColumnGroup from a matrix of data.
        /// </summary>
        /// <param name="matrix">A matrix of data.</param>
        /// <returns>An ExportColumnGroup of the correct type.</returns>
        public static implicit operator ExportColumnGroup(long[,] matrix) { return new MatrixExportColumnGroup<long>(matrix); }

        /// <summary>
        /// Create an ExportColumnGroup from a matrix of data.
        /// </summary>
        /// <param name="matrix">A matrix of data.</param>
        /// <returns>An ExportColumnGroup of the correct type.</returns>
        public static implicit operator ExportColumnGroup(int[,] matrix) { return new MatrixExportColumnGroup<int>(matrix); }


        /// <summary>
        /// Create an ExportColumnGroup from a matrix of data.
        /// </summary>
        /// <param name="matrix">A matrix of data.</param>
        /// <returns>An ExportColumnGroup of the correct type.</returns>
        public static implicit operator ExportColumnGroup(double[,] matrix) { return new MatrixExportColumnGroup<double>(matrix); }


        /// <summary>
        /// Create an ExportColumnGroup from an array of data.
        /// </summary>
        /// <param name="array">An array of data.</param>
        /// <returns>An ExportColumnGroup of the correct type.</returns>
        public static implicit operator ExportColumnGroup(bool[] array) { return new ArrayExportColumnGroup<bool>(array); }


        /// <summary>
        /// Create an ExportColumnGroup from an array of data.
        /// </summary>
        /// <param name="array">An array of data.</param>
        /// <returns>An ExportColumnGroup of the correct type.</returns>
        public static implicit operator ExportColumnGroup(long[] array) { return new ArrayExportColumnGroup<long>(array); }


        /// <summary>
        /// Create an ExportColumnGroup from an array of data.
        /// </summary>
        /// <param name="array">An array of data.</param>
        /// <returns>An ExportColumnGroup of the correct type.</returns>
        public static implicit operator ExportColumnGroup(int[] array) { return new ArrayExportColumnGroup<int>(array); }


        /// <summary>
        /// Create an ExportColumnGroup from an array of data.
        /// </summary>
        /// <param name="array">An array of data.</param>
        /// <returns>An ExportColumnGroup of the correct type.</returns>
        public static implicit operator ExportColumnGroup(double[] array) { return new ArrayExportColumnGroup<double>(array); }


        /// <summary>
        /// Create an ExportColumnGroup from an array of data.
        /// </summary>
        /// <param name="array">An array of data.</param>
        /// <returns>An ExportColumnGroup of the correct type.</returns>
        public static implicit operator ExportColumnGroup(string[] array) { return new ArrayExportColumnGroup<string>(array); }


        /// <summary>
        /// Create an ExportColumnGroup from a value tuple of a matrix of data and a number format.
        /// </summary>
        /// <param name="tuple">A tuple of a matrix of data and the number format.</param>
        /// <returns>An ExportColumnGroup of the correct type.</returns>
        public static implicit operator ExportColumnGroup((double[,] matrix, string format) tuple) 
        { 
            // A null format in the tuple falls back to the default that GetFormat picks for
            // doubles.
            return new MatrixExportColumnGroup<double>(tuple.matrix, tuple.format); 
        }


        /// <summary>
        /// Create an ExportColumnGroup from a value tuple of an array of data and a number format.
        /// </summary>
        /// <param name="tuple">A tuple of an array of data and the number format.</param>
        /// <returns>An ExportColumnGroup of the correct type.</returns>
        public static implicit operator ExportColumnGroup((double[] array, string format) tuple) 
        { 
            return new ArrayExportColumnGroup<double>(tuple.array, tuple.format); 
        }


        /// <summary>
        /// Get the composite format string for a number format.
        /// </summary>
        /// <typeparam name="T">The number type.</typeparam>
        /// <param name="format">The format.</param>
        /// <returns>The composite format string.</returns>
        protected static string GetFormat<T>(string format)
        {
            // Wraps the number format in a composite format. "F3" becomes "{0:F3}", which turns
            // 1.23456 into "1.235". With no format, a double uses "{0:G17}", which prints 0.1 as
            // "0.10000000000000001" but round-trips exactly. Every other type uses "{0}", so true
            // prints as "True".
            return format != null 
                ? "{0:" + format + "}" 
                : typeof(T) == typeof(double) 
                    ? "{0:G17}" 
                    : "{0}";
        }
    }


    /// <summary>
    /// Stores the data as [column, row], so the first matrix dimension is Width.
    /// </summary>
    internal class MatrixExportColumnGroup<T> : ExportColumnGroup
    {
        private readonly T[,] _matrix;
        private readonly string _format;


        public MatrixExportColumnGroup(T[,] matrix, string format = null)
        {
            // Keeps a reference to the caller's matrix, so later writes to it change the exported
            // cells.
            _matrix = matrix;
            _format = GetFormat<T>(format);
        }


        /// <summary>
        /// A double[4,100] gives Length 100 and Width 4.
        /// </summary>
        public override int Length { get => _matrix.GetLength(1); }


        public override int Width { get => _matrix.GetLength(0); }


        public override string this[int i, int j] 
        {
            // Swaps the indices into the matrix, so this[99, 3] reads _matrix[3, 99]. An index
            // past either bound makes the array access throw IndexOutOfRangeException.
            get => string.Format(CultureInfo.InvariantCulture, _format, _matrix[j, i]); 
        }
    }


    /// <summary>
    /// Holds a single column: Width is always 1 and Length is the array length.
    /// </summary>
    internal class ArrayExportColumnGroup<T>: ExportColumnGroup
    {
        private readonly T[] _array;
        private readonly string _format;


        public ArrayExportColumnGroup(T[] array, string format = null)
        {
            _array = array;
            // The format is built once here rather than on every cell access.
            _format = GetFormat<T>(format);
        }


        public override int Length { get => _array.Length; }


        public override int Width { get => 1; }


        public override string this[int i, int j] 
        { 
            get 
            {
                // An array has only one column, so any column index other than 0 is rejected.
                Checker.MustBe(j == 0);
                // A null element in a string array formats as an empty string, which matches the
                // missing-data convention; an index of Length or more throws
                // IndexOutOfRangeException.
                return string.Format(CultureInfo.InvariantCulture, _format, _array[i]);
            } 
        }
    }
}
