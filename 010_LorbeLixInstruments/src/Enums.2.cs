/*
 * Declares shared enums and contracts for the instruments layer: backend message identifiers,
 * license edition, device model, connection state, resolution and software clock status, plus
 * licensing and device-manager interfaces. Description attributes on several enums hold a display
 * string for each value.
 */
using System.ComponentModel;

namespace LorbeLix.Instruments;
public enum BackendMessageId
{
    /// <summary>
    /// None is pinned to 0, so a default-initialised value means no message. The rest count up from
    /// it, so DeviceDisconnected is 1 and AllStepsMustBePositive is 7.
    /// </summary>
    None = 0,

    DeviceDisconnected,

    DeviceReconnected,

    SoftwareClockLocked,

    SoftwareClockLockLost,

    NoLicenseFileOrNoDeviceConnected,

    BadAllocation,

    AllStepsMustBePositive
}
public enum Edition
{
    /// <summary>
    /// As the first member, None is default(Edition) and is described as N/A.
    /// </summary>
    [Description("N/A")] None,
    [Description("Value")] Value,
    [Description("Performance")] Performance,
    [Description("High-Res")] HighRes,
    [Description("Edu")] Edu
}
public interface IDeviceLicenser
{
    /// <summary>
    /// Yields an array asynchronously. An array fits the IEnumerable parameter of UpdateLicenses,
    /// so the result can be passed on as is.
    /// </summary>
    Task<DeviceLicense[]> ObtainNewLicenses(DeviceLicense currentLicense);
    void UpdateLicenses(IEnumerable<DeviceLicense> newLicenses);
}
/// <summary>
/// Extends INotifyPropertyChanged, so implementers can raise change notifications for state such as
/// RealDeviceState or OverflowCount.
/// </summary>
public interface IMetaTimeTagger : System.ComponentModel.INotifyPropertyChanged
{
    Flavors.IDeviceFlavor Flavor { get; }
    TimeTagger.TimeTaggerBase Device { get; }
    bool IsDeviceAutoSelected { get; set; }
    bool Virtual { get; }
    bool Network { get; }
    bool Merger { get; }
    bool NoImpedanceSwitch { get; }
    bool ReadyToStartMeasurements { get; set; }
    string SerialNumber { get; }
    RealDeviceState RealDeviceState { get; }
    long OverflowCount { get; }
    int ActiveMeasurementCount { get; }
    SoftwareClockStatus SoftwareClockStatus { get; }
    TimeTagger.AccessMode? ServerAccessMode { get; }
    bool AreLedsEnabled { get; set; }
    DynamicData.IObservableList<Flavors.ILocalDeviceFlavor> AvailableDeviceFlavors { get; }
    bool InitialScanCompleted { get; }
    bool LicenseUpdateInProgress { get; }

    InputMonitor InputMonitor { get; }
    IObservable<System.Reactive.Unit> SettingsPullTicker { get; }

    void StartDeviceDiscovery();
    void SelectDevice(Flavors.IDeviceFlavor flavor);
    void Dispose();
    void ClearOverflows();
    void StartServer(TimeTagger.AccessMode accessMode, int[] channels, uint port);
    void StopServer();
    ICollection<string> ScanNetworkDevices();
    Task RefreshDeviceList();
}
public enum Model
{
    /// <summary>
    /// Failed is the first member and therefore the default value of Model.
    /// </summary>
    [Description("Time Tagger Failed")]
    Failed,

    [Description("Time Tagger Virtual")]
    Virtual,

    [Description("Time Tagger 20")]
    TT20,

    [Description("Time Tagger Ultra")]
    TTUltra,

    [Description("Time Tagger X")]
    TTX
}
public enum RealDeviceState
{
    NotFound,
    Connected,
    Disconnected
}
public enum Resolution
{
    [Description("Standard")] Standard,
    [Description("High-Res A")] HighResA,
    [Description("High-Res B")] HighResB,
    [Description("High-Res C")] HighResC
}
public enum SoftwareClockStatus
{
    [Description("N/A")] None,
    [Description("Locked")] Locked,
    [Description("Not locked")] NotLocked
}
