/*
 * Renders a model's formula for display by replacing each brace-wrapped parameter id with text
 * produced for that parameter. The model overload reads the formula and parameter list from the
 * model and falls back to each parameter's symbol. The template overload does the matching, so
 * both overloads share one lookup and one error for unknown ids.
 */
using System.Text.RegularExpressions;

namespace LorbeLix.Measurements.Base.Fitting;

/// <summary>
/// Helpers for <see cref="IFittingModel"/> implementations that express their fit as a mathematical
/// formula (see <see cref="IFittingModel.Formula"/>): substituting each parameter's rendering into
/// that formula so a UI can display it instead of raw ids.
/// </summary>
public static class FittingFormulaUtilities
{
    // A parameter's id is a plain identifier (letter first, then letters or digits), so a formula
    // refers to one as a brace-wrapped token such as {tau1}. Braced text that does not fit the
    // pattern is left exactly as written.
    private static readonly Regex _placeholder =
        new(@"\{([A-Za-z][A-Za-z0-9]*)\}", RegexOptions.Compiled);

    /// <summary>
    /// Replaces each <c>{<see cref="FittingParameterDefinition.Id"/>}</c> placeholder in the model's
    /// <see cref="IFittingModel.Formula"/> with that parameter's contribution, producing a mathematical
    /// expression suitable for display as the fit equation.
    /// </summary>
    /// <param name="model">The model whose formula is rendered.</param>
    /// <param name="symbol">
    /// The contribution of one parameter: its <see cref="FittingParameterDefinition.Symbol"/> by
    /// default, but a model can supply a richer rendering, say an amplitude paired with its decay
    /// rate. <see langword="null"/> uses the symbol.
    /// </param>
    /// <returns>The rendered formula.</returns>
    /// <exception cref="ArgumentException">
    /// The formula names a parameter that the model does not declare.
    /// </exception>
    public static string InsertParameters(
        IFittingModel model,
        Func<FittingParameterDefinition, string>? symbol = null)
    {
        // Passing null selects the Symbol fallback here, so the template overload always receives
        // a renderer.
        return InsertParameters(model.Formula, model.Parameters, symbol ?? (parameter => parameter.Symbol));
    }

    /// <summary>
    /// Replaces each <c>{<see cref="FittingParameterDefinition.Id"/>}</c> placeholder in
    /// <paramref name="template"/> with that parameter's contribution, producing a mathematical
    /// expression suitable for display as the fit equation. Use this when the formula and its
    /// parameters are at hand without a full <see cref="IFittingModel"/>; otherwise prefer
    /// <see cref="InsertParameters(IFittingModel, Func{FittingParameterDefinition, string}?)"/>.
    /// </summary>
    /// <param name="template">The formula, naming its parameters in braces.</param>
    /// <param name="parameters">The parameters the formula refers to.</param>
    /// <param name="symbol">
    /// The contribution of one parameter: its <see cref="FittingParameterDefinition.Symbol"/> being
    /// the natural choice, with a richer rendering, say an amplitude paired with its decay rate,
    /// where the model wants one. Not <see langword="null"/>.
    /// </param>
    /// <returns>The rendered formula.</returns>
    /// <exception cref="ArgumentException">
    /// The formula names a parameter that the model does not declare.
    /// </exception>
    public static string InsertParameters(
        string template,
        IReadOnlyList<FittingParameterDefinition> parameters,
        Func<FittingParameterDefinition, string> symbol)
    {
        // Each match goes through the callback in turn. For example, the template
        // "{A1}·exp(-t/{tau1})" with parameter symbols A₁ and τ₁ becomes "A₁·exp(-t/τ₁)".
        return _placeholder.Replace(template, match =>
        {
            // Group 1 holds the id without its braces.
            string id = match.Groups[1].Value;

            // Each placeholder scans the parameter list from the start, and the first definition
            // with that id wins. An unknown id stops the whole rendering instead of leaving the
            // placeholder in place. The exception names template even when the call came through
            // the model overload.
            FittingParameterDefinition parameter =
                parameters.FirstOrDefault(p => p.Id == id)
                ?? throw new ArgumentException(
                    $"The formula names a parameter '{id}' which the model does not have.",
                    nameof(template));

            // The returned text is inserted as it is, and Replace does not scan the result again,
            // so braces in a rendering stay literal.
            return symbol(parameter);
        });
    }
}
