/*
 * Lists the measurement templates resolved from Splat, either all of them with a throttled text
 * filter or only those whose description category matches. The user can quick-add a template, or
 * configure one in a dialog and add it. Selecting a measurement builds a new
 * MeasurementConfigurationViewModel over a fresh instance of that measurement's configuration type
 * and rebinds this object's validation rules to it. The add command checks the validation context
 * and either stores the configuration and resets the dialog, or queues each failing rule's text as
 * a toast.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using Splat;

namespace LorbeLix.MeasurementViews;

public sealed class MeasurementCategoryViewModel : ReactiveValidationObject
{
    readonly SourceList<IMeasurement> _measurementTemplates = new();
    /// <summary>
    /// Resolved once at construction; both add paths store their new measurement through it.
    /// </summary>
    readonly MeasurementStorage _storage = Locator.Current.GetService<MeasurementStorage>();
    readonly CompositeDisposable _cleanup = new();
    /// <summary>
    /// Replaced on every call to SetConfigurationViewModel; holds the validation rules and status
    /// subscription bound to the current configuration view model.
    /// </summary>
    CompositeDisposable _validationsCleanup;
    int _numberOfColumns = 4;
    MeasurementConfigurationViewModel _configurationViewModel;
    IMeasurement _selectedMeasurement;
    string _filterText;
    ToastMessageQueue _validationMessage = new();
    ObservableCollection<IMeasurement> _measurementList = new ObservableCollection<IMeasurement>();

    public string MeasurementCategory { get; }

    public int NumberOfColumns
    {
        get => _numberOfColumns;
        set => this.RaiseAndSetIfChanged(ref _numberOfColumns, value);
    }

    public MeasurementConfigurationViewModel ConfigurationViewModel
    {
        get => _configurationViewModel;
        private set => this.RaiseAndSetIfChanged(ref _configurationViewModel, value);
    }

    public IMeasurement SelectedMeasurement
    {
        get => _selectedMeasurement;
        set => this.RaiseAndSetIfChanged(ref _selectedMeasurement, value);
    }

    public string FilterText
    {
        get => _filterText;
        set => this.RaiseAndSetIfChanged(ref _filterText, value);
    }

    public ToastMessageQueue ValidationMessage
    {
        get => _validationMessage;
        set => this.RaiseAndSetIfChanged(ref _validationMessage, value);
    }

    public ObservableCollection<IMeasurement> MeasurementList
    {
        get => _measurementList;
        set => this.RaiseAndSetIfChanged(ref _measurementList, value);
    }

    public ReactiveCommand<IMeasurement, Unit> ShowDocumentationCommand { get; }
    public ReactiveCommand<IMeasurement, Unit> QuickAddMeasurementCommand { get; }
    public ReactiveCommand<Window, Unit> AddMeasurementCommand { get; }

    public MeasurementCategoryViewModel(string category)
        : base(null)
    {
        // A null category means the all-measurements view, which gets this fallback display name.
        MeasurementCategory = category ?? "All measurements";

        IList<IMeasurement> measTemp = Locator.Current.GetServices<IMeasurement>().ToList();
        _measurementTemplates.AddRange(measTemp);

        if (category == null)
        {
            _measurementList.AddRange(measTemp);
            // Only the all-measurements list is filterable. Text changes are throttled by 500 ms
            // on the task pool and applied on the UI thread, so fast typing leads to a single
            // Filter call once typing pauses.
            this.WhenValueChanged(x => x.FilterText)
                .Throttle(TimeSpan.FromMilliseconds(500), RxSchedulers.TaskpoolScheduler)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(text => _measurementList.Filter(text, 3))
                .DisposeWith(_cleanup);
        }
        else
        {
            // Category matching uses == on strings, so it is exact and case-sensitive.
            _measurementList.AddRange(measTemp.Where(m => m.Description.Category == category));
        }

        SelectedMeasurement = null;

        // Null selections are skipped, so clearing the selection keeps the previous configuration
        // view model. Resetting FilterText sends an empty text through the throttled filter
        // pipeline.
        this.WhenAnyValue(vm => vm.SelectedMeasurement)
            .Where(m => m != null)
            .Subscribe(x =>
            {
                SetConfigurationViewModel(x.Configuration);
                FilterText = String.Empty;
            })
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.SelectedMeasurement, x => x.FilterText, (meas, text) => meas != null);

        ShowDocumentationCommand =
            ReactiveCommand.Create<IMeasurement>(OpenDocumentation)
                .DisposeWith(_cleanup);
        QuickAddMeasurementCommand = ReactiveCommand
            .Create<IMeasurement>(QuickAddMeasurement).DisposeWith(_cleanup);
        AddMeasurementCommand = ReactiveCommand.Create<Window>(AddMeasurement).DisposeWith(_cleanup);
    }

    /// <summary>
    /// Disposes the commands and subscriptions first, then the current validation rules, then the
    /// configuration view model.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cleanup?.Dispose();
            _validationsCleanup?.Dispose();
            ConfigurationViewModel?.Dispose();
        }
        base.Dispose(disposing);
    }

    internal void TryOpenDocumentation()
    {
        OpenDocumentation(SelectedMeasurement);
    }

    private static void OpenDocumentation(IMeasurement meas)
    {
        // A null measurement or description results in an empty API name being passed.
        DocumentationHelperService.OpenOfflineMeasurementDocumentation(meas?.Description?.ApiName ?? string.Empty);
    }

    private void AddMeasurement(Window window)
    {
        // Requires a selected measurement so that ConfigurationViewModel is set; otherwise this
        // line throws. Old messages are cleared before the new validation result is reported.
        ConfigurationViewModel.ValidationMessage.Clear();

        if (ValidationContext.IsValid)
        {
            Add(ConfigurationViewModel.Configuration);

            ValidationMessage.Enqueue($"Added {ConfigurationViewModel.Configuration.Name}", NotificationSeverity.Good);

            // After a successful add, the dialog gets a fresh default configuration, so the next
            // add starts clean. The window is then closed.
            SetConfigurationViewModel(SelectedMeasurement.Configuration);
            window.Close();
        }
        else
        {
            // Each failing rule's text is joined onto one line with commas and queued as a Bad
            // toast on the configuration view model.
            foreach (var validation in ValidationContext.Validations.Items)
                if (!validation.IsValid)
                    ConfigurationViewModel.ValidationMessage.Enqueue(validation.Text.ToSingleLine(","),
                        NotificationSeverity.Bad);
        }
    }

    private void Add(Configuration configuration)
    {
        // The telemetry origin stays set to ConfigurationDialog only for the duration of the
        // storage call, because the handle is disposed at the end of the using block.
        using (MeasurementAddedTelemetryEvent.StartedFrom.Set(MeasurementAddedTelemetryEvent.StartedFromKind.ConfigurationDialog))
        {
            // The newly stored measurement's configuration is opened right away.
            _storage.AddFromConfiguration(configuration).Configuration.IsOpen = true;
        }
    }

    private void QuickAddMeasurement(IMeasurement measurement)
    {
        using (MeasurementAddedTelemetryEvent.StartedFrom.Set(MeasurementAddedTelemetryEvent.StartedFromKind.QuickAdd))
        {
            _storage.AddFromTemplate(measurement).Configuration.IsOpen = true;
        }
    }

    private void SetConfigurationViewModel(Configuration configuration)
    {
        // Uses the runtime type's parameterless constructor, so no settings are copied from the
        // template's configuration. A type without a public parameterless constructor makes this
        // throw.
        var copyConfig = (Configuration)Activator.CreateInstance(configuration.GetType());

        // The old rules and old view model are disposed before the replacement is created, and
        // only then are new rules bound to it.
        _validationsCleanup?.Dispose();
        ConfigurationViewModel?.Dispose();
        ConfigurationViewModel = new MeasurementConfigurationViewModel(copyConfig);
        SubscribeValidations();
    }

    private void SubscribeValidations()
    {
        _validationsCleanup = new CompositeDisposable();
        ConfigurationViewModel.ValidationMessage.Clear();

        // Clearing the context first stops rules bound to the previous configuration view model
        // from still affecting IsValid.
        ValidationContext.RemoveMany(ValidationContext.Validations.Items);

        // This property chain re-emits when ConfigurationViewModel or its Configuration is
        // replaced, as well as when completeness changes.
        var configComplete = this.WhenAnyValue(x => x.ConfigurationViewModel.Configuration.IsConfigurationComplete,
            complete => complete);

        this.ValidationRule(vm => vm.ConfigurationViewModel.Configuration.Name,
                name => !String.IsNullOrWhiteSpace(name),
                "Measurement name cannot be empty!")
            .DisposeWith(_validationsCleanup);

        this.ValidationRule(vm => vm.ConfigurationViewModel.Configuration,
                configComplete,
                "Configuration is not complete!")
            .DisposeWith(_validationsCleanup);

        // This subscription is kept alive until the next rebind disposes _validationsCleanup.
        ValidationContext.ValidationStatusChange.Subscribe().DisposeWith(_validationsCleanup);
    }
}
