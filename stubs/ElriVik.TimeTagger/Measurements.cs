// Stand-in for the instrument's device library ElriVik.TimeTagger, written from the program's calls
// (no vendor code). Measurements: each one sees the tagger's stream (see Core.cs) from its start and
// computes its data with the plainest rule, as written at each class. Times are ps, rates 1/s.
using System.Numerics;

namespace ElriVik.TimeTagger;

internal static class Check
{
    internal static void Positive(long value, string name)
    {
        if (value <= 0) throw new ArgumentOutOfRangeException(name, value, $"{name} must be positive.");
    }

    internal static ChannelRows Rows(int[] channels) => new(channels);
}

/// <summary>Histogram of t(channel_1) - t(channel_2) over all pairs within +-n_bins*binwidth/2.</summary>
public class Correlation : IteratorBase
{
    private readonly int _ch1, _ch2;
    private readonly long _binwidth, _lo, _hi;
    private readonly int[] _hist;
    private readonly Queue<long> _recent1 = new(), _recent2 = new();
    private long _count1, _count2;

    public Correlation(TimeTaggerBase tagger, int channel_1, int channel_2, long binwidth, int n_bins) : base(tagger)
    {
        Check.Positive(binwidth, nameof(binwidth));
        Check.Positive(n_bins, nameof(n_bins));
        _ch1 = channel_1;
        _ch2 = channel_2 == TT.CHANNEL_UNUSED ? channel_1 : channel_2;
        _binwidth = binwidth;
        _lo = -(n_bins * binwidth) / 2;
        _hi = _lo + n_bins * binwidth;
        _hist = new int[n_bins];
        Attach(_ch1, _ch2);
    }

    private void Add(long tau)
    {
        if (tau >= _lo && tau < _hi) _hist[(tau - _lo) / _binwidth]++;
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        var range = Math.Max(-_lo, _hi);
        for (var i = lo; i < hi; i++)
        {
            var (t, ch) = tags[i];
            if (ch != _ch1 && ch != _ch2) continue;
            while (_recent1.Count > 0 && _recent1.Peek() < t - range) _recent1.Dequeue();
            while (_recent2.Count > 0 && _recent2.Peek() < t - range) _recent2.Dequeue();
            if (_ch1 == _ch2)
            {
                foreach (var p in _recent1) { Add(t - p); Add(p - t); }
                _recent1.Enqueue(t);
                _count1++;
                _count2++;
            }
            else if (ch == _ch1)
            {
                foreach (var p in _recent2) Add(t - p);
                _recent1.Enqueue(t);
                _count1++;
            }
            else
            {
                foreach (var p in _recent1) Add(p - t);
                _recent2.Enqueue(t);
                _count2++;
            }
        }
    }

    private protected override void ClearData()
    {
        Array.Clear(_hist);
        _recent1.Clear();
        _recent2.Clear();
        _count1 = _count2 = 0;
    }

    public int[] getData() => Read(() => (int[])_hist.Clone());

    /// <summary>Counts divided by those expected for uncorrelated signals of the measured rates.</summary>
    public double[] getDataNormalized() => Read(() =>
    {
        var duration = CaptureLocked() * 1e-12;
        var expected = duration > 0 ? _count1 * (double)_count2 * (_binwidth * 1e-12) / duration : 0;
        return _hist.Select(h => expected > 0 ? h / expected : 0.0).ToArray();
    });

    /// <summary>Centre of each bin (ps).</summary>
    public long[] getIndex() => Enumerable.Range(0, _hist.Length).Select(i => _lo + i * _binwidth + _binwidth / 2).ToArray();
}

/// <summary>Counts per channel in consecutive bins of binwidth since the start; keeps the last n_values completed bins.</summary>
public class Counter : IteratorBase
{
    private readonly ChannelRows _rows;
    private readonly int _channelCount, _n;
    private readonly long _binwidth;
    private readonly int[,] _ring;
    private long _origin, _current;

    public Counter(TimeTaggerBase tagger, int[] channels, long binwidth, long n_values) : base(tagger)
    {
        Check.Positive(binwidth, nameof(binwidth));
        Check.Positive(n_values, nameof(n_values));
        if (n_values >= int.MaxValue) throw new ArgumentOutOfRangeException(nameof(n_values), n_values, "Too many values.");
        _rows = Check.Rows(channels);
        _channelCount = channels.Length;
        _binwidth = binwidth;
        _n = (int)n_values;
        _ring = new int[_channelCount, _n + 1];
        Attach(channels);
    }

    private protected override void OnStart(long at)
    {
        _origin = at;
        _current = 0;
        Array.Clear(_ring);
    }

    private void AdvanceTo(long bin)
    {
        if (bin - _current > _n + 1)
        {
            Array.Clear(_ring);
            _current = bin;
            return;
        }
        while (_current < bin)
        {
            _current++;
            var slot = (int)(_current % (_n + 1));
            for (var r = 0; r < _channelCount; r++) _ring[r, slot] = 0;
        }
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            if (_rows.Find(tags[i].Ch) is not { } rows) continue;
            var bin = (tags[i].T - _origin) / _binwidth;
            AdvanceTo(bin);
            var slot = (int)(bin % (_n + 1));
            foreach (var r in rows) _ring[r, slot]++;
        }
        AdvanceTo((to - _origin) / _binwidth);
    }

    private protected override void ClearData() => Array.Clear(_ring);

    private int[,] DataLocked()
    {
        var data = new int[_channelCount, _n];
        for (var i = 0; i < _n; i++)
        {
            var bin = _current - _n + i;
            if (bin < 0) continue;
            var slot = (int)(bin % (_n + 1));
            for (var r = 0; r < _channelCount; r++) data[r, i] = _ring[r, slot];
        }
        return data;
    }

    public int[,] getData() => Read(DataLocked);

    public long[] getIndex() => Enumerable.Range(0, _n).Select(i => i * _binwidth).ToArray();

    public CounterData getDataObject() => Read(() =>
        new CounterData(getIndex(), Enumerable.Range(0, _n).Select(i => _origin + (_current - _n + i) * _binwidth).ToArray(),
            DataLocked(), _binwidth));
}

