/*
 * Chooses a device-specific details view model from the current time tagger's flavor and tracks
 * whether the detailed view is shown. When no details view model applies, the tab starts in the
 * detailed view. The inputs grid view model is resolved from the service locator in every case.
 */
using ReactiveUI;
using Splat;
using LorbeLix.Device;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;


namespace LorbeLix.ViewModels
{
    public class HomeTabViewModel : ReactiveObject
    {

        private bool _isDetailedView;


        public IDeviceDetailsViewModel? DeviceDetails { get; }
        public DeviceInputsGridViewModel GridDetails { get; }
        public bool DetailedViewOnly { get; }

        public bool IsDetailedView
        {
            get => _isDetailedView;
            set => this.RaiseAndSetIfChanged(ref _isDetailedView, value);
        }


        public HomeTabViewModel()
        {
            var metaTimeTagger = InstrumentsContext.MetaTimeTagger;
            DeviceDetails = GetDeviceDetails(metaTimeTagger.Flavor);
            // Virtual and remote flavors yield null, so for them the tab starts with
            // IsDetailedView set to true.
            DetailedViewOnly = DeviceDetails == null;
            if (DetailedViewOnly)
            {
                IsDetailedView = true;
            }
            GridDetails = Locator.Current.GetService<DeviceInputsGridViewModel>();
        }

        public void ActivateDetailedView()
        {
            IsDetailedView = true;
        }


        /// <summary>
        /// Arms are tried in order. A local device using a synchronizer gets the sync view model
        /// whatever its model, so the TT20Base arm only sees devices without one. A local device
        /// with any other model, or an unlisted flavor, reaches the throwing default.
        /// </summary>
        private static IDeviceDetailsViewModel? GetDeviceDetails(IDeviceFlavor flavor) =>
            flavor switch
            {
                ILocalDeviceFlavor { IsUsingSynchronizer: true } => Locator.Current.GetService<IDeviceDetailsViewModel>("TTSyncDetailsViewModel"),
                ILocalDeviceFlavor { Model: Model.TT20Base } => Locator.Current.GetService<IDeviceDetailsViewModel>("TT20DetailsViewModel"),
                ILocalDeviceFlavor { IsUsingSynchronizer: false, Model: Model.TTUltraBase } => Locator.Current.GetService<IDeviceDetailsViewModel>("TTUltraDetailsViewModel"),
                ILocalDeviceFlavor { IsUsingSynchronizer: false, Model: Model.TTXBase } => Locator.Current.GetService<IDeviceDetailsViewModel>("TTXDetailsViewModel"),
                IDeviceFlavor.IVirtual => null,
                IDeviceFlavor.IRemote => null,
                _ => throw Checker.NewWrongPlaceException()
            };
    }
}
