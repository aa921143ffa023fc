/*
 * Declares the device-facing surface the application uses: the chosen flavor and the opened
 * device, flags and live status values about it, and the list of available local flavors. It also
 * declares operations for discovery, selection, server start and stop, overflow clearing and
 * settings polling. It extends INotifyPropertyChanged, so its status properties can raise change
 * notifications for bindings.
 */
using System.ComponentModel;
using System.Reactive;

using DynamicData;

using LorbeLix.Instruments.Decorators;
using LorbeLix.Instruments.Flavors;

using ElriVik.TimeTagger;

namespace LorbeLix.Instruments;

public interface IMetaTimeTagger : INotifyPropertyChanged
{
    IDeviceFlavor Flavor { get; }

    TimeTaggerBase Device { get; }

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

    /// <summary>
    /// The type is nullable, so it can report the absence of any access mode as distinct from every
    /// AccessMode value.
    /// </summary>
    AccessMode? ServerAccessMode { get; }

    bool AreLedsEnabled { get; set; }

    IObservableList<ILocalDeviceFlavor> AvailableDeviceFlavors { get; }

    bool InitialScanCompleted { get; }

    InputMonitor InputMonitor { get; }

    void StartDeviceDiscovery();

    /// <summary>
    /// Disables network-based device discovery - will lead to no detection of Home Network Devices and no Network Propositions. (IPv6-traffic might still be visible)
    /// Will resume to normal when the returned object is cleaned up.
    /// <br />
    /// Use this e.g. when you need to ensure a reliable connection to a device on localhost:physXXX.
    /// </summary>
    /// <returns>A disposable handle to resume device discovery when the object disposes.</returns>
    Task<IDisposable> SuppressDeviceDiscoveryAsync();

    void SelectDevice(IDeviceFlavor flavor);

    /// <summary>
    /// Dispose is declared as a plain method rather than by extending IDisposable, so a using
    /// statement cannot take an IMetaTimeTagger reference and Dispose must be called explicitly.
    /// </summary>
    void Dispose();

    void ClearOverflows();

    void StartServer(AccessMode accessMode, int[] channels, uint port);

    void StopServer();

    /// <summary>
    /// Returns its results synchronously, unlike RefreshDeviceList, which is awaitable.
    /// </summary>
    ICollection<string> ScanNetworkDevices();

    Task RefreshDeviceList();

    /// <summary>
    /// Tick signal for pull operations to be performed.
    /// This is set to be "Cold" on purpose, therefore device is automatically reset on retension.
    /// Because the UI might show multiple properties where an update only makes sense when all UI-Boundings are completed.
    /// Source events are bound to the UI thread, tick emissions are not. (though might be already relocked from within the source event)
    /// </summary>
    IObservable<Unit> SettingsPullTicker { get;  }
}
