// Stand-in for the instrument's device library ElriVik.TimeTagger, written from the program's calls
// (no vendor code). Data objects returned by getDataObject()/getData(): snapshots of a measurement
// at the time of the call; rows of two-dimensional arrays are the measurement's channels.
namespace ElriVik.TimeTagger;

/// <summary>One level change in a <see cref="Scope"/> trace; time in ps after the trigger.</summary>
public sealed class Event
{
    internal Event(long time, State state)
    {
        this.time = time;
        this.state = state;
    }

    public long time { get; }
    public State state { get; }
}

public sealed class CounterData
{
    private readonly long[] _index, _time;
    private readonly int[,] _data;
    private readonly long _binwidth;

    internal CounterData(long[] index, long[] time, int[,] data, long binwidth)
    {
        _index = index;
        _time = time;
        _data = data;
        _binwidth = binwidth;
    }

    /// <summary>Bin start relative to the oldest bin shown (ps).</summary>
    public long[] getIndex() => (long[])_index.Clone();

    /// <summary>Bin start on the tagger's clock (ps).</summary>
    public long[] getTime() => (long[])_time.Clone();

    public int[,] getData() => (int[,])_data.Clone();

    /// <summary>Counts per second.</summary>
    public double[,] getDataNormalized()
    {
        var result = new double[_data.GetLength(0), _data.GetLength(1)];
        for (var r = 0; r < result.GetLength(0); r++)
            for (var c = 0; c < result.GetLength(1); c++)
                result[r, c] = _data[r, c] / (_binwidth * 1e-12);
        return result;
    }
}

public sealed class FrequencyCounterData
{
    private readonly long[] _index, _time;
    private readonly long[,] _periods;
    private readonly double[,] _cycles, _cyclesPerInterval, _instantaneous;
    private readonly long _interval, _origin;

    internal FrequencyCounterData(long[] index, long[] time, long[,] periods, double[,] cycles, double[,] cyclesPerInterval,
        double[,] instantaneous, long interval, long origin)
    {
        _index = index;
        _time = time;
        _periods = periods;
        _cycles = cycles;
        _cyclesPerInterval = cyclesPerInterval;
        _instantaneous = instantaneous;
        _interval = interval;
        _origin = origin;
    }

    /// <summary>Number of the sampling point since the start.</summary>
    public long[] getIndex() => (long[])_index.Clone();

    /// <summary>Time of the sampling point on the tagger's clock (ps).</summary>
    public long[] getTime() => (long[])_time.Clone();

    /// <summary>Whole periods (tags) counted between the start and the sampling point.</summary>
    public long[,] getPeriodsCount() => (long[,])_periods.Clone();

    /// <summary>Frequency (Hz) from the fitted phases of this and the previous sampling point.</summary>
    public double[,] getFrequency() => getFrequency(1_000_000_000_000);

    /// <summary>Cycles per <paramref name="time_scale"/> ps; a negative scale means per sampling interval.</summary>
    public double[,] getFrequency(long time_scale)
    {
        if (time_scale == 0) throw new ArgumentOutOfRangeException(nameof(time_scale), "The time scale must not be 0.");
        var factor = time_scale < 0 ? 1.0 : (double)time_scale / _interval;
        return Map(_cyclesPerInterval, v => v * factor);
    }

    /// <summary>Phase of the signal at the sampling point, as fraction of a cycle in [0, 1).</summary>
    public double[,] getPhase() => Map(_cycles, v => v - Math.Floor(v));

    /// <summary>Fitted cycles since the start minus those of a reference of the given frequency (Hz).</summary>
    public double[,] getPhase(double reference_frequency)
    {
        var result = new double[_cycles.GetLength(0), _cycles.GetLength(1)];
        for (var r = 0; r < result.GetLength(0); r++)
            for (var c = 0; c < result.GetLength(1); c++)
                result[r, c] = _cycles[r, c] - reference_frequency * (_time[c] - _origin) * 1e-12;
        return result;
    }

    /// <summary>Frequency (Hz) from the slope of the fit within the fitting window.</summary>
    public double[,] getFrequencyInstantaneous() => (double[,])_instantaneous.Clone();

    private static double[,] Map(double[,] source, Func<double, double> f)
    {
        var result = new double[source.GetLength(0), source.GetLength(1)];
        for (var r = 0; r < result.GetLength(0); r++)
            for (var c = 0; c < result.GetLength(1); c++)
                result[r, c] = f(source[r, c]);
        return result;
    }
}

public sealed class FrequencyStabilityData
{
    private readonly double[] _tau, _adev, _hdev, _mdev, _traceIndex, _traceFrequency, _tracePhase;

    internal FrequencyStabilityData(double[] tau, double[] adev, double[] hdev, double[] mdev,
        double[] traceIndex, double[] traceFrequency, double[] tracePhase)
    {
        _tau = tau;
        _adev = adev;
        _hdev = hdev;
        _mdev = mdev;
        _traceIndex = traceIndex;
        _traceFrequency = traceFrequency;
        _tracePhase = tracePhase;
    }

