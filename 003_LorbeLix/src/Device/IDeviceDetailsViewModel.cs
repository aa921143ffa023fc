namespace LorbeLix.Device;

/// <summary>
/// The details pane of the device overview (one per device model, registered under the view model's name).
/// </summary>
public interface IDeviceDetailsViewModel;
