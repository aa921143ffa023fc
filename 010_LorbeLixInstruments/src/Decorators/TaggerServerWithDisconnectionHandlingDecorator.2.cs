/*
 * Wraps a time tagger server so that calls reaching the device pass through the disconnection
 * handling of DisconnectionHandlingDecoratorBase, which holds the wrapped core and the shutdown
 * host. Nearly every hardware and source member hands its call to Decorator.Invoke as a delegate,
 * and Invoke runs it against Decorated. The address, access mode, client channel, Dispose and
 * native pointer members call the wrapped object directly instead. No state is kept here beyond
 * what the base holds, so each result is whatever the wrapped call returns through Invoke.
 */
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Foundation.Message;
using ElriVik.TimeTagger;
using System.Runtime.InteropServices;

namespace LorbeLix.Instruments.Decorators;
/// <summary>
/// Sealed, and implements TimeTaggerServer itself, so it can stand in wherever the wrapped server
/// is expected.
/// </summary>
public sealed class TaggerServerWithDisconnectionHandlingDecorator : DisconnectionHandlingDecoratorBase<TimeTaggerServer>, TimeTaggerServer
{
    /// <summary>
    /// Both arguments go unchanged to the base constructor; core becomes the object that every
    /// member below forwards to.
    /// </summary>
    public TaggerServerWithDisconnectionHandlingDecorator(TimeTaggerServer core, IRequestShutdown shutdownHost)
        : base(core, shutdownHost)
    {
    }

    /// <summary>
    /// These three bypass Invoke, so an exception from the wrapped server reaches the caller
    /// without passing through the base's handling.
    /// </summary>
    public string getAddress() => Decorated.getAddress();
    public AccessMode getAccessMode() => Decorated.getAccessMode();
    public int getClientChannel(int server_channel) => Decorated.getClientChannel(server_channel);

    /// <summary>
    /// Disposal also bypasses Invoke and goes straight to the wrapped server.
    /// </summary>
    public void Dispose() => Decorated.Dispose();
    /// <summary>
    /// Views this instance through IWrapInvokeDecorator so that the members below can reach Invoke.
    /// The cast is a reference conversion made on each access and creates no new object.
    /// </summary>
    IWrapInvokeDecorator<TimeTaggerServer> Decorator => this;

    /// <summary>
    /// TimeTaggerServer, TimeTaggerHardware and TimeTaggerSource each declare GetInterfaceCPtr, so
    /// each needs its own explicit implementation. Each implementation forwards to the wrapped
    /// object without Invoke.
    /// </summary>
    HandleRef TimeTaggerServer.GetInterfaceCPtr() => Decorator.Decorated.GetInterfaceCPtr();

    /// <summary>
    /// Casting Decorated to TimeTaggerHardware picks that interface's member on the wrapped object.
    /// It returns the hardware handle rather than the server handle.
    /// </summary>
    HandleRef TimeTaggerHardware.GetInterfaceCPtr() => ((TimeTaggerHardware)Decorator.Decorated).GetInterfaceCPtr();

    HandleRef TimeTaggerSource.GetInterfaceCPtr() => ((TimeTaggerSource)Decorator.Decorated).GetInterfaceCPtr();

    /// <summary>
    /// Members with arguments wrap the call in a lambda, so Decorator.Decorated is read only when
    /// Invoke runs the delegate. Void calls become an action; value-returning calls become a
    /// function whose result Invoke hands back as this method's return value.
    /// </summary>
    public void setTriggerLevel(int channel, double voltage)
        => Decorator.Invoke(() => Decorator.Decorated.setTriggerLevel(channel, voltage));

    public double getTriggerLevel(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getTriggerLevel(channel));

    public long getHardwareDelayCompensation(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getHardwareDelayCompensation(channel));

    public void setHardwareDelayCompensationActive(bool use_compensation)
        => Decorator.Invoke(() => Decorator.Decorated.setHardwareDelayCompensationActive(use_compensation));

