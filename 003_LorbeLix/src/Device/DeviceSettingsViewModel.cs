namespace LorbeLix.Device;

using ReactiveUI;

/// <summary>
/// Represents the View-Model for a single Device settings.
///
/// <para>This class encapsulates the logic and data required for the view of a Device.</para>
/// </summary>
public class DeviceSettingsViewModel : ReactiveObject;
