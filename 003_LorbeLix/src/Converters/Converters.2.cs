/*
 * Holds shared converter instances that XAML references statically, so each binding reuses one
 * object instead of declaring its own resource. The converter classes shown keep no per-call
 * state, so one instance serves every binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LorbeLix.Instruments;

namespace LorbeLix.Converters;

public static class Converters
{
    public static IValueConverter TimeTaggerImageConverter { get; } = new TaggerImageConverter();
    public static IValueConverter TimeTaggerIconConverter { get; } = new TaggerIconConverter();

    // ReSharper disable once UnusedMember.Global
    public static EnumDescriptionConverter EnumDescriptionConverter { get; } = new EnumDescriptionConverter();

    /// <summary>
    /// Built through LambdaValueConverter without a reverse function, so it is one-way and throws
    /// ArgumentException for any value that is not a Model.
    /// </summary>
    public static IValueConverter ModelAbbreviationConverter { get; } = LambdaValueConverter.Create((Model model) => model.ToAbbreviatedName());

    public static BooleanToVisibilityConverter BooleanToVisibilityConverter { get; } = new BooleanToVisibilityConverter();

    public static EnumToBooleanConverter EnumToBooleanConverter { get; } = new EnumToBooleanConverter();
    
    public static StringFormatConverter StringFormatConverter { get; } = new StringFormatConverter();
}