    /// <summary>Averaging times (s).</summary>
    public double[] getTau() => (double[])_tau.Clone();
    public double[] getADEV() => (double[])_adev.Clone();
    public double[] getHDEV() => (double[])_hdev.Clone();
    public double[] getMDEV() => (double[])_mdev.Clone();
    /// <summary>ADEV scaled to the time domain: tau * ADEV / sqrt(3) (s).</summary>
    public double[] getADEVScaled() => _adev.Select((v, i) => v * _tau[i] / Math.Sqrt(3)).ToArray();
    /// <summary>HDEV scaled to the time domain: tau * HDEV / sqrt(3) (s).</summary>
    public double[] getHDEVScaled() => _hdev.Select((v, i) => v * _tau[i] / Math.Sqrt(3)).ToArray();
    /// <summary>Time deviation: tau * MDEV / sqrt(3) (s).</summary>
    public double[] getTDEV() => _mdev.Select((v, i) => v * _tau[i] / Math.Sqrt(3)).ToArray();
    /// <summary>Time of each trace point since the first averaged tag (s).</summary>
    public double[] getTraceIndex() => (double[])_traceIndex.Clone();
    /// <summary>Fractional frequency deviation from the mean frequency.</summary>
    public double[] getTraceFrequency() => (double[])_traceFrequency.Clone();
    /// <summary>Frequency (Hz) of each trace point, given the nominal frequency of the signal.</summary>
    public double[] getTraceFrequencyAbsolute(double nominal_frequency) => _traceFrequency.Select(y => nominal_frequency * (1 + y)).ToArray();
    /// <summary>Time error against the mean period (s).</summary>
    public double[] getTracePhase() => (double[])_tracePhase.Clone();
}

public sealed class HeraldedG2Data
{
    private readonly long[] _index;
    private readonly double[] _g2;

    internal HeraldedG2Data(long[] index, double[] g2)
    {
        _index = index;
        _g2 = g2;
    }

    public long[] getIndex() => (long[])_index.Clone();
    public double[] getG2() => (double[])_g2.Clone();
}

public sealed class Histogram2DData
{
    private readonly long[] _index1, _index2;
    private readonly int[,] _data;
    private readonly double[,] _normalized;

    internal Histogram2DData(long[] index1, long[] index2, int[,] data, double[,] normalized)
    {
        _index1 = index1;
        _index2 = index2;
        _data = data;
        _normalized = normalized;
    }

    /// <summary>Bin times (ps) along dimension 0 (stop channel 1) or 1 (stop channel 2).</summary>
    public long[] getIndex(int dim) => dim switch
    {
        0 => (long[])_index1.Clone(),
        1 => (long[])_index2.Clone(),
        _ => throw new ArgumentOutOfRangeException(nameof(dim), dim, "The dimension must be 0 or 1."),
    };

    public int[,] getData() => (int[,])_data.Clone();
    public double[,] getDataNormalized() => (double[,])_normalized.Clone();
}

public sealed class HistogramLogBinsData
{
    private readonly ulong[] _counts;
    private readonly double[] _g2, _normalization;

    internal HistogramLogBinsData(ulong[] counts, double[] g2, double[] normalization)
    {
        _counts = counts;
        _g2 = g2;
        _normalization = normalization;
    }

    public ulong[] getCounts() => (ulong[])_counts.Clone();
    public double[] getG2() => (double[])_g2.Clone();
    /// <summary>Counts expected per bin for uncorrelated start and click signals.</summary>
    public double[] getG2Normalization() => (double[])_normalization.Clone();
}

public sealed class PhaseNoiseData
{
    private readonly double[] _offset, _phaseNoise;

    internal PhaseNoiseData(double[] offset, double[] phaseNoise)
    {
        _offset = offset;
        _phaseNoise = phaseNoise;
    }

    /// <summary>Offset frequencies (Hz).</summary>
    public double[] getOffset() => (double[])_offset.Clone();

    /// <summary>Single-sideband phase noise (dBc/Hz).</summary>
    public double[] getPhaseNoise() => (double[])_phaseNoise.Clone();
}

public sealed class PulsePerSecondData
{
    private readonly long[] _indices;
    private readonly string[] _utcDates;
    private readonly bool[] _status;
    private readonly double[] _referenceOffsets;
    private readonly double[,] _signalOffsets;

    internal PulsePerSecondData(long[] indices, string[] utcDates, bool[] status, double[] referenceOffsets, double[,] signalOffsets)
    {
        _indices = indices;
        _utcDates = utcDates;
        _status = status;
        _referenceOffsets = referenceOffsets;
        _signalOffsets = signalOffsets;
    }

    public long[] getIndices() => (long[])_indices.Clone();
    public string[] getUtcDates() => (string[])_utcDates.Clone();
    /// <summary>True where every signal channel had a pulse within half a second of the reference pulse.</summary>
    public bool[] getStatus() => (bool[])_status.Clone();
    /// <summary>Spacing of the reference pulse from the previous one, minus one second (s).</summary>
    public double[] getReferenceOffsets() => (double[])_referenceOffsets.Clone();
    /// <summary>[pulse, signal channel]: signal pulse minus reference pulse (s), NaN if missing.</summary>
    public double[,] getSignalOffsets() => (double[,])_signalOffsets.Clone();
}

public sealed class TimeTagStreamBuffer
{
    private readonly long[] _timestamps;
    private readonly int[] _channels;

    internal TimeTagStreamBuffer(long[] timestamps, int[] channels)
    {
        _timestamps = timestamps;
        _channels = channels;
    }

    /// <summary>Number of tags in the buffer.</summary>
    public long size => _timestamps.Length;

    public long[] getTimestamps() => (long[])_timestamps.Clone();
    public int[] getChannels() => (int[])_channels.Clone();
}
