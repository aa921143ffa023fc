/*
 * Selects text in a TextBox when it gains keyboard focus. The selection comes from the
 * SelectionPattern regex, and all text is selected when there is no pattern, no match or an
 * invalid pattern. A mouse press on an unfocused box is swallowed and turned into a focus call, so
 * the click cannot reposition the caret over the selection made on focus.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace LorbeLix.Behaviors;

public class SelectOnFocusBehavior : Behavior<TextBox>
{
    public static readonly DependencyProperty SelectionPatternProperty = DependencyProperty.Register(
        nameof(SelectionPattern),
        typeof(string),
        typeof(SelectOnFocusBehavior),
        new PropertyMetadata(null));

    public string SelectionPattern
    {
        get => (string) GetValue(SelectionPatternProperty);
        set => SetValue(SelectionPatternProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        AssociatedObject.GotKeyboardFocus += OnGotKeyboardFocus;
        AssociatedObject.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
    }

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

    private void OnPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Once the box has focus, clicks behave normally, so the caret can be placed.
        if (AssociatedObject.IsKeyboardFocusWithin)
        {
            return;
        }

        e.Handled = true;
        AssociatedObject.Focus();
    }

    private void ApplySelection()
    {
        // A null Text is treated as empty, so the regex still runs.
        var text = AssociatedObject.Text ?? string.Empty;
        var pattern = SelectionPattern;

        if (string.IsNullOrEmpty(pattern))
        {
            AssociatedObject.SelectAll();
            return;
        }

        try
        {
            var match = Regex.Match(text, pattern);
            if (!match.Success)
            {
                AssociatedObject.SelectAll();
                return;
            }

            // A named group "sel" narrows the selection to that part of the match; without it, the
            // whole match is selected. Example: the pattern ^(?<sel>\w+)\. on "report.txt" selects
            // "report", at index 0 with length 6.
            var group = match.Groups["sel"];
            int start, length;
            if (!group.Success)
            {
                start = match.Index;
                length = match.Length;
                AssociatedObject.Select(start, length);
            }
            else
            {
                start = group.Index;
                length = group.Length;
                AssociatedObject.Select(start, length);
            }
        }
        catch (ArgumentException)
        {
            AssociatedObject.SelectAll();
        }
    }
}
