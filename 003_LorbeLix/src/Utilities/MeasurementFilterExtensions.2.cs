using System.Collections.ObjectModel;

using DynamicData;

using Splat;

using LorbeLix.Measurements.Base;

namespace LorbeLix.Utilities;

/// <summary>
/// Some simple extensions to filter measurements using simple search strings
/// </summary>
public static class MeasurementFilterExtensions
{
    /// <summary>
    /// Filled once on first use of the class, so measurements registered with the locator after
    /// that do not show up in filtering.
    /// </summary>
    private static readonly IList<IMeasurement> _allAvailableMeasurements =
        Locator
            .Current
            .GetServices<IMeasurement>()
            .ToList();

    /// <summary>
    /// Filter the contents of an observable collection of measurements
    /// </summary>
    /// <param name="measurementList">The list of available measurements. This will be modified.</param>
    /// <param name="filterText">Text with which to filter. If empty, all measurements are listed in the list.</param>
    /// <param name="minChars">Minimum number of characters in the filter text from which we do the filtering</param>
    public static void Filter(this ObservableCollection<IMeasurement> measurementList, string? filterText,
        int minChars = 3)
    {
        // A null filter is treated as empty and surrounding spaces are ignored, so "  ab " counts
        // as two characters.
        filterText = filterText?.Trim() ?? "";

        // we support an empty filter, which changes the underlying
        // list to all measurements
        if (filterText.Length < minChars)
        {
            // The count check skips Except when the list is already complete; the missing items
            // are appended at the end, so earlier order is kept.
            if (measurementList.Count != _allAvailableMeasurements.Count)
            {
                measurementList.AddRange(_allAvailableMeasurements.Except(measurementList));
            }

            return;
        }

        // The list is cleared and refilled rather than diffed, so observers see a reset and then
        // additions on each filter run.
        measurementList.Clear();
        measurementList.AddRange(
            _allAvailableMeasurements
                .Where(m =>
                    m.Configuration.Name.Contains(filterText, StringComparison.InvariantCultureIgnoreCase) ||
                    m.Description.ApiName.Contains(filterText, StringComparison.InvariantCultureIgnoreCase) ||
                    m.Description.Tags
                        .Any(tag => tag.Contains(filterText, StringComparison.InvariantCultureIgnoreCase))
                )
        );
    }
}
