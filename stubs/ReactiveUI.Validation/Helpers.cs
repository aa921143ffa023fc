// Stand-in for ReactiveUI.Validation (stubs/ReactiveUI.Validation), written from the program's calls:
// the validatable view model base class and the handle returned for each rule.
using System.Collections;
using System.ComponentModel;
using System.Reactive.Linq;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Components.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Formatters;

namespace ReactiveUI.Validation.Abstractions
{
    /// <summary>A view model that holds a validation context.</summary>
    public interface IValidatableViewModel
    {
        ValidationContext ValidationContext { get; }
    }
}

namespace ReactiveUI.Validation.Helpers
{
    /// <summary>
    /// A reactive object with a validation context that reports its rules through
    /// INotifyDataErrorInfo: HasErrors is true while any rule fails, and ErrorsChanged is raised for
    /// the properties of the rules whenever the context's state changes.
    /// </summary>
    public abstract class ReactiveValidationObject : ReactiveObject, IValidatableViewModel, INotifyDataErrorInfo, IDisposable
    {
        private readonly IDisposable _stateSubscription;
        private bool _hasErrors;

        protected ReactiveValidationObject(System.Reactive.Concurrency.IScheduler? scheduler) : this()
        {
        }

        protected ReactiveValidationObject()
        {
            ValidationContext = new ValidationContext();
            _stateSubscription = ValidationContext.ValidationStatusChange.Subscribe(state =>
            {
                HasErrors = !state.IsValid;
                foreach (var property in ValidationContext.Validations.Items
                             .OfType<IPropertyValidationComponent>()
                             .SelectMany(component => component.Properties)
                             .Distinct())
                {
                    RaiseErrorsChanged(property);
                }
            });
        }

        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        public ValidationContext ValidationContext { get; }

        public bool HasErrors
        {
            get => _hasErrors;
            private set => this.RaiseAndSetIfChanged(ref _hasErrors, value);
        }

        /// <summary>
        /// The messages of the failing rules that cover the property, one line per rule; for a null
        /// or empty name, those of every failing rule.
        /// </summary>
        public virtual IEnumerable GetErrors(string? propertyName) =>
            ValidationContext.Validations.Items
                .Where(component => !component.IsValid
                                    && (string.IsNullOrEmpty(propertyName)
                                        || component is IPropertyValidationComponent property && property.ContainsPropertyName(propertyName)))
                .Select(component => SingleLineFormatter.Default.Format(component.Text ?? Collections.ValidationText.None))
                .ToArray();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void RaiseErrorsChanged(string propertyName = "") =>
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;
            _stateSubscription.Dispose();
            ValidationContext.Dispose();
        }
    }

    /// <summary>
    /// The handle of one rule added to a validation context; disposing it removes the rule from the
    /// context and stops it.
    /// </summary>
    public sealed class ValidationHelper : IDisposable
    {
        private readonly IValidationComponent _validation;
        private readonly ValidationContext _context;
        private bool _disposed;

        internal ValidationHelper(IValidationComponent validation, ValidationContext context)
        {
            _validation = validation;
            _context = context;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _context.Remove(_validation);
            (_validation as IDisposable)?.Dispose();
        }
    }
}
