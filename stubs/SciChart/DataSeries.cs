/*
 * Stand-in for the charting library's data series (namespaces SciChart.Charting.Model.DataSeries and
 * SciChart.Charting.Model.DataSeries.Heatmap2DArrayDataSeries), written from the program's calls. A
 * series keeps the values it is given (constructor arrays are copied into its own lists, later points
 * are appended or inserted), hands them back unchanged through XValues/YValues, and computes its X and
 * Y ranges from the values it holds, skipping NaN. A heatmap series keeps its 2D array and derives the
 * cell positions from its start and step.
 */
using System.Collections;
using System.Collections.ObjectModel;
using SciChart.Data.Model;

namespace SciChart.Charting.Model.DataSeries
{
    /// <summary>Any series of chart data.</summary>
    public interface IDataSeries
    {
        string SeriesName { get; set; }

        /// <summary>Number of data points (for a heatmap, the number of cells).</summary>
        int Count { get; }

        IList XValues { get; }

        IList YValues { get; }

        /// <summary>Range of the X values, computed from the data; NaN bounds when there is none.</summary>
        IRange XRange { get; }

        /// <summary>Range of the Y values, computed from the data; NaN bounds when there is none.</summary>
        IRange YRange { get; }

        /// <summary>Raised after the data changed.</summary>
        event EventHandler? DataSeriesChanged;

        void Clear();
    }

    /// <summary>A series of X,Y points.</summary>
    public interface IXyDataSeries : IDataSeries
    {
    }

    /// <summary>A series of X,Y points with typed values.</summary>
    public interface IXyDataSeries<TX, TY> : IXyDataSeries where TX : IComparable where TY : IComparable
    {
        new IList<TX> XValues { get; }

        new IList<TY> YValues { get; }

        void Append(TX x, TY y);

        void Append(IEnumerable<TX> x, IEnumerable<TY> y);
    }

    /// <summary>Per-point metadata a palette provider may receive.</summary>
    public interface IPointMetadata
    {
        bool IsSelected { get; set; }
    }

    /// <summary>The points of one render pass, as doubles.</summary>
    public interface IPointSeries
    {
        int Count { get; }

        IList<double> XValues { get; }

        IList<double> YValues { get; }
    }

    /// <summary>What the caller declares about the distribution of the data it hands over.</summary>
    public struct DataDistributionArgs
    {
        public bool IsDataSortedAscending { get; set; }

        public bool IsDataEvenlySpaced { get; set; }

        public bool DoesDataContainNaN { get; set; }

        public bool DoesDataContainBoundaryValues { get; set; }
    }

    /// <summary>Range computation shared by the series.</summary>
    internal static class SeriesRanges
    {
        /// <summary>Min and max of the values, skipping NaN; NaN bounds for no values.</summary>
        public static IRange Of<T>(IEnumerable<T> values) where T : IComparable
        {
            var comparer = Comparer<T>.Default;
            var any = false;
            T min = default!;
            T max = default!;
            foreach (var value in values)
            {
                if (value is null || value is double d && double.IsNaN(d) || value is float f && float.IsNaN(f))
                {
                    continue;
                }

                if (!any)
                {
                    min = max = value;
                    any = true;
                    continue;
                }

                if (comparer.Compare(value, min) < 0)
                {
                    min = value;
                }

                if (comparer.Compare(value, max) > 0)
                {
                    max = value;
                }
            }

            return any ? RangeFactory.Create(min, max) ?? new DoubleRange(double.NaN, double.NaN) : new DoubleRange(double.NaN, double.NaN);
        }
    }

    /// <summary>X,Y points held in two lists of equal length.</summary>
    public class XyDataSeries<TX, TY> : IXyDataSeries<TX, TY> where TX : IComparable where TY : IComparable
    {
        private readonly List<TX> _x = [];
        private readonly List<TY> _y = [];
        private IRange? _xRange;
        private IRange? _yRange;

        public XyDataSeries()
        {
        }

        /// <summary>A series holding a copy of the given points.</summary>
        public XyDataSeries(IEnumerable<TX> xValues, IEnumerable<TY> yValues)
        {
            Append(xValues, yValues);
        }

        /// <summary>
        /// A series holding a copy of the given points; the flag and the distribution are what the
        /// caller declares about the data, kept as given.
        /// </summary>
        public XyDataSeries(IEnumerable<TX> xValues, IEnumerable<TY> yValues, bool acceptsUnsortedData, DataDistributionArgs? dataDistribution)
            : this(xValues, yValues)
        {
            AcceptsUnsortedData = acceptsUnsortedData;
            DataDistribution = dataDistribution;
        }

        public event EventHandler? DataSeriesChanged;

        public string SeriesName { get; set; } = string.Empty;

        public bool AcceptsUnsortedData { get; set; }

        public DataDistributionArgs? DataDistribution { get; set; }

        public int Count => _x.Count;

        public IList<TX> XValues => _x;

        public IList<TY> YValues => _y;

        IList IDataSeries.XValues => _x;

        IList IDataSeries.YValues => _y;

        public IRange XRange => _xRange ??= SeriesRanges.Of(_x);

        public IRange YRange => _yRange ??= SeriesRanges.Of(_y);

