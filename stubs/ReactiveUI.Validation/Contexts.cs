// Stand-in for ReactiveUI.Validation (stubs/ReactiveUI.Validation), written from the program's calls:
// the validation context holds the rules of a view model and sums them up. It is valid when every
// rule is valid, and its text lists the messages of the invalid rules in the order of the rules.
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Components.Abstractions;
using ReactiveUI.Validation.States;

namespace ReactiveUI.Validation.Contexts;

public class ValidationContext : ReactiveObject, IDisposable
{
    private readonly object _gate = new();
    private readonly SourceList<IValidationComponent> _validations = new();
    private readonly BehaviorSubject<IValidationState> _state = new(ValidationState.Valid);
    private readonly IDisposable _subscription;
    private bool _isValid = true;
    private bool _disposed;
    private IValidationText _text = ValidationText.None;

    public ValidationContext()
    {
        Validations = _validations.AsObservableList();
        _subscription = _validations.Connect()
            .AutoRefreshOnObservable(component => component.ValidationStatusChange)
            .Synchronize(_gate)
            .ToCollection()
            .Select(components =>
            {
                var invalid = components.Where(c => !c.IsValid).ToList();
                return (IValidationState)new ValidationState(invalid.Count == 0, ValidationText.Create(invalid.Select(c => c.Text)));
            })
            .Subscribe(Publish);
    }

    /// <summary>The rules held, in the order they were added.</summary>
    public IObservableList<IValidationComponent> Validations { get; }

    public bool IsValid
    {
        get => _isValid;
        private set => this.RaiseAndSetIfChanged(ref _isValid, value);
    }

    /// <summary>The messages of the invalid rules.</summary>
    public IValidationText Text
    {
        get => _text;
        private set => this.RaiseAndSetIfChanged(ref _text, value);
    }

    /// <summary>Emits the current validity on subscription, then each change of it.</summary>
    public IObservable<bool> Valid => _state.Select(state => state.IsValid).DistinctUntilChanged();

    /// <summary>Emits the current summed-up state on subscription, then each new one.</summary>
    public IObservable<IValidationState> ValidationStatusChange => _state.AsObservable();

    public void Add(IValidationComponent validation)
    {
        if (!_disposed) _validations.Add(validation);
    }

    /// <summary>Removes the rule; after disposal, or for a rule not held, nothing changes.</summary>
    public void Remove(IValidationComponent validation)
    {
        if (!_disposed) _validations.Remove(validation);
    }

    public void RemoveMany(IEnumerable<IValidationComponent> validations)
    {
        if (!_disposed) _validations.RemoveMany(validations.ToList());
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _subscription.Dispose();
        _validations.Dispose();
        _state.OnCompleted();
        GC.SuppressFinalize(this);
    }

    private void Publish(IValidationState state)
    {
        Text = state.Text;
        IsValid = state.IsValid;
        _state.OnNext(state);
    }
}
