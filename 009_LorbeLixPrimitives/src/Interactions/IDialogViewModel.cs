/*
 * Contract for a dialog view model that publishes its outcome as an observable stream of booleans.
 */
using System;

namespace LorbeLix.Primitives.Interactions;

public interface IDialogViewModel
{
    IObservable<bool> DialogResult { get; }
}
