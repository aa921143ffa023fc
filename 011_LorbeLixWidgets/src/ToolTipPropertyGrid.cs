/*
 * Subclasses the Syncfusion property grid so that each row shows the property's Description as a
 * tooltip on its name cell and shows no tooltip on its value cell. A tooltip pass runs on load,
 * when the selected object changes, when the hidden-properties collection is replaced or changes,
 * and on explicit refresh. Each pass is queued on the dispatcher so it walks the row visuals only
 * after they exist. Change notifications from the hidden-properties collection are subscribed to
 * only while the grid is loaded.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Syncfusion.Windows.PropertyGrid;

namespace LorbeLix.Widgets;

public class ToolTipPropertyGrid : PropertyGrid
{
    /// <summary>
    /// Template part names looked up inside each row; if a row lacks one of them, First throws.
    /// </summary>
    private const string _propertyValueContentPresenterName = "PART_Content1";
    private const string _propertyNameContentPresenterName = "PART_Content";
    private const string _propertyNameCellBorderName = "Border";

    static ToolTipPropertyGrid()
    {
        // These overrides apply to this type only and make every change of either property start a
        // tooltip pass.
        SelectedObjectProperty.OverrideMetadata(
            typeof(ToolTipPropertyGrid),
            new FrameworkPropertyMetadata(OnSelectedObjectChanged)
        );

        HidePropertiesCollectionProperty.OverrideMetadata(
            typeof(ToolTipPropertyGrid),
            new FrameworkPropertyMetadata(OnHidePropertiesCollectionChanged)
        );
    }

    public ToolTipPropertyGrid()
    {
        Loaded += OnLoaded!;
        Unloaded += OnUnloaded!;
    }

    /// <summary>
    /// Declared with new, so a call made through a PropertyGrid reference runs only the base
    /// refresh and skips the tooltip pass.
    /// </summary>
    public new void RefreshPropertygrid()
    {
        base.RefreshPropertygrid();
        AdjustTooltips();
    }

    private static void OnSelectedObjectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ToolTipPropertyGrid)d).AdjustTooltips();
    }

    private static void OnHidePropertiesCollectionChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e
    )
    {
        var pg = (ToolTipPropertyGrid)d;
        // Detach from the replaced collection first so it stops triggering passes.
        if (e.OldValue is INotifyCollectionChanged oldCollection)
            oldCollection.CollectionChanged -= pg.OnHideCollectionChanged;

        // While the grid is not loaded, OnLoaded adds this subscription instead.
        if (e.NewValue is INotifyCollectionChanged newCollection)
            if (pg.IsLoaded)
                newCollection.CollectionChanged += pg.OnHideCollectionChanged;

        pg.AdjustTooltips();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (HidePropertiesCollection is INotifyCollectionChanged hidePropertiesCollection)
            hidePropertiesCollection.CollectionChanged += OnHideCollectionChanged;

        AdjustTooltips();
    }

    /// <summary>
    /// Removing the handler here pairs with the subscription made in OnLoaded.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (HidePropertiesCollection is INotifyCollectionChanged hidePropertiesCollection)
            hidePropertiesCollection.CollectionChanged -= OnHideCollectionChanged;
    }

    private void OnHideCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => AdjustTooltips();

    /// <summary>
    /// Queued at Loaded priority so the row visuals are generated before the walk; repeated passes
    /// give the same result because each one resets both tooltips.
    /// </summary>
    private void AdjustTooltips()
    {
        // Adjust tooltips for each property item once the view is loaded
        _ = Dispatcher.BeginInvoke(() =>
        {
            foreach (var viewItem in this.Descendants<PropertyViewItem>())
            {
                DisablePropertyValueTooltip(viewItem);
                AdjustPropertyNameTooltip(viewItem);
            }
        }, DispatcherPriority.Loaded);
    }

    private static void DisablePropertyValueTooltip(PropertyViewItem viewItem)
    {
        var editItem = viewItem
            .Descendants<ContentPresenter>()
            .First(x => x.Name == _propertyValueContentPresenterName)
            .Descendants<Grid>()
            .First();
        ToolTipService.SetToolTip(editItem, null);
    }

    private static void AdjustPropertyNameTooltip(PropertyViewItem viewItem)
    {
        var nameItem = viewItem
            .Descendants<ContentPresenter>()
            .First(x => x.Name == _propertyNameContentPresenterName)
            .Descendants<Grid>()
            .First();
        ToolTipService.SetToolTip(nameItem, null);

        // A non-empty Description goes on the name cell's Border.
        var item = (PropertyItem)viewItem.DataContext;
        if (!string.IsNullOrEmpty(item.Description))
        {
            var namePanel = viewItem.Descendants<Border>().First(x => x.Name == _propertyNameCellBorderName);
            ToolTipService.SetToolTip(namePanel, item.Description);
        }
    }
}