    public void setInputImpedanceHigh(int channel, bool high_impedance)
        => Decorator.Invoke(() => Decorator.Decorated.setInputImpedanceHigh(channel, high_impedance));

    public bool getInputImpedanceHigh(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getInputImpedanceHigh(channel));

    public void setInputHysteresis(int channel, int value)
        => Decorator.Invoke(() => Decorator.Decorated.setInputHysteresis(channel, value));

    public int getInputHysteresis(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getInputHysteresis(channel));

    public void setNormalization(int[] channels, bool state)
        => Decorator.Invoke(() => Decorator.Decorated.setNormalization(channels, state));

    public bool getNormalization(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getNormalization(channel));

    /// <summary>
    /// Parameterless members pass a method group instead. This binds the delegate to the object
    /// Decorated holds when the delegate is created, which is before Invoke starts, unlike the
    /// lambda form.
    /// </summary>
    public string getSerial()
        => Decorator.Invoke(Decorator.Decorated.getSerial);

    public string getModel()
        => Decorator.Invoke(Decorator.Decorated.getModel);

    public string getPcbVersion()
        => Decorator.Invoke(Decorator.Decorated.getPcbVersion);

    public string getFirmwareVersion()
        => Decorator.Invoke(Decorator.Decorated.getFirmwareVersion);

    public double[] getDACRange()
        => Decorator.Invoke(Decorator.Decorated.getDACRange);

    public double[] getTriggerLevelRange(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getTriggerLevelRange(channel));

    public int[] getChannelList(ChannelEdge type)
        => Decorator.Invoke(() => Decorator.Decorated.getChannelList(type));

    /// <summary>
    /// Converting the method group picks the parameterless getChannelList overload, because only
    /// that one fits a delegate with no parameters.
    /// </summary>
    public int[] getChannelList()
        => Decorator.Invoke(Decorator.Decorated.getChannelList);

    public void setHardwareBufferSize(int size)
        => Decorator.Invoke(() => Decorator.Decorated.setHardwareBufferSize(size));

    public int getHardwareBufferSize()
        => Decorator.Invoke(Decorator.Decorated.getHardwareBufferSize);

    public long getPsPerClock()
        => Decorator.Invoke(Decorator.Decorated.getPsPerClock);

    public void setStreamBlockSize(int max_events, int max_latency)
        => Decorator.Invoke(() => Decorator.Decorated.setStreamBlockSize(max_events, max_latency));

    public int getStreamBlockSizeEvents()
        => Decorator.Invoke(Decorator.Decorated.getStreamBlockSizeEvents);

    public int getStreamBlockSizeLatency()
        => Decorator.Invoke(Decorator.Decorated.getStreamBlockSizeLatency);

    public void setTestSignal(int channel, bool enabled)
        => Decorator.Invoke(() => Decorator.Decorated.setTestSignal(channel, enabled));

    /// <summary>
    /// Because channel is typed int[], the lambda calls the array overload of the wrapped object.
    /// </summary>
    public void setTestSignal(int[] channel, bool enabled)
        => Decorator.Invoke(() => Decorator.Decorated.setTestSignal(channel, enabled));

    public bool getTestSignal(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getTestSignal(channel));

    public void setTestSignalDivider(int divider)
        => Decorator.Invoke(() => Decorator.Decorated.setTestSignalDivider(divider));

    public int getTestSignalDivider()
        => Decorator.Invoke(Decorator.Decorated.getTestSignalDivider);

    public string getDeviceLicense()
        => Decorator.Invoke(Decorator.Decorated.getDeviceLicense);

    public string getSensorData()
        => Decorator.Invoke(Decorator.Decorated.getSensorData);

    public void disableLEDs(bool disabled)
        => Decorator.Invoke(() => Decorator.Decorated.disableLEDs(disabled));

    public void setLED(uint bitmask)
        => Decorator.Invoke(() => Decorator.Decorated.setLED(bitmask));

