// Stand-in for ReactiveUI.Validation (stubs/ReactiveUI.Validation), written from the program's calls:
// validation texts, validation states and the single-line formatter.
using System.Collections;
using ReactiveUI.Validation.Collections;

namespace ReactiveUI.Validation.Collections
{
    /// <summary>The messages of a validation, one string per message.</summary>
    public interface IValidationText : IEnumerable<string>
    {
        int Count { get; }

        string this[int index] { get; }

        /// <summary>The messages joined by the separator.</summary>
        string ToSingleLine(string? separator = ",");
    }

    public sealed class ValidationText : IValidationText
    {
        private readonly string[] _texts;

        private ValidationText(string[] texts) => _texts = texts;

        /// <summary>No message at all.</summary>
        public static IValidationText None { get; } = new ValidationText([]);

        public int Count => _texts.Length;

        public string this[int index] => _texts[index];

        internal static IValidationText Create(params string?[]? texts)
        {
            var kept = (texts ?? []).Where(t => t is not null).Select(t => t!).ToArray();
            return kept.Length == 0 ? None : new ValidationText(kept);
        }

        internal static IValidationText Create(IEnumerable<IValidationText?> texts) =>
            Create(texts.Where(t => t is not null).SelectMany(t => t!).ToArray());

        public string ToSingleLine(string? separator = ",") => string.Join(separator, _texts);

        public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)_texts).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace ReactiveUI.Validation.States
{
    /// <summary>The outcome of a validation: valid or not, with its messages.</summary>
    public interface IValidationState
    {
        bool IsValid { get; }

        IValidationText Text { get; }
    }

    public sealed class ValidationState : IValidationState
    {
        public ValidationState(bool isValid, IValidationText text)
        {
            IsValid = isValid;
            Text = text;
        }

        public ValidationState(bool isValid, string text)
            : this(isValid, ValidationText.Create(text))
        {
        }

        /// <summary>Valid, without a message.</summary>
        public static IValidationState Valid { get; } = new ValidationState(true, ValidationText.None);

        public bool IsValid { get; }

        public IValidationText Text { get; }
    }
}

namespace ReactiveUI.Validation.Formatters.Abstractions
{
    public interface IValidationTextFormatter<out TOut>
    {
        TOut Format(IValidationText validationText);
    }
}

namespace ReactiveUI.Validation.Formatters
{
    using ReactiveUI.Validation.Formatters.Abstractions;

    /// <summary>Joins the messages into one line with the separator (a space when none is given).</summary>
    public class SingleLineFormatter : IValidationTextFormatter<string>
    {
        private readonly string? _separator;

        public SingleLineFormatter(string? separator = null) => _separator = separator;

        public static SingleLineFormatter Default { get; } = new();

        public string Format(IValidationText validationText) =>
            validationText?.ToSingleLine(_separator ?? " ") ?? string.Empty;
    }
}
