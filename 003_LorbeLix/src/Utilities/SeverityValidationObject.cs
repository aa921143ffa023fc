/*
 * Turns ReactiveUI.Validation components into per-property error messages that each carry a
 * severity, so a view can show warnings apart from errors. The constructor subscribes to every
 * component's status changes and to HasErrors changes, and raises ErrorsChanged on each. GetErrors
 * builds a fresh message list from the current validation state every time it is called.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Components.Abstractions;
using ReactiveUI.Validation.Formatters;
using ReactiveUI.Validation.Helpers;
using LorbeLix.UiToolkit.Controls;
using DynamicData;
using ReactiveUI.Validation.States;

namespace LorbeLix.Utilities;

public abstract class SeverityValidationObject : ReactiveValidationObject
{
  private readonly IDisposable _entityErrorsNotification;

  protected SeverityValidationObject()
  {
    var entityItemsSource = ValidationContext.Validations.Connect();
    // AutoRefreshOnObservable re-emits when a component's status changes, not only when components
    // are added or removed. Skip(1) drops the value WhenAnyValue emits on subscribing.
    _entityErrorsNotification = entityItemsSource
      .AutoRefreshOnObservable(validation => validation.ValidationStatusChange)
      .Select(_ => Unit.Default)
      .Merge(
        this
          .WhenAnyValue(x => x.HasErrors)
          .Skip(1)
          .Select(_ => Unit.Default))
      .Subscribe(_ => { RaiseErrorsChanged(""); });
  }

  /// <summary>
  /// A null or empty name selects only the components bound to no property. Any other name selects
  /// the components that cover that property. A component without ISeverityValidation is reported
  /// as Error.
  /// </summary>
  public override IEnumerable GetErrors(string? propertyName)
    => ValidationContext.Validations.Items
      .OfType<IPropertyValidationComponent>()
      .Where(validation =>
        !validation.IsValid
        && (string.IsNullOrEmpty(propertyName)
          ? validation.PropertyCount == 0
          : validation.ContainsPropertyName(propertyName)
        )
      )
      .Select(validation => new ValidationMessage(
        SingleLineFormatter.Default.Format(validation?.Text ?? ValidationText.None),
        validation is ISeverityValidation severityValidation
          ? severityValidation.Severity
          : ValidationSeverity.Error
      ))
      .ToArray();

  protected override void Dispose(bool disposing)
  {
    if (disposing) _entityErrorsNotification.Dispose();
    base.Dispose(disposing);
  }
}
