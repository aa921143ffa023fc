/*
 * Copy helpers for rectangular arrays. They pull out one row or column, transpose with or without
 * converting each element, find the numeric range, and build a matrix from a jagged array.
 */
namespace LorbeLix.Foundation;

public static class MatrixExtensions
{
	public static T[] GetRow<T>(this T[,] matrix, int rowIndex)
	{
		var result = new T[matrix.GetLength(1)];
		for (var i = 0; i < result.Length; i++)
			result[i] = matrix[rowIndex, i];
		return result;
	}

	public static T[] GetColumn<T>(this T[,] matrix, int columnIndex)
	{
		var result = new T[matrix.GetLength(0)];
		for (var i = 0; i < result.Length; i++)
			result[i] = matrix[i, columnIndex];
		return result;
	}

	public static T[,] GetTransposed<T>(this T[,] matrix)
	{
		var result = new T[matrix.GetLength(1), matrix.GetLength(0)];
		for (var i = 0; i < matrix.GetLength(0); i++)
		for (var j = 0; j < matrix.GetLength(1); j++)
			result[j, i] = matrix[i, j];
		return result;
	}

	public static TOut[,] ConvertAllTransposed<TIn, TOut>(this TIn[,] matrix, Converter<TIn, TOut> converter)
	{
		// The dimensions swap, so a 2×3 input gives a 3×2 result with result[j, i] =
		// converter(matrix[i, j]).
		var result = new TOut[matrix.GetLength(1), matrix.GetLength(0)];
		for (var i = 0; i < matrix.GetLength(0); i++)
		for (var j = 0; j < matrix.GetLength(1); j++)
			result[j, i] = converter(matrix[i, j]);
		return result;
	}

	public static (double min, double max)? GetMinMax<T>(this T[,] matrix) where T : struct, IConvertible
	{
		double min = double.MaxValue;
		double max = double.MinValue;
		// NaN elements are skipped; an empty matrix, or one holding only NaN, leaves min above
		// max, so null is returned.
		foreach (var item in matrix)
		{
			var doubleItem = item.ToDouble(null);
			if (double.IsNaN(doubleItem))
				continue;
			var newMin = Math.Min(min, doubleItem);
			max = Math.Max(max, doubleItem);
			min = newMin;
		}
		return min <= max ? (min, max) : null;
	}

	public static T[,] ToMatrix<T>(this T[][] jaggedArray)
	{
		var n = jaggedArray.Length;
		// The first row fixes the width; every row must match it or MustBe throws, and an empty
		// array gives a 0×0 matrix.
		var m = jaggedArray.Length != 0 ? jaggedArray[0].Length : 0;
		var result = new T[n, m];
		for (var i = 0; i < n; i++)
		{
			Checker.MustBe(m == jaggedArray[i].Length);
			for (var j = 0; j < m; j++)
				result[i, j] = jaggedArray[i][j];
		}
		return result;
	}
}