/// <summary>Counts per channel divided by the capture duration.</summary>
public class Countrate : IteratorBase
{
    private readonly ChannelRows _rows;
    private readonly long[] _counts;

    public Countrate(TimeTaggerBase tagger, int[] channels) : base(tagger)
    {
        _rows = Check.Rows(channels);
        _counts = new long[channels.Length];
        Attach(channels);
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
            if (_rows.Find(tags[i].Ch) is { } rows)
                foreach (var r in rows) _counts[r]++;
    }

    private protected override void ClearData() => Array.Clear(_counts);

    public double[] getData() => Read(() =>
    {
        var duration = CaptureLocked() * 1e-12;
        return _counts.Select(c => duration > 0 ? c / duration : 0.0).ToArray();
    });
}

/// <summary>Clicks counted from each begin marker to the end marker (or to the next begin marker when
/// end_channel is unused); the first n_values intervals are kept, indexed by the begin marker's time.</summary>
public class CountBetweenMarkers : IteratorBase
{
    private readonly int _click, _begin, _end, _n;
    private readonly List<long> _index = [];
    private readonly List<int> _data = [];
    private bool _open;
    private long _openStart;
    private int _openCount;

    public CountBetweenMarkers(TimeTaggerBase tagger, int click_channel, int begin_channel, int end_channel, int n_values) : base(tagger)
    {
        Check.Positive(n_values, nameof(n_values));
        _click = click_channel;
        _begin = begin_channel;
        _end = end_channel;
        _n = n_values;
        Attach(click_channel, begin_channel, end_channel);
    }

    private void Close()
    {
        if (_open && _data.Count < _n)
        {
            _index.Add(_openStart);
            _data.Add(_openCount);
        }
        _open = false;
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            var (t, ch) = tags[i];
            if (ch == _click && _open) _openCount++;
            if (ch == _end && _end != TT.CHANNEL_UNUSED) Close();
            if (ch == _begin)
            {
                if (_end == TT.CHANNEL_UNUSED) Close();
                _open = true;
                _openStart = t;
                _openCount = 0;
            }
        }
    }

    private protected override void ClearData()
    {
        _index.Clear();
        _data.Clear();
        _open = false;
    }

    public long[] getIndex() => Read(() => _index.ToArray());
    public int[] getData() => Read(() => _data.ToArray());
}

/// <summary>Histogram of the time from the most recent start tag to each click.</summary>
public class Histogram : IteratorBase
{
    private readonly int _click, _start;
    private readonly long _binwidth;
    private readonly int[] _hist;
    private long _lastStart = long.MinValue;

    public Histogram(TimeTaggerBase tagger, int click_channel, int start_channel, long binwidth, int n_bins) : base(tagger)
    {
        Check.Positive(binwidth, nameof(binwidth));
        Check.Positive(n_bins, nameof(n_bins));
        _click = click_channel;
        _start = start_channel;
        _binwidth = binwidth;
        _hist = new int[n_bins];
        Attach(click_channel, start_channel);
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            var (t, ch) = tags[i];
            if (ch == _click && _lastStart != long.MinValue)
            {
                var bin = (t - _lastStart) / _binwidth;
                if (bin < _hist.Length) _hist[bin]++;
            }
            if (ch == _start) _lastStart = t;
        }
    }

    private protected override void ClearData()
    {
        Array.Clear(_hist);
        _lastStart = long.MinValue;
    }

    public int[] getData() => Read(() => (int[])_hist.Clone());
    public long[] getIndex() => Enumerable.Range(0, _hist.Length).Select(i => i * _binwidth).ToArray();
}

/// <summary>2D histogram: for each start, every stop_1 within n_bins_1*binwidth_1 paired with every stop_2 within n_bins_2*binwidth_2.</summary>
public class Histogram2D : IteratorBase
{
    private readonly int _start, _stop1, _stop2;
    private readonly long _bw1, _bw2, _range1, _range2;
    private readonly int[,] _hist;
    private readonly Queue<(long T, List<int> S1, List<int> S2)> _open = new();
    private long _starts, _clicks1, _clicks2;

    public Histogram2D(TimeTaggerBase tagger, int start_channel, int stop_channel_1, int stop_channel_2,
        long binwidth_1, long binwidth_2, int n_bins_1, int n_bins_2) : base(tagger)
    {
        Check.Positive(binwidth_1, nameof(binwidth_1));
        Check.Positive(binwidth_2, nameof(binwidth_2));
        Check.Positive(n_bins_1, nameof(n_bins_1));
        Check.Positive(n_bins_2, nameof(n_bins_2));
        (_start, _stop1, _stop2) = (start_channel, stop_channel_1, stop_channel_2);
        (_bw1, _bw2) = (binwidth_1, binwidth_2);
        (_range1, _range2) = (binwidth_1 * n_bins_1, binwidth_2 * n_bins_2);
        _hist = new int[n_bins_1, n_bins_2];
        Attach(start_channel, stop_channel_1, stop_channel_2);
    }

