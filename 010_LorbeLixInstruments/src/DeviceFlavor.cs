/*
 * Describes one detected instrument (virtual, licensed or failed) and drives a two-step license
 * update. ObtainNewLicense fetches a replacement license through DeviceLicenser and keeps it.
 * UpdateLicense then applies it. Both tag their callbacks with a session number, so
 * SetLicenseUpdateState can drop reports from superseded sessions, and the bindable status
 * properties raise change notifications.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LorbeLix.Foundation;

namespace LorbeLix.Instruments
{
    public class DeviceFlavor : NotifierPropertyChanged
    {
        public DeviceLicense[] Licenses { get; set; }

        public bool Virtual { get; }

        public string SerialNumber { get; }

        public string ErrorMessage { get; }

        public Edition Edition { get; set; }

        public Resolution Resolution { get; set; }

        public bool ForceHighImpedance { get; set; }

        public Model Model { get; set; }

        public string ModelAbbreviatedName => Model.ToAbbreviatedName();

        public int[] LicensedChannels { get; private set; }

        public bool IsUsingSynchronizer => Licenses != null;

        private DeviceLicense _license;

        private DeviceLicense _newLicense;

        /// <summary>
        /// This is static and so shared by every instance; each obtain or update call takes the
        /// next value, so a session started on any device makes all earlier sessions stale.
        /// </summary>
        private static int _sessionNumber;

        private bool _showLicenseUpdateElement;
        private string _licenseUpdateStatus;
        private bool _readyToUpdateLicense;

        public bool ShowLicenseUpdateElement
        {
            get => _showLicenseUpdateElement;
            set => NotifyPropertyChanged(ref _showLicenseUpdateElement, value);
        }

        public string LicenseUpdateStatus
        {
            get => _licenseUpdateStatus;
            set => NotifyPropertyChanged(ref _licenseUpdateStatus, value);
        }

        public bool ReadyToUpdateLicense
        {
            get => _readyToUpdateLicense;
            set => NotifyPropertyChanged(ref _readyToUpdateLicense, value);
        }

        public Dictionary<string, string> DownloadedLicenseDictionary { get; set; }

        public async Task ObtainNewLicense()
        {
            // The success callback stores the fetched license and marks the state ready;
            // UpdateLicense later applies that stored license.
            await DeviceLicenser.ObtainNewLicense(++_sessionNumber, _license,
                (sessionNumber, statusString) =>
                {
                    SetLicenseUpdateState(sessionNumber, statusString);
                },
                (sessionNumber, statusString, newLicense) =>
                {
                    _newLicense = newLicense;
                    SetLicenseUpdateState(sessionNumber, statusString, true);

                    ShowLicenseUpdateElement = true;
                });
        }

        public void UpdateLicense()
        {
            // Needs a license already fetched by ObtainNewLicense; Edition and LicensedChannels
            // change only when the callback reports success.
            DeviceLicenser.UpdateLicense(++_sessionNumber, _newLicense,
                (sessionNumber, statusString, succeeded) =>
                {
                    SetLicenseUpdateState(sessionNumber, statusString);
                    if (succeeded)
                    {
                        Edition = _newLicense.Edition;
                        LicensedChannels = _newLicense.Channels;
                    }
                });
        }

        public void SetLicenseUpdateState(int sessionNumber, string licenseUpdateStatus,
            bool readyToUpdateLicense = false)
        {
            // If obtain runs as session 3 and update as session 4, a late callback carrying 3
            // returns here and leaves the status untouched.
            if (sessionNumber < _sessionNumber)
                return;

            LicenseUpdateStatus = licenseUpdateStatus;
            // Calls without the flag clear readiness; within this class only the obtain success
            // callback passes true.
            ReadyToUpdateLicense = readyToUpdateLicense;
        }

        public DeviceFlavor()
        {
            Virtual = true;
            Model = Model.Virtual;
        }

        public DeviceFlavor(string serialNumber, DeviceLicense license)
        {
            SerialNumber = serialNumber;

            // The license must be non-null, since its model, edition and channels are read
            // immediately.
            _license = license;

            Model = _license.Model;
            Edition = _license.Edition;
            LicensedChannels = _license.Channels;
        }
        
        public DeviceFlavor(string serialNumber, string errorMessage)
        {
            SerialNumber = serialNumber;

            Model = Model.Failed;

            ErrorMessage = errorMessage;
        }
    }
}
