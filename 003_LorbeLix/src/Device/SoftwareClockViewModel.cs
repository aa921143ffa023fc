/*
 * Backs the software reference clock settings panel: it loads the clock and sync channels,
 * frequency, averaging periods, offset and on/off state from the profile, and writes a fresh
 * config back to the profile whenever any of them changes. Validation rules gate the entered
 * values, including the frequency after the selected edge's event divider is applied. The on and
 * off commands and Initialize call into the device on a worker thread, start or stop the channels
 * and mark them as reference clock sources. IsClockOn and _switchClockOnce together decide whether
 * a switch call actually reaches the device.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using Splat;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Device;

public class SoftwareClockViewModel : ReactiveValidationObject
{
    /// <summary>
    /// The same identifier is passed to StartChannel and StopChannel, so the channels started for
    /// the clock are the ones stopped when it is switched off.
    /// </summary>
    private const string _measurementId = "<SoftwareClock>";
    private static readonly ILogger<Context> _logger = Context.Logger;

    // plots and time taggers
    private readonly MetaTimeTagger _metaTimeTagger = InstrumentsContext.MetaTimeTagger;
    private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>()!;

    // bound by UI
    private readonly ObservableAsPropertyHelper<SoftwareClockStatus> _softwareClockStatus;
    public SoftwareClockStatus SoftwareClockStatus => _softwareClockStatus.Value;

    private readonly ObservableAsPropertyHelper<string>? _headerStatusText;
    public string HeaderStatusText => _headerStatusText.Value;

    private readonly ObservableAsPropertyHelper<PhysicalChannel?> _physicalChannel;
    public PhysicalChannel? PhysicalChannel => _physicalChannel.Value;

    /// <summary>
    /// Null makes the frequency validation rule fail, because it is mapped to -1.
    /// </summary>
    private double? _referenceFrequency;
    public double? ReferenceFrequency
    {
        get => _referenceFrequency;
        set => this.RaiseAndSetIfChanged(ref _referenceFrequency, value);
    }

    /// <summary>
    /// Null fails the averaging rule, because the null value does not match the range pattern.
    /// </summary>
    private double? _averagingPeriods;
    public double? AveragingPeriods
    {
        get => _averagingPeriods;
        set => this.RaiseAndSetIfChanged(ref _averagingPeriods, value);
    }

    private long _synchronizationOffset;
    public long SynchronizationOffset
    {
        get => _synchronizationOffset;
        set => this.RaiseAndSetIfChanged(ref _synchronizationOffset, value);
    }

    /// <summary>
    /// The clock channel must end up holding a physical channel, while the synchronization channel
    /// below may stay empty.
    /// </summary>
    public MeasurementChannel ClockChannel { get; } = new()
    {
        IsEnabled = true
    };

    public MeasurementChannel SynchronizationChannel { get; } = new()
    {
        IsEnabled = true,
        CanBeUnused = true,
        IsRequired = false
    };

    public ChannelSelectorViewModel ClockChannelSelectorViewModel { get; }
    public ChannelSelectorViewModel SynchronizationSelectorViewModel { get; }

    private string _clockStatus;

    public string ClockStatus
    {
        get => _clockStatus;
        set => this.RaiseAndSetIfChanged(ref _clockStatus, value);
    }

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    private bool _isClockOn;

    public bool IsClockOn
    {
        get => _isClockOn;
        set => this.RaiseAndSetIfChanged(ref _isClockOn, value);
    }

    /// <summary>
    /// Set only by Initialize, it lets the next switch call pass its IsClockOn guard once, and that
    /// call then clears it.
    /// </summary>
    private bool _switchClockOnce;

    public SoftwareClockViewModel(IProfile profile) : base()
    {
        // All three derived properties are marshalled to the main thread, because the values they
        // observe can change during the worker-thread switch calls.
        _softwareClockStatus = this.WhenAnyValue(vm => vm._metaTimeTagger.SoftwareClockStatus)
            .ToProperty(this, nameof(SoftwareClockStatus), scheduler: RxSchedulers.MainThreadScheduler);

        _physicalChannel = this.WhenAnyValue(vm => vm.ClockChannel.Channel)
            .Select(channel => channel as PhysicalChannel)
            .ToProperty(this, nameof(PhysicalChannel), scheduler: RxSchedulers.MainThreadScheduler);

        _headerStatusText = this
            .WhenAnyValue(vm => vm.IsClockOn, vm => vm.SoftwareClockStatus, CreateHeaderStatusText)
            .ToProperty(this, nameof(HeaderStatusText), scheduler: RxSchedulers.MainThreadScheduler);

        // loading profile
        ReferenceFrequency = profile.SoftwareClockConfig.InputFrequency;
        AveragingPeriods = profile.SoftwareClockConfig.AveragingPeriods;
        SynchronizationOffset = profile.SoftwareClockConfig.SynchronizationOffset;
        IsClockOn = profile.SoftwareClockConfig.IsClockOn;

        // If the saved clock channel id is not available, the first available physical channel is
        // used, so a clock channel is normally selected.
        ClockChannel.Channel = _channelPool.AvailableChannels.GetAvailablePhysicalChannelById(profile.SoftwareClockConfig.SelectedChannelId) 
                               ?? _channelPool.AvailableChannels.GetAvailablePhysicalChannelByIndex(0);

        // There is no fallback here, so a missing or unknown id leaves the synchronization channel
        // null, which its validation rule allows.
        SynchronizationChannel.Channel = _channelPool.AvailableChannels.GetAvailablePhysicalChannelById(profile.SoftwareClockConfig.SelectedSynchronizationChannel); 

        // WhenAnyValue emits once on subscription and then on every change, so the profile is
        // rewritten right after loading, including any fallback clock channel id. A null channel
        // is stored as an empty id.
        this.WhenAnyValue(
                x => x.ReferenceFrequency,
                x => x.AveragingPeriods,
                x => x.SynchronizationOffset,
                x => x.IsClockOn,
                x => x.ClockChannel.Channel,
                x => x.SynchronizationChannel.Channel,
                (referenceFrequency, averagingPeriods, synchronizationOffset, isClockOn, clockChannel, syncChannel) =>
                {
                    var config = new SoftwareClockStorage
                    {
                        AveragingPeriods = averagingPeriods,
                        SynchronizationOffset = synchronizationOffset,
                        InputFrequency = referenceFrequency,
                        IsClockOn = isClockOn,
                        SelectedChannelId = clockChannel?.Id ?? string.Empty,
                        SelectedSynchronizationChannel = SynchronizationChannel.Channel?.Id ??  string.Empty
                    };
                    return config;
                }
            )
            .Subscribe(config => profile.SoftwareClockConfig = config);

        // Exceptions thrown inside the Task.Run body of SwitchSoftwareClockOn surface here,
        // including the one from a null AveragingPeriods or ReferenceFrequency.
        SwitchSoftwareClockOnCommand = ReactiveCommand.CreateFromTask(SwitchSoftwareClockOn);
        SwitchSoftwareClockOnCommand.ThrownExceptions
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(x =>
            {
                _logger.LogWarning("setReferenceClock({0}, {1}, {2}): {3}", 
                    ClockChannel.BackendChannelNumber, ReferenceFrequency, AveragingPeriods, x.Message);
                // Runs the off path first so the device and the channel flags are reset, then
                // clears IsClockOn. IsClockOn still holds the state from before the switch was
                // pressed, so the channels that the on path started are stopped here.
                SwitchSoftwareClockOffCommand.Execute().Subscribe();
                IsClockOn = false;
                ClockChannel.Channel?.StopChannel(_measurementId);
                SynchronizationChannel.Channel?.StopChannel(_measurementId);
                MessagingInteractions.ShowASubtleNotification("Could not enable reference software clock.", NotificationSeverity.Error);
            });

        SwitchSoftwareClockOffCommand = ReactiveCommand.CreateFromTask(SwitchSoftwareClockOff);
        SwitchSoftwareClockOffCommand.ThrownExceptions
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(x =>
            {
                _logger.LogWarning("disableSoftwareClock(): {0}", x.Message);
                MessagingInteractions.ShowASubtleNotification("Could not disable reference software clock.", NotificationSeverity.Error);
            });
        
        // Both commands write the same flag, so its value is the most recent IsExecuting emission
        // from either command.
        SwitchSoftwareClockOnCommand.IsExecuting.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(exe => IsBusy = exe);
        SwitchSoftwareClockOffCommand.IsExecuting.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(exe => IsBusy = exe);

        // The switch leaves IsClockOn to the commands, which set its field on their worker thread; once
        // one ends, the change is announced here, so the switch and the profile show the device's state.
        SwitchSoftwareClockOnCommand.Merge(SwitchSoftwareClockOffCommand).ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(IsClockOn)));

        // selector views
        ClockChannelSelectorViewModel = new(ClockChannel, true);
        SynchronizationSelectorViewModel = new(SynchronizationChannel, true);

        ClockStatus = "Status: NA";

        // Clearing the channel re-runs the save pipeline, so the profile then stores an empty
        // synchronization channel id.
        ClearSynchonizationChannelCommand = ReactiveCommand.Create(() =>
        {
            SynchronizationChannel.Channel = null;
        });
        
        ShowDocumentationCommand = ReactiveCommand.Create(DocumentationHelperService.OpenOfflineReferenceClockDocumentation);

        // Stop clock acquisition whenever the Clock is swtiched off. Otherwise the options are greyed out.
        this.WhenAnyValue(vm => vm.IsClockOn).Where(isClockOn => !isClockOn).Subscribe(_ =>
        {
            // Because WhenAnyValue emits the current value on subscription, a clock loaded as off
            // stops both channels during construction.
            ClockChannel.Channel?.StopChannel(_measurementId);
            SynchronizationChannel.Channel?.StopChannel(_measurementId);
        });

        // Validates the effective frequency, meaning the entered frequency divided by the divider
        // of the clock channel's selected edge. Switch drops the previous channel's divider stream
        // whenever the frequency, edge or channel changes.
        this.ValidationRule(
            x => x.ReferenceFrequency,
            this.WhenAnyValue(x => x.ReferenceFrequency, x => x.ClockChannel.ChannelEdge, x => x.ClockChannel.Channel,
                    (frequency, edge, channel) => (vertex:frequency, edge, channel))
                .Select(x =>
                {
                    // Without a physical channel the raw frequency is checked undivided, and a
                    // null frequency becomes -1, which always fails.
                    if (x.channel is not PhysicalChannel ch || x.vertex == null)
                        return Observable.Return(x.vertex ?? -1);

                    return ch.WhenAnyValue
                    (
                        c => c.EventDividerP,
                        c => c.EventDividerN,
                        (dividerP, dividerN) =>
                        {
                            // For example, 100 MHz on edge P with EventDividerP 4 gives 25 MHz,
                            // which passes, while divider 1 gives 100 MHz, which fails. An edge
                            // other than P or N gives -1.
                            var hz = x.edge switch
                            {
                                ChannelEdge.Rising => x.vertex.Value / (double) dividerP,
                                ChannelEdge.Falling => x.vertex.Value / (double) dividerN,
                                _ => -1
                            };
                            return hz;
                        }
                    );
                })
                .Switch(),
            fx => fx >= 1e3 && fx <= 50e6, // kHz to MHz
            _ => "Reference frequency, divided by the event divider must be between 1 kHz and 50 MHz."
        );

        // Both bounds are inclusive, so 3 and 10000 pass.
        this.ValidationRule(
            x => x.AveragingPeriods,
            avgP => avgP is >= 3 and <= 10000,
            "Averaging periods must be between 3 and 10000."
        );

        this.ValidationRule(
            x => x.ClockChannel.Channel,
            channel => channel is PhysicalChannel,
            "Clock channel must be a physical channel."
        );

        this.ValidationRule(
            x => x.SynchronizationChannel.Channel,
            channel => channel == null || channel is PhysicalChannel,
            "Synchronization channel must be a physical channel."
        );

        // Compares channel numbers only. The edges are observed so the rule re-runs, but they do
        // not affect the result, so the same channel on opposite edges is rejected. A non-physical
        // or null channel counts as 0.
        this.ValidationRule(
            this.WhenAnyValue(
                x => x.ClockChannel.Channel!,
                x => x.ClockChannel.ChannelEdge,
                x => x.SynchronizationChannel.Channel!,
                x => x.SynchronizationChannel.ChannelEdge,
                (channel1, edge1, channel2, edge2) => (
                    channel1 is PhysicalChannel ch1 ? ch1.ChannelNumber : 0,
                    channel2 is PhysicalChannel ch2 ? ch2.ChannelNumber : 0
                )),
            x => x.Item1 != x.Item2,
            x => $"Clock and synchronization channels must be different."
        );
        
        // Tracks the divider of the synchronization channel's selected edge. With no physical
        // channel the value is 0, which passes, so only a divider above 1 fails.
        this.ValidationRule(
            this.WhenAnyValue(
                x => x.SynchronizationChannel.Channel!,
                x => x.SynchronizationChannel.ChannelEdge,
                (channel, edge) => channel is PhysicalChannel ch
                    ? edge switch
                    {
                        ChannelEdge.Rising => ch.WhenAnyValue(x => x.EventDividerP),
                        ChannelEdge.Falling => ch.WhenAnyValue(x => x.EventDividerN),
                        _ => Observable.Return((uint) 0)
                    }
                    : Observable.Return((uint) 0))
                .Switch(),
            divider => divider <= 1,
            divider => $"Divider for the synchronization channel must be 1 ({divider} is currently set)."
        );
    }
    
    /// <summary>
    /// The async lambda is posted at Background priority and runs as async void. Failures therefore
    /// never reach the command's ThrownExceptions and are caught here instead.
    /// </summary>
    public void Initialize()
    {
        Application.Current!.Dispatcher.Invoke(DispatcherPriority.Background, new Action(async () =>
        {
            // The profile says on, so _switchClockOnce lets SwitchSoftwareClockOn pass its guard
            // even though IsClockOn is already true.
            if (IsClockOn)
            {
                _logger.LogTrace("Switching reference software clock on...");
                _switchClockOnce = true;
                
                try
                {
                    await SwitchSoftwareClockOn();
                }
                catch (Exception x)
                {
                    _logger.LogWarning("setReferenceClock({0}, {1}, {2}): {3}", ClockChannel.BackendChannelNumber, 
                        ReferenceFrequency, AveragingPeriods, x.Message);
                    IsClockOn = false;
                    MessagingInteractions.ShowASubtleNotification("Could not enable reference software clock.", NotificationSeverity.Error);
                }
            }
            else if (_metaTimeTagger.Device.getReferenceClockState().enabled )
            {
                // This branch runs only when the profile says off but the device reports its
                // reference clock as enabled.
                Context.Logger.LogTrace("Switching reference software clock off");
                _switchClockOnce = true;
                
                try
                {
                    await SwitchSoftwareClockOff();
                }
                catch (Exception x)
                {
                    _logger.LogWarning("disableSoftwareClock(): {0}", x.Message);
                    MessagingInteractions.ShowASubtleNotification("Could not disable reference software clock.", NotificationSeverity.Error);
                }
            }
        }));
    }

    public ReactiveCommand<Unit, Unit> SwitchSoftwareClockOnCommand { get; }
    public ReactiveCommand<Unit, Unit> SwitchSoftwareClockOffCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearSynchonizationChannelCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowDocumentationCommand { get; }

    /// <summary>
    /// For example, on with a supported status gives "ON (" followed by the lowercased status
    /// description and ")", while None gives just "ON" or "OFF".
    /// </summary>
    private static string CreateHeaderStatusText(bool isClockOn, SoftwareClockStatus status)
    {
        var headerStatus = isClockOn ? "ON" : "OFF";

        if (status != SoftwareClockStatus.None)
        {
            headerStatus += $" ({status.GetDescription().ToLower()})";
        }

        return headerStatus;
    }
    
    private async Task SwitchSoftwareClockOn()
    {
        await Task.Run(() =>
        {
            // A call while IsClockOn is already true, without a pending _switchClockOnce, does
            // nothing.
            if (_switchClockOnce || !IsClockOn) // in the case TIE was started OR text field was validated
            {
                _switchClockOnce = false;
                
                // The backend numbers are read before the channels are started, and both are
                // started before setReferenceClock is called.
                var clockChannel = ClockChannel.BackendChannelNumber;
                ClockChannel.Channel?.StartChannel(_measurementId);
               
                var syncChannel =  SynchronizationChannel.BackendChannelNumber;
                SynchronizationChannel.Channel?.StartChannel(_measurementId);
            
                // calculated variables
                var averagingPeriods = AveragingPeriods!.Value;
                var inputFrequency = ReferenceFrequency!.Value;
                var offset = SynchronizationOffset;
                // This is the averaging time in seconds. For example, 100 periods at 10 MHz gives
                // 100 / 1e7 = 1e-5 s.
                var averagingTime = averagingPeriods / inputFrequency;
                
                _metaTimeTagger.Device.setReferenceClock(clockChannel, inputFrequency, averagingTime, syncChannel, offset, false);
            
                _logger.LogTrace(
                    "setReferenceClock({ClockChannel}, {Frequency}, {AveragingTime}, {SyncChannel}, {Offset}, false): OK",
                    clockChannel, inputFrequency, averagingTime, syncChannel, offset
                );

                // The reference source flags are set only after setReferenceClock returns without
                // throwing.
                SetAsReferenceClock(ClockChannel, true);
                SetAsReferenceClock(SynchronizationChannel, true);

                MessagingInteractions.ShowASubtleNotification("Reference software clock enabled.");

                ClockStatus = "Status: NA";
                // This writes the backing field, so no change notification is raised for IsClockOn
                // at this point.
                _isClockOn = true;
            }
        });
    }

    private async Task SwitchSoftwareClockOff()
    {
        await Task.Run(() =>
        {
            // A call while IsClockOn is false, without a pending _switchClockOnce, skips the
            // device call.
            if (_switchClockOnce || IsClockOn) // the clock is ON, so we need to switch it off (i.e., the ToggleButton was pressed)
            {
                _switchClockOnce = false;
                _metaTimeTagger.Device.disableReferenceClock();
                
                _logger.LogTrace("disableSoftwareClock(): OK");

                SetAsReferenceClock(ClockChannel, false);
                SetAsReferenceClock(SynchronizationChannel, false);

                MessagingInteractions.ShowASubtleNotification("Reference software clock disabled.");

                // This writes the backing field without raising a change notification.
                _isClockOn = false;
            }
        });
    }

    /// <summary>
    /// Non-physical or null channels are ignored, so an empty synchronization channel is a no-op.
    /// The P or N flag is chosen by the channel's selected edge.
    /// </summary>
    private void SetAsReferenceClock(MeasurementChannel channel, bool value)
    {
        if (channel.Channel is not PhysicalChannel pc)
            return;
        switch (channel.ChannelEdge)
        {
            case ChannelEdge.Rising:
                pc.ReferenceClockSourceP = value; break;
            case ChannelEdge.Falling:
                pc.ReferenceClockSourceN = value; break;
            default:
                Checker.ShouldNotBeHere();
                break;
        }
    }
}
