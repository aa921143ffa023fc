/*
 * Base for selectable connection options: a label and a selection flag that raise change
 * notifications, plus a select command that subclasses assign at initialization.
 */
using System.Reactive;
using ReactiveUI;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;

public abstract class ConnectionOptionViewModel : ReactiveObject
{
    private string _label = string.Empty;
    private bool _isSelected;

    public string Label
    {
        get => _label;
        protected set => this.RaiseAndSetIfChanged(ref _label, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        protected set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public ReactiveCommand<Unit,Unit> SelectCommand { get; protected init;}

    /// <summary>
    /// Unselect and SilentlySelect only set the flag and never run SelectCommand, so callers can
    /// change the selection without triggering the command's behavior.
    /// </summary>
    public void Unselect()
    {
        IsSelected = false;
    }

    public void SilentlySelect()
    {
        IsSelected = true;
    }
}
