// Stand-in for the instrument's device library ElriVik.TimeTagger, written from the program's calls
// (no vendor code). This file holds the simulation shared by every public type:
//  * DeviceCore: the settings of one simulated device and its input signal, a pure function of time:
//    an input that carries a signal (test signal switched on, or any input 1-4 of the virtual tagger)
//    gives a pulse train of period 1 250 000 ps x test-signal divider (800 kHz), rising edge
//    (channel +n) at k*period + 100 ps*n + jitter, falling edge (channel -n) half a period later;
//    the jitter is a fixed pseudo-random function of (input, k, edge) within +-40 ps (scaled down
//    by the high-resolution modes). Input delay, hardware delay, software delay (and a network
//    client's delay) shift the tags of that channel.
//  * Engine: the time-tag stream of one tagger. Its clock follows wall time (times a speed factor
//    for the virtual tagger). Whenever anybody looks (data getters, isRunning, settings changes,
//    sync) and every 100 ms in the background while a measurement runs, the stream is produced up
//    to "now" in chunks of at most 10 ms: raw tags of the inputs needed, then dead time, event
//    divider and conditional filter, then the virtual channels in creation order, and the sorted
//    result goes to every running measurement.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ElriVik.TimeTagger;

internal readonly record struct Tag(long T, int Ch);

/// <summary>Output tags of a virtual channel waiting for the chunk they belong to; tags emitted in time
/// order wait in a queue, the others in a heap.</summary>
internal sealed class Outbox
{
    private readonly Queue<Tag> _ordered = new();
    private readonly PriorityQueue<Tag, long> _unordered = new();
    private long _last = long.MinValue;

    internal void Add(Tag tag)
    {
        if (tag.T >= _last)
        {
            _ordered.Enqueue(tag);
            _last = tag.T;
        }
        else _unordered.Enqueue(tag, tag.T);
    }

    /// <summary>Moves the tags before <paramref name="t1"/> to <paramref name="into"/> in time order (or drops them).</summary>
    internal void TakeBefore(long t1, List<Tag>? into)
    {
        while (true)
        {
            var hasA = _ordered.TryPeek(out var a) && a.T < t1;
            var hasB = _unordered.TryPeek(out var b, out _) && b.T < t1;
            if (!hasA && !hasB) return;
            var tag = hasA && (!hasB || a.T <= b.T) ? _ordered.Dequeue() : _unordered.Dequeue();
            into?.Add(tag);
        }
    }
}

/// <summary>Channel -> row numbers of a measurement, for a few channels.</summary>
internal sealed class ChannelRows
{
    private readonly int[] _channels;
    private readonly int[][] _rows;

    internal ChannelRows(int[] channels)
    {
        ArgumentNullException.ThrowIfNull(channels);
        _channels = channels.Distinct().ToArray();
        _rows = _channels.Select(c => Enumerable.Range(0, channels.Length).Where(i => channels[i] == c).ToArray()).ToArray();
    }

    internal int[]? Find(int channel)
    {
        for (var k = 0; k < _channels.Length; k++)
            if (_channels[k] == channel) return _rows[k];
        return null;
    }
}

/// <summary>Implemented by every object whose GetInterfaceCPtr wrapper carries a stream.</summary>
internal interface IEngineHost
{
    Engine Engine { get; }
}

internal static class Sim
{
    /// <summary>One lock for the whole simulation: every stream and every device setting.</summary>
    internal static readonly object Gate = new();

    internal static long Ps(double seconds) => (long)Math.Round(seconds * 1e12);

    internal static long FloorDiv(long a, long b) => a / b - ((a % b != 0 && (a < 0) != (b < 0)) ? 1 : 0);

    internal static ulong Mix(ulong x)
    {
        x += 0x9E3779B97F4A7C15UL;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
        return x ^ (x >> 31);
    }

    internal static HandleRef Handle(object wrapper) => new(wrapper, IntPtr.Zero);

