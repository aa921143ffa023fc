// Stand-in for the instrument's device library ElriVik.TimeTagger, written from the program's calls
// (no vendor code). Enumerations: only the members the program uses.
namespace ElriVik.TimeTagger;

/// <summary>Access a network client gets to a server started with <see cref="TimeTagger.startServer"/>.</summary>
public enum AccessMode
{
    Listen = 0,
    Control = 1,
    SynchronousControl = 2,
    ControlWithoutSerialUpdate = 3,
    Server = 4,
}

/// <summary>Which edges <c>getChannelList</c> reports: rising edges are positive channel numbers, falling edges negative.</summary>
public enum ChannelEdge
{
    Rising = 1,
    Falling = 2,
}

/// <summary>Resolution mode of a device; in the simulation it scales the timing jitter of the inputs.</summary>
public enum Resolution
{
    Standard = 0,
    HighResA = 1,
    HighResB = 2,
    HighResC = 3,
}

/// <summary>Level passed as an int to the logger callback (30 and above are warnings and errors).</summary>
public enum LogLevel
{
    Info = 10,
    Warn = 30,
    Error = 40,
}

public enum FrontendType
{
    Firefly = 0,
}

public enum UsageStatisticsStatus
{
    Disabled = 0,
    CollectingAndUploading = 1,
}

/// <summary>State of an input in a <see cref="Scope"/> trace. Both spellings used by the callers name the same values.</summary>
public enum State
{
    UNKNOWN = 0,
    Low = 1,
    LOW = Low,
    High = 2,
    HIGH = High,
    Rising = 3,
}
