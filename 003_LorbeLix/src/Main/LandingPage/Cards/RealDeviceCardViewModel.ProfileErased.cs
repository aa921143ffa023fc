/*
 * Defines the telemetry event that is sent when the user erases a device profile.
 */
using LorbeLix.Foundation.Telemetry;

namespace LorbeLix.Main.LandingPage.Cards;

public partial class RealDeviceCardViewModel
{
    private record ProfileErasedTelemetryEvent : TelemetryEvent
    {
        public ProfileErasedTelemetryEvent()
            : base(1)
        {
        }
    }
}