    /// <summary>Index of the first tag at or after <paramref name="t"/>.</summary>
    internal static int LowerBound(List<Tag> tags, long t)
    {
        int lo = 0, hi = tags.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;
            if (tags[mid].T < t) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>Appends the merge of two sorted lists to <paramref name="into"/>.</summary>
    internal static void MergeInto(List<Tag> a, List<Tag> b, List<Tag> into)
    {
        var sa = CollectionsMarshal.AsSpan(a);
        var sb = CollectionsMarshal.AsSpan(b);
        var start = into.Count;
        CollectionsMarshal.SetCount(into, start + sa.Length + sb.Length);
        var d = CollectionsMarshal.AsSpan(into)[start..];
        int i = 0, j = 0, k = 0;
        while (i < sa.Length && j < sb.Length) d[k++] = sa[i].T <= sb[j].T ? sa[i++] : sb[j++];
        while (i < sa.Length) d[k++] = sa[i++];
        while (j < sb.Length) d[k++] = sb[j++];
    }

    /// <summary>Merges sorted lists into <paramref name="into"/> (empty on entry); <paramref name="scratch"/> is a work buffer.</summary>
    internal static void MergeAll(List<List<Tag>> lists, List<Tag> into, List<Tag> scratch)
    {
        if (lists.Count == 0) return;
        into.AddRange(lists[0]);
        for (var k = 1; k < lists.Count; k++)
        {
            scratch.Clear();
            MergeInto(into, lists[k], scratch);
            into.Clear();
            into.AddRange(scratch);
        }
    }

    internal static double Gaussian(Random rng)
    {
        var u1 = 1.0 - rng.NextDouble();
        var u2 = rng.NextDouble();
        return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
    }

    internal static double Exponential(Random rng, double mean) => -mean * Math.Log(1.0 - rng.NextDouble());
}

/// <summary>Settings and input signal of one simulated device.</summary>
internal sealed class DeviceCore
{
    internal const long BasePeriod = 1_250_000;
    internal const long PsPerClock = 2_000;
    internal const long MinDeadtime = 2_000;
    internal const long MaxDeadtime = 1_000_000_000;
    internal const long MaxHardwareDelay = 2_000_000;
    internal const double MinTriggerLevel = -2.5, MaxTriggerLevel = 2.5;

    internal readonly string Serial;
    internal readonly string Model;
    internal readonly int InputCount;
    /// <summary>Virtual tagger: every input carries the signal, there is no test-signal switch.</summary>
    internal readonly bool AlwaysOn;
    internal readonly double JitterScale;
    internal readonly List<Engine> Engines = [];
    /// <summary>The engine of the device itself, whose clock dates the input counters.</summary>
    internal Engine? Primary;
    internal bool Disposed;

    private readonly Dictionary<int, long> _inputDelay = [], _hardwareDelay = [], _softwareDelay = [], _deadtime = [];
    private readonly Dictionary<int, uint> _divider = [];
    private bool[] _testSignal;
    private double[] _triggerLevel;
    private bool[] _highImpedance;
    private int[] _hysteresis;
    private bool[] _normalization;
    private long[] _pulsesBefore;
    private long[] _onSince;
    private int _testSignalDivider = 1;
    private int[] _filterTrigger = [], _filterFiltered = [];
    private bool _delayCompensation = true;
    private int _bufferSize = 64_000_000;
    private ulong _bufferLower = 0, _bufferUpper = 64_000_000;
    private int _blockEvents = 131_072, _blockLatency = 20;
    private bool _ledsDisabled;
    private uint _led, _sound;
    private bool _compression;
    private double _clockTrim;
    private string _feedForward = "";
    private (bool On, int Channel, double Frequency, double TimeConstant, int Sync, long Offset) _reference;
    private (bool On, int Channel, double Frequency, double Periods) _software;

    internal DeviceCore(string serial, string model, int inputCount, bool alwaysOn, Resolution resolution)
    {
        Serial = serial;
        Model = model;
        InputCount = inputCount;
        AlwaysOn = alwaysOn;
        JitterScale = resolution switch
        {
            Resolution.HighResA => 0.5,
            Resolution.HighResB => 0.35,
            Resolution.HighResC => 0.25,
            _ => 1.0,
        };
        _testSignal = new bool[inputCount];
        _triggerLevel = new double[inputCount];
        _highImpedance = new bool[inputCount];
        _hysteresis = new int[inputCount];
        _normalization = new bool[inputCount];
        _pulsesBefore = new long[inputCount];
        _onSince = new long[inputCount];
        ResetValues();
    }

    private void ResetValues()
    {
        _inputDelay.Clear(); _hardwareDelay.Clear(); _softwareDelay.Clear(); _deadtime.Clear(); _divider.Clear();
        for (var i = 0; i < InputCount; i++)
        {
            _triggerLevel[i] = 0.5;
            _highImpedance[i] = false;
            _hysteresis[i] = 20;
            _normalization[i] = true;
            _testSignal[i] = false;
        }
        _testSignalDivider = 1;
        _filterTrigger = []; _filterFiltered = [];
        _reference = default;
        _software = default;
    }

    // ---- helpers -------------------------------------------------------------------------------

    internal int Input(int channel)
    {
        var n = Math.Abs(channel);
        if (channel == 0 || channel == TT.CHANNEL_UNUSED || n > InputCount)
            throw new ArgumentException($"Invalid channel number {channel}.", nameof(channel));
        return n;
    }

