/*
 * Checks a typed server address and port and, when both are valid, appends them to the
 * application's server list as one "address:port" entry. Three ReactiveUI.Validation rules apply:
 * the address must pass NetworkService.IsIpAddressValid, the port must lie within IPEndPoint's
 * range, and the combined entry must not already be in settings.Servers. AddServer can run only
 * while all three rules pass, and after adding it resets both inputs to their defaults.
 */
using System;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Utilities;

namespace LorbeLix.Main.LandingPage.NetworkBrowser;

/// <summary>
/// View-model for manually entering a server address and port.
/// </summary>
public class ManualServerEditorViewModel : ReactiveValidationObject
{
#region Defaults
    /// <summary>
    /// Both inputs start at these values and go back to them after each successful add.
    /// </summary>
    const string _defaultAddress = "127.0.0.1";
    const int _defaultPort = 41101;

#endregion

    #region Address
    /// <summary>
    /// Server address input.
    /// </summary>
    public string Address
    {
        get => _address;
        set => this.RaiseAndSetIfChanged(ref _address, value);
    }
    string _address = _defaultAddress;
#endregion

    #region Port
    /// <summary>
    /// Server port input.
    /// </summary>
    public int Port
    {
        get => _port;
        set => this.RaiseAndSetIfChanged(ref _port, value);
    }
    int _port = _defaultPort;
    #endregion

    /// <summary>
    /// Creates a new instance of the <see cref="ManualServerEditorViewModel"/> class.
    /// </summary>
    public ManualServerEditorViewModel(ApplicationSettings settings)
    {
        this.ValidationRule(
            x => x.Address,
            NetworkService.IsIpAddressValid,
            $"Invalid server address"
         );
        // IPEndPoint.MinPort is 0 and MaxPort is 65535, so 0 and 65535 pass while 70000 fails.
        this.ValidationRule(
            x => x.Port,
            port => port >= IPEndPoint.MinPort && port <= IPEndPoint.MaxPort,
            $"Invalid port number. Must be between {IPEndPoint.MinPort} and {IPEndPoint.MaxPort}"
         );
        this.ValidationRule(
            settings.Servers.ToObservableChangeSet()
                        .StartWithEmpty()
                        .Transform(s => s.Address)
                        .ToCollection()
                        .ObserveOn(RxSchedulers.MainThreadScheduler)
                        .CombineLatest(
                            this.WhenAnyValue(
                                x => x.Address,
                                x => x.Port,
                                (address, port) => $"{address.Trim()}:{port}"
                            ),
                            (servers, server) => (servers, server)
                        ),
            x => !x.servers.Contains(x.server, StringComparer.OrdinalIgnoreCase),
            _ => "Server already exists in the list"
        );

        // Create a command to add the server
        AddServer = ReactiveCommand.Create(() =>
        {
            // Builds the entry in the same trimmed "address:port" form the duplicate rule uses, so
            // a newly added entry counts as existing right away.
            settings.Servers.Add(new($"{Address.Trim()}:{Port}"));

            // Reset input fields back to defaults
            Address = _defaultAddress;
            // Resetting the inputs re-runs the rules; if the default entry is already in the list,
            // the duplicate rule keeps the command disabled until the inputs change.
            Port = _defaultPort;
        }, this.IsValid());
    }

    /// <summary>
    /// Adds a server to the settings
    /// </summary>
    public ReactiveCommand<Unit, Unit> AddServer { get; }

}
