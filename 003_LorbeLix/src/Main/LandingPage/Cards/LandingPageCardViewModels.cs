/*
 * Provides the view models behind landing-page cards: a shared base with an editable second title,
 * rename commands, an activation stream and disposal, a card for a device that failed, and an
 * abstract device card that derives display strings and a channel image from a device flavor.
 * Subclasses call Activate to push an ActivationContext into a replay subject, so an observer that
 * subscribes to Activated later still receives the latest one. Device cards call Refresh with a
 * flavor; it fills the edition, jitter and image properties through RaiseAndSetIfChanged so bound
 * views update, then overrides them for synchronized setups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Utilities.ProfileManagement;
using LorbeLix.Widgets;

namespace LorbeLix.Main.LandingPage.Cards;

public abstract class LandingPageCardViewModel :
    ReactiveValidationObject
{
    private string _titleSecond;
    private bool _isEditingTitleSecond;

    /// <summary>
    /// A buffer of one means a late subscriber to Activated gets only the most recent context
    /// pushed by Activate.
    /// </summary>
    private readonly ReplaySubject<ActivationContext> _activationSubject = new(1);
    public IObservable<ActivationContext> Activated => _activationSubject.AsObservable();

    /// <summary>
    /// Subclasses add their subscriptions here; they are disposed together with the activation
    /// subject when the view model is disposed.
    /// </summary>
    protected readonly CompositeDisposable Cleanup = [];

    protected LandingPageCardViewModel(string titleFirst, string titleSecond) : base()
    {
        TitleFirst = titleFirst;
        TitleSecond = titleSecond;
    }

    public string TitleFirst { get; }
    public string TitleSecond
    {
        get => _titleSecond;
        set => this.RaiseAndSetIfChanged(ref _titleSecond, value);
    }
    public bool IsEditingTitleSecond
    {
        get => _isEditingTitleSecond;
        protected set => this.RaiseAndSetIfChanged(ref _isEditingTitleSecond, value);
    }
    public abstract DateTime? LastAccessed { get; }

    /// <summary>
    /// These base commands are disabled; subclasses that support renaming override them and drive
    /// IsEditingTitleSecond through its protected setter.
    /// </summary>
    public virtual ReactiveCommand<Unit, Unit> Rename { get; } = Commands.DisabledCommand();
    public virtual ReactiveCommand<Unit, Unit> SaveName { get; } = Commands.DisabledCommand();
    public virtual ReactiveCommand<Unit, Unit> CancelRename { get; } = Commands.DisabledCommand();

    protected void Activate(ActivationContext context) => _activationSubject.OnNext(context);
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Cleanup?.Dispose();
            _activationSubject?.Dispose();
        }
        base.Dispose(disposing);
    }
}

public class FailedDeviceCardViewModel : LandingPageCardViewModel
{
    /// <summary>
    /// Both titles are passed as empty strings, so the serial number and error text are this card's
    /// only identifying data.
    /// </summary>
    public FailedDeviceCardViewModel(string serialNumber, string errorText) : base(string.Empty, string.Empty)
    {
        SerialNumber = serialNumber;
        ErrorText = errorText;
    }

    public string SerialNumber { get; }
    public string ErrorText { get; }
    public override DateTime? LastAccessed { get; } = null;
}

public abstract class DeviceCardViewModel : LandingPageCardViewModel
{
    private string _editionString;
    private string _standardJitter;
    private string _highResJitter;
    private TimeTaggerImageInformation _image;

    protected DeviceCardViewModel(string titleFirst, string titleSecond) : base(titleFirst, titleSecond) { }


    public string EditionString
    {
        get => _editionString;
        private set => this.RaiseAndSetIfChanged(ref _editionString, value);
    }
    public string StandardJitter
    {
        get => _standardJitter;
        private set => this.RaiseAndSetIfChanged(ref _standardJitter, value);
    }
    public string HighResJitter
    {
        get => _highResJitter;
        private set => this.RaiseAndSetIfChanged(ref _highResJitter, value);
    }
    public TimeTaggerImageInformation Image
    {
        get => _image;
        private set => this.RaiseAndSetIfChanged(ref _image, value);
    }

    /// <summary>
    /// Runs RefreshCore first, then, for a flavor using a synchronizer, replaces the edition with
    /// "Synchronized", wraps the image just built in a Synchronized image sized by the license
    /// count (2 when Licenses is null) and clears both jitter strings.
    /// </summary>
    protected void Refresh(ILocalDeviceFlavor flavor)
    {
        RefreshCore(flavor);
        if (flavor is { IsUsingSynchronizer: true })
        {
            EditionString = "Synchronized";
            Image = new TimeTaggerImageInformation.Synchronized(flavor.Licenses?.Length ?? 2, Image);
            StandardJitter = null;
            HighResJitter = null;
        }
    }

    private void RefreshCore(ILocalDeviceFlavor flavor)
    {
        if (flavor is null)
        {
            EditionString = "Unknown";
            Image = null;
            return;
        }

        // Copied into a set, so a duplicate channel number counts once in licensedChannels.Count
        // below.
        var licensedChannels = new HashSet<int>(flavor.LicensedChannels);
        if (flavor is IRealDeviceFlavor tt20 && flavor.Model == Model.TT20)
        {
            // Only the EDU edition gets a label; other editions of this model get an empty string.
            EditionString = tt20.Edition == Edition.EDU ? "EDU" : "";
            Image = new TimeTaggerImageInformation.TT20(licensedChannels);
            StandardJitter = HardwareSpecification.GetSafeTT20JitterString(tt20.Edition);
        }
        else
        {
            EditionString = flavor.Edition.GetDescription();
            if (flavor is { Model: Model.TTUltra })
            {
                HashSet<int> ultraChannels;
                HashSet<int> ultraLChannels;
                // High-res channels are filled first, up to the licensed count, and the remainder
                // goes to standard channels. Example: 6 licensed channels with 4 high-res channels
                // available gives 4 high-res and Take(2) standard.
                if (flavor.Resolution is not Resolution.Standard)
                {
                    ultraChannels = [.. HardwareSpecification.GetTTUltraHighResChannels(flavor.Resolution).Take(licensedChannels.Count)];
                    ultraLChannels = [.. HardwareSpecification.GetTTUltraLStandardChannels(flavor.Resolution).Take(licensedChannels.Count - ultraChannels.Count)];
                }
                else
                {
                    ultraChannels = [];
                    ultraLChannels = licensedChannels;
                }
                Image = new TimeTaggerImageInformation.TTUltra(ultraLChannels, ultraChannels);
                // A jitter string is set only for a non-empty channel group; an empty group gets
                // null.
                StandardJitter = ultraLChannels.Count is 0 ? null : HardwareSpecification.GetSafeTTUJitterString(Resolution.Standard, flavor.Edition);
                HighResJitter = ultraChannels.Count is 0 ? null : HardwareSpecification.GetSafeTTUJitterString(flavor.Resolution, flavor.Edition);
            }
            else if (flavor is { Model: Model.TTX })
            {
                HashSet<int> ultraX;
                HashSet<int> ultraXH;
                // Unlike the Ultra branch, channels are not split: standard resolution puts every
                // licensed channel in the standard set, and any other resolution takes that many
                // high-res channels and leaves the standard set empty.
                if (flavor.Resolution is Resolution.Standard)
                {
                    ultraX = [];
                    ultraXH = licensedChannels;
                }
                else
                {
                    ultraX = [.. HardwareSpecification.TTXHighResChannels.Take(licensedChannels.Count)];
                    ultraXH = [];
                }
                Image = new TimeTaggerImageInformation.TTX(ultraXH, ultraX);
                StandardJitter = ultraXH.Count is 0 ? null : 2.ToString() + " ps";
                HighResJitter = ultraX.Count is 0 ? null : 1.5.ToString() + " ps";
            }
            else
            {
                // Any model other than the three handled above raises the exception built by
                // Checker.
                throw Checker.NewWrongPlaceException();
            }
        }
    }
}
