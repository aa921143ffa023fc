/*
 * Draws a frequency stability measurement on two surfaces. The main chart shows one data set
 * against tau, with the Y title switched by the measurement's Domain. The monitor chart shows
 * frequency and phase error traces on Y axes 1 and 2; SetupCharts shows and colors those axes, and
 * every UpdateMonitorChart sets their titles and ranges. Each monitor update rebuilds both series
 * from the raw FrequencyStabilityData and creates the two line series when they are missing. While
 * the user has not zoomed, it keeps both axes symmetric around zero.
 */
using static LorbeLix.Foundation.Checker;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Data.Model;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;


namespace LorbeLix.Widgets.Charting
{
    /// <summary>
    /// A chart populator for the <see cref="FrequencyStabilityMeasurement"/>.
    /// </summary>
    internal class FrequencyStabilityChartPopulator : YyChartPopulator<FrequencyStabilityDomain>
    {
        #region Fields

        /// <summary>
        /// Typed copy of the measurement passed to the base, kept so the monitor code can read
        /// FrequencyTrace and NominalFrequency from its Configuration.
        /// </summary>
        private readonly FrequencyStabilityMeasurement _frequencyMeasurement; // 作用：保存频率稳定性测量对象

        #endregion

        #region Chart properties

        public override string MainXAxisTitle => "tau (s)"; // 作用：设置主图 X 轴标题

        protected override string MainYAxisPropertyName => nameof(FrequencyStabilityMeasurement.Domain); // 作用：绑定主图 Y 轴切换属性

        public override Dictionary<FrequencyStabilityDomain, string> MainYAxisTitles { get; } = new()
        {
            [FrequencyStabilityDomain.Allan] = "Allan domain",
            [FrequencyStabilityDomain.Time] = "Time domain (s)"
        }; // 作用：定义主图 Y 轴名称映射

        #endregion

        #region 颜色

        /// <summary>
        /// The same two colors tint the axis tick text in SetupCharts and the line strokes in
        /// UpdateMonitorChart, so each trace matches its own axis.
        /// </summary>
        private readonly Color _phaseErrorColor = ChartUtilities.GetColor(3); // 作用：设置相位误差颜色
        private readonly Color _freqErrorColor = ChartUtilities.GetColor(4); // 作用：设置频率误差颜色

        #endregion

        #region Construction

        public FrequencyStabilityChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart, FrequencyStabilityMeasurement measurement)
            : base(mainChart, monitorChart, measurement) // 作用：初始化图表填充器基础对象
        {
            _frequencyMeasurement = measurement; // 作用：缓存传入的频率稳定性测量实例
        }

        #endregion

        #region Methods

        /// <summary>
        /// Does not call base.SetupCharts. It needs the monitor chart to already hold at least
        /// three Y axes, because indices 1 and 2 are used directly.
        /// </summary>
        public override void SetupCharts()
        {
            SetupXAxis(_mainChart, MainXAxisTitle); // 作用：初始化主图 X 轴配置
            SetupYAxisTitles(_mainChart, _mainYAxis); // 作用：初始化主图 Y 轴名称

            ((IAxis)_monitorChart.GetValue(SwitchAxisTypeBehavior.DefaultYAxisProperty)).Visibility = Visibility.Collapsed; // 作用：隐藏监控图默认 Y 轴
            _monitorChart.YAxes[1].Visibility = Visibility.Visible; // 作用：显示频率误差坐标轴
            _monitorChart.YAxes[1].TickTextBrush = new SolidColorBrush(_freqErrorColor); // 作用：设置频率误差轴刻度颜色

            _monitorChart.YAxes[2].Visibility = Visibility.Visible; // 作用：显示相位误差坐标轴
            _monitorChart.YAxes[2].TickTextBrush = new SolidColorBrush(_phaseErrorColor); // 作用：设置相位误差轴刻度颜色
        }

        public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
        {
            Checker.ShouldBe(data.Count == 1); // 作用：校验主图数据数量
            _mainChart.Assign<FastLineRenderableSeries>(data[0].DataSeries); // 作用：将新数据绑定到主图渲染系列
        }

