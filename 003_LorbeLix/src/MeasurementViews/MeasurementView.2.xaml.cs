/*
 * Wires up a measurement screen and its export and print actions. On activation it binds the chart
 * and progress child views, button states and commands to the view model, and makes the Z key open
 * offline documentation for the measurement. Export menu items go through ExportToFile. It
 * proposes a folder and file name, shows a save dialog, remembers the chosen folder and runs the
 * given export action, turning expected failures into message boxes. On Loaded, the charts view's
 * control-panel elements move into this view's toolbar, and the buttons among them are restyled
 * and made to follow the export button's enabled state.
 */
using JetBrains.Annotations;
using ReactiveUI;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Instruments.TimeTagger;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Widgets.Charting;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using ReactiveMarbles.ObservableEvents;
using SciChart.Charting.Visuals;
using Exporter = LorbeLix.Measurements.Base.Exporter;

namespace LorbeLix.MeasurementViews;

public partial class MeasurementView : ReactiveUserControl<MeasurementViewModel>
{
    /// <summary>
    /// ExportToFile reads and writes ExportPath on this shared settings object, so the last chosen
    /// folder is offered again in later exports.
    /// </summary>
    private readonly ApplicationSettings _applicationSettings;

    public MeasurementView()
    {
        _applicationSettings = ApplicationSettings.Instance;

        InitializeComponent();

        this.WhenActivated(disposable =>
        {
            // Setting DataContext lets plain XAML bindings reach the view model alongside the
            // ReactiveUI bindings below.
            DataContext = ViewModel;

            this.OneWayBind(ViewModel, vm => vm.ChartsViewModel, v => v._chartsView.ViewModel)
                .DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.ProgressViewModel, v => v._progressView.ViewModel)
                .DisposeWith(disposable);
            // Charts and the export button stay disabled while the state is Idle, so nothing can
            // be exported before a measurement has run.
            this.OneWayBind(ViewModel, vm => vm.Measurement.State, v => v._chartsView.IsEnabled, state => state != MeasurementState.Idle)
                .DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.Measurement.State, v => v._exportButton.IsEnabled, state => state != MeasurementState.Idle)
                .DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.IsAbortAvailable, v => v._chartsView.AbortMeasurementButton.Visibility)
                .DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.IsExportMainDataAvailable, v => v._exportDataToTxt.Visibility)
                .DisposeWith(disposable);
            // The trace export item mirrors the subchart grid's visibility, so it is hidden
            // whenever that grid is hidden.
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

            this.OneWayBind(ViewModel, vm => vm.ValidationMessage, v => v._toast.Message)
                .DisposeWith(disposable);

            // Documentation shortcut (Z)
            this.Events().KeyUp
                .Where(x => x.Key == Key.Z)
                .Subscribe(args =>
                {
                    DocumentationHelperService.OpenOfflineMeasurementDocumentation(ViewModel!.Measurement.Description.ApiName);
                    // Marking the event handled stops the Z key from bubbling to parent elements.
                    args.Handled = true;
                })
                .DisposeWith(disposable);
        });

        // Called from the constructor rather than on activation, so skin items are added once per
        // view instance.
        AddSkinSwitchingMenuItems();

        // A left click opens the context menu, which holds the text, image, print and skin items.
        _exportButton.Click += (a, b) => _exportButton.ContextMenu.IsOpen = true;
        _exportDataToTxt.Click += (a, b) => ExportToFile(fileName => ViewModel!.ExportMainData(fileName), "TXT | *.txt");
        // The "_Trace" suffix feeds the default file name so monitor data gets a name distinct
        // from the main data export.
        _exportExtraDataToTxt.Click += (a, b) => ExportToFile(fileName => ViewModel!.ExportMonitorData(fileName), "TXT | *.txt", "_Trace");

        // A zero width or height means the chart has no rendered area, so the user is notified and
        // the caller skips exporting or printing.
        static bool IsChartValid(SciChartSurface chart)
        {
            if (chart.ActualHeight > 0 && chart.ActualWidth > 0)
            {
                return true;
            }

            MessagingInteractions.ShowASubtleNotification(
                "Cannot complete the operation because the chart has invalid size. Resize the chart and try again."
            );

            return false;
        }

        _saveChartAsPng.Click += (a, b) =>
        {
            if (IsChartValid(_chartsView.SciChart))
            {
                ExportToFile(fileName =>
                {
                    _chartsView.SciChart.CloneForExport(false).ExportToFile(fileName);

                    // Tracking runs inside the export action after the file is written, so a
                    // throwing export skips it.
                    ViewModel!.TrackDataExported(MeasurementViewModel.DataExportedTelemetryEvent.ExportDataType.MainPng);
                }, "PNG | *.png");
            }
        };
        _saveChartAsWhitePng.Click += (a, b) =>
        {
            if (IsChartValid(_chartsView.SciChart))
            {
                ExportToFile(fileName =>
                {
                    _chartsView.SciChart.CloneForExport(true).ExportToFile(fileName);

                    ViewModel!.TrackDataExported(MeasurementViewModel.DataExportedTelemetryEvent.ExportDataType.MainWhitePng);
                }, "PNG | *.png");
            }
        };
        _printChart.Click += (a, b) =>
        {
            if (IsChartValid(_chartsView.SciChart))
            {
                // Printing bypasses ExportToFile, so there is no dialog and no folder memory, and
                // exceptions from Print are not caught here.
                _chartsView.SciChart.CloneForExport(true).Print();

                ViewModel!.TrackDataExported(MeasurementViewModel.DataExportedTelemetryEvent.ExportDataType.MainPrint);
            }
        };

        Loaded += (a, b) =>
        {
            var header = _chartsView.ControlPanel.Children;
            var toolbar = _chartControlPanel.Children;

            var binding = new Binding { ElementName = _exportButton.Name, Path = new PropertyPath("IsEnabled") };
            var groupButtonsStyle = (Style)FindResource("GroupButtonsStyle");
            var groupToggleButtonStyle = (Style)FindResource("GroupToggleButtonStyle");

            // Removing from the end and inserting at index 0 keeps the original order. For
            // example, header [A,B,C] gives toolbar [C], then [B,C], then [A,B,C]. Each element is
            // removed before insertion because a WPF element can have only one parent.
            while (header.Count > 0)
            {
                var lastIndex = header.Count - 1;
                var element = header[lastIndex];
                header.RemoveAt(lastIndex);

                if (element is ButtonBase buttonBase)
                {
                    buttonBase.HorizontalAlignment = HorizontalAlignment.Center;
                    buttonBase.Height = 32;
                    buttonBase.Width = 38;
                    buttonBase.Margin = new Thickness(2, 3, 4, 3);
                    // One Binding instance is shared, so every moved button follows
                    // _exportButton.IsEnabled and is disabled while the measurement is Idle.
                    buttonBase.SetBinding(IsEnabledProperty, binding);
                    // Buttons that are neither Button nor ToggleButton keep their style but still
                    // get the size, margin and binding above.
                    switch (buttonBase)
                    {
                        case Button button:
                            button.Style = groupButtonsStyle;
                            break;

                        case ToggleButton toggleButton:
                            toggleButton.Style = groupToggleButtonStyle;
                            break;
                    }
                }

                toolbar.Insert(0, element);
            }

            // Focus on the chart after a tab click so that the keyboard shortcuts working
            _measurementGrid.Focusable = true;
            // Focusable must be set first, or Focus would do nothing and the key shortcuts would
            // not reach this view.
            _measurementGrid.Focus();
        };
    }

    private void ExportToFile(
        Action<string> export, string fileDialogFilter, string exportFileSuffix = ""
    )
    {
        // Falls back to the desktop when the saved path is unset or no longer exists.
        var initialDirectory = Directory.Exists(_applicationSettings.ExportPath)
            ? _applicationSettings.ExportPath
            : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        var defaultFilename = Exporter.CreateDefaultExportFilename(
            ViewModel!.Measurement.Configuration.Name, DateTime.Now, exportFileSuffix
        );
        // The extension is stripped so the dialog's filter supplies .txt or .png.
        defaultFilename = Path.GetFileNameWithoutExtension(defaultFilename);

        SaveFileDialog fileDialog = new()
        {
            Filter = fileDialogFilter,
            InitialDirectory = initialDirectory,
            FileName = defaultFilename
        };
        // The check is against true so that both cancel (false) and null return without exporting.
        if (fileDialog.SafeShowDialog() != true)
        {
            return;
        }

        // The folder is stored before exporting, so it is remembered even if the export then
        // fails.
        _applicationSettings.ExportPath = Path.GetDirectoryName(fileDialog.FileName);
        try
        {
            export(fileDialog.FileName);
        }
        catch (FriendlyException e)
        {
            // FriendlyException messages are shown to the user as they are.
            MessagingInteractions.ShowMessageBox(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception e)
        {
            // IO and access errors are expected. Anything else is also reported through
            // ShouldNotBeHere, and in every case the user still sees the message box below.
            if (e is not (IOException or UnauthorizedAccessException))
            {
                e.ShouldNotBeHere();
            }

            var message = "Cannot save to the selected file.\n" + e.Message;
            MessagingInteractions.ShowMessageBox(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AddSkinSwitchingMenuItems()
    {
        // The skin menu is added only when Context.InHouse is set.
        if (!Context.InHouse)
            return;

        var skinMenu = new MenuItem
        {
            Header = "Skin"
        };

        foreach (var sciTheme in SciChart.Charting.ThemeManager.AllThemes)
        {
            var subitem = new MenuItem
            {
                Header = sciTheme
            };

            subitem.Click += (_, _) =>
            {
                SciChart.Charting.ThemeManager.SetTheme(_chartsView.SciChart, sciTheme);

                // After the theme changes, every TextBlock under the chart takes the chart's
                // foreground so its text colour matches the new theme.
                _chartsView.SciChart.ForEachDescendent<TextBlock>(
                    (x) => x.Foreground = _chartsView.SciChart.Foreground);
            };

            skinMenu.Items.Add(subitem);
        }

        // The skin menu is appended after the export items already in the context menu.
        _exportButton.ContextMenu.Items.Add(skinMenu);
    }
}
