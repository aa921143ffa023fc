// Stand-in for the instrument's device library ElriVik.TimeTagger, written from the program's calls
// (no vendor code). The five device interfaces hold exactly the members that the program's
// decorators (010 Decorators/Tagger*WithDisconnectionHandlingDecorator.cs) implement; each
// interface declares its own GetInterfaceCPtr. The handle's Wrapper is the object that carries the
// simulated stream, so wrappers that forward GetInterfaceCPtr lead back to it.
using System.Runtime.InteropServices;

namespace ElriVik.TimeTagger;

/// <summary>Settings of the inputs that feed a time-tag stream.</summary>
public interface TimeTaggerSource
{
    HandleRef GetInterfaceCPtr();
    void setInputDelay(int channel, long delay);
    long getInputDelay(int channel);
    void setDelayHardware(int channel, long delay);
    long getDelayHardware(int channel);
    long[] getDelayHardwareRange(int channel);
    void setDelaySoftware(int channel, long delay);
    long getDelaySoftware(int channel);
    /// <summary>Returns the dead time actually applied (ps).</summary>
    long setDeadtime(int channel, long deadtime);
    long getDeadtime(int channel);
    long[] getDeadtimeRange(int channel);
    void setConditionalFilter(int[] trigger, int[] filtered);
    void clearConditionalFilter();
    int[] getConditionalFilterTrigger();
    int[] getConditionalFilterFiltered();
    void setEventDivider(int channel, uint divider);
    uint getEventDivider(int channel);
    long getOverflows();
    long getOverflowsAndClear();
    void clearOverflows();
    void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset, bool wait_until_locked);
    void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel, long synchronization_offset);
    void setReferenceClock(int clock_channel, double clock_frequency, double time_constant, int synchronization_channel);
    void setReferenceClock(int clock_channel, double clock_frequency, double time_constant);
    void setReferenceClock(int clock_channel, double clock_frequency);
    void setReferenceClock(int clock_channel);
    void disableReferenceClock();
    ReferenceClockState getReferenceClockState();
}

/// <summary>A tagger that measurements and virtual channels can be built on.</summary>
public interface TimeTaggerBase : TimeTaggerSource, IDisposable
{
    new HandleRef GetInterfaceCPtr();
    void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods, bool wait_until_locked);
    void setSoftwareClock(int input_channel, double input_frequency, double averaging_periods);
    void setSoftwareClock(int input_channel, double input_frequency);
    void setSoftwareClock(int input_channel);
    void disableSoftwareClock();
    SoftwareClockState getSoftwareClockState();
    uint getFence(bool alloc_fence);
    uint getFence();
    bool waitForFence(uint fence, long timeout);
    bool waitForFence(uint fence);
    bool sync(long timeout);
    bool sync();
    int getInvertedChannel(int channel);
    bool isUnusedChannel(int channel);
    string getConfiguration();
    int getRegistrations(int channel);
    bool isChannelRegistered(int channel);
    void xtra_setAutoStart(bool auto_start);
    bool xtra_getAutoStart();
}

/// <summary>Settings that only a physical device has.</summary>
public interface TimeTaggerHardware
{
    HandleRef GetInterfaceCPtr();
    void setTriggerLevel(int channel, double voltage);
    double getTriggerLevel(int channel);
    long getHardwareDelayCompensation(int channel);
    void setHardwareDelayCompensationActive(bool use_compensation);
    void setInputImpedanceHigh(int channel, bool high_impedance);
    bool getInputImpedanceHigh(int channel);
    void setInputHysteresis(int channel, int value);
    int getInputHysteresis(int channel);
    void setNormalization(int[] channels, bool state);
    bool getNormalization(int channel);
    string getSerial();
    string getModel();
    string getPcbVersion();
    string getFirmwareVersion();
    double[] getDACRange();
    double[] getTriggerLevelRange(int channel);
    int[] getChannelList(ChannelEdge type);
    int[] getChannelList();
    void setHardwareBufferSize(int size);
    int getHardwareBufferSize();
    void setHardwareBuffer(ulong lower_threshold, ulong upper_threshold);
    ulong[] getHardwareBufferConfig();
    long getPsPerClock();
    void setStreamBlockSize(int max_events, int max_latency);
    int getStreamBlockSizeEvents();
    int getStreamBlockSizeLatency();
    void setTestSignal(int channel, bool enabled);
    void setTestSignal(int[] channel, bool enabled);
    bool getTestSignal(int channel);
    void setTestSignalDivider(int divider);
    int getTestSignalDivider();
    /// <summary>JSON array of the device's licences.</summary>
    string getDeviceLicense();
    string getSensorData();
    void disableLEDs(bool disabled);
    void setLED(uint bitmask);
    void setSoundFrequency(uint freq_hz);
    void setTimeTaggerNetworkStreamCompression(bool active);
    void setInternalClockTrim(double frequency_offset_ppm);
    double getInternalClockTrim();
    long[,] getInputCounters();
    double[,] getInputCountrates(long count_window);
    double[,] getInputCountrates();
    void enableFeedForward(string config);
    void disableFeedForward();
    string getFeedForwardConfiguration();
}

/// <summary>A client connected to one or more servers.</summary>
public interface TimeTaggerNetwork : TimeTaggerBase, TimeTaggerHardware
{
    new HandleRef GetInterfaceCPtr();
    bool isConnected();
    TimeTaggerServer getServer(string ip_address);
    TimeTaggerServer[] getServers();
    void setDelayClient(int channel, long time);
    long getDelayClient(int channel);
    long getOverflowsClient();
    long getOverflowsAndClearClient();
    void clearOverflowsClient();
}

/// <summary>A client's view of one server; channel numbers are those of the server's device.</summary>
public interface TimeTaggerServer : TimeTaggerHardware, TimeTaggerSource, IDisposable
{
    new HandleRef GetInterfaceCPtr();
    string getAddress();
    AccessMode getAccessMode();
    int getClientChannel(int server_channel);
}

public readonly struct ReferenceClockState
{
    internal ReferenceClockState(bool enabled, bool isLocked)
    {
        this.enabled = enabled;
        is_locked = isLocked;
    }

    public bool enabled { get; }
    public bool is_locked { get; }
}

public readonly struct SoftwareClockState
{
    internal SoftwareClockState(bool enabled, bool isLocked)
    {
        this.enabled = enabled;
        is_locked = isLocked;
    }

    public bool enabled { get; }
    public bool is_locked { get; }
}
