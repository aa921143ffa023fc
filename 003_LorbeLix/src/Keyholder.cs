/*
 * Registers third-party license keys at startup and records when Syncfusion registration has run.
 */
using System;
using Syncfusion.Licensing;
using LorbeLix.Foundation;
using SciChart.Charting.Visuals;

namespace LorbeLix
{
    public static class Keyholder
    {
        public static bool IsSyncfusionReady { get; private set; }

        public static void RegisterLicenses()
        {
            SyncfusionLicenseProvider.RegisterLicense(
                "<SYNCFUSION_LICENSE_KEY>");
            // Set before the SciChart step, so the flag stays true even when SciChart registration
            // throws.
            IsSyncfusionReady = true;

            try
            {
                SciChartSurface.SetRuntimeLicenseKey(
                    "<SCICHART_RUNTIME_LICENSE_KEY>");
            }
            catch (Exception e)
            {
                // Wrapped as ExplanotaryException so the emergency window shows this message
                // instead of the raw exception text.
                throw new ExplanotaryException(
                    string.Join(Environment.NewLine,
                        "Error initializing a third-party library.",
                        "Could be caused by an antivirus or some security software installed on the system.",
                        "Please send us the crash data and, if the error persists, contact the support."),
                    e);
            }
        }
    }
}
