// Stand-in for the instrument's device library ElriVik.TimeTagger, written from the program's calls
// (no vendor code). TT holds the library's module functions: one simulated local device
// ("SIM-0001"), the virtual tagger, in-process servers (listed as 127.0.0.1:PORT, accepting TCP
// connections on the loopback at their port while they run), the logger, the usage-statistics
// records given to it (kept in FrontendData, never uploaded), and licence calls that never grant
// anything.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ElriVik.TimeTagger;

/// <summary>Receives the library's log messages: level (see <see cref="LogLevel"/>) and "timestamp: text (source)".</summary>
public delegate void LoggerCallback(int level, string message);

public static class TT
{
    /// <summary>Marks "no channel".</summary>
    public const int CHANNEL_UNUSED = -134_217_728;

    internal const string SimulatedSerial = "SIM-0001";
    internal const uint DefaultPort = 41101;

    private static LoggerCallback? _logger;
    private static UsageStatisticsStatus _usageStatistics = UsageStatisticsStatus.Disabled;
    private static FrontendType _frontend;

    /// <summary>Opens the first device found.</summary>
    public static TimeTagger createTimeTagger() => createTimeTagger("", Resolution.Standard);

    public static TimeTagger createTimeTagger(string serial) => createTimeTagger(serial, Resolution.Standard);

    public static TimeTagger createTimeTagger(string serial, Resolution resolution)
    {
        if (!string.IsNullOrEmpty(serial) && serial != SimulatedSerial)
            throw new ApplicationException($"No Time Tagger with serial number '{serial}' is connected.");
        return new TimeTagger(SimulatedSerial, resolution);
    }

    /// <summary>Connects to a server started in this process; the address is "127.0.0.1:PORT" (or "localhost:PORT").</summary>
    public static TimeTaggerNetwork createTimeTaggerNetwork(string address) => createTimeTaggerNetwork([address]);

    public static TimeTaggerNetwork createTimeTaggerNetwork(string[] addresses)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        if (addresses.Length == 0) throw new ArgumentException("No server address given.", nameof(addresses));
        lock (Sim.Gate) return new NetworkTagger(addresses.Select(a => (a, Servers.Find(a))).ToArray());
    }

    public static TimeTaggerVirtual createTimeTaggerVirtual() => new();

    /// <summary>Serial numbers of the attached devices: the one simulated device.</summary>
    public static string[] scanTimeTagger() => [SimulatedSerial];

    /// <summary>Addresses of the servers running in this process.</summary>
    public static string[] scanTimeTaggerServers() => Servers.List();

    public static void setLogger(LoggerCallback logger)
    {
        lock (Sim.Gate) _logger = logger;
    }

    public static void setFrontend(FrontendType frontend)
    {
        lock (Sim.Gate) _frontend = frontend;
    }

    public static string getVersion() => "2.20.0";

    public static string getCompilerVersion() => RuntimeInformation.FrameworkDescription;

    public static UsageStatisticsStatus getUsageStatisticsStatus()
    {
        lock (Sim.Gate) return _usageStatistics;
    }

    public static void setUsageStatisticsStatus(UsageStatisticsStatus status)
    {
        lock (Sim.Gate) _usageStatistics = status;
    }

    /// <summary>The records given to <see cref="addUsageStatisticsFrontendData"/>, in order.</summary>
    public static readonly List<(ulong SessionId, string Json)> FrontendData = [];

    /// <summary>Keeps the record; the simulation uploads nothing.</summary>
    public static void addUsageStatisticsFrontendData(ulong sessionId, string json, TimeTaggerBase device)
    {
        ArgumentNullException.ThrowIfNull(json);
        lock (Sim.Gate) FrontendData.Add((sessionId, json));
    }

    /// <summary>The simulated device reads no licence.</summary>
    public static string extractDeviceLicense(string hex) =>
        throw new ApplicationException("The licence could not be read: the simulated Time Tagger accepts no licence.");

    /// <summary>No licence update succeeds.</summary>
    public static void flashLicense(string serial, string hex) => throw new ApplicationException("licence update refused");

    internal static void Log(LogLevel level, string text, string source)
    {
        LoggerCallback? logger;
        lock (Sim.Gate) logger = _logger;
        logger?.Invoke((int)level, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}: {text} ({source})");
    }
}

/// <summary>Servers started by <see cref="TimeTagger.startServer"/>, by port.</summary>
internal static class Servers
{
    internal sealed class Entry
    {
        internal required TimeTagger Host;
        internal required AccessMode Mode;
        internal required int[] Channels;
        internal required uint Port;
        internal required TcpListener Listener;
        internal bool Running = true;
        internal string Address => $"127.0.0.1:{Port}";
    }

    private static readonly Dictionary<uint, Entry> _byPort = [];

    internal static Entry Start(TimeTagger host, AccessMode mode, int[] channels, uint port)
    {
        lock (Sim.Gate)
        {
            if (port is 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port), port, "The port must lie within 1..65535.");
            if (_byPort.ContainsKey(port)) throw new ApplicationException($"Could not start the server: port {port} is in use.");
            var entry = new Entry { Host = host, Mode = mode, Channels = channels, Port = port, Listener = new(IPAddress.Loopback, (int)port) };
            entry.Listener.Start();
            _ = Accept(entry.Listener);
            _byPort[port] = entry;
            return entry;
        }
    }

    internal static void Stop(Entry entry)
    {
        lock (Sim.Gate)
        {
            entry.Running = false;
            entry.Listener.Stop();
            if (_byPort.TryGetValue(entry.Port, out var e) && e == entry) _byPort.Remove(entry.Port);
        }
    }

    /// <summary>Accepts and closes each connection (the program's reachability probe) until the listener stops.</summary>
    private static async Task Accept(TcpListener listener)
    {
        try { while (true) (await listener.AcceptTcpClientAsync()).Dispose(); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    internal static string[] List()
    {
        lock (Sim.Gate) return _byPort.Values.OrderBy(e => e.Port).Select(e => e.Address).ToArray();
    }

    /// <summary>Only this machine (localhost, 127.0.0.1) and a port with a running server are reachable.</summary>
    internal static Entry Find(string address)
    {
        ArgumentNullException.ThrowIfNull(address);
        var text = address.Trim();
        var colon = text.LastIndexOf(':');
        var host = colon < 0 ? text : text[..colon];
        var port = TT.DefaultPort;
        if (colon >= 0 && !uint.TryParse(text[(colon + 1)..], out port))
            throw new ArgumentException($"'{address}' is not a valid server address.", nameof(address));
        var local = host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1";
        if (!local || !_byPort.TryGetValue(port, out var entry))
            throw new ApplicationException($"Could not connect to the Time Tagger server at '{address}': connection refused.");
        return entry;
    }
}
