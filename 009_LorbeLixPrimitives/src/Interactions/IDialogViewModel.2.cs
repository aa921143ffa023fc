/*
 * Contract for a dialog view model that reports its outcome as an observable bool.
 */
using System.Reactive;

namespace LorbeLix.Primitives.Interactions;

public interface IDialogViewModel
{
   System.IObservable<bool> DialogResult { get; }
}
