/*
 * Wraps a TimeTaggerServer so it can stand wherever a TimeTaggerServer, TimeTaggerHardware or
 * TimeTaggerSource is expected, and passes each call on to the wrapped core. Every hardware and
 * source call goes through the Invoke method of this object's IWrapInvokeDecorator view. That is
 * where the base class, which is built from the core and a shutdown host, applies its
 * disconnection handling. The server-only calls and Dispose go straight to the wrapped object
 * instead. Hardware and Source are the same wrapped server seen through the two interfaces it
 * extends, so every call reaches one underlying instance.
 */
using System.Runtime.InteropServices;

using LorbeLix.Foundation.Interfaces;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments.Decorators;

public sealed class TaggerServerWithDisconnectionHandlingDecorator
    : DisconnectionHandlingDecoratorBase<TimeTaggerServer>, TimeTaggerServer
{
    /// <summary>
    /// Views this object through IWrapInvokeDecorator so that its Invoke and Decorated members can
    /// be reached. This is a reference conversion, so no new object is created.
    /// </summary>
    private IWrapInvokeDecorator<TimeTaggerServer> Decorator => this;

    /// <summary>
    /// Both properties re-read Decorated on every access and change only its static type. The
    /// implicit conversion compiles because TimeTaggerServer extends TimeTaggerHardware and
    /// TimeTaggerSource.
    /// </summary>
    private TimeTaggerHardware Hardware => Decorator.Decorated;
    private TimeTaggerSource Source => Decorator.Decorated;

    public TaggerServerWithDisconnectionHandlingDecorator(TimeTaggerServer core, IRequestShutdown shutdownHost)
        : base(core, shutdownHost)
    {
    }

    #region IWrapInvokeDecorator

    /// <summary>
    /// Each interface declares its own GetInterfaceCPtr, so each one is implemented explicitly, and
    /// all three return the wrapped object's handle. Passing this decorator to native code
    /// therefore hands over the core's native object.
    /// </summary>
    HandleRef TimeTaggerServer.GetInterfaceCPtr() => Decorator.Decorated.GetInterfaceCPtr();
    HandleRef TimeTaggerHardware.GetInterfaceCPtr() => Hardware.GetInterfaceCPtr();
    HandleRef TimeTaggerSource.GetInterfaceCPtr() => Source.GetInterfaceCPtr();

    #endregion

    #region TimeTaggerServer Methods

    /// <summary>
    /// These server calls bypass Invoke, so whatever handling Invoke adds does not apply to them,
    /// and any exception reaches the caller directly.
    /// </summary>
    public string getAddress() => Decorated.getAddress();

    public AccessMode getAccessMode() => Decorated.getAccessMode();

    public int getClientChannel(int server_channel) => Decorated.getClientChannel(server_channel);

    /// <summary>
    /// Disposing the decorator disposes the wrapped server, so whoever disposes the decorator also
    /// ends the core's lifetime.
    /// </summary>
    public void Dispose() => ((IDisposable)Decorated).Dispose();

    #endregion

    #region TimeTaggerHardware Methods

    /// <summary>
    /// Members with arguments use a lambda, which captures the arguments and reads Hardware inside
    /// Invoke when the lambda runs. Void members use the action form of Invoke, and returning
    /// members use the value-returning form, which hands the device's value back unchanged.
    /// </summary>
    public void setTriggerLevel(int channel, double voltage)
        => Decorator.Invoke(() => Hardware.setTriggerLevel(channel, voltage));

    public double getTriggerLevel(int channel)
        => Decorator.Invoke(() => Hardware.getTriggerLevel(channel));

    public long getHardwareDelayCompensation(int channel)
        => Decorator.Invoke(() => Hardware.getHardwareDelayCompensation(channel));

    public void setHardwareDelayCompensationActive(bool use_compensation)
        => Decorator.Invoke(() => Hardware.setHardwareDelayCompensationActive(use_compensation));

    public void setInputImpedanceHigh(int channel, bool high_impedance)
        => Decorator.Invoke(() => Hardware.setInputImpedanceHigh(channel, high_impedance));

    public bool getInputImpedanceHigh(int channel)
        => Decorator.Invoke(() => Hardware.getInputImpedanceHigh(channel));

    public void setInputHysteresis(int channel, int value)
        => Decorator.Invoke(() => Hardware.setInputHysteresis(channel, value));

    public int getInputHysteresis(int channel)
        => Decorator.Invoke(() => Hardware.getInputHysteresis(channel));

    public void setNormalization(int[] channels, bool state)
        => Decorator.Invoke(() => Hardware.setNormalization(channels, state));

    public bool getNormalization(int channel)
        => Decorator.Invoke(() => Hardware.getNormalization(channel));

    /// <summary>
    /// Parameterless members pass a method group instead. Here Hardware is read when the delegate
    /// is built, just before Invoke runs, rather than inside Invoke as with the lambdas.
    /// </summary>
    public string getSerial() => Decorator.Invoke(Hardware.getSerial);

    public string getModel() => Decorator.Invoke(Hardware.getModel);

    public string getPcbVersion() => Decorator.Invoke(Hardware.getPcbVersion);

    public string getFirmwareVersion() => Decorator.Invoke(Hardware.getFirmwareVersion);

    public double[] getDACRange() => Decorator.Invoke(Hardware.getDACRange);

    public double[] getTriggerLevelRange(int channel)
        => Decorator.Invoke(() => Hardware.getTriggerLevelRange(channel));

    public int[] getChannelList(ChannelEdge type)
        => Decorator.Invoke(() => Hardware.getChannelList(type));

    /// <summary>
    /// This overload can be passed as a method group because it is the only getChannelList that
    /// fits a delegate with no parameters; the ChannelEdge overload above needs a lambda.
    /// </summary>
    public int[] getChannelList() => Decorator.Invoke(Hardware.getChannelList);

    public void setHardwareBufferSize(int size) => Decorator.Invoke(() => Hardware.setHardwareBufferSize(size));

    public int getHardwareBufferSize() => Decorator.Invoke(Hardware.getHardwareBufferSize);

    public void setHardwareBuffer(ulong lower_threshold, ulong upper_threshold)
        => Decorator.Invoke(() => Hardware.setHardwareBuffer(lower_threshold, upper_threshold));

    public ulong[] getHardwareBufferConfig() => Decorator.Invoke(Hardware.getHardwareBufferConfig);

    public long getPsPerClock() => Decorator.Invoke(Hardware.getPsPerClock);

    public void setStreamBlockSize(int max_events, int max_latency)
        => Decorator.Invoke(() => Hardware.setStreamBlockSize(max_events, max_latency));

    public int getStreamBlockSizeEvents() => Decorator.Invoke(Hardware.getStreamBlockSizeEvents);

    public int getStreamBlockSizeLatency() => Decorator.Invoke(Hardware.getStreamBlockSizeLatency);

    public void setTestSignal(int channel, bool enabled)
        => Decorator.Invoke(() => Hardware.setTestSignal(channel, enabled));

    public void setTestSignal(int[] channel, bool enabled)
        => Decorator.Invoke(() => Hardware.setTestSignal(channel, enabled));

    public bool getTestSignal(int channel) => Decorator.Invoke(() => Hardware.getTestSignal(channel));

    public void setTestSignalDivider(int divider) => Decorator.Invoke(() => Hardware.setTestSignalDivider(divider));

    public int getTestSignalDivider() => Decorator.Invoke(Hardware.getTestSignalDivider);

    public string getDeviceLicense() => Decorator.Invoke(Hardware.getDeviceLicense);

    public string getSensorData() => Decorator.Invoke(Hardware.getSensorData);

    public void disableLEDs(bool disabled) => Decorator.Invoke(() => Hardware.disableLEDs(disabled));

    public void setLED(uint bitmask) => Decorator.Invoke(() => Hardware.setLED(bitmask));

    public void setSoundFrequency(uint freq_hz) => Decorator.Invoke(() => Hardware.setSoundFrequency(freq_hz));

    public void setTimeTaggerNetworkStreamCompression(bool active)
        => Decorator.Invoke(() => Hardware.setTimeTaggerNetworkStreamCompression(active));

    public void setInternalClockTrim(double frequency_offset_ppm)
        => Decorator.Invoke(() => Hardware.setInternalClockTrim(frequency_offset_ppm));

    public double getInternalClockTrim() => Decorator.Invoke(Hardware.getInternalClockTrim);

    /// <summary>
    /// Counters and count rates come back as two-dimensional arrays from the wrapped call. The
    /// parameterless getInputCountrates leaves the count window to the wrapped overload.
    /// </summary>
    public long[,] getInputCounters() => Decorator.Invoke(Hardware.getInputCounters);

    public double[,] getInputCountrates(long count_window)
        => Decorator.Invoke(() => Hardware.getInputCountrates(count_window));

    public double[,] getInputCountrates() => Decorator.Invoke(Hardware.getInputCountrates);

    public void enableFeedForward(string config) => Decorator.Invoke(() => Hardware.enableFeedForward(config));

    public void disableFeedForward() => Decorator.Invoke(Hardware.disableFeedForward);

    public string getFeedForwardConfiguration() => Decorator.Invoke(Hardware.getFeedForwardConfiguration);

    #endregion

    #region TimeTaggerSource Methods

    public void setInputDelay(int channel, long delay) => Decorator.Invoke(() => Source.setInputDelay(channel, delay));

    public long getInputDelay(int channel) => Decorator.Invoke(() => Source.getInputDelay(channel));

    public void setDelayHardware(int channel, long delay) => Decorator.Invoke(() => Source.setDelayHardware(channel, delay));

    public long getDelayHardware(int channel) => Decorator.Invoke(() => Source.getDelayHardware(channel));

    public long[] getDelayHardwareRange(int channel) => Decorator.Invoke(() => Source.getDelayHardwareRange(channel));

    public void setDelaySoftware(int channel, long delay) => Decorator.Invoke(() => Source.setDelaySoftware(channel, delay));

    public long getDelaySoftware(int channel) => Decorator.Invoke(() => Source.getDelaySoftware(channel));

    /// <summary>
    /// setDeadtime returns a value, so it uses the returning form of Invoke and passes the wrapped
    /// result to the caller unchanged.
    /// </summary>
    public long setDeadtime(int channel, long deadtime) => Decorator.Invoke(() => Source.setDeadtime(channel, deadtime));

    public long getDeadtime(int channel) => Decorator.Invoke(() => Source.getDeadtime(channel));

    public long[] getDeadtimeRange(int channel) => Decorator.Invoke(() => Source.getDeadtimeRange(channel));

    public void setConditionalFilter(int[] trigger, int[] filtered)
        => Decorator.Invoke(() => Source.setConditionalFilter(trigger, filtered));

    public void clearConditionalFilter() => Decorator.Invoke(Source.clearConditionalFilter);

    public int[] getConditionalFilterTrigger() => Decorator.Invoke(Source.getConditionalFilterTrigger);

    public int[] getConditionalFilterFiltered() => Decorator.Invoke(Source.getConditionalFilterFiltered);

    public void setEventDivider(int channel, uint divider) => Decorator.Invoke(() => Source.setEventDivider(channel, divider));

    public uint getEventDivider(int channel) => Decorator.Invoke(() => Source.getEventDivider(channel));

    public long getOverflows() => Decorator.Invoke(Source.getOverflows);

    /// <summary>
    /// The read-and-clear is forwarded as one wrapped call, not as getOverflows followed by
    /// clearOverflows, so it reaches the core through a single Invoke.
    /// </summary>
    public long getOverflowsAndClear() => Decorator.Invoke(Source.getOverflowsAndClear);

    public void clearOverflows() => Decorator.Invoke(Source.clearOverflows);

    /// <summary>
    /// Each setReferenceClock overload forwards to the overload with the same parameters. Omitted
    /// arguments therefore take whatever defaults the wrapped implementation uses, not values
    /// chosen here.
    /// </summary>
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset, bool wait_until_locked)
        => Decorator.Invoke(() => Source.setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset, wait_until_locked));

    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset)
        => Decorator.Invoke(() => Source.setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset));

    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel)
        => Decorator.Invoke(() => Source.setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel));

    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant)
        => Decorator.Invoke(() => Source.setReferenceClock(clock_channel, clock_frequency, time_constant));

    public void setReferenceClock(int clock_channel, double clock_frequency)
        => Decorator.Invoke(() => Source.setReferenceClock(clock_channel, clock_frequency));

    public void setReferenceClock(int clock_channel) => Decorator.Invoke(() => Source.setReferenceClock(clock_channel));

    public void disableReferenceClock() => Decorator.Invoke(Source.disableReferenceClock);

    public ReferenceClockState getReferenceClockState() => Decorator.Invoke(Source.getReferenceClockState);

    #endregion
}
