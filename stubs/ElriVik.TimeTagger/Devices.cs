// Stand-in for the instrument's device library ElriVik.TimeTagger, written from the program's calls
// (no vendor code). The simulated devices:
//  * TimeTagger: the local device "SIM-0001", model "Simulated Time Tagger", inputs 1-8, each with a
//    test signal that can be switched on; settings read back what was set. It carries no licence
//    (getDeviceLicense() is the empty JSON list "[]").
//  * TimeTaggerVirtual: inputs 1-4 always carry the pulse train; no hardware settings. Both share
//    SimulatedTagger, which hands the TimeTaggerBase and TimeTaggerSource calls on to the device core.
//  * NetworkTagger (a TimeTaggerNetwork): a client of servers started in this process; its stream is
//    produced from the server devices' signals, so settings made through it act on those devices.
//    Once a server stops, calls throw "Disconnected while processing the request.".
using System.Runtime.InteropServices;

namespace ElriVik.TimeTagger;

/// <summary>What the local and the virtual simulated device share: the settings core, the engine that
/// produces their stream, and the TimeTaggerBase and TimeTaggerSource calls, handed on to those two.</summary>
public abstract class SimulatedTagger : TimeTaggerBase, IEngineHost
{
    internal readonly DeviceCore Core;
    private protected readonly Engine _engine;

    private protected SimulatedTagger(DeviceCore core)
    {
        Core = core;
        _engine = new Engine();
        _engine.Attach(Core, Core.GetChannelList(null).Select(c => (c, c)));
        Core.Primary = _engine;
    }

    Engine IEngineHost.Engine => _engine;
    HandleRef TimeTaggerBase.GetInterfaceCPtr() => Sim.Handle(this);
    HandleRef TimeTaggerSource.GetInterfaceCPtr() => Sim.Handle(this);

    public virtual void Dispose()
    {
        lock (Sim.Gate)
        {
            _engine.Dispose();
            Core.Disposed = true;
        }
        GC.SuppressFinalize(this);
    }

    // ---- TimeTaggerBase -------------------------------------------------------------------------------

    public void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods, bool wait_until_locked) => Core.SetSoftwareClock(input_channel, input_frequency, averaging_periods, wait_until_locked);
    public void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods) => setSoftwareClock(input_channel, input_frequency, averaging_periods, true);
    public void setSoftwareClock(int input_channel, double input_frequency) => setSoftwareClock(input_channel, input_frequency, 1000, true);
    public void setSoftwareClock(int input_channel) => setSoftwareClock(input_channel, 10e6, 1000, true);
    public void disableSoftwareClock() => Core.DisableSoftwareClock();
    public SoftwareClockState getSoftwareClockState() => Core.GetSoftwareClockState();
    public uint getFence(bool alloc_fence) => _engine.GetFence(alloc_fence);
    public uint getFence() => _engine.GetFence(true);
    public bool waitForFence(uint fence, long timeout) => _engine.WaitForFence(fence);
    public bool waitForFence(uint fence) => _engine.WaitForFence(fence);
    public bool sync(long timeout) => _engine.Sync();
    public bool sync() => _engine.Sync();
    public int getInvertedChannel(int channel) => _engine.GetInvertedChannel(channel);
    public bool isUnusedChannel(int channel) => channel == TT.CHANNEL_UNUSED;
    public string getConfiguration() => _engine.GetConfiguration();
    public int getRegistrations(int channel) => _engine.GetRegistrations(channel);
    public bool isChannelRegistered(int channel) => _engine.GetRegistrations(channel) > 0;
    public void xtra_setAutoStart(bool auto_start) { lock (Sim.Gate) _engine.AutoStart = auto_start; }
    public bool xtra_getAutoStart() { lock (Sim.Gate) return _engine.AutoStart; }

    // ---- TimeTaggerSource -----------------------------------------------------------------------------

    public void setInputDelay(int channel, long delay) => Core.SetInputDelay(channel, delay);
    public long getInputDelay(int channel) => Core.GetInputDelay(channel);
    public void setDelayHardware(int channel, long delay) => Core.SetDelayHardware(channel, delay);
    public long getDelayHardware(int channel) => Core.GetDelayHardware(channel);
    public long[] getDelayHardwareRange(int channel) => Core.GetDelayHardwareRange(channel);
    public void setDelaySoftware(int channel, long delay) => Core.SetDelaySoftware(channel, delay);
    public long getDelaySoftware(int channel) => Core.GetDelaySoftware(channel);
    public long setDeadtime(int channel, long deadtime) => Core.SetDeadtime(channel, deadtime);
    public long getDeadtime(int channel) => Core.GetDeadtime(channel);
    public long[] getDeadtimeRange(int channel) => Core.GetDeadtimeRange(channel);
    public void setConditionalFilter(int[] trigger, int[] filtered) => Core.SetConditionalFilter(trigger, filtered);
    public void clearConditionalFilter() => Core.ClearConditionalFilter();
    public int[] getConditionalFilterTrigger() => Core.GetConditionalFilterTrigger();
    public int[] getConditionalFilterFiltered() => Core.GetConditionalFilterFiltered();
    public void setEventDivider(int channel, uint divider) => Core.SetEventDivider(channel, divider);
    public uint getEventDivider(int channel) => Core.GetEventDivider(channel);
    public long getOverflows() => 0;
    public long getOverflowsAndClear() => 0;
    public void clearOverflows() { }
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset, bool wait_until_locked) => Core.SetReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset, wait_until_locked);
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset) => setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset, true);
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel) => setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, 0, true);
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant) => setReferenceClock(clock_channel, clock_frequency, time_constant, TT.CHANNEL_UNUSED, 0, true);
    public void setReferenceClock(int clock_channel, double clock_frequency) => setReferenceClock(clock_channel, clock_frequency, 1e-3, TT.CHANNEL_UNUSED, 0, true);
    public void setReferenceClock(int clock_channel) => setReferenceClock(clock_channel, 10e6, 1e-3, TT.CHANNEL_UNUSED, 0, true);
    public void disableReferenceClock() => Core.DisableReferenceClock();
    public ReferenceClockState getReferenceClockState() => Core.GetReferenceClockState();

}

