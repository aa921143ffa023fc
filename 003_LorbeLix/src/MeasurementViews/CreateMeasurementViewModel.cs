/*
 * Builds the tab list for the measurement picker. Index 0 is always the "All" entry, followed by
 * one entry per distinct category found among the IMeasurement services registered with Splat.
 * Whenever the "All" entry's filter text becomes non-empty, the selection returns to index 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using ReactiveUI;
using Splat;

using System.Reactive.Linq;

namespace LorbeLix.MeasurementViews;

public sealed class CreateMeasurementViewModel : ReactiveObject, IDisposable
{
    private readonly CompositeDisposable _cleanup = new();
    private int _selectedCategoryIndex;

    public CreateMeasurementViewModel()
    {
        // A null category stands for all measurements.
        AllInMeasurementCategoryViewModel = new MeasurementCategoryViewModel(null);
        MeasurementCategoryViewModels.Add(AllInMeasurementCategoryViewModel);
        // Distinct keeps one tab per category, so three measurements in two categories give two
        // tabs after "All".
        foreach (var categoryString in Locator.Current.GetServices<IMeasurement>().Select(mmt => mmt.Description.Category).Distinct())
            MeasurementCategoryViewModels.Add(new MeasurementCategoryViewModel(categoryString));

        // Select tab "ALL" whenever a filter text is set.
        this.WhenAnyValue(x => x.AllInMeasurementCategoryViewModel.FilterText)
            .Where(filterText => !string.IsNullOrEmpty(filterText))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => SelectedCategoryIndex = 0)
            .DisposeWith(_cleanup);
    }

    public List<MeasurementCategoryViewModel> MeasurementCategoryViewModels { get; } = [];

    public MeasurementCategoryViewModel AllInMeasurementCategoryViewModel { get; }

    /// <summary>
    /// An index into MeasurementCategoryViewModels, where 0 is "All".
    /// </summary>
    public int SelectedCategoryIndex
    {
        get => _selectedCategoryIndex;
        set => this.RaiseAndSetIfChanged(ref _selectedCategoryIndex, value);
    }

    public void Dispose()
    {
        _cleanup.Dispose();
        AllInMeasurementCategoryViewModel.Dispose();
        foreach (var measurementCategoryViewModel in MeasurementCategoryViewModels) measurementCategoryViewModel.Dispose();
    }
}
