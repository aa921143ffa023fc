/*
 * Holds one shared instance of each converter in static properties, created when the class
 * initializes, so that XAML can reference them through static lookups. Every binding that uses a
 * property gets the same object.
 */
using System.Windows.Controls;
using System.Windows.Data;
using JetBrains.Annotations;
using LorbeLix.Instruments;
using LorbeLix.Widgets.Charting;

namespace LorbeLix.Converters;

public static class Converters
{
    [NotNull]
    public static IValueConverter TimeTaggerImageConverter { get; } = new TaggerImageConverter();

    [NotNull]
    public static IValueConverter TimeTaggerIconConverter { get; } = new TaggerIconConverter();

    [NotNull]
    public static EnumDescriptionConverter EnumDescriptionConverter { get; } = new();

    /// <summary>
    /// Built from a lambda instead of a dedicated class; it maps a Model to whatever
    /// ToAbbreviatedName returns.
    /// </summary>
    [NotNull]
    public static IValueConverter ModelAbbreviationConverter { get; } = LambdaValueConverter.Create(
        (Model model) => model.ToAbbreviatedName());

    [NotNull]
    public static BooleanToVisibilityConverter BooleanToVisibilityConverter { get; } = new();

    [NotNull]
    public static EqualsToVisibilityConverter EqualsToVisibilityConverter { get; } = new();

    [NotNull]
    public static NullToCollapsedConverter NullToCollapsedConverter { get; } = new();

    [NotNull]
    public static EnumToBooleanConverter EnumToBooleanConverter { get; } = new();

    [NotNull]
    public static StringFormatConverter StringFormatConverter { get; } = new();

    [NotNull]
    public static ColorIndexToBrushConverter ColorIndexToBrushConverter { get; } = new();

    [NotNull]
    public static FittingIconConverter FittingIconConverter { get; } = new();
}
