// Stand-in for Syncfusion's property grid (stubs/Syncfusion), written from the program's calls.
// The grid draws no rows. It holds the selected object, the hidden property names and the custom
// editors, and keeps Properties: one PropertyItem per browsable, not hidden property of the selected
// object, each announced through AutoGeneratingPropertyGridItem when it is built.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Syncfusion.Windows.PropertyGrid;

public class PropertyGrid : Control, IDisposable
{
    public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register(
        nameof(SelectedObject), typeof(object), typeof(PropertyGrid),
        new FrameworkPropertyMetadata(null, (d, _) => ((PropertyGrid)d).RefreshPropertygrid()));

    public static readonly DependencyProperty HidePropertiesCollectionProperty = DependencyProperty.Register(
        nameof(HidePropertiesCollection), typeof(ObservableCollection<string>), typeof(PropertyGrid),
        new FrameworkPropertyMetadata(null, (d, e) => ((PropertyGrid)d).OnHidePropertiesCollectionChanged(e)));

    public static readonly DependencyProperty CustomEditorCollectionProperty = DependencyProperty.Register(
        nameof(CustomEditorCollection), typeof(CustomEditorCollection), typeof(PropertyGrid),
        new FrameworkPropertyMetadata(null));

    private readonly ObservableCollection<PropertyItem> _properties = new();

    public PropertyGrid() => Properties = new ReadOnlyObservableCollection<PropertyItem>(_properties);

    /// <summary>Raised for each property item as it is built; the handler may change its category and lock it.</summary>
    public event EventHandler<AutoGeneratingPropertyGridItemEventArgs>? AutoGeneratingPropertyGridItem;

    public object? SelectedObject
    {
        get => GetValue(SelectedObjectProperty);
        set => SetValue(SelectedObjectProperty, value);
    }

    public ObservableCollection<string>? HidePropertiesCollection
    {
        get => (ObservableCollection<string>?)GetValue(HidePropertiesCollectionProperty);
        set => SetValue(HidePropertiesCollectionProperty, value);
    }

    public CustomEditorCollection? CustomEditorCollection
    {
        get => (CustomEditorCollection?)GetValue(CustomEditorCollectionProperty);
        set => SetValue(CustomEditorCollectionProperty, value);
    }

    /// <summary>The items built for the selected object, in the order of its property descriptors.</summary>
    public ReadOnlyObservableCollection<PropertyItem> Properties { get; }

    /// <summary>Builds the property items again from the selected object and the hidden names.</summary>
    public void RefreshPropertygrid()
    {
        ClearItems();

        if (SelectedObject is not { } selected)
            return;

        var hidden = HidePropertiesCollection;
        foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(selected))
        {
            if (!descriptor.IsBrowsable || (hidden?.Contains(descriptor.Name) ?? false))
                continue;

            var item = new PropertyItem(selected, descriptor);
            var args = new AutoGeneratingPropertyGridItemEventArgs(item, descriptor.Category, descriptor.IsReadOnly);
            AutoGeneratingPropertyGridItem?.Invoke(this, args);

            item.Category = args.Category;
            item.IsReadOnly = args.ReadOnly;
            _properties.Add(item);
        }
    }

    public void Dispose()
    {
        ClearItems();
        if (HidePropertiesCollection is { } hidden)
            hidden.CollectionChanged -= OnHiddenNamesChanged;
        GC.SuppressFinalize(this);
    }

    private void OnHidePropertiesCollectionChanged(DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is INotifyCollectionChanged oldNames)
            oldNames.CollectionChanged -= OnHiddenNamesChanged;
        if (e.NewValue is INotifyCollectionChanged newNames)
            newNames.CollectionChanged += OnHiddenNamesChanged;
        RefreshPropertygrid();
    }

    private void OnHiddenNamesChanged(object? sender, NotifyCollectionChangedEventArgs e) => RefreshPropertygrid();

    private void ClearItems()
    {
        foreach (var item in _properties)
            item.Release();
        _properties.Clear();
    }
}

/// <summary>One property of the selected object: its descriptor, texts, lock state and live value.</summary>
public class PropertyItem : INotifyPropertyChanged
{
    private readonly object _owner;
    private bool _isReadOnly;
    private string? _category;