    /// <summary>Produces the stream of the attached engines up to now, then applies the change.</summary>
    internal void Change(Action change)
    {
        lock (Sim.Gate)
        {
            foreach (var engine in Engines.ToArray()) engine.AdvanceLocked();
            change();
        }
    }

    internal T Read<T>(Func<T> read)
    {
        lock (Sim.Gate) return read();
    }

    private long Now => Primary?.Now() ?? 0;

    internal long Period => BasePeriod * (AlwaysOn ? 1 : _testSignalDivider);

    internal bool SignalOn(int input) => AlwaysOn || _testSignal[input - 1];

    internal long TotalDelay(int channel) =>
        _inputDelay.GetValueOrDefault(channel) + _hardwareDelay.GetValueOrDefault(channel) + _softwareDelay.GetValueOrDefault(channel);

    internal long DeadtimeOf(int channel) => _deadtime.GetValueOrDefault(channel, MinDeadtime);

    internal uint DividerOf(int channel) => _divider.GetValueOrDefault(channel, 1u);

    internal int[] FilterTrigger => _filterTrigger;
    internal int[] FilterFiltered => _filterFiltered;

    private long Jitter(int input, long k, bool falling)
    {
        var h = Sim.Mix(((ulong)(uint)input << 48) ^ (ulong)k ^ (falling ? 0x5555_0000_0000_0000UL : 0UL) ^ 0xA5A5_1234UL);
        double sum = 0;
        for (var i = 0; i < 4; i++)
        {
            sum += (h & 0xFFFF) / 65535.0 * 20.0 - 10.0;
            h >>= 16;
        }
        return (long)Math.Round(sum * JitterScale);
    }

    /// <summary>Adds the raw tags of <paramref name="channel"/> in [t0, t1), sorted, as <paramref name="streamChannel"/>.</summary>
    internal void Generate(int channel, long t0, long t1, long extraDelay, int streamChannel, List<Tag> into)
    {
        var input = Math.Abs(channel);
        if (input < 1 || input > InputCount || !SignalOn(input)) return;
        var period = Period;
        var edge = 100L * input + (channel < 0 ? period / 2 : 0);
        var delay = TotalDelay(channel) + extraDelay;
        var margin = (long)Math.Ceiling(40 * JitterScale) + 1;
        var kFrom = Sim.FloorDiv(t0 - delay - edge - margin, period);
        var kTo = Sim.FloorDiv(t1 - delay - edge + margin, period);
        for (var k = kFrom; k <= kTo; k++)
        {
            var t = k * period + edge + Jitter(input, k, channel < 0) + delay;
            if (t >= t0 && t < t1) into.Add(new Tag(t, streamChannel));
        }
    }

    private bool ChannelCarriesSignal(int channel)
    {
        var n = Math.Abs(channel);
        return channel != 0 && n <= InputCount && SignalOn(n);
    }

    // ---- source settings (device channel numbers) --------------------------------------------------

    internal void SetInputDelay(int channel, long delay) { Input(channel); Change(() => _inputDelay[channel] = delay); }
    internal long GetInputDelay(int channel) { Input(channel); return Read(() => _inputDelay.GetValueOrDefault(channel)); }

    internal void SetDelayHardware(int channel, long delay)
    {
        Input(channel);
        if (delay < 0 || delay > MaxHardwareDelay)
            throw new ArgumentOutOfRangeException(nameof(delay), delay, $"The hardware delay must lie within [0, {MaxHardwareDelay}] ps.");
        Change(() => _hardwareDelay[channel] = delay);
    }

    internal long GetDelayHardware(int channel) { Input(channel); return Read(() => _hardwareDelay.GetValueOrDefault(channel)); }
    internal long[] GetDelayHardwareRange(int channel) { Input(channel); return [0, MaxHardwareDelay]; }
    internal void SetDelaySoftware(int channel, long delay) { Input(channel); Change(() => _softwareDelay[channel] = delay); }
    internal long GetDelaySoftware(int channel) { Input(channel); return Read(() => _softwareDelay.GetValueOrDefault(channel)); }

    /// <summary>The applied dead time is rounded up to whole clock periods and kept within the range.</summary>
    internal long SetDeadtime(int channel, long deadtime)
    {
        Input(channel);
        var clocks = Math.Max(1, (Math.Max(deadtime, 0) + PsPerClock - 1) / PsPerClock);
        var applied = Math.Clamp(clocks * PsPerClock, MinDeadtime, MaxDeadtime);
        Change(() => _deadtime[channel] = applied);
        return applied;
    }

    internal long GetDeadtime(int channel) { Input(channel); return Read(() => DeadtimeOf(channel)); }
    internal long[] GetDeadtimeRange(int channel) { Input(channel); return [MinDeadtime, MaxDeadtime]; }

