/*
 * Exercises the instrument layer's device selection and licence parsing: discovery with no
 * licence, the virtual device's conditional filter, and how licence JSON texts become licence sets
 * or licence errors. Three constant licence texts for the same serial feed the tests. The first is
 * a permanent four-input licence, the second a newer temporary eight-input licence with an expiry,
 * and the third a bare eight-input licence. LocalDevice wraps the third in a JSON array to select
 * the simulated device, and MeasurementsBaseTests reuses that device.
 */
using ElriVik.TimeTagger;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;

namespace LorbeLix.Tests;

public class InstrumentsTests
{
    // Seconds are counted from 2020-01-01; 157852800 s is 2025-01-01.
    private const string _permanent = """{"serial": "SIM-0001", "model": "Time Tagger 20", "edition": "Performance", "channels": [1, 2, 3, 4], "timestamp seconds": 157852800, "timestamp": "2025-01-01T00:00:00Z"}""";
    /// <summary>
    /// Its timestamp is one second after the permanent licence's, which makes it the newer one. Its
    /// expiry of 160531200 s lies 2,678,400 s (31 days) past 157852800.
    /// </summary>
    private const string _temporary = """{"serial": "SIM-0001", "model": "Time Tagger 20", "edition": "Performance", "channels": [1, 2, 3, 4, 5, 6, 7, 8], "timestamp seconds": 157852801, "timestamp": "2025-01-01T00:00:01Z", "expires seconds": 160531200}""";
    private const string _licence = """{"serial": "SIM-0001", "model": "Time Tagger 20", "edition": "Performance", "channels": [1, 2, 3, 4, 5, 6, 7, 8]}""";

    /// <summary>The simulated device, selected with an eight-input licence set up here (discovery refuses it unlicensed).</summary>
    internal static MetaTimeTagger LocalDevice()
    {
        var metaTimeTagger = new MetaTimeTagger();
        // The licence is passed as a one-element JSON array, the same shape
        // CreateDeviceLicenseSets parses in the licence-set tests below.
        metaTimeTagger.SelectDevice(new LocalDeviceFlavor("SIM-0001", DeviceLicenseFactory.CreateDeviceLicenseSets($"[{_licence}]")));
        return metaTimeTagger;
    }

    [Fact]
    public void DiscoveryListsTheUnlicensedSimulatedDeviceAsFailed()
    {
        var metaTimeTagger = new MetaTimeTagger();

        metaTimeTagger.StartDeviceDiscovery();

        var flavor = Assert.IsType<FailedDeviceFlavor>(Assert.Single(metaTimeTagger.AvailableDeviceFlavors.Items));
        Assert.Equal("SIM-0001", flavor.SerialNumber);
        Assert.Equal("A device must have at least one license. (Parameter 'deviceLicenses')", flavor.ErrorMessage);
        // A device that failed discovery is listed, but selecting it throws.
        Assert.Throws<FriendlyException>(() => metaTimeTagger.SelectDevice(flavor));
        metaTimeTagger.Dispose();
    }

    [Fact]
    public void TheVirtualDeviceKeepsTheConditionalFilterSetThroughTheProgram()
    {
        var metaTimeTagger = new MetaTimeTagger();

        metaTimeTagger.SelectDevice(new VirtualDeviceFlavor());
        // The asserts below read these settings back from the device, so the virtual device has to
        // keep them between the update calls and the get calls.
        metaTimeTagger.Device.updateConditionalFilterTrigger(1, true);
        metaTimeTagger.Device.updateConditionalFilterFiltered(2, true);

        Assert.True(metaTimeTagger.Virtual);
        Assert.False(metaTimeTagger.Network);
        Assert.IsType<TimeTaggerVirtual>(metaTimeTagger.Device);
        Assert.Equal([1], metaTimeTagger.Device.getConditionalFilterTrigger());
        Assert.Equal([2], metaTimeTagger.Device.getConditionalFilterFiltered());
        Assert.True(metaTimeTagger.Device.isConditionalFilterTriggerChannel(1));
    }

    [Fact]
    public void ALicenceListGivesOneSetWhoseNewerTemporaryLicenceIsActive()
    {
        var set = Assert.Single(DeviceLicenseFactory.CreateDeviceLicenseSets($"[{_permanent}, {_temporary}]"));

        Assert.Equal("SIM-0001", set.SerialNumber);
        Assert.False(set.Permanent.IsTemporary);
        Assert.True(set.Active.IsTemporary);
        Assert.Equal(8, set.Active.Channels.Length);
        Assert.Equal(new DateTimeOffset(2025, 2, 1, 0, 0, 0, TimeSpan.Zero), set.Active.ExpirationTime);
    }

    [Fact]
    public void BadLicenceTextsGiveLicenceErrors()
    {
        // A temporary licence with no permanent licence for its serial is rejected, and the
        // exception keeps the whole input text.
        var onlyTemporary = Assert.Throws<DeviceLicenseException>(() => DeviceLicenseFactory.CreateDeviceLicenseSets($"[{_temporary}]"));
        Assert.Equal("Unexpected licenses. A device reported no permanent license.", onlyTemporary.Message);
        Assert.Equal($"[{_temporary}]", onlyTemporary.LicenseString);

        // Changing only the model name is enough to turn an accepted licence text into a rejected
        // one.
        var ultraWithoutFpga = _permanent.Replace("Time Tagger 20", "Time Tagger Ultra");
        Assert.Throws<DeviceLicenseException>(() => DeviceLicenseFactory.CreateDeviceLicenseSets($"[{ultraWithoutFpga}]"));

        var notJson = Assert.Throws<DeviceLicenseException>(() => DeviceLicenseFactory.CreateDeviceLicenseSets("licence"));
        Assert.StartsWith("Unexpected license format.", notJson.Message);
    }
}
