/*
 * Chooses the item template for channel entries: PhysicalChannel items get the physical-channel
 * template, and any other item, null included, gets the virtual fluorescence one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
 using LorbeLix.Measurements.Base;

 namespace LorbeLix.ChannelViews;

public class TemplateSelector : DataTemplateSelector
{
    public override DataTemplate SelectTemplate(object item,DependencyObject container)
    {
        var presenter = container;
        while (presenter != null && presenter is not (ComboBox or ComboBoxItem))
            presenter = VisualTreeHelper.GetParent(presenter);
        return item is not PhysicalChannel ? VirChItemsTemplate : PhyChItemTemplate;
    }
    /// <summary>
    /// FindResource throws when the key is absent, so these resources must be loaded in
    /// Application.Current before the selector is constructed.
    /// </summary>
    public DataTemplate PhyChItemTemplate { get; } = (DataTemplate)Application.Current.FindResource("PhysicalChannelComboBoxItemTemplate");
    public DataTemplate VirChItemsTemplate { get; } = (DataTemplate)Application.Current.FindResource("VirtualFluorescenceChannelComboBoxItemTemplate");
    public DataTemplate ProcessorItemsTemplate { get; } = (DataTemplate)Application.Current.FindResource("ProcessorComboBoxItemTemplate");
}
