/*
 * Translates enum values between the backend library's types, this program's types and the logging
 * library's types.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using TTLogLevel = ElriVik.TimeTagger.LogLevel;

namespace LorbeLix.Instruments;

public static class EnumExtensions
{
    /// <summary>
    /// Only Info, Warn and Error have a mapping; any other backend level throws the exception from
    /// Checker.NewWrongPlaceException.
    /// </summary>
    public static LogLevel ToMsLogLevel(this TTLogLevel logLevel)
    {
        return logLevel switch
        {
            TTLogLevel.Info => LogLevel.Information,
            TTLogLevel.Warn => LogLevel.Warning,
            TTLogLevel.Error => LogLevel.Error,
            _ => throw Checker.NewWrongPlaceException()
        };
    }
    
    /// <summary>
    /// Each of the four resolutions maps to the backend value of the same name, and any other value
    /// throws.
    /// </summary>
    public static ElriVik.TimeTagger.Resolution ToTtResolution(this Resolution resolution)
    {
        return resolution switch
        {
            Resolution.Standard => ElriVik.TimeTagger.Resolution.Standard,
            Resolution.HighResA => ElriVik.TimeTagger.Resolution.HighResA,
            Resolution.HighResB => ElriVik.TimeTagger.Resolution.HighResB,
            Resolution.HighResC => ElriVik.TimeTagger.Resolution.HighResC,
            _ => throw Checker.NewWrongPlaceException()
        };
    }
    
    /// <summary>
    /// Unlike the other mappings, an unknown model yields '?' instead of throwing, the same text as
    /// Model.Failed.
    /// </summary>
    public static string ToAbbreviatedName(this Model model)
    {
        return model switch
        {
            Model.Failed => "?",
            Model.Virtual => "TTV",
            Model.TT20 => "TT",
            Model.TTUltra => "TTU",
            Model.TTX => "TTX",
            _ => "?",
        };
    }
}
