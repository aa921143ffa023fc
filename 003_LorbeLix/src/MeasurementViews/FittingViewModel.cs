/*
 * Connects one channel group's fit configuration to an editable view and copies the result as a
 * text table. The group's Fitting and the y unit are combined. From that pair the view picks the
 * selected model, then either rebuilds the parameter rows or updates them in place. Each incoming
 * fit result is checked against the current configuration before its values, R² and hint are
 * shown. User edits go back to the group: parameter rows through Apply, range bounds through
 * EditableFitRange, marker visibility directly, and a model change through a new configuration.
 * Dispose ends all subscriptions before disposing the rows.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ReactiveUI;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Clipboard;
using LorbeLix.Widgets;
using LorbeLix.Widgets.Charting;

namespace LorbeLix.MeasurementViews;

public class FittingViewModel : ReactiveValidationObject
{
    /// <summary>
    /// Owns every subscription, property helper, command and the range editor created in the
    /// constructor, so one Dispose stops all of them.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new CompositeDisposable();
    private readonly ObservableAsPropertyHelper<bool> _hasFitting;
    private readonly ObservableAsPropertyHelper<int> _colorIndex;
    private readonly ObservableAsPropertyHelper<bool> _showMarkers;
    private readonly ObservableAsPropertyHelper<double?> _fitStart;
    private readonly ObservableAsPropertyHelper<double?> _fitEnd;
    private readonly MeasurementChannelList _group;
    private readonly IClipboardService _clipboard;
    private readonly EditableFitRange _range;

    private readonly ObservableCollection<FittingParameterViewModel> _parameters =
        new ObservableCollection<FittingParameterViewModel>();

    /// <summary>
    /// Model and y unit the current parameter rows were built for; ShowParameters compares against
    /// these to choose between rebuilding and updating in place.
    /// </summary>
    private IFittingModel? _parametersModel;
    private UnitOfMeasure _parametersYUnit;
    private UnitOfMeasure _yUnit = UnitOfMeasure.None;
    private bool _converged;
    /// <summary>
    /// Kept as a number so FormatAll can write it in invariant culture, while GoodnessOfFit uses
    /// the UI culture.
    /// </summary>
    private double? _rSquared;
    private string? _goodnessOfFit;
    private string? _notConvergedHint;

    public UnitOfMeasure XUnit { get; }

    public ValueFormat XFormat => FittingParameterViewModel.FormatOf(XUnit);

    public UnitOfMeasure YUnit
    {
        get => _yUnit;
        private set => this.RaiseAndSetIfChanged(ref _yUnit, value);
    }

    public IReadOnlyList<IFittingModel> AvailableModels { get; }

    public bool HasFitting => _hasFitting.Value;

    public IFittingModel? SelectedModel
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public ReadOnlyObservableCollection<FittingParameterViewModel> Parameters { get; }

    public bool Converged
    {
        get => _converged;
        private set => this.RaiseAndSetIfChanged(ref _converged, value);
    }

    public string? GoodnessOfFit
    {
        get => _goodnessOfFit;
        private set => this.RaiseAndSetIfChanged(ref _goodnessOfFit, value);
    }

    public string? NotConvergedHint
    {
        get => _notConvergedHint;
        private set => this.RaiseAndSetIfChanged(ref _notConvergedHint, value);
    }

    public int ColorIndex => _colorIndex.Value;

    public bool ShowMarkers
    {
        get => _showMarkers.Value;
        // Only writes to the group; the getter's value returns through _showMarkers when the group
        // raises its change.
        set => _group.ShowFitRangeMarkers = value;
    }

    public double? FitStart
    {
        get => _fitStart.Value;
        // Goes through the range editor; the new value comes back through _fitStart once the
        // editor raises Start.
        set => _range.Start = value;
    }

    public double? FitEnd
    {
        get => _fitEnd.Value;
        set => _range.End = value;
    }

    public ReactiveCommand<IFittingModel, Unit> SelectModel { get; }

    public ReactiveCommand<Unit, Unit> RemoveFitting { get; }

    public ReactiveCommand<Unit, Unit> CopyAll { get; }

    public FittingViewModel(
        MeasurementChannelList group,
        IReadOnlyList<IFittingModel> models,
        IObservable<MeasurementFit> fits,
        UnitOfMeasure xUnit,
        IObservable<UnitOfMeasure> yUnit,
        IClipboardService clipboard)
    {
        _group = group;
        _clipboard = clipboard;
        XUnit = xUnit;
        AvailableModels = models;
        Parameters = new ReadOnlyObservableCollection<FittingParameterViewModel>(_parameters);
        yUnit.Subscribe(unit => YUnit = unit).DisposeWith(_cleanup);

        IObservable<FittingConfiguration?> fitting = group.WhenAnyValue(g => g.Fitting);
        _hasFitting = fitting.Select(f => f is not null).ToProperty(this, x => x.HasFitting).DisposeWith(_cleanup);
        // Falls back to 0 when there is no first index.
        _colorIndex = group.WhenAnyValue(g => g.ColorIndices)
            .Select(indices => indices.FirstOrDefault() ?? 0)
            .ToProperty(this, x => x.ColorIndex).DisposeWith(_cleanup);

        _range = new EditableFitRange(group, fits).DisposeWith(_cleanup);
        _fitStart = _range.WhenAnyValue(r => r.Start).ToProperty(this, x => x.FitStart).DisposeWith(_cleanup);
        _fitEnd = _range.WhenAnyValue(r => r.End).ToProperty(this, x => x.FitEnd).DisposeWith(_cleanup);

        // The lifted comparison is false when either bound is null, so an open bound is always
        // valid. For example, start 5 and end 2 fails, start 2 and end 2 passes, and start null
        // passes.
        IObservable<bool> rangeOrdered = this.WhenAnyValue(x => x.FitStart, x => x.FitEnd,
            (start, end) => !(start > end));
        this.ValidationRule(x => x.FitStart, rangeOrdered, "The fit range ends before it starts");
        this.ValidationRule(x => x.FitEnd, rangeOrdered, "The fit range ends before it starts");

        _showMarkers = group.WhenAnyValue(g => g.ShowFitRangeMarkers).ToProperty(this, x => x.ShowMarkers)
            .DisposeWith(_cleanup);

        // Nothing is emitted until both the fitting and the y unit have produced a value; y unit
        // changes are moved onto the main thread scheduler first.
        IObservable<(FittingConfiguration? Fitting, UnitOfMeasure YUnit)> displayed = Observable.CombineLatest(
                fitting,
                this.WhenAnyValue(x => x.YUnit).ObserveOn(RxSchedulers.MainThreadScheduler),
                (f, unit) => (Fitting: f, YUnit: unit));
        displayed
            .Subscribe(current =>
            {
                // With no fitting, or an unknown model id, SelectedModel becomes null and
                // ShowParameters clears the rows.
                SelectedModel = AvailableModels.FirstOrDefault(model => model.Id == current.Fitting?.ModelId);
                ShowParameters(SelectedModel, current.Fitting, current.YUnit);
            })
            .DisposeWith(_cleanup);

        // Refresh the displayed result whenever the fit result or the parameter values change.
        // Each result carries the configuration that made it, so a result from an earlier fit - its
        // model, range or held values - is not shown against parameters it does not describe.
        Observable.CombineLatest(
                displayed, fits,
                (_, fit) => fit)
            .Subscribe(Refresh)
            .DisposeWith(_cleanup);

        // The id check breaks the loop with the subscription above. Setting SelectedModel from the
        // group's own fitting matches its ModelId, so nothing is written back. Only choosing a
        // different model replaces the configuration.
        this.WhenAnyValue(x => x.SelectedModel)
            .WhereNotNull()
            .Where(model => model.Id != group.Fitting?.ModelId)
            .Subscribe(model => group.Fitting = CreateFitting(model))
            .DisposeWith(_cleanup);

        SelectModel = ReactiveCommand.Create<IFittingModel>(model => SelectedModel = model)
            .DisposeWith(_cleanup);
        RemoveFitting = ReactiveCommand.Create(() =>
            {
                group.Fitting = null;
                group.ShowFitRangeMarkers = false;
            })
            .DisposeWith(_cleanup);
        // The command is enabled only while the last accepted result converged.
        CopyAll = ReactiveCommand.Create(() => { _clipboard.TrySetText(FormatAll(), "fit result"); },
                this.WhenAnyValue(x => x.Converged))
            .DisposeWith(_cleanup);
    }

    /// <summary>
    /// Keeps the current fit range but starts with no parameter values, since the old ones belong
    /// to another model.
    /// </summary>
    private FittingConfiguration CreateFitting(IFittingModel model) => new FittingConfiguration
    {
        ModelId = model.Id,
        FitStart = _group.Fitting?.FitStart,
        FitEnd = _group.Fitting?.FitEnd,
    };

    private void ShowParameters(IFittingModel? model, FittingConfiguration? fitting, UnitOfMeasure yUnit)
    {
        // Same model instance and y unit means the rows stay and only receive new values.
        // Otherwise they are disposed and rebuilt so each unit is resolved against the new y unit.
        if (ReferenceEquals(model, _parametersModel) && yUnit == _parametersYUnit)
        {
            foreach (FittingParameterViewModel parameter in Parameters)
                parameter.Update(fitting?.GetParameter(parameter.Id));
            return;
        }

        foreach (FittingParameterViewModel parameter in _parameters)
            parameter.Dispose();
        _parameters.Clear();
        _parametersModel = model;
        _parametersYUnit = yUnit;

        if (model is null)
            return;

        foreach (FittingParameterDefinition definition in model.Parameters)
            _parameters.Add(new FittingParameterViewModel(
                model, definition, fitting?.GetParameter(definition.Id), Apply,
                definition.Unit.Resolve(XUnit, yUnit), _clipboard));
    }

    private void Apply(FittingParameter parameter)
    {
        // Writes only when the value actually differs. Every write raises Fitting, which flows
        // back through the displayed stream into ShowParameters.
        if (_group.Fitting is { } fitting && fitting.GetParameter(parameter.Id) != parameter)
            _group.Fitting = fitting.WithParameter(parameter);
    }

    private void Refresh(MeasurementFit? fit)
    {
        // A result made from a configuration that does not fit like the current one is dropped and
        // the previous display stays. A null fit still passes and clears the result.
        if (fit is not null && _group.Fitting?.FitsLike(fit.Configuration) != true)
            return;
        // A result that did not converge is treated as no result, so parameters show no fitted
        // values.
        FitResult? result = fit?.Result is { Converged: true } r ? r : null;
        Converged = result is not null;
        // A missing, NaN or infinite R² becomes null, which hides both the goodness text and the
        // R² line in the copied text.
        double rSquared = result?.RSquared ?? double.NaN;
        _rSquared = double.IsFinite(rSquared) ? rSquared : (double?)null;
        GoodnessOfFit = _rSquared is { } value ? $"R² = {value.ToString("F4", CultureInfo.CurrentUICulture)}" : null;
        // The hint appears only when a fit arrived but did not converge. Its wording depends on
        // whether the iteration limit was reached.
        NotConvergedHint = fit is not null && result is null
            ? fit.Result?.ExhaustedIterations == true
                ? "The fit ran out of iterations. Check the fit range and the starting values."
                : "The fit did not converge. Check the fit range and the starting values."
            : null;
        foreach (FittingParameterViewModel parameter in Parameters)
            parameter.Refresh(result?.Parameters.FirstOrDefault(p => p.Id == parameter.Id));
    }

    private string FormatAll()
    {
        List<string[]> rows =
        [
            ["Parameter", "Value", "Standard error"],
        ];
        foreach (FittingParameterViewModel parameter in Parameters)
        {
            // Held parameters were not fitted, so their error column reads "fixed" instead of a
            // number.
            string error = parameter.IsHeld ? "fixed" : parameter.StandardError.ToInvariantString();
            rows.Add([parameter.Name, parameter.FittedValue.ToInvariantString(), error]);
        }

        // An unset bound falls back to the data bounds, and Bound writes "Min" or "Max" when those
        // are unknown too.
        double? start = _group.Fitting?.FitStart ?? _range.DataBounds?.Min;
        double? end = _group.Fitting?.FitEnd ?? _range.DataBounds?.Max;
        StringBuilder text = new StringBuilder();
        text.AppendLine($"{SelectedModel?.Name} fit");
        text.AppendLine();
        text.AppendLine(TextTableUtilities.Format(rows));
        text.AppendLine();
        text.Append($"Fit range: {Bound(start, "Min")} to {Bound(end, "Max")}");
        if (_rSquared is { } rSquared)
            text.AppendLine().Append("R²: " + rSquared.ToInvariantString());
        // Replaces every newline sequence with the environment's newline, so the table's line
        // endings and AppendLine's agree.
        return text.ToString().ReplaceLineEndings();
    }

    private static string Bound(double? bound, string edge)
        => bound is { } value ? value.ToInvariantString() : edge;

    /// <summary>
    /// Subscriptions stop before the rows are disposed, so no update reaches a disposed row.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cleanup.Dispose();
            foreach (FittingParameterViewModel parameter in Parameters)
                parameter.Dispose();
        }

        base.Dispose(disposing);
    }
}
