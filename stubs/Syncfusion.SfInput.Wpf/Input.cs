// Stand-in for Syncfusion's input controls (stubs/Syncfusion.SfInput.Wpf, assembly
// Syncfusion.SfInput.Wpf), written from the program's calls. Each derives from the WPF class the
// program expects, holds the values set on it and draws nothing beyond its WPF base.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Controls.Input")]

namespace Syncfusion.Windows.Controls.Input;

/// <summary>Decides whether an item of the auto-complete source matches the typed text.</summary>
public delegate bool AutoCompleteFilterPredicate<in T>(string search, T item);

/// <summary>
/// A text box that also holds a watermark, an auto-complete source with its filter, and the
/// selected item. It shows no watermark or suggestion list of its own.
/// </summary>
public class SfTextBoxExt : TextBox, IDisposable
{
    public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
        nameof(Watermark), typeof(object), typeof(SfTextBoxExt), new PropertyMetadata(null));

    public static readonly DependencyProperty AutoCompleteSourceProperty = DependencyProperty.Register(
        nameof(AutoCompleteSource), typeof(IEnumerable), typeof(SfTextBoxExt), new PropertyMetadata(null));

    public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
        nameof(SelectedItem), typeof(object), typeof(SfTextBoxExt),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public object? Watermark
    {
        get => GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    public IEnumerable? AutoCompleteSource
    {
        get => (IEnumerable?)GetValue(AutoCompleteSourceProperty);
        set => SetValue(AutoCompleteSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public AutoCompleteFilterPredicate<object>? Filter { get; set; }

    /// <summary>Nothing to release: the stand-in holds no resources of its own.</summary>
    public void Dispose() => GC.SuppressFinalize(this);
}

/// <summary>A range slider; the program only places it and changes its opacity.</summary>
public class SfRangeSlider : Control
{
}

/// <summary>A grid splitter (WPF's GridSplitter, which already holds ResizeBehavior).</summary>
public class SfGridSplitter : GridSplitter
{
}
