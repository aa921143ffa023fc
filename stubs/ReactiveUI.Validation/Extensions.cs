// Stand-in for ReactiveUI.Validation (stubs/ReactiveUI.Validation), written from the program's calls:
// the ValidationRule overloads the view models use, IsValid(), and BindValidation for views.
// A property rule follows the property with WhenAnyValue; an observable rule follows its observable.
// Each rule is added to the view model's context and returns a handle that removes it when disposed.
using System.Linq.Expressions;
using System.Reactive.Linq;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Components;
using ReactiveUI.Validation.Formatters;
using ReactiveUI.Validation.Formatters.Abstractions;
using ReactiveUI.Validation.Helpers;
using ReactiveUI.Validation.States;

namespace ReactiveUI.Validation.Extensions;

public static class ValidatableViewModelExtensions
{
    /// <summary>A rule on a property: valid while the predicate holds for the property's value.</summary>
    public static ValidationHelper ValidationRule<TViewModel, TViewModelProp>(
        this TViewModel viewModel,
        Expression<Func<TViewModel, TViewModelProp>> viewModelProperty,
        Func<TViewModelProp?, bool> isPropertyValid,
        string message)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        viewModel.ValidationRule(viewModelProperty, isPropertyValid, _ => message);

    /// <summary>A rule on a property, with a message made from the property's value.</summary>
    public static ValidationHelper ValidationRule<TViewModel, TViewModelProp>(
        this TViewModel viewModel,
        Expression<Func<TViewModel, TViewModelProp>> viewModelProperty,
        Func<TViewModelProp?, bool> isPropertyValid,
        Func<TViewModelProp?, string> message)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        Add(viewModel,
            viewModel.WhenAnyValue(viewModelProperty).Select(value => State(isPropertyValid(value), () => message(value))),
            PropertyName(viewModelProperty));

    /// <summary>A rule on the whole view model: valid while the observable's latest value is true.</summary>
    public static ValidationHelper ValidationRule<TViewModel>(
        this TViewModel viewModel,
        IObservable<bool> validationObservable,
        string message)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        Add(viewModel, validationObservable.Select(isValid => State(isValid, () => message)), null);

    /// <summary>A rule on the whole view model over the values of an observable.</summary>
    public static ValidationHelper ValidationRule<TViewModel, TValue>(
        this TViewModel viewModel,
        IObservable<TValue> viewModelObservable,
        Func<TValue, bool> isValidFunc,
        Func<TValue, string> messageFunc)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        Add(viewModel, viewModelObservable.Select(value => State(isValidFunc(value), () => messageFunc(value))), null);

    /// <summary>A rule shown on a property but decided by an observable of booleans.</summary>
    public static ValidationHelper ValidationRule<TViewModel, TViewModelProp>(
        this TViewModel viewModel,
        Expression<Func<TViewModel, TViewModelProp>> viewModelProperty,
        IObservable<bool> viewModelObservable,
        string message)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        Add(viewModel, viewModelObservable.Select(isValid => State(isValid, () => message)), PropertyName(viewModelProperty));

    /// <summary>A rule shown on a property but decided over the values of an observable.</summary>
    public static ValidationHelper ValidationRule<TViewModel, TViewModelProp, TValue>(
        this TViewModel viewModel,
        Expression<Func<TViewModel, TViewModelProp>> viewModelProperty,
        IObservable<TValue> viewModelObservable,
        Func<TValue, bool> isValidFunc,
        Func<TValue, string> messageFunc)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        Add(viewModel,
            viewModelObservable.Select(value => State(isValidFunc(value), () => messageFunc(value))),
            PropertyName(viewModelProperty));

    /// <summary>Emits the view model's validity now and on each change.</summary>
    public static IObservable<bool> IsValid<TViewModel>(this TViewModel viewModel)
        where TViewModel : IValidatableViewModel =>
        viewModel.ValidationContext.Valid;

    private static ValidationHelper Add<TViewModel>(TViewModel viewModel, IObservable<IValidationState> states, string? propertyName)
        where TViewModel : IValidatableViewModel
    {
        var validation = new ObservableValidation(states, propertyName is null ? null : [propertyName]);
        viewModel.ValidationContext.Add(validation);
        return new ValidationHelper(validation, viewModel.ValidationContext);
    }

    private static IValidationState State(bool isValid, Func<string> message) =>
        isValid ? ValidationState.Valid : new ValidationState(false, message());

    /// <summary>The member path of the expression, e.g. "Configuration.Name" for x => x.Configuration.Name.</summary>
    private static string PropertyName(LambdaExpression expression)
    {
        var names = new Stack<string>();
        var body = expression.Body;
        while (true)
        {
            switch (body)
            {
                case MemberExpression member:
                    names.Push(member.Member.Name);
                    body = member.Expression;
                    continue;
                case UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } unary:
                    body = unary.Operand;
                    continue;
            }

            break;
        }

        return string.Join('.', names);
    }
}

public static class ViewForExtensions
{
    /// <summary>
    /// Writes the messages of the view model's failing rules, formatted into one string, to the view
    /// property, now and whenever they or the view's view model change.
    /// </summary>
    public static IDisposable BindValidation<TView, TViewModel>(
        this TView view,
        TViewModel? viewModel,
        Expression<Func<TView, string>> viewProperty,
        IValidationTextFormatter<string>? formatter = null)
        where TView : class, IViewFor<TViewModel>
        where TViewModel : class, IReactiveObject, IValidatableViewModel
    {
        formatter ??= SingleLineFormatter.Default;
        return view.WhenAnyValue(v => v.ViewModel)
            .Select(vm => vm is null
                ? Observable.Return<IValidationText>(ValidationText.None)
                : vm.ValidationContext.WhenAnyValue(context => context.Text))
            .Switch()
            .Select(text => formatter.Format(text ?? ValidationText.None))
            .BindTo(view, viewProperty);
    }
}
