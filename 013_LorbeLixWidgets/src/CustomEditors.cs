/*
 * Supplies custom editors for a Syncfusion PropertyGrid: one for numeric values with units, one
 * for choosing a channel, and one for enum values with optional excluded members. Each editor
 * builds its control in Create and keeps it in a field that Attach then binds to the PropertyItem,
 * so Create must run before Attach on the same instance. The channel editor keeps a live, sorted
 * copy of the ChannelPool's available channels, and that subscription lasts from Attach to Detach.
 * ShouldPropertyGridTryToHandleKeyDown decides for each key whether the grid or the editor control
 * handles it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DynamicData;
using DynamicData.Binding;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Channels;
using Syncfusion.Windows.PropertyGrid;
using Syncfusion.Windows.Tools.Controls;
using ReactiveUI;

namespace LorbeLix.Widgets;

/// <summary>
/// Shared base for the editors: Detach does nothing and every key stays with the editor control
/// unless a subclass overrides these.
/// </summary>
public abstract class TypeEditorBase : ITypeEditor
{
    public abstract void Attach(PropertyViewItem propertyViewItem, PropertyItem propertyItem);

    public abstract object Create(PropertyInfo propertyInfo);

    public virtual void Detach(PropertyViewItem propertyViewItem)
    {
        
    }

    public virtual object Create(PropertyDescriptor propertyDescriptor)
    {
        // Only the PropertyInfo overload of Create is supported; calling this one throws the
        // exception returned by Checker.NewWrongPlaceException.
        throw Checker.NewWrongPlaceException();
    }

    public virtual bool ShouldPropertyGridTryToHandleKeyDown(Key key)
    {
        return false;
    }

}

public class NumericUnitEditor : TypeEditorBase
{
    private UnitTextBox _integerTextBox = null!;

    public override void Attach(PropertyViewItem property, PropertyItem info)
    {
        var binding = new Binding("Value.Value")
        {
            Source = info,
            ValidatesOnExceptions = true,
            ValidatesOnDataErrors = true,
            Mode = BindingMode.TwoWay
        };

        // Minimum, maximum, unit and expected unit factor use OneTime, so they are read once when
        // Attach runs. Later changes to them on the property value do not reach the text box,
        // unlike the two-way Value.Value.
        var minBinding = new Binding("Value.MinValue")
        {
            Source = info,
            ValidatesOnExceptions = true,
            ValidatesOnDataErrors = true,
            Mode = BindingMode.OneTime
        };
        var maxBinding = new Binding("Value.MaxValue")
        {
            Source = info,
            ValidatesOnExceptions = true,
            ValidatesOnDataErrors = true,
            Mode = BindingMode.OneTime
        };
        var unitBinding = new Binding("Value.Unit")
        {
            Source = info,
            ValidatesOnExceptions = true,
            ValidatesOnDataErrors = true,
            Mode = BindingMode.OneTime
        };
        var expectedUnitFactorBinding = new Binding("Value.ExpectedUnitFactor")
        {
            Source = info,
            ValidatesOnExceptions = true,
            ValidatesOnDataErrors = true,
            Mode = BindingMode.OneTime
        };

        BindingOperations.SetBinding(_integerTextBox, UnitTextBox.ValueProperty, binding);
        BindingOperations.SetBinding(_integerTextBox, UnitTextBox.MinimumProperty, minBinding);
        BindingOperations.SetBinding(_integerTextBox, UnitTextBox.MaximumProperty, maxBinding);
        BindingOperations.SetBinding(_integerTextBox, UnitTextBox.UnitProperty, unitBinding);
        BindingOperations.SetBinding(_integerTextBox, UnitTextBox.ExpectedUnitFactorProperty, expectedUnitFactorBinding);

        _integerTextBox.BindIsReadOnly(info);

        AutomationProperties.SetAutomationId(_integerTextBox, "UnitTextBoxId");
    }

    public override object Create(PropertyInfo propertyInfo)
    {
        return _integerTextBox = new UnitTextBox
        {
            BorderThickness = new Thickness(0),
            Foreground = ThemeHelper.PrimaryForeground,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
        };
    }

    // https://help.syncfusion.com/wpf/propertygrid/key-actions-for-edit-mode
    // When a textbox with custom content is part of a propertygrid, some keys are consumed internally by the prop-grid.
    // In edit mode only the action Enter, Esc and Tab are handled internally. So the arrow keys, F2, Delete are no longer processed.
    // PropertyGrid already uses a textbox to input numbers, so the arrow keys work by default.
    // To handle the other keys we have to define which keys should be handled by the user control and
    // which should be processed by the propertygrid
    public override bool ShouldPropertyGridTryToHandleKeyDown(Key key)
    {
        // Up, Down and Tab are left to the property grid; every other key, such as F2 or Delete,
        // stays with the UnitTextBox.
        var result = key switch
        {
            Key.Up or Key.Down or Key.Tab => true,

            _ => false,
        };

        return result;
    }
}

public class ChannelEditor : TypeEditorBase
{
    /// <summary>
    /// The pool is resolved through the Splat locator when the editor is constructed, and the !
    /// assumes a ChannelPool has been registered.
    /// </summary>
    private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>()!;
    private ReadOnlyObservableCollection<IChannel> _channels = null!;
    public ComboBoxAdv _comboBox = null!;
    private CompositeDisposable _cleanup = null!;

    public ChannelEditor()
    {
    }

    public override void Attach(PropertyViewItem property, PropertyItem info)
    {
        // A fresh CompositeDisposable on each Attach holds that attach's subscription, so Detach
        // can dispose it and a later Attach starts over.
        _cleanup = new CompositeDisposable();

        // Mirrors AvailableChannels into _channels. The change set is sorted on the absolute
        // channel number and then on ChannelType, moved onto the main thread scheduler and bound.
        // The subscription is held in _cleanup, so Detach stops the updates.
        _channelPool.AvailableChannels
            .Connect()
            .Sort(SortExpressionComparer<IChannel>.Ascending(t => Math.Abs(t.ChannelNumber)), SortOptions.None, resetThreshold: 50)
            .Sort(SortExpressionComparer<IChannel>.Ascending(t => t.ChannelType), SortOptions.None, resetThreshold: 50)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _channels)
            .Subscribe()
            .DisposeWith(_cleanup);

        // Bind has already assigned _channels when the pipeline was built, so this ItemsSource
        // binding gets the live collection rather than null.
        var binding = new Binding
        {
            Mode = BindingMode.OneWay,
            ValidatesOnDataErrors = true,
            ValidatesOnExceptions = true,
            ValidatesOnNotifyDataErrors = true,
            BindsDirectlyToSource = true,
            Source = _channels
        };

        BindingOperations.SetBinding(_comboBox, ItemsControl.ItemsSourceProperty, binding);

        var binding2 = new Binding("Value")
        {
            Mode = BindingMode.TwoWay,
            ValidatesOnDataErrors = true
        };
        BindingOperations.SetBinding(_comboBox, Selector.SelectedItemProperty, binding2);
        // When info.CanWrite is false the ComboBox is disabled, so no channel can be chosen.
        _comboBox.IsEnabled = info.CanWrite;
        _comboBox.ItemTemplateSelector = new ComboBoxTemplateSelector();

        AutomationProperties.SetAutomationId(_comboBox, "ChannelEditorId");
    }

    public override void Detach(PropertyViewItem propertyViewItem)
    {
        _cleanup?.Dispose();
    }

    public override object Create(PropertyInfo propertyInfo)
    {
        return _comboBox = new ComboBoxAdv
        {
            Foreground = ThemeHelper.PrimaryForeground,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0)
        };
    }
}

public class EnumEditor(object[] excludedValues) : EnumComboEditor
{
    private ComboBox _comboBox = null!;
    /// <summary>
    /// A null list, as the parameterless constructor passes, becomes an empty array so Create can
    /// call Contains on it.
    /// </summary>
    private readonly object[] _excludedValues = excludedValues ?? [];

    public EnumEditor() : this(null)
    {
    }

    public override void Attach(PropertyViewItem property, PropertyItem info)
    {
        var binding = new Binding("Value")
        {
            Mode = BindingMode.TwoWay,
            Source = info,
            ValidatesOnExceptions = true,
            ValidatesOnDataErrors = true
        };

        BindingOperations.SetBinding(_comboBox, Selector.SelectedValueProperty, binding);

        AutomationProperties.SetAutomationId(_comboBox, "EnumEditorId");
    }

    public override object Create(PropertyInfo propertyInfo)
    {
        _comboBox = new ComboBox
        {
            Foreground = ThemeHelper.PrimaryForeground,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0)
        };

        if (!propertyInfo.PropertyType.IsEnum)
        {
            throw new ArgumentException("Property must be of an Enumeration type");
        }

        // Contains compares boxed values with Equals, so an excluded value matches only if it has
        // this enum type, not just the same number. Each kept value becomes a pair of its name and
        // its description. SelectedValuePath and DisplayMemberPath then make the name the selected
        // value and the description the shown text.
        var items = Enum.GetValues(propertyInfo.PropertyType).Cast<Enum>()
            .Where(e => !_excludedValues.Contains(e))
            .Select(e => new KeyValuePair<string, string>(e.ToString(), e.GetDescription()));

        _comboBox.ItemsSource = items;
        _comboBox.SelectedValuePath = "Key";
        _comboBox.DisplayMemberPath = "Value";
        // The first remaining value is preselected until Attach binds SelectedValue to the
        // property.
        _comboBox.SelectedIndex = 0;

        // Marking the preview wheel event handled keeps the ComboBox from acting on the mouse
        // wheel.
        _comboBox.PreviewMouseWheel += (_, e) => e.Handled = true;

        return _comboBox;
    }

    public override bool ShouldPropertyGridTryToHandleKeyDown(Key key)
    {
        // While the drop-down is open every key stays with the ComboBox, so the arrows move
        // through the list. When it is closed, Up, Down and Tab go to the property grid.
        bool ret = !_comboBox.IsDropDownOpen;
        if (ret)
            ret = key switch
            {
                Key.Up or Key.Down or Key.Tab => true,

                _ => false,
            };

        return ret;
    }
}
