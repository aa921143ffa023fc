/*
 * Validation rules that carry a ValidationSeverity, for the view models built on
 * SeverityValidationObject. A rule is bound to no property, is valid while its observable's latest
 * value is true, and is removed from the view model's context when its handle is disposed.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LorbeLix.UiToolkit.Controls;
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Components.Abstractions;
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

    private sealed class SeverityValidation : IPropertyValidationComponent, ISeverityValidation, IDisposable
    {
        private readonly BehaviorSubject<IValidationState> _state = new(ValidationState.Valid);
        private readonly IDisposable _subscription;

        public SeverityValidation(IObservable<bool> validationObservable, string message, ValidationSeverity severity)
        {
            Severity = severity;
            _subscription = validationObservable
                .Select(isValid => isValid ? ValidationState.Valid : new ValidationState(false, message))
                .Subscribe(_state);
        }

        public ValidationSeverity Severity { get; }

        public IValidationText? Text => _state.Value.Text;

        public bool IsValid => _state.Value.IsValid;

        public IObservable<IValidationState> ValidationStatusChange => _state.AsObservable();

        public int PropertyCount => 0;

        public IEnumerable<string> Properties => [];

        public bool ContainsPropertyName(string propertyName, bool exclusively = false) => false;

        public void Dispose() => _subscription.Dispose();
    }
}
