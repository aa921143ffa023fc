// Stand-in for the instrument's device library ElriVik.TimeTagger, written from the program's calls
// (no vendor code). Simulation generators: virtual channels that make or transform photon-like
// signals. Times are given in seconds and rates in Hz; every random choice comes from a generator
// seeded with the output channel number, so a chain of generators gives the same stream each run.
namespace ElriVik.TimeTagger.Experimental;

internal static class Gen
{
    internal static Random Rng(int channel, int salt) => new(unchecked(channel * 7919 + salt));

    internal static long Positive(double seconds, string name)
    {
        if (!(seconds > 0)) throw new ArgumentOutOfRangeException(name, seconds, $"{name} must be positive.");
        return Math.Max(1, Sim.Ps(seconds));
    }

    internal static double Probability(double p, string name) =>
        p is >= 0 and <= 1 ? p : throw new ArgumentOutOfRangeException(name, p, $"{name} must lie within [0, 1].");

    internal static long Poisson(Random rng, double mean)
    {
        if (mean <= 0) return 0;
        if (mean > 30) return Math.Max(0, (long)Math.Round(mean + Math.Sqrt(mean) * Sim.Gaussian(rng)));
        var limit = Math.Exp(-mean);
        long k = 0;
        var p = rng.NextDouble();
        while (p > limit)
        {
            k++;
            p *= rng.NextDouble();
        }
        return k;
    }
}

/// <summary>A single emitter: it waits an exponential time (mean excitation_time) to be excited, then an
/// exponential time (mean lifetime) to emit one tag, and starts over.</summary>
public class TwoStateExponentialSignalGenerator : IteratorBase
{
    private readonly double _excitation, _lifetime;
    private readonly int _channel;
    private readonly Random _rng;
    private long _next = long.MinValue;

    public TwoStateExponentialSignalGenerator(TimeTaggerBase tagger, double excitation_time, double lifetime) : base(tagger)
    {
        _excitation = Gen.Positive(excitation_time, nameof(excitation_time));
        _lifetime = Gen.Positive(lifetime, nameof(lifetime));
        _channel = ReserveChannels(1)[0];
        _rng = Gen.Rng(_channel, 1);
        AttachChannels();
    }

    private long Cycle() => Math.Max(1, (long)Math.Round(Sim.Exponential(_rng, _excitation) + Sim.Exponential(_rng, _lifetime)));

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        if (_next < t0) _next = t0 + Cycle();
        while (_next < t1)
        {
            Emit(_next, _channel);
            _next += Cycle();
        }
    }

    internal override void Skip(long t1)
    {
        base.Skip(t1);
        _next = long.MinValue;
    }

    public int getChannel() => _channel;
}

/// <summary>Events at exponential intervals of mean 1/rate; with a base channel, each event is the first
/// base tag after the exponential wait.</summary>
public class ExponentialSignalGenerator : IteratorBase
{
    private readonly double _mean;
    private readonly int _base, _channel;
    private readonly Random _rng;
    private long _next = long.MinValue;

    public ExponentialSignalGenerator(TimeTaggerBase tagger, double rate, int base_channel) : base(tagger)
    {
        if (!(rate > 0)) throw new ArgumentOutOfRangeException(nameof(rate), rate, "The rate must be positive.");
        _mean = 1e12 / rate;
        _base = base_channel;
        _channel = ReserveChannels(1)[0];
        _rng = Gen.Rng(_channel, 2);
        AttachChannels(base_channel);
    }

    private long Wait() => Math.Max(1, (long)Math.Round(Sim.Exponential(_rng, _mean)));

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        if (_next == long.MinValue) _next = t0 + Wait();
        if (_base == TT.CHANNEL_UNUSED)
        {
            while (_next < t1)
            {
                Emit(_next, _channel);
                _next += Wait();
            }
            return;
        }
        foreach (var tag in tags)
        {
            if (tag.Ch != _base || tag.T < _next) continue;
            Emit(tag.T, _channel);
            _next = tag.T + Wait();
        }
    }

    internal override void Skip(long t1)
    {
        base.Skip(t1);
        _next = long.MinValue;
    }

    public int getChannel() => _channel;
}

