/*
 * A landing-page card with no title and no last-access time that passes its two actions on to the
 * parent landing page, so it reuses the parent's commands and state.
 */
using ReactiveUI;
using System.Reactive.Disposables.Fluent;
using LorbeLix.Utilities.ProfileManagement;
using System.Reactive;

namespace LorbeLix.Main.LandingPage.Cards;

public class SearchDeviceCardViewModel : LandingPageCardViewModel
{
    public ReactiveCommand<Unit, ActivationContext> ActivateVirtual { get; }
    public ReactiveCommand<Unit, Unit> OpenNetworkBrowser { get; }
    public override DateTime? LastAccessed => null;

    public SearchDeviceCardViewModel(LandingPageViewModel parent) : base("", "") {
        // Wrapping the parent's command makes running this one return the parent's
        // ActivationContext, and DisposeWith(Cleanup) ties the wrapper's lifetime to this card.
        ActivateVirtual = ReactiveCommand
            .CreateFromObservable(() => parent.ActivateVirtual.Execute())
            .DisposeWith(Cleanup);

        // Each run flips the flag, so the same action both opens and closes the browser.
        OpenNetworkBrowser = ReactiveCommand
            .Create(() => { parent.IsNetworkBrowserOpen = !parent.IsNetworkBrowserOpen; })
            .DisposeWith(Cleanup);
    }
}
