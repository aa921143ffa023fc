/*
 * Keeps a selected value of the struct type T in SelectedAxisFlavor, two-way bound to the property
 * named by propertyName on source. Setting it here writes back to the source, and changes on the
 * source show up here. AxisTitles maps values to titles. Dispose clears that binding, ending the
 * link to the source.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using SciChart.Charting.Common.Extensions;

namespace Charts.ChartPopulators;

public class ChartAxisSelector<T> : DependencyObject, IDisposable where T : struct, IComparable
{
    public static readonly DependencyProperty SelectedAxisFlavorProperty =
        DependencyProperty.Register("SelectedAxisFlavor", typeof(T), typeof(ChartAxisSelector<T>));

    public ChartAxisSelector(string propertyName, object source, Dictionary<T, string> axisTitles)
    {
        var binding = new Binding(propertyName)
        {
            Source = source,
            Mode = BindingMode.TwoWay,
        };
        BindingOperations.SetBinding(this, SelectedAxisFlavorProperty, binding);

        AxisTitles = axisTitles;
    }

    public void Dispose()
    {
        BindingOperations.ClearBinding(this, SelectedAxisFlavorProperty);
    }

    public Dictionary<T, string> AxisTitles { get; }

    public T SelectedAxisFlavor
    {
        get => (T)GetValue(SelectedAxisFlavorProperty);
        set=> SetValue(SelectedAxisFlavorProperty, value);
    }
}
