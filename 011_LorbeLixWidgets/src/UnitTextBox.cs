/*
 * Implements a WPF text box whose nullable double Value is typed as a number with an optional
 * metric prefix and unit, and is shown again as formatted text. Typing, pasting and the numpad
 * decimal key are checked first: the text they would produce must match a regex built for the
 * current UI culture, the conversion service and the unit symbol, or the input is dropped.
 * Accepted text becomes a Value through SetValueTo, which clamps it to the limits. This happens on
 * every text change, or only on Enter and lost focus when ChangeValueOnTextChanged is false. Value
 * changes come back through OnValueChanged, which reformats the text and raises ValueChanged. The
 * _manualChange flag separates user edits from changes made in code, _unit and
 * _unitConversionService must be rebuilt whenever Unit, CustomUnit or ExpectedUnitFactor changes,
 * and static caches share services and compiled regexes across instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets
{
    public class UnitTextBox : TextBox
    {
        #region Constants

        /// <summary>
        /// Used both for the N3 display format of volts and for rounding in SetValueTo, so parsed
        /// and displayed volts agree to three decimals.
        /// </summary>
        private const int _numberOfVoltageDecimals = 3;

        /// <summary>
        /// Digit count passed to ToDecimalString when ValueFormat is Decimal.
        /// </summary>
        private const int _decimalDigits = 15;

        #endregion

        #region Statics

        /// <summary>
        /// Shared unit instances for the Volts and ByteSize unit types, chosen in
        /// UpdateConversionService.
        /// </summary>
        private static readonly UnitOfMeasure _volts = new("V", UnitNotation.Normal);

        private static readonly UnitOfMeasure _bytes = new("B", UnitNotation.Normal);

        #endregion

        #region Fields

        /// <summary>
        /// True once the user has edited the text by typing, pasting, Back, Delete or separator
        /// keys. While it is set and the box has keyboard focus, value changes leave the text
        /// alone. ChangeValueFromTextInput clears it after parsing.
        /// </summary>
        private bool _manualChange;

        /// <summary>
        /// Unit symbol appended to formatted values and matched by the validation regex. The
        /// constructor and every Unit, CustomUnit or ExpectedUnitFactor change reassign it.
        /// </summary>
        private UnitOfMeasure _unit;

        private IUnitConversionService _unitConversionService;

        #endregion

        #region Private Properties

        /// <summary>
        /// The same UI culture is used for parsing and for formatting, so a value written out can
        /// be read back.
        /// </summary>
        private static CultureInfo CurrentCultureInfo
            => System.Threading.Thread.CurrentThread.CurrentUICulture;

        #endregion

        #region Dependency Properties

        /// <summary>
        ///     Routed event used by UnitTextBox.
        /// </summary>
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<double?>), typeof(UnitTextBox));

        /// <summary>
        ///     Routed event signaling that the value of the <see cref="Value"/> property has changed, either through a binding
        ///     to this class, or through some other binding.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double?> ValueChanged
        {
            // Handlers attach to the routed event, which bubbles. It is raised only from
            // OnValueChanged, and only when the old and new values differ.
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        /// <summary>
        ///     The Unit property defines the unit that the contents of the UnitTextBox represents.
        /// </summary>
        public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
            nameof(Unit),
            typeof(UnitType),
            typeof(UnitTextBox),
            new(UnitType.NoUnit, OnUnitChanged));

        private static void OnUnitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var unitTextBox = (UnitTextBox)d;
            unitTextBox.OnUnitChanged();

            // The service is rebuilt before Value is re-coerced, so later parsing and formatting
            // use the new unit. Text is only reformatted if the coercion actually changes Value.
            unitTextBox.CoerceValue(ValueProperty); // Ensures valid values for Value
        }

        /// <summary>
        ///     The unit that the contents of the UnitTextBox represents.
        /// </summary>
        public UnitType Unit
        {
            get { return (UnitType)this.GetValue(UnitProperty); }
            set { this.SetValue(UnitProperty, value); }
        }

        /// <summary>
        ///     The unit which is used when <see cref="Unit"/> is set to <see cref="UnitType.Custom"/>.
        /// </summary>
        public static readonly DependencyProperty CustomUnitProperty = DependencyProperty.Register(
            nameof(CustomUnit),
            typeof(UnitOfMeasure),
            typeof(UnitTextBox),
            new(UnitOfMeasure.None, OnCustomUnitChanged));

        /// <summary>
        /// Only _unit depends on CustomUnit, but the service is rebuilt as a whole and the text is
        /// rewritten right away so the new symbol shows.
        /// </summary>
        private static void OnCustomUnitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var unitTextBox = (UnitTextBox)d;
            unitTextBox.UpdateConversionService();
            unitTextBox.InternalSetText(unitTextBox.Value);
        }

        /// <summary>
        ///     The unit which is used when <see cref="Unit"/> is set to <see cref="UnitType.Custom"/>.
        /// </summary>
        public UnitOfMeasure CustomUnit
        {
            get { return (UnitOfMeasure)this.GetValue(CustomUnitProperty); }
            set { this.SetValue(CustomUnitProperty, value); }
        }

        /// <summary>
        ///     The expected factor to use if newly input text does not specify a unit.
        /// </summary>
        public static readonly DependencyProperty ExpectedUnitFactorProperty = DependencyProperty.Register(
            nameof(ExpectedUnitFactor),
            typeof(UnitFactor),
            typeof(UnitTextBox),
            new(UnitFactor.One, OnExpectedUnitFactorChanged));

        private static void OnExpectedUnitFactorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var unitTextBox = (UnitTextBox)d;
            unitTextBox.OnExpectedUnitFactorChanged();

            // The expected factor changes how typed text without a unit is scaled and how values
            // are displayed. The service is refreshed first, then Value is re-coerced.
            unitTextBox.CoerceValue(ValueProperty); // Ensures valid values for Value
        }

        /// <summary>
        ///     The expected factor to use if newly input text does not specify a unit.
        /// </summary>
        public UnitFactor ExpectedUnitFactor
        {
            get { return (UnitFactor)this.GetValue(ExpectedUnitFactorProperty); }
            set { this.SetValue(ExpectedUnitFactorProperty, value); }
        }

        /// <summary>
        ///     The IsReadOnly property specifies whether the input area can accept mouse and keyboard input for changing the
        ///     unit value.
        /// </summary>
        public static new readonly DependencyProperty IsReadOnlyProperty =
            TextBoxBase.IsReadOnlyProperty.AddOwner(typeof(UnitTextBox), new
                    FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, OnIsReadOnlyPropertyChanged));

        /// <summary>
        /// IsReadOnly is TextBoxBase's own property added to this type, so the base read-only
        /// behaviour follows it. This callback also detaches or attaches the validation and parsing
        /// handlers.
        /// </summary>
        private static void OnIsReadOnlyPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != e.NewValue)
            {
                if (e.NewValue is bool isReadOnly)
                    (dependencyObject as UnitTextBox)?.ToggleReadOnlyMode(isReadOnly);
            }
        }

        /// <summary>
        ///     The IsReadOnly property specifies whether the input area can accept mouse and keyboard input for changing the
        ///     unit value.
        /// </summary>
        [Bindable(true), Category("Appearance"), DefaultValue(false)]
        public new bool IsReadOnly
        {
            get { return (bool)this.GetValue(IsReadOnlyProperty); }
            set { this.SetValue(IsReadOnlyProperty, value); }
        }

        /// <summary>
        ///     The Value property defines the value that the UnitTextBox represents.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value),
            typeof(double?),
            typeof(UnitTextBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValuePropertyChanged, CoerceValue));

        private static void OnValuePropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            // Skipping identical values avoids reformatting and re-raising for a change that did
            // nothing.
            if (e.OldValue != e.NewValue)
            {
                (dependencyObject as UnitTextBox)?.OnValueChanged((double?)e.OldValue, (double?)e.NewValue);
            }
        }

        /// <summary>
        /// Clamps Value into [Minimum, Maximum] and decides what null becomes. With Minimum 0 and
        /// Maximum 10: 12 becomes 10, -3 becomes 0, 4 stays 4.
        /// </summary>
        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var ui = (UnitTextBox)d;

            if (baseValue == null)
            {
                // Null is kept only if AllowNullValue is set. Otherwise it becomes DefaultValue,
                // or, with no default, the current Value, so the change has no effect.
                return ui.AllowNullValue
                    ? null
                    : ui.DefaultValue ?? ui.Value;
            }

            var value = (double?)baseValue ?? 0d;

            // ReSharper disable RedundantBoolCompare
            if (false == (value < ui.Minimum)) // Only non-smaller if the value is not nan and at least the minimum.
            {
                // The comparisons are negated so that NaN, which compares false both ways, passes
                // through unclamped and stays NaN.
                return false == (value > ui.Maximum) // Only non-bigger if the value is not nan and at most the Maximum.
                    ? value
                    : ui.Maximum;
            }
            return ui.Minimum;
            // ReSharper restore RedundantBoolCompare
        }

        /// <summary>
        ///     The Value property indicates the current value.
        /// </summary>
        [Bindable(true), Category("Common"), DefaultValue(null)]
        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        ///     The DefaultValue specifies the value that is set after a new text was unable to parse, or when the Value property is
        ///     set to null and <see cref="AllowNullValue"/> is set to <c>false</c>.
        /// </summary>
        public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register(
            nameof(DefaultValue),
            typeof(double?),
            typeof(UnitTextBox),
            new(null, OnDefaultValuePropertyChanged, CoerceDefaultValue));

        private static void OnDefaultValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ui = (UnitTextBox)d;
            // A default only fills in a missing Value. An existing Value is never replaced by a
            // new default.
            if (ui.Value.HasValue) return; // if the Value is already defined, all is good
            if (ui.DefaultValue.HasValue) // Obviously if no default is defined... ;)
                ui.SetValueTo(ui.DefaultValue.Value);
        }

        /// <summary>
        /// Keeps a numeric default inside [Minimum, Maximum], so applying it through SetValueTo
        /// never needs clamping. Null and NaN pass unchanged.
        /// </summary>
        private static object CoerceDefaultValue(DependencyObject d, object baseValue)
        {
            if (baseValue is double newValue)
            {
                var minimum = ((UnitTextBox)d).Minimum;
                var maximum = ((UnitTextBox)d).Maximum;

                if (newValue < minimum)
                    return minimum;

                if (newValue > maximum)
                    return maximum;
            }

            return baseValue;
        }

        /// <summary>
        ///     The DefaultValue specifies the value that is set after a new text was unable to parse, or when the Value property is
        ///     set to null and <see cref="AllowNullValue"/> is set to <c>false</c>.
        /// </summary>
        [Bindable(true), Category("Common"), DefaultValue(null)]
        public double? DefaultValue
        {
            get { return (double?)GetValue(DefaultValueProperty); }
            set { SetValue(DefaultValueProperty, value); }
        }

        /// <summary>
        ///     When this is set to <c>true</c>, the <see cref="Value"/> property is allowed to be <c>null</c>.
        /// </summary>
        public static readonly DependencyProperty AllowNullValueProperty = DependencyProperty.Register(
            nameof(AllowNullValue),
            typeof(bool),
            typeof(UnitTextBox),
            new(false));

        /// <summary>
        ///     When this is set to <c>true</c>, the <see cref="Value"/> property is allowed to be <c>null</c>.
        /// </summary>
        [Bindable(true), Category("Behavior"), DefaultValue(false)]
        public bool AllowNullValue
        {
            get { return (bool)GetValue(AllowNullValueProperty); }
            set { SetValue(AllowNullValueProperty, value); }
        }

        /// <summary>
        ///     The Minimum property defines the smallest value that stored in the <see cref="Value"/> property of the UnitTextBox.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum),
            typeof(double),
            typeof(UnitTextBox),
            new FrameworkPropertyMetadata(double.MinValue, OnMinimumPropertyChanged));

        private static void OnMinimumPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var unitTextBox = (UnitTextBox)d;
            // Order matters: Maximum is re-coerced first so it is not below the new Minimum, and
            // Value and DefaultValue are then clamped against both new limits. With limits 0 to 10
            // and Value 5, setting Minimum to 20 raises Maximum to 20 and Value to 20.
            unitTextBox.CoerceValue(MaximumProperty);
            unitTextBox.CoerceValue(ValueProperty);
            unitTextBox.CoerceValue(DefaultValueProperty);
            unitTextBox.OnMinimumChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        ///     The Minimum property defines the smallest value that stored in the <see cref="Value"/> property of the UnitTextBox.
        /// </summary>
        [Bindable(true), Category("Common"), DefaultValue(double.MinValue)]
        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        /// <summary>
        ///     The Maximum property defines the highest value that stored in the <see cref="Value"/> property of the UnitTextBox.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum),
            typeof(double),
            typeof(UnitTextBox),
            new FrameworkPropertyMetadata(double.MaxValue, OnMaximumPropertyChanged, CoerceMaximum));

        private static void OnMaximumPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var unitTextBox = (UnitTextBox)d;
            // Maximum cannot fall below Minimum, because of CoerceMaximum, so clamping Value and
            // DefaultValue here always has a valid range.
            unitTextBox.CoerceValue(ValueProperty);
            unitTextBox.CoerceValue(DefaultValueProperty);
            unitTextBox.OnMaximumChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// Raises a Maximum below Minimum up to Minimum. A Minimum of 5 and a requested Maximum of
        /// 3 give a Maximum of 5.
        /// </summary>
        private static object CoerceMaximum(DependencyObject d, object value)
        {
            var minimum = ((UnitTextBox)d).Minimum;
            var newValue = (double)value;
            return newValue < minimum ? minimum : newValue;
        }

        /// <summary>
        ///     The Maximum property defines the highest value that stored in the <see cref="Value"/> property of the UnitTextBox.
        /// </summary>
        [Bindable(true), Category("Common"), DefaultValue(double.MaxValue)]
        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>
        ///     The ChangeValueOnTextChanged property specifies whether to change the value as the text changes - which happens on
        ///     each key stroke - or to delay changes until focus is lost or enter is pressed.
        /// </summary>
        public static readonly DependencyProperty ChangeValueOnTextChangedProperty = DependencyProperty.Register(
            nameof(ChangeValueOnTextChanged),
            typeof(bool),
            typeof(UnitTextBox),
            new(true));

        /// <summary>
        ///     The ChangeValueOnTextChanged property specifies whether to change the value as the text changes - which happens on
        ///     each key stroke - or to delay changes until focus is lost or enter is pressed.
        /// </summary>
        [Category("Behavior")]
        public bool ChangeValueOnTextChanged
        {
            get { return (bool)this.GetValue(ChangeValueOnTextChangedProperty); }
            set { this.SetValue(ChangeValueOnTextChangedProperty, value); }
        }

        /// <summary>
        ///     The NaNValueText property specifies the string representation of the NaN value property. What this property
        ///     effectively does, is that when the UnitTextBox is parsing this specific string, the property becomes NaN. So this
        ///     property here becomes the string representation of NaN.
        /// </summary>
        public static readonly DependencyProperty NaNValueTextProperty = DependencyProperty.Register(
            nameof(NaNValueText),
            typeof(string),
            typeof(UnitTextBox),
            new(null, OnNaNValueChanged));

        /// <summary>
        ///     The NaNValueText property specifies the string representation of the NaN value property. What this property
        ///     effectively does, is that when the UnitTextBox is parsing this specific string, the property becomes NaN. So this
        ///     property here becomes the string representation of NaN.
        /// </summary>
        public string NaNValueText
        {
            get { return (string)GetValue(NaNValueTextProperty); }
            set { SetValue(NaNValueTextProperty, value); }
        }

        private static void OnNaNValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UnitTextBox ui)
            {
                // The NaN text affects how a NaN value is displayed, so the current value is
                // reformatted right away.
                ui.InternalSetText(ui.Value);
            }
        }

        #region ValueFormat

        /// <summary>
        /// Sets _unit and _unitConversionService before any callback or input handler can use them.
        /// </summary>
        public UnitTextBox()
        {
            UpdateConversionService();
        }

        /// <summary>
        ///     Identifies the <see cref="ValueFormat"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueFormatProperty = DependencyProperty.Register(
            nameof(ValueFormat),
            typeof(ValueFormat),
            typeof(UnitTextBox),
            new FrameworkPropertyMetadata(ValueFormat.Default, OnValueFormatChanged));

        private static void OnValueFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var unitTextBox = (UnitTextBox)d;
            // Reformats the current value so the new format shows right away.
            unitTextBox.InternalSetText(unitTextBox.Value);
        }

        /// <summary>
        ///     Controls the formatting of the <see cref="Value"/> converted to a string.
        /// </summary>
        public ValueFormat ValueFormat
        {
            get => (ValueFormat)GetValue(ValueFormatProperty);
            set => SetValue(ValueFormatProperty, value);
        }

        /// <summary>
        /// Default resolves to Integer for plain numbers and to MetricPrefix for every other unit
        /// type. Volts and ByteSize are formatted by their own branches and never reach this.
        /// </summary>
        private ValueFormat EffectiveValueFormat => ValueFormat switch
        {
            ValueFormat.Default => Unit == UnitType.NoUnit ? ValueFormat.Integer : ValueFormat.MetricPrefix,
            _ => this.ValueFormat,
        };

        #endregion

        static UnitTextBox()
        {
            // The default style is looked up under this type, and content is centred vertically
            // and right-aligned, as is usual for numbers.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(UnitTextBox), new FrameworkPropertyMetadata(typeof(UnitTextBox)));
            VerticalContentAlignmentProperty.OverrideMetadata(typeof(UnitTextBox), new FrameworkPropertyMetadata(VerticalAlignment.Center));
            HorizontalContentAlignmentProperty.OverrideMetadata(typeof(UnitTextBox), new FrameworkPropertyMetadata(HorizontalAlignment.Right));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The handlers are attached here because the IsReadOnly callback only runs on a
            // change. A box left at the default false would otherwise never validate input.
            UpdateConversionService();
            ToggleReadOnlyMode(this.IsReadOnly);
            // Passing the same old and new value formats the text without raising ValueChanged.
            this.OnValueChanged(this.Value, this.Value);

            if (this.IsReadOnly == false)
            {
                // Treats text already in the box when the template is applied as user input, so it
                // is parsed into Value, or replaced by the default when it is invalid.
                _manualChange = true;
                ChangeValueFromTextInput(this);
            }
        }

        private void ToggleReadOnlyMode(bool isReadOnly)
        {
            // In read-only mode nothing validates or parses the text, so only Value changes made
            // in code update it.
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

        /// <summary>
        ///     This is called whenever the value of the <see cref="Maximum"/> changes - but after the value was changed in the UnitTextBox. Overrides from the derived should call
        ///     us in their implementation.
        /// </summary>
        /// <param name="oldMaximum">Value of Maximum before the change.</param>
        /// <param name="newMaximum">Value of Maximum after the change.</param>
        protected virtual void OnMaximumChanged(double oldMaximum, double newMaximum)
        {
        }

        /// <summary>
        ///     This is called whenever the value of the <see cref="Minimum"/> changes - but after the value was changed in the UnitTextBox. Overrides from the derived should call
        ///     us in their implementation.
        /// </summary>
        /// <param name="oldMinimum">Value of Minimum before the change.</param>
        /// <param name="newMinimum">Value of Minimum after the change.</param>
        protected virtual void OnMinimumChanged(double oldMinimum, double newMinimum)
        {
        }

        private void OnUnitChanged()
        {
            UpdateConversionService();
        }

        private void OnExpectedUnitFactorChanged()
        {
            UpdateConversionService();
        }

        [MemberNotNull(nameof(_unit), nameof(_unitConversionService))]
        private void UpdateConversionService()
        {
            // Every other unit type, Number included, takes CustomUnit, and falls back to None
            // when CustomUnit is null.
            _unit = Unit switch
            {
                UnitType.Time => UnitOfMeasure.Seconds,
                UnitType.Voltage => _volts,
                UnitType.DiskSpace => _bytes,
                _ => CustomUnit ?? UnitOfMeasure.None
            };

            // The service is looked up by factor and unit type only. CustomUnit affects _unit but
            // not which service is used.
            _unitConversionService = ConversionServiceCache.GetService(ExpectedUnitFactor, Unit);
        }

        #endregion

        #region Private Methods

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // In deferred mode Enter commits the text the same way losing focus does. In live mode
            // the value has already followed each edit.
            if (e.Key == Key.Enter && !ChangeValueOnTextChanged)
            {
                // Allow for deferring binding value update to enter key press.
                ChangeValueFromTextInput(e.OriginalSource as TextBox);
            }
        }

        /// <summary>
        /// Rejects a keystroke whose resulting text would fail validation. The candidate text is
        /// the current text with the selection removed and the new input inserted.
        /// </summary>
        protected void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = (TextBox)sender;
            var newInput = e.Text;

            if (textBox.AcceptsReturn == false)
            {
                // Line breaks and tabs the box won't keep are stripped first, so they don't make
                // otherwise valid input fail.
                newInput = newInput.Replace("\r", "").Replace("\n", "");
            }

            if (textBox.AcceptsTab == false)
            {
                newInput = newInput.Replace("\t", "");
            }

            var sampleText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.CaretIndex, newInput);
            // Setting Handled drops the keystroke entirely, so invalid characters never reach the
            // text. For example, typing "x" after "12" is refused unless "x" is a prefix or the
            // unit symbol.
            e.Handled = !ValidateText(sampleText, out _);
            // Marks the edit as user-made, so the following TextChanged parses the text and
            // OnValueChanged does not overwrite it while the user is typing.
            this._manualChange = true;
        }

        protected virtual void OnValueChanged(double? oldValue, double? newValue)
        {
            // While the user is typing in the focused box, the text is left untouched so the caret
            // and partial entry survive. A change made in code, or any change while unfocused,
            // rewrites the text.
            if (this._manualChange == false || false == this.IsKeyboardFocused)
            {
                if (false == newValue.HasValue)
                {
                    this.Text = null;

                    // Nullable Equals compares the doubles with double.Equals, so NaN to NaN
                    // counts as no change and raises nothing.
                    if (false == oldValue.Equals(newValue))
                    {
                        this.RaiseEvent(new RoutedPropertyChangedEventArgs<double?>(oldValue, newValue, ValueChangedEvent));
                    }

                    return;
                }

                // Formats the new value into Text, then falls through to raise the event below.
                this.InternalSetText(newValue);
            }

            if (false == oldValue.Equals(newValue))
            {
                this.RaiseEvent(new RoutedPropertyChangedEventArgs<double?>(oldValue, newValue, ValueChangedEvent));
            }
        }

        private void InternalSetText(double? newValue)
        {
            if (newValue == null)
            {
                // Null always shows as empty text, whatever NaNValueText is set to.
                Text = null;
                return;
            }

            // set the Text Property - needs to be translated first
            Text = FormattedValueString((double)newValue);
        }

        private string FormattedValueString(double value)
        {
            // make sure we check the declaration for it
            if (ReadLocalValue(NaNValueTextProperty) != DependencyProperty.UnsetValue)
            {
                // NaN uses NaNValueText only when that property has a local value. Otherwise NaN
                // goes through the normal formatting below.
                if (double.IsNaN(value))
                    return this.NaNValueText;
            }

            // get the value transformed into the internal, canonical value - i.e. s for time, bytes for capacity and v for... uhm... volt.
            value = value * _unitConversionService.GetBaseMultiplier(ExpectedUnitFactor);

            // Volts always show three decimals and byte sizes use ToDiskSpaceString. Other units
            // follow EffectiveValueFormat after scaling by the service's base multiplier for the
            // expected factor.
            string valueString = Unit switch
            {
                UnitType.Voltage => value.ToString($"N{_numberOfVoltageDecimals}", System.Threading.Thread.CurrentThread.CurrentUICulture),
                UnitType.DiskSpace => value.ToDiskSpaceString(CultureInfo.CurrentUICulture),
                _ => EffectiveValueFormat switch
                {
                    ValueFormat.MetricPrefix => value == 0 && ExpectedUnitFactor != UnitFactor.One
                        ? "0 " + _unitConversionService.GetUnitPrefixes(ExpectedUnitFactor).First()
                        : value.ToAlmostUnroundedMetricString(System.Threading.Thread.CurrentThread.CurrentUICulture),
                    ValueFormat.Decimal => value.ToDecimalString(_decimalDigits, CultureInfo.CurrentUICulture),
                    ValueFormat.Integer => WithoutNegativeZero(System.Math.Round(value, System.MidpointRounding.AwayFromZero)).ToString("N0", CultureInfo.CurrentUICulture),
                    _ => throw Checker.NewWrongPlaceException("FormattedValueString")
                },
            };
            // Every branch ends with the unit symbol added through _unit, so the displayed text is
            // accepted again by the validation regex for the same unit.
            return _unit.AppendTo(valueString);
        }

        /// <summary>
        /// Rounding -0.4 gives negative zero, which "N0" formats as "-0". Negative zero equals 0,
        /// so the literal positive 0 is returned and "0" is shown instead.
        /// </summary>
        private static double WithoutNegativeZero(double value) => value != 0d ? value : 0;

        /// <summary>
        ///     Tests, if the new value is within the boundaries specified and sets the <see cref="Value"/> property to the
        ///     supplied value.
        /// </summary>
        private void SetValueTo(double newValue)
        {
            // If its in the bounds, don't care; if not, set it to the boundary.
            var trimmedValue = newValue;
            // Clamping here runs before rounding. The result is passed through CoerceValue again
            // and set with SetCurrentValue, which changes the value without replacing a binding or
            // local value.
            if (trimmedValue > Maximum)
            {
                trimmedValue = Maximum;
            }
            else if (trimmedValue < Minimum)
            {
                trimmedValue = Minimum;
            }

            // Volts are rounded to the displayed precision, so 1.23456 is stored as 1.235.
            if (Unit == UnitType.Voltage)
            {
                trimmedValue = System.Math.Round(trimmedValue, _numberOfVoltageDecimals);
            }
            // if it is outside the bounds, set it to the inner side of the bounds
            SetCurrentValue(ValueProperty, CoerceValue(this, trimmedValue));
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Back and Delete change the text without raising PreviewTextInput, so they must mark
            // the edit as user-made here. Separator keys are included for the same reason.
            _manualChange = _manualChange || e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Decimal ||
                            e.Key == Key.OemComma || e.Key == Key.OemPeriod;

            // the Decimal key is not honored by OnPreviewTextInput, so handle it here
            if (e.Key == Key.Decimal)
            {
                // The numpad decimal key is swallowed and replaced by the culture's separator, so
                // in a culture whose separator is a comma it types a comma.
                e.Handled = true;
                SimulateDecimalPointKeyPress((TextBoxBase)sender);
            }
        }

        private static async void SimulateDecimalPointKeyPress(TextBoxBase textBox)
        {
            string decimalSeparator = System.Threading.Thread.CurrentThread.CurrentUICulture.NumberFormat.NumberDecimalSeparator;

            if (!string.IsNullOrEmpty(decimalSeparator))
            {
                // Starting a composition sends the separator through the normal text-input path,
                // so OnPreviewTextInput still validates it.
                TextCompositionManager.StartComposition(
                new TextComposition(InputManager.Current, textBox, decimalSeparator));
            }
            await Task.FromResult(true);
        }

        private void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus commits the text in both modes. In live mode it also rewrites the text
            // in its formatted form.
            ChangeValueFromTextInput(sender as TextBox);
        }

        private void ChangeValueFromTextInput(TextBox textBox)
        {
            if (textBox is null)
                return;

            // only change the value on keyboard events.
            if (_manualChange)
            {
                // The flag is cleared before parsing, so the OnValueChanged call below always
                // reformats the text from the final Value.
                _manualChange = false;
                // Valid text sets the clamped value. Text that passes the regex but parses to
                // null, such as a lone sign, keeps the current Value.
                if (ValidateText(textBox.Text, out var newValue))
                {
                    if (newValue is { } val)
                        this.SetValueTo(val);
                }
                else if (DefaultValue.HasValue)
                {
                    // Invalid text falls back to the default. With no default, blank text gives
                    // null when allowed, and any other invalid text keeps the current Value while
                    // its text is replaced below.
                    SetValueTo(DefaultValue.Value);
                }
                else if (AllowNullValue && string.IsNullOrWhiteSpace(textBox.Text))
                {
                    SetCurrentValue(ValueProperty, null);
                }
            }

            // check the text to see if it can be parsed at this instant. This can be
            // different from the updated "Text" property value if the "DefaultValue"
            // property had to be set.
            OnValueChanged(Value, Value);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // In deferred mode text changes are only validated, and Value waits for Enter or lost
            // focus.
            if (!ChangeValueOnTextChanged)
                return;
            string textBoxText = ((TextBox)sender).Text;

            // Empty text that is not the local NaN text means the box was cleared.
            if (string.IsNullOrEmpty(textBoxText) &&
                // make sure we check the declaration for it
                (ReadLocalValue(NaNValueTextProperty) is not string nanValueText
                 || false == textBoxText.Equals(nanValueText, StringComparison.CurrentCulture)))
            {
                if (DefaultValue.HasValue)
                {
                    SetValueTo(DefaultValue.Value);
                    // When the clearing came from code, the text is filled with the default right
                    // away. A user clearing the box keeps the empty text while typing.
                    if (false == _manualChange) // check to see if the text needs to be updated...
                        InternalSetText(DefaultValue.Value); // change the text to match the new value because it didn't come from the user
                }
                else
                {
                    // Coercion turns this null into the current Value when AllowNullValue is
                    // false, because no default exists on this path.
                    SetCurrentValue(ValueProperty, null);
                }
            }
            else if ((_manualChange || e.UndoAction == UndoAction.Undo || e.UndoAction == UndoAction.Redo) &&
                     ValidateText(textBoxText, out var value))
            {
                if (value is { } val)
                    SetValueTo(val);
            }
        }

        private void OnValueTextBoxPaste(object sender, DataObjectPastingEventArgs e)
        {
            var textbox = (TextBox)sender;
            var text = textbox.Text;

            // Only text can be pasted. Any other clipboard format cancels the paste.
            if (false == e.SourceDataObject.GetDataPresent(DataFormats.Text, true))
            {
                e.CancelCommand();
                return;
            }

            var clipboardText = e.SourceDataObject.GetData(DataFormats.Text) as string;
            // Builds the text as it would be after the paste, replacing the selection at
            // SelectionStart. For example, pasting "abc" into "12" is cancelled unless those
            // letters form a valid prefix and unit.
            var newText = text.Substring(0, textbox.SelectionStart) + clipboardText + text.Substring(textbox.SelectionStart + textbox.SelectionLength);

            if (false == ValidateText(newText, out _))
            {
                e.CancelCommand();
                return;
            }
            // The paste is accepted, so the following TextChanged parses the text as a user edit.
            this._manualChange = true;
        }

        /// <summary>
        /// Returns whether the text is acceptable and, through inputNumber, the parsed value, which
        /// may be null for incomplete input. Every part of the regex is optional, so partial
        /// entries such as "-" or "1e" pass and can be typed.
        /// </summary>
        internal bool ValidateText(string text, out double? inputNumber)
        {
            // make sure we check the declaration for it
            if (ReadLocalValue(NaNValueTextProperty) is string userNaNText && text.Equals(userNaNText, StringComparison.CurrentCulture))
            {
                inputNumber = double.NaN;
                return true;
            }

            // Blank text is reported as invalid, so callers can apply DefaultValue or null instead
            // of zero.
            if (string.IsNullOrWhiteSpace(text))
            {
                inputNumber = 0;
                return false;
            }

            var match = RegexHelper
                .GetValidationRegex(CurrentCultureInfo.NumberFormat, _unitConversionService, _unit.Text)
                .Match(text);

            if (!match.Success)
            {
                inputNumber = 0;
                return false;
            }

            try
            {
                var numberValue = match.Groups["number"].Value;
                var prefix = match.Groups["prefix"].Value;

                var hasSpecifiedUnit = match.Groups["unit"].Value != string.Empty;
                // Without the unit symbol and a prefix, and with an expected factor set, the prefix
                // becomes the first one the service lists for that factor; a typed prefix is kept.
                if (false == hasSpecifiedUnit && prefix == string.Empty && ExpectedUnitFactor != UnitFactor.One)
                    prefix = _unitConversionService.GetUnitPrefixes(ExpectedUnitFactor).First();

                // The number is scaled by the multiplier of its prefix. The result is in the
                // service's base unit, not in the displayed factor.
                inputNumber = FromMetricString(numberValue, prefix, CurrentCultureInfo, _unitConversionService);
                return true;
            }
            catch (System.FormatException)
            {
                // A match whose number part cannot be parsed, such as a lone prefix or "1e",
                // counts as valid but gives no value, so typing can go on without changing Value.
                inputNumber = null;
                return true;
            }
        }

        internal static double FromMetricString(string number, string prefix, CultureInfo culture,
                                                IUnitConversionService conversionService)
        {
            // NumberStyles.Any accepts the group separators, signs, exponent and surrounding
            // spaces that the regex lets through, read in the given culture.
            var numberValue = double.Parse(number, NumberStyles.Any, culture);
            var prefixMultiplier = conversionService.GetUnitMultiplier(conversionService.GetUnitFromPrefix(prefix));
            return numberValue * prefixMultiplier;
        }

        private static class ConversionServiceCache
        {
            /// <summary>
            /// Holds one service per (factor, unit type) pair for all instances, so the regex
            /// cache, which is keyed partly by the service, can reuse its entries.
            /// </summary>
            private static readonly ConcurrentDictionary<(UnitFactor, UnitType), IUnitConversionService> _serviceCache = new();

            public static IUnitConversionService GetService(UnitFactor baseUnit, UnitType unitType)
                => _serviceCache.GetOrAdd((baseUnit, unitType), key => new UnitConversionService(key.Item1, key.Item2));
        }

        internal static class RegexHelper
        {
            /// <summary>
            /// Keyed by number format, service and unit symbol, so each culture and unit
            /// combination compiles its regex only once.
            /// </summary>
            private static readonly ConcurrentDictionary<(NumberFormatInfo culture, IUnitConversionService conversionService, string unit), Regex> _validationRegexCache = new();

            public static Regex GetValidationRegex(NumberFormatInfo numberFormat, IUnitConversionService conversionService, string unit)
                => _validationRegexCache.GetOrAdd((numberFormat, conversionService, unit), x => CreateValidationRegex(x.culture, x.conversionService, x.unit));

            private static Regex CreateValidationRegex(NumberFormatInfo numberFormat, IUnitConversionService conversionService, string unit)
            {
                // Escape all format tokens that are meaningful in a regex
                var plus = Regex.Escape(numberFormat.PositiveSign);
                // The escaped culture symbols are placed in the pattern as literal text.
                var minus = Regex.Escape(numberFormat.NegativeSign);
                var numberDecimalSeparator = Regex.Escape(numberFormat.NumberDecimalSeparator);
                var numberGroupSeparator = Regex.Escape(numberFormat.NumberGroupSeparator);

                // Joins the prefixes of every supported factor into one set of characters for a
                // character class.
                var prefixes = string.Concat(conversionService.GetSupportedFactors().SelectMany(conversionService.GetUnitPrefixes));
                var prefixesRegex = Regex.Escape(prefixes);

                // The pattern is a verbatim string, not an interpolated one, so the brace tokens
                // stay literal until the Replace calls below. The lazy ?? on prefix tries no
                // prefix first. A letter that is both a prefix and the unit symbol is therefore
                // read as the unit: with unit "m", "5 m" is 5 of the unit. With unit "V", "5 mV"
                // matches number "5 ", prefix "m" and unit "V" if "m" is one of the service's
                // prefixes.
                var regexPattern = @"^\s*(?<number>[{plus}{minus}]?[\d{gsep}]*({sep}\d*)?\s*([eE][{plus}{minus}]?\d*)?)\s*(?<prefix>[{prefixes}])??\s*(?<unit>{unit})?\s*$";
                regexPattern = regexPattern
                    .Replace("{plus}", plus)
                    .Replace("{minus}", minus)
                    .Replace("{sep}", numberDecimalSeparator)
                    .Replace("{gsep}", numberGroupSeparator)
                    .Replace("{prefixes}", prefixesRegex)
                    .Replace("{unit}", Regex.Escape(unit));

                // Compiled matching costs more to build but runs on every keystroke, and the cache
                // builds each pattern once.
                return new Regex(regexPattern, RegexOptions.Compiled);
            }
        }
    }
    #endregion
}