    private void CloseBefore(long t)
    {
        var span = Math.Max(_range1, _range2);
        while (_open.Count > 0 && _open.Peek().T + span <= t)
        {
            var (_, s1, s2) = _open.Dequeue();
            foreach (var a in s1)
                foreach (var b in s2)
                    _hist[a, b]++;
        }
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            var (t, ch) = tags[i];
            CloseBefore(t);
            if (ch == _stop1)
            {
                _clicks1++;
                foreach (var o in _open)
                    if (t - o.T < _range1) o.S1.Add((int)((t - o.T) / _bw1));
            }
            if (ch == _stop2)
            {
                _clicks2++;
                foreach (var o in _open)
                    if (t - o.T < _range2) o.S2.Add((int)((t - o.T) / _bw2));
            }
            if (ch == _start)
            {
                _starts++;
                _open.Enqueue((t, [], []));
            }
        }
        CloseBefore(to);
    }

    private protected override void ClearData()
    {
        Array.Clear(_hist);
        _open.Clear();
        _starts = _clicks1 = _clicks2 = 0;
    }

    public int[,] getData() => Read(() => (int[,])_hist.Clone());
    public long[] getIndex_1() => Enumerable.Range(0, _hist.GetLength(0)).Select(i => i * _bw1).ToArray();
    public long[] getIndex_2() => Enumerable.Range(0, _hist.GetLength(1)).Select(i => i * _bw2).ToArray();

    /// <summary>Normalized data: counts divided by those expected for uncorrelated signals of the measured rates.</summary>
    public Histogram2DData getDataObject() => Read(() =>
    {
        var duration = CaptureLocked() * 1e-12;
        var expected = duration > 0 ? _starts * (_clicks1 / duration) * (_bw1 * 1e-12) * (_clicks2 / duration) * (_bw2 * 1e-12) : 0;
        var normalized = new double[_hist.GetLength(0), _hist.GetLength(1)];
        for (var a = 0; a < normalized.GetLength(0); a++)
            for (var b = 0; b < normalized.GetLength(1); b++)
                normalized[a, b] = expected > 0 ? _hist[a, b] / expected : 0;
        return new Histogram2DData(getIndex_1(), getIndex_2(), (int[,])_hist.Clone(), normalized);
    });
}

/// <summary>Histogram of the time from the most recent start to each click, in n_bins bins whose
/// edges are evenly spaced in log10 between 10^exp_start s and 10^exp_stop s.</summary>
public class HistogramLogBins : IteratorBase
{
    private readonly int _click, _start;
    private readonly long[] _edges;
    private readonly ulong[] _counts;
    private long _lastStart = long.MinValue, _starts, _clicks;

    public HistogramLogBins(TimeTaggerBase tagger, int click_channel, int start_channel, double exp_start, double exp_stop, int n_bins) : base(tagger)
    {
        Check.Positive(n_bins, nameof(n_bins));
        if (!(exp_stop > exp_start)) throw new ArgumentException("exp_stop must be larger than exp_start.");
        _click = click_channel;
        _start = start_channel;
        _edges = Enumerable.Range(0, n_bins + 1)
            .Select(k => Sim.Ps(Math.Pow(10, exp_start + k * (exp_stop - exp_start) / n_bins))).ToArray();
        _counts = new ulong[n_bins];
        Attach(click_channel, start_channel);
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            var (t, ch) = tags[i];
            if (ch == _click)
            {
                _clicks++;
                if (_lastStart != long.MinValue)
                {
                    var tau = t - _lastStart;
                    var k = Array.BinarySearch(_edges, tau);
                    if (k < 0) k = ~k - 1;
                    if (k >= 0 && k < _counts.Length) _counts[k]++;
                }
            }
            if (ch == _start)
            {
                _starts++;
                _lastStart = t;
            }
        }
    }

    private protected override void ClearData()
    {
        Array.Clear(_counts);
        _lastStart = long.MinValue;
        _starts = _clicks = 0;
    }

    /// <summary>Bin edges (ps), n_bins + 1 values.</summary>
    public long[] getBinEdges() => (long[])_edges.Clone();

    public HistogramLogBinsData getDataObject() => Read(() =>
    {
        var duration = CaptureLocked();
        var normalization = Enumerable.Range(0, _counts.Length)
            .Select(k => duration > 0 ? _starts * (double)_clicks * (_edges[k + 1] - _edges[k]) / duration : 0).ToArray();
        var g2 = _counts.Select((c, k) => normalization[k] > 0 ? c / normalization[k] : 0).ToArray();
        return new HistogramLogBinsData((ulong[])_counts.Clone(), g2, normalization);
    });
}

/// <summary>Histogram of the time from each start to the first click after it (a start is used once);
/// getData gives the filled bins as rows [bin time (ps), count].</summary>
public class StartStop : IteratorBase
{
    private readonly int _click, _start;
    private readonly long _binwidth;
    private readonly SortedDictionary<long, long> _bins = [];
    private long _pendingStart = long.MinValue;

    public StartStop(TimeTaggerBase tagger, int click_channel, int start_channel, long binwidth) : base(tagger)
    {
        Check.Positive(binwidth, nameof(binwidth));
        _click = click_channel;
        _start = start_channel;
        _binwidth = binwidth;
        Attach(click_channel, start_channel);
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            var (t, ch) = tags[i];
            if (ch == _click && _pendingStart != long.MinValue)
            {
                var bin = (t - _pendingStart) / _binwidth;
                _bins[bin] = _bins.GetValueOrDefault(bin) + 1;
                _pendingStart = long.MinValue;
            }
            if (ch == _start) _pendingStart = t;
        }
    }

    private protected override void ClearData()
    {
        _bins.Clear();
        _pendingStart = long.MinValue;
    }

    public long[,] getData() => Read(() =>
    {
        var result = new long[_bins.Count, 2];
        var row = 0;
        foreach (var (bin, count) in _bins)
        {
            result[row, 0] = bin * _binwidth;
            result[row, 1] = count;
            row++;
        }
        return result;
    });
}

