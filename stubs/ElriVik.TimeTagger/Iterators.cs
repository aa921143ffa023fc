// Stand-in for the instrument's device library ElriVik.TimeTagger, written from the program's calls
// (no vendor code). IteratorBase is the base of every measurement, virtual channel and simulation
// generator. A measurement built directly on a tagger starts at once (unless xtra_setAutoStart(false));
// one built on SynchronizedMeasurements.getTagger() waits for the group's start. startFor(duration)
// runs for that much simulated time (the simulated clock follows wall time), then stops by itself.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ElriVik.TimeTagger;

public abstract class IteratorBase : IDisposable
{
    internal readonly Engine E;
    internal SynchronizedMeasurements? Group;
    internal int[] InputChannels = [];
    internal int[] OutputChannels = [];
    internal bool IsConsumer = true;
    internal bool Running;
    internal long ChunkStart;
    internal readonly Outbox Pending = new();
    private long _runStart, _runEnd = long.MaxValue, _accumulated;
    private bool _started, _disposed;

    private protected IteratorBase(TimeTaggerBase tagger)
    {
        E = Engine.Of(tagger);
        Group = (tagger.GetInterfaceCPtr().Wrapper as SyncedTagger)?.Group;
    }

    /// <summary>Called at the end of a measurement's constructor: registers it and, if due, starts it.</summary>
    private protected void Attach(params int[] inputs)
    {
        lock (Sim.Gate)
        {
            CheckChannels(inputs);
            InputChannels = inputs.Where(c => c != TT.CHANNEL_UNUSED).Distinct().ToArray();
            E.AdvanceLocked();
            E.Iterators.Add(this);
            if (Group != null) Group.Members.Add(this);
            else if (E.AutoStart) StartLocked(long.MaxValue);
        }
    }

    /// <summary>Virtual channels: takes new channel numbers for the outputs (before <see cref="AttachChannels"/>).</summary>
    private protected int[] ReserveChannels(int outputCount)
    {
        lock (Sim.Gate)
        {
            IsConsumer = false;
            OutputChannels = Enumerable.Range(0, outputCount).Select(_ => E.AllocateChannel()).ToArray();
            return OutputChannels;
        }
    }

    /// <summary>Called at the end of a virtual channel's constructor: registers it; it runs at once.</summary>
    private protected void AttachChannels(params int[] inputs)
    {
        lock (Sim.Gate)
        {
            CheckChannels(inputs);
            InputChannels = inputs.Where(c => c != TT.CHANNEL_UNUSED).Distinct().ToArray();
            IsConsumer = false;
            E.AdvanceLocked();
            E.Iterators.Add(this);
            Running = true;
        }
    }

    private void CheckChannels(int[] inputs)
    {
        if (E.Disposed) throw new ObjectDisposedException("TimeTagger", "The tagger has been disposed.");
        foreach (var c in inputs)
            if (c != TT.CHANNEL_UNUSED && !E.IsKnown(c))
                throw new ArgumentException($"Invalid channel number {c}.");
    }

    // ---- hooks for the subclasses (called under Sim.Gate) ---------------------------------------------

    /// <summary>Measurements: tags[lo..hi) are the stream in [from, to).</summary>
    private protected virtual void Process(List<Tag> tags, int lo, int hi, long from, long to) { }

    /// <summary>Virtual channels: read the chunk, Emit the output tags (at or after the decision time).</summary>
    internal virtual void Transform(List<Tag> tags, long t0, long t1) { }

    /// <summary>Virtual channels: the stream up to t1 was not needed.</summary>
    internal virtual void Skip(long t1) => Pending.TakeBefore(t1, null);

    private protected virtual void ClearData() { }

    private protected virtual void OnDispose() { }

    /// <summary>First start after construction or clear: the time the data refer to.</summary>
    private protected virtual void OnStart(long at) { }

    private protected void Emit(long t, int channel)
    {
        Pending.Add(new Tag(Math.Max(t, ChunkStart), channel));
    }

    internal void Deliver(List<Tag> tags, long t0, long t1)
    {
        if (!Running) return;
        var from = Math.Max(t0, _runStart);
        var to = Math.Min(t1, _runEnd);
        if (to > from) Process(tags, Sim.LowerBound(tags, from), Sim.LowerBound(tags, to), from, to);
        if (t1 >= _runEnd)
        {
            _accumulated += _runEnd - _runStart;
            Running = false;
        }
    }

