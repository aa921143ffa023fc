/*
 * Base for the selectable connection choices: each holds a display label and a selection flag, and
 * each subclass supplies its own SelectCommand at construction.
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

    public ReactiveCommand<Unit, Unit> SelectCommand { get; protected init; } = null!;

    public void Unselect()
    {
        IsSelected = false;
    }

    /// <summary>
    /// Sets the flag directly without running SelectCommand, so extra steps a subclass puts in its
    /// command, such as a dialog, are skipped.
    /// </summary>
    public void SilentlySelect()
    {
        IsSelected = true;
    }
}