/// <summary>Histograms of the time from the most recent start (or next, when start is unused) to each
/// click; each next tag moves to the following histogram, a sync tag back to the first; without a
/// sync channel the histograms are used round robin.</summary>
public class TimeDifferences : IteratorBase
{
    private readonly int _click, _start, _next, _sync;
    private readonly long _binwidth;
    private readonly int[,] _data;
    private long _lastStart = long.MinValue;
    private int _histogram;

    public TimeDifferences(TimeTaggerBase tagger, int click_channel, int start_channel, int next_channel, int sync_channel,
        long binwidth, int n_bins, int n_histograms) : base(tagger)
    {
        Check.Positive(binwidth, nameof(binwidth));
        Check.Positive(n_bins, nameof(n_bins));
        Check.Positive(n_histograms, nameof(n_histograms));
        _click = click_channel;
        _start = start_channel != TT.CHANNEL_UNUSED ? start_channel : next_channel;
        _next = next_channel;
        _sync = sync_channel;
        _binwidth = binwidth;
        _data = new int[n_histograms, n_bins];
        Attach(click_channel, start_channel, next_channel, sync_channel);
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        var histograms = _data.GetLength(0);
        var bins = _data.GetLength(1);
        for (var i = lo; i < hi; i++)
        {
            var (t, ch) = tags[i];
            if (ch == _click && _lastStart != long.MinValue && _histogram < histograms)
            {
                var bin = (t - _lastStart) / _binwidth;
                if (bin < bins) _data[_histogram, bin]++;
            }
            if (ch == _sync && _sync != TT.CHANNEL_UNUSED) _histogram = 0;
            else if (ch == _next && _next != TT.CHANNEL_UNUSED)
            {
                _histogram++;
                if (_sync == TT.CHANNEL_UNUSED && _histogram >= histograms) _histogram = 0;
            }
            if (ch == _start && _start != TT.CHANNEL_UNUSED) _lastStart = t;
        }
    }

    private protected override void ClearData()
    {
        Array.Clear(_data);
        _lastStart = long.MinValue;
        _histogram = 0;
    }

    public int[,] getData() => Read(() => (int[,])_data.Clone());
    public long[] getIndex() => Enumerable.Range(0, _data.GetLength(1)).Select(i => i * _binwidth).ToArray();
}

/// <summary>Each trigger (while no trace is being recorded) records, for every event channel, the
/// level changes within window_size after the trigger (rising edge: High, falling edge: Low), at most
/// n_max_events per channel; the first event is the level at the trigger. Traces fill n_traces slots
/// in turn; getData returns slot-major arrays (slot * channels + channel).</summary>
public class Scope : IteratorBase
{
    private readonly int[] _channels;
    private readonly int _trigger, _traces;
    private readonly long _window, _maxEvents;
    private readonly State[] _level;
    private readonly Event[][] _done;
    private List<Event>[]? _recording;
    private long _triggerTime;
    private int _slot;

    public Scope(TimeTaggerBase tagger, int[] event_channels, int trigger_channel, long window_size, int n_traces, long n_max_events) : base(tagger)
    {
        ArgumentNullException.ThrowIfNull(event_channels);
        Check.Positive(window_size, nameof(window_size));
        Check.Positive(n_traces, nameof(n_traces));
        Check.Positive(n_max_events, nameof(n_max_events));
        _channels = event_channels;
        _trigger = trigger_channel;
        _window = window_size;
        _traces = n_traces;
        _maxEvents = n_max_events;
        _level = Enumerable.Repeat(State.Low, event_channels.Length).ToArray();
        _done = Enumerable.Range(0, n_traces * event_channels.Length).Select(_ => Array.Empty<Event>()).ToArray();
        var inputs = event_channels.Concat(event_channels.Where(c => E.IsKnown(-c)).Select(c => -c)).Append(trigger_channel).ToArray();
        Attach(inputs);
    }

    private void Finish(long t)
    {
        if (_recording == null || t < _triggerTime + _window) return;
        for (var j = 0; j < _channels.Length; j++) _done[_slot * _channels.Length + j] = _recording[j].ToArray();
        _recording = null;
        _slot = (_slot + 1) % _traces;
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            var (t, ch) = tags[i];
            Finish(t);
            for (var j = 0; j < _channels.Length; j++)
            {
                if (ch != _channels[j] && ch != -_channels[j]) continue;
                var state = (ch == _channels[j]) == (_channels[j] > 0) ? State.High : State.Low;
                _level[j] = state;
                if (_recording != null && _recording[j].Count < _maxEvents) _recording[j].Add(new Event(t - _triggerTime, state));
            }
            if (ch == _trigger && _recording == null)
            {
                _triggerTime = t;
                _recording = _level.Select(level => new List<Event> { new(0, level) }).ToArray();
            }
        }
        Finish(to);
    }

    private protected override void ClearData()
    {
        for (var k = 0; k < _done.Length; k++) _done[k] = [];
        _recording = null;
        _slot = 0;
    }

    public Event[][] getData() => Read(() => _done.Select(trace => trace.ToArray()).ToArray());
}

/// <summary>Every sampling_interval after the start, a least-squares line through (tag time, tag
/// number) of the tags within +-fitting_window/2 of the sampling point gives the cycles counted at
/// that point and the frequency (slope); the last n_values points are kept.</summary>
public class FrequencyCounter : IteratorBase
{
    private readonly ChannelRows _rows;
    private readonly int _channelCount, _n;
    private readonly long _interval, _window;
    private readonly List<long>[] _times;
    private readonly long[] _countBefore;
    private readonly double[] _lastCycles;
    private readonly Queue<(long Index, long Time, long[] Periods, double[] Cycles, double[] PerInterval, double[] Slope)> _samples = new();
    private long _origin, _nextIndex = 1;

