/*
 * Picks the item template for channel and processor entries in a combo box by the item's runtime
 * type. All six templates are fetched from the application resources when the selector is
 * constructed. Application.Current must therefore exist and hold those keys, since FindResource
 * throws when a key is not found.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Channels;

namespace LorbeLix.Widgets;

public class ComboBoxTemplateSelector : DataTemplateSelector
{
    public DataTemplate NoChItemsTemplate { get; set; } = Application.Current.FindResource("NoChannelComboBoxItemTemplate") as DataTemplate;

    public DataTemplate PhyChItemTemplate { get; set; } = Application.Current.FindResource("PhysicalChannelComboBoxItemTemplate") as DataTemplate;

    public DataTemplate VirChItemsTemplate { get; set; } = Application.Current.FindResource("VirtualFluorescenceChannelComboBoxItemTemplate") as DataTemplate;

    public DataTemplate ProcessorItemsTemplate { get; set; } = Application.Current.FindResource("ProcessorComboBoxItemTemplate") as DataTemplate;

    public DataTemplate VirAntibunchingChItemsTemplate { get; set; } = Application.Current.FindResource("VirtualAntibunchingChannelComboBoxItemTemplate") as DataTemplate;

    public DataTemplate VirDlsChItemsTemplate { get; set; } = Application.Current.FindResource("VirtualDlsChannelComboBoxItemTemplate") as DataTemplate;

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        while (container != null && container is not ComboBox and not ComboBoxItem)
        {
            // ReSharper disable once ConditionalAccessQualifierIsNonNullableAccordingToAPIContract
            container = VisualTreeHelper.GetParent(container);
        }


        // Arms are tried in order, so a SimulationVirtualChannel gets a virtual template by its
        // SimulationChannelType before the PhysicalChannel and IProcessor checks. Null and every
        // other item fall back to NoChItemsTemplate.
        return item switch
        {
            SimulationVirtualChannel virtualChannel => virtualChannel.SimulationChannelType switch
            {
                SimulationChannelType.Antibunching => VirAntibunchingChItemsTemplate,
                SimulationChannelType.Dls => VirDlsChItemsTemplate,
                _ => VirChItemsTemplate,
            },
            PhysicalChannel => PhyChItemTemplate,
            IProcessor => ProcessorItemsTemplate,
            _ => NoChItemsTemplate,
        };
    }
}
