/*
 * Filters an observable list of measurements against all registered IMeasurement services, which
 * are captured once when the class is first used. Input shorter than the minimum restores any
 * missing measurements. Longer input rebuilds the list from the measurements whose name, API name
 * or any tag contains the text.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using Splat;
using System.Text.Json;
using LorbeLix.Foundation;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Utilities;

public static class MeasurementFilterExtensions
{
    private static readonly IList<IMeasurement> _allAvailableMeasurements = Locator.Current.GetServices<IMeasurement>().ToList();

    public static void Filter(this ObservableCollection<IMeasurement> measurementList, string filterText, int minChars = 3)
    {
        filterText = filterText?.Trim() ?? "";
        // With the default of 3, the input " ab " trims to "ab" and shows everything.
        if (filterText.Length < minChars)
        {
            // Nothing to find, so populate ALL measurements
            if (measurementList.Count != _allAvailableMeasurements.Count)
            {
                // Only the missing entries are appended, so items already in the list are not
                // duplicated.
                measurementList.AddRange(_allAvailableMeasurements.Except(measurementList));
            }
            return;
        }
        measurementList.Clear();
        measurementList.AddRange(_allAvailableMeasurements.Where(m => Contains(m.Configuration.Name, filterText) || Contains(m.Description.ApiName, filterText) || m.Description.Tags.Any(tag => Contains(tag, filterText))));
    }

    /// <summary>
    /// Substring match ignoring case with invariant rules, so "hist" matches "Histogram".
    /// </summary>
    static bool Contains(string s, string q) => s.Contains(q, StringComparison.InvariantCultureIgnoreCase);
}