    public FrequencyCounter(TimeTaggerBase tagger, int[] channels, long sampling_interval, long fitting_window, int n_values) : base(tagger)
    {
        Check.Positive(sampling_interval, nameof(sampling_interval));
        Check.Positive(fitting_window, nameof(fitting_window));
        Check.Positive(n_values, nameof(n_values));
        _rows = Check.Rows(channels);
        _channelCount = channels.Length;
        _interval = sampling_interval;
        _window = fitting_window;
        _n = n_values;
        _times = Enumerable.Range(0, _channelCount).Select(_ => new List<long>()).ToArray();
        _countBefore = new long[_channelCount];
        _lastCycles = new double[_channelCount];
        Attach(channels);
    }

    private protected override void OnStart(long at)
    {
        _origin = at;
        _nextIndex = 1;
        foreach (var l in _times) l.Clear();
        Array.Clear(_countBefore);
        Array.Clear(_lastCycles);
        _samples.Clear();
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
            if (_rows.Find(tags[i].Ch) is { } rows)
                foreach (var r in rows) _times[r].Add(tags[i].T);
        while (_origin + _nextIndex * _interval + _window / 2 <= to) Sample();
    }

    private void Sample()
    {
        var s = _origin + _nextIndex * _interval;
        var periods = new long[_channelCount];
        var cycles = new double[_channelCount];
        var perInterval = new double[_channelCount];
        var slope = new double[_channelCount];
        for (var r = 0; r < _channelCount; r++)
        {
            var times = _times[r];
            var first = LowerBound(times, s - _window / 2);
            var last = LowerBound(times, s + _window / 2 + 1);
            var atS = LowerBound(times, s);
            periods[r] = _countBefore[r] + atS;
            var n = last - first;
            if (n >= 2)
            {
                double sx = 0, sy = 0, sxx = 0, sxy = 0;
                for (var m = first; m < last; m++)
                {
                    double x = times[m] - s, y = _countBefore[r] + m;
                    sx += x; sy += y; sxx += x * x; sxy += x * y;
                }
                var denominator = n * sxx - sx * sx;
                var a = denominator != 0 ? (n * sxy - sx * sy) / denominator : 0;
                cycles[r] = (sy - a * sx) / n;
                slope[r] = a * 1e12;
            }
            else
            {
                cycles[r] = periods[r];
                slope[r] = double.NaN;
            }
            perInterval[r] = cycles[r] - _lastCycles[r];
            _lastCycles[r] = cycles[r];
            // Keep only the tags that the next sampling point can still use.
            var keepFrom = LowerBound(times, s + _interval - _window / 2);
            if (keepFrom > 0)
            {
                _countBefore[r] += keepFrom;
                times.RemoveRange(0, keepFrom);
            }
        }
        _samples.Enqueue((_nextIndex, s, periods, cycles, perInterval, slope));
        while (_samples.Count > _n) _samples.Dequeue();
        _nextIndex++;
    }

    private static int LowerBound(List<long> list, long value)
    {
        int lo = 0, hi = list.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;
            if (list[mid] < value) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    private protected override void ClearData() => OnStart(E.Processed);

    public FrequencyCounterData getDataObject() => Read(() =>
    {
        var samples = _samples.ToArray();
        var periods = new long[_channelCount, samples.Length];
        var cycles = new double[_channelCount, samples.Length];
        var perInterval = new double[_channelCount, samples.Length];
        var slope = new double[_channelCount, samples.Length];
        for (var c = 0; c < samples.Length; c++)
            for (var r = 0; r < _channelCount; r++)
            {
                periods[r, c] = samples[c].Periods[r];
                cycles[r, c] = samples[c].Cycles[r];
                perInterval[r, c] = samples[c].PerInterval[r];
                slope[r, c] = samples[c].Slope[r];
            }
        return new FrequencyCounterData(samples.Select(x => x.Index).ToArray(), samples.Select(x => x.Time).ToArray(),
            periods, cycles, perInterval, slope, _interval, _origin);
    });
}

/// <summary>Allan, Hadamard and modified Allan deviation of every average-th tag of a channel, for
/// tau = step * (mean spacing of those tags); plus a trace of the last trace_len of them.</summary>
public class FrequencyStability : IteratorBase
{
    private const int MaxTrace = 10_000_000;
    private readonly int _channel, _average;
    private readonly int[] _steps;
    private readonly int _traceLength;
    private readonly List<long> _x = [];
    private long _xOffset; // sample number of _x[0]
    private long _count, _tagCount, _first;
    private readonly double[] _sumA, _sumH, _sumM, _inner;
    private readonly long[] _nA, _nH, _nM;
    private readonly Queue<long> _trace = new();

    public FrequencyStability(TimeTaggerBase tagger, int channel, ulong[] steps, int average, ulong trace_len) : base(tagger)
    {
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Length == 0 || steps.Any(s => s == 0)) throw new ArgumentException("All steps must be positive.");
        if (steps.Any(s => s > int.MaxValue / 3)) throw new ArgumentException("m too big: a step is too large.");
        Check.Positive(average, nameof(average));
        _channel = channel;
        _steps = steps.Select(s => (int)s).ToArray();
        _average = average;
        _traceLength = (int)Math.Min(trace_len, (ulong)MaxTrace);
        _sumA = new double[_steps.Length]; _sumH = new double[_steps.Length]; _sumM = new double[_steps.Length];
        _inner = new double[_steps.Length];
        _nA = new long[_steps.Length]; _nH = new long[_steps.Length]; _nM = new long[_steps.Length];
        Attach(channel);
    }

