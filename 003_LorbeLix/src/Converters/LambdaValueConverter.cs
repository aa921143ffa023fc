/*
 * Adapts a typed delegate, with an optional reverse delegate, to IValueConverter. Create returns
 * the private Converter class only through the interface.
 */
using System.Windows.Data;
using System.Globalization;

namespace LorbeLix.Converters;

public static class LambdaValueConverter
{
    public static IValueConverter Create<TIn, TOut>(Func<TIn, TOut> convert, Func<TOut, TIn>? convertBack = null)
    {
        return new Converter<TIn, TOut>(convert, convertBack);
    }

    private class Converter<TIn, TOut> : IValueConverter
    {
        public Converter(Func<TIn, TOut> convert, Func<TOut, TIn>? convertBack = null)
        {
            _convert        = convert;
            _convertBack    = convertBack;
        }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            TIn? input;
            
            // The type pattern rejects null and values of any other type with ArgumentException.
            // The targetType and parameter arguments are ignored.
            if (value is TIn tInput)
            {
                input = tInput;
            }
            else
            {
                throw new ArgumentException($"Expected input to be of type {typeof(TIn).Name}.");
            }

            return _convert(input);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A converter created without convertBack throws here, so it suits only one-way
            // bindings.
            if (_convertBack == null)
            {
                throw new InvalidOperationException("This converter does not support two-way binding.");
            }

            TOut input;

            // The incoming target value must already be a TOut, and null is rejected the same way.
            if (value is TOut tOutput)
            {
                input = tOutput;
            }
            else
            {
                throw new ArgumentException($"Expected input to be of type {typeof(TOut).Name}.");
            }

            return _convertBack(input);
        }

        /// <summary>
        /// These delegates are assigned only in the constructor.
        /// </summary>
        private Func<TIn, TOut>  _convert;
        private Func<TOut, TIn>? _convertBack;
    }
}
