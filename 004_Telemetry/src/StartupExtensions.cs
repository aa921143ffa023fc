/*
 * Registers a single exporter and a single telemetry service as constants with the Splat resolver.
 */
using Splat;
using LorbeLix.Foundation.Telemetry;
using Telemetry.Services;

namespace Telemetry;

public static class StartupExtensions
{
    public static IMutableDependencyResolver AddTelemetry(
        this IMutableDependencyResolver resolver,
        IReadonlyDependencyResolver currentLocator
    )
    {
        resolver.RegisterConstant<ITelemetryExporterService>(new TelemetryExporterService());
        // The exporter is looked up through currentLocator at registration time, so it resolves
        // only if that locator already sees the registration above.
        resolver.RegisterConstant<ITelemetryService>(
            new Services.TelemetryService(currentLocator.GetService<ITelemetryExporterService>())
        );

        return resolver;
    }
}