    private long X(long n) => _x[(int)(n - _xOffset)];

    private void AddSample(long t)
    {
        var n = _count++;
        if (n == 0) _first = t;
        _x.Add(t);
        for (var k = 0; k < _steps.Length; k++)
        {
            long m = _steps[k];
            if (n < 2 * m) continue;
            var d = (t - 2 * X(n - m) + X(n - 2 * m)) * 1e-12;
            _sumA[k] += d * d;
            _nA[k]++;
            _inner[k] += d;
            if (n >= 3 * m)
            {
                _inner[k] -= (X(n - m) - 2 * X(n - 2 * m) + X(n - 3 * m)) * 1e-12;
                var h = (t - 3 * X(n - m) + 3 * X(n - 2 * m) - X(n - 3 * m)) * 1e-12;
                _sumH[k] += h * h;
                _nH[k]++;
            }
            if (n >= 3 * m - 1)
            {
                _sumM[k] += _inner[k] * _inner[k];
                _nM[k]++;
            }
        }
        var keep = 3L * _steps.Max() + 1;
        if (_x.Count > 2 * keep + 1024)
        {
            var drop = (int)(_x.Count - keep);
            _x.RemoveRange(0, drop);
            _xOffset += drop;
        }
        _trace.Enqueue(t);
        while (_trace.Count > _traceLength + 1) _trace.Dequeue();
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            if (tags[i].Ch != _channel) continue;
            if (_tagCount++ % _average == 0) AddSample(tags[i].T);
        }
    }

    private protected override void ClearData()
    {
        _x.Clear();
        _xOffset = _count = _tagCount = 0;
        Array.Clear(_sumA); Array.Clear(_sumH); Array.Clear(_sumM); Array.Clear(_inner);
        Array.Clear(_nA); Array.Clear(_nH); Array.Clear(_nM);
        _trace.Clear();
    }

    public FrequencyStabilityData getDataObject() => Read(() =>
    {
        var tau0 = _count >= 2 ? (_x[^1] - _first) * 1e-12 / (_count - 1) : double.NaN;
        var tau = _steps.Select(m => m * tau0).ToArray();
        var adev = _steps.Select((m, k) => _nA[k] > 0 ? Math.Sqrt(_sumA[k] / (2 * tau[k] * tau[k] * _nA[k])) : double.NaN).ToArray();
        var hdev = _steps.Select((m, k) => _nH[k] > 0 ? Math.Sqrt(_sumH[k] / (6 * tau[k] * tau[k] * _nH[k])) : double.NaN).ToArray();
        var mdev = _steps.Select((m, k) => _nM[k] > 0 ? Math.Sqrt(_sumM[k] / (2.0 * m * m * tau[k] * tau[k] * _nM[k])) : double.NaN).ToArray();
        var trace = _trace.ToArray();
        var points = Math.Max(0, trace.Length - 1);
        var traceIndex = new double[points];
        var frequency = new double[points];
        var phase = new double[points];
        var firstIndex = _count - trace.Length; // sample number of trace[0]
        for (var i = 0; i < points; i++)
        {
            var t = trace[i + 1];
            traceIndex[i] = (t - _first) * 1e-12;
            frequency[i] = (trace[i + 1] - trace[i]) * 1e-12 / tau0 - 1;
            phase[i] = (t - _first) * 1e-12 - (firstIndex + i + 1) * tau0;
        }
        return new FrequencyStabilityData(tau, adev, hdev, mdev, traceIndex, frequency, phase);
    });
}

/// <summary>Phase noise of a channel from the time error of its last 16384 tags against the mean
/// period (linear fit): periodogram at samples_per_octave offsets per octave, up to half the signal frequency.</summary>
public class PhaseNoise : IteratorBase
{
    private const int Samples = 16384;
    private readonly int _channel, _perOctave;
    private readonly Queue<long> _times = new();

    public PhaseNoise(TimeTaggerBase tagger, int channel, int samples_per_octave) : base(tagger)
    {
        if (samples_per_octave < 0) throw new ArgumentOutOfRangeException(nameof(samples_per_octave), samples_per_octave, "Must not be negative.");
        _channel = channel;
        _perOctave = Math.Max(1, samples_per_octave);
        Attach(channel);
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            if (tags[i].Ch != _channel) continue;
            _times.Enqueue(tags[i].T);
            if (_times.Count > Samples) _times.Dequeue();
        }
    }

    private protected override void ClearData() => _times.Clear();

    public PhaseNoiseData getDataObject()
    {
        var times = Read(() => _times.ToArray());
        var n = times.Length;
        if (n < 4) return new PhaseNoiseData([], []);
        // Linear fit t_i = a + b i; b is the mean period.
        double sx = 0, sy = 0, sxx = 0, sxy = 0;
        for (var i = 0; i < n; i++)
        {
            double y = times[i] - times[0];
            sx += i; sy += y; sxx += (double)i * i; sxy += i * y;
        }
        var b = (n * sxy - sx * sy) / (n * sxx - sx * sx);
        var a = (sy - b * sx) / n;
        if (!(b > 0)) return new PhaseNoiseData([], []);
        var phi = new double[n];
        for (var i = 0; i < n; i++) phi[i] = 2 * Math.PI * ((times[i] - times[0]) - (a + b * i)) / b;
        var dt = b * 1e-12;
        var fMin = 1.0 / (n * dt);
        var fMax = 1.0 / (2 * dt);
        var offsets = new List<double>();
        var noise = new List<double>();
        for (var k = 0; ; k++)
        {
            var f = fMin * Math.Pow(2, (double)k / _perOctave);
            if (f > fMax) break;
            var sum = Complex.Zero;
            var step = Complex.FromPolarCoordinates(1, -2 * Math.PI * f * dt);
            var rotor = Complex.One;
            for (var i = 0; i < n; i++)
            {
                sum += phi[i] * rotor;
                rotor *= step;
            }
            var psd = 2 * dt / n * (sum.Real * sum.Real + sum.Imaginary * sum.Imaginary);
            offsets.Add(f);
            noise.Add(10 * Math.Log10(Math.Max(psd / 2, 1e-300)));
        }
        return new PhaseNoiseData(offsets.ToArray(), noise.ToArray());
    }
}

