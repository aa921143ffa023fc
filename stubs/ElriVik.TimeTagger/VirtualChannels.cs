// Stand-in for the instrument's device library ElriVik.TimeTagger, written from the program's calls
// (no vendor code). Virtual channels: they run from their creation (stop()/start() pause and resume
// them), get new channel numbers from the tagger (1001, 1002, ...), read the stream in time order
// and add their tags to it; an output tag is never earlier than the input tag that decides it.
namespace ElriVik.TimeTagger;

/// <summary>Every tag of any of the channels, on one channel.</summary>
public class Combiner : IteratorBase
{
    private readonly HashSet<int> _inputs;
    private readonly int _channel;

    public Combiner(TimeTaggerBase tagger, int[] channels) : base(tagger)
    {
        ArgumentNullException.ThrowIfNull(channels);
        _inputs = [.. channels];
        _channel = ReserveChannels(1)[0];
        AttachChannels(channels);
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        foreach (var tag in tags)
            if (_inputs.Contains(tag.Ch)) Emit(tag.T, _channel);
    }

    public int getChannel() => _channel;
}

/// <summary>Coincidence rule shared by Coincidence and Coincidences: when every channel of a group has
/// a tag within the window ending at the current tag, one tag is emitted then and the group starts over.</summary>
internal sealed class CoincidenceGroup(int[] channels, long window, int output)
{
    private readonly Dictionary<int, long> _last = channels.Distinct().ToDictionary(c => c, _ => long.MinValue);

    internal void See(Tag tag, Action<long, int> emit)
    {
        if (!_last.ContainsKey(tag.Ch)) return;
        _last[tag.Ch] = tag.T;
        if (_last.Values.Any(t => t == long.MinValue || tag.T - t > window)) return;
        emit(tag.T, output);
        foreach (var c in _last.Keys.ToArray()) _last[c] = long.MinValue;
    }
}

public class Coincidence : IteratorBase
{
    private readonly CoincidenceGroup _group;
    private readonly int _channel;

    public Coincidence(TimeTaggerBase tagger, int[] channels, long coincidenceWindow) : base(tagger)
    {
        ArgumentNullException.ThrowIfNull(channels);
        if (channels.Length == 0) throw new ArgumentException("one of the groups is empty");
        if (coincidenceWindow < 0) throw new ArgumentOutOfRangeException(nameof(coincidenceWindow), coincidenceWindow, "The window must not be negative.");
        _channel = ReserveChannels(1)[0];
        _group = new CoincidenceGroup(channels, coincidenceWindow, _channel);
        AttachChannels(channels);
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        foreach (var tag in tags) _group.See(tag, Emit);
    }

    public int getChannel() => _channel;
}

/// <summary>One coincidence channel per group (see <see cref="Coincidence"/>).</summary>
public class Coincidences : IteratorBase
{
    private readonly CoincidenceGroup[] _groups;

    public Coincidences(TimeTaggerBase tagger, int[][] coincidenceGroups, long coincidenceWindow) : base(tagger)
    {
        ArgumentNullException.ThrowIfNull(coincidenceGroups);
        if (coincidenceGroups.Length == 0 || coincidenceGroups.Any(g => g == null || g.Length == 0)) throw new ArgumentException("one of the groups is empty");
        if (coincidenceWindow < 0) throw new ArgumentOutOfRangeException(nameof(coincidenceWindow), coincidenceWindow, "The window must not be negative.");
        var outputs = ReserveChannels(coincidenceGroups.Length);
        _groups = coincidenceGroups.Select((g, i) => new CoincidenceGroup(g, coincidenceWindow, outputs[i])).ToArray();
        AttachChannels(coincidenceGroups.SelectMany(g => g).ToArray());
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        foreach (var tag in tags)
            foreach (var g in _groups) g.See(tag, Emit);
    }

    public int[] getChannels() => (int[])OutputChannels.Clone();
}

