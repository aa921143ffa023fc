/*
 * Holds one display row and normalizes it during construction. A temporary value equal to its
 * permanent counterpart is stored as null, so only temporary values that really differ remain, and
 * the overview's temporary-value flags depend on this.
 */
using LorbeLix.Foundation;

using System;

namespace LorbeLix.Main.LandingPage.Cards.DeviceLicensing;

/// <summary>
/// Describes one license property and its current, temporary and updated text value.
/// </summary>
public sealed class DeviceLicenseValueInfo
{
    public DeviceLicenseValueInfo(String name,
                                String description,
                                String value,
                                String? temporaryValue,
                                String? valueAfterUpdate,
                                String? temporaryValueAfterUpdate,
                                Boolean isUpgrade)
    {
        // A temporary value after the update is accepted only together with a permanent value
        // after the update.
        Checker.ShouldBe(temporaryValueAfterUpdate == null || valueAfterUpdate != null);

        // String inequality compares contents. For example, with value "8", a temporary "8" is
        // stored as null while a temporary "16" is kept, and a null temporary is stored as null
        // either way.
        var hasTemporaryValue = temporaryValue != value;
        var hasTemporaryValueAfterUpdate = temporaryValueAfterUpdate != valueAfterUpdate;
        Name = name;
        Description = description;
        IsUpgrade = isUpgrade;
        Value = value;
        TemporaryValue = hasTemporaryValue ? temporaryValue : null;
        ValueAfterUpdate = valueAfterUpdate;
        TemporaryValueAfterUpdate = hasTemporaryValueAfterUpdate ? temporaryValueAfterUpdate : null;
    }

    public String Name { get; }

    public String Description { get; }

    public Boolean IsUpgrade { get; }

    public String Value { get; }

    public String? TemporaryValue { get; }

    public String? ValueAfterUpdate { get; }

    public String? TemporaryValueAfterUpdate { get; }
}
