/*
 * Edits and drives the time tagger's own server for one profile. The constructor builds a grouped
 * list of physical channels, each listed once per edge, and restores the profile's stored server
 * settings and channel selection. It then writes every later change back to
 * profile.ServerConfiguration through one reactive pipeline. Two commands start and stop the
 * server on a background task, and their busy state, errors and completion update IsBusy,
 * IsEnabled and user notifications. In Listen mode, StartServer starts the selected channels and
 * records them in _channelsOnStart, so that stopping later releases the same channels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;
using ElriVik.TimeTagger;
using ChannelEdge = LorbeLix.Measurements.Base.ChannelEdge;
using EnumExtensions = LorbeLix.Foundation.EnumExtensions;

namespace LorbeLix.Device;

public class ServerConfigurationViewModel : ReactiveObject
{
    /// <summary>
    /// Only a starting value, because the constructor overwrites it with the profile's stored
    /// access mode.
    /// </summary>
    private ElriVik.TimeTagger.AccessMode _accessMode = ElriVik.TimeTagger.AccessMode.Control;
    private ObservableCollection<MeasurementChannel> _selectedChannels = new ObservableCollection<MeasurementChannel>();
    private uint _port = 41101;
    /// <summary>
    /// Starts out equal to the "configurable" text; SetCanConfigure replaces it whenever the Listen
    /// rule fails.
    /// </summary>
    private string _canConfigureText = _defaultConfigurationText;
    private const string _measurementId = "<Server>";
    private readonly IMetaTimeTagger _metaTimeTagger;
    private readonly ChannelPool _channelPool;
    /// <summary>
    /// Snapshot of the channels started by the last StartServer. It is empty for modes other than
    /// Listen and null before the first start. DisableConfigureServer stops exactly these, whatever
    /// the current selection is.
    /// </summary>
    private MeasurementChannel[] _channelsOnStart;
    private ListCollectionView _listCollectionView;
    private bool _canConfigure;
    private static readonly ILogger<Context> _logger = Context.Logger;
    private const string _defaultConfigurationText = "Switch Time Tagger Server On/Off";
    private bool _isBusy;
    private bool _isEnabled;
    private bool _isSupported;
    private string _toolTip;
    public ObservableCollection<MeasurementChannel> SelectedChannels
    {
        get
        {
            return _selectedChannels;
        }
        set
        {
            this.RaiseAndSetIfChanged<ServerConfigurationViewModel, ObservableCollection<MeasurementChannel>>(
                ref _selectedChannels, value, "SelectedChannels");
        }
    }
    public ListCollectionView ListCollectionView
    {
        get
        {
            return _listCollectionView;
        }
        set
        {
            this.RaiseAndSetIfChanged<ServerConfigurationViewModel, ListCollectionView>(ref _listCollectionView,
                value, "ListCollectionView");
        }
    }
    public IDictionary<AccessMode, string> AccessModes
    {
        get;
    }
    public ReactiveCommand<object, Unit> EnableServerCommand
    {
        get;
    }
    public ReactiveCommand<object, Unit> DisableServerCommand
    {
        get;
    }
    public AccessMode AccessMode
    {
        get
        {
            return _accessMode;
        }
        set
        {
            this.RaiseAndSetIfChanged<ServerConfigurationViewModel, AccessMode>(ref _accessMode, value, "AccessMode");
        }
    }
    public uint Port
    {
        get
        {
            return _port;
        }
        set
        {
            this.RaiseAndSetIfChanged<ServerConfigurationViewModel, uint>(ref _port, value, "Port");
        }
    }
    public bool CanConfigure
    {
        get
        {
            return _canConfigure;
        }
        set
        {
            this.RaiseAndSetIfChanged<ServerConfigurationViewModel, bool>(ref _canConfigure, value, "CanConfigure");
        }
    }
    public string CanConfigureText
    {
        get
        {
            return _canConfigureText;
        }
        set
        {
            this.RaiseAndSetIfChanged<ServerConfigurationViewModel, string>(ref _canConfigureText, value,
                "CanConfigureText");
        }
    }
    public bool IsBusy
    {
        get
        {
            return _isBusy;
        }
        set
        {
            this.RaiseAndSetIfChanged<ServerConfigurationViewModel, bool>(ref _isBusy, value, "IsBusy");
        }
    }
    public bool IsEnabled
    {
        get
        {
            return _isEnabled;
        }
        set
        {
            this.RaiseAndSetIfChanged<ServerConfigurationViewModel, bool>(ref _isEnabled, value, "IsEnabled");
        }
    }
    public bool IsSupported
    {
        get
        {
            return _isSupported;
        }
        set
        {
            this.RaiseAndSetIfChanged<ServerConfigurationViewModel, bool>(ref _isSupported, value, "IsSupported");
        }
    }
    public string ToolTip
    {
        get
        {
            return _toolTip;
        }
        set
        {
            this.RaiseAndSetIfChanged<ServerConfigurationViewModel, string>(ref _toolTip, value, "ToolTip");
        }
    }
    public ServerConfigurationViewModel(IProfile profile)
    {
        _metaTimeTagger = profile.Tagger;
        _channelPool = profile.ChannelPool;
        // For virtual or network taggers IsSupported stays false, so StartServer returns without
        // doing anything and ToolTip says why.
        if (_metaTimeTagger.Virtual)
        {
            ToolTip = "Server is not supported for Time Tagger Virtual";
        }
        else if (_metaTimeTagger.Network)
        {
            ToolTip = "Server is not supported for Time Tagger Network";
        }
        else
        {
            IsSupported = true;
        }
        // Rising-edge copies of the physical channels, sorted by absolute channel number: channels
        // -3, 1 and 2 come out as 1, 2, -3.
        IObservable<IChangeSet<MeasurementChannel>> source = _channelPool.AvailableChannels.Connect(null)
            .Filter(ch => ch.ChannelType == ChannelType.Physical)
            .Sort(SortExpressionComparer<IChannel>.Ascending((IChannel t) => Math.Abs(t.ChannelNumber)),
                SortOptions.None, null, null, 50)
            .Transform(ch => new MeasurementChannel
            {
                Channel = ch,
                ChannelEdge = ChannelEdge.Rising,
                IsEnabled = true
            });
        // The same filter and sort, this time making falling-edge copies. These are merged with
        // the rising ones and bound on the main thread, so every physical channel appears twice in
        // readOnlyObservableCollection, once per edge.
        _channelPool.AvailableChannels.Connect(null)
            .Filter(ch => ch.ChannelType == ChannelType.Physical)
            .Sort(SortExpressionComparer<IChannel>.Ascending((IChannel t) => Math.Abs(t.ChannelNumber)),
                SortOptions.None, null, null, 50)
            .Transform(ch => new MeasurementChannel
            {
                Channel = ch,
                ChannelEdge = ChannelEdge.Falling,
                IsEnabled = true
            }).Merge(source).ObserveOn(RxSchedulers.MainThreadScheduler).Bind(out var readOnlyObservableCollection, 25)
            .Subscribe();
        // Invoking an empty action at Background priority lets queued dispatcher work of higher
        // priority run first. This gives the main-thread binding above a chance to fill the
        // collection before it is wrapped and searched below.
        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
        {
        }));
        ListCollectionView = new ListCollectionView(readOnlyObservableCollection);
        // Grouping by ChannelEdge shows the rising and falling copies as separate groups.
        ListCollectionView.GroupDescriptions.Add(new PropertyGroupDescription("ChannelEdge"));

        // Only these three modes are offered; each is mapped to its enum description for display.
        AccessModes = new[] { AccessMode.Control, AccessMode.Listen, AccessMode.SynchronousControl }
            .ToDictionary(mode => mode, mode => EnumExtensions.GetDescription(mode));
        IsEnabled = profile.ServerConfiguration.IsServerOn;
        AccessMode = profile.ServerConfiguration.AccessMode;
        CanConfigure = profile.ServerConfiguration.CanConfigure;
        Port = profile.ServerConfiguration.Port;
        // Each stored ChannelRef is matched by GetChannelRef equality. A ref with no match, or one
        // whose channel is already selected, goes to Checker.ShouldNotBeHere instead of being
        // added.
        using (IEnumerator<ChannelRef> enumerator = profile.ServerConfiguration.ChannelRefs.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ChannelRef channelRef = enumerator.Current;
                MeasurementChannel measurementChannel = readOnlyObservableCollection.FirstOrDefault((MeasurementChannel x) => x.GetChannelRef() == channelRef);
                if (measurementChannel != null && !SelectedChannels.Contains(measurementChannel))
                {
                    SelectedChannels.Add(measurementChannel);
                    continue;
                }
                Checker.ShouldNotBeHere("Strange TTN configuration.");
            }
        }
        // This pipeline is set up after the restore, so the first storage it emits already carries
        // the restored values. From then on, any change to the four properties or to
        // SelectedChannels assigns a fresh ServerConfigurationStorage to the profile.
        this.WhenAnyValue(x => x.IsEnabled, x => x.AccessMode, x => x.CanConfigure, x => x.Port,
                (bool isEnabled, AccessMode accessMode, bool canConfigure, uint port) => (isEnabled, accessMode, canConfigure, port))
            .CombineLatest(SelectedChannels.ToObservableChangeSet<MeasurementChannel>()
                    .Transform(x => x.GetChannelRef())
                    .ToCollection(),
                (settings, selectedChannels) => new ServerConfigurationStorage
                {
                    IsServerOn = settings.isEnabled,
                    AccessMode = settings.accessMode,
                    CanConfigure = settings.canConfigure,
                    Port = settings.port,
                    ChannelRefs = selectedChannels
                }).Subscribe(delegate (ServerConfigurationStorage config)
         {
             profile.ServerConfiguration = config;
         });
        // Both commands ignore their parameter.
        EnableServerCommand = ReactiveCommand.CreateFromTask<object>(_ => EnableConfigureServer());
        DisableServerCommand = ReactiveCommand.CreateFromTask<object>(_ => DisableConfigureServer());
        // CanConfigure depends on both the selection count and AccessMode, so it is recomputed
        // when either one changes.
        SelectedChannels.ToObservableChangeSet((MeasurementChannel x) => x).ToCollection()
            .Select((IReadOnlyCollection<MeasurementChannel> items) => items.Count)
            .Subscribe(SetCanConfigure);
        this.WhenAnyValue<ServerConfigurationViewModel, AccessMode>(x => x.AccessMode).Subscribe(delegate
        {
            SetCanConfigure(SelectedChannels.Count);
        });
        // If enabling fails, the disable command runs to stop whatever was started, IsEnabled is
        // forced off and the user is told.
        EnableServerCommand.ThrownExceptions.ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(delegate (Exception x)
            {
                ServerConfigurationViewModel._logger.LogWarning("serverStart(): {0}", x.Message);
                DisableServerCommand.Execute().Subscribe();
                IsEnabled = false;
                MessagingInteractions.ShowASubtleNotification("Could not enable server.",
                    NotificationSeverity.Error, default(int?), true);
            });
        DisableServerCommand.ThrownExceptions.ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(delegate (Exception x)
            {
                ServerConfigurationViewModel._logger.LogWarning("serverStop(): {0}", x.Message);
                MessagingInteractions.ShowASubtleNotification("Could not disable server.",
                    NotificationSeverity.Error, default(int?), true);
            });
        // Both commands write the same IsBusy flag.
        EnableServerCommand.IsExecuting.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(delegate (bool exe)
        {
            IsBusy = exe;
        });
        DisableServerCommand.IsExecuting.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(delegate (bool exe)
        {
            IsBusy = exe;
        });
        // The switch leaves IsEnabled to the commands; once one ends, IsEnabled shows whether the
        // device's server runs.
        EnableServerCommand.Merge(DisableServerCommand).ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => IsEnabled = _metaTimeTagger.ServerAccessMode != null);
        // When the stored state says the server is on, it is started directly instead of through
        // the command. Failures are handled by the local catch, and IsEnabled is not refreshed
        // from ServerAccessMode. Invoke returns at the first await, so the constructor does not
        // wait for the server to start.
        if (IsEnabled)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(async () =>
            {
                ServerConfigurationViewModel._logger.LogTrace("Starting server...");
                try
                {
                    await Task.Run(delegate
                    {
                        StartServer();
                    });
                }
                catch (Exception ex)
                {
                    IsEnabled = false;
                    ServerConfigurationViewModel._logger.LogWarning("StartServer({0}, {1}, ....): {3}", AccessMode, Port,
                        ex.Message);
                    MessagingInteractions.ShowASubtleNotification("Could not start server.", NotificationSeverity.Error,
                        default(int?), true);
                }
            }));
        }

        // Listen mode needs at least one selected channel; every other mode can always be
        // configured. For example, Listen with 0 channels gives false and the warning text, while
        // Control with 0 channels gives true.
        void SetCanConfigure(int x)
        {
            CanConfigure = AccessMode != AccessMode.Listen || x > 0;
            CanConfigureText = CanConfigure ? _defaultConfigurationText : "The mode \"Listen\" requires channels to be specified.";
        }
    }
    /// <summary>
    /// Runs on the thread pool. IsEnabled still holds the last confirmed server state here, because
    /// after the command ends the merged subscription sets it from ServerAccessMode. If it is
    /// already true, only a log line is written.
    /// </summary>
    private async Task EnableConfigureServer()
    {
        await Task.Run(delegate
        {
            if (!IsEnabled)
            {
                StartServer();
            }
            else
            {
                ServerConfigurationViewModel._logger.LogInformation("Server already started?");
            }
        });
    }
    /// <summary>
    /// Called both from the command and from the constructor's auto-start, each time off the UI
    /// thread. An unsupported tagger returns silently.
    /// </summary>
    private void StartServer()
    {
        if (!IsSupported)
        {
            return;
        }
        int[] array;
        // Only Listen passes channel numbers to the server, one per selected entry. Rising ch1
        // plus falling ch1 therefore gives two backend numbers.
        if (AccessMode == AccessMode.Listen)
        {
            array = (from c in SelectedChannels
                     select c.BackendChannelNumber).ToArray();
            foreach (MeasurementChannel selectedChannel in SelectedChannels)
            {
                // Each selected channel is started under the same tag that DisableConfigureServer
                // later passes to StopChannel, so the two calls pair up.
                selectedChannel.Channel?.StartChannel("<Server>");
            }
            // Copied to an array so that later edits to SelectedChannels do not change which
            // channels get stopped.
            _channelsOnStart = SelectedChannels.ToArray();
        }
        else
        {
            // Other modes start no channels, so nothing needs stopping later.
            array = Array.Empty<int>();
            _channelsOnStart = Array.Empty<MeasurementChannel>();
        }
        // The server is started only after the channels are started, so in Listen mode the
        // channels are running when the server begins.
        _metaTimeTagger.StartServer(AccessMode, array, Port);
        MessagingInteractions.ShowASubtleNotification("Server started.", NotificationSeverity.Information, default(int?),
            true);
    }
    /// <summary>
    /// The server is stopped first, and only then is each channel recorded at start released. This
    /// only happens when IsEnabled says the server is on.
    /// </summary>
    private async Task DisableConfigureServer()
    {
        await Task.Run(delegate
        {
            if (IsEnabled)
            {
                _metaTimeTagger.StopServer();
                // Stays null if StartServer never ran in this instance, for example on an
                // unsupported tagger, so it is checked before the loop.
                if (_channelsOnStart != null)
                {
                    MeasurementChannel[] channelsOnStart = _channelsOnStart;
                    for (int i = 0; i < channelsOnStart.Length; i++)
                    {
                        channelsOnStart[i].Channel?.StopChannel("<Server>");
                    }
                }
                MessagingInteractions.ShowASubtleNotification("Server stopped.", NotificationSeverity.Information,
                    default(int?), true);
            }
            else
            {
                ServerConfigurationViewModel._logger.LogInformation("Server already stopped?");
            }
        });
    }
}
