/*
 * Edits a directory-path property as a text box with a browse button in a dock panel. Create
 * builds both controls and keeps them in fields, and Attach, called afterwards, binds the text
 * two-way to the property's Value. Attach also ties the button's enabled state to the text box's
 * read-only state. Typed text and a folder picked in the dialog both land in the text box, so both
 * pass the same binding and its fully-qualified-path rule. The tooltip shows the first validation
 * error or else the full path.
 */
using Syncfusion.Windows.Controls.Input;
using Syncfusion.Windows.PropertyGrid;
using System.Globalization;
using System.IO;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Key = System.Windows.Input.Key;
using System.Reflection;
using Syncfusion.Windows.Shared;
using LorbeLix.Foundation;

namespace LorbeLix.Widgets
{
    public class DirectorySelector : TypeEditorBase
    {
        private SfTextBoxExt? _textBox;
        private Button? _button;

        public DirectorySelector() : base()
        {
        }

        public override void Attach(PropertyViewItem? property, PropertyItem? info)
        {
            // Each keystroke is pushed to Value. The validation rule checks the raw text first,
            // and a path it rejects is not written to the source.
            var textBoxBinding = new System.Windows.Data.Binding("Value")
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                Source = info,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
                ValidatesOnExceptions = true,
                ValidatesOnDataErrors = true
            };
            textBoxBinding.ValidationRules.Add(new FullyQualifiedPathRule());
            BindingOperations.SetBinding(_textBox, TextBox.TextProperty, textBoxBinding);

            // The tooltip starts as the current path; a Value that is not a string gives no
            // tooltip.
            _textBox!.ToolTip = info?.Value as string;

            CustomEditorUtilities.BindIsReadOnly(_textBox, info!);

            // The button follows the text box's read-only state, which can change while shown.
            BindingOperations.SetBinding(_button, UIElement.IsEnabledProperty, new System.Windows.Data.Binding("IsReadOnly")
            {
                Source = _textBox,
                Converter = new WritableToEnabledConverter(info?.CanWrite ?? false)
            });
            AutomationProperties.SetAutomationId(_button, "DirectorySelectorButtonId");
            AutomationProperties.SetAutomationId(_textBox, "DirectorySelectorTextBoxId");
        }

        public override object Create(PropertyInfo? propertyInfo)
        {

            _textBox = new SfTextBoxExt
            {
                Foreground = ThemeHelper.PrimaryForeground,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Watermark = "Select a directory",
                VerticalContentAlignment = VerticalAlignment.Center,
            };

            // When no ValidationTextBox style is found, the text box keeps its default style and
            // the case goes to Checker.ShouldNotBeHere.
            if (Application.Current.TryFindResource("ValidationTextBox") is Style style)
            {
                _textBox.Style = style;
            }
            else
            {
                Checker.ShouldNotBeHere();
            }

            // While any validation error remains, the first error's content replaces the path as
            // the tooltip.
            _textBox.TextChanged += (_, _) =>
            {
                var errors = Validation.GetErrors(_textBox);
                _textBox!.ToolTip = errors.Count > 0 ? errors[0].ErrorContent as string : _textBox.Text;
            };

            DockPanel.SetDock(_textBox, Dock.Left);

            _button = new Button
            {
                Content = "...",
                Width = 30,
                Margin = new Thickness(5, 5, 0, 5)
            };

            DockPanel.SetDock(_button, Dock.Right);

            // The folder browser opens at the current text. On OK the chosen path replaces the
            // text, which the binding then validates and writes to Value. Cancel leaves the text
            // unchanged.
            _button.Click += (_, _) =>
            {
                var dialog = new Forms.FolderBrowserDialog
                {
                    SelectedPath = _textBox!.Text
                };
                var result = dialog.ShowDialog();
                if (result == Forms.DialogResult.OK)
                {
                    _textBox.Text = dialog.SelectedPath;
                }
            };

            // The button is added before the text box. A DockPanel fills with its last child by
            // default, so the text box takes whatever width the 30-pixel button leaves.
            var dockPanel = new DockPanel();
            dockPanel.Children.Add(_button);
            dockPanel.Children.Add(_textBox);

            return dockPanel;
        }

        /// <summary>
        /// Yields true only when the property has a setter and the text box is not read-only. For
        /// example, CanWrite true with IsReadOnly false gives true, while CanWrite false gives
        /// false whatever IsReadOnly is. ConvertBack returns DoNothing, so nothing flows back.
        /// </summary>
        private class WritableToEnabledConverter : IValueConverter
        {
            private readonly bool _canWrite;

            public WritableToEnabledConverter(bool canWrite)
            {
                _canWrite = canWrite;
            }

            public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            {
                return _canWrite && !(value is bool isReadOnly && isReadOnly);
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            {
                return System.Windows.Data.Binding.DoNothing;
            }
        }

        private class FullyQualifiedPathRule : ValidationRule
        {
            /// <summary>
            /// Rejects null, empty and relative input. For example, C:\data and \\server\share
            /// pass, while data and the drive-relative C:data fail.
            /// </summary>
            public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
            {
                var input = value as string;
                return string.IsNullOrEmpty(input) || !Path.IsPathFullyQualified(input)
                    ? new ValidationResult(false, "Must be a non-empty, absolute (rooted) path.")
                    : ValidationResult.ValidResult;
            }
        }

        /// <summary>
        /// Hands only Tab, Up and Down to the property grid. Every other key, such as Left or Home,
        /// is left to the editor.
        /// </summary>
        public override bool ShouldPropertyGridTryToHandleKeyDown(Key key)
        {
            return key switch
            {
                Key.Tab => true,
                Key.Up => true,
                Key.Down => true,
                _ => false,
            };
        }
    }
}
