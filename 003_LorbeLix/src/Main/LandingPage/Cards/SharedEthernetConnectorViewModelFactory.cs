/*
 * Builds Ethernet connector view models that each hold their own lease on one shared network
 * service. Create acquires a lease and passes its service to a new view model. That view model
 * keeps the lease and releases it when it is disposed, so each lease lasts exactly as long as the
 * view model built over it.
 */
using LorbeLix.Main.LandingPage.Cards.EthernetConfigurator;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;

using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;

namespace LorbeLix.Main.LandingPage.Cards;

public class SharedEthernetConnectorViewModelFactory(
    ISharedNetworkService sharedNetworkService,
    IMessagingInteractions messagingInteractions,
    LorbeLix.Foundation.Telemetry.ITelemetryService telemetryService,
    ILogger logger) : IEthernetConnectorViewModelFactory {
    private ISharedNetworkService _sharedNetworkService = sharedNetworkService;
    private IMessagingInteractions _messagingInteractions = messagingInteractions;
    private LorbeLix.Foundation.Telemetry.ITelemetryService _telemetryService = telemetryService;
    private ILogger _logger = logger;

    public EthernetConnectorViewModel Create() {
        // Every call acquires a new lease, so whoever receives the view model must dispose it to
        // release that lease.
        INetworkServiceLease networkServiceLease = _sharedNetworkService.Acquire();
        return new EthernetConnectorWithNetworkLeaseViewModel(networkServiceLease.Service, _messagingInteractions, _logger, _telemetryService, networkServiceLease);
    }

    private class EthernetConnectorWithNetworkLeaseViewModel : EthernetConnectorViewModel {
        private IDisposable _networkServiceLease;

        public EthernetConnectorWithNetworkLeaseViewModel(INetworkService networkService, IMessagingInteractions messagingInteractions, ILogger logger, LorbeLix.Foundation.Telemetry.ITelemetryService telemetryService, IDisposable networkServiceLease) : base(networkService, messagingInteractions, logger, telemetryService) {
            _networkServiceLease = networkServiceLease;
        }

        public override void Dispose() {
            // The base is disposed before the lease is released, so the base's teardown still runs
            // while the service is held.
            base.Dispose();
            _networkServiceLease.Dispose();
        }
    }
}
