// Stand-in for Syncfusion.Windows.Shared (stubs/Syncfusion), written from the program's calls:
// ChromelessWindow, the numeric text boxes and the menu controls. Each derives from the WPF class the
// program expects, holds the values set on it and draws nothing beyond its WPF base.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Syncfusion.Windows.Shared;

/// <summary>A plain WPF window with the extra properties and events the program uses.</summary>
public class ChromelessWindow : Window
{
    public delegate void ReSizeGripMouseEventHandler(object sender, ReSizeGripMouseEventArgs e);

    public static readonly DependencyProperty CloseButtonTemplateProperty = DependencyProperty.Register(
        nameof(CloseButtonTemplate), typeof(ControlTemplate), typeof(ChromelessWindow), new PropertyMetadata(null));

    public static readonly DependencyProperty ResizeBorderBrushProperty = DependencyProperty.Register(
        nameof(ResizeBorderBrush), typeof(Brush), typeof(ChromelessWindow), new PropertyMetadata(null));

    public static readonly DependencyProperty TitleBarForegroundProperty = DependencyProperty.Register(
        nameof(TitleBarForeground), typeof(Brush), typeof(ChromelessWindow), new PropertyMetadata(null));

    /// <summary>Declared for subscribers; this window has no glass frame, so it is never raised.</summary>
    public event PropertyChangedCallback? IsGlassActiveChanged;

    /// <summary>Declared for subscribers; this window has no resize grip, so it is never raised.</summary>
    public event ReSizeGripMouseEventHandler? ReSizeGripMouseEvent;

    public ControlTemplate? CloseButtonTemplate
    {
        get => (ControlTemplate?)GetValue(CloseButtonTemplateProperty);
        set => SetValue(CloseButtonTemplateProperty, value);
    }

    public Brush? ResizeBorderBrush
    {
        get => (Brush?)GetValue(ResizeBorderBrushProperty);
        set => SetValue(ResizeBorderBrushProperty, value);
    }

    public Brush? TitleBarForeground
    {
        get => (Brush?)GetValue(TitleBarForegroundProperty);
        set => SetValue(TitleBarForegroundProperty, value);
    }
}

public class ReSizeGripMouseEventArgs : EventArgs
{
}

/// <summary>
/// A text box holding a nullable double <see cref="Value"/>. Value and Text follow each other: a new
/// Value is written as text (with <see cref="NumberDecimalDigits"/> decimals when that is 0 or more),
/// and text that parses in the current culture sets Value; empty text sets null when
/// <see cref="UseNullOption"/> is on.
/// </summary>
public class DoubleTextBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(DoubleTextBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((DoubleTextBox)d).WriteValueToText()));

    public static readonly DependencyProperty NumberDecimalDigitsProperty = DependencyProperty.Register(
        nameof(NumberDecimalDigits), typeof(int), typeof(DoubleTextBox),
        new PropertyMetadata(-1, (d, _) => ((DoubleTextBox)d).WriteValueToText()));

    public static readonly DependencyProperty UseNullOptionProperty = DependencyProperty.Register(
        nameof(UseNullOption), typeof(bool), typeof(DoubleTextBox), new PropertyMetadata(false));

    private bool _syncing;

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int NumberDecimalDigits
    {
        get => (int)GetValue(NumberDecimalDigitsProperty);
        set => SetValue(NumberDecimalDigitsProperty, value);
    }

    public bool UseNullOption
    {
        get => (bool)GetValue(UseNullOptionProperty);
        set => SetValue(UseNullOptionProperty, value);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        if (_syncing) return;

        _syncing = true;
        try
        {
            if (string.IsNullOrWhiteSpace(Text))
            {
                if (UseNullOption) Value = null;
            }
            else if (double.TryParse(Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var parsed))
            {
                Value = parsed;
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    private void WriteValueToText()
    {
        if (_syncing) return;

        _syncing = true;
        try
        {
            Text = Value is { } value
                ? (NumberDecimalDigits >= 0
                    ? value.ToString("F" + NumberDecimalDigits, CultureInfo.CurrentCulture)
                    : value.ToString(CultureInfo.CurrentCulture))
                : string.Empty;
        }
        finally
        {
            _syncing = false;
        }
    }
}

/// <summary>
/// A text box holding a nullable long <see cref="Value"/>. Value and Text follow each other: a new
/// Value is written as text, text that parses as an integer in the current culture sets Value, and
/// empty text sets null.
/// </summary>
public class IntegerTextBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(long?), typeof(IntegerTextBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((IntegerTextBox)d).WriteValueToText()));

    private bool _syncing;

    public long? Value
    {
        get => (long?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        if (_syncing) return;

        _syncing = true;
        try
        {
            if (string.IsNullOrWhiteSpace(Text))
                Value = null;
            else if (long.TryParse(Text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var parsed))
                Value = parsed;
        }
        finally
        {
            _syncing = false;
        }
    }

    private void WriteValueToText()
    {
        if (_syncing) return;

        _syncing = true;
        try
        {
            Text = Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        }
        finally
        {
            _syncing = false;
        }
    }
}

/// <summary>How the sub menus of a <see cref="MenuAdv"/> size their items.</summary>
public enum SubItemsWidthMode
{
    Auto,
    StarSizeToContent,
}

/// <summary>A menu bar: an items control that holds its items and the width mode.</summary>
public class MenuAdv : ItemsControl
{
    public static readonly DependencyProperty SubItemsWidthModeProperty = DependencyProperty.Register(
        nameof(SubItemsWidthMode), typeof(SubItemsWidthMode), typeof(MenuAdv), new PropertyMetadata(SubItemsWidthMode.Auto));

    public SubItemsWidthMode SubItemsWidthMode
    {
        get => (SubItemsWidthMode)GetValue(SubItemsWidthModeProperty);
        set => SetValue(SubItemsWidthModeProperty, value);
    }
}

/// <summary>A menu entry with a header, sub items and a command.</summary>
public class MenuItemAdv : HeaderedItemsControl
{
    public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
        nameof(Command), typeof(ICommand), typeof(MenuItemAdv), new PropertyMetadata(null));

    public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
        nameof(CommandParameter), typeof(object), typeof(MenuItemAdv), new PropertyMetadata(null));

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }
}

public class MenuItemSeparator : Separator
{
}