        public void Append(TX x, TY y)
        {
            _x.Add(x);
            _y.Add(y);
            OnChanged();
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y)
        {
            var xs = x.ToList();
            var ys = y.ToList();
            if (xs.Count != ys.Count)
            {
                throw new InvalidOperationException($"X and Y must have the same number of values ({xs.Count} and {ys.Count}).");
            }

            _x.AddRange(xs);
            _y.AddRange(ys);
            OnChanged();
        }

        public void Insert(int index, TX x, TY y)
        {
            _x.Insert(index, x);
            _y.Insert(index, y);
            OnChanged();
        }

        public void Update(int index, TY y)
        {
            _y[index] = y;
            OnChanged();
        }

        public void RemoveAt(int index)
        {
            _x.RemoveAt(index);
            _y.RemoveAt(index);
            OnChanged();
        }

        public void Clear()
        {
            _x.Clear();
            _y.Clear();
            OnChanged();
        }

        private void OnChanged()
        {
            _xRange = null;
            _yRange = null;
            DataSeriesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Y values at evenly spaced X: x = XStart + i * XStep.</summary>
    public class UniformXyDataSeries<TY> : IXyDataSeries where TY : IComparable
    {
        private readonly List<TY> _y = [];
        private IRange? _yRange;

        public UniformXyDataSeries() : this(0d, 1d)
        {
        }

        public UniformXyDataSeries(double xStart, double xStep)
        {
            XStart = xStart;
            XStep = xStep;
        }

        /// <summary>A series holding a copy of the given values, at x = 0, 1, 2, ...</summary>
        public UniformXyDataSeries(IEnumerable<TY> yValues) : this(0d, 1d)
        {
            Append(yValues);
        }

        public event EventHandler? DataSeriesChanged;

        public string SeriesName { get; set; } = string.Empty;

        public double XStart { get; }

        public double XStep { get; }

        public int Count => _y.Count;

        /// <summary>The X value of each point, computed from start and step.</summary>
        public IList<double> XValues => new ReadOnlyCollection<double>(Enumerable.Range(0, _y.Count).Select(i => XStart + i * XStep).ToList());

        public IList<TY> YValues => _y;

        IList IDataSeries.XValues => (IList)XValues;

        IList IDataSeries.YValues => _y;

        public IRange XRange => _y.Count == 0 ? SeriesRanges.Of(Array.Empty<double>()) : SeriesRanges.Of(new[] { XStart, XStart + (_y.Count - 1) * XStep });

        public IRange YRange => _yRange ??= SeriesRanges.Of(_y);

        public void Append(TY y)
        {
            _y.Add(y);
            OnChanged();
        }

        public void Append(IEnumerable<TY> y)
        {
            _y.AddRange(y);
            OnChanged();
        }

        public void Clear()
        {
            _y.Clear();
            OnChanged();
        }

        private void OnChanged()
        {
            _yRange = null;
            DataSeriesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>A series of cells on a grid (a heatmap).</summary>
    public interface IHeatmapDataSeries : IDataSeries
    {
    }
}

namespace SciChart.Charting.Model.DataSeries.Heatmap2DArrayDataSeries
{
    /// <summary>
    /// A heatmap on an evenly spaced grid. zValues[row, column] is the cell whose column starts at
    /// xStart + column * xStep and whose row starts at yStart + row * yStep.
    /// </summary>
    public class UniformHeatmapDataSeries<TX, TY, TZ> : IHeatmapDataSeries
        where TX : IComparable where TY : IComparable where TZ : IComparable
    {
        private readonly double _xStart;
        private readonly double _xStep;
        private readonly double _yStart;
        private readonly double _yStep;

        public UniformHeatmapDataSeries(TZ[,] zValues, TX xStart, TX xStep, TY yStart, TY yStep)
        {
            ZValues = zValues ?? throw new ArgumentNullException(nameof(zValues));
            _xStart = RangeFactory.ToDouble(xStart);
            _xStep = RangeFactory.ToDouble(xStep);
            _yStart = RangeFactory.ToDouble(yStart);
            _yStep = RangeFactory.ToDouble(yStep);
        }

        public event EventHandler? DataSeriesChanged;

        public string SeriesName { get; set; } = string.Empty;

        /// <summary>The array handed to the constructor, rows first.</summary>
        public TZ[,] ZValues { get; private set; }

        public int ArrayWidth => ZValues.GetLength(1);

        public int ArrayHeight => ZValues.GetLength(0);

        public int Count => ZValues.Length;

        /// <summary>The start of each column.</summary>
        public IList XValues => Enumerable.Range(0, ArrayWidth).Select(i => _xStart + i * _xStep).ToList();

        /// <summary>The start of each row.</summary>
        public IList YValues => Enumerable.Range(0, ArrayHeight).Select(i => _yStart + i * _yStep).ToList();

        /// <summary>From the start of the first column to the end of the last one.</summary>
        public IRange XRange => new DoubleRange(_xStart, _xStart + ArrayWidth * _xStep);

        /// <summary>From the start of the first row to the end of the last one.</summary>
        public IRange YRange => new DoubleRange(_yStart, _yStart + ArrayHeight * _yStep);

        /// <summary>Empties the grid; it keeps its start and step.</summary>
        public void Clear()
        {
            ZValues = new TZ[0, 0];
            DataSeriesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