    public void setSoundFrequency(uint freq_hz)
        => Decorator.Invoke(() => Decorator.Decorated.setSoundFrequency(freq_hz));

    public void setTimeTaggerNetworkStreamCompression(bool active)
        => Decorator.Invoke(() => Decorator.Decorated.setTimeTaggerNetworkStreamCompression(active));

    public void setInternalClockTrim(double frequency_offset_ppm)
        => Decorator.Invoke(() => Decorator.Decorated.setInternalClockTrim(frequency_offset_ppm));

    public double getInternalClockTrim()
        => Decorator.Invoke(Decorator.Decorated.getInternalClockTrim);

    public void setInputDelay(int channel, long delay)
        => Decorator.Invoke(() => Decorator.Decorated.setInputDelay(channel, delay));

    public long getInputDelay(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getInputDelay(channel));

    public void setDelayHardware(int channel, long delay)
        => Decorator.Invoke(() => Decorator.Decorated.setDelayHardware(channel, delay));

    public long getDelayHardware(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getDelayHardware(channel));

    public long[] getDelayHardwareRange(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getDelayHardwareRange(channel));

    public void setDelaySoftware(int channel, long delay)
        => Decorator.Invoke(() => Decorator.Decorated.setDelaySoftware(channel, delay));

    public long getDelaySoftware(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getDelaySoftware(channel));

    /// <summary>
    /// Unlike the other setters, this returns the long from the wrapped call, so the lambda is a
    /// function and Invoke passes the value back.
    /// </summary>
    public long setDeadtime(int channel, long deadtime)
        => Decorator.Invoke(() => Decorator.Decorated.setDeadtime(channel, deadtime));

    public long getDeadtime(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getDeadtime(channel));

    public long[] getDeadtimeRange(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getDeadtimeRange(channel));

    public void setConditionalFilter(int[] trigger, int[] filtered)
        => Decorator.Invoke(() => Decorator.Decorated.setConditionalFilter(trigger, filtered));

    public void clearConditionalFilter()
        => Decorator.Invoke(Decorator.Decorated.clearConditionalFilter);

    public int[] getConditionalFilterTrigger()
        => Decorator.Invoke(Decorator.Decorated.getConditionalFilterTrigger);

    public int[] getConditionalFilterFiltered()
        => Decorator.Invoke(Decorator.Decorated.getConditionalFilterFiltered);

    public void setEventDivider(int channel, uint divider)
        => Decorator.Invoke(() => Decorator.Decorated.setEventDivider(channel, divider));

    public uint getEventDivider(int channel)
        => Decorator.Invoke(() => Decorator.Decorated.getEventDivider(channel));

    public long getOverflows()
        => Decorator.Invoke(Decorator.Decorated.getOverflows);

    public long getOverflowsAndClear()
        => Decorator.Invoke(Decorator.Decorated.getOverflowsAndClear);

    public void clearOverflows()
        => Decorator.Invoke(Decorator.Decorated.clearOverflows);

    /// <summary>
    /// Each setReferenceClock overload forwards to the wrapped overload of the same arity. Any
    /// values used for omitted parameters therefore come from the wrapped object, not from this
    /// class.
    /// </summary>
    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset, bool wait_until_locked)
        => Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset, wait_until_locked));

    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset)
        => Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel, synchronization_offset));

    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel)
        => Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel, clock_frequency, time_constant, synchronization_channel));

    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant)
        => Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel, clock_frequency, time_constant));

    public void setReferenceClock(int clock_channel, double clock_frequency)
        => Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel, clock_frequency));

    public void setReferenceClock(int clock_channel)
        => Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel));

    public void disableReferenceClock()
        => Decorator.Invoke(Decorator.Decorated.disableReferenceClock);

    public ReferenceClockState getReferenceClockState()
        => Decorator.Invoke(Decorator.Decorated.getReferenceClockState);
}
