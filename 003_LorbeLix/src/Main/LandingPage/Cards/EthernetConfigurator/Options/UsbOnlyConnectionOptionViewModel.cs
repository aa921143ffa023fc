/*
 * The USB-only choice carries no Ethernet link, and selecting it only sets the flag.
 */
using ReactiveUI;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;

public sealed class UsbOnlyConnectionOptionViewModel : ConnectionOptionViewModel
{
    public UsbOnlyConnectionOptionViewModel()
    {
        Label = "USB Only";
        SelectCommand = ReactiveCommand.Create(() => { IsSelected = true; });
    }
}
