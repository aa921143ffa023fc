// Stand-in for Syncfusion's data grid (stubs/Syncfusion), written from the program's calls.
// The grid draws no rows or cells. It holds its items, columns, grouping and options; key presses
// reach its selection controller.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syncfusion.UI.Xaml.Grid;

public enum GridSelectionMode
{
    None,
    Single,
    Multiple,
    Extended,
}

public enum GridSelectionUnit
{
    Row,
    Cell,
    Any,
}

public enum EditTrigger
{
    OnTap,
    OnDoubleTap,
}

public enum FilterBehavior
{
    StringTyped,
    StronglyTyped,
}

public delegate void GroupChangingEventHandler(object sender, GroupChangingEventArgs e);

public class GroupChangingEventArgs : CancelEventArgs
{
}

public class GroupColumnDescription
{
    public string ColumnName { get; set; } = string.Empty;
}

public class GroupColumnDescriptions : ObservableCollection<GroupColumnDescription>
{
}

/// <summary>Receives the grid's key presses; the stand-in grid has no rows to select, so it only marks nothing.</summary>
public class GridSelectionController
{
    public GridSelectionController(SfDataGrid dataGrid) => DataGrid = dataGrid;

    protected SfDataGrid DataGrid { get; }

    protected internal virtual void ProcessKeyDown(KeyEventArgs args)
    {
    }
}

public class SfDataGrid : Control
{
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(object), typeof(SfDataGrid), new PropertyMetadata(null));

    /// <summary>
    /// The descriptions are held but nothing is grouped, unlike Syncfusion's grid, which groups its
    /// view by each named column.
    /// </summary>
    public static readonly DependencyProperty GroupColumnDescriptionsProperty = DependencyProperty.Register(
        nameof(GroupColumnDescriptions), typeof(GroupColumnDescriptions), typeof(SfDataGrid), new PropertyMetadata(null));

    /// <summary>
    /// Stored only: no columns are ever generated from ItemsSource here, so Columns holds just what
    /// the program adds, whereas Syncfusion's grid builds a column for each item property while
    /// this is true.
    /// </summary>
    public static readonly DependencyProperty AutoGenerateColumnsProperty = DependencyProperty.Register(
        nameof(AutoGenerateColumns), typeof(bool), typeof(SfDataGrid), new PropertyMetadata(true));

    /// <summary>
    /// Stored only: no cell ever enters edit mode in this stub, whereas Syncfusion's grid starts
    /// editing on the tap or double tap chosen here.
    /// </summary>
    public static readonly DependencyProperty EditTriggerProperty = DependencyProperty.Register(
        nameof(EditTrigger), typeof(EditTrigger), typeof(SfDataGrid), new PropertyMetadata(EditTrigger.OnDoubleTap));

    public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register(
        nameof(SelectionMode), typeof(GridSelectionMode), typeof(SfDataGrid), new PropertyMetadata(GridSelectionMode.Single));

    public static readonly DependencyProperty SelectionUnitProperty = DependencyProperty.Register(
        nameof(SelectionUnit), typeof(GridSelectionUnit), typeof(SfDataGrid), new PropertyMetadata(GridSelectionUnit.Row));

    public static readonly DependencyProperty HeaderRowHorizontalAlignmentProperty = DependencyProperty.Register(
        nameof(HeaderRowHorizontalAlignment), typeof(HorizontalAlignment), typeof(SfDataGrid), new PropertyMetadata(HorizontalAlignment.Left));

    public SfDataGrid()
    {
        GroupColumnDescriptions = new GroupColumnDescriptions();
        SelectionController = new GridSelectionController(this);
    }

    /// <summary>Declared for subscribers; this grid shows no groups to expand or collapse, so neither is raised.</summary>
    public event GroupChangingEventHandler? GroupExpanding;

    public event GroupChangingEventHandler? GroupCollapsing;

    public object? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public ObservableCollection<GridColumn> Columns { get; } = new();

    public GroupColumnDescriptions GroupColumnDescriptions
    {
        get => (GroupColumnDescriptions)GetValue(GroupColumnDescriptionsProperty);
        set => SetValue(GroupColumnDescriptionsProperty, value);
    }

    public GridSelectionController SelectionController { get; set; }

    public bool AutoGenerateColumns
    {
        get => (bool)GetValue(AutoGenerateColumnsProperty);
        set => SetValue(AutoGenerateColumnsProperty, value);
    }

    public EditTrigger EditTrigger
    {
        get => (EditTrigger)GetValue(EditTriggerProperty);
        set => SetValue(EditTriggerProperty, value);
    }

    public GridSelectionMode SelectionMode
    {
        get => (GridSelectionMode)GetValue(SelectionModeProperty);
        set => SetValue(SelectionModeProperty, value);
    }

    public GridSelectionUnit SelectionUnit
    {
        get => (GridSelectionUnit)GetValue(SelectionUnitProperty);
        set => SetValue(SelectionUnitProperty, value);
    }

    public HorizontalAlignment HeaderRowHorizontalAlignment
    {
        get => (HorizontalAlignment)GetValue(HeaderRowHorizontalAlignmentProperty);
        set => SetValue(HeaderRowHorizontalAlignmentProperty, value);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!e.Handled)
            SelectionController?.ProcessKeyDown(e);
    }
}