/// <summary>Pulse-per-second monitor: a reference pulse counts if it comes at least 0.5 s after the
/// previous one; each signal channel's pulse nearest to it within +-0.5 s gives its offset.</summary>
public class PulsePerSecondMonitor : IteratorBase
{
    private const long Half = 500_000_000_000;
    private readonly int _reference;
    private readonly int[] _signals;
    private readonly long[] _lastSignal;
    private readonly List<(long Index, long Time, double ReferenceOffset, double[] Offsets)> _rows = [];
    private (long Time, double ReferenceOffset, double[] Offsets, long[] Best)? _open;
    private long _previous = long.MinValue, _index, _origin;
    private DateTime _originUtc;

    public PulsePerSecondMonitor(TimeTaggerBase tagger, int reference_channel, int[] signal_channels) : base(tagger)
    {
        ArgumentNullException.ThrowIfNull(signal_channels);
        _reference = reference_channel;
        _signals = signal_channels;
        _lastSignal = Enumerable.Repeat(long.MinValue, signal_channels.Length).ToArray();
        Attach(signal_channels.Append(reference_channel).ToArray());
    }

    private protected override void OnStart(long at)
    {
        _origin = at;
        _originUtc = DateTime.UtcNow;
    }

    private void CloseBefore(long t)
    {
        if (_open is not { } open || t < open.Time + Half) return;
        _rows.Add((_index++, open.Time, open.ReferenceOffset, open.Offsets));
        _open = null;
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            var (t, ch) = tags[i];
            CloseBefore(t);
            for (var j = 0; j < _signals.Length; j++)
            {
                if (ch != _signals[j]) continue;
                _lastSignal[j] = t;
                if (_open is { } o && t - o.Time < Half && (o.Best[j] == long.MinValue || t - o.Time < Math.Abs(o.Best[j] - o.Time)))
                {
                    o.Best[j] = t;
                    o.Offsets[j] = (t - o.Time) * 1e-12;
                }
            }
            if (ch == _reference && _open == null && (_previous == long.MinValue || t - _previous >= Half))
            {
                var referenceOffset = _previous == long.MinValue ? 0 : (t - _previous - 2 * Half) * 1e-12;
                _previous = t;
                var offsets = Enumerable.Repeat(double.NaN, _signals.Length).ToArray();
                var best = Enumerable.Repeat(long.MinValue, _signals.Length).ToArray();
                for (var j = 0; j < _signals.Length; j++)
                    if (_lastSignal[j] != long.MinValue && t - _lastSignal[j] < Half)
                    {
                        best[j] = _lastSignal[j];
                        offsets[j] = (_lastSignal[j] - t) * 1e-12;
                    }
                _open = (t, referenceOffset, offsets, best);
            }
        }
        CloseBefore(to);
    }

    private protected override void ClearData()
    {
        _rows.Clear();
        _open = null;
        _previous = long.MinValue;
        _index = 0;
    }

    public PulsePerSecondData getDataObject() => Read(() =>
    {
        var signals = new double[_rows.Count, _signals.Length];
        for (var r = 0; r < _rows.Count; r++)
            for (var j = 0; j < _signals.Length; j++)
                signals[r, j] = _rows[r].Offsets[j];
        return new PulsePerSecondData(
            _rows.Select(r => r.Index).ToArray(),
            _rows.Select(r => _originUtc.AddTicks((r.Time - _origin) / 100_000).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ")).ToArray(),
            _rows.Select(r => r.Offsets.All(o => !double.IsNaN(o))).ToArray(),
            _rows.Select(r => r.ReferenceOffset).ToArray(),
            signals);
    });
}

/// <summary>Heralded g2: for each herald (start) tag, the clicks of both stop channels within
/// coincidence_window after it are paired; the histogram of t(stop 2) - t(stop 1) is normalized by
/// the pairs expected for independent clicks spread evenly over the window.</summary>
public class HeraldedG2 : IteratorBase
{
    private readonly int _stop1, _stop2, _start;
    private readonly long _window, _binwidth, _lo;
    private readonly long[] _hist;
    private readonly Queue<(long T, List<long> S1, List<long> S2)> _open = new();
    private long _heralds, _heralded1, _heralded2;

    public HeraldedG2(TimeTaggerBase tagger, int stop_channel_1, int stop_channel_2, int start_channel, long coincidence_window, long binwidth, int n_bins) : base(tagger)
    {
        Check.Positive(coincidence_window, nameof(coincidence_window));
        Check.Positive(binwidth, nameof(binwidth));
        Check.Positive(n_bins, nameof(n_bins));
        (_stop1, _stop2, _start) = (stop_channel_1, stop_channel_2, start_channel);
        (_window, _binwidth) = (coincidence_window, binwidth);
        _lo = -(n_bins * binwidth) / 2;
        _hist = new long[n_bins];
        Attach(stop_channel_1, stop_channel_2, start_channel);
    }

