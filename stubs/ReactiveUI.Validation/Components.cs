// Stand-in for ReactiveUI.Validation (stubs/ReactiveUI.Validation), written from the program's calls:
// a validation component follows an observable of validation states and remembers the latest one.
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.States;

namespace ReactiveUI.Validation.Components.Abstractions
{
    /// <summary>One validation rule as held by a validation context.</summary>
    public interface IValidationComponent
    {
        /// <summary>The messages of the latest state; none while valid.</summary>
        IValidationText? Text { get; }

        bool IsValid { get; }

        /// <summary>Emits the current state on subscription, then every new state.</summary>
        IObservable<IValidationState> ValidationStatusChange { get; }
    }

    /// <summary>A validation rule tied to view model properties.</summary>
    public interface IPropertyValidationComponent : IValidationComponent
    {
        int PropertyCount { get; }

        IEnumerable<string> Properties { get; }

        /// <summary>
        /// True when the rule covers the property; with <paramref name="exclusively"/> only when it
        /// covers that property and no other.
        /// </summary>
        bool ContainsPropertyName(string propertyName, bool exclusively = false);
    }
}

namespace ReactiveUI.Validation.Components
{
    using ReactiveUI.Validation.Components.Abstractions;

    /// <summary>
    /// A rule fed by an observable of states. It counts as valid, without a message, until the
    /// observable first emits.
    /// </summary>
    public class ObservableValidation : IPropertyValidationComponent, IDisposable
    {
        private readonly string[] _properties;
        private readonly BehaviorSubject<IValidationState> _state = new(ValidationState.Valid);
        private readonly IDisposable _subscription;

        public ObservableValidation(IObservable<IValidationState> states, IEnumerable<string>? properties = null)
        {
            _properties = properties?.ToArray() ?? [];
            _subscription = states.Subscribe(
                state => _state.OnNext(state),
                error => _state.OnError(error));
        }

        public IValidationText? Text => _state.Value.Text;

        public bool IsValid => _state.Value.IsValid;

        public IObservable<IValidationState> ValidationStatusChange => _state.AsObservable();

        public int PropertyCount => _properties.Length;

        public IEnumerable<string> Properties => _properties;

        public bool ContainsPropertyName(string propertyName, bool exclusively = false) =>
            exclusively
                ? _properties.Length == 1 && _properties[0] == propertyName
                : _properties.Contains(propertyName);

        public void Dispose()
        {
            _subscription.Dispose();
            _state.OnCompleted();
        }
    }
}