/// <summary>A column of an <see cref="SfDataGrid"/>: which item property it shows and how.</summary>
public abstract class GridColumn : DependencyObject
{
    public static readonly DependencyProperty MappingNameProperty = DependencyProperty.Register(
        nameof(MappingName), typeof(string), typeof(GridColumn), new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register(
        nameof(HeaderText), typeof(string), typeof(GridColumn), new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderToolTipProperty = DependencyProperty.Register(
        nameof(HeaderToolTip), typeof(object), typeof(GridColumn), new PropertyMetadata(null));

    public static readonly DependencyProperty AllowEditingProperty = DependencyProperty.Register(
        nameof(AllowEditing), typeof(bool), typeof(GridColumn), new PropertyMetadata(false));

    public static readonly DependencyProperty AllowFilteringProperty = DependencyProperty.Register(
        nameof(AllowFiltering), typeof(bool), typeof(GridColumn), new PropertyMetadata(false));

    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly), typeof(bool), typeof(GridColumn), new PropertyMetadata(false));

    public static readonly DependencyProperty IsHiddenProperty = DependencyProperty.Register(
        nameof(IsHidden), typeof(bool), typeof(GridColumn), new PropertyMetadata(false));

    public string? MappingName
    {
        get => (string?)GetValue(MappingNameProperty);
        set => SetValue(MappingNameProperty, value);
    }

    public string? HeaderText
    {
        get => (string?)GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }

    public object? HeaderToolTip
    {
        get => GetValue(HeaderToolTipProperty);
        set => SetValue(HeaderToolTipProperty, value);
    }

    public bool AllowEditing
    {
        get => (bool)GetValue(AllowEditingProperty);
        set => SetValue(AllowEditingProperty, value);
    }

    public bool AllowFiltering
    {
        get => (bool)GetValue(AllowFilteringProperty);
        set => SetValue(AllowFilteringProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public bool IsHidden
    {
        get => (bool)GetValue(IsHiddenProperty);
        set => SetValue(IsHiddenProperty, value);
    }
}

public class GridTextColumn : GridColumn
{
    public static readonly DependencyProperty FilterBehaviorProperty = DependencyProperty.Register(
        nameof(FilterBehavior), typeof(FilterBehavior), typeof(GridTextColumn), new PropertyMetadata(FilterBehavior.StronglyTyped));

    public FilterBehavior FilterBehavior
    {
        get => (FilterBehavior)GetValue(FilterBehaviorProperty);
        set => SetValue(FilterBehaviorProperty, value);
    }
}

public class GridTemplateColumn : GridColumn
{
    /// <summary>
    /// The template is stored but never applied to any cell, whereas Syncfusion's column uses it to
    /// build each cell's content.
    /// </summary>
    public static readonly DependencyProperty CellTemplateProperty = DependencyProperty.Register(
        nameof(CellTemplate), typeof(DataTemplate), typeof(GridTemplateColumn), new PropertyMetadata(null));

    public DataTemplate? CellTemplate
    {
        get => (DataTemplate?)GetValue(CellTemplateProperty);
        set => SetValue(CellTemplateProperty, value);
    }
}

public class GridCheckBoxColumn : GridColumn
{
}
