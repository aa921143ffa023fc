/*
 * Wires the main toolbar's buttons to shared routed commands for workspace, docking layout,
 * settings, the creator wizard and loading measurements. Three extra buttons appear only when
 * Context.InHouse is set; their handlers save or load the docking layout, or copy a text dump of
 * the Graph service.
 */
using Microsoft.Extensions.Logging;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Primitives;
using LorbeLix.Utilities;
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix;
public partial class FrequentControlsView : UserControl {
    public FrequentControlsView() {
        this.InitializeComponent();

        // The utility buttons are collapsed rather than hidden, so outside InHouse they take up no
        // room in the toolbar.
        _utility1Button.Visibility = Context.InHouse ? Visibility.Visible : Visibility.Collapsed;
        _utility2Button.Visibility = Context.InHouse ? Visibility.Visible : Visibility.Collapsed;
        _utility3Button.Visibility = Context.InHouse ? Visibility.Visible : Visibility.Collapsed;

        _saveWorkspaceButton.Command = WorkspaceCommands.SaveWorkspace;
        _tileWindowsButton.Command = DockingCommands.TileWindows;
        _tabWindowsButton.Command = DockingCommands.TabWindows;
        _setLayoutButton.Command = DockingCommands.SetDefaultLayout;
        _setProcessorLayoutButton.Command = DockingCommands.SetProcessorLayout;
        _openApplicationSettingsButton.Command = GeneralCommands.ApplicationSettings;
        _openCreatorButton.Command = GeneralCommands.OpenCreatorWizard;
        _openButton.Command = GeneralCommands.LoadMeasurements;
    }

    /// <summary>
    /// Looks up parts of the toolbar's template by name, collapses the overflow area and clears the
    /// main panel's margin; if the template has no part of that name, the pattern match fails and
    /// that step is skipped.
    /// </summary>
    private void ToolBar_Loaded(object sender, RoutedEventArgs e) {
        var toolBar = (ToolBar)sender;

        if(toolBar.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflowGrid) {
            overflowGrid.Visibility = Visibility.Collapsed;
        }

        if(toolBar.Template.FindName("MainPanelBorder", toolBar) is FrameworkElement mainPanelBorder) {
            mainPanelBorder.Margin = new Thickness();
        }
    }

    private void _utility1Button_Click(object sender, RoutedEventArgs e) {
        DockingHelperService.Instance.SaveLayout();
    }

    private void _utility2Button_Click(object sender, RoutedEventArgs e) {
        DockingHelperService.Instance.LoadLayout();
    }

    private void _utility3Button_Click(object sender, RoutedEventArgs e) {
        // The same text is written to the trace log and placed on the clipboard.
        var textualVersion = Locator.Current.GetService<Graph>().ToText();
        Context.Logger.LogTrace(textualVersion);
        Clipboard.SetText(textualVersion);
    }
}
