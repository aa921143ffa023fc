/*
 * Presents a networked time tagger through its own TimeTaggerNetwork interface and forwards every
 * device call to a wrapped instance held by DisconnectionHandlingDecoratorBase. Channel, clock,
 * buffer and hardware calls are passed as delegates to Invoke on the IWrapInvokeDecorator view, so
 * Invoke decides how each call runs. Only disposal, the connection test and the native handle
 * getters reach the wrapped device without Invoke. CheckConnection gives the base its link test
 * from the wrapped device's isConnected. Server lookups return
 * TaggerServerWithDisconnectionHandlingDecorator instances built with the same shutdown host, so
 * servers handed out carry the same handling as the tagger.
 */
using LorbeLix.Foundation.Interfaces;
using ElriVik.TimeTagger;
using System.Linq;
using System.Runtime.InteropServices;

namespace LorbeLix.Instruments.Decorators
{
    /// <summary>
    /// Implements TimeTaggerNetwork itself, so it can stand wherever the raw network device is
    /// expected. Through that interface it must also provide the TimeTaggerBase, TimeTaggerSource
    /// and TimeTaggerHardware members, which is why the file wraps so many calls.
    /// </summary>
    public class TaggerNetworkWithDisconnectionHandlingDecorator : DisconnectionHandlingDecoratorBase<TimeTaggerNetwork>, TimeTaggerNetwork
    {
        /// <summary>
        /// Both arguments go to the base unchanged and are not checked here. The shutdown host
        /// comes back later as ShutdownHost, when server lookups wrap their results.
        /// </summary>
        public TaggerNetworkWithDisconnectionHandlingDecorator(TimeTaggerNetwork core, IRequestShutdown shutdownHost)
            : base
            (
                core,
                shutdownHost
            )
        {
        }

        /// <summary>
        /// The base gets its connection test from isConnected below. That method calls the wrapped
        /// device directly, not through Invoke, so the test itself is never routed into the
        /// delegated path.
        /// </summary>
        protected override bool CheckConnection() => isConnected();
        #region TimeTaggerNetwork
        /// <summary>
        /// Dispose is forwarded straight to the wrapped device without Invoke, so disposal does not
        /// go through the per-call handling.
        /// </summary>
        public void Dispose()
        {
            Decorated.Dispose();
        }

        /// <summary>
        /// This is a plain pass-through. Keep it outside Invoke, because CheckConnection depends on
        /// it.
        /// </summary>
        public bool isConnected()
        {
            return Decorated.isConnected();
        }

        /// <summary>
        /// The lookup is forwarded with ip_address unchanged and runs outside Invoke. Only the
        /// returned server is wrapped, sharing this tagger's shutdown host.
        /// </summary>
        public TimeTaggerServer getServer(string ip_address)
        {
            return new TaggerServerWithDisconnectionHandlingDecorator
            (
                Decorated.getServer(ip_address),
                ShutdownHost
            );
        }

        public TimeTaggerServer[] getServers()
        {
            // The device is queried once per call and outside Invoke.
            var decorated = Decorated.getServers();
            // Select is lazy, but the spread into a collection expression builds the array at
            // once. Each server is therefore wrapped exactly once per call, in the device's order.
            // An empty result gives an empty array.
            return [.. decorated.Select(s => new TaggerServerWithDisconnectionHandlingDecorator(s, ShutdownHost))];
        }
        #endregion

        #region TimeTaggerSource and TimeTaggerHardware
        /// <summary>
        /// Exposes this object as IWrapInvokeDecorator&lt;TimeTaggerNetwork&gt;, which is how every
        /// wrapper below reaches Invoke and Decorated.
        /// </summary>
        private IWrapInvokeDecorator<TimeTaggerNetwork> Decorator => this;
        #endregion