    internal void SetConditionalFilter(int[] trigger, int[] filtered)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        ArgumentNullException.ThrowIfNull(filtered);
        foreach (var c in trigger.Concat(filtered)) Input(c);
        Change(() =>
        {
            _filterTrigger = trigger.Distinct().ToArray();
            _filterFiltered = filtered.Distinct().ToArray();
        });
    }

    internal void ClearConditionalFilter() => Change(() => { _filterTrigger = []; _filterFiltered = []; });
    internal int[] GetConditionalFilterTrigger() => Read(() => _filterTrigger.ToArray());
    internal int[] GetConditionalFilterFiltered() => Read(() => _filterFiltered.ToArray());

    internal void SetEventDivider(int channel, uint divider)
    {
        Input(channel);
        if (divider < 1) throw new ArgumentOutOfRangeException(nameof(divider), divider, "The event divider must be at least 1.");
        Change(() => _divider[channel] = divider);
    }

    internal uint GetEventDivider(int channel) { Input(channel); return Read(() => DividerOf(channel)); }

    /// <summary>The reference clock is locked while its input carries a signal; the time base itself stays ideal.</summary>
    internal void SetReferenceClock(int clockChannel, double frequency, double timeConstant, int syncChannel, long syncOffset, bool waitUntilLocked)
    {
        Input(clockChannel);
        if (syncChannel != TT.CHANNEL_UNUSED) Input(syncChannel);
        if (!(frequency > 0)) throw new ArgumentOutOfRangeException(nameof(frequency), frequency, "The clock frequency must be positive.");
        bool locked = false;
        Change(() =>
        {
            _reference = (true, clockChannel, frequency, timeConstant, syncChannel, syncOffset);
            locked = ChannelCarriesSignal(clockChannel);
        });
        if (locked) TT.Log(LogLevel.Info, "Software PLL locked", "reference clock");
        else if (waitUntilLocked) TT.Log(LogLevel.Warn, $"Software PLL not locked: no signal on channel {clockChannel}", "reference clock");
    }

    internal void DisableReferenceClock() => Change(() => _reference = default);

    internal ReferenceClockState GetReferenceClockState() =>
        Read(() => new ReferenceClockState(_reference.On, _reference.On && ChannelCarriesSignal(_reference.Channel)));

    internal void SetSoftwareClock(int inputChannel, double frequency, double periods, bool waitUntilLocked)
    {
        Input(inputChannel);
        if (!(frequency > 0)) throw new ArgumentOutOfRangeException(nameof(frequency), frequency, "The clock frequency must be positive.");
        Change(() => _software = (true, inputChannel, frequency, periods));
    }

    internal void DisableSoftwareClock() => Change(() => _software = default);

    internal SoftwareClockState GetSoftwareClockState() =>
        Read(() => new SoftwareClockState(_software.On, _software.On && ChannelCarriesSignal(_software.Channel)));

    // ---- hardware settings (device channel numbers) ------------------------------------------------

    internal void Reset() => Change(() =>
    {
        for (var i = 1; i <= InputCount; i++) SwitchTestSignal(i, false);
        ResetValues();
    });

    internal void SetTriggerLevel(int channel, double voltage)
    {
        var n = Input(channel);
        Change(() => _triggerLevel[n - 1] = Math.Clamp(voltage, MinTriggerLevel, MaxTriggerLevel));
    }

    internal double GetTriggerLevel(int channel) { var n = Input(channel); return Read(() => _triggerLevel[n - 1]); }
    internal double[] GetTriggerLevelRange(int channel) { Input(channel); return [MinTriggerLevel, MaxTriggerLevel]; }
    internal long GetHardwareDelayCompensation(int channel) { Input(channel); return 0; }
    internal void SetHardwareDelayCompensationActive(bool active) => Change(() => _delayCompensation = active);
    internal void SetInputImpedanceHigh(int channel, bool high) { var n = Input(channel); Change(() => _highImpedance[n - 1] = high); }
    internal bool GetInputImpedanceHigh(int channel) { var n = Input(channel); return Read(() => _highImpedance[n - 1]); }
    internal void SetInputHysteresis(int channel, int value) { var n = Input(channel); Change(() => _hysteresis[n - 1] = value); }
    internal int GetInputHysteresis(int channel) { var n = Input(channel); return Read(() => _hysteresis[n - 1]); }

    internal void SetNormalization(int[] channels, bool state)
    {
        ArgumentNullException.ThrowIfNull(channels);
        var inputs = channels.Select(Input).ToArray();
        Change(() => { foreach (var n in inputs) _normalization[n - 1] = state; });
    }

    internal bool GetNormalization(int channel) { var n = Input(channel); return Read(() => _normalization[n - 1]); }

