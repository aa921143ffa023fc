using DynamicData;
using Microsoft.Win32;

using ReactiveUI;

using Splat;

using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Main;
using LorbeLix.Main.LandingPage;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities.ProfileManagement;

using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace LorbeLix.ViewModels
{
    /// <summary>
    /// Root view model that swaps its content between a landing page and the main view. The
    /// constructor wires the flow: the landing page's CardActivated stream drives ActivateContext.
    /// That method disposes the old content, activates a profile, and registers simulated
    /// measurements when the device is virtual. It then shows the main view, or falls back to a
    /// fresh landing page on error. The constructor also starts device discovery in the background
    /// and begins an update check that fills UpgradeVersion. It creates the upgrade, examples and
    /// save commands as well. Subscriptions collect in _cleanup, and Dispose releases them together
    /// with the current content.
    /// </summary>
    public class AppBootstrapper : ReactiveObject, IDisposable
    {
        public AppBootstrapper(
            LandingPageViewModelFactory landingPageViewModelFactory,
            MainViewModelFactory mainViewModelFactory,
            SiDirectory siDirectory,
            IMessagingInteractions messagingInteractions
        )
        {
            _landingPageViewModelFactory = landingPageViewModelFactory;
            _mainViewModelFactory = mainViewModelFactory;
            _siDirectory = siDirectory;
            _messaging = messagingInteractions;

            Title = ProductInfo.Instance.ProductName;
            // ProfileHolder comes from the Splat locator rather than the constructor, so it must
            // be registered before this class is built.
            ProfileHolder = Locator.Current.GetService<ProfileHolder>();
            // WhenAnyValue emits the current value on subscribe, so this first landing page is
            // picked up at once. Whenever ContentViewModel changes, the pipeline follows the new
            // landing page's CardActivated stream; any other content maps to a stream that never
            // fires. Each activation is observed on the main thread and runs ActivateContext.
            ContentViewModel = _landingPageViewModelFactory.Create();

            (
                from context in this
                    .WhenAnyValue(x => x.ContentViewModel)
                    .SwitchSelect(
                        x =>
                            x is LandingPageViewModel viewModel
                                ? viewModel.CardActivated
                                : Observable.Never<ActivationContext>()
                    )
                    .ObserveOn(RxSchedulers.MainThreadScheduler)
                from _ in Observable.FromAsync(() => ActivateContext(context))
                select _
            ).Subscribe().DisposeWith(_cleanup);

            // The open-file dialog used by LoadMeasurement starts in the user's Documents folder.
            _fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // start initial device discovery
            Task.Factory.StartNew(() => InstrumentsContext.MetaTimeTagger.StartDeviceDiscovery());

            // The check starts immediately. Any exception becomes null, so UpgradeVersion is null
            // both when no newer version exists and when the check fails.
            _updateVersion = Observable
                .StartAsync(() => CheckForUpdatesAsync(CommandLine.Instance))
                .Catch<Version, Exception>(_ => Observable.Return<Version>(null))
                .ToProperty(this, x => x.UpgradeVersion);

            // The tag is only used in the notification text; the same downloads page opens every
            // time.
            UpgradeCommand = ReactiveCommand.Create<string>(tag =>
            {
                ProcessHelperService.TryNavigateUrl(WebRequest.Links.TimeTaggerDownloadsUri);
                Context.HomeCaller.TrySendNotification($"Update, tag={tag}.");
            });

            // Runs on a background thread. Any exception, such as the missing-directory one from
            // OpenExamplesDirectoryImpl, is shown as a message with "Cannot open examples
            // directory:" plus the exception text.
            OpenExamplesDirectoryCommand = ReactiveCommand
                .CreateRunInBackground(OpenExamplesDirectoryImpl)
                .HandleErrorsAsMessages(
                    _ => "Open examples directory",
                    e => $"Cannot open examples directory: {e.Message}",
                    messagingInteractions,
                    _cleanup
                );

            // Executable only while a profile is set. It always passes false, so the
            // breaking-changes confirmation is asked whenever it applies.
            SaveWorkspaceCommand = ReactiveCommand.CreateFromTask(
                async () => await SaveWorkspace(false),
                ProfileHolder.WhenAnyValue(x => x.IsProfileSet)
            );
        }

        private readonly CompositeDisposable _cleanup = [];

        public object ContentViewModel
        {
            get => _contentViewModel;
            private set => this.RaiseAndSetIfChanged(ref _contentViewModel, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => this.RaiseAndSetIfChanged(ref _isBusy, value);
        }

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public bool IsMainViewActive
        {
            get => _isMainViewActive;
            set => this.RaiseAndSetIfChanged(ref _isMainViewActive, value);
        }

        private readonly Microsoft.Win32.OpenFileDialog _fileDialog = new();
        private readonly FolderBrowserDialog _folderDialog = new();

        /// <summary>
        /// Evaluates to false when no profile is set, so ActiveProfile is never dereferenced in
        /// that case.
        /// </summary>
        public bool HasWorkspaceBreakingChanges =>
            ProfileHolder.IsProfileSet && ProfileHolder.ActiveProfile.MeasurementStorage.HasBreakingChanges;

        public ProfileHolder ProfileHolder { get; }

        /// <summary>
        /// Null until the update check finishes, and null afterwards unless a newer version was
        /// found.
        /// </summary>
        public Version UpgradeVersion => _updateVersion.Value;

        public ReactiveCommand<string, Unit> UpgradeCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenExamplesDirectoryCommand { get; }

        public ReactiveCommand<Unit, bool> SaveWorkspaceCommand { get; }

        private async Task ActivateContext(ActivationContext context)
        {
            IsBusy = true;

            try
            {
                // A licensed device with zero enabled channels only gets a message. The current
                // content stays in place, and the finally block still clears IsBusy.
                if (context.Device is IDeviceFlavor.IHasLicense { LicensedChannels.Length: 0 })
                {
                    _messaging.ShowMessageBox(
                        "The device does not have any channels enabled.\n"
                            + "Please contact ElriVik and\n"
                            + "ask to issue a new device license.\n\n"
                            + "Then the license can be downloaded and\n"
                            + "applied by Time Tagger Lab."
                    );
                    return;
                }

                (ContentViewModel as IDisposable)?.Dispose();
                // The old content is disposed before the awaited activation. If activation then
                // throws, the catch below must create a new landing page rather than reuse the old
                // one.
                ContentViewModel = null!;

                var profile = await context.Activate();

                ProfileHolder.SetActiveProfile(profile);

                // For a virtual device, three simulated measurement types are registered as
                // IMeasurement and simulation channels are added. This happens before the main
                // view model is created.
                if (InstrumentsContext.MetaTimeTagger.Virtual)
                {
                    IMutableDependencyResolver mutableResolver = Locator.CurrentMutable;

                    mutableResolver.Register<IMeasurement>(MeasurementFactory.Create<AntibunchingMeasurement>);
                    mutableResolver.Register<IMeasurement>(MeasurementFactory.Create<FluorescenceLifetimeMeasurement>);
                    mutableResolver.Register<IMeasurement>(MeasurementFactory.Create<DlsMeasurement>);

                    profile.ChannelPool.AddSimulationChannels();
                }

                ContentViewModel = _mainViewModelFactory.Create();

                IsMainViewActive = true;
            }
            catch (SelfCheckFailedException)
            {
                // Rethrown untouched: no fallback landing page and no error box. The exception
                // propagates into the activation pipeline, and the finally block still resets
                // IsBusy.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure returns to a fresh landing page, which the pipeline then
                // follows for the next CardActivated, and reports the error.
                ContentViewModel = _landingPageViewModelFactory.Create();
                _messaging.ShowAnError(e.Message, "Critical error", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void LoadMeasurement()
        {
            // Several .mcfg files can be picked. Each is imported into the MeasurementStorage from
            // the locator on its own, so a failure in one file does not stop the remaining files.
            _fileDialog.CheckFileExists = true;
            _fileDialog.Filter = "Measurement config|*.mcfg";
            _fileDialog.Multiselect = true;

            if (!_fileDialog.SafeShowDialog() == false)
            {
                foreach (string fileName in _fileDialog.FileNames)
                {
                    try
                    {
                        // ReSharper disable once UnusedVariable
                        bool isNew = false;
                        Locator.Current.GetService<MeasurementStorage>().AddMeasurementOrProcessorFromFile<Configuration>(fileName, out isNew);
                    }
                    catch (InvalidCastException e)
                    {
                        // Seems like a measurement, but cannot be imported into a measurement storage -- most likely a processor.
                        
                        Checker.ShouldNotBeHere(e);
                        
                        // The notification is shown once per file that fails with this exception.
                        MessagingInteractions.ShowASubtleNotification("Importing processors is not supported.");
                    }
                    catch (Exception e)
                    {
                        Checker.ShouldNotBeHere(e);
                    }
                }

                // The folder dialog's starting path follows the directory of the picked files.
                _folderDialog.SelectedPath = Path.GetDirectoryName(_fileDialog.FileNames[0] ?? _fileDialog.FileName) ?? "";
            }
        }

        public WindowPersistence LoadWindowState()
        {
            SiDirectory siDirectory = Locator.Current.GetService<SiDirectory>();
            // When no persistence file exists, a default WindowPersistence is returned. Otherwise
            // the file is deserialized through Safe.Call with a path-specific error message, and
            // the result is passed through MovedIntoScreenWorkingArea.
            return File.Exists(siDirectory.WindowPersistenceFilePath)
                ? Safe.Call(
                        () =>
                            Serializer.Deserialize<WindowPersistence>(siDirectory.WindowPersistenceFilePath),
                        () => $"Cannot read window state from '{siDirectory.WindowPersistenceFilePath}'."
                    )
                    .MovedIntoScreenWorkingArea()
                : new WindowPersistence();
        }

        public void SaveWindowState(WindowPersistence windowPersistence)
        {
            SiDirectory siDirectory = Locator.Current.GetService<SiDirectory>();
            // Serialization errors go through Safe.Call with a message naming the target path.
            Safe.Call(
                () => Serializer.Serialize(siDirectory.WindowPersistenceFilePath, windowPersistence),
                () => $"Cannot save window state to '{siDirectory.WindowPersistenceFilePath}'."
            );
        }

        public async Task<bool> SaveWorkspace(bool breakingChangesConfirmed = false)
        {
            // The question is asked only when the caller has not already confirmed and the profile
            // has breaking changes. Answering no returns false without saving.
            if (!breakingChangesConfirmed && HasWorkspaceBreakingChanges)
            {
                if (!await _messaging.AskForAYesNoDecision(
                    "This device configuration was created with an older version of Time Tagger Lab. "
                    + "Saving will update it to the current format, which may be incompatible with older versions.",
                    "Confirm saving", NotificationSeverity.Warning))
                {
                    return false;
                }
            }

            // Assumes an active profile. SaveWorkspaceCommand only enables while IsProfileSet is
            // true.
            return ProfileHolder.ActiveProfile.Save();
        }

        /// <summary>
        /// Returns a version only when it is newer than the running one. If the current version
        /// string does not parse, the result is null. --skip-update-check returns null without
        /// asking. The command-line update simulation returns a version high enough to always
        /// compare as newer.
        /// </summary>
        internal static async Task<Version?> CheckForUpdatesAsync(CommandLine commandLine)
        {
            if (commandLine.SkipUpdateCheck) return null;
            if (commandLine.IsSimulateUpdate)
            {
                return new Version(9999, 0, 0, 999999);
            }

            // For example, if the current version is "1.2.3" and the latest download is 1.3.0, the
            // result is 1.3.0. If the latest download is also 1.2.3, the result is null.
            Version upgradeVersion = await WebRequest.GetLatestTTLabDownloadVersion();
            return Version.TryParse(ProductInfo.Instance.MainVersion, out Version? currentVersion)
                && upgradeVersion > currentVersion
                ? upgradeVersion
                : null;
        }
        
        private void OpenExamplesDirectoryImpl()
        {
            // GetFullPath normalizes the combined path before the existence check.
            string examplesDirectory = Path.GetFullPath(Path.Combine(_siDirectory.TTDriverBasePath, "Examples"));

            if (!Directory.Exists(examplesDirectory))
            {
                // Thrown rather than returned, so the command's error handling turns it into a
                // user message.
                throw new ApplicationException(
                    "The examples directory does not exist.\r\nPlease make sure that Time Tagger is installed correctly."
                );
            }

            ProcessHelperService.OpenDirectory(examplesDirectory);
        }

        private readonly LandingPageViewModelFactory _landingPageViewModelFactory;
        private readonly MainViewModelFactory _mainViewModelFactory;
        private readonly SiDirectory _siDirectory;
        private readonly IMessagingInteractions _messaging;
        private object _contentViewModel;
        private bool _isBusy;
        private string _title;
        private bool _isMainViewActive;

        /// <summary>
        /// Backing helper for UpgradeVersion, created by ToProperty in the constructor.
        /// </summary>
        private readonly ObservableAsPropertyHelper<Version?> _updateVersion;

        public void Dispose()
        {
            // Subscriptions are released first, so no further activation can replace the content
            // that is disposed next.
            _cleanup.Dispose();
            (ContentViewModel as IDisposable)?.Dispose();
        }
    }
}
