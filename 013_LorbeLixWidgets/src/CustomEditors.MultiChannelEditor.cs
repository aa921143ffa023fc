/*
 * Supplies a multi-select channel editor for the property grid and a text-box read-only helper.
 * Create builds the ComboBoxAdv and stores it, and Attach then binds that same control, so Create
 * has to run first. Attach subscribes to the shared channel pool, fills a read-only collection
 * that becomes the combo box's items, and binds the selection two-way to the property's Value.
 * Detach disposes the subscription. BindIsReadOnly keeps a text box's brushes in step with its
 * IsReadOnly state.
 */
using Splat;
using ReactiveUI;
using LorbeLix.Measurements.Base;
using Syncfusion.Windows.PropertyGrid;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Reflection;
using System.Reactive.Disposables;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using DynamicData;
using DynamicData.Binding;

namespace LorbeLix.Widgets
{
    public class MultiChannelEditor : TypeEditorBase
    {
        private ComboBoxAdv? _comboBox;
        /// <summary>
        /// Looked up once per editor instance, when it is constructed.
        /// </summary>
        private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>()!;
        /// <summary>
        /// The DynamicData Bind in Attach keeps this current until _cleanup is disposed.
        /// </summary>
        private ReadOnlyObservableCollection<IChannelSource>? _channels;
        private CompositeDisposable? _cleanup;

        public MultiChannelEditor() : base()
        {
        }

        public override void Attach(PropertyViewItem? property,
                                    PropertyItem? info)
        {
            _cleanup = new CompositeDisposable();

            // Channels are sorted by absolute channel number, so -3 sits with 3, and by channel
            // type. Changes move to the main thread before Bind because the collection is the
            // combo box's ItemsSource.
            _channelPool.AvailableChannels.Connect()
                .Sort(SortExpressionComparer<IChannel>.Ascending(t => Math.Abs(t.ChannelNumber)))
                .Sort(SortExpressionComparer<IChannel>.Ascending(t => t.ChannelType))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Cast<IChannel, IChannelSource>(ch => ch)
                .Bind(out _channels)
                .Subscribe()
                .DisposeWith(_cleanup);

            BindingOperations.SetBinding(_comboBox,
                                         ItemsControl.ItemsSourceProperty,
                                         new Binding
                                         {
                                             Mode = BindingMode.OneWay,
                                             ValidatesOnDataErrors = true,
                                             ValidatesOnExceptions = true,
                                             ValidatesOnNotifyDataErrors = true,
                                             BindsDirectlyToSource = true,
                                             Source = _channels
                                         });

            // Picking or clearing channels writes the selection back to the property's Value.
            BindingOperations.SetBinding(_comboBox,
                                         ComboBoxAdv.SelectedItemsProperty,
                                         new Binding("Value")
                                         {
                                             Mode = BindingMode.TwoWay,
                                             ValidatesOnDataErrors = true,
                                             ValidatesOnExceptions = true,
                                             ValidatesOnNotifyDataErrors = true,
                                             BindsDirectlyToSource = true,
                                             Source = info,
                                         });

            // The combo box is disabled when the property has no setter or no PropertyItem was
            // passed.
            _comboBox!.IsEnabled = info?.CanWrite ?? false;
            AutomationProperties.SetAutomationId(_comboBox, "MultiChannelEditorId");

        }

        public override void Detach(PropertyViewItem? property)
        {
            // The null check covers a Detach that comes without an earlier Attach.
            _cleanup?.Dispose();
        }

        public override object Create(PropertyInfo? propertyInfo)
        {

            _comboBox = new ComboBoxAdv()
            {
                DisplayMemberPath = "DisplayName",
                MaxWidth = 200,
                AllowMultiSelect = true,
            };

            return _comboBox;
        }

    }

    internal static class CustomEditorUtilities
    {
        /// <summary>
        /// IsReadOnly comes from whether the property has a setter. The caret stays visible so
        /// read-only text can still be navigated.
        /// </summary>
        public static void BindIsReadOnly(this TextBoxBase textBox, PropertyItem propertyItem)
        {
            textBox.IsReadOnly = !propertyItem.CanWrite;
            textBox.IsReadOnlyCaretVisible = true;
            UpdateForeground();

            EventHandler onReadOnlyChanged = (_, _) => UpdateForeground();
            var descriptor = DependencyPropertyDescriptor.FromProperty(TextBoxBase.IsReadOnlyProperty, typeof(TextBoxBase));
            descriptor.AddValueChanged(textBox, onReadOnlyChanged);
            // The value-changed handler is dropped on Unloaded and restored on Loaded. Removing it
            // first avoids a second registration, since one was already added above, before the
            // first load.
            textBox.Loaded += (_, _) =>
            {
                descriptor.RemoveValueChanged(textBox, onReadOnlyChanged);
                descriptor.AddValueChanged(textBox, onReadOnlyChanged);
                UpdateForeground();
            };
            textBox.Unloaded += (_, _) => descriptor.RemoveValueChanged(textBox, onReadOnlyChanged);

            void UpdateForeground()
            {
                var brush = textBox.IsReadOnly ? ThemeHelper.PrimaryDisabledForeground : ThemeHelper.PrimaryForeground;
                textBox.Foreground = brush;
                textBox.CaretBrush = brush;
            }
        }
    }
}