    private void CloseBefore(long t)
    {
        while (_open.Count > 0 && _open.Peek().T + _window <= t)
        {
            var (_, s1, s2) = _open.Dequeue();
            _heralds++;
            _heralded1 += s1.Count;
            _heralded2 += s2.Count;
            foreach (var a in s1)
                foreach (var b in s2)
                {
                    var tau = b - a;
                    if (tau >= _lo && tau < _lo + _hist.Length * _binwidth) _hist[(tau - _lo) / _binwidth]++;
                }
        }
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi; i++)
        {
            var (t, ch) = tags[i];
            CloseBefore(t);
            if (ch == _stop1) foreach (var o in _open) o.S1.Add(t);
            if (ch == _stop2) foreach (var o in _open) o.S2.Add(t);
            if (ch == _start) _open.Enqueue((t, [], []));
        }
        CloseBefore(to);
    }

    private protected override void ClearData()
    {
        Array.Clear(_hist);
        _open.Clear();
        _heralds = _heralded1 = _heralded2 = 0;
    }

    private long[] Index() => Enumerable.Range(0, _hist.Length).Select(i => _lo + i * _binwidth + _binwidth / 2).ToArray();

    public HeraldedG2Data getDataObject() => Read(() =>
    {
        var index = Index();
        var g2 = new double[_hist.Length];
        if (_heralds > 0 && _heralded1 > 0 && _heralded2 > 0)
        {
            var pairs = (double)_heralded1 * _heralded2 / _heralds;
            var w = (double)_window;
            for (var i = 0; i < g2.Length; i++)
            {
                var density = (w - Math.Abs(index[i])) / (w * w);
                var expected = pairs * density * _binwidth;
                g2[i] = expected > 0 ? _hist[i] / expected : 0;
            }
        }
        return new HeraldedG2Data(index, g2);
    });
}

/// <summary>Writes the tags of the given channels to a file: a text header line, then per tag an
/// int64 time (ps) and an int32 channel, little endian. A file that reaches the maximum size is
/// continued in name.1.ext, name.2.ext, ...</summary>
public class FileWriter : IteratorBase
{
    private readonly HashSet<int> _channels;
    private string _path;
    private int _part;
    private FileStream? _file;
    private BinaryWriter? _writer;
    private ulong _maxSize = ulong.MaxValue, _fileSize, _totalSize, _events;

    public FileWriter(TimeTaggerBase tagger, string filename, int[] channels) : base(tagger)
    {
        ArgumentException.ThrowIfNullOrEmpty(filename);
        ArgumentNullException.ThrowIfNull(channels);
        _channels = [.. channels];
        _path = filename;
        Open(filename);
        Attach(channels);
    }

    private void Open(string path)
    {
        _writer?.Dispose();
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
        _writer = new BinaryWriter(_file);
        var header = System.Text.Encoding.ASCII.GetBytes("ElriVik.TimeTagger stand-in tags: int64 time (ps), int32 channel, little endian\n");
        _writer.Write(header);
        _fileSize = (ulong)header.Length;
        _totalSize += _fileSize;
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        if (_writer == null) return;
        for (var i = lo; i < hi; i++)
        {
            if (!_channels.Contains(tags[i].Ch)) continue;
            if (_fileSize + 12 > _maxSize)
            {
                _part++;
                var directory = Path.GetDirectoryName(_path) ?? "";
                Open(Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(_path)}.{_part}{Path.GetExtension(_path)}"));
            }
            _writer!.Write(tags[i].T);
            _writer.Write(tags[i].Ch);
            _fileSize += 12;
            _totalSize += 12;
            _events++;
        }
        _writer?.Flush();
    }

    /// <summary>Maximum size of one file (bytes).</summary>
    public void setMaxFileSize(ulong max_file_size)
    {
        lock (Sim.Gate) _maxSize = Math.Max(max_file_size, 1024);
    }

    /// <summary>Closes the current file and continues in <paramref name="new_filename"/>.</summary>
    public void split(string new_filename)
    {
        ArgumentException.ThrowIfNullOrEmpty(new_filename);
        lock (Sim.Gate)
        {
            E.AdvanceLocked();
            _path = new_filename;
            _part = 0;
            Open(new_filename);
        }
    }

    public ulong getTotalSize() => Read(() => _totalSize);
    public ulong getTotalEvents() => Read(() => _events);

    private protected override void OnDispose()
    {
        _writer?.Dispose();
        _writer = null;
    }
}

/// <summary>Buffers the tags of the given channels (at most max_tags) until getData hands them over.</summary>
public class TimeTagStream : IteratorBase
{
    private readonly HashSet<int> _channels;
    private readonly long _max;
    private readonly List<Tag> _buffer = [];

    public TimeTagStream(TimeTaggerBase tagger, long n_max_events, int[] channels) : base(tagger)
    {
        Check.Positive(n_max_events, nameof(n_max_events));
        ArgumentNullException.ThrowIfNull(channels);
        _max = n_max_events;
        _channels = [.. channels];
        Attach(channels);
    }

    private protected override void Process(List<Tag> tags, int lo, int hi, long from, long to)
    {
        for (var i = lo; i < hi && _buffer.Count < _max; i++)
            if (_channels.Contains(tags[i].Ch)) _buffer.Add(tags[i]);
    }

    private protected override void ClearData() => _buffer.Clear();

    public TimeTagStreamBuffer getData() => Read(() =>
    {
        var result = new TimeTagStreamBuffer(_buffer.Select(t => t.T).ToArray(), _buffer.Select(t => t.Ch).ToArray());
        _buffer.Clear();
        return result;
    });
}
