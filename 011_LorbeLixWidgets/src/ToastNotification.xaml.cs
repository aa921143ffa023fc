/*
 * A WPF user control that shows a queue of toast messages in two item lists, one vertical and one
 * horizontal, and lets the user dismiss them. Setting Message points both lists at the queue's
 * Queue collection, and changing Orientation shows one list while collapsing the other. A close
 * button removes the message held in its Tag, and a double-click empties the whole queue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using LorbeLix.Primitives.Interactions;

namespace LorbeLix.Widgets
{
    public partial class ToastNotification : UserControl
    {
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(
                nameof(Message), typeof(ToastMessageQueue), typeof(ToastNotification),
                new PropertyMetadata(null, MessageChanged));

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(
                nameof(Orientation), typeof(Orientation), typeof(ToastNotification),
                new PropertyMetadata(Orientation.Vertical, OnOrientationChanged));

        public ToastNotification()
        {
            this.InitializeComponent();
            // Setting Message raises MessageChanged, so both lists get an ItemsSource. This has to
            // come after InitializeComponent, because the callback uses the named lists.
            this.Message = new ToastMessageQueue();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Each close button's Tag holds the ToastMessage it dismisses, and the cast fails if
            // Tag holds any other type.
            if (sender is Button b) this.ClearToast((ToastMessage)b.Tag);
        }

        private void ClearToast(ToastMessage message)
        {
            this.Message.Dequeue(message);
        }

        public ToastMessageQueue Message
        {
            get => (ToastMessageQueue)this.GetValue(MessageProperty);
            set => this.SetValue(MessageProperty, value);
        }

        private static void MessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ToastNotification t) t.MessageChanged((ToastMessageQueue)e.NewValue);
        }

        private void MessageChanged(ToastMessageQueue newQueue)
        {
            // Both lists share one collection, so which of them the user sees depends only on
            // their Visibility.
            this._verticalToastItems.ItemsSource = newQueue.Queue;
            this._horizontalToastItems.ItemsSource = newQueue.Queue;
        }

        public Orientation Orientation
        {
            get => (Orientation)this.GetValue(OrientationProperty);
            set => this.SetValue(OrientationProperty, value);
        }

        private static void OnOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ToastNotification t) t.OrientationChanged((Orientation)e.NewValue);
        }

        private void OrientationChanged(Orientation orientation)
        {
            // For example, Horizontal collapses the vertical list and shows the horizontal one,
            // and the collapsed list takes up no layout space.
            this._verticalToastItems.Visibility = orientation == Orientation.Vertical ? Visibility.Visible : Visibility.Collapsed;
            this._horizontalToastItems.Visibility = orientation == Orientation.Horizontal ? Visibility.Visible : Visibility.Collapsed;
        }

        private void _toastUserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The queue's Clear removes every toast at once, unlike the per-message Dequeue that
            // the close button uses.
            this.Message.Clear();
        }
    }
}
