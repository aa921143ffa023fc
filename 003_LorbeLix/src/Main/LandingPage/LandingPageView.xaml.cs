/*
 * Code-behind for a landing page control that connects its controls to a view model each time the
 * view is activated. Activation sets the data context and binds the workspace root text and the
 * default-workspace toggle both ways. It derives enabled and visibility states from the toggle and
 * the automatic-selection flag, and shows an upgrade version and download button when the main
 * window's bootstrapper view model has one. Folder selection runs through an interaction answered
 * by a Windows Forms folder dialog.
 */
namespace LorbeLix.Main.LandingPage;

using Converters;
using Primitives;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Data;
using ViewModels;

    public partial class LandingPageView :
        ReactiveUserControl<LandingPageViewModel>
    {
        /// <summary>
        /// The same dialog instance answers every workspace selection request.
        /// </summary>
        private readonly System.Windows.Forms.FolderBrowserDialog _dialog = new();

        public static double CardWidth => 384;

        /// <summary>
        /// A new Thickness is built on each access; with 8 on each side, PanelWidth comes to 384 *
        /// 2 + 8 + 8 = 784.
        /// </summary>
        public static Thickness CardMargin => new (8, 0, 8, 0);

        // To avoid the window jumping around for network browser to not being there
        // we need a fixed panel width. Otherwise when the network browser is hidden
        // the window size would be smaller.
        public static double PanelWidth => CardWidth * 2 + CardMargin.Left + CardMargin.Right;

        public LandingPageView()
        {
            InitializeComponent();
            // The button runs the shared upgrade command with a fixed parameter string, and its
            // visibility is set by the bootstrapper bindings below.
            _openDownloadPageButton.Command = GeneralCommands.Upgrade;
            _openDownloadPageButton.CommandParameter = "update-landing-page";
            this.WhenActivated((CompositeDisposable disposables) =>
            {
                DataContext = ViewModel;

                // This is null unless the main window is an AppBootstrapperWindow, and then both
                // upgrade bindings are skipped.
                var appBootstrapper = (Application.Current.MainWindow as AppBootstrapperWindow)?.ViewModel;

                if (appBootstrapper != null)
                {
                    appBootstrapper
                        .WhenAnyValue(vm => vm.UpgradeVersion)
                        .BindTo(this, v => v._newVersionRun.Text)
                        .DisposeWith(disposables);

                    // Only a null version collapses the button; any other value, even an empty
                    // string, shows it.
                    appBootstrapper
                        .WhenAnyValue(vm => vm.UpgradeVersion)
                        .Select(version => version is null ? Visibility.Collapsed : Visibility.Visible)
                        .BindTo(this, v => v._openDownloadPageButton.Visibility)
                        .DisposeWith(disposables);
                }

                this.Bind(ViewModel, vm => vm.WorkspaceRoot, v => v._selectedWorkspaceRootTxtBx.Text)
                    .DisposeWith(disposables);

                this.Bind(ViewModel, vm => vm.UseDefaultWorkspace, v => v._defaultWorkspaceToggle.IsOn)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.UseDefaultWorkspace, v => v._selectedWorkspaceRootTxtBx.IsEnabled,
                        vv => !vv)
                    .DisposeWith(disposables);

                // Hidden rather than Collapsed, so the button keeps its layout space and the row
                // does not shift when the toggle changes.
                this.OneWayBind(ViewModel, vm => vm.UseDefaultWorkspace, v => v._selectWorkspaceButton.Visibility, vv => vv ? Visibility.Hidden : Visibility.Visible)
                    .DisposeWith(disposables);

                this.OneWayBind(
                    ViewModel,
                    vm => vm.IsAutomaticSelectionEnabled,
                    v => v._automaticDeviceSelectionGrid.Visibility,
                    vv => vv ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.SelectWorkspaceCommand, v => v._selectWorkspaceButton)
                    .DisposeWith(disposables);

                // On cancel the handler returns string.Empty rather than null, so the view model
                // always gets a string.
                ViewModel.SelectWorkspaceInteraction.RegisterHandler(interaction =>
                {
                    var result = _dialog.ShowDialog();
                    interaction.SetOutput(result == System.Windows.Forms.DialogResult.OK ? _dialog.SelectedPath : string.Empty);
                }).DisposeWith(disposables);

                // The logo visibility is recomputed on load and again on every resize.
                this.Loaded += (sender, args) => AdaptUserInterfaceToSize();
                this.SizeChanged += (sender, args) => AdaptUserInterfaceToSize();
            });
        }

        private void AdaptUserInterfaceToSize()
        {
            // The check is strictly greater than, so a height of 710 collapses the logo and 711
            // shows it.
            _dockPanelTorvitecLogo.Visibility = this.ActualHeight > 710 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LandingPageView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Keyboard navigation input isn't received without giving the focus
            Focus();
        }

        /// <summary>
        /// Turns a width into right-only padding, so 784 gives a Thickness of (0, 0, 784, 0).
        /// </summary>
        public static IValueConverter MainGridPadding { get; } = LambdaValueConverter.Create<double, Thickness>(
            (width) => new Thickness(0, 0, width, 0));
    }
