/*
 * Validation rules that carry a ValidationSeverity, for the view models built on
 * SeverityValidationObject. A rule is bound to no property, is valid while its observable's latest
 * value is true, and is removed from the view model's context when its handle is disposed.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LorbeLix.UiToolkit.Controls;
using ReactiveUI.Validation.Components;
using ReactiveUI.Validation.States;

namespace LorbeLix.Utilities;

internal static class SeverityValidationExtensions
{
    public static IDisposable ValidationRule(this SeverityValidationObject viewModel, IObservable<bool> validationObservable, string message, ValidationSeverity severity)
    {
        var validation = new SeverityValidation(validationObservable, message, severity);
        viewModel.ValidationContext.Add(validation);
        return Disposable.Create(() =>
        {
            viewModel.ValidationContext.Remove(validation);
            validation.Dispose();
        });
    }

    private sealed class SeverityValidation(IObservable<bool> validationObservable, string message, ValidationSeverity severity)
        : ObservableValidation(validationObservable.Select(isValid => isValid ? ValidationState.Valid : new ValidationState(false, message))),
          ISeverityValidation
    {
        public ValidationSeverity Severity { get; } = severity;
    }
}
