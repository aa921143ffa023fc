/*
 * Maps certain views and WPF controls to wrapper objects through Events extension methods. Each
 * type-specific overload wraps the given element in a new object, while a generic fallback returns
 * the default NullEvents value for any other type.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveMarbles.ObservableEvents;
using LorbeLix;
using LorbeLix.Device;
using LorbeLix.MeasurementViews;
using Button = System.Windows.Controls.Button;

namespace ReactiveMarbles.ObservableEvents;
#pragma warning disable CS8019

/// <summary>
/// Restricted to assembly targets, so it can only be applied as an assembly-level attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal class GenerateStaticEventObservablesAttribute(Type type) : Attribute
{
    public Type Type { get; } = type;
}

internal static class ObservableGeneratorExtensions
{
    /// <summary>
    /// Overload resolution prefers the non-generic overloads when the argument's static type
    /// matches exactly, such as a Button variable. A variable typed as a Button subclass binds here
    /// instead, because T gives an identity conversion.
    /// </summary>
    public static NullEvents Events<T>(this T eventHost) => default;

    public static RxAboutViewEvents Events(this AboutView item) => new(item);

    public static RxApplicationSettingsViewEvents Events(this ApplicationSettingsView item) => new(item);

    public static RxTTSyncDetailsUserControlEvents Events(this TTSyncDetailsUserControl item) => new(item);

    public static RxCreateMeasurementViewEvents Events(this CreateMeasurementView item) => new(item);

    public static RxMeasurementCategoryViewEvents Events(this MeasurementCategoryView item) => new(item);

    public static RxMeasurementViewEvents Events(this MeasurementView item) => new(item);

    public static RxButtonEvents Events(this Button item) => new(item);

    public static RxTextBoxEvents Events(this TextBox item) => new(item);
}
