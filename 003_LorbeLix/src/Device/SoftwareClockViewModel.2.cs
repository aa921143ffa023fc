/*
 * Lets the user configure a reference software clock on the time tagger device and switch it on or
 * off. The constructor restores settings from the profile, writes every later change back to it,
 * wires the on and off commands and adds the validation rules. The commands run the device calls
 * on a worker thread and write the `_isClockOn` backing field there. The merged command
 * subscription then announces `IsClockOn` on the main thread, so the profile and the stop-channels
 * subscription follow it. `Initialize` replays the saved on or off state to the device, setting
 * `_switchClockOnce` so the switch methods' early-return guard lets that one call through.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using Splat;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities.ProfileManagement;

// ReSharper disable AsyncVoidLambda


// ReSharper disable InconsistentNaming

namespace LorbeLix.Device;

public class SoftwareClockViewModel : ReactiveValidationObject 
{
    public SoftwareClockViewModel(IProfile profile)
    {
        // Mirrors the tagger's `SoftwareClockStatus` into a notifying property so the view can
        // bind to it.
        _softwareClockStatus = this.WhenAnyValue(vm => vm._metaTimeTagger.SoftwareClockStatus)
                                   .ToProperty(this, nameof(SoftwareClockStatus));

        // The `as` cast yields null for any non-physical selection, so `PhysicalChannel` is null
        // unless the clock channel is a `PhysicalChannel`.
        _physicalChannel = this.WhenAnyValue(vm => vm.ClockChannel.Channel)
                               .Select(channel => channel as PhysicalChannel)
                               .ToProperty(this, nameof(PhysicalChannel));

        // These are restored before the save subscription below exists. When it subscribes,
        // `WhenAnyValue` emits the current values once, so the profile is rewritten with what was
        // just read.
        ReferenceFrequency      = profile.SoftwareClockConfig.InputFrequency;
        AveragingPeriods        = profile.SoftwareClockConfig.AveragingPeriods;
        SynchronizationOffset   = profile.SoftwareClockConfig.SynchronizationOffset;
        IsClockOn               = profile.SoftwareClockConfig.IsClockOn;
        // Field initializers run before this body, so `_channelPool` and `ClockChannel` already
        // exist here. A saved id that is no longer available falls back to the first available
        // physical channel.
        ClockChannel.Channel    = _channelPool.AvailableChannels.GetAvailablePhysicalChannelById(profile.SoftwareClockConfig.SelectedChannelId) ??
                                  _channelPool.AvailableChannels.GetAvailablePhysicalChannelByIndex(0);

        // No fallback here: an unknown or empty id leaves the synchronization channel null, which
        // the validation rules accept.
        SynchronizationChannel.Channel = _channelPool.AvailableChannels.GetAvailablePhysicalChannelById(profile.SoftwareClockConfig.SelectedSynchronizationChannel);

        // Any change to one of these six values builds a fresh `SoftwareClockStorage` and replaces
        // the profile's config. A null channel is stored as an empty id, which the lookups above
        // then miss on the next start.
        this.WhenAnyValue(
                x => x.ReferenceFrequency,
                x => x.AveragingPeriods,
                x => x.SynchronizationOffset,
                x => x.IsClockOn,
                x => x.ClockChannel.Channel,
                x => x.SynchronizationChannel.Channel,
                (referenceFrequency, averagingPeriods, synchronizationOffset, isClockOn, clockChannel, syncChannel) => new SoftwareClockStorage
                                                                                                                      {
                                                                                                                              AveragingPeriods          = averagingPeriods,
                                                                                                                              SynchronizationOffset     = synchronizationOffset,
                                                                                                                              InputFrequency            = referenceFrequency,
                                                                                                                              IsClockOn                 = isClockOn,
                                                                                                                              SelectedChannelId         = clockChannel?.Id ?? string.Empty,
                                                                                                                              SelectedSynchronizationChannel = SynchronizationChannel.Channel?.Id ??
                                                                                                                                                               string.Empty
                                                                                                                      })
            .Subscribe(config => { profile.SoftwareClockConfig = config; });

        // Exceptions from the worker-thread body arrive on `ThrownExceptions` and are handled on
        // the main thread.
        SwitchSoftwareClockOnCommand = ReactiveCommand.CreateFromTask(SwitchSoftwareClockOn);
        SwitchSoftwareClockOnCommand.ThrownExceptions.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(
                x =>
                {
                    _logger.LogWarning("setReferenceClock({0}, {1}, {2}): {3}",
                                       ClockChannel.BackendChannelNumber,
                                       ReferenceFrequency,
                                       AveragingPeriods,
                                       x.Message);
                    // `Execute` returns a cold observable, so it is subscribed here to make the
                    // off command actually run.
                    SwitchSoftwareClockOffCommand.Execute().Subscribe();
                    IsClockOn = false;
                    // If `IsClockOn` was already false, the assignment above raises no change, and
                    // the stop-channels subscription below does not fire. These explicit calls
                    // cover that case.
                    ClockChannel.Channel?.StopChannel(_measurementId);
                    SynchronizationChannel.Channel?.StopChannel(_measurementId);
                    MessagingInteractions.ShowASubtleNotification("Could not enable reference software clock.", NotificationSeverity.Error);
                });

        ClockChannelSelectorViewModel      = new ChannelSelectorViewModel(ClockChannel, true);
        SynchronizationSelectorViewModel = new ChannelSelectorViewModel(SynchronizationChannel, true);
        ClockStatus                        = "Status: NA";

        SwitchSoftwareClockOffCommand = ReactiveCommand.CreateFromTask(SwitchSoftwareClockOff);
        SwitchSoftwareClockOffCommand.ThrownExceptions.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(
                x =>
                {
                    _logger.LogWarning("disableSoftwareClock(): {0}",
                                       x.Message);
                    MessagingInteractions.ShowASubtleNotification("Could not disable reference software clock.", NotificationSeverity.Error);
                });

        // Both commands drive one `IsBusy` flag, so it reflects whichever command's executing
        // state changed last.
        SwitchSoftwareClockOnCommand.IsExecuting.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(exe => IsBusy = exe);
        SwitchSoftwareClockOffCommand.IsExecuting.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(exe => IsBusy = exe);

        // The commands set the IsClockOn field on their worker thread; once one ends, the change is
        // announced here, so the switch, the saved profile config and the stop-channels
        // subscription follow it.
        SwitchSoftwareClockOnCommand.Merge(SwitchSoftwareClockOffCommand).ObserveOn(RxSchedulers.MainThreadScheduler)
                                    .Subscribe(_ => this.RaisePropertyChanged(nameof(IsClockOn)));

        // The synchronization channel is optional. Clearing it saves an empty id and passes the
        // channel validation rule.
        ClearSynchonizationChannelCommand = ReactiveCommand.Create(() => { SynchronizationChannel.Channel = null; });

        // `WhenAnyValue` also emits the initial value, so a profile loaded with the clock off
        // stops both channels during construction. Later, each switch to false stops them again
        // under `_measurementId`.
        this.WhenAnyValue(vm => vm.IsClockOn)
            .Where(isClockOn => !isClockOn)
            .Subscribe(
                a =>
                {
                    ClockChannel.Channel?.StopChannel(_measurementId);
                    SynchronizationChannel.Channel?.StopChannel(_measurementId);
                });

        // Checks the rate after the event divider of the edge in use. For example, 10,000,000 on
        // the rising edge with `EventDividerP` 8 gives 1,250,000, which is valid. 100,000,000 with
        // divider 1 fails. `Switch` follows the current channel's divider stream, so changing a
        // divider on the channel re-runs the check.
        this.ValidationRule(
                x => x.ReferenceFrequency,
                this.WhenAnyValue(
                        x => x.ReferenceFrequency,
                        x => x.ClockChannel.ChannelEdge,
                        x => x.ClockChannel.Channel,
                        (frequency, edge, channel) => (frequency, edge, channel))
                    .Select(x =>
                            {
                                // A null frequency becomes -1 and fails. With a non-physical
                                // channel, the raw frequency is checked without any divider.
                                if (!(x.channel is PhysicalChannel ch) || !x.frequency.HasValue)
                                {
                                    return Observable.Return(x.frequency ?? -1.0);
                                }

                                return ch.WhenAnyValue(ch => ch.EventDividerP, ch => ch.EventDividerN,
                                                       (dividerP, dividerN) =>
                                                       {
                                                           // The frequency is a double, so a zero divider gives
                                                           // infinity and fails. An edge other than rising or
                                                           // falling gives -1, which also fails.
                                                           return x.edge switch
                                                           {
                                                                   ChannelEdge.Rising  => x.frequency.Value / dividerP,
                                                                   ChannelEdge.Falling => x.frequency.Value / dividerN,
                                                                   _                   => -1
                                                           };
                                                       });
                            })
                    .Switch(),
                fq => fq is >= 1000 and <= 50_000_000,
                a => "Reference frequency, divided by the event divider must be between 1 kHz and 50 MHz.");

        // The range is inclusive, and a null value matches no pattern, so an empty field fails.
        this.ValidationRule(
                x => x.AveragingPeriods,
                p => p is >= 3 and <= 10000,
                "Averaging periods must be between 3 and 10000.");

        this.ValidationRule(
                x => x.ClockChannel.Channel,
                channel => channel is PhysicalChannel,
                "Clock channel must be a physical channel.");

        this.ValidationRule(
                x => x.SynchronizationChannel.Channel,
                channel => channel is PhysicalChannel or null,
                "Synchronization channel must be a physical channel.");

        // Only the channel numbers are compared, and a non-physical or missing channel counts as
        // 0. So channel 3 rising against channel 3 falling fails, and two non-physical selections
        // both read 0 and fail too. The edges are listed only as triggers to re-evaluate.
        this.ValidationRule(
                this.WhenAnyValue(x => x.ClockChannel.Channel, x => x.ClockChannel.ChannelEdge,
                                  x => x.SynchronizationChannel.Channel, x => x.SynchronizationChannel.ChannelEdge,
                                  (a, b, c, d) => (clock: ClockChannel.Channel is PhysicalChannel ? ClockChannel.Channel.ChannelNumber : 0,
                                                   sync: SynchronizationChannel.Channel is PhysicalChannel
                                                                 ? SynchronizationChannel.Channel.ChannelNumber
                                                                 : 0)),
                x => x.clock != x.sync,
                a => "Clock and synchronization channels must be different.");
        // The synchronization channel's divider for its edge must be 0 or 1. No channel, or an
        // unknown edge, yields 0 and passes. `Switch` keeps the check tied to the live divider of
        // the current channel.
        this.ValidationRule(
                this.WhenAnyValue(
                        x => x.SynchronizationChannel.Channel,
                        x => x.SynchronizationChannel.ChannelEdge,
                        (channel, edge) =>
                        {
                            return channel switch
                            {
                                    PhysicalChannel ch => edge switch
                                                          {
                                                                  ChannelEdge.Rising  => ch.WhenAnyValue(x => x.EventDividerP),
                                                                  ChannelEdge.Falling => ch.WhenAnyValue(x => x.EventDividerN),
                                                                  _                   => Observable.Return(0u)
                                                          },
                                    _ => Observable.Return<uint>(0)
                            };
                        })
                    .Switch(),
                divider => divider <= 1,
                divider => $"Divider for the synchronization channel must be 1 ({divider} is currently set).");
    }

    /// <summary>
    /// The async lambda is wrapped in an `Action`, so `Invoke` returns at its first await rather
    /// than when switching finishes. Failures are therefore caught inside and never reach the
    /// caller.
    /// </summary>
    public void Initialize()
    {
        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(async
                                                  () =>
                                                  {
                                                      // `IsClockOn` is true here from the profile, so
                                                      // without `_switchClockOnce` the on method's guard
                                                      // would return without touching the device.
                                                      if (IsClockOn)
                                                      {
                                                          _logger.LogTrace("Switching reference software clock on...");
                                                          _switchClockOnce = true;
                                                          try
                                                          {
                                                              await SwitchSoftwareClockOn();
                                                          }
                                                          catch (Exception exception)
                                                          {
                                                              _logger.LogWarning("setReferenceClock({0}, {1}, {2}): {3}",
                                                                                 ClockChannel.BackendChannelNumber,
                                                                                 ReferenceFrequency,
                                                                                 AveragingPeriods,
                                                                                 exception.Message);
                                                              // Clearing the flag saves "off" to the profile and
                                                              // stops both channels through the `IsClockOn`
                                                              // subscription.
                                                              IsClockOn = false;
                                                              MessagingInteractions.ShowASubtleNotification("Could not enable reference software clock.",
                                                                  NotificationSeverity.Error);
                                                          }
                                                      }
                                                      else
                                                      {
                                                          // Queries the device directly and only switches off
                                                          // a clock it reports as enabled. The flag is needed
                                                          // again because `IsClockOn` is already false.
                                                          if (_metaTimeTagger.Device.getReferenceClockState().enabled)
                                                          {
                                                              Context.Logger.LogTrace("Switching reference software clock off");
                                                              _switchClockOnce = true;
                                                              try
                                                              {
                                                                  await SwitchSoftwareClockOff();
                                                              }
                                                              catch (Exception exception)
                                                              {
                                                                  _logger.LogWarning("disableSoftwareClock(): {0}", exception.Message);
                                                                  MessagingInteractions.ShowASubtleNotification("Could not disable reference software clock.",
                                                                      NotificationSeverity.Error);
                                                              }
                                                          }
                                                      }
                                                  }));
    }

    #region Fields

    public PhysicalChannel? PhysicalChannel => _physicalChannel.Value;
    private readonly ObservableAsPropertyHelper<SoftwareClockStatus> _softwareClockStatus;
    private readonly ObservableAsPropertyHelper<PhysicalChannel?> _physicalChannel;
    /// <summary>
    /// Nullable so an empty input field can be represented. A null value fails validation, and
    /// `.Value` in the on method throws on it.
    /// </summary>
    private double? _referenceFrequency;

    public double? ReferenceFrequency
    {
        get => _referenceFrequency;
        set => this.RaiseAndSetIfChanged(ref _referenceFrequency, value);
    }

    /// <summary>
    /// A count of clock periods, combined with the frequency to give the averaging time passed to
    /// the device.
    /// </summary>
    private double? _averagingPeriods;

    public double? AveragingPeriods
    {
        get => _averagingPeriods;
        set => this.RaiseAndSetIfChanged(ref _averagingPeriods, value);
    }

    /// <summary>
    /// Passed unchanged as the last numeric argument of `setReferenceClock`.
    /// </summary>
    private long _synchronizationOffset;

    public long SynchronizationOffset
    {
        get => _synchronizationOffset;
        set => this.RaiseAndSetIfChanged(ref _synchronizationOffset, value);
    }

    public ChannelSelectorViewModel ClockChannelSelectorViewModel { get; }
    public ChannelSelectorViewModel SynchronizationSelectorViewModel { get; }

    private string? _clockStatus;

    public string? ClockStatus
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

    /// <summary>
    /// The commands write `_isClockOn` directly on their worker thread. This setter is used on the
    /// main thread, and its notification drives the profile and the stop-channels subscription.
    /// </summary>
    private bool _isClockOn;

    public bool IsClockOn
    {
        get => _isClockOn;
        set => this.RaiseAndSetIfChanged(ref _isClockOn, value);
    }

    /// <summary>
    /// One-shot flag consumed by the next switch call, letting that call run even when `IsClockOn`
    /// already equals its target state.
    /// </summary>
    private bool _switchClockOnce;

    public ReactiveCommand<Unit, Unit> SwitchSoftwareClockOnCommand { get; }
    public ReactiveCommand<Unit, Unit> SwitchSoftwareClockOffCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearSynchonizationChannelCommand { get; }

    #endregion

    #region helpers

    /// <summary>
    /// Returns without doing anything when the clock is already marked on and no forced run is
    /// pending. Otherwise it consumes the flag and configures the device.
    /// </summary>
    private async Task SwitchSoftwareClockOn()
    {
        await Task.Run(() =>
                       {
                           if (!_switchClockOnce && IsClockOn)
                           {
                               return;
                           }

                           _switchClockOnce = false;

                           // The backend numbers are read before the channels are started, and
                           // those same numbers go to the device call.
                           var clockChannel      = ClockChannel.BackendChannelNumber;
                           var synchronizationChannel = SynchronizationChannel.BackendChannelNumber;

                           // Both channels are started under `_measurementId`. The matching
                           // `StopChannel` calls use the same id.
                           ClockChannel.Channel?.StartChannel(_measurementId);
                           SynchronizationChannel.Channel?.StartChannel(_measurementId);

                           var averagingPeriods    = AveragingPeriods!.Value;
                           var referenceFrequency       = ReferenceFrequency!.Value;
                           var synchronizationOffset    = SynchronizationOffset;

                           // Dividing the periods by the frequency gives the averaging time. For
                           // example, 1000 periods at 10,000,000 gives 0.0001.
                           var averagingTime = averagingPeriods / referenceFrequency;

                           _metaTimeTagger.Device.setReferenceClock(clockChannel, referenceFrequency, averagingTime, synchronizationChannel, synchronizationOffset,
                                                                    false);

                           _logger.LogTrace("setReferenceClock({ClockChannel}, {Frequency}, {AveragingTime}, {SyncChannel}, {Offset}, false): OK",
                                            clockChannel, referenceFrequency, averagingTime, synchronizationChannel, synchronizationOffset);

                           // Flags the edge in use on each physical channel as a reference source.
                           // A missing synchronization channel is skipped.
                           SetAsReferenceClock(ClockChannel, true);
                           SetAsReferenceClock(SynchronizationChannel, true);

                           MessagingInteractions.ShowASubtleNotification("Reference software clock enabled.");

                           ClockStatus  = "Status: NA";
                           // Writes the backing field on this worker thread; the change is
                           // announced on the main thread once the command ends.
                           _isClockOn = true;
                       });
    }

    /// <summary>
    /// Mirrors the on method: it returns when the clock is already marked off and no forced run is
    /// pending.
    /// </summary>
    private async Task SwitchSoftwareClockOff()
    {
        await Task.Run(() =>
                       {
                           if (!_switchClockOnce && !IsClockOn)
                           {
                               return;
                           }

                           _switchClockOnce = false;

                           // The channels are not stopped here. That happens on the main thread
                           // when the command's end announces `IsClockOn` as false.
                           _metaTimeTagger.Device.disableReferenceClock();
                           _logger.LogTrace("disableSoftwareClock(): OK");

                           SetAsReferenceClock(ClockChannel, false);
                           SetAsReferenceClock(SynchronizationChannel, false);

                           MessagingInteractions.ShowASubtleNotification("Reference software clock disabled.");

                           // Writes the backing field on this worker thread; the change is
                           // announced on the main thread once the command ends, which also
                           // runs the stop-channels subscription.
                           _isClockOn = false;
                       });
    }

    /// <summary>
    /// Anything other than a `PhysicalChannel`, including null, is ignored. For a physical channel,
    /// the edge decides whether the P or the N reference-source flag is written.
    /// </summary>
    private void SetAsReferenceClock(MeasurementChannel channel, bool value)
    {
        if (channel.Channel is not PhysicalChannel physicalChannel)
        {
            return;
        }

        switch (channel.ChannelEdge)
        {
            case ChannelEdge.Rising:
                physicalChannel.ReferenceClockSourceP = value;
                break;
            case ChannelEdge.Falling:
                physicalChannel.ReferenceClockSourceN = value;
                break;
            default:
                Checker.ShouldNotBeHere();
                break;
        }
    }

    #endregion

    /// <summary>
    /// The key that pairs `StartChannel` and `StopChannel` calls for this view model. Starts and
    /// stops must use the same value.
    /// </summary>
    private const string _measurementId = "<SoftwareClock>";

    /// <summary>
    /// The shared tagger instance taken from `InstrumentsContext`. All device calls and the status
    /// property go through it.
    /// </summary>
    private readonly LorbeLix.Instruments.MetaTimeTagger _metaTimeTagger = LorbeLix.Instruments.InstrumentsContext.MetaTimeTagger;
    private static readonly ILogger<Context> _logger           = Context.Logger;
    /// <summary>
    /// Resolved from the Splat service locator when the instance is created. The `!` assumes a
    /// `ChannelPool` is registered before construction.
    /// </summary>
    private readonly        ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>()!;

    public MeasurementChannel ClockChannel { get; } = new() { IsEnabled = true };

    /// <summary>
    /// Configured as optional, matching the validation rule that accepts a null synchronization
    /// channel.
    /// </summary>
    public MeasurementChannel SynchronizationChannel { get; } = new() { IsEnabled = true, CanBeUnused = true, IsRequired = false};

    public SoftwareClockStatus SoftwareClockStatus => _softwareClockStatus.Value;
}
