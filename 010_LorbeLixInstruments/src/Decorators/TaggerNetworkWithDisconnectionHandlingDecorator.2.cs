/*
 * Wraps a TimeTaggerNetwork so that most calls to it pass through the base class's Invoke, with
 * the wrapped core reached through Decorated. Each forwarding member builds an Action or Func
 * around the matching core member, hands it to Invoke and returns whatever Invoke returns. The
 * interface-pointer getters, Dispose, isConnected and the two server getters call the core
 * directly instead. isConnected also answers the base class's CheckConnection hook. Servers
 * obtained from the core are handed out wrapped in TaggerServerWithDisconnectionHandlingDecorator,
 * carrying this instance's shutdown host.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Instruments.Decorators.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments.Decorators;

/// <summary>
/// Implements TimeTaggerNetwork itself, so it can be used wherever the core interface is expected.
/// Closing the base type over TimeTaggerNetwork fixes the type of Decorated.
/// </summary>
public class TaggerNetworkWithDisconnectionHandlingDecorator : DisconnectionHandlingDecoratorBase<TimeTaggerNetwork>, TimeTaggerNetwork
{
    /// <summary>
    /// Both arguments go straight to the base constructor, and nothing is checked here; the core
    /// becomes Decorated and the host later reappears as ShutdownHost when servers are wrapped.
    /// </summary>
    public TaggerNetworkWithDisconnectionHandlingDecorator(TimeTaggerNetwork core, IRequestShutdown shutdownHost) : base(core, shutdownHost)
    {
    }

    /// <summary>
    /// Views this instance through IWrapInvokeDecorator so the forwarding members can reach Invoke
    /// and Decorated through that interface; it is a reference conversion, evaluated again on every
    /// access.
    /// </summary>
    private IWrapInvokeDecorator<TimeTaggerNetwork> Decorator => this;


    //TimeTaggerBase

    HandleRef TimeTaggerNetwork.GetInterfaceCPtr() => Decorator.Decorated.GetInterfaceCPtr();


    /// <summary>
    /// Each GetInterfaceCPtr is an explicit implementation for one interface. Casting the core to
    /// that same interface first makes the call land on the core's implementation for that
    /// interface, which matters if the core implements them separately. None of these getters go
    /// through Invoke.
    /// </summary>
    HandleRef TimeTaggerBase.GetInterfaceCPtr() => ((TimeTaggerBase)Decorator.Decorated).GetInterfaceCPtr();


    HandleRef TimeTaggerSource.GetInterfaceCPtr() => ((TimeTaggerSource)Decorator.Decorated).GetInterfaceCPtr();


    HandleRef TimeTaggerHardware.GetInterfaceCPtr() => ((TimeTaggerHardware)Decorator.Decorated).GetInterfaceCPtr();


    public void setDelayClient(int channel, long time)
    {
        // The lambda captures channel and time and reads Decorator.Decorated only when Invoke runs
        // the delegate.
        Decorator.Invoke(() => Decorator.Decorated.setDelayClient(channel, time));
    }


    public long getDelayClient(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getDelayClient(channel));
    }


    public long getOverflowsClient()
    {
        // Passing a method group builds the delegate from the core object as it is when this line
        // is evaluated, before Invoke starts; the lambda form above instead looks Decorated up
        // when the delegate runs. While Decorated stays the same object, both forms behave alike.
        return Decorator.Invoke(Decorator.Decorated.getOverflowsClient);
    }


    public long getOverflowsAndClearClient()
    {
        return Decorator.Invoke(Decorator.Decorated.getOverflowsAndClearClient);
    }


    public void clearOverflowsClient()
    {
        Decorator.Invoke(Decorator.Decorated.clearOverflowsClient);
    }


    public void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods,
        bool wait_until_locked)
    {
        // Each setSoftwareClock overload forwards to the core overload with the same parameter
        // list, so the values used for omitted parameters are the core's own, not chosen here.
        Decorator.Invoke(() =>
            Decorator.Decorated.setSoftwareClock(input_channel, input_frequency, averaging_periods, wait_until_locked));
    }


    public void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods)
    {
        Decorator.Invoke(() => Decorator.Decorated.setSoftwareClock(input_channel, input_frequency, averaging_periods));
    }


    public void setSoftwareClock(int input_channel, double input_frequency)
    {
        Decorator.Invoke(() => Decorator.Decorated.setSoftwareClock(input_channel, input_frequency));
    }


    public void setSoftwareClock(int input_channel)
    {
        Decorator.Invoke(() => Decorator.Decorated.setSoftwareClock(input_channel));
    }


    public void disableSoftwareClock()
    {
        Decorator.Invoke(Decorator.Decorated.disableSoftwareClock);
    }


    public SoftwareClockState getSoftwareClockState()
    {
        return Decorator.Invoke(Decorator.Decorated.getSoftwareClockState);
    }


    public uint getFence(bool alloc_fence)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getFence(alloc_fence));
    }


    /// <summary>
    /// getFence is overloaded; converting the method group to a delegate that takes no arguments
    /// selects the parameterless overload, while the version above needs a lambda to pass
    /// alloc_fence.
    /// </summary>
    public uint getFence()
    {
        return Decorator.Invoke(Decorator.Decorated.getFence);
    }


    public bool waitForFence(uint fence, long timeout)
    {
        // The fence and timeout are captured together, and the boolean from the core comes back
        // through Invoke unchanged.
        return Decorator.Invoke(() => Decorator.Decorated.waitForFence(fence, timeout));
    }


    public bool waitForFence(uint fence)
    {
        return Decorator.Invoke(() => Decorator.Decorated.waitForFence(fence));
    }


    public bool sync(long timeout)
    {
        return Decorator.Invoke(() => Decorator.Decorated.sync(timeout));
    }


    public bool sync()
    {
        // As with getFence, the method group resolves to the parameterless sync overload.
        return Decorator.Invoke(Decorator.Decorated.sync);
    }


    public int getInvertedChannel(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getInvertedChannel(channel));
    }


    public bool isUnusedChannel(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.isUnusedChannel(channel));
    }


    public string getConfiguration()
    {
        return Decorator.Invoke(Decorator.Decorated.getConfiguration);
    }


    public int getRegistrations(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getRegistrations(channel));
    }


    public bool isChannelRegistered(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.isChannelRegistered(channel));
    }


    public void xtra_setAutoStart(bool auto_start)
    {
        Decorator.Invoke(() => Decorator.Decorated.xtra_setAutoStart(auto_start));
    }


    public bool xtra_getAutoStart()
    {
        return Decorator.Invoke(Decorator.Decorated.xtra_getAutoStart);
    }


    //TimeTaggerSource


    public void setInputDelay(int channel, long delay)
    {
        // The TimeTaggerSource members keep the same shape: arguments captured in a lambda, or a
        // bare method group when there are none.
        Decorator.Invoke(() => Decorator.Decorated.setInputDelay(channel, delay));
    }


    public long getInputDelay(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getInputDelay(channel));
    }


    public void setDelayHardware(int channel, long delay)
    {
        Decorator.Invoke(() => Decorator.Decorated.setDelayHardware(channel, delay));
    }


    public long getDelayHardware(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getDelayHardware(channel));
    }


    public long[] getDelayHardwareRange(int channel)
    {
        // The range array returned by the core is passed back as the same object; the decorator
        // builds no copy.
        return Decorator.Invoke(() => Decorator.Decorated.getDelayHardwareRange(channel));
    }


    public void setDelaySoftware(int channel, long delay)
    {
        Decorator.Invoke(() => Decorator.Decorated.setDelaySoftware(channel, delay));
    }


    public long getDelaySoftware(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getDelaySoftware(channel));
    }


    public long setDeadtime(int channel, long deadtime)
    {
        // setDeadtime returns a value, so unlike the other setters it uses the Func form of Invoke
        // and passes the core's result back.
        return Decorator.Invoke(() => Decorator.Decorated.setDeadtime(channel, deadtime));
    }


    public long getDeadtime(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getDeadtime(channel));
    }


    public long[] getDeadtimeRange(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getDeadtimeRange(channel));
    }


    public void setConditionalFilter(int[] trigger, int[] filtered)
    {
        // Both arrays are captured by reference and reach the core as the same objects the caller
        // passed in.
        Decorator.Invoke(() => Decorator.Decorated.setConditionalFilter(trigger, filtered));
    }


    public void clearConditionalFilter()
    {
        Decorator.Invoke(Decorator.Decorated.clearConditionalFilter);
    }


    public int[] getConditionalFilterTrigger()
    {
        return Decorator.Invoke(Decorator.Decorated.getConditionalFilterTrigger);
    }


    public int[] getConditionalFilterFiltered()
    {
        return Decorator.Invoke(Decorator.Decorated.getConditionalFilterFiltered);
    }


    public void setEventDivider(int channel, uint divider)
    {
        Decorator.Invoke(() => Decorator.Decorated.setEventDivider(channel, divider));
    }


    public uint getEventDivider(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getEventDivider(channel));
    }


    public long getOverflows()
    {
        return Decorator.Invoke(Decorator.Decorated.getOverflows);
    }


    public long getOverflowsAndClear()
    {
        return Decorator.Invoke(Decorator.Decorated.getOverflowsAndClear);
    }


    public void clearOverflows()
    {
        Decorator.Invoke(Decorator.Decorated.clearOverflows);
    }


    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant,
        int synchronization_channel, long synchronization_offset, bool wait_until_locked)
    {
        // The setReferenceClock overloads mirror the core's, from six parameters down to one, each
        // forwarding exactly the arguments it received so omitted ones take the core's defaults.
        Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel, clock_frequency, time_constant,
            synchronization_channel, synchronization_offset, wait_until_locked));
    }


    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant,
        int synchronization_channel, long synchronization_offset)
    {
        Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel, clock_frequency, time_constant,
            synchronization_channel, synchronization_offset));
    }


    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant,
        int synchronization_channel)
    {
        Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel, clock_frequency, time_constant,
            synchronization_channel));
    }


    public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant)
    {
        Decorator.Invoke(() =>
            Decorator.Decorated.setReferenceClock(clock_channel, clock_frequency, time_constant));
    }


    public void setReferenceClock(int clock_channel, double clock_frequency)
    {
        Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel, clock_frequency));
    }


    public void setReferenceClock(int clock_channel)
    {
        Decorator.Invoke(() => Decorator.Decorated.setReferenceClock(clock_channel));
    }


    public void disableReferenceClock()
    {
        Decorator.Invoke(Decorator.Decorated.disableReferenceClock);
    }


    public ReferenceClockState getReferenceClockState()
    {
        return Decorator.Invoke(Decorator.Decorated.getReferenceClockState);
    }


    //TimeTaggerHardware


    public void setTriggerLevel(int channel, double voltage)
    {
        Decorator.Invoke(() => Decorator.Decorated.setTriggerLevel(channel, voltage));
    }


    public double getTriggerLevel(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getTriggerLevel(channel));
    }


    public long getHardwareDelayCompensation(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getHardwareDelayCompensation(channel));
    }


    public void setHardwareDelayCompensationActive(bool use_compensation)
    {
        Decorator.Invoke(() => Decorator.Decorated.setHardwareDelayCompensationActive(use_compensation));
    }


    public void setInputImpedanceHigh(int channel, bool high_impedance)
    {
        Decorator.Invoke(() => Decorator.Decorated.setInputImpedanceHigh(channel, high_impedance));
    }


    public bool getInputImpedanceHigh(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getInputImpedanceHigh(channel));
    }


    public void setInputHysteresis(int channel, int value)
    {
        Decorator.Invoke(() => Decorator.Decorated.setInputHysteresis(channel, value));
    }


    public int getInputHysteresis(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getInputHysteresis(channel));
    }


    public void setNormalization(int[] channels, bool state)
    {
        // The channels array is handed over as the same object, together with one state applied to
        // the whole call.
        Decorator.Invoke(() => Decorator.Decorated.setNormalization(channels, state));
    }


    public bool getNormalization(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getNormalization(channel));
    }


    public string getSerial()
    {
        return Decorator.Invoke(Decorator.Decorated.getSerial);
    }


    public string getModel()
    {
        return Decorator.Invoke(Decorator.Decorated.getModel);
    }


    public string getPcbVersion()
    {
        return Decorator.Invoke(Decorator.Decorated.getPcbVersion);
    }


    public string getFirmwareVersion()
    {
        return Decorator.Invoke(Decorator.Decorated.getFirmwareVersion);
    }


    public double[] getDACRange()
    {
        return Decorator.Invoke(Decorator.Decorated.getDACRange);
    }


    public double[] getTriggerLevelRange(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getTriggerLevelRange(channel));
    }


    public int[] getChannelList(ChannelEdge type)
    {
        // The lambda is needed to pass the edge type; the overload below converts its method group
        // to the parameterless getChannelList.
        return Decorator.Invoke(() => Decorator.Decorated.getChannelList(type));
    }


    public int[] getChannelList()
    {
        return Decorator.Invoke(Decorator.Decorated.getChannelList);
    }


    public void setHardwareBufferSize(int size)
    {
        Decorator.Invoke(() => Decorator.Decorated.setHardwareBufferSize(size));
    }


    public int getHardwareBufferSize()
    {
        return Decorator.Invoke(Decorator.Decorated.getHardwareBufferSize);
    }


    public long getPsPerClock()
    {
        return Decorator.Invoke(Decorator.Decorated.getPsPerClock);
    }


    public void setStreamBlockSize(int max_events, int max_latency)
    {
        Decorator.Invoke(() => Decorator.Decorated.setStreamBlockSize(max_events, max_latency));
    }


    public int getStreamBlockSizeEvents()
    {
        return Decorator.Invoke(Decorator.Decorated.getStreamBlockSizeEvents);
    }


    public int getStreamBlockSizeLatency()
    {
        return Decorator.Invoke(Decorator.Decorated.getStreamBlockSizeLatency);
    }


    public void setTestSignal(int channel, bool enabled)
    {
        Decorator.Invoke(() => Decorator.Decorated.setTestSignal(channel, enabled));
    }


    public void setTestSignal(int[] channel, bool enabled)
    {
        // Overload resolution on the lambda's argument types sends an int[] to the core's array
        // overload and a single int to the overload above.
        Decorator.Invoke(() => Decorator.Decorated.setTestSignal(channel, enabled));
    }


    public bool getTestSignal(int channel)
    {
        return Decorator.Invoke(() => Decorator.Decorated.getTestSignal(channel));
    }


    public void setTestSignalDivider(int divider)
    {
        Decorator.Invoke(() => Decorator.Decorated.setTestSignalDivider(divider));
    }


    public int getTestSignalDivider()
    {
        return Decorator.Invoke(Decorator.Decorated.getTestSignalDivider);
    }


    public string getDeviceLicense()
    {
        return Decorator.Invoke(Decorator.Decorated.getDeviceLicense);
    }


    public string getSensorData()
    {
        return Decorator.Invoke(Decorator.Decorated.getSensorData);
    }


    public void disableLEDs(bool disabled)
    {
        Decorator.Invoke(() => Decorator.Decorated.disableLEDs(disabled));
    }


    public void setLED(uint bitmask)
    {
        // The bitmask is passed through unchanged; no bits are interpreted here.
        Decorator.Invoke(() => Decorator.Decorated.setLED(bitmask));
    }


    public void setSoundFrequency(uint freq_hz)
    {
        Decorator.Invoke(() => Decorator.Decorated.setSoundFrequency(freq_hz));
    }


    public void setTimeTaggerNetworkStreamCompression(bool active)
    {
        Decorator.Invoke(() => Decorator.Decorated.setTimeTaggerNetworkStreamCompression(active));
    }


    public void setInternalClockTrim(double frequency_offset_ppm)
    {
        Decorator.Invoke(() => Decorator.Decorated.setInternalClockTrim(frequency_offset_ppm));
    }


    public double getInternalClockTrim()
    {
        return Decorator.Invoke(Decorator.Decorated.getInternalClockTrim);
    }

    /// <summary>
    /// Disposal goes straight to the core, not through Invoke. The cast requires the core object to
    /// implement IDisposable; otherwise it throws InvalidCastException.
    /// </summary>
    public void Dispose()
    {
        ((IDisposable)Decorated).Dispose();
    }

    /// <summary>
    /// Overrides the base class's connection-check hook by asking the core directly, so the check
    /// does not itself pass through Invoke.
    /// </summary>
    protected override bool CheckConnection() => isConnected();

    public bool isConnected()
    {
        // Queries the core directly rather than through Invoke; CheckConnection above relies on
        // this.
        return Decorated.isConnected();
    }

    public TimeTaggerServer getServer(string ip_address)
    {
        // The core is asked for the server directly, and the result is wrapped in a new server
        // decorator that shares this instance's ShutdownHost; each call makes a new wrapper.
        return new TaggerServerWithDisconnectionHandlingDecorator(Decorated.getServer(ip_address), ShutdownHost);
    }

    public TimeTaggerServer[] getServers()
    {
        // Each server from the core gets its own new wrapper sharing ShutdownHost. The cast makes
        // Select produce TimeTaggerServer elements, so ToArray yields a TimeTaggerServer[] rather
        // than an array of the decorator type. An empty result from the core gives an empty array.
        return Decorated.getServers().Select(s =>
            (TimeTaggerServer)new TaggerServerWithDisconnectionHandlingDecorator(s, ShutdownHost)).ToArray();
    }
}
