/*
 * Picks the icon resource for a tagger model. It accepts either a Model value or a string matching
 * a model's description, which is first mapped back to its Model.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using LorbeLix.Instruments;
using LorbeLix.Foundation;

namespace LorbeLix.Converters;

public class TaggerIconConverter : IValueConverter
{
    /// <summary>
    /// Keys are compared case-insensitively. Two models with the same description would make
    /// ToDictionary throw when the type initializes.
    /// </summary>
    private static readonly Dictionary<string, Model> _knownTaggerModels =
        Enum.GetValues<Model>().ToDictionary(model => model.GetDescription(), StringComparer.InvariantCultureIgnoreCase);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        ResourceDictionary resources = Application.Current.Resources;

        // For some reason the Synchronized, PcFormat and CompressedFormat returns the name of the TimeTagger
        // rather than its instance type.
        if (value is string str && _knownTaggerModels.TryGetValue(str, out Model model))
        {
            value = model;
        }

        // Null shows the waiting icon. Any Model not listed, or a string that matched no
        // description, throws ArgumentException.
        return value switch
        {
            null                    =>  resources["TimeTaggerWaitIcon"],
            Model.Unknown           =>  resources["TimeTaggerFailedIcon"],
            Model.TT20              =>  resources["TimeTagger20Icon"],
            Model.TTUltra           =>  resources["TimeTaggerUltraIcon"],
            Model.TTX               =>  resources["TimeTaggerXIcon"],
            _                       =>  throw new ArgumentException("Unknown TimeTaggerModel type", nameof(value))
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