        public override void UpdateMonitorChart(object monitorData)
        {
            // While the surface is 75 units tall or less, nothing is rebuilt and the previous
            // series stay on screen.
            if (_monitorChart.ActualHeight <= 75)
            {
                return; // 作用：避免监控图区域过小导致轴高度异常
            }

            var results = GetFrequencyCounterDataSeries(monitorData); // 作用：从监控原始数据构建频率与相位误差数据系列
            var frequencyDataSeries = results.Item1; // 作用：取出频率误差序列
            var phaseDataSeries = results.Item2; // 作用：取出相位误差序列

            const int seriesCount = 2; // 作用：定义监控图期望的曲线数量

            // Covers the first update, when no series exist yet. Series 0 carries frequency on
            // axis id One, and series 1 carries phase on axis id Two.
            if (_monitorChart.RenderableSeries.Count != seriesCount)
            {
                var series = new[]
                {
                new FastLineRenderableSeries { YAxisId = "One", Stroke = _freqErrorColor },
                new FastLineRenderableSeries { YAxisId = "Two", Stroke = _phaseErrorColor }
            }; // 作用：创建监控图频率与相位两条默认曲线

                _monitorChart.RenderableSeries = new ObservableCollection<IRenderableSeries>(series); // 作用：初始化监控图曲线集合
            }

            // The suspension ends when the method returns, so all the data and axis changes below
            // are drawn in a single redraw.
            using var _ = _monitorChart.SuspendUpdates(); // 作用：暂停监控图渲染以批量更新数据与坐标轴

            // This must be read before the series is replaced. X is zoomed to extents on the first
            // data or when the point count changes, not on every refresh.
            bool xRangeChanged = _monitorChart.RenderableSeries[0].DataSeries == null ||
                 _monitorChart.RenderableSeries[0].DataSeries.XValues.Count != frequencyDataSeries.XValues.Count; // 作用：判断监控数据长度是否发生变化
            _monitorChart.RenderableSeries[0].DataSeries = frequencyDataSeries; // 作用：更新监控图频率误差曲线数据
            _monitorChart.RenderableSeries[1].DataSeries = phaseDataSeries; // 作用：更新监控图相位误差曲线数据

            if (xRangeChanged)
            {
                _monitorChart.ZoomExtentsX(); // 作用：数据长度变化时自动缩放 X 轴范围
            }

            _monitorChart.YAxes[1].AxisTitle = frequencyDataSeries.SeriesName; // 作用：更新频率误差轴标题
            _monitorChart.YAxes[1].AutoRange = AutoRange.Never; // 作用：关闭频率误差轴自动范围
            var frequencyRange = frequencyDataSeries.YRange;
            // The larger absolute bound gives a range symmetric around zero. For example, Y values
            // from -2 to 5 give a limit of 5 and a visible range of -5 to 5.
            var frequencyLim = Math.Max(Math.Abs((double)frequencyRange.Min), Math.Abs((double)frequencyRange.Max));

            _monitorChart.YAxes[2].AutoRange = AutoRange.Never; // 作用：关闭相位误差轴自动范围
            var phaseRange = phaseDataSeries.YRange;
            var phaseLim = Math.Max(Math.Abs((double)phaseRange.Min), Math.Abs((double)phaseRange.Max));


            // Ranges are overwritten only while the chart is at extents, so a manual zoom or pan
            // survives later updates.
            if (_monitorChart.ZoomState == ZoomStates.AtExtents)
            {
                _monitorChart.YAxes[1].VisibleRange = new DoubleRange(-frequencyLim, frequencyLim); // 作用：在未缩放状态强制设置频率轴对称显示范围
                _monitorChart.YAxes[2].VisibleRange = new DoubleRange(-phaseLim, phaseLim); // 作用：在未缩放状态强制设置相位轴对称显示范围
            }
        }

        /// <summary>
        /// Get frequency offset and phase noise data series for the monitor chart, creating them if they are null.
        /// </summary>
        private (XyDataSeries<double, double>, XyDataSeries<double, double>) GetFrequencyCounterDataSeries(
            object dataObject)
        {
            // For any other payload type, ShouldNotBeHere is called and the method then falls back
            // to two empty series.
            if (dataObject is not FrequencyStabilityData data)
            {
                ShouldNotBeHere(); // 作用：校验监控输入类型合法性
                return (new XyDataSeries<double, double>(), new XyDataSeries<double, double>()); // 作用：类型异常时返回空数据系列
            }

            var traceIndex = data.getTraceIndex(); // 作用：读取监控轨迹索引序列
            // With an empty index, two empty series are returned and the monitor chart shows no
            // points.
            if (traceIndex.Length == 0)
            {
                return (new XyDataSeries<double, double>(), new XyDataSeries<double, double>()); // 作用：无数据时返回空数据系列
            }

            double[] traceFreqOffsets;
            string freqOffsetsSeriesName;

            // In deviation mode the backend frequency trace is used unchanged. Otherwise absolute
            // frequencies from NominalFrequency are centered on their mean. For example, 10.0,
            // 10.2 and 9.8 give a mean of 10.0 and offsets of 0.0, 0.2 and -0.2, and the mean is
            // shown in the series name.
            if (_frequencyMeasurement.Configuration.FrequencyTrace == FrequencyTrace.FrequencyDeviation)
            {
                traceFreqOffsets = data.getTraceFrequency();
                freqOffsetsSeriesName = $"Freq. error (pp1)"; // 作用：选择误差模式对应的频率曲线标签
            }
            else
            {
                // Calculate absolute frequency and subtract average
                traceFreqOffsets = data.getTraceFrequencyAbsolute(_frequencyMeasurement.Configuration.NominalFrequency);
                double avgFrequency = 0;
                // LINQ Average throws on an empty sequence, so an empty trace keeps avgFrequency
                // at 0 and is left as is.
                if (traceFreqOffsets.Length > 0)
                {
                    avgFrequency = traceFreqOffsets.Average();
                    traceFreqOffsets = traceFreqOffsets.Select(x => x - avgFrequency).ToArray();
                }
                var avgFrequencyStr = avgFrequency.ToMetricString("F10");
                freqOffsetsSeriesName = $"Freq. offset {avgFrequencyStr} (Hz)"; // 作用：选择绝对模式对应的频率曲线标签
            }

            // Create XyDataSeries instances for frequency offsets and phase data
            var frequencyDataSeries = new XyDataSeries<double, double>(traceIndex, traceFreqOffsets) { SeriesName = freqOffsetsSeriesName }; // 作用：创建监控图频率误差数据系列
            // Both series use traceIndex as their X values, so the frequency and phase arrays are
            // paired with it by position.
            var phaseDataSeries =
                new XyDataSeries<double, double>(traceIndex, data.getTracePhase()) { SeriesName = "Phase error" }; // 作用：创建监控图相位误差数据系列

            return (frequencyDataSeries, phaseDataSeries); // 作用：返回构建后的频率与相位数据系列
        }

        #endregion
    }
}
