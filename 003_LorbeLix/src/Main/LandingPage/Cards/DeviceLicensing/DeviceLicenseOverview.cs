/*
 * Builds the rows shown for a device's licenses. The constructor first works out the license set
 * that the pending update would produce. CreateLicenseValues then picks the rows for the model and
 * decides whether each one is an upgrade. CreateValueInfo fills each row by running one value
 * getter over four licenses: current permanent, current temporary, after-update permanent and
 * after-update temporary. The rows and flags are computed once in the constructor and never
 * change, while expiration times are converted to local time on every read.
 */
using LorbeLix.Foundation;
using LorbeLix.Instruments;

using System.Collections.Generic;
using System.Linq;
using System;

namespace LorbeLix.Main.LandingPage.Cards.DeviceLicensing;

/// <summary>
/// Describes a device license set and an optionally pending license update for UI display.
/// </summary>
public sealed class DeviceLicenseOverview
{
    private const String _editionDescription = "The edition determines the RMS timing jitter.";
    private const String _jitterDescription = "The RMS timing jitter.";
    private const String _highResolutionDescription = "High Resolution mode improves RMS timing jitter, by reducing the number of usable input channels.";
    private const String _channelsDescription = "The number of input channels.";
    private const String _dataRateDescription = "The maximum data rate of time tags transferred to the PC.";
    private const String _feedForwardDescription = "Enables the low-latency digital output feed-forward.";

    public DeviceLicenseOverview(DeviceLicenseSet currentLicenses, Instruments.DeviceLicenseUpdate? licenseUpdate, Boolean showTt20Jitter = false)
    {
        CurrentLicenses = currentLicenses;
        LicenseUpdate = licenseUpdate;
        // This must be set before CreateLicenseValues runs, because that method and
        // CreateValueInfo both read LicensesAfterUpdate. With no update it stays null, so every
        // after-update value is null and every upgrade flag is false.
        LicensesAfterUpdate = licenseUpdate == null ? null : currentLicenses.AfterUpdate(licenseUpdate);
        LicenseValues = CreateLicenseValues(showTt20Jitter);

        // This is true only when some row kept a temporary value. DeviceLicenseValueInfo drops
        // temporary values that equal the permanent one, so a temporary license that changes
        // nothing shown leaves this false.
        HasCurrentTemporaryValues = LicenseValues.Any(value => value.TemporaryValue != null);
        HasTemporaryValuesAfterUpdate = LicenseValues.Any(value => value.TemporaryValueAfterUpdate != null);
    }

    public DeviceLicenseSet CurrentLicenses { get; }

    public Instruments.DeviceLicenseUpdate? LicenseUpdate { get; }

    public DeviceLicenseSet? LicensesAfterUpdate { get; }

    public String? SerialNumber => CurrentLicenses.SerialNumber;

    public Model Model => CurrentLicenses.Permanent.Model;

    public Boolean HasUpdate => LicenseUpdate != null;

    public IReadOnlyList<DeviceLicenseValueInfo> LicenseValues { get; }

    public Boolean HasCurrentTemporaryValues { get; }

    public Boolean HasTemporaryValuesAfterUpdate { get; }

    /// <summary>
    /// This is null when there is no temporary license or when that license has no expiration time.
    /// </summary>
    public DateTimeOffset? CurrentExpirationTime => CurrentLicenses.Temporary?.ExpirationTime?.ToLocalTime();

    public DateTimeOffset? ExpirationTimeAfterUpdate => LicensesAfterUpdate?.Temporary?.ExpirationTime?.ToLocalTime();

