/*
 * Keeps one shared docking setup for the main window. The single instance builds the fixed panels
 * (log, measurement list, processor list, home tab) in its constructor, and Init attaches them to
 * a DockingManager that starts with an empty item collection. Init subscribes to the measurement
 * pool, so each measurement whose configuration turns open gets a document tab and each one that
 * closes is hidden. It then loads the saved layout and only afterwards marks the service
 * initialized. Dock state events come back here: hiding a measurement tab removes and disposes it,
 * and floating one places it in a cascade. Layouts are XML files that are checked for duplicate
 * names before loading, with a snapshot saved first to fall back on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Xml;
using DynamicData;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.DashboardViews;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Measurements.Base;
using LorbeLix.MeasurementViews;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.ViewModels;
using LorbeLix.Widgets;
using Splat;
using Syncfusion.Windows.Tools.Controls;
using Application = System.Windows.Application;

namespace LorbeLix.Utilities;

public sealed class DockingHelperService
{
    /// <summary>
    /// Set only after Init's first LoadLayout. Until then DockStateChanged does not cascade
    /// floating measurement windows, so windows floated while the saved layout loads keep the
    /// rectangle the layout gives them.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// These locator lookups run when the singleton is first created, so the services must be
    /// registered before Instance is first read.
    /// </summary>
    private ITelemetryService _telemetryService = Locator.Current.GetService<ITelemetryService>();
    private DockingManager _dockingManager;
    private MeasurementStorage _storage = Locator.Current.GetService<MeasurementStorage>();
    private SiDirectory _siDirectory = Locator.Current.GetService<SiDirectory>();
    /// <summary>
    /// Resolved in Init rather than at construction, so it is null until Init has run.
    /// </summary>
    private MeasurementPoolViewModel _measurementPoolViewModel;
    private readonly DockItem _logDockItem;
    private readonly DockItem _measurementPoolDockItem;
    private readonly DockItem _processorPoolDockItem;
    private readonly DockItem _channelOverviewDockItem;
    /// <summary>
    /// The same string is the DockItem name, the name passed to ActivateWindow, and the value
    /// searched for in the layout XML by IsShownInLayout.
    /// </summary>
    private const string DashboardDockItemName = "DashboardTab";
    /// <summary>
    /// Null while no dashboard tab exists. AddDashboard fills it, and hiding the dashboard tab
    /// clears it so the next OpenDashboard builds a fresh item.
    /// </summary>
    private DockItem? _dashboardDockItem;
    /// <summary>
    /// Counts measurement windows placed by PlaceMeasurementWindow. Only its value modulo 6 is
    /// used, so positions repeat every six windows; TileDocuments resets it to 0.
    /// </summary>
    private int _floatingCascadeCounter;
    /// <summary>
    /// True only while TileDocuments floats tiles, so the window activations those moves raise do
    /// not change the selected measurement.
    /// </summary>
    private bool _suppressSelectActiveMeasurement;

    /// <summary>
    /// Created on first access of Instance, which runs the constructor and its locator lookups at
    /// that moment.
    /// </summary>
    public static DockingHelperService Instance { get; } = new();

    private DockingHelperService()
    {
        // This control becomes the log panel's content, and its AlarmingRecordCount drives the
        // automatic reopening set up below.
        var logControl = Locator.Current.GetService<LogControl>();

        _logDockItem = new DockItem
        {
            Header = "Log viewer",
            Name = "LogDockItem",
            State = DockState.Dock,
            SideInDockedMode = DockSide.Bottom,
            DesiredHeightInDockedMode = 140,
            Content = logControl,
        };

        // Restore lower DockPart if new alarming messages are received
        logControl.WhenAnyValue(lc => lc.AlarmingRecordCount)
            .Scan((CurrentCount: (int?)null, NewCount: 0), (state, current) => (CurrentCount: state.NewCount, NewCount: current))
            .Where(s => s.NewCount > 0 && s.NewCount > (s.CurrentCount ?? -1))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ =>
            {
                // Scan pairs each count with the one before it, seeded with 0. For counts 0, 2, 2,
                // 1, 3 the pairs are (0,0), (0,2), (2,2), (2,1), (1,3), so the panel is restored
                // on 2 and on 3 only, i.e. whenever the count rises. Before Init,
                // RestoreLogControl returns early because no manager is set.
                RestoreLogControl();
            });

        _measurementPoolDockItem = new DockItem
        {
            Header = "Measurements",
            Name = "MeasurementsDockItem",
            State = DockState.Dock,
            SideInDockedMode = DockSide.Left,
            CanClose = false,
            CanDocument = false,
            DesiredWidthInDockedMode = 420,
            Content = new ViewModelViewHost
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                ViewModel = Locator.Current.GetService<MeasurementPoolViewModel>(),
            },
        };
        // The automation id gives UI automation a stable handle that does not depend on the header
        // text.
        AutomationProperties.SetAutomationId(_measurementPoolDockItem, "MeasurementsDockItem");

        // The processors panel is tabbed onto the measurements panel through
        // TargetNameInDockedMode. Init clears this target briefly to write the processor layout,
        // then puts it back.
        _processorPoolDockItem = new DockItem
        {
            Header = "Processors",
            Name = "ProcessorsDockItem",
            State = DockState.Dock,
            SideInDockedMode = DockSide.Tabbed,
            TargetNameInDockedMode = "MeasurementsDockItem",
            CanClose = false,
            CanDocument = false,
            DesiredWidthInDockedMode = 420,
            Content = new ViewModelViewHost
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                ViewModel = Locator.Current.GetService<ProcessorPoolViewModel>(),
            },
        };
        AutomationProperties.SetAutomationId(_processorPoolDockItem, "ProcessorsDockItem");

        // The home tab is a document the user cannot close, drag, float or dock.
        // RestoreChannelOverview re-inserts it at index 0 whenever it is missing from the item
        // collection.
        _channelOverviewDockItem = new DockItem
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
            Content = new PatchedViewModelViewHost
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                ViewModel = Locator.Current.GetService<HomeTabViewModel>(),
            },
        };
        // The home tab is allowed a pin, shows it, and starts pinned in the document container.
        DocumentContainer.SetAllowPin(_channelOverviewDockItem, true);
        DocumentContainer.SetShowPin(_channelOverviewDockItem, true);
        DocumentContainer.SetIsPinned(_channelOverviewDockItem, true);
    }

    /// <summary>
    /// Returns at once when given the manager it already holds. The steps must run in order: the
    /// handlers are attached and the item collection is set before the initial layout is built,
    /// both layouts are written from that state, and only then is the saved layout loaded.
    /// </summary>
    public async Task Init(DockingManager dockingManager)
    {
        if (_dockingManager == dockingManager) return;

        _dockingManager = dockingManager;
        DocumentGroupSizeGuard.Enable();
        _measurementPoolViewModel = Locator.Current.GetService<MeasurementPoolViewModel>();

        // Register event handlers
        _dockingManager.DockStateChanging += DockStateChanging;
        _dockingManager.DockStateChanged += DockStateChanged;
        _dockingManager.WindowActivated += _dockingManager_WindowActivated;
        _dockingManager.ActiveWindowChanged += _dockingManager_ActiveWindowChanged;
        ((DocumentContainer)_dockingManager.DocContainer).AddTabDocumentAtLast = true;

        // essential that the ItemSource to be set before dock state is loaded. Otherwise first opened measurement will open in a separate window
        _dockingManager.ItemsSource = new ObservableCollection<DockItem>();

        // docking manager needs to be loaded for this to work
        SetInitialLayout();

        // The layout files are written into this folder right below, so it must exist first;
        // CreateDirectory does nothing if it is already there.
        Directory.CreateDirectory(_siDirectory.ApplicationSpecialFolder);

        // save default layout file
        var processorTargetNameTemp = _processorPoolDockItem.TargetNameInDockedMode;
        _processorPoolDockItem.TargetNameInDockedMode = ""; // save with processor in its own tab by default
        // The processor layout is written while the processors panel has no tab target. The
        // default layout is written after the target is restored, so it keeps the two pool panels
        // tabbed together.
        TrySaveDockState(_siDirectory.ProcessorLayoutFilePath);
        _processorPoolDockItem.TargetNameInDockedMode = processorTargetNameTemp;
        // SetDefaultLayout later reloads this file, which holds exactly the state SetInitialLayout
        // produced.
        TrySaveDockState(_siDirectory.DefaultLayoutFilePath);

        // Add and remove DockItems for opened and closed measurements
        _storage.MeasurementPool.Connect()
            .AutoRefresh(x => x.Configuration.IsOpen)
            .Filter(m => m.Configuration.IsOpen)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .OnItemRemoved(m => HideMeasurement(m), true)
            .OnItemAdded(m => OpenMeasurement(m))
            .Subscribe();

        // raise mini window needs to be subscribed to not trigger closed lower window
        _measurementPoolViewModel.WhenAnyValue(x => x.MeasurementMiniViewModel)
            .Where(m => m != null && m.Measurement.Configuration.IsOpen)
            .Subscribe(m => ActivateMeasurementWindow(m.Measurement));

        // Yielding gives the dispatcher a turn to finish loading the manager before LoadLayout
        // reorders and reloads items. The pool subscriptions above are already in place by then.
        await Task.Yield(); // Ensure that dockingmanager is loaded

        LoadLayout();
        // Set after LoadLayout, so floating windows restored from the file are not moved by
        // PlaceMeasurementWindow.
        _isInitialized = true;


        var dashboardVm = Locator.Current.GetService<DashboardViewModel>();
        // If the user has any sections in the dashboard, we show the dashboard tab by default.
        if (dashboardVm.Sections.Count > 0)
        {
            OpenDashboard();
        }

        // If the user adds a new tile to the dashboard, we show the dashboard tab by default.
        dashboardVm.TileAdded.Subscribe(_ => OpenDashboard());
    }

    private void _dockingManager_ActiveWindowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    private void _dockingManager_WindowActivated(object sender, RoutedEventArgs e)
    {
        // When a floating window is being dragged around, it yields a window activated event.
        // That event should not lead to a change in active measurements.
        // Testing the window that has been clicked to make it active. There could be nicer ways of doing this.
        if (_suppressSelectActiveMeasurement) return;
        // Only activations whose source is a content control hosting a MeasurementViewModel change
        // the selection; the home tab, dashboard and side panels are ignored.
        if (e.OriginalSource is not ContentControl {Content: ViewModelViewHost {ViewModel: MeasurementViewModel measurementVm}}) return;

        // workaround to suppress meas mini being set again from source in MeasurementPoolViewModel  => cyclic dependency
        if (_measurementPoolViewModel.MeasurementMiniViewModel?.Measurement != measurementVm.Measurement)
        {
           // The call is skipped when the mini view already shows this measurement. Init's
           // subscription turns a new mini view model into ActivateMeasurementWindow, which can
           // raise another activation here.
           _measurementPoolViewModel.SelectActiveMeasurement(measurementVm.Measurement);
        }
    }

    /// <summary>
    /// Only a float-to-other transition matters: the element is leaving a floating window that may
    /// still hold other tabs.
    /// </summary>
    private static void DockStateChanging(FrameworkElement sender, DockStateChangingEventArgs e)
    {
        if (e.PresentState == DockState.Float && e.TargetState != DockState.Float)
        {
            HandOverPrimaryElement(sender);
        }
    }

    /// <summary>
    /// Looks up the floating window whose primary element is the leaving one. If that window hosts
    /// tabs, the first other tab that is still floating becomes its primary element. When no window
    /// matches, the window is not a tabbed host, or no floating tab remains, nothing changes.
    /// </summary>
    private static void HandOverPrimaryElement(FrameworkElement leavingElement)
    {
        var floatingWindow = Application.Current.Windows
            .OfType<NativeFloatWindow>()
            .FirstOrDefault(w => w.PrimaryElement == leavingElement);

        if (floatingWindow?.InternalDataContext is not DockedElementTabbedHost host) return;

        var next = host.TabChildren
            .FirstOrDefault(tab => tab != leavingElement
                                    && DockingManager.GetState(tab) == DockState.Float);

        if (next != null)
            floatingWindow.SetNewPrimaryElement(next);
    }

    /// <summary>
    /// Does two separate jobs: it cascades measurement windows that become floating, and it removes
    /// items that become hidden.
    /// </summary>
    private void DockStateChanged(FrameworkElement sender, DockStateEventArgs e)
    {
        var contentControl = (ContentControl)sender;
        if (e.NewState == DockState.Float && _isInitialized && IsMeasurementDockItem(contentControl))
        {
            // Runs only after Init and only for measurement tabs, so panels and layout restoring
            // keep their own floating positions.
            PlaceMeasurementWindow(contentControl);
            var floatingWindow = contentControl.GetVisualParent<NativeFloatWindow>();
            // Deferred through BeginInvoke so it runs after the float window has been set up.
            // Clearing Topmost and Owner makes the window an ordinary unowned WPF window, so it no
            // longer stays above the main window or minimizes with it, and it gets its own taskbar
            // entry.
            floatingWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                floatingWindow.Topmost = false;
                floatingWindow.Owner = null;
                floatingWindow.ShowInTaskbar = true;
            });
        }

        // Everything below handles only the Hidden state.
        if (e.NewState != DockState.Hidden) return;

        if (IsMeasurementDockItem(contentControl))
        {
            // Hiding a measurement tab, for example with its close button, removes the tab,
            // disposes its view and marks the measurement closed.
            RemoveMeasurementDockItem(contentControl);
        }
        else if (_dashboardDockItem is not null && ReferenceEquals(contentControl.Content, _dashboardDockItem.Content))
        {
            // Matched by Content because the sender is the content control the manager shows, not
            // the DockItem itself. Clearing the field lets AddDashboard build the tab again later.
            _dockingManager.ItemsSource.Remove(_dashboardDockItem);
            _dashboardDockItem = null;
        }
    }

    // place new window 1/2 of its size and with a shift to the top and left
    private void PlaceMeasurementWindow(ContentControl contentControl)
    {
        // The main window is needed to find the monitor to place the window on and its DPI.
        var window = Window.GetWindow(_dockingManager);
        if (window is null)
        {
            Checker.ShouldNotBeHere();
            return;
        }
        // The WinForms Screen for the main window's handle gives that monitor's working area,
        // which excludes the taskbar, in device pixels.
        var screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        var area = screen.WorkingArea;
        // For a 1920×1080 working area: top start 180, left start 384, window 1280×720, top step
        // floor((1080-720-180)/5)=36, left step floor((1920-1280-384)/5)=51.
        var toppestPosition = (int)Math.Floor((area.Height / 6.0));
        var leftestPosition = (int)Math.Floor((area.Width / 5.0));
        var windowHeight = (int)Math.Floor(area.Height * 2.0 / 3.0);
        var windowWidth = (int)Math.Floor(area.Width * 2.0 / 3.0);
        var topStepSize = (int)Math.Floor((area.Height - windowHeight - toppestPosition) / 5.0);
        var leftStepSize = (int)Math.Floor((area.Width - windowWidth - leftestPosition) / 5.0);
        // Counter values 0 to 5 give tops 180 to 360 and lefts 384 to 639 in that example. At step
        // 5 the window's bottom is exactly 1080 and its right edge 1919, so every position stays
        // inside the working area; the 7th window starts over at step 0.
        var top = (_floatingCascadeCounter % 6) * topStepSize + toppestPosition;
        var left = (_floatingCascadeCounter % 6) * leftStepSize + leftestPosition;
        _floatingCascadeCounter++;
        var topScreenPixel = (area.Top + top);
        var leftScreenPixel = (area.Left + left);
        // Screen values are device pixels, while SetFloatingWindowRect takes WPF units, so
        // positions are divided by the DPI scale; at 150 % a left of 384 becomes 256.
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
        var rect = new System.Windows.Rect(
            leftScreenPixel / dpi.DpiScaleX,
            topScreenPixel / dpi.DpiScaleY,
            windowWidth / dpi.DpiScaleX,
            windowHeight / dpi.DpiScaleY);
        DockingManager.SetFloatingWindowRect(contentControl, rect);
    }

    /// <summary>
    /// A tab counts as a measurement when its content is a view host for a MeasurementViewModel;
    /// every caller in this class uses this test or the same pattern to tell measurements from
    /// panels.
    /// </summary>
    private static bool IsMeasurementDockItem(ContentControl contentControl)
    {
        return contentControl.Content is ViewModelViewHost { ViewModel: MeasurementViewModel };
    }

    /// <summary>
    /// Finds the DockItem whose content sits inside the sender control and removes it, then
    /// disposes the chart view and the view model. Setting IsOpen to false makes the pool
    /// subscription call HideMeasurement, which by then finds no tab and does nothing.
    /// </summary>
    private void RemoveMeasurementDockItem(ContentControl contentControl)
    {
        var measurementViewHost = (ViewModelViewHost)(contentControl.Content);
        var measurementViewModel = (MeasurementViewModel)measurementViewHost.ViewModel.NotNull();
        var dockItem = _dockingManager.ItemsSource.FirstOrDefault(item => item.Content.Parent == contentControl);
        if (dockItem is null)
        {
            Checker.ShouldNotBeHere("Found no dock item for measurement {UserMeasurementName}", [measurementViewModel.Measurement.Configuration.Name]);
        }
        else
        {
            _dockingManager.ItemsSource.Remove(dockItem);            
        }

        // The view host's content may not be created yet, for example for a tab never shown. Then
        // only the view model is disposed and a trace is logged.
        if (measurementViewHost.Content != null)
        {
            ((MeasurementView)measurementViewHost.Content)._chartsView.Dispose();
        }
        else
        {
            Context.Logger.LogTrace("Measurement view host content not yet set. Dispose of measurement view not possible.");
        }

        measurementViewModel.Measurement.Configuration.IsOpen = false;
        // IsOpen is cleared before disposal, so the pool sees the measurement closed before its
        // view model is gone.
        measurementViewModel.Dispose();
    }

    /// <summary>
    /// Floats every measurement tile in the order Tiler returns. Each float raises
    /// DockStateChanged, which places the window with the counter reset here, so the first tile
    /// lands at step 0.
    /// </summary>
    public void TileDocuments()
    {
            _floatingCascadeCounter = 0;
            _suppressSelectActiveMeasurement = true;

            var tiles = Tiler.GetTiles(_dockingManager);
            MeasurementViewModel? lastMeasurementViewModel = null;

            foreach (var tile in tiles)
            {
                if (
                    tile is ContentControl {Content: ViewModelViewHost {ViewModel: MeasurementViewModel measurementViewModel}})
                {
                    // The state change goes through the tile's dispatcher at Loaded priority.
                    tile.Dispatcher.Invoke(() =>
                    {
                        DockingManager.SetState(tile, DockState.Float);
                    }, DispatcherPriority.Loaded);
                    lastMeasurementViewModel = measurementViewModel;
                }
            }

            // Selection is re-enabled before the final call, so only the last floated measurement
            // becomes the active one.
            _suppressSelectActiveMeasurement = false;

            if (lastMeasurementViewModel is not null)
            {
                _measurementPoolViewModel.SelectActiveMeasurement(lastMeasurementViewModel.Measurement);
            }
        }

    /// <summary>
    /// Puts every measurement tile back into the document area. Panels, the home tab and the
    /// dashboard keep their state.
    /// </summary>
    public void TabDocuments()
    {
        var tiles = Tiler.GetTiles(_dockingManager);
        foreach (var tile in tiles)
        {
            if (tile is ContentControl {Content: ViewModelViewHost {ViewModel: MeasurementViewModel _}})
            {
                DockingManager.SetState(tile, DockState.Document);
            }
        }
    }

    public void ActivateHomeTabDetailedView()
    {
        _dockingManager.ActivateWindow("HomeTab");

        // The detail switch can be set only if the home view has already been created; otherwise
        // the method just activates the tab.
        if ((_channelOverviewDockItem.Content as ViewModelViewHost)?.Content is HomeTabView homeTabView)
        {
            homeTabView._showDetails.IsOn = true;
        }
    }

    /// <summary>
    /// Brings back the fixed panels in their docked places. The log is restored first because
    /// RestoreSidePanel inserts after the log's index. The log stays hidden when there are no
    /// alarming records. The home tab is activated last.
    /// </summary>
    public void SetInitialLayout()
    {
        RestoreLogControl();
        var logControl = Locator.Current.GetService<LogControl>();
        if (logControl.AlarmingRecordCount == 0)
        {
            _logDockItem.State = DockState.Hidden;
        }

        RestoreSidePanel();

        RestoreChannelOverview(); // This activates the tab
        OpenDeviceOverview();
    }

    public void OpenDashboard()
    {
        // Reuses the existing dashboard tab if there is one, then activates it by name.
        AddDashboard();
        _dockingManager.ActivateWindow(DashboardDockItemName);
    }

    private void AddDashboard()
    {
        if (_dashboardDockItem is not null)
            return;

        _dashboardDockItem = new DockItem
        {
            Header = "Dashboard",
            Name = DashboardDockItemName,
            State = DockState.Document,
            SideInDockedMode = DockSide.Tabbed,
            Content = new PatchedViewModelViewHost
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                ViewModel = Locator.Current.GetService<DashboardViewModel>(),
            },
        };

        AutomationProperties.SetAutomationId(_dashboardDockItem, DashboardDockItemName);

        _dockingManager.ItemsSource.Add(_dashboardDockItem);
    }

    public void SetDefaultLayout()
    {
        SetLayout(_siDirectory.DefaultLayoutFilePath);
    }

    public void SetProcessorLayout()
    {
        SetLayout(_siDirectory.ProcessorLayoutFilePath);
    }

    /// <summary>
    /// Every open measurement tab stays in the collection while the file is loaded, and
    /// TabDocuments then returns them all to the document area whatever state the file gave them.
    /// </summary>
    private void SetLayout(string layoutFilePath)
    {
        // first set all docks to the default docked state
        SetInitialLayout();
        // with loaded file, move as needed
        _dockingManager.LoadDockState(layoutFilePath);
        // afterwards check all measurements open in documents
        TabDocuments();
    }

    /// <summary>
    /// Re-inserts the log panel at index 0 if it was removed, and re-docks it only from Hidden or
    /// AutoHidden; a floating or document log keeps its state.
    /// </summary>
    public void RestoreLogControl()
    {
        if (_dockingManager is null) return;
        if (!_dockingManager.ItemsSource.Contains(_logDockItem))
            _dockingManager.ItemsSource.Insert(0, _logDockItem);
        if (_logDockItem.State is DockState.Hidden or DockState.AutoHidden)
            _logDockItem.State = DockState.Dock;
    }

    public void ActivateMeasurementPoolDockItem()
    {
        _dockingManager.ActivateWindow(_measurementPoolDockItem.Name);
    }

    public MeasurementPoolView? TryGetMeasurementPoolView()
    {
        return (MeasurementPoolView)((ViewModelViewHost)_measurementPoolDockItem.Content).Content;
    }

    /// <summary>
    /// With the log at index 0, the measurements panel goes to index 1 and the processors panel to
    /// index 2. If the log is missing, IndexOf returns -1 and the measurements panel goes to index
    /// 0. Both panels are forced back to Dock.
    /// </summary>
    public void RestoreSidePanel()
    {
        var index = _dockingManager.ItemsSource.IndexOf(_logDockItem);
        if (!_dockingManager.ItemsSource.Contains(_measurementPoolDockItem))
            _dockingManager.ItemsSource.Insert(index + 1, _measurementPoolDockItem);
        if (_measurementPoolDockItem.State != DockState.Dock) _measurementPoolDockItem.State = DockState.Dock;
        index = _dockingManager.ItemsSource.IndexOf(_measurementPoolDockItem);
        if (!_dockingManager.ItemsSource.Contains(_processorPoolDockItem))
            _dockingManager.ItemsSource.Insert(index + 1, _processorPoolDockItem);
        if (_processorPoolDockItem.State != DockState.Dock) _processorPoolDockItem.State = DockState.Dock;
    }

    public void OpenDeviceOverview()
    {
        _dockingManager.ActivateWindow(_channelOverviewDockItem.Name);
    }

    private void RestoreChannelOverview()
    {
        // This re-adds when it was removed via X
        if (!_dockingManager.ItemsSource.Contains(_channelOverviewDockItem))
            _dockingManager.ItemsSource.Insert(0, _channelOverviewDockItem);
        // Only a hidden or auto-hidden home tab passes through Dock before the unconditional
        // switch to Document below.
        if (_channelOverviewDockItem.State is DockState.Hidden or DockState.AutoHidden)
            _channelOverviewDockItem.State = DockState.Dock;
        _channelOverviewDockItem.State = DockState.Document; // This is needed that it is maximized initially

        _dockingManager.ActivateWindow(_channelOverviewDockItem.Name);
    }

    private void ActivateMeasurementWindow(IMeasurement measurement)
    {
        // Works because OpenMeasurement names each measurement tab after the configuration Id, so
        // the Id is the key between a measurement and its tab.
        _dockingManager.ActivateWindow(measurement.Configuration.Id);
    }

    /// <summary>
    /// Builds a new tab with its own MeasurementViewModel each time a measurement opens;
    /// RemoveMeasurementDockItem disposes that view model. A measurement without an Id gets an
    /// empty name and cannot be activated by ActivateMeasurementWindow.
    /// </summary>
    private void OpenMeasurement(IMeasurement measurement)
    {
        var dockItem = new DockItem
        {
            Name = measurement.Configuration.Id ?? "",
            State = DockState.Document,
            CanDragTab = false,
            CanDock = false, // not yet supported, will drop to top (check in DockingManager - dockState_BeforeTabGroupAdd)
            CanMinimize = true, // is overwrite by the factory settings later if the document manager is used - bug in Syncfusion
            CanFloatMaximize = true,
            CanMaximize = true,
            ShowInTaskbar = true, // this property will only take effect during Floating state or resolution => yes
            DockAbility = DockAbility.None,
            Content = new PatchedViewModelViewHost
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                ViewModel = new MeasurementViewModel(measurement, _telemetryService),
            },
        };

        // The one-way binding keeps the tab header in step with the configuration's Name when the
        // measurement is renamed.
        BindingOperations.SetBinding(dockItem, DockItem.HeaderProperty, new Binding
        {
            Source = measurement.Configuration,
            Path = new PropertyPath(nameof(ConfigurationBase.Name)),
            Mode = BindingMode.OneWay,
        });

        _dockingManager.ItemsSource.Add(dockItem);
    }

    /// <summary>
    /// Scans every item and matches on the measurement reference. The check states that at most one
    /// tab holds a given measurement; if several match, the last one is returned. Returns null when
    /// none does.
    /// </summary>
    private DockItem? FindDockItem(IMeasurement measurement)
    {
        DockItem? foundDockItem = null;
        foreach (var dockItem in _dockingManager.ItemsSource)
        {
            if (dockItem.Content is ViewModelViewHost { ViewModel: MeasurementViewModel measurementViewModel }
                && measurementViewModel.Measurement == measurement)
            {
                Checker.ShouldBe(foundDockItem is null);
                foundDockItem = dockItem;
            }
        }

        return foundDockItem;
    }

    public void HideMeasurement(IMeasurement measurement)
    {
        // no close, as this would remove it, but just hide so that it will be re-added if re-opened
        var dockItem = FindDockItem(measurement);
        // A measurement whose tab was already removed, for example by RemoveMeasurementDockItem,
        // has no item and is left alone.
        if (dockItem is not null)
        {
            dockItem.State = DockState.Hidden;
        }
    }

    public void SaveLayout()
    {
        // Writes the user layout, then the special snapshot that LoadLayout falls back on when
        // loading fails.
        TrySaveDockState(_siDirectory.LayoutFilePath);
        TrySaveDockState(_siDirectory.SpecialLayoutFilePath);
    }

    /// <summary>
    /// Any save failure is passed to Checker and not rethrown, so callers such as Init continue
    /// after a failed write.
    /// </summary>
    private void TrySaveDockState(string path)
    {
        try
        {
            _dockingManager.SaveDockState(path);
        }
        catch (Exception e)
        {
            Checker.ShouldNotBeHere(e, "TrySaveDockState");
        }
    }

    public void LoadLayout()
    {
        // Without a saved file the layout from SetInitialLayout stays in place.
        if (File.Exists(_siDirectory.LayoutFilePath) == false)
        {
            return;
        }

        // When we were handling LM before_processor, the layour file might have the tabs stored in a specific way.
        // The check has to be done before actually loading the file, which  is undoubtedly wasteful but we have to do it at some point.
        if (File.ReadAllText(_siDirectory.LayoutFilePath).Contains("<Name>ProcessorsDockItem</Name>") == false)
        {
            return;
        }

        try
        {
            // The current state is written to the snapshot before any items are moved; the catch
            // below reloads this snapshot if anything fails.
            TrySaveDockState(_siDirectory.SpecialLayoutFilePath);

            var savedDockedItems = GetLayoutDockItemsNamesList();
            var distinctNamesCount = savedDockedItems.Distinct().Count();

            // For saved names Home, Log, m1, m1 the count is 4 but distinct names are 3, so the
            // file is rejected and the current layout stays unchanged.
            if (savedDockedItems.Count != distinctNamesCount)
            {
                Context.Logger.LogWarning("The saved application layout is corrupted and was not loaded");
                MessagingInteractions.ShowASubtleNotification(
                    "The saved application layout is corrupted and was not loaded. Please adjust the layout again and save the workspace.",
                    NotificationSeverity.Warning);
                return;
            }

            // The dashboard item must exist before rearranging, or RearrangeDockItems would not
            // find it and the file's dashboard state would have no item.
            if (IsShownInLayout(DashboardDockItemName))
            {
                AddDashboard();
            }

            // Items open now but absent from the file, such as a measurement opened after the
            // save, are dropped by RearrangeDockItems and re-added after loading.
            var controllingDockItemsNotSavedInLayout = _dockingManager.ItemsSource
                .Where(child => !savedDockedItems.Contains(child.Name)).ToList();

            var missingDockItems = savedDockedItems.Except(_dockingManager.ItemsSource.Select(child => child.Name))
                .ToList();

            // Items may be ASync loaded, but there is no way to detect this., a hack will be used to recreate the desired Order
            RearrangeDockItems(savedDockedItems);

            // Loaded only after the collection order matches the file's order.
            _dockingManager.LoadDockState(_siDirectory.LayoutFilePath);

            if (controllingDockItemsNotSavedInLayout.Any())
            {
                // see above: it is essential for at least one not managed tab to exist.. Otherwz the fist tab opened will open in floating state
                foreach (var dockItem in controllingDockItemsNotSavedInLayout)
                {
                    // Re-added after loading, so they keep their own states rather than states
                    // from the file.
                    _dockingManager.ItemsSource.Add(dockItem);
                }
            }
        }
        catch (Exception e)
        {
            // Any failure in reading, rearranging or loading is reported to the user without
            // interrupting, and the snapshot taken before any change is reloaded.
            MessagingInteractions.HandleExceptionNonIntrusive(e);
            _dockingManager.LoadDockState(_siDirectory.SpecialLayoutFilePath);
        }
    }

    /// <summary>
    /// Rebuilds the collection in the order the saved file lists names. For items Home, Log, Meas,
    /// m1 and saved names Log, Home, m2, Meas the indices are 1, 0, -1, 2; dropping -1 gives Log,
    /// Home, Meas. Saved names with no item are skipped, and items not in the file (m1) leave the
    /// collection.
    /// </summary>
    private void RearrangeDockItems(IEnumerable<string> savedDockedItems)
    {
        // The sequence of tabs in the xml tab is 'randomly' organised by the SyncFusion DockingMangaer, and the content is
        // 'asynchronously' is (lazy) instantiated instantiated. Thus, Docking manager is unable to map correctly the opening of the window
        // even after saving the register... (Starting from a replaced xml file doesn't work neither).
        // However, if we manually rearrange the item order and then load it, it works... We implemented this workaround.
        var dockedItemNames = _dockingManager.ItemsSource.Select(child => child.Name).ToList();

        var dockedItemIndices = savedDockedItems.Select(item => dockedItemNames.IndexOf(item)).ToList();
        dockedItemIndices.RemoveAll((indices => indices < 0));

        // The items are taken from the old order before Clear, since the indices refer to it.
        var rearrangedDockedItems = dockedItemIndices.Select(i => _dockingManager.ItemsSource[i]).ToList();
        _dockingManager.ItemsSource.Clear();

        foreach (var dockItem in rearrangedDockedItems)
        {
            _dockingManager.ItemsSource.Add(dockItem);
        }
    }


    /// <summary>
    /// Counts a name as shown when any top-level entry has a matching Name element and a State
    /// other than Hidden. An entry without a State element also counts as shown. Load errors
    /// propagate to LoadLayout's catch.
    /// </summary>
    private bool IsShownInLayout(string name)
    {
        var xmlDoc = new XmlDocument();
        xmlDoc.Load(_siDirectory.LayoutFilePath);

        return xmlDoc.DocumentElement!.ChildNodes.Cast<XmlNode>().Any(node =>
            node.SelectSingleNode("Name")?.InnerText == name && node.SelectSingleNode("State")?.InnerText != "Hidden");
    }

    /// <summary>
    /// Reads the names in file order and keeps duplicates, so LoadLayout can detect them. A wrong
    /// root element throws; only DockingParams entries are read. An entry without a Name element
    /// makes the read throw, and LoadLayout's catch handles it.
    /// </summary>
    private List<string> GetLayoutDockItemsNamesList()
    {
        // 2. Load saved file
        var xmlDoc = new XmlDocument();
        xmlDoc.Load(_siDirectory.LayoutFilePath);
        // File format must be correct
        if (xmlDoc.DocumentElement.Name != @"ArrayOfDockingParams")
            throw new Exception(@"File format incorrect!");
        // Should not be empty
        if (!xmlDoc.HasChildNodes)
            throw new FriendlyException("Saved layout is empty!");

        var savedDockedItems = new List<string>(xmlDoc.DocumentElement.ChildNodes.Count);
        foreach (XmlNode item in xmlDoc.DocumentElement.ChildNodes)
        {
            if (item.Name != "DockingParams") continue;

            savedDockedItems.Add(item.SelectSingleNode("Name").InnerText);
        }

        return savedDockedItems;
    }
    /// <summary>
    /// Lists each item's name with its dock state. A measurement gives its Description.ApiName;
    /// another view host gives its view model type name without "ViewModel", so DashboardViewModel
    /// becomes "Dashboard". Other content gives its type name, and null content gives "Unknown".
    /// </summary>
    public static IList<(string name, DockState dockState)> GetDockingItemsOverview() =>
        Instance._dockingManager.ItemsSource.Select(item => (name: item.Content is ViewModelViewHost {
                ViewModel: MeasurementViewModel mvm }
                ? mvm.Measurement.Description.ApiName
                : item.Content is ViewModelViewHost {
                    ViewModel: { } vm
                }
                    ? vm.GetType().Name.Replace("ViewModel", string.Empty)
                    : item.Content?.GetType().Name
                ?? "Unknown",
            item.State)).ToList();
}
