/*
 * Stand-in (stubs/ReactiveUI.Wpf): the WPF views of ReactiveUI that the program uses. A view holds
 * its view model in a dependency property that mirrors DataContext; a host shows the view that the
 * registered view locator resolves for its view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]

namespace ReactiveUI;

public class ReactiveUserControl<TViewModel> : UserControl, IViewFor<TViewModel>
    where TViewModel : class
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(TViewModel), typeof(ReactiveUserControl<TViewModel>),
        new PropertyMetadata(null, (d, e) => ((FrameworkElement)d).DataContext = e.NewValue));

    public ReactiveUserControl()
    {
        DataContextChanged += (_, e) => ViewModel = e.NewValue as TViewModel;
    }

    public TViewModel? ViewModel
    {
        get => (TViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (TViewModel?)value;
    }
}

/// <summary>
/// Swaps its content; the direction is where a transition would go, kept for callers (no animation).
/// </summary>
public class TransitioningContentControl : ContentControl
{
    public enum TransitionDirection
    {
        Up,
        Down,
        Left,
        Right
    }

    public TransitionDirection Direction { get; set; } = TransitionDirection.Left;
}

public class ViewModelViewHost : TransitioningContentControl, IViewFor
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(object), typeof(ViewModelViewHost),
        new PropertyMetadata(null, (d, e) => ((ViewModelViewHost)d).ResolveView(e.NewValue)));

    public object? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    private void ResolveView(object? viewModel)
    {
        if (viewModel is null)
        {
            Content = null;
            return;
        }

        var view = ViewLocator.Current.ResolveView(viewModel);
        if (view is not null)
            view.ViewModel = viewModel;
        Content = view;
    }
}

public enum BooleanToVisibilityHint
{
    None = 0,
    Inverse = 1 << 1,
    UseHidden = 1 << 2
}
