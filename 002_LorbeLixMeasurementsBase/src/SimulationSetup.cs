/*
 * Describes simulated experiments whose parameters appear as text in a property grid and whose
 * numbers come from ValueAttribute. Each concrete setup creates its detector channels in its
 * constructor. Its Initialize builds a chain of simulation objects on the device of the
 * MetaTimeTagger captured at construction, feeding each stage the channel of the one before it.
 * The chain is built once, and later calls return at once. The numbers passed to the chain are
 * read by reflection from the attributes, not parsed from the string properties.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reflection;
using DynamicData;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Primitives;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Measurements.Base.ChannelScopes;
using ElriVik.TimeTagger;
using ElriVik.TimeTagger.Experimental;

namespace LorbeLix.Measurements.Base;

public class SimulationSetup
{
    /// <summary>
    /// Hidden from the property grid, so only the simulation parameters are listed.
    /// </summary>
    [Browsable(false)]
    public string Strain { get; }

    [Browsable(false)]
    public string Title { get; }

    protected SimulationSetup(string strain, string title)
    {
        Strain = strain;
        Title = title;
    }
}

/// <summary>
/// Holds the number used for a setup property. The GetValue helpers unbox it with a direct cast, so
/// its boxed type must match exactly: double for GetValueDouble and long for GetValueLong. Write
/// 1_000.0, not 1_000.
/// </summary>
public class ValueAttribute(object value) : Attribute
{
    public object Value { get; } = value;
}

public sealed class AntibunchingSetup : SimulationSetup
{
    private const string _detector1Category = "Detector 1 ◇";
    private const string _detector2Category = "Detector 2 ◇";
    private const string _photonGenerationCategory = "Photon generation";

    /// <summary>
    /// Times are in seconds and rates in hertz: 0.000_002 pairs with the shown "2 μs", and 1_000.0
    /// with "1 kHz".
    /// </summary>
    [DisplayName("Excitation time")]
    [Category(_photonGenerationCategory)]
    [Value(0.000_002)]
    public string ExcitationTime { get; set; } = "2 μs";

    [DisplayName("Lifetime")]
    [Category(_photonGenerationCategory)]
    [Value(0.000_001)]
    public string Lifetime { get; set; } = "1 μs";

    [DisplayName("Emission rate")]
    [Category(_photonGenerationCategory)]
    [Value(1_000.0)]
    public string EmissionRate { get; set; } = "1 kHz";

    [DisplayName("Ratio")]
    [Category("Beam splitter")]
    [Value(0.5)]
    public string Ratio { get; set; } = "0.5";

    [DisplayName("Efficiency")]
    [Category(_detector1Category)]
    [Value(0.8)]
    public string Efficiency1 { get; set; } = "0.8";

    [DisplayName("Dark count rate")]
    [Category(_detector1Category)]
    [Value(10_000.0)]
    public string DarkCountRate1 { get; set; } = "10 kHz";

    [DisplayName("Jitter")]
    [Category(_detector1Category)]
    [Value(0.000_000_001_25)]
    public string Jitter1 { get; set; } = "1.25 ns";

    [DisplayName("Dead time")]
    [Category(_detector1Category)]
    [Value(0.000_000_001)]
    public string DeadTime1 { get; set; } = "1 ns";

    
    [DisplayName("Efficiency")]
    [Category(_detector2Category)]
    [Value(0.7)]
    public string Efficiency2 { get; set; } = "0.7";

    [DisplayName("Dark count rate")]
    [Category(_detector2Category)]
    [Value(5_000.0)]
    public string DarkCountRate2 { get; set; } = "5 kHz";

    [DisplayName("Jitter")]
    [Category(_detector2Category)]
    [Value(0.000_000_001_52)]
    public string Jitter2 { get; set; } = "1.52 ns";

    [DisplayName("Dead time")]
    [Category(_detector2Category)]
    [Value(0.000_000_001_25)]
    public string DeadTime2 { get; set; } = "1.25 ns";

    /// <summary>
    /// Read once when the setup is created, so Initialize builds on this instance's device.
    /// </summary>
    private readonly MetaTimeTagger _metatimetagger = InstrumentsContext.MetaTimeTagger;
    
    /// <summary>
    /// Created in the constructor with this setup, before any simulation object exists.
    /// </summary>
    internal AntibunchingDetector1Channel Detector1Channel { get; }
    internal AntibunchingDetector2Channel Detector2Channel { get; }
    
    private bool _initialized;
    private TwoStateExponentialSignalGenerator? _twoStateExpGen;
    private ExponentialSignalGenerator? _exponentialSignalGenerator;
    /// <summary>
    /// Internal, not private, so other types in this assembly can reach the splitter and detectors.
    /// They stay null until Initialize runs.
    /// </summary>
    internal SimSignalSplitter? _signalSplitter;
    internal SimDetector? _simDetector1;
    internal SimDetector? _simDetector2;

    public AntibunchingSetup() : base("Antibunching", "Antibunching")
    {
        Detector1Channel = new AntibunchingDetector1Channel(this);
        Detector2Channel = new AntibunchingDetector2Channel(this);
    }

    internal void Initialize()
    {
        // Guards against building a second chain, so values changed after the first call are not
        // applied.
        if (_initialized)
            return;
        
        // The chain runs from the excitation generator, to emission driven by its channel, to the
        // splitter, with each splitter output read by one simulated detector. Each constructor
        // needs the previous object's channel, so this order cannot change.
        _twoStateExpGen = new(
            _metatimetagger.Device,
            GetValueDouble(nameof(ExcitationTime)),
            GetValueDouble(nameof(Lifetime)));
        
        _exponentialSignalGenerator = new(_metatimetagger.Device, GetValueDouble(nameof(EmissionRate)), _twoStateExpGen.getChannel());

        _signalSplitter = new(_metatimetagger.Device, _exponentialSignalGenerator.getChannel(), GetValueDouble(nameof(Ratio)));
            
        _simDetector1 = new(
            _metatimetagger.Device,
            _signalSplitter.getLeftChannel(),
            GetValueDouble(nameof(Efficiency1)),
            GetValueDouble(nameof(DarkCountRate1)),
            GetValueDouble(nameof(Jitter1)),
            GetValueDouble(nameof(DeadTime1)));
        
        _simDetector2 = new(
            _metatimetagger.Device,
            _signalSplitter.getRightChannel(),
            GetValueDouble(nameof(Efficiency2)),
            GetValueDouble(nameof(DarkCountRate2)),
            GetValueDouble(nameof(Jitter2)),
            GetValueDouble(nameof(DeadTime2)));
        
        _initialized = true;
    }

    /// <summary>
    /// Looks up the property by name and unboxes its ValueAttribute. A missing property or
    /// attribute throws, and a value that is not a boxed double throws InvalidCastException.
    /// </summary>
    private double GetValueDouble(string propertyName) => (double) GetType().GetProperty(propertyName).GetCustomAttribute<ValueAttribute>().Value;
}

public sealed class FluorescenceLifetimeSetup : SimulationSetup
{
    private const string _laserCategory = "Laser ◇";
    private const string _detectorCategory = "Detector ◇";
    private const string _emissionCategory = "Emission";

    [DisplayName("Emission rate")]
    [Category(_laserCategory)]
    public string EmissionRate { get; set; } = "400 kHz";
    
    [DisplayName("Jitter")]
    [Category(_laserCategory)]
    [Value(0.000_000_000_2)]
    public string LaserJitter { get; set; } = "200 ps";

    [DisplayName("Lifetime")]
    [Category(_emissionCategory)]
    [Value(0.000_000_02)]
    public string Lifetime { get; set; } = "20 ns";
    
    [DisplayName("Probability")]
    [Category(_emissionCategory)]
    [Value(0.1)]
    public string Probability { get; set; } = "0.1";

    [DisplayName("Delay")]
    [Category(_emissionCategory)]
    [Value(30_000L)]
    public string Delay { get; set; } = "30 ns";

    [DisplayName("Efficiency")]
    [Category(_detectorCategory)]
    [Value(0.9)]
    public string Efficiency { get; set; } = "0.9";

    [DisplayName("Dark count rate")]
    [Category(_detectorCategory)]
    [Value(10_000.0)]
    public string DarkCountRate { get; set; } = "10 kHz";

    [DisplayName("Jitter")]
    [Category(_detectorCategory)]
    [Value(0.000_000_001)]
    public string Jitter { get; set; } = "1 ns";

    [DisplayName("Dead time")]
    [Category(_detectorCategory)]
    [Value(0.000_000_02)]
    public string DeadTime { get; set; } = "20 ns";

    private readonly MetaTimeTagger _metatimetagger = InstrumentsContext.MetaTimeTagger;
    internal FluorescenceLifetimeLaserChannel LaserChannel { get; }
    internal FluorescenceLifetimeDetectorChannel DetectorChannel { get; }
    
    private bool _initialized;
    internal GaussianSignalGenerator? _laser;
    private SimLifetime? _emissionPhotons;
    internal DelayedChannel? _emissionDelayed;
    internal SimDetector? _emissionRead;

    public FluorescenceLifetimeSetup() : base("FluorescenceLifetime", "Fluorescence Lifetime")
    {
        LaserChannel = new FluorescenceLifetimeLaserChannel(this);
        DetectorChannel = new FluorescenceLifetimeDetectorChannel(this);
    }
    
    internal void Initialize()
    {
        if (_initialized)
            return;
        // The chain runs from the laser, to lifetime emission, to a delay, to one detector. The
        // laser's first argument is a fixed constant, and only its jitter comes from this setup.
        _laser = new(_metatimetagger.Device, 0.000_002_5, GetValueDouble(nameof(LaserJitter)));

        _emissionPhotons = new(_metatimetagger.Device, _laser.getChannel(), GetValueDouble(nameof(Lifetime)), GetValueDouble(nameof(Probability)));
        // Delay is the only value read as a long; 30_000 matches the shown "30 ns" when counted in
        // picoseconds.
        _emissionDelayed = new(_metatimetagger.Device, _emissionPhotons.getChannel(), GetValueLong(nameof(Delay)));

        _emissionRead = new(
            _metatimetagger.Device,
            _emissionDelayed.getChannel(),
            GetValueDouble(nameof(Efficiency)),
            GetValueDouble(nameof(DarkCountRate)),
            GetValueDouble(nameof(Jitter)),
            GetValueDouble(nameof(DeadTime)));
        
        _initialized = true;
    }

    private double GetValueDouble(string propertyName) => (double) GetType().GetProperty(propertyName).GetCustomAttribute<ValueAttribute>().Value;
    
    private long GetValueLong(string propertyName) => (long) GetType().GetProperty(propertyName).GetCustomAttribute<ValueAttribute>().Value;
}

public sealed class DlsSetup : SimulationSetup
{
    private const string _detectorCategory = "Detector ◇";

    [DisplayName("Decay time")]
    [Category(_detectorCategory)]
    [Value(0.001)]
    public string DecayTime { get; set; } = "1E-3 s";

    [DisplayName("Countrate")]
    [Category(_detectorCategory)]
    [Value(1_000_000.0)]
    public string Countrate { get; set; } = "1E6";

    private readonly MetaTimeTagger _metatimetagger = InstrumentsContext.MetaTimeTagger;
    internal DlsDetectorChannel DlsChannel { get; }
    
    private bool _initialized;
    internal DlsSignalGenerator? _dlsSignalGenerator;

    public DlsSetup() : base("Dls", "DLS")
    {
        DlsChannel = new DlsDetectorChannel(this);
    }
    
    internal void Initialize()
    {
        if (_initialized)
            return;
        
        // A single generator takes both values directly, and no other stage is built.
        _dlsSignalGenerator = new(_metatimetagger.Device, GetValueDouble(nameof(DecayTime)), GetValueDouble(nameof(Countrate)));

        _initialized = true;
    }

    private double GetValueDouble(string propertyName) => (double) GetType().GetProperty(propertyName).GetCustomAttribute<ValueAttribute>().Value;
}