    internal PropertyItem(object owner, PropertyDescriptor propertyDescriptor)
    {
        _owner = owner;
        PropertyDescriptor = propertyDescriptor;
        _isReadOnly = propertyDescriptor.IsReadOnly;
        _category = propertyDescriptor.Category;
        propertyDescriptor.AddValueChanged(owner, OnOwnerValueChanged);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public PropertyDescriptor PropertyDescriptor { get; }

    public string Name => PropertyDescriptor.Name;

    public string Description => PropertyDescriptor.Description;

    public string? Category
    {
        get => _category;
        set
        {
            if (_category == value) return;
            _category = value;
            OnPropertyChanged(nameof(Category));
        }
    }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set
        {
            if (_isReadOnly == value) return;
            _isReadOnly = value;
            OnPropertyChanged(nameof(IsReadOnly));
            OnPropertyChanged(nameof(CanWrite));
        }
    }

    /// <summary>True when the property has a setter and the item is not locked.</summary>
    public bool CanWrite => !PropertyDescriptor.IsReadOnly && !IsReadOnly;

    /// <summary>The property's current value on the selected object; setting it writes it there.</summary>
    public object? Value
    {
        get => PropertyDescriptor.GetValue(_owner);
        set
        {
            if (!CanWrite) return;
            PropertyDescriptor.SetValue(_owner, value);
        }
    }

    internal void Release() => PropertyDescriptor.RemoveValueChanged(_owner, OnOwnerValueChanged);

    private void OnOwnerValueChanged(object? sender, EventArgs e) => OnPropertyChanged(nameof(Value));

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>The row control of a property item; this grid builds none, as it draws no rows.</summary>
public class PropertyViewItem : Control
{
}

public class AutoGeneratingPropertyGridItemEventArgs : EventArgs
{
    internal AutoGeneratingPropertyGridItemEventArgs(object originalSource, string? category, bool readOnly)
    {
        OriginalSource = originalSource;
        Category = category;
        ReadOnly = readOnly;
    }

    /// <summary>The PropertyItem being built.</summary>
    public object OriginalSource { get; }

    public string? Category { get; set; }

    public bool ReadOnly { get; set; }
}

/// <summary>An editor that the grid can build for a property.</summary>
public interface ITypeEditor
{
    void Attach(PropertyViewItem property, PropertyItem info);

    object Create(PropertyInfo propertyInfo);

    object Create(PropertyDescriptor propertyDescriptor);

    void Detach(PropertyViewItem property);

    bool ShouldPropertyGridTryToHandleKeyDown(Key key);
}

/// <summary>An editor for enum properties: a combo box of the enum's values bound to the item's value.</summary>
public class EnumComboEditor : ITypeEditor
{
    private ComboBox? _comboBox;

    public virtual void Attach(PropertyViewItem property, PropertyItem info)
    {
        if (_comboBox is null) return;
        BindingOperations.SetBinding(_comboBox, Selector.SelectedItemProperty,
            new Binding(nameof(PropertyItem.Value)) { Source = info, Mode = BindingMode.TwoWay });
    }

    public virtual object Create(PropertyInfo propertyInfo) =>
        _comboBox = new ComboBox { ItemsSource = Enum.GetValues(propertyInfo.PropertyType) };

    public virtual object Create(PropertyDescriptor propertyDescriptor) =>
        _comboBox = new ComboBox { ItemsSource = Enum.GetValues(propertyDescriptor.PropertyType) };

    public virtual void Detach(PropertyViewItem property)
    {
        if (_comboBox is not null)
            BindingOperations.ClearBinding(_comboBox, Selector.SelectedItemProperty);
    }

    public virtual bool ShouldPropertyGridTryToHandleKeyDown(Key key) => true;
}

/// <summary>Ties an editor to a property type, or to the properties named in <see cref="Properties"/>.</summary>
public class CustomEditor
{
    public ITypeEditor? Editor { get; set; }

    public Type? PropertyType { get; set; }

    public bool HasPropertyType { get; set; }

    public ObservableCollection<string> Properties { get; set; } = new();
}

public class CustomEditorCollection : ObservableCollection<CustomEditor>
{
}