/// <summary>Sends each input tag to the left output with probability ratio, else to the right output.</summary>
public class SimSignalSplitter : IteratorBase
{
    private readonly int _input;
    private readonly double _ratio;
    private readonly Random _rng;

    public SimSignalSplitter(TimeTaggerBase tagger, int input_channel, double ratio) : base(tagger)
    {
        _input = input_channel;
        _ratio = Gen.Probability(ratio, nameof(ratio));
        var outputs = ReserveChannels(2);
        _rng = Gen.Rng(outputs[0], 3);
        AttachChannels(input_channel);
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        foreach (var tag in tags)
            if (tag.Ch == _input) Emit(tag.T, _rng.NextDouble() < _ratio ? OutputChannels[0] : OutputChannels[1]);
    }

    public int getLeftChannel() => OutputChannels[0];
    public int getRightChannel() => OutputChannels[1];
}

/// <summary>A detector: each input tag is detected with probability efficiency; dark counts come at
/// dark_count_rate; every click comes 10 ns late plus Gaussian jitter (sigma = jitter, cut at 10 ns);
/// a click within deadtime after the previous click is lost.</summary>
public class SimDetector : IteratorBase
{
    private const long Latency = 10_000;
    private readonly int _input, _channel;
    private readonly double _efficiency, _darkMean, _sigma;
    private readonly long _deadtime;
    private readonly Random _detect, _dark;
    private readonly PriorityQueue<long, long> _candidates = new();
    private long _nextDark = long.MinValue, _last = long.MinValue;

    public SimDetector(TimeTaggerBase tagger, int input_channel, double efficiency, double dark_count_rate, double jitter, double deadtime) : base(tagger)
    {
        _input = input_channel;
        _efficiency = Gen.Probability(efficiency, nameof(efficiency));
        if (dark_count_rate < 0) throw new ArgumentOutOfRangeException(nameof(dark_count_rate), dark_count_rate, "Must not be negative.");
        if (jitter < 0) throw new ArgumentOutOfRangeException(nameof(jitter), jitter, "Must not be negative.");
        if (deadtime < 0) throw new ArgumentOutOfRangeException(nameof(deadtime), deadtime, "Must not be negative.");
        _darkMean = dark_count_rate > 0 ? 1e12 / dark_count_rate : 0;
        _sigma = jitter * 1e12;
        _deadtime = Sim.Ps(deadtime);
        _channel = ReserveChannels(1)[0];
        _detect = Gen.Rng(_channel, 4);
        _dark = Gen.Rng(_channel, 5);
        AttachChannels(input_channel);
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        foreach (var tag in tags)
        {
            if (tag.Ch != _input || _detect.NextDouble() >= _efficiency) continue;
            var shift = (long)Math.Round(Math.Clamp(_sigma * Sim.Gaussian(_detect), -Latency, Latency));
            var click = tag.T + Latency + shift;
            _candidates.Enqueue(click, click);
        }
        if (_darkMean > 0)
        {
            if (_nextDark < t0) _nextDark = t0 + (long)Sim.Exponential(_dark, _darkMean);
            while (_nextDark < t1)
            {
                _candidates.Enqueue(_nextDark + Latency, _nextDark + Latency);
                _nextDark += Math.Max(1, (long)Sim.Exponential(_dark, _darkMean));
            }
        }
        while (_candidates.TryPeek(out var click, out _) && click < t1)
        {
            _candidates.Dequeue();
            if (_last != long.MinValue && click - _last < _deadtime) continue;
            _last = click;
            Emit(click, _channel);
        }
    }

    internal override void Skip(long t1)
    {
        base.Skip(t1);
        while (_candidates.TryPeek(out var click, out _) && click < t1) _candidates.Dequeue();
        _nextDark = long.MinValue;
    }

    public int getChannel() => _channel;
}

/// <summary>A pulse every period with Gaussian jitter (sigma = jitter, cut at 6 sigma); a fixed function of time.</summary>
public class GaussianSignalGenerator : IteratorBase
{
    private readonly long _period;
    private readonly double _sigma;
    private readonly int _channel;