/// <summary>Groups the tags of the channels into clusters that start with a tag and last the window;
/// when a cluster ends (at its first tag + window) one tag goes to the channel of the exact set of
/// channels seen (bit i = channels[i]) and one to the sum channel of how many there were.</summary>
public class Combinations : IteratorBase
{
    private readonly Dictionary<int, uint> _bit;
    private readonly int _count;
    private readonly long _window;
    private long _first = long.MinValue;
    private uint _mask;

    public Combinations(TimeTaggerBase tagger, int[] channels, long window) : base(tagger)
    {
        ArgumentNullException.ThrowIfNull(channels);
        if (channels.Length == 0) throw new ArgumentException("No channels given.", nameof(channels));
        if (channels.Length > 16) throw new ArgumentException("At most 16 channels can be combined.", nameof(channels));
        if (channels.Distinct().Count() != channels.Length) throw new ArgumentException("The channels must be distinct.", nameof(channels));
        if (window < 0) throw new ArgumentOutOfRangeException(nameof(window), window, "The window must not be negative.");
        _count = channels.Length;
        _window = window;
        _bit = channels.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => 1u << x.i);
        ReserveChannels((1 << _count) - 1 + _count);
        AttachChannels(channels);
    }

    private void Close()
    {
        Emit(_first + _window, OutputChannels[_mask - 1]);
        Emit(_first + _window, OutputChannels[(1 << _count) - 1 + BitOperations(_mask) - 1]);
        _first = long.MinValue;
        _mask = 0;
    }

    private static int BitOperations(uint mask) => System.Numerics.BitOperations.PopCount(mask);

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        foreach (var tag in tags)
        {
            if (!_bit.TryGetValue(tag.Ch, out var bit)) continue;
            if (_first != long.MinValue && tag.T > _first + _window) Close();
            if (_first == long.MinValue) _first = tag.T;
            _mask |= bit;
        }
        if (_first != long.MinValue && _first + _window < t1) Close();
    }

    internal override void Skip(long t1)
    {
        base.Skip(t1);
        _first = long.MinValue;
        _mask = 0;
    }

    /// <summary>Channel of the clusters in which exactly the channels of <paramref name="mask"/> had tags.</summary>
    public int getChannelByMask(uint mask)
    {
        if (mask == 0 || mask >= 1u << _count) throw new ArgumentOutOfRangeException(nameof(mask), mask, "No such combination.");
        return OutputChannels[mask - 1];
    }

    /// <summary>Channel of the clusters in which <paramref name="n"/> channels had tags.</summary>
    public int getSumChannel(int n)
    {
        if (n < 1 || n > _count) throw new ArgumentOutOfRangeException(nameof(n), n, "No such sum.");
        return OutputChannels[(1 << _count) - 1 + n - 1];
    }
}

/// <summary>The tags of the input, later by delay (ps, not negative).</summary>
public class DelayedChannel : IteratorBase
{
    private readonly int _input, _channel;
    private readonly long _delay;

    public DelayedChannel(TimeTaggerBase tagger, int input_channel, long delay) : base(tagger)
    {
        if (delay < 0) throw new ArgumentOutOfRangeException(nameof(delay), delay, "The delay must not be negative.");
        _input = input_channel;
        _delay = delay;
        _channel = ReserveChannels(1)[0];
        AttachChannels(input_channel);
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        foreach (var tag in tags)
            if (tag.Ch == _input) Emit(tag.T + _delay, _channel);
    }

    public int getChannel() => _channel;
}

/// <summary>The tags of the input while the gate is open: a gate-start tag opens it, a gate-stop tag closes it.</summary>
public class GatedChannel : IteratorBase
{
    private readonly int _input, _gateStart, _gateStop, _channel;
    private bool _open;