public class TimeTagger : SimulatedTagger, TimeTaggerHardware
{
    private Servers.Entry? _server;

    internal TimeTagger(string serial, Resolution resolution)
        : base(new DeviceCore(serial, "Simulated Time Tagger", 8, false, resolution))
    {
    }

    HandleRef TimeTaggerHardware.GetInterfaceCPtr() => Sim.Handle(this);

    // ---- device -------------------------------------------------------------------------------------

    /// <summary>Back to the default settings: test signals off, no delays, minimal dead time, no filter.</summary>
    public void reset() => Core.Reset();

    /// <summary>The simulated stream does not travel over Ethernet; the link settings are only checked.</summary>
    public void xtra_enableStreamInterfaceUDP(string pcIp, string pcMac, string taggerIp, int mtu)
    {
        ArgumentNullException.ThrowIfNull(pcIp);
        ArgumentNullException.ThrowIfNull(pcMac);
        ArgumentNullException.ThrowIfNull(taggerIp);
        if (mtu <= 0) throw new ArgumentOutOfRangeException(nameof(mtu), mtu, "The MTU must be positive.");
    }

    /// <summary>Starts a server that TT.createTimeTaggerNetwork("127.0.0.1:PORT") reaches in this process; it
    /// accepts TCP connections on the loopback at that port until it stops.
    /// An empty channel list exports every input; exporting an input exports both its edges.</summary>
    public void startServer(AccessMode mode, int[] channels, uint port)
    {
        ArgumentNullException.ThrowIfNull(channels);
        var inputs = channels.Select(Core.Input).Distinct().ToArray();
        var exported = inputs.Length == 0 ? Core.GetChannelList(null) : inputs.Concat(inputs.Select(n => -n)).ToArray();
        lock (Sim.Gate)
        {
            if (Core.Disposed) throw new ObjectDisposedException(nameof(TimeTagger));
            if (_server is { Running: true }) throw new ApplicationException("A server is already running on this Time Tagger.");
            _server = Servers.Start(this, mode, exported, port);
        }
        TT.Log(LogLevel.Info, $"Time Tagger server started on port {port}", "server");
    }

    public bool isServerRunning()
    {
        lock (Sim.Gate) return _server is { Running: true };
    }

    public void stopServer()
    {
        Servers.Entry? entry;
        lock (Sim.Gate)
        {
            entry = _server;
            _server = null;
        }
        if (entry == null) return;
        Servers.Stop(entry);
        TT.Log(LogLevel.Info, $"Time Tagger server on port {entry.Port} stopped", "server");
    }