    internal void StartLocked(long duration)
    {
        if (E.Disposed) return;
        if (Running) _accumulated += E.Processed - _runStart;
        _runStart = E.Processed;
        _runEnd = duration == long.MaxValue || long.MaxValue - _runStart < duration ? long.MaxValue : _runStart + duration;
        Running = duration > 0;
        if (!_started)
        {
            _started = true;
            OnStart(_runStart);
        }
    }

    internal void StopLocked()
    {
        if (!Running) return;
        _accumulated += Math.Min(E.Processed, _runEnd) - _runStart;
        Running = false;
    }

    internal void ClearLocked()
    {
        ClearData();
        _accumulated = 0;
        _started = false;
        if (Running)
        {
            _runStart = E.Processed;
            _started = true;
            OnStart(_runStart);
        }
    }

    private protected long CaptureLocked() => _accumulated + (Running ? Math.Min(E.Processed, _runEnd) - _runStart : 0);

    /// <summary>Produces the stream up to now and reads under the simulation lock.</summary>
    private protected T Read<T>(Func<T> read)
    {
        lock (Sim.Gate)
        {
            E.AdvanceLocked();
            return read();
        }
    }

    // ---- public API -----------------------------------------------------------------------------------

    public void start()
    {
        lock (Sim.Gate) { E.AdvanceLocked(); StartLocked(long.MaxValue); }
    }

    /// <summary>Clears the data, then runs for <paramref name="capture_duration"/> ps.</summary>
    public void startFor(long capture_duration) => startFor(capture_duration, true);

    public void startFor(long capture_duration, bool clear)
    {
        if (capture_duration < 0) throw new ArgumentOutOfRangeException(nameof(capture_duration), capture_duration, "The capture duration must not be negative.");
        lock (Sim.Gate)
        {
            E.AdvanceLocked();
            if (clear) ClearLocked();
            StartLocked(capture_duration);
        }
    }

    public void stop()
    {
        lock (Sim.Gate) { E.AdvanceLocked(); StopLocked(); }
    }

    public void abort() => stop();

    public void clear()
    {
        lock (Sim.Gate) { E.AdvanceLocked(); ClearLocked(); }
    }

    public bool isRunning() => Read(() => Running);

    /// <summary>Waits until the measurement has stopped; <paramref name="timeout"/> in ps of wall time, negative = no limit.</summary>
    public bool waitUntilFinished(long timeout)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            if (!Read(() => Running)) return true;
            if (timeout >= 0 && watch.Elapsed.TotalSeconds * 1e12 >= timeout) return false;
            Thread.Sleep(5);
        }
    }

    /// <summary>Simulated time (ps) the measurement has captured since the last clear.</summary>
    public long getCaptureDuration() => Read(CaptureLocked);

    public void Dispose()
    {
        lock (Sim.Gate)
        {
            if (_disposed) return;
            _disposed = true;
            E.AdvanceLocked();
            StopLocked();
            Running = false;
            E.Iterators.Remove(this);
            Group?.Members.Remove(this);
            OnDispose();
        }
        GC.SuppressFinalize(this);
    }
}

/// <summary>Starts, stops and clears a group of measurements at the same simulated instant.</summary>
public class SynchronizedMeasurements : IDisposable
{
    private readonly Engine _engine;
    private readonly SyncedTagger _tagger;
    internal readonly List<IteratorBase> Members = [];

    public SynchronizedMeasurements(TimeTaggerBase tagger)
    {
        _engine = Engine.Of(tagger);
        _tagger = new SyncedTagger(tagger, this, _engine);
    }

    /// <summary>Measurements built on this tagger join the group and wait for its start.</summary>
    public TimeTaggerBase getTagger() => _tagger;

    private void All(Action<IteratorBase> action)
    {
        lock (Sim.Gate)
        {
            _engine.AdvanceLocked();
            foreach (var m in Members) action(m);
        }
    }

    public void clear() => All(m => m.ClearLocked());
    public void start() => All(m => m.StartLocked(long.MaxValue));

    public void startFor(long capture_duration)
    {
        if (capture_duration < 0) throw new ArgumentOutOfRangeException(nameof(capture_duration), capture_duration, "The capture duration must not be negative.");
        All(m => { m.ClearLocked(); m.StartLocked(capture_duration); });
    }

    public void stop() => All(m => m.StopLocked());

    public bool isRunning()
    {
        lock (Sim.Gate)
        {
            _engine.AdvanceLocked();
            return Members.Any(m => m.Running);
        }
    }

    public void Dispose()
    {
        lock (Sim.Gate)
        {
            foreach (var m in Members) m.Group = null;
            Members.Clear();
        }
        GC.SuppressFinalize(this);
    }
}

