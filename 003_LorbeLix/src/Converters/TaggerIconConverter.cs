/*
 * Picks the icon resource for a time-tagger model. A model can be given directly or by its
 * description string, and null means the model is not yet known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using LorbeLix.Foundation;
using LorbeLix.Instruments;

namespace LorbeLix.Converters;

public class TaggerIconConverter : IValueConverter
{
    /// <summary>
    /// Built once, keyed by each model's description and compared ignoring case, so two models with
    /// descriptions that differ only in case would make type initialization fail.
    /// </summary>
    private static readonly Dictionary<string, Model> _knownTaggerModels = Enum
        .GetValues<Model>().ToDictionary(model => model.GetDescription(), StringComparer.InvariantCultureIgnoreCase);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        ResourceDictionary resources = Application.Current.Resources;
        // A string that is not a known description stays a string and reaches the throwing default
        // case below.
        if (value is string name && _knownTaggerModels.TryGetValue(name, out var model))
        {
            value = model;
        }

        // Null shows the waiting icon, and NotDiscovered shows the failed icon.
        return value switch
        {
            null => resources["TimeTaggerWaitIcon"],
            Model.Failed => resources["TimeTaggerFailedIcon"],
            Model.TT20 => resources["TimeTagger20Icon"],
            Model.TTUltra => resources["TimeTaggerUltraIcon"],
            Model.TTX => resources["TimeTaggerXIcon"],
            _ => throw new ArgumentException("Unknown TimeTaggerModel type", nameof(value))
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