    internal int[] GetChannelList(ChannelEdge? edge) => edge switch
    {
        ChannelEdge.Rising => Enumerable.Range(1, InputCount).ToArray(),
        ChannelEdge.Falling => Enumerable.Range(1, InputCount).Select(n => -n).ToArray(),
        _ => Enumerable.Range(1, InputCount).Concat(Enumerable.Range(1, InputCount).Select(n => -n)).ToArray(),
    };

    internal void SetHardwareBufferSize(int size)
    {
        if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size), size, "The buffer size must be positive.");
        Change(() => _bufferSize = size);
    }

    internal int GetHardwareBufferSize() => Read(() => _bufferSize);

    internal void SetHardwareBuffer(ulong lower, ulong upper)
    {
        if (lower > upper) throw new ArgumentException("The lower threshold must not exceed the upper threshold.");
        Change(() => (_bufferLower, _bufferUpper) = (lower, upper));
    }

    internal ulong[] GetHardwareBufferConfig() => Read(() => new[] { _bufferLower, _bufferUpper });

    internal void SetStreamBlockSize(int maxEvents, int maxLatency)
    {
        if (maxEvents <= 0) throw new ArgumentOutOfRangeException(nameof(maxEvents), maxEvents, "max_events must be positive.");
        if (maxLatency <= 0) throw new ArgumentOutOfRangeException(nameof(maxLatency), maxLatency, "max_latency must be positive.");
        Change(() => (_blockEvents, _blockLatency) = (maxEvents, maxLatency));
    }

    internal int GetStreamBlockSizeEvents() => Read(() => _blockEvents);
    internal int GetStreamBlockSizeLatency() => Read(() => _blockLatency);

    private void SwitchTestSignal(int input, bool on)
    {
        if (_testSignal[input - 1] == on) return;
        var now = Now;
        if (on) _onSince[input - 1] = now;
        else _pulsesBefore[input - 1] += Math.Max(0, now - _onSince[input - 1]) / Period;
        _testSignal[input - 1] = on;
    }

    internal void SetTestSignal(int[] channels, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(channels);
        if (AlwaysOn) throw new ApplicationException("The virtual Time Tagger has no test signal.");
        var inputs = channels.Select(Input).ToArray();
        Change(() => { foreach (var n in inputs) SwitchTestSignal(n, enabled); });
    }

    internal bool GetTestSignal(int channel) { var n = Input(channel); return Read(() => !AlwaysOn && _testSignal[n - 1]); }

    internal void SetTestSignalDivider(int divider)
    {
        if (divider < 1) throw new ArgumentOutOfRangeException(nameof(divider), divider, "The test signal divider must be at least 1.");
        Change(() =>
        {
            var on = Enumerable.Range(1, InputCount).Where(n => _testSignal[n - 1]).ToArray();
            foreach (var n in on) SwitchTestSignal(n, false);
            _testSignalDivider = divider;
            foreach (var n in on) SwitchTestSignal(n, true);
        });
    }

    internal int GetTestSignalDivider() => Read(() => _testSignalDivider);
    internal void DisableLEDs(bool disabled) => Change(() => _ledsDisabled = disabled);
    internal void SetLED(uint bitmask) => Change(() => _led = bitmask);
    internal void SetSoundFrequency(uint hz) => Change(() => _sound = hz);
    internal void SetCompression(bool active) => Change(() => _compression = active);
    internal void SetInternalClockTrim(double ppm) => Change(() => _clockTrim = ppm);
    internal double GetInternalClockTrim() => Read(() => _clockTrim);

    /// <summary>Per input: [rising edges, falling edges] of its signal since the device was opened.</summary>
    internal long[,] GetInputCounters() => Read(() =>
    {
        var now = Now;
        var result = new long[InputCount, 2];
        for (var i = 0; i < InputCount; i++)
        {
            var pulses = AlwaysOn ? now / Period
                : _pulsesBefore[i] + (_testSignal[i] ? Math.Max(0, now - _onSince[i]) / Period : 0);
            result[i, 0] = pulses;
            result[i, 1] = pulses;
        }
        return result;
    });

    /// <summary>Per input: [rising, falling] count rate (1/s) of the signal it carries now.</summary>
    internal double[,] GetInputCountrates(long countWindow)
    {
        if (countWindow <= 0) throw new ArgumentOutOfRangeException(nameof(countWindow), countWindow, "The count window must be positive.");
        return Read(() =>
        {
            var result = new double[InputCount, 2];
            for (var i = 0; i < InputCount; i++)
            {
                var rate = SignalOn(i + 1) ? 1e12 / Period : 0.0;
                result[i, 0] = rate;
                result[i, 1] = rate;
            }
            return result;
        });
    }

    internal void EnableFeedForward(string config)
    {
        ArgumentNullException.ThrowIfNull(config);
        Change(() => _feedForward = config);
    }

    internal void DisableFeedForward() => Change(() => _feedForward = "");
    internal string GetFeedForwardConfiguration() => Read(() => _feedForward);

    internal object Describe() => new
    {
        serial = Serial,
        model = Model,
        test_signal_divider = _testSignalDivider,
        conditional_filter = new { trigger = _filterTrigger, filtered = _filterFiltered },
        inputs = Enumerable.Range(1, InputCount).Select(n => new
        {
            channel = n,
            signal = SignalOn(n),
            trigger_level = _triggerLevel[n - 1],
            high_impedance = _highImpedance[n - 1],
            input_delay = new[] { _inputDelay.GetValueOrDefault(n), _inputDelay.GetValueOrDefault(-n) },
            deadtime = new[] { DeadtimeOf(n), DeadtimeOf(-n) },
            event_divider = new[] { DividerOf(n), DividerOf(-n) },
        }).ToArray(),
        reference_clock = new { enabled = _reference.On, channel = _reference.Channel, frequency = _reference.Frequency },
        software_clock = new { enabled = _software.On, channel = _software.Channel, frequency = _software.Frequency, averaging_periods = _software.Periods },
        hysteresis = _hysteresis,
        normalization = _normalization,
        hardware_delay_compensation = _delayCompensation,
        hardware_buffer = new { size = _bufferSize, lower = _bufferLower, upper = _bufferUpper },
        leds_disabled = _ledsDisabled,
        led = _led,
        sound_frequency = _sound,
        network_stream_compression = _compression,
    };
}

