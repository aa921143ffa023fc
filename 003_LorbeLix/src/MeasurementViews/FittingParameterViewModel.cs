/*
 * Holds one fit parameter's start value and its fixed and pinned flags, sends each user edit to
 * the apply callback as a new FittingParameter, and builds display text for the fit result. Update
 * writes the configured state with _isUpdating set, so those writes are not sent back through
 * apply. Refresh writes the fit result, which drives the fitted-value text and the standard-error
 * description. Start values are validated by asking the fit model. Disposing the instance ends
 * every subscription held in _cleanup.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Clipboard;
using LorbeLix.Widgets;

namespace LorbeLix.MeasurementViews;

public class FittingParameterViewModel : ReactiveValidationObject
{
    private readonly IClipboardService _clipboard;

    /// <summary>
    /// True only while Update is writing the properties, so the apply subscription ignores those
    /// changes.
    /// </summary>
    private bool _isUpdating;
    private double? _startValue;
    private bool _isFixed;
    private bool _isPinned;
    private readonly ObservableAsPropertyHelper<bool> _isHeld;
    private readonly ObservableAsPropertyHelper<bool> _canToggleFixed;
    private double _fittedValue;
    private readonly ObservableAsPropertyHelper<string> _fittedValueText;
    private double _standardError;
    private readonly ObservableAsPropertyHelper<string> _standardErrorDescription;
    private bool _hasFittedValue;
    private readonly CompositeDisposable _cleanup = new();

    public IFittingModel Model { get; }
    public string Id { get; }
    public string Name { get; }
    public UnitOfMeasure Unit { get; }
    public ValueFormat Format { get; }

    public double? StartValue
    {
        get => _startValue;
        set => this.RaiseAndSetIfChanged(ref _startValue, value);
    }

    public bool IsFixed
    {
        get => _isFixed;
        set => this.RaiseAndSetIfChanged(ref _isFixed, value);
    }

    public bool IsPinned
    {
        get => _isPinned;
        set => this.RaiseAndSetIfChanged(ref _isPinned, value);
    }

    public bool IsHeld => _isHeld.Value;

    public bool CanToggleFixed => _canToggleFixed.Value;

    public double FittedValue
    {
        get => _fittedValue;
        private set => this.RaiseAndSetIfChanged(ref _fittedValue, value);
    }

    public string FittedValueText => _fittedValueText.Value;

    public double StandardError
    {
        get => _standardError;
        private set => this.RaiseAndSetIfChanged(ref _standardError, value);
    }

    public string StandardErrorDescription => _standardErrorDescription.Value;

    public bool HasFittedValue
    {
        get => _hasFittedValue;
        private set => this.RaiseAndSetIfChanged(ref _hasFittedValue, value);
    }

    public ReactiveCommand<Unit, Unit> CopyFittedValue { get; }

    public FittingParameterViewModel(IFittingModel model, FittingParameterDefinition definition, FittingParameter? configured, Action<FittingParameter> apply, UnitOfMeasure unit, IClipboardService clipboard)
    {
        Model = model;
        Id = definition.Id;
        Name = definition.Name;
        Unit = unit;
        Format = FormatOf(unit);
        _clipboard = clipboard;

        // Runs before any subscription exists, so the configured state never reaches apply.
        Update(configured);

        this.ValidationRule(
            x => x.StartValue,
            value => GetStartValueError(value) is null,
            value => GetStartValueError(value) ?? string.Empty);

        // WhenAnyValue emits the current combination at once, and Skip(1) drops that emission, so
        // apply sees only later user edits. Each changed property sends one call with all three
        // current values.
        this.WhenAnyValue(
                x => x.StartValue,
                x => x.IsFixed,
                x => x.IsPinned,
                (value, isFixed, isPinned) => new FittingParameter(Id, value, isFixed, isPinned))
            .Skip(1)
            .Where(_ => !_isUpdating)
            .Subscribe(apply)
            .DisposeWith(_cleanup);

        // Held needs both the flag and a value, so a fixed parameter with a null start value is
        // not held.
        this.WhenAnyValue(x => x.StartValue, x => x.IsFixed, (value, isFixed) => isFixed && value.HasValue)
            .ToProperty(this, x => x.IsHeld, out _isHeld)
            .DisposeWith(_cleanup);

        // True when already fixed, so the flag can still be cleared, or when a start value exists;
        // a null value with IsFixed false gives false.
        this.WhenAnyValue(x => x.StartValue, x => x.IsFixed, (value, isFixed) => isFixed || value.HasValue)
            .ToProperty(this, x => x.CanToggleFixed, out _canToggleFixed)
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.FittedValue, value => ToText(value, "F2"))
            .ToProperty(this, x => x.FittedValueText, out _fittedValueText)
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.FittedValue, x => x.StandardError, Describe)
            .ToProperty(this, x => x.StandardErrorDescription, out _standardErrorDescription)
            .DisposeWith(_cleanup);

        CopyFittedValue = ReactiveCommand.Create(Copy).DisposeWith(_cleanup);
    }

    public void Update(FittingParameter? configured)
    {
        // The finally block clears the flag even if a setter or change handler throws, so later
        // edits still reach apply.
        _isUpdating = true;
        try
        {
            StartValue = configured?.StartValue;
            IsFixed = configured?.IsFixed ?? false;
            IsPinned = configured?.IsPinned ?? false;
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// A null start value has no error, so an empty value passes validation and only set values
    /// reach the model check.
    /// </summary>
    private string? GetStartValueError(double? value) =>
        value is { } startValue ? Model.GetStartValueError(Id, startValue) : null;

    private void Copy()
    {
        _clipboard.TrySetText(FittedValue.ToInvariantString(), "fitted value");
    }

    private string Describe(double value, double error)
    {
        // Refresh sets NaN when there is no result, so that case also gets this message.
        if (!double.IsFinite(error))
            return "The fit reports no standard error for this parameter";

        var text = "Standard error: ±" + ToText(error, "F3");
        // The percentage is left out for a zero or non-finite value to avoid dividing by it; for
        // example, value 2 and error 0.05 give 2.5 %.
        return !double.IsFinite(value) || value == 0
            ? text
            : $"{text} ({Math.Abs(error / value) * 100:G3} %)";
    }

    /// <summary>
    /// A parameter without a unit gets Unknown, which FormatValue prints as a plain decimal with no
    /// unit.
    /// </summary>
    public static ValueFormat FormatOf(UnitOfMeasure unit) => unit.IsNone() ? ValueFormat.Default : ValueFormat.MetricPrefix;

    public static string FormatValue(double value, UnitOfMeasure unit, string metricFormat)
    {
        // Non-finite values are printed without a unit.
        if (!double.IsFinite(value))
            return value.ToMetricString(metricFormat);

        // With no unit, the value gets three decimals in the current UI culture, and metricFormat
        // is not used.
        return FormatOf(unit) == ValueFormat.MetricPrefix
            ? unit.AppendTo(value.ToMetricString(metricFormat))
            : value.ToDecimalString(3, CultureInfo.CurrentUICulture);
    }

    private string ToText(double value, string metricFormat) => FormatValue(value, Unit, metricFormat);

    public void Refresh(FittedParameter? result)
    {
        // A missing result becomes NaN, which the text and the description then show as having no
        // value.
        FittedValue = result?.Value ?? double.NaN;
        StandardError = result?.StandardError ?? double.NaN;
        HasFittedValue = result is not null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Ends the property helpers, the apply subscription and the copy command together.
            _cleanup.Dispose();
        }

        base.Dispose(disposing);
    }
}
