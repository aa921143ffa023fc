/*
 * Turns a bound set of validation errors into an ordered, de-duplicated list of messages that the
 * control's template can show, along with a flag for whether any exist and their highest severity.
 * A change to Errors, to items inside an observable Errors collection, or to Severity runs
 * UpdateMessages. UpdateMessages converts each error with ValidationMessage.From and then edits
 * one owned collection in place rather than replacing it. The read-only Messages, HasMessages and
 * HighestSeverity properties are set only from that path.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix.UiToolkit.Controls;

public class ValidationFrame : ContentControl
{
    /// <summary>
    /// Registered as an attached property, so it can be set on any element through GetSource and
    /// SetSource; the frame itself never reads it.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            "Source",
            typeof(object),
            typeof(ValidationFrame),
            new PropertyMetadata(default));

    /// <summary>
    /// CollectionChangedEventManager is a weak event manager, so a long-lived errors collection
    /// does not keep a discarded frame alive.
    /// </summary>
    public static readonly DependencyProperty ErrorsProperty =
        DependencyProperty.Register(
            nameof(Errors),
            typeof(IEnumerable),
            typeof(ValidationFrame),
            new PropertyMetadata(default, (d, e) =>
                ((ValidationFrame)d).OnErrorsChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue)));

    /// <summary>
    /// Also the severity given to every error that is not already a ValidationMessage, which is why
    /// changing it rebuilds the messages.
    /// </summary>
    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(
            nameof(Severity),
            typeof(ValidationSeverity),
            typeof(ValidationFrame),
            new PropertyMetadata(ValidationSeverity.Error, (d, _) =>
                ((ValidationFrame)d).UpdateMessages()));

    /// <summary>
    /// Resource key that lets a theme dictionary supply and look up a shared error template for
    /// this control type.
    /// </summary>
    public static ComponentResourceKey ErrorTemplateKey { get; } =
        new(typeof(ValidationFrame), "ErrorTemplate");

    private static readonly DependencyPropertyKey MessagesPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(Messages),
            typeof(IReadOnlyList<ValidationMessage>),
            typeof(ValidationFrame),
            new PropertyMetadata(System.Array.Empty<ValidationMessage>()));

    public static readonly DependencyProperty MessagesProperty = MessagesPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey HasMessagesPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasMessages),
            typeof(bool),
            typeof(ValidationFrame),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasMessagesProperty = HasMessagesPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey HighestSeverityPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HighestSeverity),
            typeof(ValidationSeverity),
            typeof(ValidationFrame),
            new PropertyMetadata(ValidationSeverity.Error));

    public static readonly DependencyProperty HighestSeverityProperty = HighestSeverityPropertyKey.DependencyProperty;

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(ValidationFrame),
            new FrameworkPropertyMetadata(
                default(CornerRadius),
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The only collection behind Messages; SyncMessages is the only code that edits it.
    /// </summary>
    private readonly ObservableCollection<ValidationMessage> _messages = [];

    static ValidationFrame()
    {
        // Makes WPF use the theme style keyed on ValidationFrame rather than the ContentControl
        // style.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(ValidationFrame),
            new FrameworkPropertyMetadata(typeof(ValidationFrame)));
    }

    public ValidationFrame()
    {
        // Set once per instance: bindings hold one wrapper and see later edits only as
        // collection-change notifications, never as a property change.
        SetValue(MessagesPropertyKey, new ReadOnlyObservableCollection<ValidationMessage>(_messages));
    }

    public static object GetSource(DependencyObject element) =>
        element.GetValue(SourceProperty);

    public static void SetSource(DependencyObject element, object value) =>
        element.SetValue(SourceProperty, value);

    public IEnumerable Errors
    {
        get => (IEnumerable)GetValue(ErrorsProperty);
        set => SetValue(ErrorsProperty, value);
    }

    public ValidationSeverity Severity
    {
        get => (ValidationSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    public IReadOnlyList<ValidationMessage> Messages =>
        (IReadOnlyList<ValidationMessage>)GetValue(MessagesProperty);

    public bool HasMessages =>
        (bool)GetValue(HasMessagesProperty);

    public ValidationSeverity HighestSeverity =>
        (ValidationSeverity)GetValue(HighestSeverityProperty);

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    private void OnErrorsChanged(IEnumerable oldErrors, IEnumerable newErrors)
    {
        // Detaching from the old collection first means a replaced collection stops triggering
        // updates on this frame.
        if (oldErrors is INotifyCollectionChanged oldCollection)
        {
            CollectionChangedEventManager.RemoveHandler(
                oldCollection,
                OnErrorsCollectionChanged);
        }

        if (newErrors is INotifyCollectionChanged newCollection)
        {
            CollectionChangedEventManager.AddHandler(
                newCollection,
                OnErrorsCollectionChanged);
        }

        UpdateMessages();
    }

    private void OnErrorsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        UpdateMessages();

    private void UpdateMessages()
    {
        // Distinct relies on record value equality, so two errors that become the same text with
        // the same severity, such as two "Required" strings, collapse into one message. A null
        // Errors yields an empty array.
        var messages = Errors?
            .Cast<object>()
            .Select(error => ValidationMessage.From(error, Severity))
            .Distinct()
            .ToArray() ?? [];

        SyncMessages(messages);
        SetValue(HasMessagesPropertyKey, messages.Length > 0);
        // Because the enum declares Info, Warning, Error in that order, Max picks the most severe
        // message. With no messages, the property falls back to the Severity value.
        SetValue(HighestSeverityPropertyKey, messages.Length > 0
            ? messages.Max(message => message.Severity)
            : Severity);
    }

    /// <summary>
    /// The input must hold no duplicates, which the Distinct step guarantees; otherwise IndexOf
    /// would keep finding the first copy and the loop would keep moving it.
    /// </summary>
    private void SyncMessages(IReadOnlyList<ValidationMessage> messages)
    {
        // Removal runs backwards so that RemoveAt does not shift indexes that are still to be
        // checked.
        for (var index = _messages.Count - 1; index >= 0; index--)
        {
            if (!messages.Contains(_messages[index]))
            {
                _messages.RemoveAt(index);
            }
        }

        // Items that stay are moved rather than recreated, so any item containers bound to them
        // persist. For example, current [A, B, C] and new [C, A]: B is removed to give [A, C],
        // then C is moved from 1 to 0, and A is already at 1.
        for (var index = 0; index < messages.Count; index++)
        {
            var currentIndex = _messages.IndexOf(messages[index]);
            if (currentIndex < 0)
            {
                _messages.Insert(index, messages[index]);
            }
            else if (currentIndex != index)
            {
                _messages.Move(currentIndex, index);
            }
        }
    }
}

public sealed record ValidationMessage(string Text, ValidationSeverity Severity)
{
    /// <summary>
    /// A ValidationMessage passes through with its own severity. A ValidationError is unwrapped and
    /// its ErrorContent converted again, so content that is itself a ValidationMessage also keeps
    /// its severity; null content becomes empty text. Anything else is converted with ToString.
    /// </summary>
    public static ValidationMessage From(object error, ValidationSeverity defaultSeverity) =>
        error switch
        {
            ValidationMessage message => message,
            ValidationError validationError => From(
                validationError.ErrorContent ?? string.Empty,
                defaultSeverity),
            _ => new ValidationMessage(error.ToString() ?? string.Empty, defaultSeverity)
        };

    /// <summary>
    /// Makes a message shown without a template display just its text.
    /// </summary>
    public override string ToString() => Text;
}

public enum TeachingTipPlacement
{
    Top,
    Bottom,
    Left,
    Right
}

public enum ValidationSeverity
{
    Info,
    Warning,
    Error
}