    /// <summary>
    /// Rows come in a fixed order: edition, TT20 jitter, high resolution, channels, and then data
    /// rate and feed-forward for Time Tagger X licenses. Channels is the only row added for every
    /// model.
    /// </summary>
    private IReadOnlyList<DeviceLicenseValueInfo> CreateLicenseValues(Boolean showTt20Jitter)
    {
        var currentPermanentLicense = CurrentLicenses.Permanent;
        var permanentLicenseAfterUpdate = LicensesAfterUpdate?.Permanent;
        var licenseValues = new List<DeviceLicenseValueInfo>();

        // This reads as Ultra, or TT20 and ShowTt20Edition, so ShowTt20Edition is only called for
        // a Time Tagger 20. A TT20 gets the row only when some current or after-update license is
        // not Standard.
        if (Model is Model.TTUltra || Model == Model.TT20 && ShowTt20Edition(CurrentLicenses, LicensesAfterUpdate))
        {
            // With no update the after-update rank is -1, which never exceeds a current rank. For
            // example, Edu (0) to Value (2) is an upgrade, but Value to Performance (both 2) is
            // not; that change shows in the High Resolution row instead.
            var upgrade = GetEditionRank(permanentLicenseAfterUpdate?.Edition) > GetEditionRank(currentPermanentLicense.Edition);
            licenseValues.Add(CreateValueInfo("Edition", _editionDescription, GetDisplayEditionValue, upgrade));
        }

        if (showTt20Jitter && Model == Model.TT20)
        {
            // Lower jitter counts as the upgrade. A comparison of nullable Int32 values is false
            // when either side is null, so a missing update or an unknown jitter is never an
            // upgrade.
            var upgrade = (permanentLicenseAfterUpdate == null ? null : GetTt20Jitter(permanentLicenseAfterUpdate)) < GetTt20Jitter(currentPermanentLicense);
            licenseValues.Add(CreateValueInfo("Jitter", _jitterDescription, GetTt20JitterValue, upgrade));
        }

        // Time Tagger X always gets this row. An Ultra gets it only when some license is Value
        // or Performance, two of the editions that GetDisplayEditionValue shows alike as Value.
        if (Model == Model.TTX || Model == Model.TTUltra && ShowHighResolutionOption(CurrentLicenses, LicensesAfterUpdate))
        {
            var upgrade = permanentLicenseAfterUpdate?.Edition is Edition.Performance && currentPermanentLicense.Edition is not Edition.Performance;
            licenseValues.Add(CreateValueInfo("High Resolution", _highResolutionDescription, GetHighResolutionValue, upgrade));
        }

        // Only the channel counts are compared. For example, going from 8 to 16 channels is an
        // upgrade, but a different channel set with the same count is not.
        var channelsUpgrade = permanentLicenseAfterUpdate != null && permanentLicenseAfterUpdate.Channels.Length > currentPermanentLicense.Channels.Length;
        licenseValues.Add(CreateValueInfo("Channels", _channelsDescription, license => license.Channels.Length.ToString(), channelsUpgrade));

        // Only a current Time Tagger X permanent license gets these rows. Their getters return
        // null for any license that is not a TimeTaggerXLicense.
        if (currentPermanentLicense is TimeTaggerXLicense currentTimeTaggerX)
        {
            var permanentTimeTaggerXLicenseAfterUpdate = permanentLicenseAfterUpdate as TimeTaggerXLicense;
            // An after-update license that is not a Time Tagger X license ranks -1, so it never
            // counts as an upgrade.
            var dataRateUpgrade = GetDataRateRank(permanentLicenseAfterUpdate is TimeTaggerXLicense timeTaggerX ? timeTaggerX.DataRate : null)
                > GetDataRateRank(currentTimeTaggerX.DataRate);
            licenseValues.Add(CreateValueInfo("Data rate", _dataRateDescription, license => (license as TimeTaggerXLicense)?.DataRate.GetDescription(), dataRateUpgrade));

            var feedForwardUpgrade = permanentTimeTaggerXLicenseAfterUpdate?.FeedForward == true && !currentTimeTaggerX.FeedForward;
            // The cast makes the argument a nullable Boolean. That picks the ToYesNoString
            // overload that returns null for a license that is not a Time Tagger X license.
            licenseValues.Add(CreateValueInfo("Feed-forward", _feedForwardDescription, license => ToYesNoString((license as TimeTaggerXLicense)?.FeedForward), feedForwardUpgrade));
        }

        return licenseValues;
    }

    /// <summary>
    /// The same getter runs on all four licenses, and a license that does not exist gives a null
    /// value without calling the getter. The caller passes isUpgrade because each row compares a
    /// different property.
    /// </summary>
    private DeviceLicenseValueInfo CreateValueInfo(String name, String description, Func<DeviceLicense, String?> getValue, Boolean isUpgrade)
    {
        var currentTemporaryLicense = CurrentLicenses.Temporary;
        var permanentLicenseAfterUpdate = LicensesAfterUpdate?.Permanent;
        var temporaryLicenseAfterUpdate = LicensesAfterUpdate?.Temporary;

        return new DeviceLicenseValueInfo(name,
                                          description,
                                          getValue(CurrentLicenses.Permanent).NotNull(),
                                          currentTemporaryLicense == null ? null : getValue(currentTemporaryLicense),
                                          permanentLicenseAfterUpdate == null ? null : getValue(permanentLicenseAfterUpdate),
                                          temporaryLicenseAfterUpdate == null ? null : getValue(temporaryLicenseAfterUpdate),
                                          isUpgrade);
    }