    public GaussianSignalGenerator(TimeTaggerBase tagger, double period, double jitter) : base(tagger)
    {
        _period = Gen.Positive(period, nameof(period));
        if (jitter < 0) throw new ArgumentOutOfRangeException(nameof(jitter), jitter, "Must not be negative.");
        _sigma = jitter * 1e12;
        _channel = ReserveChannels(1)[0];
        AttachChannels();
    }

    private long Time(long k)
    {
        var h = Sim.Mix((ulong)k ^ ((ulong)(uint)_channel << 40));
        var u1 = ((h >> 11) + 1.0) / 9007199254740993.0;
        var u2 = (Sim.Mix(h) >> 11) / 9007199254740992.0;
        var g = Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        return k * _period + (long)Math.Round(Math.Clamp(g, -6, 6) * _sigma);
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        var margin = (long)Math.Ceiling(6 * _sigma) + 1;
        for (var k = Sim.FloorDiv(t0 - margin, _period); k <= Sim.FloorDiv(t1 + margin, _period); k++)
        {
            var t = Time(k);
            if (t >= t0 && t < t1) Emit(t, _channel);
        }
    }

    public int getChannel() => _channel;
}

/// <summary>Each input tag, with the given probability, gives one tag an exponential time (mean lifetime) later.</summary>
public class SimLifetime : IteratorBase
{
    private readonly int _input, _channel;
    private readonly double _lifetime, _probability;
    private readonly Random _rng;

    public SimLifetime(TimeTaggerBase tagger, int input_channel, double lifetime, double probability) : base(tagger)
    {
        _input = input_channel;
        _lifetime = Gen.Positive(lifetime, nameof(lifetime));
        _probability = Gen.Probability(probability, nameof(probability));
        _channel = ReserveChannels(1)[0];
        _rng = Gen.Rng(_channel, 6);
        AttachChannels(input_channel);
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        foreach (var tag in tags)
            if (tag.Ch == _input && _rng.NextDouble() < _probability)
                Emit(tag.T + (long)Math.Round(Sim.Exponential(_rng, _lifetime)), _channel);
    }

    public int getChannel() => _channel;
}

/// <summary>Photons of a dynamic-light-scattering signal: the intensity is |E|^2 of a complex Gaussian
/// field whose correlation decays with 2*decay_time, so the intensity correlation g2 - 1 decays with
/// decay_time; mean count rate countrate.</summary>
public class DlsSignalGenerator : IteratorBase
{
    private readonly double _rate, _rho;
    private readonly long _step;
    private readonly int _channel;
    private readonly Random _rng;
    private double _re, _im;
    private long _stepStart = long.MinValue;

    public DlsSignalGenerator(TimeTaggerBase tagger, double decay_time, double countrate) : base(tagger)
    {
        Gen.Positive(decay_time, nameof(decay_time));
        if (!(countrate > 0)) throw new ArgumentOutOfRangeException(nameof(countrate), countrate, "The count rate must be positive.");
        _rate = countrate;
        _step = Math.Max(10_000, Sim.Ps(decay_time / 20));
        _rho = Math.Exp(-_step * 1e-12 / (2 * decay_time));
        _channel = ReserveChannels(1)[0];
        _rng = Gen.Rng(_channel, 7);
        _re = Sim.Gaussian(_rng) * Math.Sqrt(0.5);
        _im = Sim.Gaussian(_rng) * Math.Sqrt(0.5);
        AttachChannels();
    }

    internal override void Transform(List<Tag> tags, long t0, long t1)
    {
        if (_stepStart < t0) _stepStart = t0;
        var spread = Math.Sqrt((1 - _rho * _rho) / 2);
        while (_stepStart < t1)
        {
            var intensity = _re * _re + _im * _im;
            var photons = Gen.Poisson(_rng, _rate * intensity * _step * 1e-12);
            for (var i = 0; i < photons; i++) Emit(_stepStart + (long)(_rng.NextDouble() * _step), _channel);
            _re = _rho * _re + spread * Sim.Gaussian(_rng);
            _im = _rho * _im + spread * Sim.Gaussian(_rng);
            _stepStart += _step;
        }
    }

    internal override void Skip(long t1)
    {
        base.Skip(t1);
        _stepStart = long.MinValue;
    }

    public int getChannel() => _channel;
}
