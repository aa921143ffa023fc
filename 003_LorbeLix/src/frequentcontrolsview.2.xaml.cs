/*
 * Code-behind for a toolbar control. The constructor shows three utility buttons only when
 * Foundation.Context.InHouse is true and attaches shared command objects from WorkspaceCommands,
 * DockingCommands and GeneralCommands to the other buttons. ToolBar_Loaded removes the overflow
 * area and the main panel margin from a toolbar's template. The utility click handlers save or
 * load the docking layout through a singleton service, or write a Graph obtained from the Splat
 * locator as text to the trace log and the clipboard.
 */
using Microsoft.Extensions.Logging;
using Splat;
using LorbeLix.Primitives;
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix
{
    /// <summary>
    ///     Interaktionslogik für FrequentControlsView.xaml
    /// </summary>
    public partial class FrequentControlsView : UserControl
    {
        public FrequentControlsView()
        {
            // InitializeComponent has to run first because it creates the named buttons used
            // below.
            InitializeComponent();
            // Collapsed rather than Hidden, so a button that is not shown takes no space in the
            // toolbar.
            _utility1Button.Visibility = Foundation.Context.InHouse
                ? Visibility.Visible
                : Visibility.Collapsed;
            _utility2Button.Visibility = Foundation.Context.InHouse
                ? Visibility.Visible
                : Visibility.Collapsed;
            _utility3Button.Visibility = Foundation.Context.InHouse
                ? Visibility.Visible
                : Visibility.Collapsed;

            _saveWorkspaceButton.Command = WorkspaceCommands.SaveWorkspace;
            _tileWindowsButton.Command = DockingCommands.TileWindows;
            _tabWindowsButton.Command = DockingCommands.TabWindows;
            _setLayoutButton.Command = DockingCommands.SetDefaultLayout;
            _setProcessorLayoutButton.Command = DockingCommands.SetProcessorLayout;
            _openApplicationSettingsButton.Command = GeneralCommands.ApplicationSettings;
            _openCreatorButton.Command = GeneralCommands.OpenCreatorWizard;
            _openButton.Command = GeneralCommands.LoadMeasurements;
        }

        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            var toolBar = (ToolBar)sender;
            // FindName looks inside the applied template and returns null when the template has no
            // part with that name; the pattern match then skips the step instead of throwing.
            if (toolBar.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflowGrid)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }
            if (toolBar.Template.FindName("MainPanelBorder", toolBar) is FrameworkElement frameworkElement)
            {
                // A default Thickness is zero on every side, which removes the panel's margin.
                frameworkElement.Margin = new Thickness();
            }
        }

        private void _utility1Button_Click(object sender, RoutedEventArgs e)
        {
            Utilities.DockingHelperService.Instance.SaveLayout();
        }

        private void _utility2Button_Click(object sender, RoutedEventArgs e)
        {
            Utilities.DockingHelperService.Instance.LoadLayout();
        }

        private void _utility3Button_Click(object sender, RoutedEventArgs e)
        {
            // The text is built once and that same string is both traced and copied, so the
            // clipboard content matches the log entry.
            var graph = Splat.Locator.Current.GetService<Graphs.Graph>().ToText();
            Foundation.Context.Logger.LogTrace(graph);
            Clipboard.SetText(graph);
        }
    }
}
