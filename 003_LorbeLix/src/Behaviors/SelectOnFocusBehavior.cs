/*
 * Selects the text of a TextBox when it gains keyboard focus, either all of it or only the part a
 * regular expression picks out. Keyboard focus calls ApplySelection directly. A left click on a
 * box that does not yet have focus is intercepted and turned into a Focus call, which reaches
 * ApplySelection through the same keyboard-focus event. An empty pattern, a pattern that finds no
 * match and an invalid pattern all fall back to selecting the whole text.
 */
namespace LorbeLix.Behaviors;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using Microsoft.Xaml.Behaviors;

/// <summary>
/// Automatically selects the text of a <see cref="TextBox"/> whenever it receives keyboard focus.
/// Optionally, a regular <see cref="Regex"/> can be specified with the property
/// <see cref="SelectionPatternProperty"/> to select only a well-defined part of the text. If the
/// <see cref="Regex"/> does not apply, the whole text gets selected.
/// </summary>
public class SelectOnFocusBehavior : Behavior<TextBox>
{
    /// <summary>
    /// Defines which part of the text shall be selected upon focus.
    /// Identifies the <see cref="SelectionPattern"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty SelectionPatternProperty =
        DependencyProperty.Register(nameof(SelectionPattern), typeof(string), typeof(SelectOnFocusBehavior),
            new (null));

    /// <summary>
    /// Gets or sets a regular <see cref="Regex"/>. If it applies, the part of the text which is selected upon
    /// focus is defined as follows: The substring according to the named group "sel", if this group
    /// exists. Otherwise the substring according to the complete expression itself. If the
    /// <see cref="Regex"/> does not apply for the text, the whole text gets selected.
    /// </summary>
    public string SelectionPattern
    {
        get => (string)GetValue(SelectionPatternProperty);
        set => SetValue(SelectionPatternProperty, value);
    }

    /// <exclude/>
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.GotKeyboardFocus += OnGotKeyboardFocus;
        AssociatedObject.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
    }

    /// <exclude/>
    protected override void OnDetaching()
    {
        AssociatedObject.GotKeyboardFocus -= OnGotKeyboardFocus;
        AssociatedObject.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
        base.OnDetaching();
    }

    private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        ApplySelection();
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // We are only interested on mouse events which are going to setting the keyboard focus
        // In this case we enforce that the selection is applied but prevent the caret to be set by setting e.Handled = true
        if (AssociatedObject.IsKeyboardFocusWithin) return;
        // Handling the click stops the TextBox from placing the caret at the click point, which
        // would otherwise replace the selection made by ApplySelection.
        e.Handled = true;
        AssociatedObject.Focus();
    }

    private void ApplySelection()
    {
        // Null text is treated as empty, so Regex.Match always receives a string.
        var text = AssociatedObject.Text ?? string.Empty;
        var pattern = SelectionPattern;
        if (string.IsNullOrEmpty(pattern))
        {
            AssociatedObject.SelectAll();
            return;
        }

        // Regex.Match throws ArgumentException for a malformed pattern; the catch below then
        // selects the whole text.
        try
        {
            // Example: for the text "12.5 ns" and the pattern "(?<sel>\d+\.\d+)", group sel starts
            // at index 0 with length 4, so "12.5" is selected. With the pattern "ns", which has no
            // sel group, the whole match at index 5 with length 2 is selected.
            var match = Regex.Match(text, pattern);
            if (!match.Success)
            {
                AssociatedObject.SelectAll();
                return;
            }
            // Asking for a group name the pattern does not define returns a group whose Success is
            // false, so such patterns go to the else branch.
            var group = match.Groups["sel"];
            int start;
            int length;
            if (group.Success)
            {
                start = group.Index;
                length = group.Length;
            }
            else
            {
                // Fall back to the complete match to not break patterns which have no dedicated group
                start = match.Index;
                length = match.Length;
            }
            AssociatedObject.Select(start, length);
        }
        catch (ArgumentException)
        {
            // Invalid .NET regular expression
            AssociatedObject.SelectAll();
        }
    }
}
