/*
 * Opens the licence dialog for this card's device (called by OpenLicenseDialog, declared nowhere).
 * The dialog's updated flavor and remaining updates flow back into the card while it is open.
 */
using System.Reactive.Disposables;
using LorbeLix.Main.LandingPage.Cards.DeviceLicensing;

namespace LorbeLix.Main.LandingPage.Cards;

public partial class RealDeviceCardViewModel
{
    private void OpenLicenseDialogImpl()
    {
        _wasLicenseDialogOpened = true;
        using var dialog = _openLicenseDialog = new DeviceLicenseDialogViewModel(Flavor, LicenseUpdates, _licenser, _clipboardService);
        _dialogSubscriptions.Disposable = new CompositeDisposable(
            dialog.UpdatedFlavor.Subscribe(_flavorSubject.OnNext),
            dialog.RemainingLicenseUpdates.Subscribe(SetLicenseUpdates));
        _messagingInteractions.ShowCustomDialog(dialog);
        _dialogSubscriptions.Disposable = null;
        _openLicenseDialog = null;
    }
}
