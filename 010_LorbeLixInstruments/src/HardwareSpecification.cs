/*
 * Static tables of input channel numbers and timing jitter figures (in ps) for each instrument
 * model, resolution and edition. Every lookup is a switch that returns a stored array or constant,
 * and an unmatched enum value throws the exception built by Checker.NewWrongPlaceException. The
 * channel lookups hand out the same array instance to every caller, so writing into a returned
 * array changes what later lookups return. The two string wrappers turn that exception into a
 * placeholder text for display.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Instruments
{
    public static class HardwareSpecification
    {
        /// <summary>The index at which the first backside channel of the TDC1of TTX starts</summary>
        public const int TTXFirstBacksideChannelIndex = 19;
        public const int TTXStandardJitter = 2;
        /// <summary>
        /// Kept as a double because, unlike the standard figure above, it has a fractional part.
        /// </summary>
        public const double TTXHighResJitter = 1.5;

        public static int[] TT20Channels { get; } = [1, 2, 3, 4, 5, 6, 7, 8];
        public static int[] TTUltraChannels { get; } = Enumerable.Range(1, 18).ToArray();
        /// <summary>
        /// Holds channels 1 through 20, the same values as ttxTopChannels.
        /// </summary>
        public static int[] TTXChannels { get; } = [.. Enumerable.Range(1, 20)];
        /// <summary>
        /// Five channels, starting at 1 and stepping by four.
        /// </summary>
        public static int[] TTXHighResChannels { get; } = [1, 5, 9, 13, 17];

        public static int[] tt20TopChannels = [1, 2, 3, 4];
        public static int[] tt20BottomChannels = [5, 6, 7, 8];
        /// <summary>
        /// Splits a model's channels into a top group and a bottom group: TT20 gives 1–4 and 5–8,
        /// TTUltra gives 1–9 and 10–18, and TTX puts all twenty channels in the top group with an
        /// empty bottom group.
        /// </summary>
        public static (int[] topChannels, int[] bottomChannels) GetTopBottomChannels(Model model)
        {
            switch(model)
            {
                case Model.TT20:
                    return (tt20TopChannels, tt20BottomChannels);
                case Model.TTUltra:
                    return (ttuTopChannels, ttuBottomChannels);
                case Model.TTX:
                    return (ttxTopChannels, ttxBottomChannels);
                default:
                    // Reached by any model value not listed above.
                    throw Checker.NewWrongPlaceException();
            }
        }
        public static int[] ttuTopChannels = [1, 2, 3, 4, 5, 6, 7, 8, 9];
        public static int[] ttuBottomChannels = [10, 11, 12, 13, 14, 15, 16, 17, 18];

        public static int[] ttxTopChannels = [.. Enumerable.Range(1, 20)];
        /// <summary>
        /// Left empty because every TTX channel is in the top group.
        /// </summary>
        public static int[] ttxBottomChannels = [];

        /// <summary>
        /// For each Resolution, one "Standard" array and one "HighRes" array below are picked by
        /// the two TTUltra lookups, so both lookups must be kept in step when a resolution is
        /// added.
        /// </summary>
        private static readonly int[] _ttUltraStandardChannelsForStandard
            = [.. Enumerable.Range(1, 18)];
        private static readonly int[] _ttUltraStandardChannelsForHighRes
            = [9, 18];
        private static readonly int[] _ttUltraHighResChannelsForStandard
            = [];
        private static readonly int[] _ttUltraHighResChannelsForHighResA
            = [1, 3, 5, 7, 10, 12, 14, 16];
        private static readonly int[] _ttUltraHighResChannelsForHighResB
            = [1, 5, 10, 14];
        private static readonly int[] _ttUltraHighResChannelsForHighResC
            = [5, 14];

        /// <summary>
        /// Standard resolution yields all 18 channels, while each of the three high-res modes
        /// yields the same two-channel array {9, 18}.
        /// </summary>
        public static int[] GetTTUltraLStandardChannels(Resolution resolution)
        {
            switch(resolution)
            {
                case Resolution.Standard:
                    return _ttUltraStandardChannelsForStandard;
                case Resolution.HighResA:
                    return _ttUltraStandardChannelsForHighRes;
                case Resolution.HighResB:
                    return _ttUltraStandardChannelsForHighRes;
                case Resolution.HighResC:
                    return _ttUltraStandardChannelsForHighRes;
                default:
                    throw Checker.NewWrongPlaceException();
            }
        }
        /// <summary>
        /// Standard resolution yields an empty array, and the high-res modes narrow from eight
        /// channels (A) to four (B) to two (C).
        /// </summary>
        public static int[] GetTTUltraHighResChannels(Resolution resolution)
        {
            switch (resolution)
            {
                case Resolution.Standard:
                    return _ttUltraHighResChannelsForStandard;
                case Resolution.HighResA:
                    return _ttUltraHighResChannelsForHighResA;
                case Resolution.HighResB:
                    return _ttUltraHighResChannelsForHighResB;
                case Resolution.HighResC:
                    return _ttUltraHighResChannelsForHighResC;
                default:
                    throw Checker.NewWrongPlaceException();
            }
        }

        /// <summary>Get the jitter value defined in ps.  Strictly speaking, these values are measured for edition 'Value', 'Edu', 
        /// and 'Performance' only.</summary>
        /// <exception cref="HandledException">One or more of the given arguments the case above.</exception>
        public static int GetTTUJitter(Resolution resolution, Edition edition)
            => resolution switch
            {
                Resolution.Standard => edition switch
                {
                    Edition.Value => 42,
                    Edition.Performance => 8,
                    Edition.HighRes => 8,
                    _ => throw Checker.NewWrongPlaceException()
                },
                Resolution.HighResA => 6,
                Resolution.HighResB => 4,
                Resolution.HighResC => 3,
                _ => throw Checker.NewWrongPlaceException()
            };

        /// <summary>Wrapper for GetTTUJitter that returns "?  ps" in case of an exception.</summary>
        /// <returns>Result as string</returns>
        public static string GetSafeTTUJitterString(Resolution resolution, Edition edition)
        {
            // Any exception is caught, including the one for an unlisted resolution or edition, so
            // (Standard, Edu) gives "? ps" and (HighResA, anything) gives "6 ps".
            try
            { 
                var result = GetTTUJitter(resolution, edition);
                return result.ToString() + " ps";
            }
            catch (Exception)
            {
                return "? ps";
            }
        }

        /// <summary>
        /// Only the Performance and Edu editions have a TT20 figure; every other edition throws.
        /// </summary>
        public static int GetTT20Jitter(Edition edition)
            => edition switch
            {
                Edition.Performance => 34,
                Edition.Edu => 790,
                _ => throw Checker.NewWrongPlaceException()
            };

        /// <summary>Wrapper for GetTT20Jitter that returns "?  ps" in case of an exception.</summary>
        /// <returns>Result as string</returns>
        public static string GetSafeTT20JitterString(Edition edition)
        {
            try
            {
                var result = GetTT20Jitter(edition);
                return result.ToString() + " ps";
            }
            catch (Exception)
            {
                // Same placeholder as the TTUltra wrapper, so callers can show either without
                // special cases.
                return "? ps";
            }
        }

    }
}