    public override void Dispose()
    {
        stopServer();
        base.Dispose();
    }

    // ---- TimeTaggerHardware ---------------------------------------------------------------------------

    public void setTriggerLevel(int channel, double voltage) => Core.SetTriggerLevel(channel, voltage);
    public double getTriggerLevel(int channel) => Core.GetTriggerLevel(channel);
    public long getHardwareDelayCompensation(int channel) => Core.GetHardwareDelayCompensation(channel);
    public void setHardwareDelayCompensationActive(bool use_compensation) => Core.SetHardwareDelayCompensationActive(use_compensation);
    public void setInputImpedanceHigh(int channel, bool high_impedance) => Core.SetInputImpedanceHigh(channel, high_impedance);
    public bool getInputImpedanceHigh(int channel) => Core.GetInputImpedanceHigh(channel);
    public void setInputHysteresis(int channel, int value) => Core.SetInputHysteresis(channel, value);
    public int getInputHysteresis(int channel) => Core.GetInputHysteresis(channel);
    public void setNormalization(int[] channels, bool state) => Core.SetNormalization(channels, state);
    public bool getNormalization(int channel) => Core.GetNormalization(channel);
    public string getSerial() => Core.Serial;
    public string getModel() => Core.Model;
    public string getPcbVersion() => "SIM";
    public string getFirmwareVersion() => "SIM-1";
    public double[] getDACRange() => [DeviceCore.MinTriggerLevel, DeviceCore.MaxTriggerLevel];
    public double[] getTriggerLevelRange(int channel) => Core.GetTriggerLevelRange(channel);
    public int[] getChannelList(ChannelEdge type) => Core.GetChannelList(type);
    public int[] getChannelList() => Core.GetChannelList(null);
    public void setHardwareBufferSize(int size) => Core.SetHardwareBufferSize(size);
    public int getHardwareBufferSize() => Core.GetHardwareBufferSize();
    public void setHardwareBuffer(ulong lower_threshold, ulong upper_threshold) => Core.SetHardwareBuffer(lower_threshold, upper_threshold);
    public ulong[] getHardwareBufferConfig() => Core.GetHardwareBufferConfig();
    public long getPsPerClock() => DeviceCore.PsPerClock;
    public void setStreamBlockSize(int max_events, int max_latency) => Core.SetStreamBlockSize(max_events, max_latency);
    public int getStreamBlockSizeEvents() => Core.GetStreamBlockSizeEvents();
    public int getStreamBlockSizeLatency() => Core.GetStreamBlockSizeLatency();
    public void setTestSignal(int channel, bool enabled) => Core.SetTestSignal([channel], enabled);
    public void setTestSignal(int[] channel, bool enabled) => Core.SetTestSignal(channel, enabled);
    public bool getTestSignal(int channel) => Core.GetTestSignal(channel);
    public void setTestSignalDivider(int divider) => Core.SetTestSignalDivider(divider);
    public int getTestSignalDivider() => Core.GetTestSignalDivider();
    public string getDeviceLicense() => "[]";
    public string getSensorData() => "{}";
    public void disableLEDs(bool disabled) => Core.DisableLEDs(disabled);
    public void setLED(uint bitmask) => Core.SetLED(bitmask);
    public void setSoundFrequency(uint freq_hz) => Core.SetSoundFrequency(freq_hz);
    public void setTimeTaggerNetworkStreamCompression(bool active) => Core.SetCompression(active);
    public void setInternalClockTrim(double frequency_offset_ppm) => Core.SetInternalClockTrim(frequency_offset_ppm);
    public double getInternalClockTrim() => Core.GetInternalClockTrim();
    public long[,] getInputCounters() => Core.GetInputCounters();
    public double[,] getInputCountrates(long count_window) => Core.GetInputCountrates(count_window);
    public double[,] getInputCountrates() => Core.GetInputCountrates(1_000_000_000_000);
    public void enableFeedForward(string config) => Core.EnableFeedForward(config);
    public void disableFeedForward() => Core.DisableFeedForward();
    public string getFeedForwardConfiguration() => Core.GetFeedForwardConfiguration();
}

