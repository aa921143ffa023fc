/*
 * Registers WPF command bindings either from plain delegates or by forwarding to another ICommand.
 * Each overload wraps its delegates in a CommandBinding that ignores the sender. It then passes
 * Checker.MustBe a condition that holds when the new binding lands at a valid index in the
 * collection.
 */
using LorbeLix.Foundation;
using System;
using System.Windows.Input;

namespace LorbeLix.Primitives;

#nullable disable annotations

public static class CommandBindingCollectionExtensions {
    extension (CommandBindingCollection bindings) {
        public void Add(ICommand command, Action executed) {
            Checker.MustBe(
                bindings.Add(new CommandBinding(command, (_, _) => executed())) >= 0
            );
        }

        public void Add(ICommand command, Action executed, Func<bool> canExecute) {
            Checker.MustBe(
                bindings.Add(new CommandBinding(
                    command,
                    (_, _) => executed(),
                    (_, e) => e.CanExecute = canExecute())) >= 0
            );
        }

        // Forwards both execution and the can-execute query to toCommand, passing along the routed
        // command parameter unchanged.
        public void Add(ICommand command, ICommand toCommand) {
            Checker.MustBe(
                bindings.Add(new CommandBinding(
                    command,
                    (_, e) => toCommand.Execute(e.Parameter),
                    (_, e) => e.CanExecute = toCommand.CanExecute(e.Parameter))) >= 0
            );
        }
    }
}
