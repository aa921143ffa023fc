/*
 * A WPF TextBox that holds a nullable double Value, shows it as text with a unit suffix and metric
 * prefix, and parses typed, pasted or edited text back into Value. Value, DefaultValue and Maximum
 * are coerced so they stay within Minimum and Maximum. Unit and ExpectedUnitFactor pick a cached
 * conversion service and a suffix, and both formatting and parsing use them. While the box is
 * editable, preview input and paste reject any text that would fail ValidateText, and text
 * changes, Return or lost focus commit the parsed number through SetValueTo. The _manualChange
 * flag is shared by all these handlers: it marks a user edit so OnValueChanged does not overwrite
 * the text while the box has focus, and so ChangeValueFromTextInput only parses after such an
 * edit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets;

public class UnitTextBox : TextBox
{
    /// <summary>
    /// Digits after the decimal point when a Voltage value is shown, so with "N3" in en-US, 1.23456
    /// is shown as "1.235".
    /// </summary>
    private const int _numberOfVoltageDecimals = 3;

    /// <summary>
    /// Set by accepted key presses, text input, paste and OnApplyTemplate, and cleared in
    /// ChangeValueFromTextInput. While it is set and the box has keyboard focus, OnValueChanged
    /// leaves Text alone, so the user's half-typed text is not reformatted.
    /// </summary>
    private bool _manualChange;
    /// <summary>
    /// Derived from Unit in UpdateConversionService. It is appended when formatting and accepted as
    /// the optional unit group when parsing. It is empty for NoUnit and for any unit not mapped.
    /// </summary>
    private string _unitSuffix;
    /// <summary>
    /// Shared through ConversionServiceCache with every box that has the same ExpectedUnitFactor
    /// and Unit. It supplies multipliers and prefixes for both display and parsing.
    /// </summary>
    private IUnitConversionService _unitConversionService;

    /// <summary>
    /// Bubbles up the element tree and carries old and new Value. OnValueChanged raises it only
    /// when the two differ.
    /// </summary>
    public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double?>), typeof(UnitTextBox));

    public event RoutedPropertyChangedEventHandler<double?> ValueChanged
    {
        add => AddHandler(ValueChangedEvent, value);
        remove => RemoveHandler(ValueChangedEvent, value);
    }

    public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
        nameof(Unit),
        typeof(UnitType),
        typeof(UnitTextBox),
        new PropertyMetadata(UnitType.NoUnit, OnUnitChanged)
    );

    /// <summary>
    /// The suffix and service are refreshed first, then Value is coerced again against the current
    /// range.
    /// </summary>
    private static void OnUnitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var unitTextBox = (UnitTextBox)d;
        unitTextBox.OnUnitChanged();
        unitTextBox.CoerceValue(ValueProperty);
    }

    public UnitType Unit
    {
        get => (UnitType)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public static readonly DependencyProperty ExpectedUnitFactorProperty = DependencyProperty.Register(
        nameof(ExpectedUnitFactor),
        typeof(UnitFactor),
        typeof(UnitTextBox),
        new PropertyMetadata(UnitFactor.One, OnExpectedUnitFactorChanged)
    );

    private static void OnExpectedUnitFactorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var unitTextBox = (UnitTextBox)d;
        unitTextBox.OnExpectedUnitFactorChanged();
        unitTextBox.CoerceValue(ValueProperty);
    }

    public UnitFactor ExpectedUnitFactor
    {
        get => (UnitFactor)GetValue(ExpectedUnitFactorProperty);
        set => SetValue(ExpectedUnitFactorProperty, value);
    }

    /// <summary>
    /// The UI culture of the calling thread decides the separators and signs in the validation
    /// regex and the parse in FromMetricString.
    /// </summary>
    private static CultureInfo CurrentCultureInfo => Thread.CurrentThread.CurrentUICulture;

    /// <summary>
    /// Reuses TextBoxBase's read-only property with value inheritance, so a flag set on a
    /// containing element reaches this box. The change callback attaches or detaches the input
    /// handlers.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty = TextBoxBase.IsReadOnlyProperty.AddOwner(
        typeof(UnitTextBox),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, OnIsReadOnlyPropertyChanged)
    );

    private static void OnIsReadOnlyPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue == e.NewValue || e.NewValue is not bool)
        {
            return;
        }

        if (dependencyObject is UnitTextBox control)
        {
            control.ToggleReadOnlyMode((bool)e.NewValue);
        }
    }

    [Bindable(true), Category("Appearance"), DefaultValue(false)]
    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public static readonly DependencyProperty StringFormatProperty = DependencyProperty.Register(
        nameof(StringFormat),
        typeof(string),
        typeof(UnitTextBox),
        new FrameworkPropertyMetadata(string.Empty, OnStringFormatPropertyChanged, CoerceStringFormat)
    );

    private static void OnStringFormatPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue == e.NewValue)
        {
            return;
        }

        if (d is UnitTextBox control)
        {
            // Text is refreshed only when a value exists, so an empty box stays empty.
            if (control.Value.HasValue)
            {
                control.InternalSetText(control.Value);
            }
        }
    }

    /// <summary>
    /// Null is turned into an empty string, so the getter never returns null.
    /// </summary>
    private static object CoerceStringFormat(DependencyObject d, object baseValue) => baseValue ?? string.Empty;

    [Category("Common")]
    public string StringFormat
    {
        get => (string)GetValue(StringFormatProperty);
        set => SetValue(StringFormatProperty, value);
    }

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value),
        typeof(double?),
        typeof(UnitTextBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValuePropertyChanged, CoerceValue)
    );

    private static void OnValuePropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue != e.NewValue)
        {
            if (dependencyObject is UnitTextBox control)
            {
                control.OnValueChanged((double?)e.OldValue, (double?)e.NewValue);
            }
        }
    }

    /// <summary>
    /// A null request falls back to DefaultValue, or else to what Value returns at this point. A
    /// number is clamped: with Minimum 0 and Maximum 10, 12 becomes 10 and -3 becomes 0. NaN fails
    /// both comparisons and passes through unchanged.
    /// </summary>
    private static object CoerceValue(DependencyObject d, object baseValue)
    {
        var unitTextBox = (UnitTextBox)d;

        if (baseValue is null)
        {
            var defaultValue = unitTextBox.DefaultValue;
            return defaultValue ?? unitTextBox.Value;
        }

        var newValue = (double?)baseValue;

        var localMinimum = unitTextBox.Minimum;
        var localMaximum = unitTextBox.Maximum;

        var newValueRealised = newValue.Value;

        if (newValueRealised < localMinimum)
        {
            return localMinimum;
        }

        if (newValueRealised > localMaximum)
        {
            return localMaximum;
        }

        return newValueRealised;
    }

    [Bindable(true), Category("Common"), DefaultValue((string)null)]
    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register(
        nameof(DefaultValue),
        typeof(double?),
        typeof(UnitTextBox),
        new PropertyMetadata(null, OnDefaultValuePropertyChanged, CoerceDefaultValue)
    );

    /// <summary>
    /// When a default arrives while Value is still null, Value takes the default through
    /// SetValueTo, so it is clamped and, for Voltage, rounded.
    /// </summary>
    private static void OnDefaultValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (UnitTextBox)d;
        if (!self.Value.HasValue && self.DefaultValue.HasValue)
        {
            self.SetValueTo(self.DefaultValue.Value);
        }
    }

    /// <summary>
    /// Only a number is clamped into Minimum..Maximum. A null default passes unchanged.
    /// </summary>
    private static object CoerceDefaultValue(DependencyObject d, object baseValue)
    {
        if (baseValue is double newValue)
        {
            var localMinimum = ((UnitTextBox)d).Minimum;
            var localMaximum = ((UnitTextBox)d).Maximum;

            if (newValue < localMinimum)
            {
                return localMinimum;
            }

            if (newValue > localMaximum)
            {
                return localMaximum;
            }
        }

        return baseValue;
    }

    [Bindable(true), Category("Common"), DefaultValue((string)null)]
    public double? DefaultValue
    {
        get => (double?)GetValue(DefaultValueProperty);
        set => SetValue(DefaultValueProperty, value);
    }

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum),
        typeof(double),
        typeof(UnitTextBox),
        new FrameworkPropertyMetadata(double.MinValue, OnMinimumPropertyChanged)
    );

    /// <summary>
    /// Maximum is coerced first so it is never below the new Minimum, and only then are Value and
    /// DefaultValue clamped. With Minimum 0, Maximum 10 and Value 5, setting Minimum to 20 lifts
    /// Maximum to 20 and Value to 20.
    /// </summary>
    private static void OnMinimumPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var unitTextBox = (UnitTextBox)d;

        unitTextBox.CoerceValue(MaximumProperty);
        unitTextBox.CoerceValue(ValueProperty);
        unitTextBox.CoerceValue(DefaultValueProperty);
        unitTextBox.OnMinimumChanged((double)e.OldValue, (double)e.NewValue);
    }

    [Bindable(true), Category("Common"), DefaultValue(double.MinValue)]
    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum),
        typeof(double),
        typeof(UnitTextBox),
        new FrameworkPropertyMetadata(double.MaxValue, OnMaximumPropertyChanged, CoerceMaximum)
    );

    private static void OnMaximumPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var unitTextBox = (UnitTextBox)d;

        unitTextBox.CoerceValue(ValueProperty);
        unitTextBox.CoerceValue(DefaultValueProperty);
        unitTextBox.OnMaximumChanged((double)e.OldValue, (double)e.NewValue);
    }

    /// <summary>
    /// Raises a requested maximum to Minimum. Minimum itself has no coercion, so Maximum follows it
    /// upward.
    /// </summary>
    private static object CoerceMaximum(DependencyObject d, object value)
    {
        var minimum = ((UnitTextBox)d).Minimum;
        var requested = (double)value;

        return requested < minimum ? minimum : requested;
    }

    [Bindable(true), Category("Common"), DefaultValue(double.MaxValue)]
    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>
    /// When true, every text change that parses is committed to Value at once. When false, the text
    /// is committed only on Return or lost focus.
    /// </summary>
    public static readonly DependencyProperty ChangeValueOnTextChangedProperty = DependencyProperty.Register(
        nameof(ChangeValueOnTextChanged),
        typeof(bool),
        typeof(UnitTextBox),
        new PropertyMetadata(true)
    );

    [Category("Behavior")]
    public bool ChangeValueOnTextChanged
    {
        get => (bool)GetValue(ChangeValueOnTextChangedProperty);
        set => SetValue(ChangeValueOnTextChangedProperty, value);
    }

    /// <summary>
    /// Used only when set locally, which ReadLocalValue checks. It is then shown for a NaN value
    /// and accepted as input that means NaN.
    /// </summary>
    public static readonly DependencyProperty NaNValueTextProperty = DependencyProperty.Register(
        nameof(NaNValueText),
        typeof(string),
        typeof(UnitTextBox),
        new PropertyMetadata(null, OnNaNValueChanged)
    );

    public string NaNValueText
    {
        get => (string)GetValue(NaNValueTextProperty);
        set => SetValue(NaNValueTextProperty, value);
    }

    private static void OnNaNValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UnitTextBox unitTextBox)
        {
            unitTextBox.InternalSetText(unitTextBox.Value);
        }
    }

    public UnitTextBox()
    {
        UpdateConversionService();
    }

    /// <summary>
    /// Re-renders the text so a change to automatic prefix selection shows at once.
    /// </summary>
    private static void FixUnitFactorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var unitTextBox = (UnitTextBox)d;
        unitTextBox.InternalSetText(unitTextBox.Value);
    }

    /// <summary>
    /// Null means automatic prefix selection is on whenever Unit is not NoUnit.
    /// </summary>
    public static readonly DependencyProperty UseAutoUnitFactorSelectionProperty = DependencyProperty.Register(
        nameof(UseAutoUnitFactorSelection),
        typeof(bool?),
        typeof(UnitTextBox),
        new PropertyMetadata(null, FixUnitFactorChanged)
    );

    public bool? UseAutoUnitFactorSelection
    {
        get => (bool?)GetValue(UseAutoUnitFactorSelectionProperty);
        set => SetValue(UseAutoUnitFactorSelectionProperty, value);
    }

    /// <summary>
    /// Sets the default style key, and places content vertically centred and right-aligned.
    /// </summary>
    static UnitTextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(UnitTextBox), new FrameworkPropertyMetadata(typeof(UnitTextBox)));
        VerticalContentAlignmentProperty.OverrideMetadata(typeof(UnitTextBox), new FrameworkPropertyMetadata(VerticalAlignment.Center));
        HorizontalContentAlignmentProperty.OverrideMetadata(typeof(UnitTextBox), new FrameworkPropertyMetadata(HorizontalAlignment.Right));
    }

    /// <summary>
    /// The service is refreshed before anything is formatted. OnValueChanged(Value, Value) renders
    /// the text and raises no event, because old and new are equal. In an editable box, the
    /// rendered text is then parsed back, as if the user had typed it, so Value matches what the
    /// text shows. If the text is empty, DefaultValue applies when one is set.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        UpdateConversionService();

        ToggleReadOnlyMode(IsReadOnly);

        OnValueChanged(Value, Value);

        if (!IsReadOnly)
        {
            _manualChange = true;
            ChangeValueFromTextInput(this);
        }
    }

    /// <summary>
    /// In read-only mode the lost-focus, preview-input, key, text-changed and paste handlers are
    /// all detached, so edits no longer reach Value through them.
    /// </summary>
    private void ToggleReadOnlyMode(bool isReadOnly)
    {
        if (isReadOnly)
        {
            LostFocus -= OnTextBoxLostFocus;
            PreviewTextInput -= OnPreviewTextInput;
            PreviewKeyDown -= OnTextBoxKeyDown;
            TextChanged -= OnTextChanged;
            DataObject.RemovePastingHandler(this, OnValueTextBoxPaste);
        }
        else
        {
            LostFocus += OnTextBoxLostFocus;
            PreviewTextInput += OnPreviewTextInput;
            PreviewKeyDown += OnTextBoxKeyDown;
            TextChanged += OnTextChanged;
            DataObject.AddPastingHandler(this, OnValueTextBoxPaste);
        }
    }

    protected virtual void OnMaximumChanged(double oldMaximum, double newMaximum) { }

    protected virtual void OnMinimumChanged(double oldMinimum, double newMinimum) { }

    private void OnUnitChanged()
    {
        UpdateConversionService();
    }

    private void OnExpectedUnitFactorChanged()
    {
        UpdateConversionService();
    }

    [MemberNotNull(nameof(_unitSuffix), nameof(_unitConversionService))]
    private void UpdateConversionService()
    {
        // Only Second, Voltage and Byte get a suffix. Every other unit displays and parses as a
        // bare number.
        _unitSuffix = Unit switch
        {
            UnitType.Second => "s",
            UnitType.Voltage => "V",
            UnitType.Byte => "B",
            _ => string.Empty,
        };

        // Service instances are shared across controls and are never rebuilt for the same factor
        // and unit pair.
        _unitConversionService = UnitTextBox.ConversionServiceCache.GetService(ExpectedUnitFactor, Unit);
    }

    /// <summary>
    /// Return commits the text only when text changes do not commit by themselves. If the source is
    /// not a TextBox, ChangeValueFromTextInput gets null and returns without doing anything.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        if (e.Key == Key.Return && !ChangeValueOnTextChanged)
        {
            ChangeValueFromTextInput(e.OriginalSource as TextBox);
        }
    }

    // Detects the manual change and validate the complete text. It's fail if any of the
    // pressed key is not valid for our need.
    protected void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var textBox = (TextBox)sender;

        var newText = e.Text;
        if (!textBox.AcceptsReturn)
        {
            newText = newText.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        if (!textBox.AcceptsTab)
        {
            newText = newText.Replace("\t", string.Empty);
        }

        // Builds the text as it would read after the input: the selection is cut, then the new
        // text goes in at the caret. "12|3" with the caret at 2 and input "4" gives "1243".
        var validationText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.CaretIndex, newText);

        // Marking the event handled drops the keystroke. _manualChange is set even when the input
        // is rejected.
        e.Handled = !ValidateText(validationText, out _);
        _manualChange = true;
    }

    /// <summary>
    /// Text is rewritten from the value only when the change did not come from the focused user's
    /// editing. ValueChanged is raised once, and only when the values differ. On the null path it
    /// is raised before the early return.
    /// </summary>
    protected virtual void OnValueChanged(double? oldValue, double? newValue)
    {
        if (!_manualChange || !IsKeyboardFocused)
        {
            if (!newValue.HasValue)
            {
                Text = null;
                if (!Equals(oldValue, newValue))
                {
                    RaiseEvent(new RoutedPropertyChangedEventArgs<double?>(oldValue, newValue, ValueChangedEvent));
                }
                return;
            }

            InternalSetText(newValue);
        }

        if (!Equals(oldValue, newValue))
        {
            RaiseEvent(new RoutedPropertyChangedEventArgs<double?>(oldValue, newValue, ValueChangedEvent));
        }
    }

    private void InternalSetText(double? newValue)
    {
        if (!newValue.HasValue)
        {
            Text = null;
            return;
        }

        Text = FormattedValueString(newValue.Value, _unitSuffix);
    }

    /// <summary>
    /// Order matters: the NaN text is checked before any scaling, then the value is scaled for
    /// ExpectedUnitFactor, formatted per unit, and given the suffix.
    /// </summary>
    private string FormattedValueString(double value, string suffix)
    {
        // Without a local NaNValueText, NaN goes through the normal formatting below.
        if (ReadLocalValue(NaNValueTextProperty) != DependencyProperty.UnsetValue && double.IsNaN(value))
        {
            return NaNValueText;
        }

        // Scaled by the multiplier the service returns for ExpectedUnitFactor, so the display is
        // in that factor's units.
        value *= _unitConversionService.GetBaseMultiplier(ExpectedUnitFactor);

        var shouldUseAutoUnitFactorSelection = UseAutoUnitFactorSelection ?? Unit != UnitType.NoUnit;

        string formatted;

        // Voltage always uses three decimals and Byte uses the disk-space format, so both ignore
        // UseAutoUnitFactorSelection.
        if (Unit == UnitType.Voltage)
        {
            formatted = value.ToString($"N{_numberOfVoltageDecimals}", Thread.CurrentThread.CurrentUICulture);
        }
        else if (Unit == UnitType.Byte)
        {
            formatted = value.ToDiskSpaceString(CultureInfo.CurrentUICulture);
        }
        else if (shouldUseAutoUnitFactorSelection)
        {
            // Zero with a non-One factor is shown as "0 " plus that factor's first prefix, so the
            // prefix the user works in stays visible.
            formatted = value == 0 && ExpectedUnitFactor != UnitFactor.One
                ? $"0 {_unitConversionService.GetUnitPrefixes(ExpectedUnitFactor).First()}"
                : value.ToAlmostUnroundedMetricString(Thread.CurrentThread.CurrentUICulture);
        }
        else
        {
            // Without automatic prefixes the value is rounded to a whole number with group
            // separators: 1234.6 becomes "1,235" in en-US.
            formatted = value.ToString("N0", CultureInfo.CurrentUICulture);
        }

        if (suffix.Length == 0)
        {
            return formatted;
        }

        // A result that ends in a letter, such as a prefix, takes the suffix directly: "0 " plus a
        // prefix plus "s". A result that ends in a digit gets a space: "1.000" plus "V" gives
        // "1.000 V".
        if (!char.IsLetter(formatted[^1]))
        {
            return $"{formatted} {suffix}";
        }

        return $"{formatted}{suffix}";
    }

    /// <summary>
    /// Clamps to Minimum..Maximum, rounds Voltage to three decimals, then runs the same coercion as
    /// the property before SetCurrentValue. SetCurrentValue changes the value without replacing a
    /// binding. NaN passes both comparisons and the rounding unchanged.
    /// </summary>
    private void SetValueTo(double newValue)
    {
        var newValueInternal = newValue;

        if (newValueInternal > Maximum)
        {
            newValueInternal = Maximum;
        }
        else if (newValueInternal < Minimum)
        {
            newValueInternal = Minimum;
        }

        if (Unit == UnitType.Voltage)
        {
            newValueInternal = Math.Round(newValueInternal, 3);
        }

        SetCurrentValue(ValueProperty, CoerceValue(this, newValueInternal));
    }

    private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        // Back, Delete and the decimal keys do not always produce text input, so they mark a user
        // edit here.
        _manualChange =
            _manualChange ||
            e.Key is Key.Back or Key.Delete or
                Key.Decimal or Key.OemComma or
                Key.OemPeriod;

        // The numpad decimal key is swallowed and replaced with the culture's separator, so in
        // de-DE it types ",".
        if (e.Key is Key.Decimal)
        {
            e.Handled = true;
            SimulateDecimalPointKeyPress((TextBoxBase)sender);
        }
    }

    private static async void SimulateDecimalPointKeyPress(TextBoxBase textBox)
    {
        var numberDecimalSeparator = Thread.CurrentThread.CurrentUICulture.NumberFormat.NumberDecimalSeparator;
        if (!string.IsNullOrEmpty(numberDecimalSeparator))
        {
            // The separator goes in as a text composition, so it passes through OnPreviewTextInput
            // validation like any typed character.
            TextCompositionManager.StartComposition(
                new TextComposition(InputManager.Current, textBox, numberDecimalSeparator)
            );
        }

        await Task.FromResult(true);
    }

    private void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
    {
        ChangeValueFromTextInput(sender as TextBox);
    }

    private void ChangeValueFromTextInput(TextBox textBox)
    {
        if (textBox is null)
        {
            return;
        }

        // The flag is cleared before SetValueTo, so the OnValueChanged that follows reformats the
        // text. Text that fails to parse falls back to DefaultValue. Without a default, Value is
        // kept as it was.
        if (_manualChange)
        {
            _manualChange = false;

            if (ValidateText(textBox.Text, out var newValue))
            {
                SetValueTo(newValue);
            }
            else if (DefaultValue.HasValue)
            {
                SetValueTo(DefaultValue.Value);
            }
        }

        // Equal old and new raise no event. The call only rewrites Text into its formatted form.
        OnValueChanged(Value, Value);
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!ChangeValueOnTextChanged)
        {
            return;
        }

        var validationText = ((TextBox)sender).Text;

        // Empty text counts as the NaN text only when NaNValueText is locally the empty string. In
        // that case it falls through to the parse below, which yields NaN.
        if (string.IsNullOrEmpty(validationText))
        {
            if (ReadLocalValue(NaNValueTextProperty) is not string nanText || !validationText.Equals(nanText, StringComparison.CurrentCulture))
            {
                if (DefaultValue.HasValue)
                {
                    SetValueTo(DefaultValue.Value);
                    // When the text was not cleared by the user, the formatted default is written
                    // back into the box.
                    if (!_manualChange)
                    {
                        InternalSetText(DefaultValue.Value);
                    }

                    return;
                }
                else
                {
                    // Null goes through CoerceValue, which has no DefaultValue here and so falls
                    // back to what Value currently returns.
                    SetCurrentValue(ValueProperty, null);
                    return;
                }
            }
        }

        // Only user edits and undo or redo are parsed. Text written by InternalSetText is not fed
        // back into Value unless _manualChange is still set.
        if ((_manualChange || e.UndoAction is UndoAction.Undo or UndoAction.Redo) && ValidateText(validationText, out var newValue))
        {
            SetValueTo(newValue);
        }
    }

    private void OnValueTextBoxPaste(object sender, DataObjectPastingEventArgs e)
    {
        var textBox = (TextBox)sender;
        var text = textBox.Text;

        // A paste with no text form is cancelled outright.
        if (!e.SourceDataObject.GetDataPresent(DataFormats.Text, true))
        {
            e.CancelCommand();
            return;
        }

        var pasteText = e.SourceDataObject.GetData(DataFormats.Text) as string;

        // Builds the text as it would read after the paste: the part before the selection, the
        // pasted text, then the part after it. "1[23]4" with "9" pasted gives "194".
        var potentialNewValue = text[..textBox.SelectionStart] + pasteText + text[(textBox.SelectionStart + textBox.SelectionLength) ..];

        if (!ValidateText(potentialNewValue, out _))
        {
            e.CancelCommand();
            return;
        }

        _manualChange = true;
    }

    internal bool ValidateText(string text, out double inputNumber)
    {
        // A locally set NaN text is checked before the blank test, so even an empty NaN text can
        // be accepted.
        if (ReadLocalValue(NaNValueTextProperty) is string nanText && text.Equals(nanText, StringComparison.CurrentCulture))
        {
            inputNumber = double.NaN;
            return true;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            inputNumber = 0;
            return false;
        }

        // One compiled regex is cached per number format, service and suffix.
        var validationMatch = RegexHelper.GetValidationRegex(CurrentCultureInfo.NumberFormat, _unitConversionService, _unitSuffix).Match(text);
        if (!validationMatch.Success)
        {
            inputNumber = 0;
            return false;
        }

        try
        {
            var numberText = validationMatch.Groups["number"].Value;
            var prefixText = validationMatch.Groups["prefix"].Value;

            var unitText = validationMatch.Groups["unit"].Value;
            // A bare number with no unit letters is read in ExpectedUnitFactor. With a milli
            // factor, "5" is taken as 5 of that prefix rather than 5 of the base unit. A prefix
            // typed without a unit is kept as typed.
            if (unitText == "" && prefixText == "" && ExpectedUnitFactor != UnitFactor.One)
            {
                prefixText = _unitConversionService.GetUnitPrefixes(ExpectedUnitFactor).First();
            }

            inputNumber = FromMetricString(numberText, prefixText, CurrentCultureInfo, _unitConversionService);
            return true;
        }
        catch (FormatException)
        {
            // Text that matches the regex but does not parse, such as "-" while a negative number
            // is being typed, is accepted as the current Value, or NaN if Value is null. This
            // keeps partial input from being blocked by OnPreviewTextInput.
            inputNumber = Value.GetValueOrDefault(double.NaN);
            return true;
        }
    }

    /// <summary>
    /// Localizes a number string with metric prefix to a strongly-typed Double representation.
    /// </summary>
    /// <param name="number">Number string to convert.</param>
    /// <param name="prefix">Requested metric factor.</param>
    /// <param name="culture">Culture to use during conversion.</param>
    /// <param name="conversionService">Service for conversion of metric prefixes.</param>
    internal static double FromMetricString(
        string number,
        string prefix,
        CultureInfo culture,
        IUnitConversionService conversionService
    )
    {
        // The regex has already shaped the text. NumberStyles.Any also allows the trailing spaces
        // the number group can capture. A prefix whose multiplier is 1000 turns "2.5" into 2500.
        var parsedNumber = double.Parse(number, NumberStyles.Any, culture);
        var multiplierValue = conversionService.GetUnitMultiplier(conversionService.GetUnitFromPrefix(prefix));

        return parsedNumber * multiplierValue;
    }

    private static class ConversionServiceCache
    {
        /// <summary>
        /// GetOrAdd may run the factory more than once under contention, but only one service per
        /// key is stored and returned.
        /// </summary>
        private static readonly ConcurrentDictionary<(UnitFactor, UnitType), IUnitConversionService> _serviceCache = new();

        public static IUnitConversionService GetService(UnitFactor baseUnit, UnitType unitType) => _serviceCache.GetOrAdd((baseUnit, unitType), static key => new UnitConversionService(key.Item1, key.Item2));
    }

    internal static class RegexHelper
    {
        /// <summary>
        /// The key holds the NumberFormatInfo and service objects themselves, which compare by
        /// reference, so a regex is reused only for those same instances.
        /// </summary>
        private static readonly ConcurrentDictionary<(NumberFormatInfo, IUnitConversionService, string), Regex> _validationRegexCache = new();

        public static Regex GetValidationRegex(
            NumberFormatInfo numberFormat,
            IUnitConversionService conversionService,
            string unit
        ) => _validationRegexCache.GetOrAdd((numberFormat, conversionService, unit), static x => CreateValidationRegex(x.Item1, x.Item2, x.Item3));

        /// <summary>
        /// Matches optional spaces, then a number (optional sign, digits with group separators, an
        /// optional decimal part and an optional exponent), then one optional prefix character,
        /// then the optional suffix. All placeholders are escaped first, and the prefixes of every
        /// supported factor are joined into one character class. In en-US with suffix "V", "1.5 V"
        /// gives number "1.5 " and unit "V".
        /// </summary>
        private static Regex CreateValidationRegex(
            NumberFormatInfo numberFormat,
            IUnitConversionService conversionService,
            string unit
        ) => new(
            @"^\s*(?<number>[{plus}{minus}]?[\d{gsep}]*({sep}\d*)?\s*([eE][{plus}{minus}]?\d*)?)\s*(?<prefix>[{prefixes}])?(?<unit>{unit})?\s*$"
                .Replace("{plus}", Regex.Escape(numberFormat.PositiveSign))
                .Replace("{minus}", Regex.Escape(numberFormat.NegativeSign))
                .Replace("{sep}", Regex.Escape(numberFormat.NumberDecimalSeparator))
                .Replace("{gsep}", Regex.Escape(numberFormat.NumberGroupSeparator))
                .Replace("{prefixes}",
                    Regex.Escape(string.Concat(
                        conversionService.GetSupportedFactors().SelectMany(conversionService.GetUnitPrefixes))))
                .Replace("{unit}", Regex.Escape(unit)),
            RegexOptions.Compiled
        );
    }
}
