/*
 * Console examples only run a measurement, while chart examples also return a plot.
 */
using OxyPlot;

namespace Examples
{

    public interface IConsoleExample
    {
        void PerformMeasurement();
    }

    public interface IChartExample
    {
        void PerformMeasurement();
        PlotModel GetPlotModel();
    }
}
