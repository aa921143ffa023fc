/*
 * Keeps two lists for the measurement pool screen: the catalogue of measurement templates
 * registered with Splat, and tile view models that mirror the storage's measurement pool on the
 * main thread. Picking a template adds a measurement to storage. The pool's change set then wraps
 * it in a tile and gives it a display index, selects the last tile, and that selection builds a
 * fresh configuration view model. Tiles are shown through a ListCollectionView sorted by
 * DisplayIndex. Reordering and removals renumber the indexes into a dense 0..n-1 run. For the
 * first five seconds, added tiles can be auto-started if the command line asked for it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Data;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using DynamicData;
using DynamicData.Binding;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Clipboard;
using LorbeLix.Utilities;
using Splat;

namespace LorbeLix.MeasurementViews;

public sealed class MeasurementPoolViewModel : ReactiveObject
{
    private readonly ILogger<Context> _logger = Context.Logger;
    /// <summary>
    /// Tiles appear here in pool order, not display order; display order exists only through
    /// DisplayIndex and the sorted ListCollectionView.
    /// </summary>
    private readonly ReadOnlyObservableCollection<MeasurementMiniViewModel> _measurementGroupViewModels;
    private readonly MeasurementStorage _storage;
    /// <summary>
    /// Filled once in the constructor from every IMeasurement service registered with Splat.
    /// </summary>
    private readonly SourceList<IMeasurement> _measurementTemplates = new();

    private MeasurementConfigurationViewModel? _configurationViewModel;
    private ListCollectionView? _listCollectionView;
    private MeasurementMiniViewModel? _measurementMiniViewModel;
    private IMeasurement? _selectedMeasurement;
    private string? _filterText;

    private bool _drawAttentionTrigger;

    public ReadOnlyObservableCollection<MeasurementMiniViewModel> MeasurementGroupViewModels => _measurementGroupViewModels;

    public MeasurementConfigurationViewModel? ConfigurationViewModel
    {
        get => _configurationViewModel;
        private set => this.RaiseAndSetAndDisposeIfChanged(ref _configurationViewModel, value);
    }

    public ListCollectionView? ListCollectionView
    {
        get => _listCollectionView;
        set => this.RaiseAndSetIfChanged(ref _listCollectionView, value);
    }

    public MeasurementMiniViewModel? MeasurementMiniViewModel
    {
        get => _measurementMiniViewModel;
        set => this.RaiseAndSetIfChanged(ref _measurementMiniViewModel, value);
    }

    public IMeasurement? SelectedMeasurement
    {
        get => _selectedMeasurement;
        set => this.RaiseAndSetIfChanged(ref _selectedMeasurement, value);
    }

    public string? FilterText
    {
        get => _filterText;
        set => this.RaiseAndSetIfChanged(ref _filterText, value);
    }

    /// <summary>
    /// The value itself carries no meaning; each flip signals that a batch of additions has fully
    /// arrived in the bound tile list.
    /// </summary>
    public bool DrawAttention
    {
        get => _drawAttentionTrigger;
        set => this.RaiseAndSetIfChanged(ref _drawAttentionTrigger, value);
    }

    private bool _isAutomaticSelectionEnabled;

    private readonly ReadOnlyObservableCollection<IMeasurement> _measurementList;
    public ReadOnlyObservableCollection<IMeasurement> MeasurementList => _measurementList;

    /// <summary>
    /// Both indexes are positions in display order, not in MeasurementGroupViewModels.
    /// </summary>
    public ReactiveCommand<(int former, int target), System.Reactive.Unit> MoveItemCommand { get; set; }

    public MeasurementPoolViewModel(MeasurementStorage storage)
    {
        this._storage = storage;
        // Auto-start only applies when the command line asks to start measurements and the
        // device was auto-selected; it is switched off again after five seconds or after the first
        // auto-start.
        this._isAutomaticSelectionEnabled = CommandLine.Instance.StartMeasurement &&
                                      InstrumentsContext.MetaTimeTagger.IsDeviceAutoSelected;

        // MeasurementList = all available measurements.
        this._measurementTemplates.AddRange(Locator.Current.GetServices<IMeasurement>().ToList());

        this._measurementTemplates
            .Connect()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out this._measurementList)
            .Subscribe();

        // Each non-null tile selection creates a new configuration view model for that tile's
        // measurement, and resolves the fitting models and clipboard service again every time.
        this.WhenAnyValue(vm => vm.MeasurementMiniViewModel)
            .Where(m => m != null)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(vm =>
            {
                this.ConfigurationViewModel = new MeasurementConfigurationViewModel(vm.Measurement,
                    Locator.Current.GetService<FittingModels>().NotNull().All, Locator.Current.GetService<IClipboardService>().NotNull());
            });

        // React to selecting a new measurement type.
        this.WhenAnyValue(vm => vm.SelectedMeasurement)
            .Where(m => m != null)
            .Subscribe(_ =>
            {
                // AddSelectedMeasurement sets SelectedMeasurement back to null, which the Where
                // filter drops, so this does not run again recursively.
                this.AddSelectedMeasurement();
            });

        // MeasurementGroupViewModels = currently running/selected measurements.
        this._storage.MeasurementPool
            .Connect()
            .Transform(meas => new MeasurementMiniViewModel(meas))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .OnItemAdded(x =>
            {
                // A negative display index marks a tile with no stored position, so it is placed
                // at the end; the bound list takes the tile only after this, so the end is Count.
                if (x.DisplayIndex < 0)
                {
                    x.SetDisplayIndex(this.MeasurementGroupViewModels.Count);
                }
            })
            .DisposeMany()
            .Bind(out this._measurementGroupViewModels)
            .Subscribe(list =>
            {
                // After any change, including a removal, the last tile in pool order becomes
                // selected; an empty list leaves the previous selection in place.
                if (this.MeasurementGroupViewModels.Any())
                {
                    MeasurementMiniViewModel = this.MeasurementGroupViewModels.Last();
                }

                // Equal counts mean the bound list has caught up with storage; the refresh
                // re-sorts so new tiles take their display positions.
                if (list.Adds > 0 && this._storage.MeasurementPool.Count == this.MeasurementGroupViewModels.Count)
                {
                    this.DrawAttention = !this.DrawAttention;
                    this.ListCollectionView?.Refresh();
                }

                if (list.Removes > 0)
                {
                    // Removals leave gaps in the display indexes, and this closes them.
                    this.SortMeasurementDisplay();
                }

                if (this._isAutomaticSelectionEnabled && list.Adds > 0)
                {
                    this.AutomaticStartMeasurements(list);
                }
            });

        // Gets updated when entries are added or removed from the pool.
        // Uses display-list to display closed and paused tabs closer next to their old relative positions
        ListCollectionView = new ListCollectionView(MeasurementGroupViewModels);
        ListCollectionView.SortDescriptions.Add(new SortDescription(nameof(MeasurementMiniViewModel.DisplayIndex), ListSortDirection.Ascending));

        // Ends the auto-start window five seconds after construction, whether or not anything was
        // started.
        Observable
            .Timer(TimeSpan.FromSeconds(5), RxSchedulers.MainThreadScheduler)
            .Subscribe(_ =>
            {
                this._isAutomaticSelectionEnabled = false;
            });

        this.MoveItemCommand = ReactiveCommand.Create<(int former, int target)>(x =>
        {
            this.ReorderCollection(x.former, x.target);
        });
    }

    /// <summary>
    /// With measurement names on the command line, each added tile whose configuration name matches
    /// is started, and the window stays open so later additions within five seconds can match too.
    /// Without names, the first tile in pool order is started once and the window closes.
    /// </summary>
    private void AutomaticStartMeasurements(IChangeSet<MeasurementMiniViewModel> list)
    {
        if (CommandLine.Instance.MeasurementNames.Any())
        {
            // Flatten also yields the tiles of a range, which is how a loaded workspace arrives.
            foreach (var item in list.Flatten())
            {
                var measurement = item.Current.Measurement;
                if (CommandLine.Instance.MeasurementNames.Contains(measurement.Configuration.Name))
                {
                    item.Current.OpenAndStartMeasurement();
                }
            }
        }
        else
        {
            // Show one measurement upon start
            if (this.MeasurementGroupViewModels.Any())
            {
                this.MeasurementGroupViewModels.First().OpenAndStartMeasurement();
                this._isAutomaticSelectionEnabled = false;
            }
        }
    }

    /// <summary>
    /// Sorts the tiles by display index, moves one, and renumbers all of them. Example with four
    /// tiles A,B,C,D and a move from 0 to 2: A is removed to give B,C,D, inserted at 2 to give
    /// B,C,A,D, and the indexes become 0,1,2,3. Out-of-range indexes are pulled down to the last
    /// position.
    /// </summary>
    private void ReorderCollection(int formerIndex, int targetIndex)
    {
        if (formerIndex == targetIndex)
        {
            return;
        }

        if (targetIndex >= this.MeasurementGroupViewModels.Count)
        {
            targetIndex = this.MeasurementGroupViewModels.Count - 1;
        }

        if (formerIndex >= this.MeasurementGroupViewModels.Count)
        {
            formerIndex = this.MeasurementGroupViewModels.Count - 1;
        }

        var list = this.MeasurementGroupViewModels.OrderBy(x => x.DisplayIndex).ToList();
        var tmp = list[formerIndex];
        list.RemoveAt(formerIndex);
        list.Insert(targetIndex, tmp);

        for (var i = 0; i < list.Count; i++)
        {
            list[i].SetDisplayIndex(i);
        }

        // The view does not re-sort when DisplayIndex changes on its items, so an explicit refresh
        // is needed to apply the new order.
        this.ListCollectionView!.Refresh();
    }

    /// <summary>
    /// Keeps the current order of positioned tiles and appends unpositioned ones (negative index)
    /// in pool order, then renumbers from zero. Example: indexes 3, -1, 0 become 1, 2, 0. It does
    /// not refresh the view itself.
    /// </summary>
    public void SortMeasurementDisplay()
    {
        var list = this.MeasurementGroupViewModels.Where(x => x.DisplayIndex >= 0).OrderBy(x => x.DisplayIndex)
            .ToList();
        list.AddRange(this.MeasurementGroupViewModels.Where(x => x.DisplayIndex < 0));

        for (var i = 0; i < list.Count; i++)
        {
            list[i].SetDisplayIndex(i);
        }
    }

    private void AddSelectedMeasurement()
    {
        Checker.MustBe(this.SelectedMeasurement != null, nameof(this.SelectedMeasurement) + " is not null");
        // The telemetry scope marks this addition as a quick-add only while the using block runs.
        using (MeasurementAddedTelemetryEvent.StartedFrom.Set(MeasurementAddedTelemetryEvent.StartedFromKind.QuickAdd))
        {
            _ = _storage.AddFromTemplate(this.SelectedMeasurement!).Configuration.IsOpen = true;
        }

        this.FilterText = string.Empty;
        // Clearing the selection lets the same template be picked again, because
        // RaiseAndSetIfChanged raises only on a changed value.
        this.SelectedMeasurement = null;
    }

    /// <summary>
    /// Makes the tab of this measurement visible.
    /// </summary>
    public void SelectActiveMeasurement(IMeasurement measurement)
    {
        // Setting null first forces a change notification even when this tile is already selected,
        // so a new configuration view model is built; the null is filtered out by the
        // tile-selection subscription. If no tile matches, the selection stays null.
        this.MeasurementMiniViewModel = null;
        this.MeasurementMiniViewModel = this.MeasurementGroupViewModels?.FirstOrDefault(m => m.Measurement == measurement);
    }

    public void CloneMeasurement(Configuration configuration)
    {
        var newConfiguration = configuration.DeepCopy(this._storage.ConfigurationSerializer);
        // Puts the clone at the end of the display order, so the add handler does not treat it as
        // unpositioned.
        newConfiguration.DisplayIndex = this.MeasurementGroupViewModels.Count;
        // The using declaration keeps the Clone telemetry marker set until the method returns,
        // which covers the add below.
        using var usingValue = MeasurementAddedTelemetryEvent.StartedFrom.Set(MeasurementAddedTelemetryEvent.StartedFromKind.Clone);
        _ = this._storage.AddFromConfiguration(newConfiguration).Configuration.IsOpen = true;
    }
}