/// <summary>The virtual tagger: inputs 1-4 carry the pulse train from the start.</summary>
public class TimeTaggerVirtual : SimulatedTagger
{
    internal TimeTaggerVirtual()
        : base(new DeviceCore("Virtual", "Time Tagger Virtual", 4, true, Resolution.Standard))
    {
    }

    /// <summary>Sets how fast the simulated clock runs compared with wall time (1 = real time, 0 = paused).</summary>
    public void run(double speed) => _engine.SetSpeed(speed);
}

/// <summary>A client of servers running in this process. Server i's channel s is client channel s
/// (i = 0) or ±(|s| + 100 i); client delays shift the client's own stream only.</summary>
internal sealed class NetworkTagger : TimeTaggerNetwork, IEngineHost
{
    private const string Disconnected = "Disconnected while processing the request.";
    private readonly (string Address, Servers.Entry Entry)[] _servers;
    private readonly Engine _engine;

    internal NetworkTagger((string Address, Servers.Entry Entry)[] servers)
    {
        _servers = servers;
        _engine = new Engine();
        for (var i = 0; i < servers.Length; i++)
        {
            var index = i;
            _engine.Attach(servers[i].Entry.Host.Core, servers[i].Entry.Channels.Select(s => (ClientChannel(index, s), s)));
        }
        _engine.Alive = () => Connected;
    }

    internal static int ClientChannel(int index, int serverChannel) =>
        index == 0 ? serverChannel : Math.Sign(serverChannel) * (Math.Abs(serverChannel) + 100 * index);

    private bool Connected
    {
        get
        {
            lock (Sim.Gate) return _servers.All(s => s.Entry.Running && !s.Entry.Host.Core.Disposed) && !_engine.Disposed;
        }
    }

    private Engine E => Connected ? _engine : throw new ApplicationException(Disconnected);
    private DeviceCore Core0 => Connected ? _servers[0].Entry.Host.Core : throw new ApplicationException(Disconnected);
    private (DeviceCore Core, int Ch) M(int channel) => E.Map(channel);

    Engine IEngineHost.Engine => _engine;
    HandleRef TimeTaggerNetwork.GetInterfaceCPtr() => Sim.Handle(this);
    HandleRef TimeTaggerBase.GetInterfaceCPtr() => Sim.Handle(this);
    HandleRef TimeTaggerSource.GetInterfaceCPtr() => Sim.Handle(this);
    HandleRef TimeTaggerHardware.GetInterfaceCPtr() => Sim.Handle(this);

    public void Dispose() => _engine.Dispose();

    // ---- TimeTaggerNetwork ----------------------------------------------------------------------------

    public bool isConnected() => Connected;

    public TimeTaggerServer getServer(string ip_address)
    {
        var index = Array.FindIndex(_servers, s => string.Equals(s.Address.Trim(), ip_address?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0) throw new ArgumentException($"Not connected to a server at '{ip_address}'.", nameof(ip_address));
        return new ServerView(this, index, _servers[index].Address.Trim(), _servers[index].Entry);
    }

    public TimeTaggerServer[] getServers() =>
        _servers.Select((s, i) => (TimeTaggerServer)new ServerView(this, i, s.Address.Trim(), s.Entry)).ToArray();

    public void setDelayClient(int channel, long time)
    {
        lock (Sim.Gate)
        {
            M(channel);
            _engine.AdvanceLocked();
            _engine.ClientDelay[channel] = time;
        }
    }

    public long getDelayClient(int channel)
    {
        lock (Sim.Gate)
        {
            M(channel);
            return _engine.ClientDelay.GetValueOrDefault(channel);
        }
    }

    public long getOverflowsClient() { _ = E; return 0; }
    public long getOverflowsAndClearClient() { _ = E; return 0; }
    public void clearOverflowsClient() { _ = E; }

    // ---- TimeTaggerBase -------------------------------------------------------------------------------

    public void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods, bool wait_until_locked)
    {
        var (core, ch) = M(input_channel);
        core.SetSoftwareClock(ch, input_frequency, averaging_periods, wait_until_locked);
    }

