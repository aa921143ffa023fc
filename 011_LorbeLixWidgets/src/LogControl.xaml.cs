/*
 * Shows log events from Context.LogListener in a list view and keeps a read-only count of
 * warning-or-worse records that are not suppressed. Records enter through AddLogRecord, which
 * moves to the UI thread, drops low levels outside in-house mode, raises the count and blinks the
 * list for alarming levels. Every path that flips a record's Suppressed flag moves the count by
 * one, and clearing the list or suppressing all alarms sets it to zero. The menu items and Ctrl+C
 * clear, suppress or copy records, and double-clicking a record toggles its suppression. Two
 * converters serve the bindings: one narrows a width by a parameter, and the other picks a glyph
 * from a record's level and suppression state.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace LorbeLix.Widgets
{
    public partial class LogControl : UserControl
    {
        /// <summary>
        /// Registered read-only, so only this control can change the count, through the private
        /// key, while bindings read it through AlarmingRecordCountProperty.
        /// </summary>
        private static readonly DependencyPropertyKey _alarmingRecordCountPropertyKey = DependencyProperty.RegisterReadOnly(nameof(AlarmingRecordCount), typeof(int), typeof(LogControl), new PropertyMetadata(default(int)));

        public static readonly DependencyProperty AlarmingRecordCountProperty = _alarmingRecordCountPropertyKey.DependencyProperty;

        public int AlarmingRecordCount { get => (int)GetValue(AlarmingRecordCountProperty); private set => SetValue(_alarmingRecordCountPropertyKey, value); }

        public LogControl()
        {
            InitializeComponent();

            // Each reported event is copied into a new LogRecord, which starts unsuppressed; the
            // event may arrive on any thread, and AddLogRecord deals with that.
            Context.LogListener.LogEventReported += (_, e) => AddLogRecord(new() { Timestamp = e.Timestamp, LogLevel = e.LogLevel, Message = e.Message });
            _clearLogMenuItem.Click += (_, _) =>
            {
                _logListView.Items.Clear();
                // No records remain after clearing, so no alarming ones are left to count.
                AlarmingRecordCount = 0;
            };
            _suppressAllAlarmsMenuItem.Click += (_, _) =>
            {
                // Suppresses every alarming record, including ones already suppressed, so a count
                // of zero afterwards matches the list.
                foreach(var item in _logListView.Items.Cast<LogRecord>())
                    if (IsLogLevelAlarming(item.LogLevel))
                        item.Suppressed = true;

                AlarmingRecordCount = 0;
            };
            _copyLogMenuItem.Click += (_, _) => CopySelectedItemsToClipboard();

            KeyDown += OnLogControlKeyDown;
        }

        private void OnLogControlKeyDown(object sender, KeyEventArgs e)
        {
            // HasFlag is true whenever Control is held, so Ctrl+Shift+C also copies.
            if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                CopySelectedItemsToClipboard();
        }

        private void CopySelectedItemsToClipboard()
        {
            if (_logListView.SelectedItems.Count == 0)
                return; 

            // SelectedItems follows selection order, so the records are sorted by time;
            // string.Join writes one LogRecord.ToString line per record.
            var messages = _logListView.SelectedItems.Cast<LogRecord>().OrderBy(x => x.Timestamp);

            try
            {
                // Clipboard.SetText can throw COMException while another process holds the
                // clipboard; the error is logged and reported to Checker instead of being passed
                // up.
                Clipboard.SetText(string.Join(Environment.NewLine, messages));
            }
            catch(System.Runtime.InteropServices.COMException exception)
            {
                Context.Logger.LogError(exception, "NOK: Failed to copy the log message to the clipboard");
                Checker.ShouldNotBeHere(exception);
            }
        }

        [SuppressMessage("Sonar", "S1066:Collapsible \u201cif\u201d statements should be merged", Justification = "Right now it is easier to read this way")]
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Content that is not a LogRecord is reported to Checker and ignored.
            if (((ListViewItem)sender).Content is not LogRecord item)
            {
                Checker.ShouldNotBeHere();
                return;
            }

            if (!IsLogLevelAlarming(item.LogLevel))
                return;

            // Flips suppression and keeps the count in step; for example, with a count of 2,
            // unsuppressing a record makes it 3 and suppressing one makes it 1.
            if (item.Suppressed)
            {
                ++AlarmingRecordCount;
                item.Suppressed = false;
            }
            else
            {
                --AlarmingRecordCount;
                item.Suppressed = true;
            }
        }

        private void AddLogRecord(LogRecord logRecord)
        {
            // do not log debug and trace messages if we are not in house.
            if (logRecord.LogLevel < LogLevel.Information && !Context.InHouse)
                return;

            // gets called from UI thread always, however the check is free so there is no need to skip it.
            if (_logListView.Dispatcher.CheckAccess())
            {
                // ScrollIntoView keeps the newest record visible.
                _logListView.Items.Add(logRecord);
                _logListView.ScrollIntoView(logRecord);

                if (IsLogLevelAlarming(logRecord.LogLevel))
                    ++AlarmingRecordCount;

                // These are the same levels that IsLogLevelAlarming accepts, so every record that
                // raises the count also blinks the list.
                if (logRecord.LogLevel is LogLevel.Warning or LogLevel.Error or LogLevel.Critical)
                    BlinkToDrawAttention();
            }
            else
                Dispatcher.BeginInvoke(new Action(() => AddLogRecord(logRecord)));
        }

        /// <summary>
        /// Each call starts its own timer at Send priority, ticking every 75 ms and switching
        /// opacity between 0.5 and 1.0. It stops after the tenth tick, about 750 ms later, and
        /// because ten is even, that last tick leaves opacity at 1.0.
        /// </summary>
        private void BlinkToDrawAttention()
        {
            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Send);
            var blink = true;
            var blinkCounter = 0;

            timer.Interval = TimeSpan.FromMilliseconds(75);
            timer.Tick += (_, _) =>
            {
                _logListView.Opacity = blink ? 0.5 : 1.0;
                blink = !blink;
                blinkCounter++;

                if (blinkCounter > 9)
                    timer.Stop();
            };

            timer.Start();
        }

        /// <summary>
        /// Warning, Error and Critical are alarming; Trace, Debug, Information and None are not.
        /// </summary>
        private static bool IsLogLevelAlarming(LogLevel logLevel) => logLevel is LogLevel.Warning or LogLevel.Error or LogLevel.Critical;
    }

    public class WidthConverter : IValueConverter
    {
        /// <summary>
        /// Subtracts the parameter from the bound width unless the width is smaller than the
        /// parameter, in which case the width comes back as it was. For example, 300 with "20"
        /// gives 280, and 10 with "20" gives 10. A value that does not parse counts as 0.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double.TryParse(value.ToString(), out var width);
            double.TryParse(parameter.ToString(), out var subtractWidth);

            return width < subtractWidth ? width : width - subtractWidth;
        }

        /// <summary>
        /// The binding is one-way; nothing is converted back.
        /// </summary>
        public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => null;
    }

    public class LogLevelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Expects the (LogLevel, bool) tuple from LogRecord.LogLevelExtended; a suppressed
            // record gets the suppressed glyph whatever its level.
            var tuple = ((LogLevel, bool))value;
            var logLevel = tuple.Item1;
            var suppressed = tuple.Item2;

            if (suppressed)
                return "✔";

            // Any level not listed, such as None, falls back to the enum name.
            return logLevel switch
            {
                LogLevel.Trace => "🐾",
                LogLevel.Debug => "🐾",
                LogLevel.Information => "ℹ",
                LogLevel.Warning => "⚠",
                LogLevel.Error => "⚠",
                LogLevel.Critical => "⚠",
                _ => logLevel.ToString(),
            };
        }

        public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
