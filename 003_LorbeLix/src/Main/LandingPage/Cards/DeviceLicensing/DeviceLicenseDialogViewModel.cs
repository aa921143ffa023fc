/*
 * Holds the state behind the device license dialog: one overview row per license set in the
 * current flavor, each paired with its pending update, plus a selection, a status line and five
 * commands. All displayed state is rebuilt in ApplyState. The constructor, an update check whose
 * result differs and every readable post-flash flavor all go through it, and it keeps the user's
 * selection by serial number. The commands block each other through IsBusy, IsConnectionLost and
 * the check command's IsExecuting. Every async path tests _isDisposed after its await before
 * touching state, and changes are pushed to subscribers through UpdatedFlavor and
 * RemainingLicenseUpdates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using ReactiveUI;
using static LorbeLix.Foundation.EnumExtensions;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives.Clipboard;
using LorbeLix.Primitives.Interactions;

namespace LorbeLix.Main.LandingPage.Cards.DeviceLicensing;

public sealed class DeviceLicenseDialogViewModel : ReactiveObject, IDialogViewModel, IDisposable
{
    private readonly IDeviceLicenser _licenser;
    private readonly IClipboardService _clipboard;
    /// <summary>
    /// These null-forgiven fields are assigned by ApplyState, which the constructor calls before
    /// anything reads them.
    /// </summary>
    private IReadOnlyList<DeviceLicenseOverview> _devices = null!;
    private DeviceLicenseOverview _selectedDevice = null!;
    private bool _hasMultipleDevices;
    private bool _isUpdateDialog;
    private bool _hasPendingUpdates;
    private bool _isBusy;
    private bool _isConnectionLost;
    private string _statusMessage = null!;
    private LicenseStatusKind _statusKind;
    private ILocalDeviceFlavor _flavor = null!;
    /// <summary>
    /// Sticky flag: it is only ever OR-ed with a new result, so once true it stays true for the
    /// dialog's lifetime.
    /// </summary>
    private bool _showTt20Jitter;
    /// <summary>
    /// Set by Dispose and checked after every await, so a result arriving after disposal neither
    /// changes state nor emits on the disposed subjects.
    /// </summary>
    private bool _isDisposed;
    private readonly Subject<ILocalDeviceFlavor> _updatedFlavorSubject = new();
    private readonly Subject<IReadOnlyList<DeviceLicenseUpdate>> _remainingLicenseUpdatesSubject = new();

    public DeviceLicenseDialogViewModel(
        ILocalDeviceFlavor flavor,
        IReadOnlyList<DeviceLicenseUpdate> licenseUpdates,
        IDeviceLicenser licenser,
        IClipboardService clipboard)
    {
        _licenser = licenser;
        _clipboard = clipboard;

        // ApplyState must run before IsUpdateDialog is read from HasPendingUpdates. After this,
        // IsUpdateDialog is only ever set to true, at the end of an update check.
        ApplyState(flavor, licenseUpdates);
        IsUpdateDialog = HasPendingUpdates;

        // CheckForUpdatesImpl never sets IsBusy, so the two update commands below also watch
        // CheckForUpdates.IsExecuting to avoid flashing while a check is running.
        CheckForUpdates = ReactiveCommand.CreateFromTask(
            CheckForUpdatesImpl,
            this.WhenAnyValue(x => x.IsBusy, x => x.IsConnectionLost, (busy, lost) => !busy && !lost));
        UpdateSelectedDevice = ReactiveCommand.CreateFromTask(
            UpdateSelectedDeviceImpl,
            this.WhenAnyValue(
                    x => x.SelectedDevice,
                    x => x.IsBusy,
                    x => x.IsConnectionLost,
                    (device, busy, lost) => !busy && !lost && device?.HasUpdate == true)
                .CombineLatest(CheckForUpdates.IsExecuting, (canUpdate, checking) => canUpdate && !checking));
        // Requires more than one device. With a single device, UpdateSelectedDevice already covers
        // the same licenses.
        UpdateAllDevices = ReactiveCommand.CreateFromTask(
            UpdateAllDevicesImpl,
            this.WhenAnyValue(
                    x => x.Devices,
                    x => x.IsBusy,
                    x => x.IsConnectionLost,
                    (devices, busy, lost) => !busy && !lost && devices.Count > 1 && devices.Any(device => device.HasUpdate))
                .CombineLatest(CheckForUpdates.IsExecuting, (canUpdate, checking) => canUpdate && !checking));
        CopyLicenseDetails = ReactiveCommand.Create(
            CopyLicenseDetailsImpl,
            this.WhenAnyValue(x => x.SelectedDevice)
                .Select(device => device != null));
        // Close is disabled while a flash runs, and each execution makes DialogResult emit true.
        Close = ReactiveCommand.Create(() => { }, this.WhenAnyValue(x => x.IsBusy, busy => !busy));
        DialogResult = Close.Select(_ => true);
    }

    public void Dispose()
    {
        // The flag is set before the subjects are disposed, so continuations already in flight see
        // it and skip their OnNext calls.
        _isDisposed = true;
        _updatedFlavorSubject.Dispose();
        _remainingLicenseUpdatesSubject.Dispose();
    }

    public IReadOnlyList<DeviceLicenseOverview> Devices
    {
        get => _devices;
        private set => this.RaiseAndSetIfChanged(ref _devices, value);
    }

    public DeviceLicenseOverview SelectedDevice
    {
        get => _selectedDevice;
        set => this.RaiseAndSetIfChanged(ref _selectedDevice, value);
    }

    public bool HasMultipleDevices
    {
        get => _hasMultipleDevices;
        private set => this.RaiseAndSetIfChanged(ref _hasMultipleDevices, value);
    }

    public bool IsUpdateDialog
    {
        get => _isUpdateDialog;
        private set => this.RaiseAndSetIfChanged(ref _isUpdateDialog, value);
    }

    public bool HasPendingUpdates
    {
        get => _hasPendingUpdates;
        private set => this.RaiseAndSetIfChanged(ref _hasPendingUpdates, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public bool IsConnectionLost
    {
        get => _isConnectionLost;
        private set => this.RaiseAndSetIfChanged(ref _isConnectionLost, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public LicenseStatusKind StatusKind
    {
        get => _statusKind;
        private set => this.RaiseAndSetIfChanged(ref _statusKind, value);
    }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> UpdateSelectedDevice { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> UpdateAllDevices { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CheckForUpdates { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CopyLicenseDetails { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> Close { get; }
    public IObservable<bool> DialogResult { get; }
    public IObservable<ILocalDeviceFlavor> UpdatedFlavor => _updatedFlavorSubject;
    public IObservable<IReadOnlyList<DeviceLicenseUpdate>> RemainingLicenseUpdates => _remainingLicenseUpdatesSubject;

    /// <summary>
    /// Nothing in this class sets IsConnectionLost back to false, so the check and update commands
    /// stay disabled for the rest of the dialog.
    /// </summary>
    public void NotifyDeviceRemoved()
    {
        IsConnectionLost = true;
    }

    private void CopyLicenseDetailsImpl()
    {
        Checker.MustBe(SelectedDevice is not null, nameof(SelectedDevice) + " is not null");
        // A FriendlyException from formatting or the clipboard becomes an error status instead of
        // escaping the command.
        try
        {
            _clipboard.SetText(FormatLicenseDetails(SelectedDevice));
            SetStatus("License details copied to the clipboard", LicenseStatusKind.Information);
        }
        catch (FriendlyException e)
        {
            SetStatus(e.Message, LicenseStatusKind.Error);
        }
    }

    private async Task CheckForUpdatesImpl()
    {
        SetStatus("Checking for updates...", LicenseStatusKind.Information);
        // The known hexes are captured before the await, so the comparison is against what was
        // displayed when the check started.
        var knownLicenseHexes = Devices
            .SelectMany(device => device.LicenseUpdate?.All ?? [])
            .Select(license => license.LicenseHex)
            .ToArray();
        IReadOnlyList<DeviceLicenseUpdate> licenseUpdates;
        try
        {
            licenseUpdates = await _licenser.ObtainUpdates(_flavor.DeviceLicenses);
        }
        catch (FriendlyException e)
        {
            if (!_isDisposed)
            {
                SetStatus(e.Message, LicenseStatusKind.Error);
            }
            return;
        }

        // Reached only on success; a disposed dialog drops the result without updating state or
        // emitting.
        if (_isDisposed) return;

        var receivedLicenseHexes = licenseUpdates
            .SelectMany(update => update.All)
            .Select(license => license.LicenseHex)
            .ToArray();
        if (receivedLicenseHexes.Any(hex => hex is null))
        {
            Checker.ShouldNotBeHere("Missing license hex in license updates.");
        }
        // The state is rebuilt when a hex is new or when the same hexes come back in a different
        // order or count. For example, with known [a, b], a result of [b, a] is not new but still
        // triggers a rebuild, and a result of [] rebuilds with no pending updates, so the status
        // becomes "No license update found".
        var hasNewLicense = receivedLicenseHexes.Any(hex => hex is null || !knownLicenseHexes.Contains(hex));
        if (hasNewLicense || !receivedLicenseHexes.SequenceEqual(knownLicenseHexes))
        {
            ApplyState(_flavor, licenseUpdates);
            if (HasPendingUpdates) IsUpdateDialog = true;
        }

        SetStatus(
            hasNewLicense
                ? "New device license is available"
                : HasPendingUpdates
                    ? "No further license update found"
                    : "No license update found",
            LicenseStatusKind.Information);
        // Emitted after every successful check, even when nothing changed.
        _remainingLicenseUpdatesSubject.OnNext(licenseUpdates);
    }

    private Task UpdateSelectedDeviceImpl()
    {
        Checker.MustBe(SelectedDevice is { LicenseUpdate: not null });
        // Flashes every license in the selected device's update, which can be permanent and
        // temporary together.
        var licenses = SelectedDevice.LicenseUpdate.All.ToArray();
        return FlashAsync(licenses);
    }

    private Task UpdateAllDevicesImpl()
    {
        // Devices without an update contribute nothing, and all remaining licenses go out in a
        // single UpdateLicenses call.
        var licenses = Devices.SelectMany(device => device.LicenseUpdate?.All ?? []).ToArray();
        return FlashAsync(licenses);
    }

    private async Task FlashAsync(IReadOnlyList<DeviceLicense> licenses)
    {
        // IsBusy disables every update and check command and Close. The finally block resets it on
        // every exit, including the early returns and any exception other than
        // LicenseUpdateFailedException, which propagates out of the command.
        IsBusy = true;
        SetStatus("Updating license...", LicenseStatusKind.Information);
        try
        {
            ILocalDeviceFlavor updatedFlavor;
            try
            {
                updatedFlavor = await _licenser.UpdateLicenses(_flavor.SerialNumber, licenses);
            }
            catch (LicenseUpdateFailedException e)
            {
                if (_isDisposed) return;
                // Even after a failed flash, a readable refreshed flavor is applied so the list
                // shows what actually landed on the device.
                if (e.RefreshedFlavor is not FailedDeviceFlavor)
                {
                    ApplyUpdatedFlavor(e.RefreshedFlavor);
                }
                SetStatus(FormatFlashError(e), LicenseStatusKind.Error);
                return;
            }

            if (_isDisposed) return;
            // The flash succeeded, but without a readable flavor the state is left as it was, so
            // the old update rows stay visible.
            if (updatedFlavor is FailedDeviceFlavor failedFlavor)
            {
                SetStatus(
                    $"Update succeeded, but the updated device status could not be read due to\n{failedFlavor.ErrorMessage}. Try reconnecting it.",
                    LicenseStatusKind.Warning);
                return;
            }
            ApplyUpdatedFlavor(updatedFlavor);
            SetStatus("License successfully updated", LicenseStatusKind.Success);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyUpdatedFlavor(ILocalDeviceFlavor updatedFlavor)
    {
        // GetRemainingUpdates reads the current Devices, so it must run before ApplyState replaces
        // them.
        var remainingUpdates = GetRemainingUpdates(updatedFlavor);
        ApplyState(updatedFlavor, remainingUpdates);
        _updatedFlavorSubject.OnNext(updatedFlavor);
        _remainingLicenseUpdatesSubject.OnNext(remainingUpdates);
    }

    /// <summary>
    /// Builds the error text from the exception message, adds the unreadable-status sentence only
    /// when the refreshed flavor failed too, and always ends with the support line.
    /// </summary>
    private static string FormatFlashError(LicenseUpdateFailedException ex)
    {
        var message = ex.Message;
        if (ex.RefreshedFlavor is FailedDeviceFlavor failedFlavor)
        {
            message += $"\nThe device status could not be read afterwards either, due to\n{failedFlavor.ErrorMessage}. Try reconnecting it.";
        }
        return message + "\nPlease contact customer support";
    }

    private IReadOnlyList<DeviceLicenseUpdate> GetRemainingUpdates(ILocalDeviceFlavor updatedFlavor)
    {
        var updates = Devices
            .Select(device => device.LicenseUpdate)
            .OfType<DeviceLicenseUpdate>()
            .ToArray();
        // Which of the currently shown updates are still outstanding is decided by the licenser,
        // against the licenses the updated flavor reports.
        return _licenser.FilterRemainingUpdates(updates, updatedFlavor.DeviceLicenses);
    }

    /// <summary>
    /// MemberNotNull tells the compiler that _flavor and Devices are set once this returns, which
    /// is what lets the constructor leave them uninitialised.
    /// </summary>
    [MemberNotNull(nameof(_flavor), nameof(Devices))]
    private void ApplyState(ILocalDeviceFlavor flavor, IReadOnlyList<DeviceLicenseUpdate> licenseUpdates)
    {
        // A non-empty license list guarantees at least one overview, so the final FirstOrDefault
        // fallback below never yields null.
        Checker.MustBe(flavor.DeviceLicenses.Length != 0);
        _flavor = flavor;
        // Once a TT20 EDU license appears in the device or its update, the jitter
        // row stays.
        _showTt20Jitter = _showTt20Jitter || HasTt20EduLicense(flavor, licenseUpdates);

        var selectedSerialNumber = SelectedDevice?.SerialNumber;
        Devices = CreateDeviceOverviews(flavor, licenseUpdates, _showTt20Jitter);
        // Selection order: keep the previously selected serial; otherwise the first device with an
        // update; otherwise the first device. For example, after a flash clears device A's update,
        // A stays selected rather than jumping to device B.
        SelectedDevice = Devices.FirstOrDefault(device => device.SerialNumber == selectedSerialNumber)
            ?? Devices.FirstOrDefault(device => device.HasUpdate)
            ?? Devices.FirstOrDefault()!;
        HasMultipleDevices = Devices.Count > 1;
        HasPendingUpdates = Devices.Any(device => device.HasUpdate);
    }

    private static IReadOnlyList<DeviceLicenseOverview> CreateDeviceOverviews(
        ILocalDeviceFlavor flavor,
        IReadOnlyList<DeviceLicenseUpdate> licenseUpdates,
        bool showTt20Jitter)
    {
        // Only updates whose serial matches a license set are used; the rest are silently dropped
        // by the pairing below.
        Checker.ShouldBe(licenseUpdates.All(update =>
            flavor.DeviceLicenses.Any(
                licenseSet => licenseSet.SerialNumber == update.SerialNumber)));
        // One overview per license set, in flavor order, each paired with the first update that
        // has the same serial number, or with null when there is none.
        return flavor.DeviceLicenses
            .Select(licenseSet => new DeviceLicenseOverview(
                licenseSet,
                licenseUpdates.FirstOrDefault(update => update.SerialNumber == licenseSet.SerialNumber),
                showTt20Jitter))
            .ToArray();
    }

    /// <summary>
    /// Looks at both the installed licenses and the incoming ones, so the jitter row appears as
    /// soon as such a license is offered, before it is flashed.
    /// </summary>
    private static bool HasTt20EduLicense(ILocalDeviceFlavor flavor, IReadOnlyList<DeviceLicenseUpdate> licenseUpdates)
    {
        return flavor.DeviceLicenses
            .SelectMany(licenseSet => licenseSet.All)
            .Concat(licenseUpdates.SelectMany(update => update.All))
            .Any(license => license is
                { Model: Model.TT20, Edition: Edition.Edu });
    }

    /// <summary>
    /// Message and kind are always set together, so the view never shows a new text with a stale
    /// severity.
    /// </summary>
    private void SetStatus(string message, LicenseStatusKind kind = LicenseStatusKind.Information)
    {
        StatusMessage = message;
        StatusKind = kind;
    }

    /// <summary>
    /// Builds a transposed table: each row is one attribute and each column is one license slot.
    /// The first column holds the row names, so its License is null.
    /// </summary>
    private static string FormatLicenseDetails(DeviceLicenseOverview device)
    {
        (string RowName, Func<DeviceLicense, string?> GetValue)[] rows =
        [
            ("Serial", license => license.SerialNumber),
            ("Model", license => license.Model.GetDescription()),
            ("Edition", license => license.Edition.GetDescription()),
            ("Channels", license => GetChannelsValue(license.Channels)),
            ("FPGA ID", license => (license as FpgaDeviceLicense)?.FpgaId.ToString()),
            ("Data rate", license => license is TimeTaggerXLicense ttx ? ttx.DataRate.GetDescription() : null),
            ("Feed-forward", license => license is TimeTaggerXLicense ttx2 ? ttx2.FeedForward.ToString() : null),
            ("Timestamp", license => license.Timestamp?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'")),
            ("Timestamp seconds", license => license.TimestampSeconds?.ToString()),
            ("Expires", license => license.ExpirationTime?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'")),
        ];
        (string RowName, DeviceLicense? License)[] columns =
        [
            ("License", null),
            ("Current permanent", device.CurrentLicenses.Permanent),
            ("Current temporary", device.CurrentLicenses.Temporary),
            ("New permanent", device.LicenseUpdate?.Permanent),
            ("New temporary", device.LicenseUpdate?.Temporary),
        ];
        var table = new List<string[]>
        {
            columns
                .Select(column => column.RowName)
                .ToArray()
        };
        foreach ((var rowName, var getValue) in rows)
        {
            // Skip(1) drops the name column. A missing license or a null value becomes an empty
            // cell.
            var values = columns
                .Skip(1)
                .Select(column => column.License == null ? "" : getValue(column.License) ?? "")
                .ToArray();
            // Rows where every cell is empty are omitted. For example, "Data rate" appears only if
            // at least one slot holds a TimeTaggerXLicense.
            if (values.Any(cell => cell.Length > 0))
            {
                table.Add([rowName, .. values]);
            }
        }

        var formatted = new StringBuilder();
        formatted.AppendLine("Time Tagger license details");
        formatted.AppendLine();
        formatted.AppendLine($"Device {device.SerialNumber} ({device.Model.GetDescription()})");
        formatted.AppendLine(TextTableUtilities.Format(table));
        return formatted.ToString();
    }

    /// <summary>
    /// A contiguous range starting at 1 is shown as its count: [1, 2, 3, 4] gives "4", while [1, 3]
    /// gives "1 3", and an empty array matches the empty range and gives "0".
    /// </summary>
    private static string GetChannelsValue(int[] channels)
    {
        return channels.SequenceEqual(Enumerable.Range(1, channels.Length))
            ? channels.Length.ToString()
            : string.Join(" ", channels);
    }
}