        #region Interface wrappers
        /// <summary>
        /// Each of the four interfaces declares GetInterfaceCPtr with the same signature, so each
        /// needs its own explicit implementation. A caller that holds this object as a given
        /// interface reaches the matching one.
        /// </summary>
        HandleRef TimeTaggerNetwork.GetInterfaceCPtr()
        {
            return Decorator.Decorated.GetInterfaceCPtr();
        }

        HandleRef TimeTaggerBase.GetInterfaceCPtr()
        {
            // The cast selects the wrapped object's own TimeTaggerBase implementation, so the
            // handle returned is the one that object gives for that interface. No Invoke is
            // involved, so handle getters never pass through the delegated path.
            return ((TimeTaggerBase)Decorator.Decorated).GetInterfaceCPtr();
        }

        HandleRef TimeTaggerSource.GetInterfaceCPtr()
        {
            // Same pattern as above, returning the wrapped object's TimeTaggerSource handle.
            return ((TimeTaggerSource)Decorator.Decorated).GetInterfaceCPtr();
        }

        HandleRef TimeTaggerHardware.GetInterfaceCPtr()
        {
            // Same pattern, returning the wrapped object's TimeTaggerHardware handle.
            return ((TimeTaggerHardware)Decorator.Decorated).GetInterfaceCPtr();
        }

        public void setDelayClient(int channel, long time)
        {
            // In the lambda form, Decorator.Decorated is read only when Invoke runs the delegate.
            // channel and time are captured unchanged.
            Decorator.Invoke(() => Decorator.Decorated.setDelayClient(channel, time));
        }

        public long getDelayClient(int channel)
        {
            return Decorator.Invoke(() => Decorator.Decorated.getDelayClient(channel));
        }

        public long getOverflowsClient()
        {
            // In the method-group form, Decorator.Decorated is read and bound as the delegate
            // target before Invoke is entered, unlike the lambda form.
            return Decorator.Invoke(Decorator.Decorated.getOverflowsClient);
        }

        public long getOverflowsAndClearClient()
        {
            // Reading and clearing stay one device call inside one delegate, so Invoke never sees
            // them as two separate steps.
            return Decorator.Invoke(Decorator.Decorated.getOverflowsAndClearClient);
        }

        public void clearOverflowsClient()
        {
            Decorator.Invoke(Decorator.Decorated.clearOverflowsClient);
        }

