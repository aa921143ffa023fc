/*
 * Option for connecting over USB alone, with a fixed label and a command that only marks the
 * option selected.
 */
using ReactiveUI;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;

public sealed class UsbOnlyConnectionOptionViewModel : ConnectionOptionViewModel
{
    public UsbOnlyConnectionOptionViewModel()
    {

        Label = "USB Only";
        SelectCommand = ReactiveCommand.Create(() => IsSelected = true);
    }
}