/// <summary>The time-tag stream of one tagger (device, virtual tagger or network client).</summary>
internal sealed class Engine
{
    private const long Chunk = 2_000_000_000; // 2 ms of simulated time
    private static readonly List<Engine> _live = [];
    private static Timer? _ticker;

    private readonly double _psPerTick = 1e12 / Stopwatch.Frequency;
    private long _wallBase = Stopwatch.GetTimestamp();
    private long _simBase;
    private double _speed = 1.0;
    private int _nextVirtualChannel = 1001;
    private uint _fence;
    private readonly Dictionary<int, long> _lastKept = [];
    private readonly Dictionary<int, uint> _dividerCount = [];
    private readonly Dictionary<int, bool> _armed = [];
    // Buffers reused from chunk to chunk.
    private readonly Dictionary<int, List<Tag>> _perChannel = [];
    private List<Tag> _stream = [], _spare = [];
    private readonly List<Tag> _outputs = [];

    /// <summary>Stream channel -> (device, device channel).</summary>
    internal readonly Dictionary<int, (DeviceCore Core, int Ch)> Inputs = [];
    internal readonly Dictionary<int, long> ClientDelay = [];
    internal readonly List<IteratorBase> Iterators = [];
    internal readonly HashSet<int> VirtualChannels = [];
    internal readonly List<DeviceCore> Cores = [];
    internal Func<bool> Alive = () => true;
    internal long Processed;
    internal bool AutoStart = true;
    internal bool Disposed;

    internal Engine()
    {
        lock (Sim.Gate)
        {
            _live.Add(this);
            _ticker ??= new Timer(_ => Tick(), null, 100, 100);
        }
    }

    internal void Attach(DeviceCore core, IEnumerable<(int Stream, int Device)> channels)
    {
        lock (Sim.Gate)
        {
            if (!Cores.Contains(core)) Cores.Add(core);
            if (!core.Engines.Contains(this)) core.Engines.Add(this);
            foreach (var (stream, device) in channels) Inputs[stream] = (core, device);
        }
    }

    internal DeviceCore Primary => Cores[0];

    internal static Engine Of(TimeTaggerBase tagger)
    {
        ArgumentNullException.ThrowIfNull(tagger);
        return (tagger.GetInterfaceCPtr().Wrapper as IEngineHost)?.Engine
               ?? throw new ArgumentException("The tagger was not created by this library.", nameof(tagger));
    }

    internal long Now()
    {
        var elapsed = (Stopwatch.GetTimestamp() - _wallBase) * _psPerTick * _speed;
        return _simBase + (long)elapsed;
    }

    internal void SetSpeed(double speed)
    {
        if (!(speed >= 0)) throw new ArgumentOutOfRangeException(nameof(speed), speed, "The speed must not be negative.");
        lock (Sim.Gate)
        {
            AdvanceLocked();
            _simBase = Now();
            _wallBase = Stopwatch.GetTimestamp();
            _speed = speed;
        }
    }

    internal (DeviceCore Core, int Ch) Map(int channel) =>
        Inputs.TryGetValue(channel, out var m) ? m : throw new ArgumentException($"Invalid channel number {channel}.", nameof(channel));

