/*
 * Runs the main application window: it restores the saved window bounds, wires the menu and
 * caption buttons to routed commands, binds the shell's view model to content, busy state, title
 * and upgrade prompts, and handles closing. Menu commands are attached to the items in the
 * constructor, but their handlers are only registered in AddCommandBindings once the view model
 * reports the main view as active. Closing saves the window bounds, then may ask to save the
 * workspace, cancel the close, await the save and re-issue Close, which a flag lets pass on the
 * second run. After the window closes, it reports size, screen and session-length telemetry.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Main;
using LorbeLix.MeasurementViews;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.ViewModels;
using LorbeLix.Widgets;
using Syncfusion.Windows.Shared;

namespace LorbeLix;

public partial class AppBootstrapperWindow : ChromelessWindow, IViewFor<AppBootstrapper>
{
    /// <summary>
    /// Last state and size of the create-measurement window; null until that window has been opened
    /// once from this shell, after which the next one reuses it.
    /// </summary>
    private (WindowState state, double width, double height)? _lastCreateMeasurementViewInfo;
    /// <summary>
    /// View model of the create-measurement window currently open, disposed and cleared when that
    /// window closes.
    /// </summary>
    private CreateMeasurementViewModel? _lastCreateMeasurementViewModel;
    /// <summary>
    /// Guards the Loaded handler so the initial size and state are applied only on the first load.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set after a save succeeded during closing, so the re-issued Close skips the save prompt.
    /// </summary>
    private bool _closeAfterSave;
    /// <summary>
    /// Updated only while the window is in Normal state, so a maximized or minimized window still
    /// persists its restored size.
    /// </summary>
    private double _lastWidthInNormalState;
    private double _lastHeightInNormalState;
    /// <summary>
    /// Main-thread scheduler time at construction, used to compute session length for telemetry.
    /// </summary>
    private readonly DateTimeOffset _sessionStarted;
        /// <summary>
        /// The change callback also sets DataContext to the new view model, so XAML bindings and
        /// code bindings see the same object.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(AppBootstrapper), typeof(AppBootstrapperWindow), new PropertyMetadata(default(AppBootstrapper),
            (o, args) => ((AppBootstrapperWindow)o).DataContext = args.NewValue));

    public AppBootstrapper ViewModel
    {
        get => (AppBootstrapper)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (AppBootstrapper)value;
    }

    /// <summary>
    /// Both are read from static contexts when the instance is created, before the constructor body
    /// runs.
    /// </summary>
    private readonly ILogger<Context> _logger = Context.Logger;
    private readonly MetaTimeTagger _metaTimeTagger = InstrumentsContext.MetaTimeTagger;

    public AppBootstrapperWindow(AppBootstrapper viewModel, IToastProducer toastProducer)
    {
        // Taken before any other setup so the measured session includes window construction.
        _sessionStarted = RxSchedulers.MainThreadScheduler.Now;
        InitializeComponent();
        ThemeSelector.RegisterThemeSettings();
        ThemeSelector.ApplyTheme(ApplicationSettings.Instance.Theme);
        ViewModel = viewModel;
        // Manual startup location is needed for the Left and Top values restored below to take
        // effect.
        WindowStartupLocation = WindowStartupLocation.Manual;

        // Restores position and size here, while the persisted WindowState is applied only in the
        // first Loaded handler.
        var windowPersistence = viewModel.LoadWindowState();
        Left = windowPersistence.Left;
        Top = windowPersistence.Top;
        Width = windowPersistence.Width;
        Height = windowPersistence.Height;

        // Both run after InitializeComponent, since they touch named menu and title elements.
        PatchMenuLayout();
        HandleVersionInWindowTitle();

        // Setup command bindings
        _exitMenuItem.Command = ApplicationCommands.Close; // closely related to alt+F4
        _saveWorkspaceMenuItem.Command = WorkspaceCommands.SaveWorkspace;
        _tileWindowsMenuItem.Command = DockingCommands.TileWindows;
        _tabWindowsMenuItem.Command = DockingCommands.TabWindows;
        _setLayoutMenuItem.Command = DockingCommands.SetDefaultLayout;
        _setProcessorLayoutMenuItem.Command = DockingCommands.SetProcessorLayout;
        _openDeviceOverviewMenuItem.Command = DockingCommands.OpenDeviceOverview;
        _openNewMeasurementWindowMenuItem.Command = GeneralCommands.OpenCreatorWizard;
        _openSidePanelMenuItem.Command = DockingCommands.OpenSidePanel;
        _openLogViewerMenuItem.Command = DockingCommands.OpenLogViewer;
        _openDocumentationMenuItem.Command = GeneralCommands.OpenDocumentation; // Closely related to F1
        _openOnlineDocumentationMenuItem.Command = GeneralCommands.OpenOnlineDocumentation;
        _openDownloadPageMenuItem.Command = GeneralCommands.Upgrade;
        _openDownloadPageMenuItem.CommandParameter = "update-menu";
        _openExamplesFolderItem.Command = GeneralCommands.OpenExamplesFolder;
        _openApplicationSettingsMenuItem.Command = GeneralCommands.ApplicationSettings;
        _contactSupportMenuItem.Command = GeneralCommands.ContactSupport;
        _aboutMenuItem.Command = GeneralCommands.About;
        _openDownloadPageButton.Command = GeneralCommands.Upgrade;
        _openDownloadPageButton.CommandParameter = "update-window-caption";
        _loadMeasurementsButton.Command = GeneralCommands.LoadMeasurements;

        // Everything registered with disposables is torn down when the view deactivates and
        // re-created on reactivation.
        this.WhenActivated(disposables =>
        {
            // Each toast message from the producer is queued onto the snackbar-style toast
            // control.
            toastProducer.ToastMessages.Subscribe(message => _toast.Message.Enqueue(message))
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ContentViewModel, v => v._contentHost.ViewModel)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.IsBusy, v => v._busyIndicator.IsBusy)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.Title, v => v._appBootstrapperWindow.Title)
                .DisposeWith(disposables);
            // Hidden rather than Collapsed, so the menu keeps its layout space while invisible.
            this.OneWayBind(ViewModel, vm => vm.IsMainViewActive, v => v._menu.Visibility, value => value ? Visibility.Visible : Visibility.Hidden)
                .DisposeWith(disposables);


            // Throttle with zero delay on the main-thread scheduler drops a size or state tuple
            // when a newer one arrives before it is processed; only Normal-state tuples then
            // update the remembered size.
            this.WhenAnyValue(w => w.WindowState, w => w.Width, w => w.Height,
                    (state, width, height) => (state, width, height))
                .Throttle(TimeSpan.Zero, RxSchedulers.MainThreadScheduler)
                .Where(x => x.Item1 == WindowState.Normal)
                .Subscribe(x =>
                {
                    _lastWidthInNormalState = x.Item2;
                    _lastHeightInNormalState = x.Item3;
                })
                .DisposeWith(disposables);

            // A null UpgradeVersion collapses both the caption button and the menu item; any
            // version shows them with that version text.
            this.OneWayBind(ViewModel, vm => vm.UpgradeVersion, v => v._openDownloadPageButton.ToolTip,
                    version => $"Software version {version} is available!\nClick here to upgrade and see what's new.")
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.UpgradeVersion, v => v._openDownloadPageButton.Visibility,
                    version => version is null ? Visibility.Collapsed : Visibility.Visible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.UpgradeVersion, v => v._openDownloadPageMenuItem.Header)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.UpgradeVersion, v => v._openDownloadPageMenuItem.Visibility,
                    version => version is null ? Visibility.Collapsed : Visibility.Visible)
                .DisposeWith(disposables); 
            // Upgrade is bound here, inside activation, unlike the other handlers added in
            // AddCommandBindings.
            this.CommandBindings.Add(GeneralCommands.Upgrade, ViewModel.UpgradeCommand);

            // Startup test mode makes the window slightly transparent and shuts the application
            // down with exit code 48 after eight seconds.
            if (CommandLine.Instance.IsStartupTest)
            {
                Opacity = 0.9;
                Observable.Timer(TimeSpan.FromSeconds(8), RxSchedulers.MainThreadScheduler)
                    .Subscribe(_ => Application.Current.Shutdown(48));
            }

            // Deliberate exception on activation, used only when the crash-report test flag is
            // given on the command line.
            if (CommandLine.Instance.IsCrashReportTest)
            {
                throw new Exception("Only for testing sentry.io crash report.");
            }
        });

        // Handlers are added each time IsMainViewActive turns true; until then the menu's routed
        // commands have no handler here.
        this.WhenAnyValue(v => v.ViewModel.IsMainViewActive)
            .Where(isActive => isActive)
            .Subscribe(_ => AddCommandBindings());

        // Runs on every Loaded event, but the sizing inside happens once thanks to _initialized.
        Loaded += (_, _) =>
        {
            if (!_initialized)
            {
                // A size given on the command line overrides the saved state and centers the
                // window on the primary screen, e.g. 1280x720 on a 1920x1080 screen gives Left 320
                // and Top 180.
                if (CommandLine.Instance.WindowSize is { } size)
                {
                    WindowState = WindowState.Normal;
                    Width = size.Width;
                    Height = size.Height;
                    
                    // Center the window
                    Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
                    Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;
                }
                else
                {
                    // Without a command-line size, the saved state such as Maximized is applied on
                    // top of the bounds restored in the constructor.
                    WindowState = windowPersistence.State;
                }
            }
            _initialized = true;
        };
    }

    /// <summary>
    /// Adjusts padding of submenu items and margin of separators; every top-level menu item must be
    /// a MenuItemAdv and every submenu entry a Control, or the casts throw.
    /// </summary>
    private void PatchMenuLayout()
    {
        foreach (var mainMenuItem in _menu.Items)
        {
            foreach (Control subMenuContentItem in ((MenuItemAdv)mainMenuItem).Items)
            {
                if (subMenuContentItem is MenuItemAdv)
                {
                    subMenuContentItem.Padding = new Thickness(-5, 5, 20, 5);
                }
                else if (subMenuContentItem is MenuItemSeparator)
                {
                    // Margin sets the width of the separator
                    subMenuContentItem.Margin = new Thickness(0, 3, 0, 0);
                }
            }
        }
        // Notes:
        // - The submenus are set to equal width using the property
        //   `SubItemsWidthMode="StarSizeToContent"`
        //   inside `MenuAdv` in Main/AppBootstrapperWindow.xaml.
        // - The main menu width is based on the width of the SubHeaderTemplate inside
        //   of `MenuAdv`. The expander arrow is outside the SubHeaderTemplate, hence
        //   having a thinner length of the Connectivity.
    }

    /// <summary>
    /// Shows the version text in the caption and keeps the title centered whenever the menu or
    /// version text changes size.
    /// </summary>
    private void HandleVersionInWindowTitle()
    {
        _versionTextBlock.Text = GetTitleVersionSafe();
        
        _menu.SizeChanged += (s, e) => CenterTitle();
        _versionTextBlock.SizeChanged += (_, _) => CenterTitle();

        // store "device info string" with version property
        _metaTimeTagger.PropertyChanged += (_, e) =>
        {
            // Only a serial-number change refreshes the text, via a synchronous Invoke on the
            // application dispatcher at Background priority.
            if (e.PropertyName == nameof(MetaTimeTagger.SerialNumber))
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, () =>
                {
                    _versionTextBlock.Text = GetTitleVersionSafe();
                });
        };
    }

    /// <summary>
    /// Returns just "v" plus the simplified version unless a device is attached and its flavor has
    /// a license model.
    /// </summary>
    private string GetTitleVersionSafe()
    {
        var version = $"v{ProductInfo.Instance.VersionSimplified}";
        var serial = _metaTimeTagger.Device != null ? _metaTimeTagger.SerialNumber : null;
        var flavorName = _metaTimeTagger.Flavor is IDeviceFlavor.IHasLicense flavorHasLicense
            ? flavorHasLicense.Model.ToAbbreviatedName()
            : null;

        // Both parts are needed for the long form, e.g. abbreviation X1 and serial 123 give "X1
        // 123  •  v" followed by the version; otherwise only the version is shown.
        return serial != null && flavorName != null
            ? $"{flavorName} {serial}  •  {version}"
            : version;
    }

    /// <summary>
    /// Balances the two filler text blocks so the title sits at the window's horizontal center
    /// rather than the center of the space between menu and caption buttons.
    /// </summary>
    private void CenterTitle()
    {
        // leftContentEnd is the X of the left filler's origin in window coordinates;
        // rightContentStart is the distance from the right filler's right edge to the window's
        // right edge.
        var leftContentEnd = _leftFillerTextBlock.TransformToAncestor(this)
            .Transform(new Point(0, 0)).X;
        var rightContentStart = ActualWidth - _rightFillerTextBlock.TransformToAncestor(this)
            .Transform(new Point(_rightFillerTextBlock.ActualWidth, 0)).X;

        // The smaller side gets padded by the difference, e.g. 200 on the left and 350 on the
        // right give the left filler 150 and the right filler 0.
        if (leftContentEnd < rightContentStart)
        {
            _leftFillerTextBlock.Width = rightContentStart - leftContentEnd;
            _rightFillerTextBlock.Width = 0;
        }
        else
        {
            _leftFillerTextBlock.Width = 0;
            _rightFillerTextBlock.Width = leftContentEnd - rightContentStart;
        }
    }

    /// <summary>
    /// Registers the handlers behind the menu and caption commands; ViewModel must be set, since
    /// several bindings dereference it directly.
    /// </summary>
    private void AddCommandBindings()
    {
        CommandBindings.Add(
            ApplicationCommands.Close,
            Close
        );
        
        CommandBindings.Add(
            GeneralCommands.OpenOnlineDocumentation,
            () => ProcessHelperService.TryNavigateUrl(WebRequest.Links.TimeTaggerDocumentationUri)
        );

        CommandBindings.Add(
            GeneralCommands.OpenDocumentation,
            DocumentationHelperService.OpenOfflineDocumentationIndex
        );
        
        CommandBindings.Add(
            GeneralCommands.OpenExamplesFolder,
            ViewModel?.OpenExamplesDirectoryCommand
        );

        CommandBindings.Add(GeneralCommands.ContactSupport,
            () =>
            {
                Context.HomeCaller.TrySendNotification("ContactSupport command started.");

                const string recipient = "support@vendor.example";
                var subject = $"Feedback Time Tagger Lab {ProductInfo.Instance.FriendlyDescription}";
                var body = $"Dear support team,{Environment.NewLine}{Environment.NewLine}";
                // Subject and body are escaped so spaces and line breaks survive inside the mailto
                // URI.
                var email = $"mailto:{recipient}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
                var startInfo = new ProcessStartInfo
                {
                    FileName = email,
                    UseShellExecute = true
                };
                // Shell execution hands the mailto URI to the default mail client; if that fails,
                // the warning is logged, a notification is sent and the address is shown for
                // manual use.
                try
                {
                    Process.Start(startInfo);
                }
                catch (Exception e)
                {
                    var errorMessage = $"Open mail, NOK: {e.Message}";
                    _logger.LogWarning("Operation failed. {Message}", errorMessage);
                    Context.HomeCaller.TrySendNotification(errorMessage);
                    MessagingInteractions.ShowMessageBox(
                        "An error occurred while trying to open the default email client.\n\n" +
                        $"Please send your email to {recipient}.", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        // About and settings open as modal dialogs owned by this window.
        CommandBindings.Add(
            GeneralCommands.About,
            () =>
            {
                var aboutView = new AboutView
                {
                    ViewModel = new AboutViewModel(),
                    Owner = Window.GetWindow(this),
                };
                aboutView.ShowDialog();
            });

        CommandBindings.Add(
            GeneralCommands.ApplicationSettings,
            () =>
            {
                var applicationSettingsView = new ApplicationSettingsView
                {
                    ViewModel = new ApplicationSettingsViewModel(),
                    Owner = Window.GetWindow(this),
                };
                applicationSettingsView.ShowDialog();
            });

        CommandBindings.Add(
            GeneralCommands.OpenCreatorWizard,
            () =>
            {
                // Only one create-measurement window exists at a time; if one is already open, the
                // factory below is not called.
                ActivateSingletonWindow(() =>
                {
                    var view = new CreateMeasurementView()
                        { ViewModel = new CreateMeasurementViewModel(), Owner = Window.GetWindow(this) };

                    // Reuses the previous window's size in Normal state, or maximizes if the
                    // previous one was not Normal.
                    if (_lastCreateMeasurementViewInfo is var (state, width, height))
                    {
                        if (state == WindowState.Normal)
                        {
                            view.Width = width;
                            view.Height = height;
                        }
                        else
                        {
                            view.WindowState = WindowState.Maximized;
                        }
                    }
                    else
                    {
                        // First opening only sets the height, 50 less than this window, e.g. 900
                        // gives 850.
                        view.Height = ActualHeight - 50;
                    }

                    // Recorded right after the values above are assigned, not when the window
                    // closes.
                    _lastCreateMeasurementViewInfo = (view.WindowState, view.Width, view.Height);

                    _lastCreateMeasurementViewModel = view.ViewModel;
                    // The close handler disposes the view model kept above and re-activates this
                    // window.
                    view.Closed += OnCreateMeasurementViewClosed;

                    return view;
                });
            });

        CommandBindings.Add(
            GeneralCommands.LoadMeasurements,
            () => ViewModel.LoadMeasurement());
        
        CommandBindings.Add(WorkspaceCommands.SaveWorkspace, ViewModel.SaveWorkspaceCommand);
        CommandBindings.Add(DockingCommands.TileWindows, DockingHelperService.Instance.TileDocuments);
        CommandBindings.Add(DockingCommands.TabWindows, DockingHelperService.Instance.TabDocuments);
        CommandBindings.Add(DockingCommands.SetDefaultLayout, DockingHelperService.Instance.SetDefaultLayout);
        CommandBindings.Add(DockingCommands.SetProcessorLayout, DockingHelperService.Instance.SetProcessorLayout);
        CommandBindings.Add(DockingCommands.OpenDeviceOverview, DockingHelperService.Instance.OpenDeviceOverview);
        CommandBindings.Add(DockingCommands.OpenSidePanel, DockingHelperService.Instance.RestoreSidePanel);
        CommandBindings.Add(DockingCommands.OpenLogViewer, DockingHelperService.Instance.RestoreLogControl);
    }

    /// <summary>
    /// Disposes the remembered view model exactly once, since the field is cleared right after,
    /// then brings the shell back to the front.
    /// </summary>
    private void OnCreateMeasurementViewClosed(object? sender, EventArgs e)
    {
        _lastCreateMeasurementViewModel?.Dispose();
        _lastCreateMeasurementViewModel = null;
        Activate();
    }

    /// <summary>
    /// Window bounds are always saved first; the save prompt appears only when a profile is set and
    /// no successful save has already triggered this close.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        // Uses the remembered Normal-state size rather than Width and Height, which may reflect a
        // maximized window.
        var windowPersistence =
            new WindowPersistence(WindowState, Left, Top, _lastWidthInNormalState, _lastHeightInNormalState);
        ViewModel.NotNull().SaveWindowState(windowPersistence);

        if (!ViewModel.NotNull().ProfileHolder.IsProfileSet)
            return;

        if (_closeAfterSave)
            return;

        var messageText = "Do you want to save the current workspace?";
        if (ViewModel.NotNull().HasWorkspaceBreakingChanges)
            messageText = "This device configuration was created with an older version of Time Tagger Lab. Saving will update it to the current format, which may be incompatible with older versions. " + messageText;

        var result = MessagingInteractions.ShowMessageBox(messageText, "Save Workspace",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes, out var cancel);

        // Cancel keeps the window open, No lets the close go on, and Yes cancels this close before
        // awaiting the save.
        if (cancel)
            e.Cancel = true;
        else if (result == true)
        {
            // Cancel must be set before the await, because the async void method returns to WPF at
            // that point and the close decision is read then.
            e.Cancel = true;
            try
            {
                if (await ViewModel.NotNull().SaveWorkspace())
                {
                    _closeAfterSave = true;
                    // Close is posted to the dispatcher so it runs after this handler has
                    // returned; the flag set above lets it pass without prompting.
                    Dispatcher.BeginInvoke(new Action(Close));
                }
            }
            catch (Exception)
            {
                e.Cancel = true;
                throw;
            }
        }
    }

    /// <summary>
    /// Telemetry is sent before the base call and before the view model is disposed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        TrackAppClosedTelemetryEvent();
        base.OnClosed(e);
        ViewModel?.Dispose();
    }

    /// <summary>
    /// Closing-time payload: window size in whole pixels, screen count, DPI scale and session
    /// length in minutes.
    /// </summary>
    private record AppClosedTelemetryEvent(
        int WindowWidth,
        int WindowHeight,
        int ScreensCount,
        double ScreenScale,
        double SessionDurationMinutes
    ) : TelemetryEvent(1);


    /// <summary>
    /// Shows and activates an existing window of type T if any is open; otherwise creates one with
    /// the factory and shows it.
    /// </summary>
    private static void ActivateSingletonWindow<T>(Func<T> createWindow) where T : ChromelessWindow
    {
        // Find existing window
        var window = Application.Current.Windows.OfType<T>().FirstOrDefault();

        // The factory runs only in this branch, so its side effects such as storing size and view
        // model happen once per new window.
        if (window is null)
        {
            // window not opened yet
            var newWindow = createWindow();
            newWindow.Show();
        }
        else
        {
            // There is painful documentation in here: https://learn.microsoft.com/en-us/dotnet/desktop/wpf/windows/how-to-bring-a-window-to-the-foreground
            window.Show();
            window.Activate();

            // Existing window blinks its resize border and title bar with the accent brush to draw
            // attention, then gets its original brushes back.
            var originalBorderBrush = window.ResizeBorderBrush;
            var originalTitleBrush = window.TitleBarForeground;
            var highlightBrush = Application.Current.Resources["LighterAccent"] as Brush;
            var blinkCounter = 0;

            // Ten ticks at 75 ms last about 750 ms; even counts highlight, so the last tick at
            // count 9 restores the originals.
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Send)
            {
                Interval = TimeSpan.FromMilliseconds(75)
            };
            timer.Tick += (_, _) =>
            {
                var shouldHighlight = blinkCounter % 2 == 0;
                window.ResizeBorderBrush = shouldHighlight ? highlightBrush : originalBorderBrush;
                window.TitleBarForeground = shouldHighlight ? highlightBrush : originalTitleBrush;
                ++blinkCounter;

                if (blinkCounter == 10)
                {
                    timer.Stop();
                }
            };
            timer.Start();
        }
    }

    /// <summary>
    /// Any exception while gathering or sending the data is caught and handed to
    /// Checker.ShouldNotBeHere, so closing continues.
    /// </summary>
    public void TrackAppClosedTelemetryEvent()
    {
        try
        {
            var telemetry = Locator.Current.GetService<ITelemetryService>();
            var screensCount = System.Windows.Forms.Screen.AllScreens.Length;
            var (dpiX, _) = PlatformMethods.GetSystemDpi();
            // Scale is relative to 96 DPI, e.g. 144 DPI gives 1.5.
            var screenScale = dpiX / 96.0;
            // ReSharper disable once PossibleLossOfFraction
            var sessionDuration = (RxSchedulers.MainThreadScheduler.Now - _sessionStarted).TotalMinutes;

            // Width and height are truncated to integers; a session of 90 seconds is sent as 1.5
            // minutes.
            telemetry.SendEvent(new AppClosedTelemetryEvent((int)ActualWidth, (int)ActualHeight, screensCount,
                screenScale, sessionDuration));
        }
        catch (Exception e)
        {
            Checker.ShouldNotBeHere(e);
        }
    }
}