    public void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods) => setSoftwareClock(input_channel, input_frequency, averaging_periods, true);
    public void setSoftwareClock(int input_channel, double input_frequency) => setSoftwareClock(input_channel, input_frequency, 1000, true);
    public void setSoftwareClock(int input_channel) => setSoftwareClock(input_channel, 10e6, 1000, true);
    public void disableSoftwareClock() { foreach (var core in E.Cores) core.DisableSoftwareClock(); }
    public SoftwareClockState getSoftwareClockState() => E.Cores.Select(c => c.GetSoftwareClockState()).Where(s => s.enabled).DefaultIfEmpty(Core0.GetSoftwareClockState()).First();
    public uint getFence(bool alloc_fence) => E.GetFence(alloc_fence);
    public uint getFence() => E.GetFence(true);
    public bool waitForFence(uint fence, long timeout) => E.WaitForFence(fence);
    public bool waitForFence(uint fence) => E.WaitForFence(fence);
    public bool sync(long timeout) => E.Sync();
    public bool sync() => E.Sync();
    public int getInvertedChannel(int channel) => E.GetInvertedChannel(channel);
    public bool isUnusedChannel(int channel) => channel == TT.CHANNEL_UNUSED;
    public string getConfiguration() => E.GetConfiguration();
    public int getRegistrations(int channel) => E.GetRegistrations(channel);
    public bool isChannelRegistered(int channel) => E.GetRegistrations(channel) > 0;
    public void xtra_setAutoStart(bool auto_start) { lock (Sim.Gate) E.AutoStart = auto_start; }
    public bool xtra_getAutoStart() { lock (Sim.Gate) return E.AutoStart; }

    // ---- TimeTaggerSource (client channel numbers) ----------------------------------------------------

    public void setInputDelay(int channel, long delay) { var (c, ch) = M(channel); c.SetInputDelay(ch, delay); }
    public long getInputDelay(int channel) { var (c, ch) = M(channel); return c.GetInputDelay(ch); }
    public void setDelayHardware(int channel, long delay) { var (c, ch) = M(channel); c.SetDelayHardware(ch, delay); }
    public long getDelayHardware(int channel) { var (c, ch) = M(channel); return c.GetDelayHardware(ch); }
    public long[] getDelayHardwareRange(int channel) { var (c, ch) = M(channel); return c.GetDelayHardwareRange(ch); }
    public void setDelaySoftware(int channel, long delay) { var (c, ch) = M(channel); c.SetDelaySoftware(ch, delay); }
    public long getDelaySoftware(int channel) { var (c, ch) = M(channel); return c.GetDelaySoftware(ch); }
    public long setDeadtime(int channel, long deadtime) { var (c, ch) = M(channel); return c.SetDeadtime(ch, deadtime); }
    public long getDeadtime(int channel) { var (c, ch) = M(channel); return c.GetDeadtime(ch); }
    public long[] getDeadtimeRange(int channel) { var (c, ch) = M(channel); return c.GetDeadtimeRange(ch); }
    public void setConditionalFilter(int[] trigger, int[] filtered) => E.SetConditionalFilter(trigger, filtered);
    public void clearConditionalFilter() => E.ClearConditionalFilter();
    public int[] getConditionalFilterTrigger() => E.FilterChannels(true);
    public int[] getConditionalFilterFiltered() => E.FilterChannels(false);
    public void setEventDivider(int channel, uint divider) { var (c, ch) = M(channel); c.SetEventDivider(ch, divider); }
    public uint getEventDivider(int channel) { var (c, ch) = M(channel); return c.GetEventDivider(ch); }
    public long getOverflows() { _ = E; return 0; }
    public long getOverflowsAndClear() { _ = E; return 0; }
    public void clearOverflows() { _ = E; }

    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset, bool wait_until_locked)
    {
        var (core, ch) = M(clock_channel);
        var sync = TT.CHANNEL_UNUSED;
        if (synchronization_channel != TT.CHANNEL_UNUSED)
        {
            var s = M(synchronization_channel);
            if (s.Core != core) throw new ArgumentException("Clock and synchronization channel must belong to the same server.");
            sync = s.Ch;
        }
        core.SetReferenceClock(ch, clock_frequency, time_constant, sync, synchronization_offset, wait_until_locked);
    }

    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset) => setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset, true);
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel) => setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, 0, true);
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant) => setReferenceClock(clock_channel, clock_frequency, time_constant, TT.CHANNEL_UNUSED, 0, true);
    public void setReferenceClock(int clock_channel, double clock_frequency) => setReferenceClock(clock_channel, clock_frequency, 1e-3, TT.CHANNEL_UNUSED, 0, true);
    public void setReferenceClock(int clock_channel) => setReferenceClock(clock_channel, 10e6, 1e-3, TT.CHANNEL_UNUSED, 0, true);
    public void disableReferenceClock() { foreach (var core in E.Cores) core.DisableReferenceClock(); }
    public ReferenceClockState getReferenceClockState() => E.Cores.Select(c => c.GetReferenceClockState()).Where(s => s.enabled).DefaultIfEmpty(Core0.GetReferenceClockState()).First();

    // ---- TimeTaggerHardware (client channel numbers; device-wide values from the first server) --------

    public void setTriggerLevel(int channel, double voltage) { var (c, ch) = M(channel); c.SetTriggerLevel(ch, voltage); }
    public double getTriggerLevel(int channel) { var (c, ch) = M(channel); return c.GetTriggerLevel(ch); }
    public long getHardwareDelayCompensation(int channel) { var (c, ch) = M(channel); return c.GetHardwareDelayCompensation(ch); }
    public void setHardwareDelayCompensationActive(bool use_compensation) { foreach (var core in E.Cores) core.SetHardwareDelayCompensationActive(use_compensation); }
    public void setInputImpedanceHigh(int channel, bool high_impedance) { var (c, ch) = M(channel); c.SetInputImpedanceHigh(ch, high_impedance); }
    public bool getInputImpedanceHigh(int channel) { var (c, ch) = M(channel); return c.GetInputImpedanceHigh(ch); }
    public void setInputHysteresis(int channel, int value) { var (c, ch) = M(channel); c.SetInputHysteresis(ch, value); }
    public int getInputHysteresis(int channel) { var (c, ch) = M(channel); return c.GetInputHysteresis(ch); }

    public void setNormalization(int[] channels, bool state)
    {
        ArgumentNullException.ThrowIfNull(channels);
        foreach (var g in channels.Select(M).GroupBy(m => m.Core)) g.Key.SetNormalization(g.Select(m => m.Ch).ToArray(), state);
    }

    public bool getNormalization(int channel) { var (c, ch) = M(channel); return c.GetNormalization(ch); }
    public string getSerial() => Core0.Serial;
    public string getModel() => Core0.Model;
    public string getPcbVersion() { _ = E; return "SIM"; }
    public string getFirmwareVersion() { _ = E; return "SIM-1"; }
    public double[] getDACRange() { _ = E; return [DeviceCore.MinTriggerLevel, DeviceCore.MaxTriggerLevel]; }
    public double[] getTriggerLevelRange(int channel) { var (c, ch) = M(channel); return c.GetTriggerLevelRange(ch); }
    public int[] getChannelList(ChannelEdge type) => E.ChannelList(type);
    public int[] getChannelList() => E.ChannelList(null);
    public void setHardwareBufferSize(int size) => Core0.SetHardwareBufferSize(size);
    public int getHardwareBufferSize() => Core0.GetHardwareBufferSize();
    public void setHardwareBuffer(ulong lower_threshold, ulong upper_threshold) => Core0.SetHardwareBuffer(lower_threshold, upper_threshold);
    public ulong[] getHardwareBufferConfig() => Core0.GetHardwareBufferConfig();
    public long getPsPerClock() { _ = E; return DeviceCore.PsPerClock; }
    public void setStreamBlockSize(int max_events, int max_latency) => Core0.SetStreamBlockSize(max_events, max_latency);
    public int getStreamBlockSizeEvents() => Core0.GetStreamBlockSizeEvents();
    public int getStreamBlockSizeLatency() => Core0.GetStreamBlockSizeLatency();
    public void setTestSignal(int channel, bool enabled) => setTestSignal([channel], enabled);

    public void setTestSignal(int[] channel, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(channel);
        foreach (var g in channel.Select(M).GroupBy(m => m.Core)) g.Key.SetTestSignal(g.Select(m => m.Ch).ToArray(), enabled);
    }

    public bool getTestSignal(int channel) { var (c, ch) = M(channel); return c.GetTestSignal(ch); }
    public void setTestSignalDivider(int divider) => Core0.SetTestSignalDivider(divider);
    public int getTestSignalDivider() => Core0.GetTestSignalDivider();
    public string getDeviceLicense() { _ = E; return "[]"; }
    public string getSensorData() { _ = E; return "{}"; }
    public void disableLEDs(bool disabled) => Core0.DisableLEDs(disabled);
    public void setLED(uint bitmask) => Core0.SetLED(bitmask);
    public void setSoundFrequency(uint freq_hz) => Core0.SetSoundFrequency(freq_hz);
    public void setTimeTaggerNetworkStreamCompression(bool active) => Core0.SetCompression(active);
    public void setInternalClockTrim(double frequency_offset_ppm) => Core0.SetInternalClockTrim(frequency_offset_ppm);
    public double getInternalClockTrim() => Core0.GetInternalClockTrim();
    public long[,] getInputCounters() => Core0.GetInputCounters();
    public double[,] getInputCountrates(long count_window) => Core0.GetInputCountrates(count_window);
    public double[,] getInputCountrates() => Core0.GetInputCountrates(1_000_000_000_000);
    public void enableFeedForward(string config) => Core0.EnableFeedForward(config);
    public void disableFeedForward() => Core0.DisableFeedForward();
    public string getFeedForwardConfiguration() => Core0.GetFeedForwardConfiguration();

    /// <summary>One server as the client sees it; channel numbers are the server device's.</summary>
    private sealed class ServerView(NetworkTagger client, int index, string address, Servers.Entry entry) : TimeTaggerServer
    {
        private DeviceCore C => client.Connected ? entry.Host.Core : throw new ApplicationException(Disconnected);

        HandleRef TimeTaggerServer.GetInterfaceCPtr() => Sim.Handle(this);
        HandleRef TimeTaggerHardware.GetInterfaceCPtr() => Sim.Handle(this);
        HandleRef TimeTaggerSource.GetInterfaceCPtr() => Sim.Handle(this);
        public void Dispose() { }

        public string getAddress() => address;
        public AccessMode getAccessMode() => entry.Mode;
        public int getClientChannel(int server_channel) => entry.Channels.Contains(server_channel) ? ClientChannel(index, server_channel) : TT.CHANNEL_UNUSED;

        public void setTriggerLevel(int channel, double voltage) => C.SetTriggerLevel(channel, voltage);
        public double getTriggerLevel(int channel) => C.GetTriggerLevel(channel);
        public long getHardwareDelayCompensation(int channel) => C.GetHardwareDelayCompensation(channel);
        public void setHardwareDelayCompensationActive(bool use_compensation) => C.SetHardwareDelayCompensationActive(use_compensation);
        public void setInputImpedanceHigh(int channel, bool high_impedance) => C.SetInputImpedanceHigh(channel, high_impedance);
        public bool getInputImpedanceHigh(int channel) => C.GetInputImpedanceHigh(channel);
        public void setInputHysteresis(int channel, int value) => C.SetInputHysteresis(channel, value);
        public int getInputHysteresis(int channel) => C.GetInputHysteresis(channel);
        public void setNormalization(int[] channels, bool state) => C.SetNormalization(channels, state);
        public bool getNormalization(int channel) => C.GetNormalization(channel);
        public string getSerial() => C.Serial;
        public string getModel() => C.Model;
        public string getPcbVersion() { _ = C; return "SIM"; }
        public string getFirmwareVersion() { _ = C; return "SIM-1"; }
        public double[] getDACRange() { _ = C; return [DeviceCore.MinTriggerLevel, DeviceCore.MaxTriggerLevel]; }
        public double[] getTriggerLevelRange(int channel) => C.GetTriggerLevelRange(channel);

        public int[] getChannelList(ChannelEdge type)
        {
            _ = C;
            return entry.Channels.Where(c => type == ChannelEdge.Rising ? c > 0 : c < 0).OrderBy(Math.Abs).ToArray();
        }

        public int[] getChannelList()
        {
            _ = C;
            return entry.Channels.OrderBy(c => c < 0 ? 1 : 0).ThenBy(Math.Abs).ToArray();
        }

        public void setHardwareBufferSize(int size) => C.SetHardwareBufferSize(size);
        public int getHardwareBufferSize() => C.GetHardwareBufferSize();
        public void setHardwareBuffer(ulong lower_threshold, ulong upper_threshold) => C.SetHardwareBuffer(lower_threshold, upper_threshold);
        public ulong[] getHardwareBufferConfig() => C.GetHardwareBufferConfig();
        public long getPsPerClock() { _ = C; return DeviceCore.PsPerClock; }
        public void setStreamBlockSize(int max_events, int max_latency) => C.SetStreamBlockSize(max_events, max_latency);
        public int getStreamBlockSizeEvents() => C.GetStreamBlockSizeEvents();
        public int getStreamBlockSizeLatency() => C.GetStreamBlockSizeLatency();
        public void setTestSignal(int channel, bool enabled) => C.SetTestSignal([channel], enabled);
        public void setTestSignal(int[] channel, bool enabled) => C.SetTestSignal(channel, enabled);
        public bool getTestSignal(int channel) => C.GetTestSignal(channel);
        public void setTestSignalDivider(int divider) => C.SetTestSignalDivider(divider);
        public int getTestSignalDivider() => C.GetTestSignalDivider();
        public string getDeviceLicense() { _ = C; return "[]"; }
        public string getSensorData() { _ = C; return "{}"; }
        public void disableLEDs(bool disabled) => C.DisableLEDs(disabled);
        public void setLED(uint bitmask) => C.SetLED(bitmask);
        public void setSoundFrequency(uint freq_hz) => C.SetSoundFrequency(freq_hz);
        public void setTimeTaggerNetworkStreamCompression(bool active) => C.SetCompression(active);
        public void setInternalClockTrim(double frequency_offset_ppm) => C.SetInternalClockTrim(frequency_offset_ppm);
        public double getInternalClockTrim() => C.GetInternalClockTrim();
        public long[,] getInputCounters() => C.GetInputCounters();
        public double[,] getInputCountrates(long count_window) => C.GetInputCountrates(count_window);
        public double[,] getInputCountrates() => C.GetInputCountrates(1_000_000_000_000);
        public void enableFeedForward(string config) => C.EnableFeedForward(config);
        public void disableFeedForward() => C.DisableFeedForward();
        public string getFeedForwardConfiguration() => C.GetFeedForwardConfiguration();

        public void setInputDelay(int channel, long delay) => C.SetInputDelay(channel, delay);
        public long getInputDelay(int channel) => C.GetInputDelay(channel);
        public void setDelayHardware(int channel, long delay) => C.SetDelayHardware(channel, delay);
        public long getDelayHardware(int channel) => C.GetDelayHardware(channel);
        public long[] getDelayHardwareRange(int channel) => C.GetDelayHardwareRange(channel);
        public void setDelaySoftware(int channel, long delay) => C.SetDelaySoftware(channel, delay);
        public long getDelaySoftware(int channel) => C.GetDelaySoftware(channel);
        public long setDeadtime(int channel, long deadtime) => C.SetDeadtime(channel, deadtime);
        public long getDeadtime(int channel) => C.GetDeadtime(channel);
        public long[] getDeadtimeRange(int channel) => C.GetDeadtimeRange(channel);
        public void setConditionalFilter(int[] trigger, int[] filtered) => C.SetConditionalFilter(trigger, filtered);
        public void clearConditionalFilter() => C.ClearConditionalFilter();
        public int[] getConditionalFilterTrigger() => C.GetConditionalFilterTrigger();
        public int[] getConditionalFilterFiltered() => C.GetConditionalFilterFiltered();
        public void setEventDivider(int channel, uint divider) => C.SetEventDivider(channel, divider);
        public uint getEventDivider(int channel) => C.GetEventDivider(channel);
        public long getOverflows() { _ = C; return 0; }
        public long getOverflowsAndClear() { _ = C; return 0; }
        public void clearOverflows() { _ = C; }
        public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset, bool wait_until_locked) => C.SetReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset, wait_until_locked);
        public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset) => setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset, true);
        public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel) => setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, 0, true);
        public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant) => setReferenceClock(clock_channel, clock_frequency, time_constant, TT.CHANNEL_UNUSED, 0, true);
        public void setReferenceClock(int clock_channel, double clock_frequency) => setReferenceClock(clock_channel, clock_frequency, 1e-3, TT.CHANNEL_UNUSED, 0, true);
        public void setReferenceClock(int clock_channel) => setReferenceClock(clock_channel, 10e6, 1e-3, TT.CHANNEL_UNUSED, 0, true);
        public void disableReferenceClock() => C.DisableReferenceClock();
        public ReferenceClockState getReferenceClockState() => C.GetReferenceClockState();
    }
}
