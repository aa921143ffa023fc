/*
 * Builds the list of measurements for one category, or for all of them with a text filter, and
 * turns the selected one into an editable configuration that is validated and added to storage.
 * Templates are resolved from the service locator once, at construction; each selection creates a
 * fresh configuration of the same type, wraps it in a new MeasurementConfigurationViewModel and
 * rebuilds the validation rules against it. AddMeasurementCommand runs only while those rules
 * pass, stores the edited copy, resets the panel and closes the window, while quick add stores
 * straight from the template. Subscriptions live in _cleanup until disposal, validation rules in
 * _validationsCleanup until the next selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Utilities;

namespace LorbeLix.MeasurementViews;

/// <summary>
/// Represents a viewmodel of all measurement views for a certain category. There is always an "All" category.
/// </summary>
public sealed class MeasurementCategoryViewModel : ReactiveValidationObject
{
    private readonly SourceList<IMeasurement> _measurementTemplates;
    private readonly MeasurementStorage _storage;
    private readonly CompositeDisposable _cleanup;

    /// <summary>
    /// Holds only the rules for the current configuration view model and is replaced on every
    /// selection.
    /// </summary>
    private CompositeDisposable? _validationsCleanup;

    /// <summary>
    /// Starts at four to match the collapsed detail panel; the view sets 2 or 4 as the panel opens
    /// and closes.
    /// </summary>
    private int _numberOfColumns = 4;

    private MeasurementConfigurationViewModel? _configurationViewModel;
    private IMeasurement? _selectedMeasurement;
    private string? _filterText;
    private ObservableCollection<IMeasurement> _measurementList = [];

    /// <summary>
    /// The category of the measurement list.
    /// If no category is given, this is "All measurements" and all measurements are listed.
    /// </summary>
    public string MeasurementCategory { get; }

    /// <summary>
    /// The number of columns for the view.
    /// </summary>
    public int NumberOfColumns
    {
        get => _numberOfColumns;
        set => this.RaiseAndSetIfChanged(ref _numberOfColumns, value);
    }

    /// <summary>
    /// The configuration viewmodel that is displayed in the detail view if a measurement is selected.
    /// As the selected measurement may change - the viewmodel is updated accordingly.
    /// </summary>
    public MeasurementConfigurationViewModel? ConfigurationViewModel
    {
        get => _configurationViewModel;
        private set => this.RaiseAndSetIfChanged(ref _configurationViewModel, value);
    }

    /// <summary>
    /// Selected measurement - changes to this will update the <see cref="ConfigurationViewModel"/> accordingly.
    /// </summary>
    public IMeasurement? SelectedMeasurement
    {
        get => _selectedMeasurement;
        set => this.RaiseAndSetIfChanged(ref _selectedMeasurement, value);
    }

    /// <summary>
    /// Only observed when the category is null; a single category list is never filtered.
    /// </summary>
    public string? FilterText
    {
        get => _filterText;
        set => this.RaiseAndSetIfChanged(ref _filterText, value);
    }

    public ObservableCollection<IMeasurement> MeasurementList
    {
        get => _measurementList;
        set => this.RaiseAndSetIfChanged(ref _measurementList, value);
    }

    /// <summary>
    /// Opens the documentation for the passed measurement.
    /// </summary>
    public ReactiveCommand<IMeasurement, Unit> ShowDocumentationCommand { get; }

    /// <summary>
    /// Quickly adds a measurement from its template.
    /// </summary>
    public ReactiveCommand<IMeasurement, Unit> QuickAddMeasurementCommand { get; }

    /// <summary>
    /// Command to validate whether a measurement can be added or whether all configurations have been properly set.
    /// </summary>
    public ReactiveCommand<Window, Unit> AddMeasurementCommand { get; }

    /// <summary>
    /// Opens the documentation of the selected measurement.
    /// </summary>
    internal void TryOpenDocumentation() => OpenDocumentation(SelectedMeasurement);

    private static void OpenDocumentation(IMeasurement? meas)
    {
        // A null measurement or description goes to Checker.ShouldNotBeHere and opens nothing.
        if (meas?.Description == null)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        DocumentationHelperService.OpenOfflineMeasurementDocumentation(meas.Description);
    }

    public MeasurementCategoryViewModel(string? category)
    {
        // A null category means the whole catalogue, labelled "All measurements".
        MeasurementCategory = category ?? "All measurements";

        // The services are read once, so measurements registered later do not appear in this list.
        var measurements = Locator.Current.GetServices<IMeasurement>().ToList();
        _measurementTemplates = new SourceList<IMeasurement>();
        _measurementTemplates.AddRange(measurements);
        _storage = Locator.Current.GetService<MeasurementStorage>()!;
        _cleanup = new CompositeDisposable();
        if (category == null)
        {
            _measurementList.AddRange(measurements);
            // Throttle the filtering of measurements, otherwise FREEZES will happen while typing.
            this.WhenValueChanged(f => f.FilterText).Throttle(
                        TimeSpan.FromMilliseconds(500),
                        RxSchedulers.TaskpoolScheduler
                )
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(text => _measurementList.Filter(text))
                .DisposeWith(_cleanup);
        }
        else
        {
            // Only measurements whose description category equals the argument exactly are listed,
            // and no filter subscription is made.
            _measurementList.AddRange(
                    measurements
                        .Where(m => m.Description.Category == category)
            );
        }

        SelectedMeasurement = null;
        // Null selections, such as after Escape clears the list, are skipped, so the last
        // configuration panel stays in place.
        this.WhenAnyValue(x => x.SelectedMeasurement)
            .Where(m => m != null)
            .Subscribe(x =>
                    {
                        SetConfigurationViewModel(x!.Configuration);
                        // WORKAROUND:
                        // This filter text is reset, because otherwise setting the filter text will cause a pressing enter
                        // to select an entry below the current entry, thus changing selection.
                        // This way, selection and filter are decoupled.
                        FilterText = string.Empty;
                    }
            )
            .DisposeWith(_cleanup);

        ShowDocumentationCommand = ReactiveCommand.Create<IMeasurement>(
                OpenDocumentation
            )
            .DisposeWith(_cleanup);

        QuickAddMeasurementCommand = ReactiveCommand.Create<IMeasurement>(
                QuickAddMeasurement
            )
            .DisposeWith(_cleanup);

        // The command runs only while IsValid emits true; the observable is moved to the main
        // thread because it drives the button's enabled state.
        AddMeasurementCommand = ReactiveCommand.Create<Window>(AddMeasurement, this.IsValid().ObserveOn(RxSchedulers.MainThreadScheduler))
            .DisposeWith(_cleanup);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Subscriptions are disposed first so nothing reacts while the current configuration
            // view model is torn down.
            _cleanup?.Dispose();
            _validationsCleanup?.Dispose();
            ConfigurationViewModel?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void AddMeasurement(Window window)
    {
        // After the copy is stored the panel gets a fresh default instance, so further edits never
        // reach the measurement just added; the window comes from the button's command parameter.
        Add(ConfigurationViewModel!.Configuration);
        SetConfigurationViewModel(ConfigurationViewModel!.Configuration);
        window.Close();
    }

    private void Add(Configuration configuration)
    {
        // The telemetry origin holds only for the duration of the add; the stored configuration is
        // then marked open.
        using (MeasurementAddedTelemetryEvent.StartedFrom.Set(MeasurementAddedTelemetryEvent.StartedFromKind.Wizard)) _storage.AddFromConfiguration(configuration).Configuration.IsOpen = true;
    }

    private void QuickAddMeasurement(IMeasurement measurement)
    {
        using (MeasurementAddedTelemetryEvent.StartedFrom.Set(MeasurementAddedTelemetryEvent.StartedFromKind.QuickAdd)) _storage.AddFromTemplate(measurement).Configuration.IsOpen = true;
    }

    private void SetConfigurationViewModel(Configuration configuration)
    {
        // A new default instance of the same runtime type, not a copy of the template's values, so
        // the type needs a public parameterless constructor and the template's own configuration
        // is never edited here.
        var copyConfiguration = (Configuration)Activator.CreateInstance(configuration.GetType())!;
        // Old rules and view model are disposed before the new one is assigned, and rules are
        // rebuilt afterwards so they bind to the new view model.
        _validationsCleanup?.Dispose();
        ConfigurationViewModel?.Dispose();
        ConfigurationViewModel = new MeasurementConfigurationViewModel(copyConfiguration);
        SubscribeValidations();
    }

    private void SubscribeValidations()
    {
        _validationsCleanup = new CompositeDisposable();
        // Rules from the previous selection are removed so each configuration is judged only by
        // its own two rules.
        ValidationContext.RemoveMany(ValidationContext.Validations.Items);

        var isChannelGroupCountValidObs = this.WhenAnyValue(x => x.ConfigurationViewModel!.AreChannelGroupsValid);

        this.ValidationRule(vm => vm.ConfigurationViewModel!.Configuration.Name, name => !string.IsNullOrWhiteSpace(name),
                    "Measurement name cannot be empty"
            )
            .DisposeWith(_validationsCleanup);

        // This rule follows AreChannelGroupsValid of whichever configuration view model is
        // current.
        this.ValidationRule(vm => vm.ConfigurationViewModel, isChannelGroupCountValidObs, "Configuration is not complete")
            .DisposeWith(_validationsCleanup);

        ValidationContext.ValidationStatusChange.Subscribe(_ => { }).DisposeWith(_validationsCleanup);
    }
}
