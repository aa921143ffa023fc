// Stand-in for AvalonEdit (stubs/AvalonEdit, assembly ICSharpCode.AvalonEdit), written from the
// program's calls. The editor keeps its text in a TextDocument and holds its options; it draws
// nothing of its own and highlights nothing. A highlighting is known by its name only.
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : Control
    {
        public static readonly DependencyProperty DocumentProperty = DependencyProperty.Register(
            nameof(Document), typeof(TextDocument), typeof(TextEditor), new PropertyMetadata(null));

        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            nameof(IsReadOnly), typeof(bool), typeof(TextEditor), new PropertyMetadata(false));

        public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
            nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor), new PropertyMetadata(false));

        public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register(
            nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor), new PropertyMetadata(null));

        public TextEditor() => Document = new TextDocument();

        public TextDocument Document
        {
            get => (TextDocument)GetValue(DocumentProperty);
            set => SetValue(DocumentProperty, value);
        }

        /// <summary>The document's text; an empty string when there is no document.</summary>
        public string Text
        {
            get => Document?.Text ?? string.Empty;
            set
            {
                Document ??= new TextDocument();
                Document.Text = value ?? string.Empty;
            }
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public bool ShowLineNumbers
        {
            get => (bool)GetValue(ShowLineNumbersProperty);
            set => SetValue(ShowLineNumbersProperty, value);
        }

        [TypeConverter(typeof(HighlightingDefinitionTypeConverter))]
        public IHighlightingDefinition? SyntaxHighlighting
        {
            get => (IHighlightingDefinition?)GetValue(SyntaxHighlightingProperty);
            set => SetValue(SyntaxHighlightingProperty, value);
        }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>The text shown by a <see cref="TextEditor"/>.</summary>
    public class TextDocument
    {
        public string Text { get; set; } = string.Empty;
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    /// <summary>A syntax highlighting, known by its name (for example "C#").</summary>
    [TypeConverter(typeof(HighlightingDefinitionTypeConverter))]
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    /// <summary>Turns a name written in XAML into a highlighting of that name.</summary>
    public sealed class HighlightingDefinitionTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
            sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
            value is string name ? new NamedHighlightingDefinition(name) : base.ConvertFrom(context, culture, value);

        private sealed record NamedHighlightingDefinition(string Name) : IHighlightingDefinition;
    }
}
