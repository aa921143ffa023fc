/*
 * Wraps one time tagger input as a channel whose settings mirror the device in both directions.
 * The full constructor creates a parameter or property for each setting and seeds it from the
 * source. BindParameter then re-reads each setting on every refreshClicker tick and pushes changed
 * values onto the main thread. WhenAnyValue subscriptions write each property value back to the
 * source, so every readback is also echoed to the device. Most settings exist twice: P is
 * addressed by the input number and N by its negation. All subscriptions live in _cleanup until
 * Dispose.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.Json.Serialization;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base.ChannelScopes;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using ElriVik.TimeTagger;
using ReactiveUI;

namespace LorbeLix.Measurements.Base;

// Summary:
//     Provides a virtual channel that represents a physical input on the time tagger device
//     with some additional properties and methods.
public sealed class PhysicalChannel : ChannelBase, IDisposable
{
    private readonly TimeTaggerSource _source;
    /// <summary>
    /// Address used for all N-side settings: the source input number negated, so input 3 is reached
    /// as -3.
    /// </summary>
    private readonly int _invertedSourceChannelNumber;
    /// <summary>
    /// Owns every poll subscription, every device-write subscription and the impedance command.
    /// Disposing it stops syncing in both directions.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new CompositeDisposable();

    private uint _eventDividerP;
    private uint _eventDividerN;
    private bool _isEventDividerPLocked;
    private bool _isEventDividerNLocked;
    
    private bool _isFilteredP, _isFilteredN;
    private bool _isTriggeredP, _isTriggeredN;
    private string _countrate = "";
    private bool _isImpedanceHigh;
    private bool _referenceClockSourceP;
    private bool _referenceClockSourceN;
    /// <summary>
    /// Together with _lastWrongInputParameterName, this remembers the last dead time request that
    /// the device adapted, so SetDeadTime notifies only once per distinct adapted input. The values
    /// -1 and empty mean there has been none yet.
    /// </summary>
    private long _lastWrongDeadTimeInput = -1;
    private string _lastWrongInputParameterName = "";
    
    /// <summary>
    /// Ticks on which every bound setting is re-read from the source.
    /// </summary>
    private readonly IObservable<Unit> _refreshClicker;

    public NumericParameter<long> DeadTimeP { get; init; }
    
    public NumericParameter<long> DeadTimeN  { get; init; }

    public NumericParameter<long> DelayP { get; init; }
    public NumericParameter<long> DelayN { get; init; }
    public NumericParameter<double> TriggerLevel { get; init; }

    public uint EventDividerP
    {
        get => _eventDividerP;
        // While locked, the setter stores the current value again instead of value. User edits and
        // refresh readbacks alike then leave the divider unchanged, and no device write follows.
        set => NotifyPropertyChanged(ref _eventDividerP, IsEventDividerPLocked ? _eventDividerP : value);
    }
    public uint EventDividerN
    {
        get => _eventDividerN;
        set => NotifyPropertyChanged(ref _eventDividerN, IsEventDividerNLocked ? _eventDividerN : value);
    }
    
    [JsonIgnore] public bool IsEventDividerPLocked
    {
        get => _isEventDividerPLocked;
        private set => NotifyPropertyChanged(ref _isEventDividerPLocked, value);
    }
    [JsonIgnore] public bool IsEventDividerNLocked
    {
        get => _isEventDividerNLocked;
        private set => NotifyPropertyChanged(ref _isEventDividerNLocked, value);
    }
    
    public bool IsFilteredP
    {
        get => _isFilteredP;
        set => NotifyPropertyChanged(ref _isFilteredP, value);
    }

    public bool IsFilteredN
    {
        get => _isFilteredN;
        set => NotifyPropertyChanged(ref _isFilteredN, value);
    }

    public bool IsTriggerP
    {
        get => _isTriggeredP;
        set => NotifyPropertyChanged(ref _isTriggeredP, value);
    }

    public bool IsTriggerN
    {
        get => _isTriggeredN;
        set => NotifyPropertyChanged(ref _isTriggeredN, value);
    }
    
    /// <summary>
    /// Live countrate from the time tagger device.
    /// </summary>
    [JsonIgnore] public string Countrate
    {
        get => _countrate;
        set => NotifyPropertyChanged(ref _countrate, value);
    }
    
    public bool IsImpedanceHigh
    {
        get => _isImpedanceHigh;
        set => NotifyPropertyChanged(ref _isImpedanceHigh, value);
    }
    

    /// <summary>
    /// Whether this physical input (on the +) is the current reference clock source.
    /// </summary>
    [JsonIgnore] public bool ReferenceClockSourceP
    {
        get => _referenceClockSourceP;
        set => NotifyPropertyChanged(ref _referenceClockSourceP, value);
    }
    
    /// <summary>
    /// Whether this physical input (on the -) is the current reference clock source.
    /// This is mainly relevant for entangled input pairs. In this case, both the positive (`ReferenceClockSourceP`) and negative (`ReferenceClockSourceN`)
    /// inputs can be active alongside each other.
    /// </summary>
    [JsonIgnore] public bool ReferenceClockSourceN
    {
        get => _referenceClockSourceN;
        set => NotifyPropertyChanged(ref _referenceClockSourceN, value);
    }

    /// <summary>
    /// Sets only the display name. No source is attached, the parameter properties stay null unless
    /// given through init, and nothing is polled or written.
    /// </summary>
    public PhysicalChannel()
    {
        DisplayName = "Input";
    }

    /// <summary>
    /// Binds the channel to one input of the source: sourceChannelNumber is the input's number on
    /// the source, channelNumber its number on the device the program talks to (they differ for a
    /// server of a network device). Each setting starts from the device value, is read back on
    /// every tick of refreshClicker and is written to the device when it changes here. Trigger level
    /// and test signal exist on hardware sources only.
    /// </summary>
    public PhysicalChannel(TimeTaggerSource source, string displayName, int sourceChannelNumber, int channelNumber,
        ChannelSourceViewModel sourceViewModel, string id, IObservable<Unit> refreshClicker)
        : base(displayName, channelNumber, ChannelType.Physical, id)
    {
        _source = source;
        _refreshClicker = refreshClicker;
        SourceChannelNumber = sourceChannelNumber;
        // Both negations are taken once here. Every N getter and setter below uses
        // _invertedSourceChannelNumber, and InvertedChannelNumber carries the device-side number
        // negated the same way.
        _invertedSourceChannelNumber = -sourceChannelNumber;
        InvertedChannelNumber = -channelNumber;
        SourceViewModel = sourceViewModel;

        // The dead time range is read once, so both dead time parameters keep these bounds for the
        // channel's lifetime. Delays get the full long range instead.
        var deadTimeRange = source.getDeadtimeRange(sourceChannelNumber);
        DeadTimeP = NumericParameterP(source.getDeadtime, deadTimeRange[0], deadTimeRange[1], UnitType.Time, UnitFactor.Pico);
        DeadTimeN = NumericParameterN(source.getDeadtime, deadTimeRange[0], deadTimeRange[1], UnitType.Time, UnitFactor.Pico);
        DelayP = NumericParameterP(source.getInputDelay, long.MinValue, long.MaxValue, UnitType.Time, UnitFactor.Pico);
        DelayN = NumericParameterN(source.getInputDelay, long.MinValue, long.MaxValue, UnitType.Time, UnitFactor.Pico);
        var hardware = source as TimeTaggerHardware;
        // Non-hardware sources get (0, 0) here. The else branch then builds a trigger level fixed
        // at 0 with no bounds and no readback binding.
        var (minTriggerLevel, maxTriggerLevel) = hardware?.getTriggerLevels(sourceChannelNumber) ?? (0, 0);
        TriggerLevel = hardware is not null
            ? NumericParameterP(hardware.getTriggerLevel, minTriggerLevel, maxTriggerLevel, UnitType.Voltage, UnitFactor.One)
            : new NumericParameter<double>(0, null, null) { Unit = UnitType.Voltage, ExpectedUnitFactor = UnitFactor.One };
        // These calls only read the device into the properties. The writes back come from the
        // subscriptions below, which need the parameters and properties built here to exist first.
        BindParameterP(source.getEventDivider, value => EventDividerP = value);
        BindParameterN(source.getEventDivider, value => EventDividerN = value);
        BindParameterP(source.isConditionalFilterTriggerChannel, value => IsTriggerP = value);
        BindParameterN(source.isConditionalFilterTriggerChannel, value => IsTriggerN = value);
        BindParameterP(source.isConditionalFilterFilteredChannel, value => IsFilteredP = value);
        BindParameterN(source.isConditionalFilterFilteredChannel, value => IsFilteredN = value);
        // Impedance is read and written on the P number only; it has no N counterpart.
        BindParameterP(source.getInputImpedanceHighUniversal, value => IsImpedanceHigh = value);
        if (hardware is not null) BindParameterP(hardware.getTestSignal, value => IsTestChannel = value);

        // WhenAnyValue emits the current value on subscribe. Each setting is therefore written to
        // the device once at construction, with the value just read from it, and again after each
        // changed readback or user edit.
        DeadTimeP.WhenAnyValue(p => p.Value).Subscribe(value => SetDeadTime(SourceChannelNumber, value, nameof(DeadTimeP))).DisposeWith(_cleanup);
        DeadTimeN.WhenAnyValue(p => p.Value).Subscribe(value => SetDeadTime(_invertedSourceChannelNumber, value, nameof(DeadTimeN))).DisposeWith(_cleanup);
        DelayP.WhenAnyValue(p => p.Value).Subscribe(value => source.setInputDelaySafe(SourceChannelNumber, value)).DisposeWith(_cleanup);
        DelayN.WhenAnyValue(p => p.Value).Subscribe(value => source.setInputDelaySafe(_invertedSourceChannelNumber, value)).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x.EventDividerP).Subscribe(value => source.setEventDividerSafe(SourceChannelNumber, value)).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x.EventDividerN).Subscribe(value => source.setEventDividerSafe(_invertedSourceChannelNumber, value)).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x.IsTriggerP).Subscribe(value => source.updateConditionalFilterTrigger(SourceChannelNumber, value)).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x.IsTriggerN).Subscribe(value => source.updateConditionalFilterTrigger(_invertedSourceChannelNumber, value)).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x.IsFilteredP).Subscribe(value => source.updateConditionalFilterFiltered(SourceChannelNumber, value)).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x.IsFilteredN).Subscribe(value => source.updateConditionalFilterFiltered(_invertedSourceChannelNumber, value)).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x.IsImpedanceHigh).Subscribe(value => source.setInputImpedanceHighUniversal(SourceChannelNumber, value)).DisposeWith(_cleanup);
        // The inputs grid's HI and LO buttons pass "HI" or "LO".
        ChangeImpedanceCommand = ReactiveCommand.Create<object>(impedance => IsImpedanceHigh = "HI".Equals(impedance)).DisposeWith(_cleanup);
        // Sources that are not TimeTaggerHardware stop here, so their trigger level and test flag
        // are never written to the device.
        if (hardware is null) return;
        TriggerLevel.WhenAnyValue(p => p.Value).Subscribe(value => hardware.setTriggerLevel(SourceChannelNumber, value)).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x.IsTestChannel).Subscribe(value => hardware.setTestSignal(SourceChannelNumber, value)).DisposeWith(_cleanup);
    }

    #region Commands
    [JsonIgnore] public ReactiveCommand<object, Unit> DeadTimeLostFocusCommand { get; }
    [JsonIgnore] public ReactiveCommand<object, Unit> ChangeImpedanceCommand { get; }
    #endregion

    #region Events and methods
    public void Dispose()
    {
        // Stops all polling and all writes to the source. The channel's properties keep the values
        // they last held.
        _cleanup.Dispose();
    }
    
    [JsonIgnore] public int InvertedChannelNumber { get; }
    [JsonIgnore] public override int SourceChannelNumber { get; }
    [JsonIgnore] public override ChannelSourceViewModel SourceViewModel { get; }

    /// <summary>
    /// Compares the device-facing settings value by value, and other must not be null. A setting
    /// added to this class counts toward equality only once it is listed here.
    /// </summary>
    public bool HasSameDeviceSettings(PhysicalChannel other)
    {
        return DeadTimeN.Value == other.DeadTimeN.Value
            && DeadTimeP.Value == other.DeadTimeP.Value
            && DelayN.Value == other.DelayN.Value
            && DelayP.Value == other.DelayP.Value
            && EventDividerN == other.EventDividerN
            && EventDividerP == other.EventDividerP
            && TriggerLevel.Value == other.TriggerLevel.Value
            && IsTestChannel == other.IsTestChannel
            && IsFilteredP == other.IsFilteredP
            && IsFilteredN == other.IsFilteredN
            && IsTriggerP == other.IsTriggerP
            && IsTriggerN == other.IsTriggerN;
    }

    /// <summary>
    /// The P and N variants differ only in which input number the getter receives. Binding without
    /// extraTrigger uses Unit as the unused trigger type.
    /// </summary>
    private void BindParameterP<T>(Func<int, T> getter, Action<T> setter)
        => BindParameterP<T, Unit>(getter, setter, null);
    
    private void BindParameterN<T>(Func<int, T> getter, Action<T> setter)
        => BindParameterN<T, Unit>(getter, setter, null);
    
    private void BindParameterP<T, TAny>(Func<int, T> getter, Action<T> setter, IObservable<TAny>? extraTrigger)
        => BindParameter(() => getter.Invoke(SourceChannelNumber), setter, extraTrigger);
    
    private void BindParameterN<T, TAny>(Func<int, T> getter, Action<T> setter, IObservable<TAny>? extraTrigger)
        => BindParameter(() => getter.Invoke(_invertedSourceChannelNumber), setter, extraTrigger);

    private void BindParameter<T>(Func<T> getter, Action<T> setter)
        => BindParameter<T, Unit>(getter, setter);
    
    /// <summary>
    /// Polls the getter whenever the refresh stream or extraTrigger fires, and passes only changed
    /// values to the setter on the main thread. The current value is sent first, synchronously, at
    /// bind time. A failing read is skipped quietly, and the binding keeps polling.
    /// </summary>
    private void BindParameter<T, TAny>(Func<T> getter, Action<T> setter, IObservable<TAny>? extraTrigger = null)
    {
        IObservable<Unit> trigger = _refreshClicker;
        // extraTrigger only adds moments at which to poll; its values are discarded.
        if (extraTrigger is not null)
            trigger = trigger.Merge(extraTrigger.Select(_ => Unit.Default));
        
        // Defer makes the getter run on each tick, and Catch turns a throwing read into no value
        // instead of ending the stream. DistinctUntilChanged sits before StartWith, so the
        // bind-time value is not part of its comparison. With a start value of 5 and a first poll
        // of 5, the setter receives 5 twice. The StartWith read is not wrapped by Catch and runs
        // on the calling thread, not the main-thread scheduler.
        trigger
            .SelectMany(_ => Observable.Defer(() => Observable.Return(getter.Invoke())).Catch(Observable.Empty<T>()))
            .DistinctUntilChanged()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .StartWith(getter.Invoke())
            .Subscribe(setter, _ => { })
            .DisposeWith(_cleanup);
    }
    
    private NumericParameter<T> NumericParameterP<T>(Func<int, T> getter, T min, T max, UnitType unitType, UnitFactor expectedUnitFactor) where T : struct, IComparable
        => NumericParameter(() => getter.Invoke(SourceChannelNumber), min, max, unitType, expectedUnitFactor);
    
    private NumericParameter<T> NumericParameterN<T>(Func<int, T> getter, T min, T max, UnitType unitType, UnitFactor expectedUnitFactor) where T : struct, IComparable
        => NumericParameter(() => getter.Invoke(_invertedSourceChannelNumber), min, max, unitType, expectedUnitFactor);
    
    private NumericParameter<T> NumericParameter<T>(Func<T> getter, T min, T max, UnitType unitType, UnitFactor expectedUnitFactor) where T : struct, IComparable
    {
        // The getter runs here for the initial Value and again in BindParameter's StartWith, so
        // the device is read twice when a parameter is created.
        var value = getter.Invoke();
        var param = new NumericParameter<T>(value, min, max)
        {
            Unit = unitType,
            ExpectedUnitFactor = expectedUnitFactor,
        };
        // Bounds and units are fixed before binding. Readbacks then assign param.Value directly,
        // which fires the Value subscriptions that write to the device.
        BindParameter(getter, x => param.Value = x);
        return param;
    }
    
    private long SetDeadTime(int channelNumber, long value, string propertyName)
    {
        // Key for the remembered adapted input, such as "3DeadTimeP" for input 3. This keeps the P
        // and N sides and different inputs apart.
        var param = $"{channelNumber}{propertyName}";
        // True only when the request differs from the device's current dead time and is not the
        // last adapted request. Trace: the device is at 1000, the user asks for 1500, and
        // setDeadtime returns 2000, so a notice shows and the key with 1500 is stored. The next
        // refresh sets the parameter to 2000, whose echo here equals the device value and shows
        // nothing. Asking for 1500 again is also silent.
        var isUntouched = value != _source.getDeadtime(channelNumber) && (param != _lastWrongInputParameterName || value != _lastWrongDeadTimeInput);
        var actual = _source.setDeadtime(channelNumber, value);
        if (isUntouched && actual != value)
        {
            MessagingInteractions.ShowASubtleNotification($"Input value was adapted. {propertyName} = {actual}");
            _lastWrongDeadTimeInput = value;
            _lastWrongInputParameterName = param;
        }
        // The subscribers discard this result; the parameter picks up the applied value on the
        // next refresh.
        return actual;
    }
    #endregion
}
