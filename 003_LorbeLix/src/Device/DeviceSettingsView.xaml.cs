namespace LorbeLix.Device;

using System.Windows;
using System.Windows.Controls;
using Foundation;
using Instruments;

/// <summary>
/// Represents the settings view for a network device.
///
/// <para>This class is a user control that provides a view for configuring network device settings, including simulation setup, software clock, and server configuration.
/// It handles responsive layout changes based on the window size and visibility of the device settings.</para>
/// </summary>
public partial class DeviceSettingsView
{
    /// <summary>
    /// The device kind is read once when the view is built, so the panel set and threshold never
    /// follow a later device switch.
    /// </summary>
    private readonly bool _isDeviceVirtual = InstrumentsContext.MetaTimeTagger.Virtual;

    private readonly bool _isDeviceNetwork = InstrumentsContext.MetaTimeTagger.Network;

    private readonly double _thresholdWidth;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceSettingsView"/> class, setting up the UI and layout based on the device type.
    /// </summary>
    public DeviceSettingsView()
    {
        InitializeComponent();
        // The removals below assume exactly the three panels from the XAML; a changed panel count
        // would make them remove the wrong children.
        Checker.MustBe(_stackPanel.Children.Count == 3);
        if (_isDeviceVirtual)
        {
            _thresholdWidth = 1170;
        }
        else
        {
            // Only simulated devices keep the simulation panel, and without it the side-by-side
            // layout needs less width.
            _stackPanel.Children.Remove(_simulationSetupGrid);
            _thresholdWidth = 1050;
        }

        if (_isDeviceVirtual || _isDeviceNetwork)
        {
            // Server configuration is dropped for simulated and networked devices, so a simulated
            // device shows simulation and clock panels only.
            _stackPanel.Children.Remove(_serverConfigurationGrid);
        }

        // Delegate the layout adjustment to the dispatcher thread to avoid 'CommandNotRegisteredException'.
        SizeChanged += (_, _) => Dispatcher.BeginInvoke(SetLayout);
    }

    private void SetLayout()
    {
        var actualWidth = ActualWidth;
        if (actualWidth >= _thresholdWidth)
        {
            _stackPanel.Orientation = Orientation.Horizontal;
            if (_isDeviceVirtual)
            {
                // 12 pixels are reserved as the gap; e.g. width 1212 gives 720 for simulation and
                // 480 for the clock.
                var bigWidth = (int)((actualWidth - 12)*0.6);
                _simulationSetupGrid.Width = bigWidth;
                _softwareClockGrid.Width = actualWidth - (bigWidth + 12);
            }
            else
            {
                // The cast applies before the division, so an odd remainder is floored away: 1063
                // gives 525 for each panel.
                var width = (int)(actualWidth - 12)/2;
                _softwareClockGrid.Width = width;
                _serverConfigurationGrid.Width = width;
            }
        }
        else
        {
            _stackPanel.Orientation = Orientation.Vertical;
            // Each child is cast to Grid, so every panel placed in the stack must be a Grid.
            foreach (Grid grid in _stackPanel.Children)
            {
                grid.Width = actualWidth;
            }
        }
    }
}
