// Stand-in for Syncfusion's circular progress bar (stubs/Syncfusion.SfProgressBar.WPF, assembly
// Syncfusion.SfProgressBar.WPF), written from the program's calls. It holds its values and draws
// nothing of its own.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.ProgressBar")]

namespace Syncfusion.UI.Xaml.ProgressBar;

public class SfCircularProgressBar : Control
{
    public static readonly DependencyProperty ProgressProperty = Register(nameof(Progress), typeof(double), 0.0);
    public static readonly DependencyProperty IsIndeterminateProperty = Register(nameof(IsIndeterminate), typeof(bool), false);
    public static readonly DependencyProperty ShowProgressValueProperty = Register(nameof(ShowProgressValue), typeof(bool), true);
    public static readonly DependencyProperty ProgressColorProperty = Register(nameof(ProgressColor), typeof(Brush), null);
    public static readonly DependencyProperty TrackColorProperty = Register(nameof(TrackColor), typeof(Brush), null);
    public static readonly DependencyProperty AnimationDurationProperty = Register(nameof(AnimationDuration), typeof(TimeSpan), TimeSpan.Zero);
    public static readonly DependencyProperty IndicatorInnerRadiusProperty = Register(nameof(IndicatorInnerRadius), typeof(double), 0.0);
    public static readonly DependencyProperty IndicatorOuterRadiusProperty = Register(nameof(IndicatorOuterRadius), typeof(double), 1.0);
    public static readonly DependencyProperty TrackInnerRadiusProperty = Register(nameof(TrackInnerRadius), typeof(double), 0.0);
    public static readonly DependencyProperty TrackOuterRadiusProperty = Register(nameof(TrackOuterRadius), typeof(double), 1.0);

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public bool ShowProgressValue
    {
        get => (bool)GetValue(ShowProgressValueProperty);
        set => SetValue(ShowProgressValueProperty, value);
    }

    public Brush? ProgressColor
    {
        get => (Brush?)GetValue(ProgressColorProperty);
        set => SetValue(ProgressColorProperty, value);
    }

    public Brush? TrackColor
    {
        get => (Brush?)GetValue(TrackColorProperty);
        set => SetValue(TrackColorProperty, value);
    }

    public TimeSpan AnimationDuration
    {
        get => (TimeSpan)GetValue(AnimationDurationProperty);
        set => SetValue(AnimationDurationProperty, value);
    }

    public double IndicatorInnerRadius
    {
        get => (double)GetValue(IndicatorInnerRadiusProperty);
        set => SetValue(IndicatorInnerRadiusProperty, value);
    }

    public double IndicatorOuterRadius
    {
        get => (double)GetValue(IndicatorOuterRadiusProperty);
        set => SetValue(IndicatorOuterRadiusProperty, value);
    }

    public double TrackInnerRadius
    {
        get => (double)GetValue(TrackInnerRadiusProperty);
        set => SetValue(TrackInnerRadiusProperty, value);
    }

    public double TrackOuterRadius
    {
        get => (double)GetValue(TrackOuterRadiusProperty);
        set => SetValue(TrackOuterRadiusProperty, value);
    }

    /// <summary>
    /// Each property gets bare metadata, with no change callback, coercion or layout option, so a
    /// new value is only stored and read back; Syncfusion's control instead redraws its ring when
    /// values such as Progress or the radii change.
    /// </summary>
    private static DependencyProperty Register(string name, Type type, object? defaultValue) =>
        DependencyProperty.Register(name, type, typeof(SfCircularProgressBar), new PropertyMetadata(defaultValue));
}