    public GatedChannel(TimeTaggerBase tagger, int input_channel, int gate_start_channel, int gate_stop_channel) : base(tagger)
    {
        (_input, _gateStart, _gateStop) = (input_channel, gate_start_channel, gate_stop_channel);
        _channel = ReserveChannels(1)[0];
        AttachChannels(input_channel, gate_start_channel, gate_stop_channel);
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        foreach (var tag in tags)
        {
            if (tag.Ch == _gateStart) _open = true;
            if (tag.Ch == _gateStop) _open = false;
            if (tag.Ch == _input && _open) Emit(tag.T, _channel);
        }
    }

    public int getChannel() => _channel;
}

/// <summary>For each start tag, the stop tags whose delay falls in one of the search windows
/// [start_i, end_i) are averaged, each weighted with its window's weight (plain mean if the weights
/// add up to 0); output i gets one tag, at start + the largest window end, when that average lies in window i.</summary>
public class WeightedAverage : IteratorBase
{
    public const double WEIGHT_MIN = -1000.0;
    public const double WEIGHT_MAX = 1000.0;
    public const long MAX_WINDOW = 1_000_000;

    private readonly int _start, _stop;
    private readonly (long Start, long End)[] _windows;
    private readonly double[] _weights;
    private readonly long _span;
    private readonly Queue<(long T, List<long> Delays)> _open = new();

    public WeightedAverage(TimeTaggerBase tagger, int start_channel, int stop_channel, long[,] search_windows, double[] weights) : base(tagger)
    {
        ArgumentNullException.ThrowIfNull(search_windows);
        ArgumentNullException.ThrowIfNull(weights);
        if (search_windows.GetLength(1) != 2) throw new ArgumentException("The search windows must have two columns (start, end).", nameof(search_windows));
        var n = search_windows.GetLength(0);
        if (n == 0 || weights.Length != n) throw new ArgumentException("One weight per search window is required.", nameof(weights));
        _windows = Enumerable.Range(0, n).Select(i => (search_windows[i, 0], search_windows[i, 1])).ToArray();
        if (_windows.Any(w => w.Start < 0 || w.End <= w.Start || w.End > MAX_WINDOW))
            throw new ArgumentException($"Every search window must satisfy 0 <= start < end <= {MAX_WINDOW}.", nameof(search_windows));
        if (weights.Any(w => !(w >= WEIGHT_MIN && w <= WEIGHT_MAX)))
            throw new ArgumentOutOfRangeException(nameof(weights), $"Weights must lie within [{WEIGHT_MIN}, {WEIGHT_MAX}].");
        _weights = (double[])weights.Clone();
        _start = start_channel;
        _stop = stop_channel;
        _span = _windows.Max(w => w.End);
        ReserveChannels(n);
        AttachChannels(start_channel, stop_channel);
    }

    private void CloseBefore(long t)
    {
        while (_open.Count > 0 && _open.Peek().T + _span <= t)
        {
            var (start, delays) = _open.Dequeue();
            double sum = 0, weightSum = 0, plain = 0;
            var used = 0;
            foreach (var d in delays)
            {
                var i = Array.FindIndex(_windows, w => d >= w.Start && d < w.End);
                if (i < 0) continue;
                sum += _weights[i] * d;
                weightSum += _weights[i];
                plain += d;
                used++;
            }
            if (used == 0) continue;
            var average = weightSum != 0 ? sum / weightSum : plain / used;
            for (var i = 0; i < _windows.Length; i++)
                if (average >= _windows[i].Start && average < _windows[i].End)
                    Emit(start + _span, OutputChannels[i]);
        }
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        foreach (var tag in tags)
        {
            CloseBefore(tag.T);
            if (tag.Ch == _stop)
                foreach (var o in _open)
                    o.Delays.Add(tag.T - o.T);
            if (tag.Ch == _start) _open.Enqueue((tag.T, []));
        }
        CloseBefore(t1 - 1);
    }

    internal override void Skip(long t1)
    {
        base.Skip(t1);
        _open.Clear();
    }

    public int[] getChannels() => (int[])OutputChannels.Clone();
}
