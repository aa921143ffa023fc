// Stand-in for OxyPlot.Wpf (stubs/OxyPlot.Wpf), written from the program's calls. The view holds the
// plot model and the controller given to it and draws nothing of its own.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf;

public class PlotView : Control
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null));

    public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register(
        nameof(Controller), typeof(IPlotController), typeof(PlotView), new PropertyMetadata(null));

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    public IPlotController? Controller
    {
        get => (IPlotController?)GetValue(ControllerProperty);
        set => SetValue(ControllerProperty, value);
    }
}
