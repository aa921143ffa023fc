/*
 * Shows a placeholder in an empty TextBox by temporarily binding its Text to DefaultText, then
 * putting the earlier binding back when the box gains focus. Loaded and LostFocus decide when the
 * placeholder appears, GotFocus restores the original binding, and TextChanged covers boxes whose
 * Text has no binding. ShowDefault and ShowOriginal share the _originalBinding field.
 * IsShowingDefault recognises the placeholder by checking that the binding source is the behavior
 * itself. The read-only attached IsDefaultTextShown flag follows this state so that styles can
 * react to it.
 */
namespace LorbeLix.Behaviors;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Xaml.Behaviors;

/// <summary>
/// Shows a placeholder text in the <see cref="TextBox"/> when it is empty until the
/// <see cref="TextBox"/> gets focus or the user types something. While the placeholder is shown,
/// the original binding of the <see cref="TextBox"/> is replaced and restored again on focus.
/// </summary>
public class DefaultTextBehavior : Behavior<TextBox>
{
    /// <summary>
    /// Identifies the <see cref="DefaultText"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty DefaultTextProperty
        = DependencyProperty.Register(nameof(DefaultText), typeof(string), typeof(DefaultTextBehavior), new(string.Empty));

    /// <summary>
    /// Binding expression that was on Text before ShowDefault replaced it. It is null when Text had
    /// no binding, and then ShowOriginal clears the placeholder binding instead of restoring one.
    /// </summary>
    private BindingExpression _originalBinding;
    /// <summary>
    /// The key stays private so that only this class can write IsDefaultTextShown; other code reads
    /// it through the public identifier.
    /// </summary>
    private static readonly DependencyPropertyKey _isDefaultTextShownPropertyKey
        = DependencyProperty.RegisterAttachedReadOnly("IsDefaultTextShown", typeof(bool),
            typeof(DefaultTextBehavior),
            new PropertyMetadata(false));
    /// <summary>
    /// Identifies the attached <c>IsDefaultTextShown</c> property.
    /// </summary>
    public static readonly DependencyProperty IsDefaultTextShownProperty = _isDefaultTextShownPropertyKey.DependencyProperty;
    
    /// <summary>
    /// Gets or sets the text which is shown when the <see cref="TextBox"/> is empty.
    /// The default value is <see cref="string.Empty"/>.
    /// </summary>
    public string DefaultText
    {
        get { return (string)GetValue(DefaultTextProperty); }
        set { SetValue(DefaultTextProperty, value); }
    }
    
    /// <summary>
    /// Gets the value of the <see cref="IsDefaultTextShownProperty"/> attached property.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns><c>True</c> is the property <see cref="DefaultText"/> is currently shown to the user, otherwise <c>false</c>.</returns>
    public static bool GetIsDefaultTextShown(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsDefaultTextShownProperty);
    }
    
    private static void SetIsDefaultTextShown(DependencyObject obj, bool value)
    {
        obj.SetValue(_isDefaultTextShownPropertyKey, value);
    }

    /// <exclude/>
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.Loaded += OnLoaded;
        AssociatedObject.GotFocus += OnGotFocus;
        AssociatedObject.LostFocus += OnLostFocus;
        AssociatedObject.TextChanged += OnTextChanged;
    }

    /// <exclude/>
    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.Loaded -= OnLoaded;
        AssociatedObject.GotFocus -= OnGotFocus;
        AssociatedObject.LostFocus -= OnLostFocus;
        AssociatedObject.TextChanged -= OnTextChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A focused box or a box that already has text keeps its content; only an empty, unfocused
        // box gets the placeholder on load.
        if (AssociatedObject.IsFocused || !string.IsNullOrEmpty(AssociatedObject.Text)) return;
        ShowDefault();
    }
    
    private void OnGotFocus(object sender, RoutedEventArgs e)
    {
        ShowOriginal();
    }
    
    private void OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(AssociatedObject.Text)) return;
        // Deferred through the dispatcher, so the placeholder binding is set after the current
        // LostFocus handling has finished instead of inside it.
        Dispatcher.BeginInvoke(new Action(ShowDefault));
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Returns while the box is focused and whenever Text has any binding, the placeholder
        // binding included, so setting the placeholder does not come back through this handler;
        // only unbound text changed from code reaches the checks below.
        if (AssociatedObject.IsFocused || BindingOperations.IsDataBound(AssociatedObject, TextBox.TextProperty)) return;
        if (string.IsNullOrEmpty(AssociatedObject.Text))
        {
            ShowDefault();
            return;
        }
        // User is typing
        SetIsDefaultTextShown(AssociatedObject, false);
    }
    
    private bool IsShowingDefault
    {
        get
        {
            var be = AssociatedObject.GetBindingExpression(TextBox.TextProperty);
            // True only when the binding on Text has this behavior as its Source, which is the
            // placeholder binding made by ShowDefault; when Text has no binding the result is
            // false.
            return be?.ParentBinding.Source == this;
        }
    }
    
    private void ShowDefault()
    {
        // This guard stops _originalBinding from being overwritten with the placeholder binding,
        // which would make ShowOriginal restore the placeholder instead of the real value.
        if (IsShowingDefault) return;
        _originalBinding = AssociatedObject.GetBindingExpression(TextBox.TextProperty);
        AssociatedObject.SetBinding(TextBox.TextProperty, new Binding
        {
            Source = this,
            Path = new PropertyPath(DefaultTextProperty),
            Mode = BindingMode.OneWay,
        });
        SetIsDefaultTextShown(AssociatedObject, true);
    }
    
    private void ShowOriginal()
    {
        // Reapplies the saved Binding object taken from ParentBindingBase, so the box shows its
        // bound value again.
        if (_originalBinding is not null)
            AssociatedObject.SetBinding(TextBox.TextProperty, _originalBinding.ParentBindingBase);
        else if (IsShowingDefault)
            BindingOperations.ClearBinding(AssociatedObject, TextBox.TextProperty);
        SetIsDefaultTextShown(AssociatedObject, false);
    }
}
