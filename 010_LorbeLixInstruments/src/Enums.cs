/*
 * Enumerations for device model, edition, resolution, software clock status, connection state,
 * data rate and backend messages. Description gives display text, and JsonStringEnumMemberName
 * gives the string used by the System.Text.Json string enum converter.
 */
using System.Text.Json.Serialization;

using System.ComponentModel;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments;

/// <summary>
/// Numeric values are explicit, and each JSON name repeats the Description text, so renaming a
/// member changes neither its number nor its serialized name.
/// </summary>
public enum Model
{
    [Description("Time Tagger Failed")]
    [JsonStringEnumMemberName("Time Tagger Failed")]
    Failed = 0,
    [Description("Time Tagger Virtual")]
    [JsonStringEnumMemberName("Time Tagger Virtual")]
    Virtual = 1,
    [Description("Time Tagger 20")]
    [JsonStringEnumMemberName("Time Tagger 20")]
    TT20 = 2,
    [Description("Time Tagger Ultra")]
    [JsonStringEnumMemberName("Time Tagger Ultra")]
    TTUltra = 3,
    [Description("Time Tagger X")]
    [JsonStringEnumMemberName("Time Tagger X")]
    TTX = 4,
}

public enum Edition
{
    [Description("N/A")]
    None = 0,
    [Description("Value")]
    Value = 1,
    [Description("Performance")]
    Performance = 2,
    /// <summary>
    /// Only this Edition member sets a JSON name, so it serializes as HighRes, while the other
    /// members serialize under their member names.
    /// </summary>
    [Description("High-Res")]
    [JsonStringEnumMemberName("HighRes")]
    HighRes = 3,
    [Description("Edu")]
    Edu = 4
}

public enum Resolution
{
    [Description("Standard")]
    Standard = 0,
    [Description("High-Res A")]
    HighResA = 1,
    [Description("High-Res B")]
    HighResB = 2,
    [Description("High-Res C")]
    HighResC = 3
}

public enum SoftwareClockStatus
{
    [Description("N/A")]
    None = 0,
    [Description("Locked")]
    Locked = 1,
    [Description("Not locked")]
    NotLocked = 2
}

public enum RealDeviceState
{
    NotFound,
    Connected,
    Disconnected
}

public enum DataRate
{
    [Description("")]
    Custom = 0,
    [Description("Base")]
    Base = 1,
    [Description("Standard")]
    Standard = 2,
    [Description("High")]
    High = 3
}

public enum BackendMessageId
{
    None,
    DeviceDisconnected,
    DeviceReconnected,
    SoftwareClockLocked,
    SoftwareClockLockLost,
    NoLicenseFileOrNoDeviceConnected,
    BadAllocation,
    AllStepsMustBePositive,
    O_SQUARED_TOO_LARGE,
    M_TOO_BIG
}
