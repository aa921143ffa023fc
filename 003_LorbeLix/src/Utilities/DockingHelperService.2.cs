/*
 * Keeps the main window's docking layout as one shared instance. It builds fixed dock items for
 * the log, the measurement pool, the processor pool and the home tab, and after Init it adds one
 * document dock item per open measurement and removes it again. Init wires DockingManager events,
 * builds the initial layout, saves default and processor layout files, subscribes to the
 * measurement pool so that opened measurements get a dock item and closed ones are hidden, and
 * then loads the saved workspace layout. Hiding a measurement item raises DockStateChanged, which
 * removes the item, disposes its view model and clears IsOpen. Most public members use the docking
 * manager without a null check, so they need Init to have run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using DynamicData;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Syncfusion.Windows.Tools.Controls;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Measurements.Base;
using LorbeLix.MeasurementViews;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.ViewModels;
using LorbeLix.Widgets;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using ContentControl = System.Windows.Controls.ContentControl;
using DataTemplate = System.Windows.DataTemplate;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace LorbeLix.Utilities;

/// <summary>
/// Has a private constructor, so Instance is the only object of this type.
/// </summary>
public sealed class DockingHelperService
{
    /// <summary>
    /// Built when the type is first used. The field initializers and constructor resolve services
    /// from the Splat locator at that moment, so those services must already be registered.
    /// </summary>
    public static DockingHelperService Instance { get; } = new();
    /// <summary>
    /// Passed into every MeasurementViewModel that OpenMeasurement creates.
    /// </summary>
    private readonly ITelemetryService _telemetryService =
        global::Splat.Locator.Current.GetService<ITelemetryService>();
    /// <summary>
    /// Its MeasurementPool is the source of the open-measurement subscription in Init.
    /// </summary>
    private readonly MeasurementStorage _storage =
        global::Splat.Locator.Current.GetService<MeasurementStorage>();
    /// <summary>
    /// Supplies every layout file path used here, and the special folder Init creates before
    /// saving.
    /// </summary>
    private readonly SiDirectory _siDirectory =
        global::Splat.Locator.Current.GetService<SiDirectory>();

    /// <summary>
    /// Becomes true only at the end of Init, after LoadLayout. Floating events raised while the
    /// saved layout loads therefore skip the cascade placement in DockStateChanged.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Stays null until Init assigns it.
    /// </summary>
    private DockingManager _dockingManager = null!;
    /// <summary>
    /// Resolved in Init. Used to select measurements on window activation and after tiling.
    /// </summary>
    private MeasurementPoolViewModel _measurementPoolViewModel = null!;

    /// <summary>
    /// These four items are created once in the constructor. The Restore methods reinsert them into
    /// ItemsSource when a layout is reset.
    /// </summary>
    private readonly DockItem _logDockItem;
    private readonly DockItem _measurementPoolDockItem;
    private readonly DockItem _processorPoolDockItem;
    private readonly DockItem _channelOverviewDockItem;

    /// <summary>
    /// Counter used to cascade floating window positions to avoid overlap of floating windows.
    /// </summary>
    private int _floatingCascadeCounter;

    /// <summary>
    /// Builds the fixed dock items. It also subscribes to the log's alarming count so that the log
    /// item reappears when new alarming records arrive.
    /// </summary>
    private DockingHelperService()
    {
        // There should always be a LogControl, which handles messages from all around the application.
        var logControl = global::Splat.Locator.Current.GetService<LogControl>();
        // Below, Scan pairs each AlarmingRecordCount with the one before it, starting from 0, and
        // the log is restored only when the count rises above that. Example: the values 2, 1, 3
        // give the pairs (0,2), (2,1), (1,3), so the log is restored for 2 and for 3 but not for
        // 1. RestoreLogControl runs on the main thread scheduler.
        this._logDockItem = new DockItem()
        {
            Header = "Log viewer",
            Name = "LogDockItem",
            State = DockState.Dock,
            SideInDockedMode = DockSide.Bottom,
            DesiredHeightInDockedMode = 140,
            Content = logControl
        };

        // Restore the log dock item when the LogControl shows a new alarming log message.
        logControl.WhenAnyValue(lc => lc.AlarmingRecordCount)
            .Scan((LastCount: (int?)null, CurrentCount: 0), (state, current) =>
                (LastCount: state.CurrentCount, CurrentCount: current))
            .Where(s => s.CurrentCount > 0 && s.CurrentCount > s.LastCount.GetValueOrDefault(-1))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => { this.RestoreLogControl(); });

        // MeasurementsDockItem always shows the measurements in the pool.
        this._measurementPoolDockItem = new DockItem()
        {
            Header = "Measurements",
            Name = "MeasurementsDockItem",
            State = DockState.Dock,
            SideInDockedMode = DockSide.Left,
            CanClose = false,
            CanDocument = false,
            DesiredWidthInDockedMode = 420,
            Content = new ViewModelViewHost()
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                ViewModel = global::Splat.Locator.Current.GetService<MeasurementPoolViewModel>(),
            }
        };
        // Gives UI automation the same identifier as the item's Name.
        System.Windows.Automation.AutomationProperties.SetAutomationId(this._measurementPoolDockItem,
            "MeasurementsDockItem");

        // ProcessorsDockItem shows created processors.
        this._processorPoolDockItem = new DockItem()
        {
            Header = "Processors",
            Name = "ProcessorsDockItem",
            State = DockState.Dock,
            SideInDockedMode = DockSide.Tabbed,
            TargetNameInDockedMode = this._measurementPoolDockItem.Name,
            CanClose = false,
            CanDocument = false,
            DesiredWidthInDockedMode = 420,
            Content = new ViewModelViewHost()
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                ViewModel = global::Splat.Locator.Current.GetService<ProcessorPoolViewModel>(),
            }
        };
        // The processors item docks as a tab beside the measurements item through
        // TargetNameInDockedMode. Init clears that target briefly while it writes the processor
        // layout file.
        System.Windows.Automation.AutomationProperties.SetAutomationId(this._processorPoolDockItem,
            "ProcessorsDockItem");

        // HomeTabDockItem shows the ChannelOverviewView.
        this._channelOverviewDockItem = new DockItem()
        {
            Header = "Home",
            HeaderTemplate = Application.Current.Resources["HomeTabHeader"] as DataTemplate,
            Name = "HomeTab",
            State = DockState.Document,
            SideInDockedMode = DockSide.Tabbed,
            CanClose = false,
            CanDragTab = false,
            CanDrag = false,
            CanFloat = false,
            CanDock = false,
            DesiredWidthInDockedMode = 600,
            Content = new PatchedViewModelViewHost()
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                ViewModel = global::Splat.Locator.Current.GetService<HomeTabViewModel>()
            }
        };
        // The home tab is pinned in the document container. It also has close, drag, float and
        // dock turned off.
        DocumentContainer.SetAllowPin(this._channelOverviewDockItem, true);
        DocumentContainer.SetShowPin(this._channelOverviewDockItem, true);
        DocumentContainer.SetIsPinned(this._channelOverviewDockItem, true);
    }

    /// <summary>
    /// Calling again with the manager already stored does nothing. The steps run in order:
    /// handlers, empty ItemsSource, fixed items, saved default files, subscriptions, and finally
    /// the workspace layout.
    /// </summary>
    public async Task Init(DockingManager dockingManager)
    {
        if (this._dockingManager == dockingManager)
            return;

        this._dockingManager = dockingManager;
        this._measurementPoolViewModel = global::Splat.Locator.Current.GetService<MeasurementPoolViewModel>();

        this._dockingManager.DockStateChanged += this.DockStateChanged;
        this._dockingManager.WindowActivated += this._dockingManager_WindowActivated;
        this._dockingManager.ActiveWindowChanged += this._dockingManager_ActiveWindowChanged;

        // New measurement documents are appended after the existing tabs.
        this._dockingManager.DocContainer.AddTabDocumentAtLast = true;
        // The other methods insert into, remove from and reorder this collection. Every dock item
        // shown by the manager lives here.
        this._dockingManager.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<DockItem>();
        // Fills the empty collection with the home, log, measurements and processors items before
        // the layout files are written.
        this.SetInitialLayout();

        // Initialize application special folder (in AppData) if not yet existing,
        // to prevent failing saving of default layouts.
        Directory.CreateDirectory(this._siDirectory.ApplicationSpecialFolder);

        // Saving initial layout
        string tmpTargetForProcessorsDockItem = this._processorPoolDockItem.TargetNameInDockedMode;
        // The processor layout file is written while the processors item has no target name. The
        // target is then put back before the default layout is saved, so the two files come from
        // the same layout apart from that target.
        this._processorPoolDockItem.TargetNameInDockedMode = "";
        this._dockingManager.SaveDockState(this._siDirectory.ProcessorLayoutFilePath); // processor layout
        this._processorPoolDockItem.TargetNameInDockedMode = tmpTargetForProcessorsDockItem;
        this._dockingManager.SaveDockState(this._siDirectory.DefaultLayoutFilePath); // default layout

        // Connect first delivers the measurements already in the pool. AutoRefresh re-checks the
        // IsOpen filter whenever IsOpen changes. A measurement that passes the filter gets a dock
        // item through OpenMeasurement, and one that leaves it is hidden through HideMeasurement,
        // both on the main thread.
        this._storage.MeasurementPool.Connect()
            .AutoRefresh(x => x.Configuration.IsOpen)
            .Filter(m => m.Configuration.IsOpen)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .OnItemRemoved(this.HideMeasurement)
            .OnItemAdded(this.OpenMeasurement)
            .Subscribe();

        // Whenever the pool's selected mini view model refers to an open measurement, that
        // measurement's window is activated. Its dock item name is the configuration Id.
        this._measurementPoolViewModel.WhenAnyValue(x => x.MeasurementMiniViewModel)
            .Where(m => m is { Measurement.Configuration.IsOpen: true})
            .Subscribe(m => { this.ActivateMeasurementWindow(m!.Measurement); });

        // The rest of Init runs as a later continuation, after the caller has regained control.
        await Task.Yield();
        // Loads the workspace layout before _isInitialized is set.
        LoadLayout();
        this._isInitialized = true;
    }

    private void _dockingManager_ActiveWindowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Assume windows to be activated when a measurement <see cref="ContentControl" /> in a <see cref="DockItem" />
    /// describes an event and select the corresponding measurement in that case if it is not selected already.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void _dockingManager_WindowActivated(object sender, RoutedEventArgs e)
    {
        // Selection is skipped while TileDocuments floats windows. It also happens only when the
        // activated window shows a measurement other than the one already selected, so repeated
        // activations do not select again.
        if (!this._suppressSelectActiveMeasurement
            && e.OriginalSource is ContentControl { Content: ViewModelViewHost { ViewModel: MeasurementViewModel measurementView } })
        {
            // Possibly select the measurement, this call also may result in the measurement being loaded into a processor
            if (this._measurementPoolViewModel.MeasurementMiniViewModel?.Measurement != measurementView.Measurement)
            {
                this._measurementPoolViewModel.SelectActiveMeasurement(measurementView.Measurement);
            }
        }
    }

    /// <summary>
    /// The sender is cast directly, so every sender is expected to be a ContentControl.
    /// </summary>
    private void DockStateChanged(FrameworkElement sender, DockStateEventArgs e)
    {
        var contentControl = (ContentControl)sender;

        // Only measurement windows that start floating after Init are placed on the cascade.
        if (e is { NewState: DockState.Float }
            && this._isInitialized
            && IsMeasurementDockItem(contentControl))
        {
            // Sets the floating rectangle before the floating window's own properties are changed
            // below.
            this.PlaceMeasurementWindow(contentControl);

            // Removing the floating window from the topmost list (to be behind the main LorbeLix.Main window)
            var floatingWindow = contentControl.GetVisualParent<NativeFloatWindow>();
            // The changes are queued on the window's dispatcher, so they run after this handler
            // returns rather than inside it. Clearing the owner and Topmost lets the window sit
            // behind the main window, and it gets its own taskbar entry.
            floatingWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                floatingWindow.Topmost = false;
                floatingWindow.Owner = null; // remove any existing owner
                floatingWindow.ShowInTaskbar = true;
            }));
        }

        // If the state is set to DockState.Hidden, the contentControl is removed from its DockItem.
        // This means that the parent (if exists) has to be empty if the measurement window is closed.
        if (e.NewState == DockState.Hidden && IsMeasurementDockItem(contentControl))
        {
            // The item leaves ItemsSource and its view model is disposed. Clearing IsOpen then
            // drops the measurement from the filtered pool stream.
            this.RemoveMeasurementDockItem(contentControl);
        }
    }

    /// <summary>
    /// Each float uses a window two thirds of the screen's working area in size, offset by one of
    /// six cascade steps. Example with a 1920x1080 working area: the window is 1280x720 and the
    /// offsets start at (384,180). The steps are 51 across and 36 down, so the sixth window sits at
    /// (639,360), and the seventh wraps back to the first position.
    /// </summary>
    private void PlaceMeasurementWindow(ContentControl contentControl)
    {
        // Without a main window there is no screen to measure, so nothing is placed.
        if (Window.GetWindow(this._dockingManager) is not { } mainWindow)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        // The working area comes from the WinForms screen that holds the main window, measured in
        // device pixels.
        var screenRectangle = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle).WorkingArea;

        int maxHeight = (int)Math.Floor(screenRectangle.Height * 2.0 / 3.0);
        int maxWidth = (int)Math.Floor(screenRectangle.Width * 2.0 / 3.0);
        int minHeightOffset = (int)Math.Floor(screenRectangle.Height / 6.0);
        int minWidthOffset = (int)Math.Floor(screenRectangle.Width / 5.0);
        int heightStep = (int)Math.Floor((screenRectangle.Height - maxHeight - minHeightOffset) / 5.0);
        int widthStep = (int)Math.Floor((screenRectangle.Width - maxWidth - minWidthOffset) / 5.0);

        // The counter modulo 6 picks the step, from 0 to 5. It is reset by TileDocuments.
        var deltaY = (this._floatingCascadeCounter % 6) * heightStep + minHeightOffset;
        var deltaX = (this._floatingCascadeCounter % 6) * widthStep + minWidthOffset;
        this._floatingCascadeCounter++;

        var windowRectY = screenRectangle.Top + deltaY;
        var windowRectX = screenRectangle.Left + deltaX;

        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(mainWindow);
        // Device-pixel values are divided by the DPI scale to get WPF units. At 150% scaling, an X
        // offset of 384 becomes 256.
        var rect = new Rect(windowRectX / dpi.DpiScaleX, windowRectY / dpi.DpiScaleY, maxWidth / dpi.DpiScaleX, maxHeight / dpi.DpiScaleY);
        DockingManager.SetFloatingWindowRect(contentControl, rect);
    }

    /// <summary>
    /// Measurement windows are the ones whose content is a ViewModelViewHost holding a
    /// MeasurementViewModel.
    /// </summary>
    private static bool IsMeasurementDockItem(ContentControl contentControl)
    {
        return contentControl.Content is ViewModelViewHost
        {
            ViewModel: MeasurementViewModel
        };
    }

    private void RemoveMeasurementDockItem(ContentControl contentControl)
    {
        var measurementViewHost = ((ViewModelViewHost)contentControl.Content);
        var measurementViewModel =
            (MeasurementViewModel)measurementViewHost.ViewModel
                .NotNull();

        // DockItem in docking manager containing the measurement view with the passed content control.
        var dockItem = this._dockingManager.ItemsSource.FirstOrDefault(item =>
            item.Content.Parent == contentControl);

        if (dockItem != null)
        {
            this._dockingManager.ItemsSource.Remove(dockItem);
        }
        else
        {
            Checker.ShouldNotBeHere(
                $"Found no dock item for {measurementViewModel.Measurement.Configuration.Name}.");
        }

        // The view only exists once the host has created it. When it is missing, only a trace is
        // logged and the chart view is not disposed.
        if (measurementViewHost.Content != null)
        {
            ((MeasurementView)measurementViewHost.Content)._chartsView.Dispose();
        }
        else
        {
            Context.Logger.LogTrace(
                $"Measurement view host content not yet set. Dispose of measurement view not possible.");
        }

        // When this hidden state came from HideMeasurement, the item is already gone from
        // ItemsSource, so that later HideMeasurement call finds nothing and does nothing.
        measurementViewModel.Measurement.Configuration.IsOpen = false;

        measurementViewModel.Dispose();
    }

    /// <summary>
    /// Resetting the counter starts the tiled windows at the first cascade position.
    /// </summary>
    public void TileDocuments()
    {
        this._floatingCascadeCounter = 0; // reset

        // Each SetState to Float below raises DockStateChanged, and can raise window activation,
        // for every tile. The flag blocks selection until the loop ends.
        this._suppressSelectActiveMeasurement = true; // needed to prevent onSelectedMeasurementChanging
        var tiles = Tiler.GetTiles(this._dockingManager);
        MeasurementViewModel? measurementViewModel = null;
        foreach (var tile in tiles)
        {
            if (tile is ContentControl { Content: ViewModelViewHost { ViewModel: MeasurementViewModel viewModel}})
            {
                // Runs synchronously at Loaded priority on the tile's dispatcher.
                tile.Dispatcher.Invoke(() => { DockingManager.SetState(tile, DockState.Float); },
                    System.Windows.Threading.DispatcherPriority.Loaded);
                // Keeps the last measurement tile, which is the one selected after the loop.
                measurementViewModel = viewModel;
            }
        }
        this._suppressSelectActiveMeasurement = false;
        if (measurementViewModel != null)
        {
            this._measurementPoolViewModel.SelectActiveMeasurement(measurementViewModel.Measurement);
        }
    }

    /// <summary>
    /// Returns every measurement tile to document tabs. Tiles that do not show a measurement keep
    /// their state.
    /// </summary>
    public void TabDocuments()
    {
        var tiles = Tiler.GetTiles(this._dockingManager);
        foreach (var tile in tiles)
        {
            if (tile is ContentControl contentControl
                && contentControl.Content is ViewModelViewHost { ViewModel: MeasurementViewModel})
            {
                DockingManager.SetState(tile, DockState.Document);
            }
        }
    }

    /// <summary>
    /// The detailed view is switched on only if the home tab's host has already created its
    /// HomeTabView.
    /// </summary>
    public void ActivateHomeTabDetailedView()
    {
        this._dockingManager.ActivateWindow("HomeTab");
        if (this._channelOverviewDockItem.Content is ViewModelViewHost { Content: HomeTabView homeTabView })
        {
            homeTabView._showDetails.IsOn = true;
        }
    }

    /// <summary>
    /// The order of the calls decides the order in the collection. On an empty collection the
    /// result is Home, Log, Measurements, Processors. The log is restored first and then hidden
    /// again when there are no alarming records.
    /// </summary>
    public void SetInitialLayout()
    {
        RestoreLogControl();
        if (global::Splat.Locator.Current.GetService<LogControl>().AlarmingRecordCount == 0)
        {
            this._logDockItem.State = DockState.Hidden;
        }

        RestoreSidePanel();
        RestoreChannelOverview();

        OpenDeviceOverview();
    }

    public void SetDefaultLayout()
    {
        SetLayout(this._siDirectory.DefaultLayoutFilePath);
    }

    public void SetProcessorLayout()
    {
        SetLayout(this._siDirectory.ProcessorLayoutFilePath);
    }

    /// <summary>
    /// The fixed items are reinserted first so the file can refer to them. Measurement items loaded
    /// from the file are then turned back into document tabs.
    /// </summary>
    private void SetLayout(string layoutFilePath)
    {
        SetInitialLayout();
        this._dockingManager.LoadDockState(layoutFilePath);
        this.TabDocuments();
    }

    /// <summary>
    /// Also called from the constructor's alarm subscription, which can fire before Init, so a
    /// missing manager returns early.
    /// </summary>
    public void RestoreLogControl()
    {
        if (this._dockingManager is null)
            return;

        if (!this._dockingManager.ItemsSource.Contains(this._logDockItem))
            this._dockingManager.ItemsSource.Insert(0, this._logDockItem);

        // Only hidden states are changed; a floating or document log keeps its state.
        if (this._logDockItem.State is DockState.AutoHidden or DockState.Hidden)
            this._logDockItem.State = DockState.Dock;
    }

    public void ActivateMeasurementPoolDockItem()
    {
        this._dockingManager.ActivateWindow(this._measurementPoolDockItem.Name);
    }

    /// <summary>
    /// The casts are direct. While the host has no content yet this returns null, and content of
    /// any other type throws InvalidCastException.
    /// </summary>
    public MeasurementPoolView TryGetMeasurementPoolView()
    {
        return (MeasurementPoolView)((ViewModelViewHost)this._measurementPoolDockItem.Content).Content;
    }

    public void RestoreSidePanel()
    {
        // Uses the log item's index. When the log is absent, IndexOf gives -1 and the measurements
        // item goes to index 0.
        var channelOverviewDockItemIndex = this._dockingManager.ItemsSource.IndexOf(this._logDockItem);
        if (!this._dockingManager.ItemsSource.Contains(this._measurementPoolDockItem))
            this._dockingManager.ItemsSource.Insert(channelOverviewDockItemIndex + 1, this._measurementPoolDockItem);
        if (this._measurementPoolDockItem.State != DockState.Dock)
            this._measurementPoolDockItem.State = DockState.Dock;
        // The processors item is inserted right after the measurements item, and both are forced
        // back to Dock.
        var measurementsDockItemIndex = this._dockingManager.ItemsSource.IndexOf(this._measurementPoolDockItem);
        if (!this._dockingManager.ItemsSource.Contains(this._processorPoolDockItem))
            this._dockingManager.ItemsSource.Insert(measurementsDockItemIndex + 1, this._processorPoolDockItem);
        if (this._processorPoolDockItem.State != DockState.Dock)
            this._processorPoolDockItem.State = DockState.Dock;
    }

    public void OpenDeviceOverview()
    {
        this._dockingManager.ActivateWindow(this._channelOverviewDockItem.Name);
    }

    /// <summary>
    /// Whatever state the home tab had, it ends as an activated Document.
    /// </summary>
    private void RestoreChannelOverview()
    {
        if (!this._dockingManager.ItemsSource.Contains(this._channelOverviewDockItem))
            this._dockingManager.ItemsSource.Insert(0, this._channelOverviewDockItem);
        if (this._channelOverviewDockItem.State is DockState.AutoHidden or DockState.Hidden)
            this._channelOverviewDockItem.State = DockState.Dock;

        this._channelOverviewDockItem.State = DockState.Document;
        this._dockingManager.ActivateWindow(this._channelOverviewDockItem.Name);
    }

    private void ActivateMeasurementWindow(IMeasurement measurement)
    {
        this._dockingManager.ActivateWindow(measurement.Configuration.Id);
    }

    /// <summary>
    /// The dock item name is the configuration Id, or empty if the Id is null.
    /// ActivateMeasurementWindow relies on this name. Each call creates a new MeasurementViewModel,
    /// which RemoveMeasurementDockItem disposes.
    /// </summary>
    private void OpenMeasurement(IMeasurement measurement)
    {
        var commitedDockItem = new DockItem()
        {
            Name = measurement.Configuration.Id ?? "",
            // not bindable, confirmed with Syncfusion
            State = DockState.Document,
            CanDragTab = false,
            CanDock = false,
            CanMinimize = true,
            CanFloatMaximize = true,
            CanMaximize = true,
            ShowInTaskbar = true,
            DockAbility = DockAbility.None,
            Content = new PatchedViewModelViewHost()
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                ViewModel = new MeasurementViewModel(measurement, this._telemetryService)
            }
        };
        // A one-way binding to the configuration's Name keeps the tab header up to date when the
        // measurement is renamed.
        System.Windows.Data.BindingOperations.SetBinding(commitedDockItem, DockItem.HeaderProperty, new System.Windows.Data.Binding("Name") { Source = measurement.Configuration, Mode = System.Windows.Data.BindingMode.OneWay });
        this._dockingManager.ItemsSource.Add(commitedDockItem);
    }

    /// <summary>
    /// Find the <see cref="DockItem"/> containing the <see cref="MeasurementViewModel"/> of the given <see cref="IMeasurement"/>.
    /// </summary>
    /// <param name="measurement"></param>
    /// <returns>The found <see cref="DockItem"/> or null if not found</returns>
    private DockItem? FindDockItem(IMeasurement measurement)
    {
        DockItem? foundDockItem = null;
        foreach (var child in this._dockingManager.ItemsSource)
        {
            if (child.Content is ViewModelViewHost
                {
                    ViewModel: MeasurementViewModel measurementViewModel
                }
                && measurementViewModel.Measurement == measurement)
            {
                Checker.ShouldBe(foundDockItem is null);
                foundDockItem = child;
            }
        }

        return foundDockItem;
    }

    /// <summary>
    /// Does nothing when no item is found. Otherwise the Hidden state leads to removal in
    /// DockStateChanged.
    /// </summary>
    public void HideMeasurement(IMeasurement measurement)
    {
        var foundDockItem = FindDockItem(measurement);
        if (foundDockItem != null)
            foundDockItem.State = DockState.Hidden;
    }

    /// <summary>
    /// Writes the same state to both files. The special file is also the rollback copy that
    /// LoadLayout restores on failure.
    /// </summary>
    public void SaveLayout()
    {
        this._dockingManager.SaveDockState(this._siDirectory.LayoutFilePath);
        this._dockingManager.SaveDockState(this._siDirectory.SpecialLayoutFilePath);
    }

    public void LoadLayout()
    {
        // With no saved file, or a file whose text lacks the processors item name, the current
        // layout is kept.
        if (!File.Exists(this._siDirectory.LayoutFilePath)) return;

        // Check if workspace includes ProcessorsDockItem because then we use
        // another layout mechanism
        if (!File.ReadAllText(this._siDirectory.LayoutFilePath).Contains("<Name>ProcessorsDockItem</Name>")) return;

        try
        {
            // save current layout, in case something goes wrong we rollback
            this._dockingManager.SaveDockState(this._siDirectory.SpecialLayoutFilePath);
            var savedDockedItems = GetLayoutDockItemsNamesList();

            // Repeated names, for example two LogDockItem entries, stop loading before the
            // collection is touched.
            if (!(savedDockedItems.Count == savedDockedItems.Distinct().Count()))
            {
                MessagingInteractions.ShowASubtleNotification("The saved application layout is corrupted and was not loaded. Please adjust the layout again and save the workspace.",
                    NotificationSeverity.Warning,
                    visibleTimeMilliseconds: null,
                    allowClose: true);
                return;
            }

            // Items present now but not named in the file. RearrangeDockItems drops them, and they
            // are added back after the file is loaded.
            var illegalDockItems = this._dockingManager.ItemsSource.Where(child => !savedDockedItems.Contains(child.Name)).ToList();

            // the non existing DockItems have to be excluded, otherwise sf throws an exception
            var missingDockItems = savedDockedItems.Except(this._dockingManager.ItemsSource.Select((child => child.Name))).ToList();

            // the order in _dockingManager.ItemsSource must match the one from the layout file, so we can load it correct
            RearrangeDockItems(savedDockedItems);

            // load saved Tabs
            this._dockingManager.LoadDockState(this._siDirectory.LayoutFilePath);

            // add missing DockItems that are not part of the workspace
            if (illegalDockItems.Any())
            {
                // Appended after loading, so they keep whatever state they already had.
                foreach (var dockItem in illegalDockItems) this._dockingManager.ItemsSource.Add(dockItem);
            }
        }
        catch (Exception ex)
        {
            MessagingInteractions.HandleExceptionNonIntrusive(ex);
            // Restores the layout saved at the start of the try block.
            this._dockingManager.LoadDockState(this._siDirectory.SpecialLayoutFilePath);
        }
    }

    /// <summary>
    /// Re-arranges the saved _dockingManager.ItemsSource according to the specified list of dock item names
    /// </summary>
    /// <param name="savedDockedItems">the list of dock item names the returned list should be arranged according to</param>
    private void RearrangeDockItems(IEnumerable<string> savedDockedItems)
    {
        var dockedItemNames = this._dockingManager.ItemsSource.Select((child => child.Name)).ToList();
        var indices = savedDockedItems.Select(item => dockedItemNames.IndexOf(item)).ToList();
        // Names that have no current item (here -1) are dropped.
        indices.RemoveAll(index => index < 0);

        // sort the current dock items in the required order
        var dockItemCollection = indices.Select(i => this._dockingManager.ItemsSource[i]).ToList();

        this._dockingManager.ItemsSource.Clear();

        foreach (var dockItem in dockItemCollection)
        {
            this._dockingManager.ItemsSource.Add(dockItem);
        }
    }

    /// <summary>
    /// Returns the Name text of each DockingParams child of the root, in file order, and skips
    /// other children. A DockingParams without a Name child throws when InnerText is read, and that
    /// error reaches LoadLayout's catch.
    /// </summary>
    private List<string> GetLayoutDockItemsNamesList()
    {
        var xmlDocument = new XmlDocument();
        xmlDocument.Load(this._siDirectory.LayoutFilePath);

        // we can assume that layout root name is ArrayOfDockingParams, otherwise the whole file format isn't valid
        if (xmlDocument.DocumentElement!.Name != "ArrayOfDockingParams")
        {
            // A different root ends loading through LoadLayout's catch, which reloads the rollback
            // copy.
            throw new Exception("File format incorrect!");
        }

        if (!xmlDocument.HasChildNodes)
            throw new FriendlyException("Saved layout is empty!");

        // create a list with the ordered DockItem Names
        var listOfOrderedDockItems = new List<string>(xmlDocument.DocumentElement!.ChildNodes.Count);

        foreach (XmlNode childNode in xmlDocument.DocumentElement!.ChildNodes)
        {
            if (childNode.Name == "DockingParams")
                listOfOrderedDockItems.Add(childNode.SelectSingleNode("Name")!.InnerText!);
        }

        return listOfOrderedDockItems;
    }

    /// <summary>
    /// Labels each item for a summary and pairs it with its state. Measurements give their ApiName,
    /// and other view models give their type name without "ViewModel", so ProcessorPoolViewModel
    /// becomes ProcessorPool. A host without a view model gives its own type name, other content
    /// gives its type name, and null content gives Unknown.
    /// </summary>
    public static IList<(string, DockState)> GetDockingItemsOverview()
    {
        return Instance._dockingManager.ItemsSource
            .Select(item =>
            {
                return (item.Content switch
                {
                    ViewModelViewHost viewModelViewHost => viewModelViewHost.ViewModel switch
                    {
                        MeasurementViewModel measurementView => measurementView.Measurement.Description.ApiName,
                        not null => viewModelViewHost.ViewModel.GetType().Name.Replace("ViewModel", string.Empty),
                        null => viewModelViewHost.GetType().Name,
                    },
                    not null => item.Content.GetType().Name,
                    _ => "Unknown",
                }, item.State);
            })
            .ToList();
    }

    /// <summary>
    /// Set only during TileDocuments' loop and read by the window-activated handler.
    /// </summary>
    private bool _suppressSelectActiveMeasurement;
}