    internal bool IsKnown(int channel)
    {
        lock (Sim.Gate) return Inputs.ContainsKey(channel) || VirtualChannels.Contains(channel);
    }

    internal int AllocateChannel()
    {
        var c = _nextVirtualChannel++;
        VirtualChannels.Add(c);
        return c;
    }

    internal int StreamChannelOf(DeviceCore core, int deviceChannel)
    {
        foreach (var (stream, m) in Inputs)
            if (m.Core == core && m.Ch == deviceChannel) return stream;
        return TT.CHANNEL_UNUSED;
    }

    private static void Tick()
    {
        try
        {
            lock (Sim.Gate)
            {
                foreach (var engine in _live.ToArray())
                    if (engine.Iterators.Any(i => i.IsConsumer && i.Running)) engine.AdvanceLocked();
            }
        }
        catch (Exception e)
        {
            TT.Log(LogLevel.Error, "Simulated stream failed: " + e.Message, "engine");
        }
    }

    internal void Dispose()
    {
        lock (Sim.Gate)
        {
            if (Disposed) return;
            AdvanceLocked();
            Disposed = true;
            foreach (var it in Iterators) it.Running = false;
            foreach (var core in Cores) core.Engines.Remove(this);
            _live.Remove(this);
        }
    }

    // ---- Base members shared by the taggers ---------------------------------------------------------

    internal bool Sync()
    {
        lock (Sim.Gate) { AdvanceLocked(); return true; }
    }

    internal uint GetFence(bool alloc)
    {
        lock (Sim.Gate)
        {
            AdvanceLocked();
            return alloc ? ++_fence : _fence;
        }
    }

    internal bool WaitForFence(uint fence)
    {
        lock (Sim.Gate)
        {
            if (fence > _fence) throw new ArgumentException($"Fence {fence} was never issued.", nameof(fence));
            AdvanceLocked();
            return true;
        }
    }

    internal int GetInvertedChannel(int channel)
    {
        lock (Sim.Gate) return Inputs.ContainsKey(channel) && Inputs.ContainsKey(-channel) ? -channel : TT.CHANNEL_UNUSED;
    }

    internal int GetRegistrations(int channel)
    {
        lock (Sim.Gate) return Iterators.Count(i => i.InputChannels.Contains(channel));
    }

    internal string GetConfiguration()
    {
        lock (Sim.Gate)
        {
            return JsonSerializer.Serialize(new
            {
                devices = Cores.Select(c => c.Describe()).ToArray(),
                client_delays = ClientDelay.Select(kv => new { channel = kv.Key, delay = kv.Value }).ToArray(),
                virtual_channels = VirtualChannels.Order().ToArray(),
                iterators = Iterators.Select(i => i.GetType().Name).ToArray(),
            });
        }
    }

    // ---- Source members through the channel map ------------------------------------------------------