/// <summary>The tagger handed out by SynchronizedMeasurements.getTagger(): the device's settings, plus group membership.</summary>
internal sealed class SyncedTagger(TimeTaggerBase tagger, SynchronizedMeasurements group, Engine engine) : TimeTaggerBase, IEngineHost
{
    internal SynchronizedMeasurements Group { get; } = group;
    public Engine Engine { get; } = engine;

    HandleRef TimeTaggerBase.GetInterfaceCPtr() => Sim.Handle(this);
    HandleRef TimeTaggerSource.GetInterfaceCPtr() => Sim.Handle(this);
    public void Dispose() { }

    public void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods, bool wait_until_locked) => tagger.setSoftwareClock(input_channel, input_frequency, averaging_periods, wait_until_locked);
    public void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods) => tagger.setSoftwareClock(input_channel, input_frequency, averaging_periods);
    public void setSoftwareClock(int input_channel, double input_frequency) => tagger.setSoftwareClock(input_channel, input_frequency);
    public void setSoftwareClock(int input_channel) => tagger.setSoftwareClock(input_channel);
    public void disableSoftwareClock() => tagger.disableSoftwareClock();
    public SoftwareClockState getSoftwareClockState() => tagger.getSoftwareClockState();
    public uint getFence(bool alloc_fence) => tagger.getFence(alloc_fence);
    public uint getFence() => tagger.getFence();
    public bool waitForFence(uint fence, long timeout) => tagger.waitForFence(fence, timeout);
    public bool waitForFence(uint fence) => tagger.waitForFence(fence);
    public bool sync(long timeout) => tagger.sync(timeout);
    public bool sync() => tagger.sync();
    public int getInvertedChannel(int channel) => tagger.getInvertedChannel(channel);
    public bool isUnusedChannel(int channel) => tagger.isUnusedChannel(channel);
    public string getConfiguration() => tagger.getConfiguration();
    public int getRegistrations(int channel) => tagger.getRegistrations(channel);
    public bool isChannelRegistered(int channel) => tagger.isChannelRegistered(channel);
    public void xtra_setAutoStart(bool auto_start) => tagger.xtra_setAutoStart(auto_start);
    public bool xtra_getAutoStart() => tagger.xtra_getAutoStart();
    public void setInputDelay(int channel, long delay) => tagger.setInputDelay(channel, delay);
    public long getInputDelay(int channel) => tagger.getInputDelay(channel);
    public void setDelayHardware(int channel, long delay) => tagger.setDelayHardware(channel, delay);
    public long getDelayHardware(int channel) => tagger.getDelayHardware(channel);
    public long[] getDelayHardwareRange(int channel) => tagger.getDelayHardwareRange(channel);
    public void setDelaySoftware(int channel, long delay) => tagger.setDelaySoftware(channel, delay);
    public long getDelaySoftware(int channel) => tagger.getDelaySoftware(channel);
    public long setDeadtime(int channel, long deadtime) => tagger.setDeadtime(channel, deadtime);
    public long getDeadtime(int channel) => tagger.getDeadtime(channel);
    public long[] getDeadtimeRange(int channel) => tagger.getDeadtimeRange(channel);
    public void setConditionalFilter(int[] trigger, int[] filtered) => tagger.setConditionalFilter(trigger, filtered);
    public void clearConditionalFilter() => tagger.clearConditionalFilter();
    public int[] getConditionalFilterTrigger() => tagger.getConditionalFilterTrigger();
    public int[] getConditionalFilterFiltered() => tagger.getConditionalFilterFiltered();
    public void setEventDivider(int channel, uint divider) => tagger.setEventDivider(channel, divider);
    public uint getEventDivider(int channel) => tagger.getEventDivider(channel);
    public long getOverflows() => tagger.getOverflows();
    public long getOverflowsAndClear() => tagger.getOverflowsAndClear();
    public void clearOverflows() => tagger.clearOverflows();
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset, bool wait_until_locked) => tagger.setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset, wait_until_locked);
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset) => tagger.setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset);
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel) => tagger.setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel);
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant) => tagger.setReferenceClock(clock_channel, clock_frequency, time_constant);
    public void setReferenceClock(int clock_channel, double clock_frequency) => tagger.setReferenceClock(clock_channel, clock_frequency);
    public void setReferenceClock(int clock_channel) => tagger.setReferenceClock(clock_channel);
    public void disableReferenceClock() => tagger.disableReferenceClock();
    public ReferenceClockState getReferenceClockState() => tagger.getReferenceClockState();
}
