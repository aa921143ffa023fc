/*
 * Formats numbers as short strings with unit prefixes. ToMetricString scales by powers of 1000,
 * rounds the mantissa with a fixed-point format and falls back to E notation outside the prefix
 * range. ToAlmostUnroundedMetricString keeps every significant digit and picks the largest prefix
 * that leaves a whole number. ToDiskSpaceString uses powers of 1024 only when the value divides
 * exactly.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace LorbeLix.Foundation
{
    public static class NumericExtensions
    {
        /// <summary>
        /// Index 6 is a space for exponent 0, so the prefix index is the exponent minus
        /// _minExponent: -6 maps to 'a', 1 to 'k' and 4 to 'T'.
        /// </summary>
        private const string _metricPrefixes = "afpnμm kMGT";
        private const int _minExponent = -6;
        private const int _maxExponent = 4;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ToMetricString(this double value, string format = "F10")
        {
            return value.ToMetricString(CultureInfo.CurrentUICulture, format);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ToMetricString(this int value, string format = "F10")
        {
            return ((double)value).ToMetricString(CultureInfo.CurrentUICulture, format);
        }

        public static string ToMetricString(this double value, CultureInfo culture, string format = "F10")
        {
            Checker.MustBe(format[0] == 'F');

            if (double.IsNaN(value) || double.IsInfinity(value) || value == 0)
            {
                return value.ToString(culture);
            }

            // Counts groups of three decimal digits: 1234.5 gives exponent 1 and mantissa 1.2345,
            // while 0.5 gives -1 and 500.
            var exponent = (int)Math.Floor(Math.Log(Math.Abs(value), 1000));
            var mantissa = value / Math.Pow(1000, exponent);

            ReadOnlySpan<char> mantissaSpan = mantissa.ToString(format, culture);
            if (format != "F0") // Prevent trimming a valid "0".
            {
                // Trailing zeros and then a bare decimal separator are removed, so "1.2345000000"
                // becomes "1.2345" and "2.0000000000" becomes "2".
                mantissaSpan = mantissaSpan.TrimEnd('0');
                if (mantissaSpan.EndsWith(culture.NumberFormat.NumberDecimalSeparator))
                {
                    mantissaSpan = mantissaSpan[..^culture.NumberFormat.NumberDecimalSeparator.Length];
                }
            }

            if (mantissaSpan.SequenceEqual("1000") || mantissaSpan.SequenceEqual("-1000"))
            {
                // Prevent an outcome like 999999999.9 --> 999999999.95 --> 1000.000 Mega. Treat it as 1 Giga instead.
                exponent += 1;
                mantissaSpan = mantissaSpan[..(mantissaSpan.Length - 3)];
            }

            if (exponent >= _minExponent && exponent <= _maxExponent)
            {
                return exponent == 0
                ? $"{mantissaSpan}"
                : $"{mantissaSpan} {_metricPrefixes[exponent - _minExponent]}";
            }

            // Outside the prefix range, the exponent is written as a power of ten with a sign and
            // three digits, for example 1.5e15 gives "1.5E+015".
            return $"{mantissaSpan}E{(exponent * 3).ToString("+000;-000", culture)}";
        }

        public static string ToAlmostUnroundedMetricString(this double value, CultureInfo culture)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value == 0)
            {
                return value.ToString(culture);
            }

            // E14 yields 15 significant digits, so 1234.5 becomes "1.23450000000000E+003".
            // Trimming zeros and removing the point leaves the digits "12345".
            var parts = Math.Abs(value).ToString("E14", CultureInfo.InvariantCulture).Split('E');
            var numberString = parts[0].TrimEnd('0').Remove(1, 1);
            // Counts the digits of the value in units of the smallest prefix, 10^-18: 1234.5 has
            // exponent 3, giving 3 + 18 + 1 = 22.
            var exponent = int.Parse(parts[1]) - -18 + 1;

            // If the number has digits below the smallest prefix, just fallback to default.
            if (exponent < numberString.Length)
            {
                return value.ToString(culture);
            }

            // Picks the largest prefix that still leaves every digit in the integer part, capped
            // at the last prefix. Here (22 - 5) / 3 = 5, so 1234.5 is written in 'm' units as
            // 1234500 after two zeros are appended.
            var adjustedExponent = Math.Min((exponent - numberString.Length) / 3, _metricPrefixes.Length - 1);
            numberString += new string('0', exponent - adjustedExponent * 3 - numberString.Length);
            
            if (!long.TryParse(numberString, out var number))
            {
                return value.ToString(culture);
            }

            var result = (Math.Sign(value) * number).ToString("N0", culture);

            // Index 6 is the space entry, meaning no prefix, so the result stands alone. Otherwise
            // 1234.5 gives "1,234,500 m" in a culture that groups with commas.
            return adjustedExponent == -_minExponent ? result : $"{result} {_metricPrefixes[adjustedExponent]}";
        }

        public static string ToDiskSpaceString(this double value, CultureInfo culture)
        {
            var absValue = Math.Abs(value);
            var absDoubleToLong = (long)absValue;
            // Fractions, and magnitudes that don't survive the cast to long, use the culture's
            // plain formatting.
            if (absDoubleToLong != absValue)
            {
                // Some big number.
                return value.ToString(culture);
            }

            if (absDoubleToLong < 1024)
            {
                return (absDoubleToLong * Math.Sign(value)).ToString("N0", culture);
            }

            // Each 10 trailing zero bits is one exact factor of 1024, capped at 'T'. For example,
            // 3145728 = 3 * 2^20 gives 2 and "3 M", while 1536 has only 9 such bits and stays
            // "1,536".
            var adjustedExponent = Math.Min(4, BitOperations.TrailingZeroCount(absDoubleToLong) / 10);
            const string binaryPrefixes = " KMGT";
            absDoubleToLong >>= adjustedExponent * 10;
            var result = (absDoubleToLong * Math.Sign(value)).ToString("N0", culture);
            return adjustedExponent == 0 ? result : $"{result} {binaryPrefixes[adjustedExponent]}";
        }
    }
}
