/*
 * Shows placeholder text in a TextBox while it is empty and unfocused, by temporarily replacing
 * the Text binding with a one-way binding to DefaultText. Loaded and LostFocus switch to the
 * placeholder, and GotFocus restores the saved binding or clears the text. The read-only attached
 * IsDefaultTextShown flag exposes which state is active, for example to styles.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Xaml.Behaviors;

namespace LorbeLix.Behaviors;

public class DefaultTextBehavior : Behavior<TextBox>
{
    public static readonly DependencyProperty DefaultTextProperty = DependencyProperty.Register(
        nameof(DefaultText),
        typeof(string),
        typeof(DefaultTextBehavior),
        new PropertyMetadata(string.Empty));

    /// <summary>
    /// The Text binding captured when the placeholder was shown; it is null when Text had no
    /// binding.
    /// </summary>
    private BindingExpression _originalBinding;

    public string DefaultText
    {
        get => (string) GetValue(DefaultTextProperty);
        set => SetValue(DefaultTextProperty, value);
    }

    /// <summary>
    /// Registered as read-only, so outside code can read the flag through
    /// IsDefaultTextShownProperty but only this class can set it, using the private key.
    /// </summary>
    private static readonly DependencyPropertyKey _isDefaultTextShownPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
        "IsDefaultTextShown",
        typeof(bool),
        typeof(DefaultTextBehavior),
        new PropertyMetadata(false));

    public static readonly DependencyProperty IsDefaultTextShownProperty = _isDefaultTextShownPropertyKey.DependencyProperty;

    public static bool GetIsDefaultTextShown(DependencyObject obj) => (bool) obj.GetValue(IsDefaultTextShownProperty);

    private static void SetIsDefaultTextShown(DependencyObject obj, bool value) => obj.SetValue(_isDefaultTextShownPropertyKey, value);

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.Loaded += OnLoaded;
        AssociatedObject.GotFocus += OnGotFocus;
        AssociatedObject.LostFocus += OnLostFocus;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.Loaded -= OnLoaded;
        AssociatedObject.GotFocus -= OnGotFocus;
        AssociatedObject.LostFocus -= OnLostFocus;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A box that already has focus, or that already has text, keeps its content.
        if (!AssociatedObject.IsFocused && string.IsNullOrEmpty(AssociatedObject.Text))
        {
            ShowDefault();
        }
    }

    private void OnGotFocus(object sender, RoutedEventArgs e)
    {
        ShowOriginal();
    }

    private void OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(AssociatedObject.Text))
        {
            // Emptiness is checked at focus loss, but the switch to the placeholder runs later
            // through the dispatcher.
            AssociatedObject.Dispatcher.BeginInvoke(ShowDefault);
        }
    }

    /// <summary>
    /// Stores the current Text binding so ShowOriginal can restore it; when Text had no binding,
    /// ShowOriginal clears the default text instead.
    /// </summary>
    private void ShowDefault()
    {
        _originalBinding = AssociatedObject.GetBindingExpression(TextBox.TextProperty);
        AssociatedObject.SetBinding(TextBox.TextProperty, new Binding
        {
            Source = this,
            Path = new PropertyPath(DefaultTextProperty),
            Mode = BindingMode.OneWay
        });
        SetIsDefaultTextShown(AssociatedObject, true);
    }

    private void ShowOriginal()
    {
        if (_originalBinding != null)
        {
            // Reapplying the stored binding reconnects Text to its original source, so the
            // source's value replaces the placeholder.
            AssociatedObject.SetBinding(TextBox.TextProperty, _originalBinding.ParentBindingBase);
        }
        else if (GetIsDefaultTextShown(AssociatedObject))
        {
            // This applies only while the placeholder is shown on an unbound box, so text typed
            // into an unbound box is never erased on focus.
            BindingOperations.ClearBinding(AssociatedObject, TextBox.TextProperty);
            AssociatedObject.Text = string.Empty;
        }
        SetIsDefaultTextShown(AssociatedObject, false);
    }
}
