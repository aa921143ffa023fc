/*
 * Copies data between rectangular 2-D arrays and jagged arrays, and extracts rows, columns and
 * transposes, always into newly allocated arrays. Dimension 0 is rows and dimension 1 is columns
 * throughout. ToJaggedArray builds each row through GetRow.
 */
namespace LorbeLix.Foundation
{
    public static class MatrixExtensions
    {
        public static T[] GetRow<T>(this T[,] matrix, int rowIndex)
        {
            // A row has one entry per column, so a 2x3 matrix gives 3 elements. An out-of-range
            // rowIndex throws once an element is read.
            var row = new T[matrix.GetLength(1)];
            for (var i = 0; i < row.Length; i++)
            {
                row[i] = matrix[rowIndex, i];
            }
            return row;
        }

        public static T[] GetColumn<T>(this T[,] matrix, int columnIndex)
        {
            var column = new T[matrix.GetLength(0)];
            for (var i = 0; i < column.Length; i++)
            {
                column[i] = matrix[i, columnIndex];
            }
            return column;
        }

        public static T[,] GetTransposed<T>(this T[,] matrix)
        {
            // The dimensions swap, so a 2x3 input gives a 3x2 result, with transpose[j, i] taken
            // from matrix[i, j].
            var transpose = new T[matrix.GetLength(1), matrix.GetLength(0)];
            for (var i = 0; i < matrix.GetLength(0); i++)
            {
                for (var j = 0; j < matrix.GetLength(1); j++)
                {
                    transpose[j, i] = matrix[i, j];
                }
            }
            return transpose;
        }

        public static T[][] ToJaggedArray<T>(this T[,] matrix)
        {
            var jaggedArray = new T[matrix.GetLength(0)][];
            for (var i = 0; i < jaggedArray.Length; i++)
            {
                jaggedArray[i] = matrix.GetRow(i);
            }
            return jaggedArray;
        }

        public static T[,] ToMatrix<T>(this T[][] jaggedArray)
        {
            var n = jaggedArray.Length;
            // The width comes from the first row, and an empty jagged array gives a 0x0 matrix.
            var m = jaggedArray.Length == 0 ? 0 : jaggedArray[0].Length;
            var matrix = new T[n, m];
            for (var i = 0; i < n; i++)
            {
                // Every row must match the first row's length, so ragged input such as [[1, 2],
                // [3]] fails this check at row 1.
                Checker.MustBe(m == jaggedArray[i].Length);
                for (var j = 0; j < m; j++)
                {
                    matrix[i, j] = jaggedArray[i][j];
                }
            }
            return matrix;
        }

        public static T[,] ToTransposedMatrix<T>(this T[][] jaggedArray)
        {
            var n = jaggedArray.Length;
            var m = jaggedArray.Length == 0 ? 0 : jaggedArray[0].Length;
            // Works like ToMatrix, but each jagged row becomes a column in one pass, so [[1, 2,
            // 3], [4, 5, 6]] becomes a 3x2 matrix.
            var matrix = new T[m, n];
            for (var i = 0; i < n; i++)
            {
                Checker.MustBe(m == jaggedArray[i].Length);
                for (var j = 0; j < m; j++)
                {
                    matrix[j, i] = jaggedArray[i][j];
                }
            }
            return matrix;
        }
    }
}
