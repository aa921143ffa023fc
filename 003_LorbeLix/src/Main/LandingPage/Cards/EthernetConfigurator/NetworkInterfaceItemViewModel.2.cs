using ReactiveUI;
using LorbeLix.Utilities;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator
{
    /// <summary>
    /// View model for a single network interface entry.
    /// Wraps a <see cref="NetworkInterfaceInfo"/> and exposes reactive properties
    /// for type-safe WPF data binding throughout the ethernet configurator UI.
    /// </summary>
    public sealed class NetworkInterfaceItemViewModel : ReactiveObject, IDisposable
    {
        #region FIELD VARIABLES

        /// <summary>Underlying network interface information.</summary>
        NetworkInterfaceInfo _interface;

        /// <summary>
        /// These helpers back the read-only properties. Their values change only through the
        /// pipelines set up in the constructor.
        /// </summary>
        readonly ObservableAsPropertyHelper<string> _name;
        readonly ObservableAsPropertyHelper<string> _ipAddress;
        readonly ObservableAsPropertyHelper<string> _subnetMask;
        readonly ObservableAsPropertyHelper<double> _speed;
        readonly ObservableAsPropertyHelper<string> _speedText;
        readonly ObservableAsPropertyHelper<string> _macAddress;
        readonly ObservableAsPropertyHelper<int> _mtu;
        readonly ObservableAsPropertyHelper<bool> _isConnected;
        readonly ObservableAsPropertyHelper<string> _connectionName;

        #endregion


        #region PROPERTIES

        /// <summary>The underlying <see cref="NetworkInterfaceInfo"/> data object.</summary>
        public NetworkInterfaceInfo Interface
        {
            get => _interface;
            // Assigning a new instance here makes every pipeline below emit again, so all display
            // properties follow the replacement.
            set => this.RaiseAndSetIfChanged(ref _interface, value);
        }

        /// <summary>Adapter display name.</summary>
        public string Name => _name.Value;

        /// <summary>IPv4 address.</summary>
        public string IpAddress => _ipAddress.Value;

        /// <summary>Subnet mask.</summary>
        public string SubnetMask => _subnetMask.Value;

        /// <summary>Link speed in Gbit/s (clamped to ≥ 0).</summary>
        public double Speed => _speed.Value;

        /// <summary>Formatted speed string (e.g. <c>"1.5 Gbit/s"</c>).</summary>
        public string SpeedText => _speedText.Value;

        /// <summary>MAC associated with the adapter.</summary>
        public string MacAddress => _macAddress.Value;

        /// <summary>Maximum transmission unit in bytes.</summary>
        public int Mtu => _mtu.Value;

        /// <summary>True when the adapter is connected.</summary>
        public bool IsConnected => _isConnected.Value;

        /// <summary>System network connection name.</summary>
        public string ConnectionName => _connectionName.Value;

        #endregion


        /// <summary>
        /// Initializes a new instance and wires up all reactive pipelines.
        /// </summary>
        /// <param name="info">The network interface to wrap.</param>
        public NetworkInterfaceItemViewModel(NetworkInterfaceInfo info)
        {
            // This must be set before the pipelines are built, so that the first value each
            // WhenAnyValue emits comes from the wrapped info.
            Interface = info;

            // The property path includes Interface, so both replacing the wrapped object and a
            // change to Name can update the output.
            _name = this.WhenAnyValue(x => x.Interface.Name)
                        .ToProperty(this, x => x.Name)
                        .DisposeWith(_cleanup);

            _ipAddress = this.WhenAnyValue(x => x.Interface.IpAddress)
                             .ToProperty(this, x => x.IpAddress)
                             .DisposeWith(_cleanup);

            _subnetMask = this.WhenAnyValue(x => x.Interface.SubnetMask)
                              .ToProperty(this, x => x.SubnetMask)
                              .DisposeWith(_cleanup);

            // Negative values are shown as 0. For example, SpeedGbs -1 gives Speed 0.
            _speed = this.WhenAnyValue(x => x.Interface.SpeedGbs)
                         .Select(s => Math.Max(0, s))
                         .ToProperty(this, x => x.Speed)
                         .DisposeWith(_cleanup);

            // This is built from the clamped Speed, not from the raw SpeedGbs, so the text never
            // shows a negative number. For example, -1 gives "0 Gbit/s" and 2.5 gives "2.5
            // Gbit/s". The number is formatted with the current culture.
            _speedText = this.WhenAnyValue(x => x.Speed)
                             .Select(s => $"{s:G} Gbit/s")
                             .ToProperty(this, x => x.SpeedText)
                             .DisposeWith(_cleanup);

            _macAddress = this.WhenAnyValue(x => x.Interface.MacAddress)
                              .ToProperty(this, x => x.MacAddress)
                              .DisposeWith(_cleanup);

            _mtu = this.WhenAnyValue(x => x.Interface.Mtu)
                       .ToProperty(this, x => x.Mtu)
                       .DisposeWith(_cleanup);

            _isConnected = this.WhenAnyValue(x => x.Interface.IsConnected)
                               .ToProperty(this, x => x.IsConnected)
                               .DisposeWith(_cleanup);

            _connectionName = this.WhenAnyValue(x => x.Interface.ConnectionName)
                                  .ToProperty(this, x => x.ConnectionName)
                                  .DisposeWith(_cleanup);
        }


        #region IDisposable

        /// <summary>
        /// Field initializers run before the constructor body, wherever the field sits in the
        /// class. So this exists before the constructor calls DisposeWith, and disposing it ends
        /// every pipeline subscription at once.
        /// </summary>
        readonly CompositeDisposable _cleanup = new();
        /// <inheritdoc />
        public void Dispose() => _cleanup.Dispose();

        #endregion
    }
}
