/*
 * Builds a themed modal message box from the same arguments as a standard WPF MessageBox call. The
 * constructor turns the first bracketed link in the text into a hyperlink, shows only the buttons
 * that the button set needs, marks the button that matches the default result, reveals the chosen
 * icon and wires each button to a DialogResult. OnClosing then uses DialogResult and the YesNo
 * flag to decide whether a close without a button click is refused or reported through Canceled.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;
using Syncfusion.SfSkinManager;
using Syncfusion.Windows.Shared;
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets
{
    public partial class ChromelessMessageBox
    {
        /// <summary>
        /// Set only for YesNo, so that closing without choosing Yes or No is refused in OnClosing.
        /// </summary>
        private readonly bool _explicitCloseOnly;

        /// <summary>
        /// True after Cancel is clicked, or after a close without any button choice outside the
        /// YesNo case.
        /// </summary>
        public bool Canceled { get; private set; }

        public ChromelessMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult result)
        {
            InitializeComponent();
            ThemeSelector.ApplyCurrentTheme(this);

            Title = caption;

            // Only the first "[caption](url)" is made a link; if its url is not an absolute uri,
            // the text is shown as plain text.
            var match = Regex.Match(messageBoxText, @"\[([^\]]*)\]\(([^)]*)\)");
            if (!match.Success || !Uri.TryCreate(match.Groups[2].Value, UriKind.Absolute, out var hyper_uri))
            {
                _messageBoxTextTextBlock.Text = messageBoxText;
            }
            else
            {
                var hyper_caption = match.Groups[1].Value;
                var hyper_url = match.Groups[2].Value;

                var hyperlink = new Hyperlink(new Run(hyper_caption))
                {
                    NavigateUri = hyper_uri,
                    ToolTip = hyper_url
                };

                hyperlink.RequestNavigate += (_, e) => ProcessHelperService.TryNavigateUrl(e.Uri.OriginalString);

                // The text is split around the match into the text before it, the link showing
                // only its caption, and the text after it, so the bracket syntax is not displayed.
                var before = messageBoxText[..match.Index];
                var after = messageBoxText[(match.Index + match.Length)..];

                _messageBoxTextTextBlock.Inlines.Add(before);
                _messageBoxTextTextBlock.Inlines.Add(hyperlink);
                _messageBoxTextTextBlock.Inlines.Add(after);
            }

            // Any other button value throws the exception built by Checker.NewWrongPlaceException.
            Button[] visibleButtons = button switch
            {
                MessageBoxButton.OK => [_okButton],
                MessageBoxButton.OKCancel => [_okButton, _cancelButton],
                MessageBoxButton.YesNoCancel => [_yesButton, _noButton, _cancelButton],
                MessageBoxButton.YesNo => [_yesButton, _noButton],
                _ => throw Checker.NewWrongPlaceException()
            };

            // MessageBoxResult.None sets no default button, so pressing Enter activates none.
            var defaultButton = result switch
            {
                MessageBoxResult.None => null,
                MessageBoxResult.OK => _okButton,
                MessageBoxResult.Cancel => _cancelButton,
                MessageBoxResult.Yes => _yesButton,
                MessageBoxResult.No => _noButton,
                _ => throw Checker.NewWrongPlaceException()
            };
            if (defaultButton is not null)
                defaultButton.IsDefault = true;

            // When OK is the only button, it also answers Escape.
            if (button == MessageBoxButton.OK)
                _okButton.IsCancel = true;
            else if (button == MessageBoxButton.YesNo)
            {
                // Disable the close button to avoid interfering with the interaction required of the user.
                // This behavior is problematic, e.g., when the user is required to decide on a qaa conversion in timetagger.
                CloseButtonTemplate = (ControlTemplate)Resources["DisabledCloseButtonControlTemplate"];
                // Closing this explicit-choice dialog through the OS close command must never
                // become an implicit "No" answer or close the process it is supposed to guard.
                _explicitCloseOnly = true;
            }

            // Each of the four buttons not listed in visibleButtons is collapsed, whatever its
            // XAML visibility.
            Array.ForEach([_yesButton, _noButton, _okButton, _cancelButton], bt => { bt.Visibility = Array.IndexOf(visibleButtons, bt) == -1 ? Visibility.Collapsed : Visibility.Visible; });

            (visibleButtons.FirstOrDefault(x => x == _okButton) ?? visibleButtons.FirstOrDefault(x => x == _yesButton))?.Focus();

            if (icon == MessageBoxImage.None)
            {
                _imageGrid.Visibility = Visibility.Collapsed;
            }
            else
            {
                var imageRectangle = icon switch
                {
                    MessageBoxImage.Error => _errorRectangle,
                    MessageBoxImage.Warning => _warningRectangle,
                    MessageBoxImage.Question => _questionRectangle,
                    MessageBoxImage.Information => _informationRectangle,
                    _ => throw Checker.NewWrongPlaceException()
                };
                imageRectangle.Visibility = Visibility.Visible;
            }

            // Button click handlers
            _yesButton.Click += (_, _) => DialogResult = true;
            _noButton.Click += (_, _) => DialogResult = false;
            _okButton.Click += (_, _) => DialogResult = true;
            // Yes and OK report true, No and Cancel report false; only Cancel also sets Canceled,
            // so callers can tell No apart from Cancel.
            _cancelButton.Click += (_, _) => { DialogResult = false; Canceled = true; };
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // A button has already set the result, so the close goes ahead unchanged.
            if (DialogResult is not null)
                return;

            if (_explicitCloseOnly)
            {
                e.Cancel = true;
                return;
            }

            // Any other close, such as the window's close command on an OK or OKCancel box, counts
            // as a cancel.
            Canceled = true;
        }
    }
}
