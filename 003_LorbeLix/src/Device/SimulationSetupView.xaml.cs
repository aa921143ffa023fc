/*
 * Shows a simulation setup read-only in a property grid and adds tooltips once the grid has
 * loaded. An info button opens a tooltip, which closes when the button loses keyboard focus or the
 * mouse leaves it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ReactiveUI;
using LorbeLix.Measurements.Base;
using Syncfusion.Windows.PropertyGrid;

namespace LorbeLix.Device;

/// <summary>
/// Interaction logic for SimulationSetupView.xaml
/// </summary>
public partial class SimulationSetupView : ReactiveUserControl<ServerConfigurationViewModel>
{
    private SimulationSetup _setup;

    public SimulationSetup Setup
    {
        get => _setup;
        // Setting Setup also makes it the data context, so the grid and the info tooltip show it.
        set => DataContext = _setup = value;
    }

    public SimulationSetupView()
    {
        InitializeComponent();
        // Every generated grid item is made read-only, so values cannot be edited through the
        // grid.
        _propertyGrid.AutoGeneratingPropertyGridItem += (_, e) => { e.ReadOnly = true; };
        // Tooltips are queued at background priority, so they are added after pending
        // higher-priority work such as rendering the grid's elements.
        _propertyGrid.Loaded += (_, _) =>
            Dispatcher.BeginInvoke(new Action(() => CommentElements(_propertyGrid)), DispatcherPriority.Background);
        SetToolTipIsOpen(false);
        _infoButton.Click += (_, _) => SetToolTipIsOpen(true);
        _infoButton.LostKeyboardFocus += (_, _) => SetToolTipIsOpen(false);
        _infoButton.MouseLeave += (_, _) => SetToolTipIsOpen(false);
    }

    private void SetToolTipIsOpen(bool isOpen)
    {
        ToolTipService.SetIsEnabled(_infoButton, isOpen);
        _infoToolTip.IsOpen = isOpen;
        // The tooltip takes the current data context on every toggle, so it follows a Setup
        // assigned after construction.
        _infoToolTip.DataContext = DataContext;
    }

    private static void CommentElements(PropertyGrid propertyGrid)
    {
        foreach (var textBlock in propertyGrid.Descendants<TextBlock>())
            if (textBlock.Text.EndsWith("◇"))
                textBlock.ToolTip = "Input channel";

        foreach (var textBox in propertyGrid.Descendants<TextBox>())
            textBox.ToolTip = "Simulation parameters cannot be modified in this version.";
    }
}