    internal void SetConditionalFilter(int[] trigger, int[] filtered)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        ArgumentNullException.ThrowIfNull(filtered);
        var t = trigger.Select(Map).ToArray();
        var f = filtered.Select(Map).ToArray();
        foreach (var core in Cores)
        {
            var ct = t.Where(m => m.Core == core).Select(m => m.Ch).ToArray();
            var cf = f.Where(m => m.Core == core).Select(m => m.Ch).ToArray();
            if (ct.Length > 0 || cf.Length > 0) core.SetConditionalFilter(ct, cf);
        }
    }

    internal void ClearConditionalFilter()
    {
        foreach (var core in Cores) core.ClearConditionalFilter();
    }

    internal int[] FilterChannels(bool trigger)
    {
        lock (Sim.Gate)
        {
            return Cores.SelectMany(core => (trigger ? core.FilterTrigger : core.FilterFiltered)
                    .Select(ch => StreamChannelOf(core, ch)))
                .Where(c => c != TT.CHANNEL_UNUSED).ToArray();
        }
    }

    internal int[] ChannelList(ChannelEdge? edge)
    {
        lock (Sim.Gate)
        {
            var all = Inputs.Keys.Where(c => edge switch
            {
                ChannelEdge.Rising => c > 0,
                ChannelEdge.Falling => c < 0,
                _ => true,
            });
            return all.OrderBy(c => c < 0 ? 1 : 0).ThenBy(Math.Abs).ToArray();
        }
    }

    // ---- the stream ---------------------------------------------------------------------------------

    internal void AdvanceLocked()
    {
        if (Disposed) return;
        var now = Now();
        if (now <= Processed) return;
        if (!Alive() || !Iterators.Any(i => i.IsConsumer && i.Running))
        {
            foreach (var it in Iterators) if (!it.IsConsumer) it.Skip(now);
            Processed = now;
            return;
        }
        while (Processed < now)
        {
            var t1 = Math.Min(now, Processed + Chunk);
            ProcessChunk(Processed, t1);
            Processed = t1;
        }
    }

    private void ProcessChunk(long t0, long t1)
    {
        var consumers = Iterators.Where(i => i.IsConsumer && i.Running).ToList();
        if (consumers.Count == 0)
        {
            foreach (var it in Iterators) if (!it.IsConsumer) it.Skip(t1);
            return;
        }

        // Which channels matter: the consumers' inputs, through the virtual channels that feed them.
        var producers = new Dictionary<int, IteratorBase>();
        foreach (var it in Iterators)
            if (!it.IsConsumer && it.Running)
                foreach (var c in it.OutputChannels) producers[c] = it;
        var needed = new HashSet<int>();
        var activeSources = new HashSet<IteratorBase>();
        var todo = new Stack<int>(consumers.SelectMany(i => i.InputChannels));
        while (todo.Count > 0)
        {
            var c = todo.Pop();
            if (!needed.Add(c)) continue;
            if (producers.TryGetValue(c, out var p) && activeSources.Add(p))
                foreach (var input in p.InputChannels) todo.Push(input);
        }

        // Conditional filter: stream channel filtered -> its triggers (same device).
        var filteredBy = new Dictionary<int, int[]>();
        foreach (var core in Cores)
        {
            if (core.FilterTrigger.Length == 0 || core.FilterFiltered.Length == 0) continue;
            var triggers = core.FilterTrigger.Select(ch => StreamChannelOf(core, ch)).Where(c => c != TT.CHANNEL_UNUSED).ToArray();
            foreach (var ch in core.FilterFiltered)
            {
                var s = StreamChannelOf(core, ch);
                if (s != TT.CHANNEL_UNUSED && needed.Contains(s))
                {
                    filteredBy[s] = triggers;
                    foreach (var tr in triggers) needed.Add(tr);
                }
            }
        }

        // Raw tags per input, with dead time and event divider, merged in time order.
        var lists = new List<List<Tag>>();
        foreach (var c in needed)
        {
            if (!Inputs.TryGetValue(c, out var m)) continue;
            if (!_perChannel.TryGetValue(c, out var raw)) _perChannel[c] = raw = [];
            raw.Clear();
            m.Core.Generate(m.Ch, t0, t1, ClientDelay.GetValueOrDefault(c), c, raw);
            if (raw.Count == 0) continue;
            var deadtime = m.Core.DeadtimeOf(m.Ch);
            var divider = m.Core.DividerOf(m.Ch);
            var last = _lastKept.GetValueOrDefault(c, long.MinValue);
            var count = _dividerCount.GetValueOrDefault(c);
            var kept = 0;
            for (var i = 0; i < raw.Count; i++)
            {
                var tag = raw[i];
                if (last != long.MinValue && tag.T - last < deadtime) continue;
                last = tag.T;
                if (++count < divider) continue;
                count = 0;
                raw[kept++] = tag;
            }
            raw.RemoveRange(kept, raw.Count - kept);
            _lastKept[c] = last;
            _dividerCount[c] = count;
            if (raw.Count > 0) lists.Add(raw);
        }
        var tags = _stream;
        tags.Clear();
        Sim.MergeAll(lists, tags, _spare);

        if (filteredBy.Count > 0)
        {
            var isTriggerFor = new Dictionary<int, List<int>>();
            foreach (var (f, triggers) in filteredBy)
                foreach (var tr in triggers)
                {
                    if (!isTriggerFor.TryGetValue(tr, out var l)) isTriggerFor[tr] = l = [];
                    l.Add(f);
                }
            var kept = 0;
            for (var i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];
                if (isTriggerFor.TryGetValue(tag.Ch, out var fs))
                    foreach (var f in fs) _armed[f] = true;
                if (filteredBy.ContainsKey(tag.Ch))
                {
                    if (!_armed.GetValueOrDefault(tag.Ch)) continue;
                    _armed[tag.Ch] = false;
                }
                tags[kept++] = tag;
            }
            tags.RemoveRange(kept, tags.Count - kept);
        }

        // Virtual channels in creation order; each one sees everything produced before it.
        foreach (var it in Iterators)
        {
            if (it.IsConsumer) continue;
            if (!activeSources.Contains(it))
            {
                it.Skip(t1);
                continue;
            }
            it.ChunkStart = t0;
            it.Transform(tags, t0, t1);
            _outputs.Clear();
            it.Pending.TakeBefore(t1, _outputs);
            if (_outputs.Count == 0) continue;
            _spare.Clear();
            Sim.MergeInto(tags, _outputs, _spare);
            (tags, _spare) = (_spare, tags);
        }
        _stream = tags;

        foreach (var consumer in consumers) consumer.Deliver(tags, t0, t1);
    }
}
