/*
 * Opens the time tagger just long enough to read its license data, then builds a flavor from the
 * first license. A failed self-check propagates; any other error, including an empty license list,
 * yields a failed flavor holding the message.
 */
using System;
using LorbeLix.Foundation;
using tt = ElriVik.TimeTagger.TT;

namespace LorbeLix.Instruments
{
    public static class DeviceFlavorFactory
    {
        public static DeviceFlavor CreateDeviceFlavor(string serialNumber)
        {
            try
            {
                var tagger = tt.createTimeTagger(serialNumber);

                using (tagger)
                {
                    Checker.MustBe(tt.TT_CHANNEL_NUMBER_SCHEME_ONE == tagger.getChannelNumberScheme());

                    var licenses =
                        DeviceLicenseFactory.CreateDeviceLicenses(tagger.getDeviceLicense());

                    var deviceFlavor = new DeviceFlavor(serialNumber, licenses[0]);

                    // With a single license, Licenses stays null, so IsUsingSynchronizer is true
                    // only when several licenses were reported.
                    if (licenses.Length > 1)
                        deviceFlavor.Licenses = licenses;

                    return deviceFlavor;
                }
            }
            catch (SelfCheckFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                return new DeviceFlavor(serialNumber, e.Message);
            }
        }
    }
}
