/*
 * Keeps a set of three toggle buttons and the SelectedResolution dependency property in step, so
 * that at most one of HighResA, HighResB or HighResC shows as checked and Standard shows none.
 * Changes to the property, whether from a binding or from code, reach OnSelectedResolutionChanged,
 * which rebuilds the button states. Checking a button writes its value back to the property and
 * clears the other two. Clicking the active button off returns the property to Standard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using LorbeLix.Instruments;

namespace LorbeLix.Widgets {
    /// <summary>
    /// Interaction logic for ResolutionSelector.xaml
    /// </summary>
    public partial class ResolutionSelector : UserControl {


        /// <summary>
        /// The default is Standard, which matches no button, so all three start unchecked.
        /// </summary>
        public static readonly DependencyProperty SelectedResolutionProperty =
            DependencyProperty.Register("SelectedResolution", typeof(Resolution), typeof(ResolutionSelector), 
           new PropertyMetadata(Resolution.Standard, new PropertyChangedCallback(OnSelectedResolutionChanged)));


        public Resolution SelectedResolution {
            get { return (Resolution)GetValue(SelectedResolutionProperty); }
            set { SetValue(SelectedResolutionProperty, value); }
        }



        /// <summary>
        /// Forwards the change to the instance method with the new value cast to Resolution.
        /// </summary>
        private static void OnSelectedResolutionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            (d as ResolutionSelector).OnSelectedResolutionChanged((Resolution)e.NewValue);
        }

        private void OnSelectedResolutionChanged(Resolution newValue) {

            // Clearing all three first means Standard, or any value not listed below, leaves every
            // button unchecked.
            _highResASelector.IsChecked = false;
            _highResBSelector.IsChecked = false;
            _highResCSelector.IsChecked = false;

            switch (newValue) {
                case Resolution.HighResA:
                    _highResASelector.IsChecked = true;
                    break;
                case Resolution.HighResB:
                    _highResBSelector.IsChecked = true;
                    break;
                case Resolution.HighResC:
                    _highResCSelector.IsChecked = true;
                    break;
            }

        }


        public ResolutionSelector() {
            InitializeComponent();
        }

        /// <summary>
        /// When checking comes from the property callback, the value set here already equals the
        /// current one, so WPF raises no second change and there is no loop.
        /// </summary>
        private void SelectResolutionA_Checked(object sender, RoutedEventArgs e) {
            SelectedResolution = Resolution.HighResA;
            _highResBSelector.IsChecked = false;
            _highResCSelector.IsChecked = false;
        }

        private void SelectResolutionB_Checked(object sender, RoutedEventArgs e) {
            SelectedResolution = Resolution.HighResB;
            _highResASelector.IsChecked = false;
            _highResCSelector.IsChecked = false;
        }

        private void SelectResolutionC_Checked(object sender, RoutedEventArgs e) {
            SelectedResolution = Resolution.HighResC;
            _highResASelector.IsChecked = false;
            _highResBSelector.IsChecked = false;
        }

        /// <summary>
        /// Acts only if the click left the button unchecked, which means the user turned off the
        /// active choice; the control then falls back to Standard.
        /// </summary>
        private void SelectResolution_Click(object sender, RoutedEventArgs e) {
            if((sender as ToggleButton) is { IsChecked: false }) {
                SelectedResolution = Resolution.Standard;
                _highResASelector.IsChecked = false;
                _highResBSelector.IsChecked = false;
                _highResCSelector.IsChecked = false;
            }
        }

    }
}
