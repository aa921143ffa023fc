/*
 * Builds the landing-page card for one saved network profile. Each tagger in the profile gets a
 * nested view model that watches network discovery for a device with its serial, and validation
 * rules over those discovered devices decide whether Load is enabled. Load turns the discovered
 * flavors into an activation context, merging them unless the profile holds exactly one tagger.
 * Delete asks for confirmation first, and Rename, SaveName and CancelRename drive an inline edit
 * of the second title. Commands and subscriptions are tied to the base Cleanup, while the tagger
 * view models are disposed explicitly in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using JetBrains.Annotations;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Foundation;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;
using ElriVik.TimeTagger;

namespace LorbeLix.Main.LandingPage.Cards
{
    /// <topic>profile/network</topic>
    /// <summary>
    /// A view model for a single network profile card on the landing page.
    /// Each tagger has its own view model that monitors its availability on the network and provides actions to fix connection issues. The profile itself provides actions to load, delete, and rename the profile.
    /// </summary>
    [UsedImplicitly]
    public class NetworkProfileCardViewModel : LandingPageCardViewModel
    {
        /// <summary>
        /// The profile this card shows; its Name supplies the card title and its LastModified
        /// supplies LastAccessed.
        /// </summary>
        private readonly INetworkProfilePreview
            _profile;

        private readonly INetworkDeviceFlavorFactory _deviceFlavorFactory;
        private readonly IMessagingInteractions _messagingInteractions;
        private readonly IProfilesManager _profilesManager;

        public string Name => _profile.Name;
        public override DateTime? LastAccessed => _profile.LastModified;


        /// <summary>
        /// Built once in the constructor, one entry per saved tagger in the same order; LoadImpl
        /// counts and indexes this list, and Dispose disposes each entry.
        /// </summary>
        public IList<NetworkTaggerViewModel> Taggers { get; }

        public ReactiveCommand<Unit, Unit> Load { get; }

        public ReactiveCommand<Unit, Unit> Delete { get; }

        public override ReactiveCommand<Unit, Unit> Rename { get; }

        public override ReactiveCommand<Unit, Unit> SaveName { get; }

        public override ReactiveCommand<Unit, Unit> CancelRename { get; }

        public NetworkProfileCardViewModel(IProfilesManager        profilesManager,
            INetworkProfilePreview profile,
                                           INetworkDiscovery       networkDiscovery,
                                           INetworkDeviceFlavorFactory deviceFlavorFactory,
                                           IMessagingInteractions  messagingInteractions) : base("Network",
            profile.Name)
        {
            _profile                = profile;
            _deviceFlavorFactory    = deviceFlavorFactory;
            _messagingInteractions  = messagingInteractions;
            _profilesManager = profilesManager;

            // Each tagger view model starts its own discovery subscription as soon as it is
            // constructed, which is why Dispose must dispose every entry.
            Taggers = profile.Taggers
                             .Select(tagger => new NetworkTaggerViewModel(tagger.Serial,
                                                                          tagger.Nickname,
                                                                          tagger.Model,
                                                                          networkDiscovery,
                                                                          deviceFlavorFactory))
                             .ToList();

            // Load can execute only while all validation rules declared at the end of the
            // constructor pass, and that gate is what keeps every DiscoveredDevice non-null when
            // LoadImpl runs.
            Load = ReactiveCommand.Create(LoadImpl, this.IsValid())
                                  .HandleErrorsAsMessages(_ => "Load profile",
                                                          e => $"Loading a profile failed: {e.Message}",
                                                          messagingInteractions,
                                                          Cleanup)
                                  .DisposeWith(Cleanup);


            // Delete has no can-execute gate, so it stays available even when taggers are
            // unreachable; DeleteProfile asks the user before removing anything.
            Delete = ReactiveCommand.CreateFromTask(DeleteProfile)
                                    .HandleErrorsAsMessages(_ => "Delete profile",
                                                            e => $"Deleting a profile failed: {e.Message}",
                                                            messagingInteractions,
                                                            Cleanup)
                                    .DisposeWith(Cleanup);
            // Rename is enabled only while not already editing, so invoking it again during an
            // edit does nothing.
            Rename = ReactiveCommand.Create(() => { IsEditingTitleSecond = true; },
                                            this.WhenAnyValue(x => x.IsEditingTitleSecond)
                                                .Select(x => !x));

            // SaveName is enabled only while editing, when the title is non-blank, needs no path
            // sanitization and matches no other profile's name ignoring case. For example, "lab"
            // is blocked if another profile is named "Lab". The Connect filter excludes this
            // profile itself, so saving the unchanged name is allowed.
            var saveNameCanExecute = this
                                     .WhenAnyValue(x => x.IsEditingTitleSecond,
                                                   x => x.TitleSecond,
                                                   (isEditing, title) => (isEditing, title))
                                     .CombineLatest(profilesManager.Profiles.Connect(p => p != _profile)
                                                                   .ToCollection(),
                                                    (state, profiles) => state.isEditing
                                                                     && !PathEx.NeedsSanitization(state.title)
                                                                     && !string.IsNullOrWhiteSpace(state.title)
                                                                     && profiles.All(p => !p.Name
                                                                                            .Equals(state.title,
                                                                                                    StringComparison
                                                                                                       .OrdinalIgnoreCase)));
            SaveName = ReactiveCommand.Create(() =>
                    {
                        // If Rename throws, the next line is skipped and the card stays in edit
                        // mode, while the failure is reported through the messaging interactions.
                        _profile.Rename(TitleSecond);
                        IsEditingTitleSecond = false;
                    },
                    saveNameCanExecute.ObserveOn(RxSchedulers.MainThreadScheduler))
                    .HandleErrorsAsMessages(_ => "Rename profile",
                        e => $"Renaming a profile failed: {e.Message}",
                        messagingInteractions,
                        Cleanup)
                    .DisposeWith(Cleanup);

            // Restoring TitleSecond from Name discards whatever was typed; the subscription below
            // does the same whenever editing ends.
            CancelRename = ReactiveCommand.Create(() =>
                                          {
                                                TitleSecond = Name;
                                              IsEditingTitleSecond = false;
                                          },
                                          this.WhenAnyValue(x => x.IsEditingTitleSecond));

            // Whenever editing turns off, including after a successful save, TitleSecond is reset
            // to the profile's current Name. The title therefore shows the name actually stored
            // rather than the typed text.
            this.WhenAnyValue(x => x.IsEditingTitleSecond)
                .Where(editing => !editing)
                .Subscribe(_ => TitleSecond = Name)
                .DisposeWith(Cleanup);


            // Emits the list of every tagger's current discovered device whenever any one of them
            // changes, observed on the main thread. Both validation rules below read this same
            // stream.
            var flavours = Taggers.Select(t => t.WhenAnyValue(x => x.DiscoveredDevice))
                                  .CombineLatest()
                                  .ObserveOn(RxSchedulers.MainThreadScheduler);

            // First rule: every tagger must currently be discovered, where null means no known
            // device has its serial.
            this.ValidationRule(flavours,
                                    devices => devices.All(d => d is not null),
                                    _ => "Some Time Taggers are not reachable.")
                    .DisposeWith(Cleanup);
            // The second rule skips unreachable taggers, which the first rule already reports, and
            // requires every found device to be in Control or ControlWithoutSerialUpdate access
            // mode. An unreachable tagger therefore produces only one message.
            this.ValidationRule(flavours,
                                    devices => devices.All(d => d is null || d.Flavor is { ServerAccessMode: AccessMode.Control or AccessMode.ControlWithoutSerialUpdate }),
                                    _ => "All Time Taggers must be in Control mode.")
                    .DisposeWith(Cleanup);

        }

        /// <summary>
        /// The profile is deleted only on a yes answer; a no leaves the profile and the card
        /// unchanged.
        /// </summary>
        private async Task DeleteProfile()
        {
            if (await _messagingInteractions.AskForAYesNoDecision($"Are you sure you want to delete the profile '{
                                                                      _profile.Name
                                                                  }'?",
                                                                  "Delete profile", NotificationSeverity.Warning))
            {
                _profilesManager.DeleteProfile(_profile);
            }
        }

        /// <summary>
        /// With exactly one tagger, its flavor is used directly. With any other count, for example
        /// three, the flavors are passed in tagger order to the factory to build one merged network
        /// flavor.
        /// </summary>
        private void LoadImpl()
        {
            var flavor = Taggers.Count is not 1
                             ? _deviceFlavorFactory.CreateNetworkMergerDeviceFlavor(Taggers.Select(x => x.DiscoveredDevice.Flavor)
                                                                                           .ToList())

                             : Taggers[0].DiscoveredDevice.Flavor;

            // Pairs the chosen flavor with the profile and hands the context to the base card's
            // Activate.
            var context = new ActivationContext(flavor, _profile);


            Activate(context);
        }

        /// <summary>
        /// Taggers are disposed only on explicit disposal, which stops their discovery and popup
        /// subscriptions, and base disposal runs afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var tagger in Taggers)
                {
                    tagger.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        #region TaggerVm

        /// <summary>
        /// Tracks one saved tagger. It watches network discovery for a device with its serial,
        /// exposes that device and its location, and holds a fix-connection view model while the
        /// fix popup is open. All its subscriptions are collected in _cleanup.
        /// </summary>
        public class NetworkTaggerViewModel : ReactiveObject, IDisposable
        {
            private readonly CompositeDisposable _cleanup = new CompositeDisposable();

            /// <summary>
            /// Backs DiscoveredDevice, which is null while no known device matches the serial.
            /// </summary>
            private readonly ObservableAsPropertyHelper<KnownNetworkDevice?> _discoveredDevice;

            private bool _isFixPopupOpen;
            private readonly ObservableAsPropertyHelper<string?>
                _location;

            /// <summary>
            /// Backs FixConnectionViewModel, which is non-null only while IsFixPopupOpen is true.
            /// </summary>
            private readonly ObservableAsPropertyHelper<FixTaggerViewModel?> _fixConnectionViewModel;

            public NetworkTaggerViewModel(string                       serial,
                                          string                       nickname,
                                          string                       model,
                                          INetworkDiscovery            networkDiscovery,
                                          INetworkDeviceFlavorFactory  deviceFlavorFactory)
            {
                Serial = serial;
                // A blank or whitespace-only nickname falls back to the model, so the card always
                // has a display name as long as the model is set.
                Nickname = string.IsNullOrWhiteSpace(nickname) ? model : nickname;
                Model = model;

                // Re-evaluated on every change to the known-device set, this keeps the first
                // device whose flavor serial number equals this tagger's serial, or null when none
                // matches. The flavor is cast to IHasSerialNumber to read the serial, and updates
                // are delivered on the main thread.
                networkDiscovery.KnownDevices
                                .Connect()
                                .Filter(d => ((IDeviceFlavor.IHasSerialNumber)d.Flavor).SerialNumber == serial)
                                .QueryWhenChanged(q => q.Items.FirstOrDefault())
                                .ToProperty(this,
                                            x => x.DiscoveredDevice,
                                            out _discoveredDevice,
                                            scheduler: RxSchedulers.MainThreadScheduler)
                                .DisposeWith(_cleanup);

                // Location follows DiscoveredDevice and becomes null whenever no device is found.
                this.WhenAnyValue(x => x.DiscoveredDevice)
                    .Select(device => device?.Location)
                    .ToProperty(this, x => x.Location, out _location, scheduler: RxSchedulers.MainThreadScheduler)
                    .DisposeWith(_cleanup);

                // Opening the popup creates a new FixTaggerViewModel for this serial from the
                // application settings, and closing it yields null, so each opening starts from a
                // fresh instance.
                this.WhenAnyValue(x => x.IsFixPopupOpen)
                    .Select(isOpen => isOpen
                                          ? new FixTaggerViewModel(ApplicationSettings.Instance,
                                              deviceFlavorFactory,
                                              Serial)
                                          : null)
                    .DisposeSerial()
                    .ToProperty(this, x => x.FixConnectionViewModel, out _fixConnectionViewModel, scheduler: RxSchedulers.MainThreadScheduler)
                    .DisposeWith(_cleanup);

                // Fix only sets IsFixPopupOpen; the popup's view model comes from the subscription
                // above.
                Fix = ReactiveCommand.Create(() =>
                {
                    IsFixPopupOpen = true;
                });
            }

            public string Serial { get; }

            public string Nickname { get; }

            public string Model { get; }

            public KnownNetworkDevice? DiscoveredDevice => _discoveredDevice.Value;

            public string? Location => _location.Value;

            public bool IsFixPopupOpen
            {
                get => _isFixPopupOpen;
                set => this.RaiseAndSetIfChanged(ref _isFixPopupOpen, value);
            }

            public FixTaggerViewModel? FixConnectionViewModel => _fixConnectionViewModel.Value;

            public ReactiveCommand<Unit, Unit> Fix { get; }

            /// <summary>
            /// Ends the discovery, location and fix-popup subscriptions; the parent card calls this
            /// from its own Dispose.
            /// </summary>
            public void Dispose()
            {
                _cleanup.Dispose();
            }
        }

        #endregion
    }
}
