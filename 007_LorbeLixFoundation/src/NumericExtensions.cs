/*
 * Formats numbers for display. It offers metric prefixes scaled by powers of 1000, an exact
 * variant that shows up to 15 significant digits as a whole count of a prefix, rounding to
 * significant digits, and binary-prefixed disk sizes. The prefix strings are indexed by exponent,
 * with a space standing for no prefix.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace LorbeLix.Foundation;

public static class NumericExtensions
{
	/// <summary>U+03BC: Greek small letter Mu looks different from micro symbol and is lighter, so use that as micro.</summary>
	private const string _metricPrefixes = "afpnμm kMGT";
	private const int _minExponent = -6;
	private const int _maxExponent = 4;
	private const string _binaryPrefixes = " KMGT";

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static string ToMetricString(this double value, string format = "F10")
	{
		return ToMetricString(value, CultureInfo.CurrentUICulture, format);
	}

	public static string ToInvariantString(this double value)
	{
		return value.ToString("R", CultureInfo.InvariantCulture);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static string ToMetricString(this int value, string format = "F10")
	{
		return ToMetricString(value, CultureInfo.CurrentUICulture, format);
	}

	/// <summary>
	/// Example: 1234.5 with F10 gives exponent floor(log1000 1234.5) = 1 and mantissa 1.2345000000,
	/// trimmed to 1.2345, with prefix index 1 + 6 = 7, 'k', so "1.2345 k".
	/// </summary>
	public static string ToMetricString(this double value, CultureInfo culture, string format = "F10")
	{
		Checker.MustBe(format[0] == 'F');

		if (double.IsNaN(value) || double.IsInfinity(value) || value == 0.0)
			return value.ToString(culture);

		var exponent = (int)Math.Floor(Math.Log(Math.Abs(value), 1000));
		var result = value / Math.Pow(1000, exponent);

		ReadOnlySpan<char> resultString = result.ToString(format, culture).AsSpan();

		// F0 output has no decimal part, so trimming zeros would eat integer digits, turning 100
		// into 1.
		if (format != "F0")
		{
			resultString = resultString.TrimEnd('0');
			if (resultString.EndsWith(culture.NumberFormat.NumberDecimalSeparator.AsSpan()))
				resultString = resultString[..^culture.NumberFormat.NumberDecimalSeparator.Length];
		}

		// Rounding can push the mantissa to 1000: 999.9996 with F2 prints 1000.00, which is
		// trimmed to 1000 and becomes 1 with the next prefix.
		if (resultString.SequenceEqual("1000".AsSpan()) || resultString.SequenceEqual("-1000".AsSpan()))
		{
			exponent++;
			resultString = resultString[..^3];
		}

		// Exponents from -6 to 4 map to prefixes a through T; outside that range, scientific
		// notation in steps of three is used, so 2e15 gives "2E+015".
		if (exponent is >= _minExponent and <= _maxExponent)
		{
			return exponent == 0
				? resultString.ToString()
				: $"{resultString} {_metricPrefixes[exponent - _minExponent]}";
		}

		return $"{resultString}E{(exponent * 3).ToString("+000;-000", culture)}";
	}

	/// <summary>
	/// Example: 1234.5 is 1.2345E+003, with digits 12345, and counted from atto it has 3 + 18 + 1 =
	/// 22 digits. The largest prefix keeping a whole number has index (22 − 5) / 3 = 5, 'm', so the
	/// digits are padded to 1234500 and shown as "1,234,500 m" with comma grouping; index 6, the
	/// space, returns the number alone.
	/// </summary>
	public static string ToAlmostUnroundedMetricString(this double value, CultureInfo culture)
	{
		if (double.IsNaN(value) || double.IsInfinity(value) || value == 0.0)
			return value.ToString(culture);

		// Truncate to significant 15 digits
		var parts = Math.Abs(value).ToString("E14", CultureInfo.InvariantCulture).Split('E');
		var significantDigits = parts[0].TrimEnd('0').Remove(1, 1);
		var resultingExponent = int.Parse(parts[1]) - (_minExponent * 3) + 1;
		// Fewer integer digits than significant digits means the value is not a whole number of
		// atto units, so the plain form is used.
		if (resultingExponent < significantDigits.Length)
			return value.ToString(culture);
		var exponent = Math.Min((resultingExponent - significantDigits.Length) / 3, _metricPrefixes.Length - 1);
		significantDigits += new string('0', resultingExponent - exponent * 3 - significantDigits.Length);
		if (!long.TryParse(significantDigits, out long number))
			return value.ToString(culture);
		var numberString = (Math.Sign(value) * number).ToString("N0", culture);
		return exponent != -_minExponent ? $"{numberString} {_metricPrefixes[exponent]}" : numberString;
	}

	/// <summary>
	/// No space goes between a number ending in a prefix letter and the unit: "1.5 k" with "m"
	/// gives "1.5 km", while "1.5" gives "1.5 m".
	/// </summary>
	public static string WithUnit(this string number, string unit)
	{
		if (unit.Length == 0)
			return number;
		return !char.IsLetter(number[^1])
			? number + " " + unit
			: number + unit;
	}

	/// <summary>
	/// Values below 0.0001 or from 1,000,000 upward use E notation; otherwise 1234.5678 with 3
	/// digits gives decimalsCount 3 − 1 − 3 = −1 and rounds to 1230, shown as "1,230".
	/// </summary>
	public static string ToDecimalString(this double value, int significantDigits, CultureInfo culture)
	{
		if (value == 0.0)
			return "0";
		if (!double.IsFinite(value))
			return value.ToString(culture);

		var abs = Math.Abs(value);
		if (abs is < 0.0001 or >= 1_000_000)
		{
			var numberAndExponent = value.ToString($"E{significantDigits - 1}", culture).Split('E');
			return WithoutTrailingZeros(numberAndExponent[0], culture) + "E" + numberAndExponent[1];
		}

		var decimalsCount = significantDigits - 1 - (int)Math.Floor(Math.Log10(abs));
		var magnitude = Math.Pow(10, decimalsCount);
		var newValue = Math.Round(value * magnitude) / magnitude;
		return WithoutTrailingZeros(newValue.ToString($"N{Math.Max(0, decimalsCount)}", culture), culture);
	}

	private static string WithoutTrailingZeros(string number, CultureInfo culture)
	{
		var decimalSeparator = culture.NumberFormat.NumberDecimalSeparator;
		// Without a decimal separator the zeros are integer digits and must stay.
		if (!number.Contains(decimalSeparator))
			return number;

		number = number.TrimEnd('0');
		if (!number.EndsWith(decimalSeparator))
			return number;
		return number[..^decimalSeparator.Length];
	}

	/// <summary>
	/// Only whole values get a prefix, the largest power of 1024 that divides them exactly: 3072
	/// has ten trailing zero bits and gives "3 K", while 1536 has nine and stays "1,536".
	/// </summary>
	public static string ToDiskSpaceString(this double value, CultureInfo culture)
	{
		var wholeOnlyAbs = Math.Abs(value);
		var wholeOnly = (long)wholeOnlyAbs;
		if (wholeOnly != wholeOnlyAbs)
			return value.ToString(culture);

		// Not even 1 Kilo
		if (wholeOnly < 1024)
			return (wholeOnly * Math.Sign(value)).ToString("N0", culture);

		var exponent = Math.Min(_binaryPrefixes.Length - 1, BitOperations.TrailingZeroCount(wholeOnly) / 10);
		wholeOnly >>= exponent * 10;

		var result = (wholeOnly * Math.Sign(value)).ToString("N0", culture);

		return exponent != 0 ? $"{result} {_binaryPrefixes[exponent]}" : result;
	}
}
