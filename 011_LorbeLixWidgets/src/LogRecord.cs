/*
 * Holds one log entry for display. Setting Suppressed passes LogLevelExtended's name to
 * NotifyPropertyChanged, which refreshes the level-and-flag glyph, and ToString gives the
 * tab-separated line used for clipboard copies.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using System;
using System.Globalization;

namespace LorbeLix.Widgets
{
    public class LogRecord : NotifierPropertyChanged
    {
        public DateTime Timestamp { get; set; }
        public LogLevel LogLevel { get; set; }
        public string? Message { get; set; }
        public bool Suppressed { get => _suppressed; set => NotifyPropertyChanged(ref _suppressed, value, nameof(LogLevelExtended)); }
        public (LogLevel, bool) LogLevelExtended { get => (LogLevel, Suppressed); }

        private bool _suppressed;

        public override string ToString() => $"{LogLevel} \t{Message} \t{Timestamp.ToString(CultureInfo.CurrentCulture)}";
    }
}
