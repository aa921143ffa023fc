/*
 * Exposes Model and HighlightedParameterId as dependency properties, and provides static
 * converters for bindings to use. FormulaConverter takes a model, a highlighted parameter Id and
 * an accent brush. It returns an empty string for a null model; otherwise it has
 * FittingFormulaUtilities.InsertParameters substitute each parameter's symbol.
 * IsHighlightedConverter returns false for a null parameter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using LorbeLix.Converters;
using LorbeLix.Measurements.Base.Fitting;

namespace LorbeLix.MeasurementViews;

/// <summary>Renders the fitting formula as LaTeX with one parameter highlighted.
/// The highlighted parameter's symbol is wrapped in <c>\color[HTML]{rrggbb}{...}</c> using the accent color.</summary>
public partial class FittingFormulaControl : UserControl
{
    /// <summary>
    /// Registered without metadata, so the default is null and no change callback runs; the formula
    /// updates only through bindings.
    /// </summary>
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.Register(nameof(Model), typeof(IFittingModel), typeof(FittingFormulaControl));

    public static readonly DependencyProperty HighlightedParameterIdProperty =
        DependencyProperty.Register(nameof(HighlightedParameterId), typeof(string), typeof(FittingFormulaControl));

    public FittingFormulaControl() => InitializeComponent();

    public IFittingModel? Model
    {
        get => (IFittingModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    /// <summary>
    /// The match against a parameter's Id is exact string equality. With Id "tau" and a solid
    /// accent of RGB (30, 144, 255), that symbol becomes \color[HTML]{1E90FF}{...}. An accent brush
    /// that is not a SolidColorBrush leaves every symbol uncolored.
    /// </summary>
    public string? HighlightedParameterId
    {
        get => (string?)GetValue(HighlightedParameterIdProperty);
        set => SetValue(HighlightedParameterIdProperty, value);
    }

    /// <summary>Parameter → LaTeX symbol, wrapped in a LaTeX color when it is the highlighted one.</summary>
    private static string Symbol(FittingParameterDefinition parameter, string? highlighted, Brush accent) =>
        parameter.Id == highlighted && accent is SolidColorBrush solid
            ? $"\\color[HTML]{{{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}}}{{{parameter.Symbol}}}"
            : parameter.Symbol;

    /// <summary>Model → LaTeX source with the highlighted parameter colorized.</summary>
    public static IMultiValueConverter FormulaConverter { get; } = LambdaMultiValueConverter.Create<IFittingModel, string, Brush, string>(
        (model, highlighted, accent) => model is null
            ? string.Empty
            : FittingFormulaUtilities.InsertParameters(model, parameter => Symbol(parameter, highlighted, accent))
    );

    /// <summary>Parameter + highlighted id → whether this row's parameter is the highlighted one.</summary>
    public static IMultiValueConverter IsHighlightedConverter { get; } =
        LambdaMultiValueConverter.Create<FittingParameterDefinition, string, bool>((parameter, highlighted) => parameter is not null && parameter.Id == highlighted);
}