        public void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods, bool wait_until_locked)
        {
            // The cast selects the TimeTaggerBase member of the wrapped object. The four arguments
            // are forwarded unchanged.
            Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).setSoftwareClock(input_channel, input_frequency, averaging_periods, wait_until_locked));
        }

        public void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods)
        {
            // Each shorter overload forwards to the matching device overload and fills in no
            // values here. Whatever the omitted arguments become is decided by the wrapped device.
            Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).setSoftwareClock(input_channel, input_frequency, averaging_periods));
        }

        public void setSoftwareClock(int input_channel, double input_frequency)
        {
            Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).setSoftwareClock(input_channel, input_frequency));
        }

        public void setSoftwareClock(int input_channel)
        {
            Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).setSoftwareClock(input_channel));
        }

        public void disableSoftwareClock()
        {
            // In method-group forms with a cast, the cast is also evaluated before Invoke runs,
            // because it is part of building the delegate.
            Decorator.Invoke(((TimeTaggerBase)Decorator.Decorated).disableSoftwareClock);
        }

        public SoftwareClockState getSoftwareClockState()
        {
            // The device's SoftwareClockState is returned to the caller exactly as Invoke hands it
            // back.
            return Decorator.Invoke(((TimeTaggerBase)Decorator.Decorated).getSoftwareClockState);
        }

        public uint getFence(bool alloc_fence)
        {
            return Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).getFence(alloc_fence));
        }

        public uint getFence()
        {
            // getFence is overloaded. A delegate taking no arguments can only bind getFence(), so
            // the parameterless overload is the one called, not getFence(bool).
            return Decorator.Invoke(((TimeTaggerBase)Decorator.Decorated).getFence);
        }

        public bool waitForFence(uint fence, long timeout)
        {
            // fence and timeout are captured by the lambda and passed through, and the device's
            // bool result is returned.
            return Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).waitForFence(fence, timeout));
        }

        public bool waitForFence(uint fence)
        {
            return Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).waitForFence(fence));
        }

        public bool sync(long timeout)
        {
            return Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).sync(timeout));
        }

        public bool sync()
        {
            // As with getFence, the argument-free delegate binds sync(), not sync(long).
            return Decorator.Invoke(((TimeTaggerBase)Decorator.Decorated).sync);
        }

        public int getInvertedChannel(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).getInvertedChannel(channel));
        }

        public bool isUnusedChannel(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).isUnusedChannel(channel));
        }

        public string getConfiguration()
        {
            // The configuration string is returned as the device gives it, with no parsing here.
            return Decorator.Invoke(((TimeTaggerBase)Decorator.Decorated).getConfiguration);
        }

        public int getRegistrations(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).getRegistrations(channel));
        }

        public bool isChannelRegistered(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).isChannelRegistered(channel));
        }

        public void xtra_setAutoStart(bool auto_start)
        {
            // The flag is forwarded unchanged to the member of the same name on TimeTaggerBase.
            Decorator.Invoke(() => ((TimeTaggerBase)Decorator.Decorated).xtra_setAutoStart(auto_start));
        }

        public bool xtra_getAutoStart()
        {
            return Decorator.Invoke(((TimeTaggerBase)Decorator.Decorated).xtra_getAutoStart);
        }

        public void setInputDelay(int channel, long delay)
        {
            // From here the casts select TimeTaggerSource members of the wrapped object. Each call
            // still goes through Invoke.
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setInputDelay(channel, delay));
        }

        public long getInputDelay(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).getInputDelay(channel));
        }

        public void setDelayHardware(int channel, long delay)
        {
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setDelayHardware(channel, delay));
        }

        public long getDelayHardware(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).getDelayHardware(channel));
        }

        public long[] getDelayHardwareRange(int channel)
        {
            // The range array comes straight from the device and is not copied or checked here.
            return Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).getDelayHardwareRange(channel));
        }

        public void setDelaySoftware(int channel, long delay)
        {
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setDelaySoftware(channel, delay));
        }

        public long getDelaySoftware(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).getDelaySoftware(channel));
        }

        public long setDeadtime(int channel, long deadtime)
        {
            // setDeadtime returns a long, and the device's value is passed back unchanged through
            // Invoke.
            return Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setDeadtime(channel, deadtime));
        }

        public long getDeadtime(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).getDeadtime(channel));
        }

        public long[] getDeadtimeRange(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).getDeadtimeRange(channel));
        }

        public void setConditionalFilter(int[] trigger, int[] filtered)
        {
            // trigger and filtered are captured by reference and not copied. The device sees their
            // contents as they are when the delegate runs.
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setConditionalFilter(trigger, filtered));
        }

        public void clearConditionalFilter()
        {
            Decorator.Invoke(((TimeTaggerSource)Decorator.Decorated).clearConditionalFilter);
        }

        public int[] getConditionalFilterTrigger()
        {
            // The trigger list is returned as the device builds it.
            return Decorator.Invoke(((TimeTaggerSource)Decorator.Decorated).getConditionalFilterTrigger);
        }

        public int[] getConditionalFilterFiltered()
        {
            return Decorator.Invoke(((TimeTaggerSource)Decorator.Decorated).getConditionalFilterFiltered);
        }

        public void setEventDivider(int channel, uint divider)
        {
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setEventDivider(channel, divider));
        }

        public uint getEventDivider(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).getEventDivider(channel));
        }

        public long getOverflows()
        {
            return Decorator.Invoke(((TimeTaggerSource)Decorator.Decorated).getOverflows);
        }

        public long getOverflowsAndClear()
        {
            // As with the client variant, the read-and-clear stays one delegated device call.
            return Decorator.Invoke(((TimeTaggerSource)Decorator.Decorated).getOverflowsAndClear);
        }

        public void clearOverflows()
        {
            Decorator.Invoke(((TimeTaggerSource)Decorator.Decorated).clearOverflows);
        }

        public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset, bool wait_until_locked)
        {
            // The lambda spans two lines but makes one device call with all six arguments in their
            // declared order.
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setReferenceClock(clock_channel, clock_frequency, time_constant,
                synchronization_channel, synchronization_offset, wait_until_locked));
        }

        public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset)
        {
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setReferenceClock(clock_channel, clock_frequency, time_constant,
                synchronization_channel, synchronization_offset));
        }

        public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel)
        {
            // Each shorter setReferenceClock overload drops trailing parameters and calls the
            // matching device overload, so no defaults are chosen in this class.
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setReferenceClock(clock_channel, clock_frequency, time_constant,
                synchronization_channel));
        }

        public void setReferenceClock(int clock_channel, double clock_frequency, double time_constant)
        {
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setReferenceClock(clock_channel, clock_frequency, time_constant));
        }

        public void setReferenceClock(int clock_channel, double clock_frequency)
        {
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setReferenceClock(clock_channel, clock_frequency));
        }

        public void setReferenceClock(int clock_channel)
        {
            Decorator.Invoke(() => ((TimeTaggerSource)Decorator.Decorated).setReferenceClock(clock_channel));
        }

        public void disableReferenceClock()
        {
            // Bound as a method group, so the cast and Decorated are evaluated before Invoke.
            Decorator.Invoke(((TimeTaggerSource)Decorator.Decorated).disableReferenceClock);
        }

        public ReferenceClockState getReferenceClockState()
        {
            // The ReferenceClockState is returned exactly as Invoke hands it back.
            return Decorator.Invoke(((TimeTaggerSource)Decorator.Decorated).getReferenceClockState);
        }

        public void setTriggerLevel(int channel, double voltage)
        {
            // From here the casts select TimeTaggerHardware members of the wrapped object. Each
            // call still goes through Invoke.
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setTriggerLevel(channel, voltage));
        }

        public double getTriggerLevel(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).getTriggerLevel(channel));
        }

        public long getHardwareDelayCompensation(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).getHardwareDelayCompensation(channel));
        }

        public void setHardwareDelayCompensationActive(bool use_compensation)
        {
            // The flag is forwarded unchanged, and nothing is cached in this class.
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setHardwareDelayCompensationActive(use_compensation));
        }

        public void setInputImpedanceHigh(int channel, bool high_impedance)
        {
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setInputImpedanceHigh(channel, high_impedance));
        }

        public bool getInputImpedanceHigh(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).getInputImpedanceHigh(channel));
        }

        public void setInputHysteresis(int channel, int value)
        {
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setInputHysteresis(channel, value));
        }

        public int getInputHysteresis(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).getInputHysteresis(channel));
        }

        public void setNormalization(int[] channels, bool state)
        {
            // The channels array is passed by reference, not copied. Its contents at the time the
            // delegate runs are what the device receives.
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setNormalization(channels, state));
        }

        public bool getNormalization(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).getNormalization(channel));
        }

        public string getSerial()
        {
            // The serial string is read from the device on every call. This wrapper stores
            // nothing.
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getSerial);
        }

        public string getModel()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getModel);
        }

        public string getPcbVersion()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getPcbVersion);
        }

        public string getFirmwareVersion()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getFirmwareVersion);
        }

        public double[] getDACRange()
        {
            // The range array is returned from the device without any copy.
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getDACRange);
        }

        public double[] getTriggerLevelRange(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).getTriggerLevelRange(channel));
        }

        public int[] getChannelList(ChannelEdge type)
        {
            // type is captured and passed through to the overload that takes a ChannelEdge.
            return Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).getChannelList(type));
        }

        public int[] getChannelList()
        {
            // The argument-free delegate binds the parameterless getChannelList(), not
            // getChannelList(ChannelEdge).
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getChannelList);
        }

        public void setHardwareBufferSize(int size)
        {
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setHardwareBufferSize(size));
        }

        public int getHardwareBufferSize()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getHardwareBufferSize);
        }

        public void setHardwareBuffer(ulong lower_threshold, ulong upper_threshold)
        {
            // Both thresholds are forwarded unchanged. Their order or range is not checked here.
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setHardwareBuffer(lower_threshold, upper_threshold));
        }

        public ulong[] getHardwareBufferConfig()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getHardwareBufferConfig);
        }

        public long getPsPerClock()
        {
            // The device value is returned as a long with no conversion in this class.
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getPsPerClock);
        }

        public void setStreamBlockSize(int max_events, int max_latency)
        {
            // max_events and max_latency are forwarded in that order to one device call.
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setStreamBlockSize(max_events, max_latency));
        }

        public int getStreamBlockSizeEvents()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getStreamBlockSizeEvents);
        }

        public int getStreamBlockSizeLatency()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getStreamBlockSizeLatency);
        }

        public void setTestSignal(int channel, bool enabled)
        {
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setTestSignal(channel, enabled));
        }

        public void setTestSignal(int[] channel, bool enabled)
        {
            // channel is an int[] here, so this lambda binds the device's array overload of
            // setTestSignal rather than the single-channel one above.
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setTestSignal(channel, enabled));
        }

        public bool getTestSignal(int channel)
        {
            return Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).getTestSignal(channel));
        }

        public void setTestSignalDivider(int divider)
        {
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setTestSignalDivider(divider));
        }

        public int getTestSignalDivider()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getTestSignalDivider);
        }

        public string getDeviceLicense()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getDeviceLicense);
        }

        public string getSensorData()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getSensorData);
        }

        public void disableLEDs(bool disabled)
        {
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).disableLEDs(disabled));
        }

        public void setLED(uint bitmask)
        {
            // The bitmask is forwarded as given, and no bits are checked or masked here.
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setLED(bitmask));
        }

        public void setSoundFrequency(uint freq_hz)
        {
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setSoundFrequency(freq_hz));
        }

        public void setTimeTaggerNetworkStreamCompression(bool active)
        {
            // This is a plain forward of the flag to the wrapped device's member of the same name.
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setTimeTaggerNetworkStreamCompression(active));
        }

        public void setInternalClockTrim(double frequency_offset_ppm)
        {
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).setInternalClockTrim(frequency_offset_ppm));
        }

        public double getInternalClockTrim()
        {
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getInternalClockTrim);
        }

        public long[,] getInputCounters()
        {
            // The two-dimensional counter array is returned exactly as the device produces it.
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getInputCounters);
        }

        public double[,] getInputCountrates(long count_window)
        {
            // count_window is captured and passed through to the overload that takes a long.
            return Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).getInputCountrates(count_window));
        }

        public double[,] getInputCountrates()
        {
            // The argument-free delegate binds the parameterless getInputCountrates(), not the
            // overload that takes a window.
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getInputCountrates);
        }

        public void enableFeedForward(string config)
        {
            // The config string is forwarded unchanged and is not parsed or checked here.
            Decorator.Invoke(() => ((TimeTaggerHardware)Decorator.Decorated).enableFeedForward(config));
        }

        public void disableFeedForward()
        {
            Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).disableFeedForward);
        }

        public string getFeedForwardConfiguration()
        {
            // Like every getter above, this returns the device's answer unchanged through Invoke.
            return Decorator.Invoke(((TimeTaggerHardware)Decorator.Decorated).getFeedForwardConfiguration);
        }
        #endregion
    }
}
