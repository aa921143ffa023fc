/*
 * Stand-in (stubs/ReactiveUI.Wpf): the application builder that newer ReactiveUI offers, handed on
 * to RxApp and Splat of ReactiveUI 20.1.1. WithWpf makes the WPF dispatcher the main-thread
 * scheduler and registers the bool-to-Visibility binding converter and the WPF services of WpfServices.cs.
 */
using System.Windows;
using System.Windows.Threading;
using System.Reactive.Concurrency;
using Splat;

namespace ReactiveUI.Builder;

public static class RxAppBuilder
{
    public static ReactiveUIBuilder CreateReactiveUIBuilder() => new();
}

public sealed class ReactiveUIBuilder
{
    private readonly List<Action> _steps = [];

    public ReactiveUIBuilder WithWpf()
    {
        _steps.Add(() =>
        {
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(
                new DispatcherSynchronizationContext(Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher));
            Locator.CurrentMutable.RegisterConstant<IBindingTypeConverter>(new BooleanToVisibilityTypeConverter());
            Locator.CurrentMutable.RegisterConstant<IActivationForViewFetcher>(new ActivationForViewFetcher());
            Locator.CurrentMutable.RegisterConstant<ICreatesObservableForProperty>(new DependencyObjectObservableForProperty());
            Locator.CurrentMutable.RegisterConstant<IPropertyBindingHook>(new AutoDataTemplateBindingHook());
        });
        return this;
    }

    public ReactiveUIBuilder WithExceptionHandler(IObserver<Exception> exceptionHandler)
    {
        _steps.Add(() => RxApp.DefaultExceptionHandler = exceptionHandler);
        return this;
    }

    public void BuildApp()
    {
        foreach (var step in _steps)
            step();
    }
}

/// <summary>
/// bool to Visibility for OneWayBind, following BooleanToVisibilityHint.
/// </summary>
public sealed class BooleanToVisibilityTypeConverter : IBindingTypeConverter
{
    public int GetAffinityForObjects(Type fromType, Type toType)
        => fromType == typeof(bool) && toType == typeof(Visibility) ? 10 : 0;

    public bool TryConvert(object? from, Type toType, object? conversionHint, out object? result)
    {
        var hint = conversionHint is BooleanToVisibilityHint h ? h : BooleanToVisibilityHint.None;
        var value = from is true ^ hint.HasFlag(BooleanToVisibilityHint.Inverse);
        result = value ? Visibility.Visible : hint.HasFlag(BooleanToVisibilityHint.UseHidden) ? Visibility.Hidden : Visibility.Collapsed;
        return true;
    }
}
