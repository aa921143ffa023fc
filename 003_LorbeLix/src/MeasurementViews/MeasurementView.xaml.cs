/*
 * Code-behind for the measurement view. On each activation it binds the view model's chart and
 * progress models, wires the start, stop, abort and restart commands, and opens offline help on
 * F1. Charts and export stay disabled while the measurement is still Initialized. The export menu
 * items all pass through ExportToFile, which picks a file, remembers its folder in
 * ApplicationSettings and reports failures. The chart PNG and print items first check that the
 * chart has a nonzero size. On Loaded, the charts view's own control buttons are moved into this
 * view's toolbar and follow the export button's enabled state.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using ReactiveUI;
using SciChart.Charting;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SciChart.Charting.Visuals;
using LorbeLix.Measurements.Base;
using SciChart.Core;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Widgets.Charting;
using ReactiveMarbles.ObservableEvents;

namespace LorbeLix.MeasurementViews;

public partial class MeasurementView : ReactiveUserControl<MeasurementViewModel>
{
    public MeasurementView()
    {
        InitializeComponent();
        // The bindings are made inside WhenActivated so each one is disposed on deactivation and
        // made again against the current ViewModel on the next activation.
        this.WhenActivated(disposable =>
        {
            DataContext = ViewModel;
            this.OneWayBind(ViewModel, vm => vm.ChartsViewModel,
                v => v._chartsView.ViewModel).DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.ProgressViewModel,
                v => v._progressView.ViewModel).DisposeWith(disposable);
            // Every state other than Initialized enables the charts, so they become usable once
            // the measurement leaves its initial state.
            this.OneWayBind(ViewModel, vm => vm.Measurement.State,
                v => v._chartsView.IsEnabled, (state) => state != MeasurementState.Initialized).DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.Measurement.State,
                v => v._exportButton.IsEnabled, (state) => state != MeasurementState.Initialized).DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.IsAbortAvailable,
                v => v._chartsView.AbortMeasurementButton.Visibility).DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.IsExportMainDataAvailable,
                v => v._exportDataToTxt.Visibility).DisposeWith(disposable);
            // The trace export item mirrors the subchart grid's Visibility directly, so it appears
            // only while that grid is shown.
            this.WhenAnyValue(v => v._chartsView.SubchartGrid.Visibility)
                .BindTo(this, v => v._exportExtraDataToTxt.Visibility)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, vm => vm.StartMeasurementCommand, v => v._startMeasurementButton)
                .DisposeWith(disposable);
            this.BindCommand(ViewModel, vm => vm.StopMeasurementCommand, v => v._stopMeasurementButton)
                .DisposeWith(disposable);
            this.BindCommand(ViewModel, vm => vm.AbortMeasurementCommand, v => v._chartsView.AbortMeasurementButton)
                .DisposeWith(disposable);
            this.BindCommand(ViewModel, vm => vm.RestartMeasurementCommand, v => v._restartMeasurementButton)
                .DisposeWith(disposable);
            // Handled is set after opening the help for the current measurement's description, so
            // the F1 key does not bubble further.
            this.Events().KeyUp.Where(x => x.Key == System.Windows.Input.Key.F1).Subscribe(args =>
            {
                DocumentationHelperService.OpenOfflineMeasurementDocumentation(ViewModel.Measurement.Description);
                args.Handled = true;
            }).DisposeWith(disposable);
        });
        // This runs once, in the constructor and outside WhenActivated, so the skin items are
        // added to the export menu only a single time.
        AddSkinSwitchingMenuItems();

        // A left click opens the button's context menu, which otherwise would open only on a right
        // click.
        _exportButton.Click += (_, _) =>
        {
            _exportButton.ContextMenu.IsOpen = true;
        };

        _exportDataToTxt.Click += (_, _) =>
        {
            ExportToFile(fileName => ViewModel.ExportMainData(fileName), "TXT | *.txt");
        };
        
        _exportExtraDataToTxt.Click += (_, _) =>
        {
            // The "_Trace" suffix keeps the trace file's default name distinct from the main data
            // export's default name.
            ExportToFile(fileName => ViewModel.ExportMonitorData(fileName), "TXT | *.txt", "_Trace");
        };
        
        _saveChartAsPng.Click += (_, _) =>
        {
            if (IsChartValid(_chartsView.SciChart))
            {
                // The chart is cloned for export so the on-screen surface is left as it is. This
                // item passes useWhiteTheme false, while the white PNG and print items pass true.
                ExportToFile(fileName =>
                {
                    var exportedSciChart = _chartsView.SciChart.CloneForExport(useWhiteTheme: false);
                    exportedSciChart.ExportToFile(fileName, ExportType.Png, false);
                    // Telemetry is recorded only when the export did not throw, since an exception
                    // leaves this lambda before reaching this line.
                    ViewModel.TrackDataExported(MeasurementViewModel.DataExportedTelemetryEvent.ExportDataType.MainPng);
                }, "PNG | *.png");
            }
        };

        _saveChartAsWhitePng.Click += (_, _) =>
        {
            if (IsChartValid(_chartsView.SciChart))
            {
                ExportToFile(fileName =>
                {
                    var exportedSciChart = _chartsView.SciChart.CloneForExport(useWhiteTheme: true);
                    exportedSciChart.ExportToFile(fileName, ExportType.Png, false);
                    ViewModel.TrackDataExported(MeasurementViewModel.DataExportedTelemetryEvent.ExportDataType.MainWhitePng);
                }, "PNG | *.png");
            }
        };
        
        _printChart.Click += (_, _) =>
        {
            if (IsChartValid(_chartsView.SciChart))
            {
                // Printing opens no file dialog, so it skips ExportToFile and its error handling
                // and prints the clone directly.
                var exportedSciChart = _chartsView.SciChart.CloneForExport(useWhiteTheme: true);
                exportedSciChart.Print();
                ViewModel.TrackDataExported(MeasurementViewModel.DataExportedTelemetryEvent.ExportDataType.MainPrint);
            }
        };
        Loaded += (_, _) =>
        {
            // Move the elements from the charts view's control panel to the chart control panel
            var sourceElements = _chartsView.ControlPanel.Children;
            // Elements are taken from the end and inserted at index 0, which keeps their order.
            // For example, with A, B, C, C moves first, then B goes before it, then A, giving A,
            // B, C. Each element is removed before it is inserted because a WPF element can have
            // only one parent.
            var destinationElements = _chartControlPanel.Children;
            // One Binding instance is shared by every moved button, and it ties each one's
            // IsEnabled to the export button's IsEnabled, so they follow the same Initialized
            // rule.
            Binding bindingIsEnabled = new("IsEnabled") { ElementName = _exportButton.Name };
            var groupButtonsStyle = (Style)FindResource("GroupButtonsStyle");
            var groupToggleButtonStyle = (Style)FindResource("GroupToggleButtonStyle");
            while (sourceElements.Count > 0)
            {
                var index = sourceElements.Count - 1;
                var element = sourceElements[index];
                sourceElements.RemoveAt(index);
                if (element is ButtonBase button)
                {
                    button.HorizontalAlignment = HorizontalAlignment.Center;
                    button.Height = 32;
                    button.Width = 38;
                    button.Margin = new Thickness(2, 3, 4, 3);
                    button.SetBinding(IsEnabledProperty, bindingIsEnabled);
                    // Buttons and toggle buttons get their own group styles. Other ButtonBase
                    // kinds keep their style but still get the size, margin and binding. Elements
                    // that are not buttons are moved unchanged.
                    switch (button)
                    {
                        case Button buttonControlElement:
                            buttonControlElement.Style = groupButtonsStyle;
                            break;
                        case ToggleButton toggleButtonControlElement:
                            {
                                toggleButtonControlElement.Style = groupToggleButtonStyle;
                                break;
                            }
                    } 
                }

                destinationElements.Insert(0, element);
            }

            // The grid is made focusable and given focus so that key presses, including the F1
            // handler, reach this control before the user clicks anything.
            _measurementGrid.Focusable = true;
            _measurementGrid.Focus();
        };
    }

    /// <summary>
    /// This returns true only when both the height and the width are positive. A chart that is
    /// collapsed or not yet laid out instead logs a warning, shows a subtle notification and
    /// returns false, so the caller skips the export or print.
    /// </summary>
    private static bool IsChartValid(SciChartSurface chart)
    {
        if (chart.ActualHeight > 0 && chart.ActualWidth > 0)
        {
            return true;
        }

        Context.Logger.LogWarning(
            "Cannot complete the operation because the chart has invalid size. Resize the chart and try again.");
        MessagingInteractions.ShowASubtleNotification(
            "Cannot complete the operation because the chart has invalid size. Resize the chart and try again.",
            NotificationSeverity.Warning);
        return false;
    }
    
    /// <summary>
    /// The shared settings instance supplies the dialog's starting folder and is updated after each
    /// accepted dialog.
    /// </summary>
    private readonly ApplicationSettings _applicationSettings = ApplicationSettings.Instance;

    private void ExportToFile(Action<string> export, string fileDialogFilter, string exportFileSuffix = "")
    {
        // The saved export path is used only if that folder still exists; otherwise the dialog
        // starts on the desktop.
        var defaultPath = Directory.Exists(_applicationSettings.ExportPath)
            ? _applicationSettings.ExportPath
            : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        // The default file name is built from the configuration name, the current time and the
        // optional suffix.
        var defaultFilename = Exporter.CreateDefaultExportFilename(ViewModel.Measurement.Configuration.Name,
            DateTimeOffset.Now, exportFileSuffix);
        var saveDialog = new SaveFileDialog
        {
            Filter = fileDialogFilter,
            InitialDirectory = defaultPath,
            FileName = defaultFilename,
        };
        // Both false and null end here, before the settings or any file are touched.
        if (saveDialog.SafeShowDialog() != true)
        {
            // User aborted dialog or dialog did not open.
            return;
        }

        // The folder is stored before the export runs, so it is remembered even if the export then
        // fails.
        _applicationSettings.ExportPath = Path.GetDirectoryName(saveDialog.FileName);
        try
        {
#pragma warning disable CA1031
            export(saveDialog.FileName);
        }
        catch (FriendlyException e)
        {
            MessagingInteractions.ShowMessageBox(
                e.Message,
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (Exception e)
        {
            // IO and access errors are expected. Any other exception is first passed to
            // Checker.ShouldNotBeHere, and then the same message box is shown.
            if (e is not (IOException or UnauthorizedAccessException))
            {
                Checker.ShouldNotBeHere(e);
            }

#pragma warning restore CA1031

            MessagingInteractions.ShowMessageBox(
                $"Cannot save to the selected file.\n{e.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The skin menu is added only when Context.InHouse is true, with one submenu item for each
    /// available theme.
    /// </summary>
    private void AddSkinSwitchingMenuItems()
    {
        if (!Context.InHouse)
        {
            return;
        }

        var menu = new MenuItem { Header = "Skin" };

        foreach (var sciTheme in ThemeManager.AllThemes)
        {
            var themeItem = new MenuItem { Header = sciTheme };
            themeItem.Click += (_, _) =>
            {
                ThemeManager.SetTheme(_chartsView.SciChart, sciTheme);
                // After the theme changes, every descendant TextBlock takes the chart's foreground
                // so its text matches the new theme.
                _chartsView.SciChart.ForEachDescendent<TextBlock>(x => x.Foreground = _chartsView.SciChart.Foreground);
            };
            menu.Items.Add(themeItem);
        }

        _exportButton.ContextMenu.Items.Add(menu);
    }
}
