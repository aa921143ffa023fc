/*
 * Wraps a typed two- or three-argument function as a one-way multi-value converter. Create records
 * the expected input count and return type. Convert checks the target type and the input count,
 * and only then does the wrapped lambda cast each input through Cast and call the function.
 */
using System.Globalization;
using System.Windows.Data;

namespace LorbeLix.Converters;

public class LambdaMultiValueConverter : IMultiValueConverter
{
    private readonly int                         _parametersCount;
    private readonly Type                        _returnType;
    private readonly Func<object?[], object>     _convert;

    private LambdaMultiValueConverter(int parametersCount, Type returnType, Func<object?[], object> convert)
    {
        _parametersCount    = parametersCount;
        _returnType         = returnType;
        _convert            = convert;
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // The target type must accept TOut. A target of object accepts any TOut, while a string
        // target with a double TOut throws ArgumentException.
        if (!targetType.IsAssignableFrom(_returnType))
        {
            throw new ArgumentException($"Expected return type to be {_returnType.Name}.");
        }

        if (values == null || values.Length != _parametersCount)
        {
            throw new ArgumentException($"Expected exactly {_parametersCount} inputs.");
        }

        return _convert(values);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new InvalidOperationException("This converter does not support two-way binding.");
    }

    /// <summary>
    /// For example, Create((double w, double h) =&gt; w * h) expects exactly two double inputs and
    /// produces a double.
    /// </summary>
    public static IMultiValueConverter Create<T1, T2, TOut>(Func<T1, T2, TOut> convertFunction)
    {
        return new LambdaMultiValueConverter(2, typeof(TOut), (inputs) => convertFunction(Cast<T1>(inputs, 0), Cast<T2>(inputs, 1)));
    }

    public static IMultiValueConverter Create<T1, T2, T3, TOut>(Func<T1, T2, T3, TOut> convertFunction)
    {
        return new LambdaMultiValueConverter(3, typeof(TOut), (inputs) => convertFunction(Cast<T1>(inputs, 0), Cast<T2>(inputs, 1), Cast<T3>(inputs, 2)));
    }

    /// <summary>
    /// This uses a type pattern, so null, DependencyProperty.UnsetValue from an unresolved binding,
    /// and a boxed int where T is double all throw ArgumentException. The message counts inputs
    /// from 1.
    /// </summary>
    private static T Cast<T>(object?[] inputs, int argumentIndex)
    {
        if (inputs.Length <= argumentIndex)
        {
            throw new ArgumentException($"Expected at least {argumentIndex + 1} inputs.");
        }

        var input = inputs[argumentIndex];
        
        if (input is T output)
        {
            return output;
        }
        else
        {
            throw new ArgumentException($"Expected input at index {argumentIndex + 1} to be of type {typeof(T).Name}.");
        }       
    }
}