    /// <summary>
    /// Returns true if any license in either set's All has an edition other than Value. With no
    /// update, only the current set is checked.
    /// </summary>
    private static Boolean ShowTt20Edition(DeviceLicenseSet currentLicenses, DeviceLicenseSet? licensesAfterUpdate)
    {
        if (currentLicenses.Permanent.Model != Model.TT20)
        {
            Checker.ShouldNotBeHere("Only defined for a Time Tagger 20, not {Model}", [currentLicenses.Permanent.Model]);
        }

        var licenses = new List<DeviceLicense>();
        licenses.AddRange(currentLicenses.All);
        licenses.AddRange(licensesAfterUpdate?.All ?? []);

        return licenses.Any(license => license.Edition != Edition.Value);
    }

    private static String GetTt20JitterValue(DeviceLicense license)
    {
        var jitter = GetTt20Jitter(license);
        // A null jitter is shown as a dash instead of a number.
        return jitter is { } value ? $"{value} ps" : "-";
    }

    private static Int32? GetTt20Jitter(DeviceLicense license)
    {
        if (license.Model != Model.TT20)
        {
            Checker.ShouldNotBeHere("Only defined for a Time Tagger 20, not {Model}", [license.Model]);
            return null;
        }

        // Any exception from the hardware specification lookup becomes a null jitter. Such an
        // edition then shows as a dash and never counts as an upgrade.
        try
        {
            return HardwareSpecification.GetTT20Jitter(license.Edition);
        }
        catch
        {
            Checker.ShouldNotBeHere("No jitter is specified for a Time Tagger 20 {Edition} license.", [license.Edition]);
            return null;
        }
    }

    /// <summary>
    /// For an Ultra, Value, Performance and High-Res all show as Value, because the difference appears
    /// in the High Resolution row. Other models throw, which is why CreateLicenseValues adds the
    /// Edition row only for Time Tagger 20 and Ultra.
    /// </summary>
    private static String GetDisplayEditionValue(DeviceLicense license) =>
        license.Model switch
        {
            Model.TT20 => license.Edition.GetDescription(),
            Model.TTUltra => license.Edition switch
            {
                Edition.Value or Edition.Performance or Edition.HighRes => Edition.Value.GetDescription(),
                Edition.Edu => license.Edition.GetDescription(),
                _ => throw new NotSupportedException($"Edition {license.Edition} has no display value."),
            },
            _ => throw new NotSupportedException($"Model {license.Model} has no edition to display."),
        };

    private static Boolean ShowHighResolutionOption(DeviceLicenseSet currentLicenses, DeviceLicenseSet? licensesAfterUpdate)
    {
        if (currentLicenses.Permanent.Model != Model.TTUltra)
        {
            Checker.ShouldNotBeHere("Only defined for a Time Tagger Ultra, not {Model}", [currentLicenses.Permanent.Model]);
        }

        var licenses = new List<DeviceLicense>();
        licenses.AddRange(currentLicenses.All);
        licenses.AddRange(licensesAfterUpdate?.All ?? []);

        return licenses.Any(license => license.Edition is Edition.Value or Edition.Performance);
    }

    private static String GetHighResolutionValue(DeviceLicense license)
    {
        if (license.Model is not Model.TTUltra and not Model.TTX)
        {
            Checker.ShouldNotBeHere("Only defined for a Time Tagger Ultra or X, not {Model}", [license.Model]);
        }

        // Performance and High-Res count as high resolution, and an edition outside the listed
        // ones throws.
        return license.Edition switch
        {
            Edition.Performance or Edition.HighRes => "Yes",
            Edition.Value or Edition.Edu => "No",
            _ => throw new NotSupportedException($"Edition {license.Edition} has no high resolution value."),
        };
    }

    /// <summary>
    /// Performance and High-Res rank with Value, so moving among them is not an edition upgrade. Null ranks -1, so a missing after-update
    /// license never beats the current one.
    /// </summary>
    private static Int32 GetEditionRank(Edition? edition) =>
        edition switch
        {
            Edition.Edu => 0,
            Edition.Value => 2,
            Edition.Performance => 2,
            Edition.HighRes => 2,
            null => -1,
            _ => throw new NotSupportedException($"Edition {edition} has no defined rank."),
        };

    /// <summary>
    /// Ranks rise with the data rate; for example, Base (1) to High (3) is an upgrade. Null
    /// is -1 for the same reason as in GetEditionRank.
    /// </summary>
    private static Int32 GetDataRateRank(DataRate? rate) =>
        rate switch
        {
            DataRate.Custom => 0,
            DataRate.Base => 1,
            DataRate.Standard => 2,
            DataRate.High => 3,
            null => -1,
            _ => throw new NotSupportedException($"Data rate {rate} has no defined rank."),
        };

    private static String ToYesNoString(Boolean value) => value ? "Yes" : "No";

    /// <summary>
    /// A null input stays null, so a license without a feed-forward setting gives no value.
    /// </summary>
    private static String? ToYesNoString(Boolean? value) => value is { } yesNoValue ? ToYesNoString(yesNoValue) : null;
}
