/*
 * Adds helpers to tagger objects: trigger-level ranges read as a pair, input delays set with
 * errors logged instead of thrown, and per-channel state the device may not provide. Input
 * impedance goes to the hardware only for the 'Time Tagger X' model; for any other tagger, the
 * high-impedance channels are only remembered in a static dictionary. Channel registrations are
 * tracked the same way for every tagger. All dictionary access runs under the shared _lock, and
 * entries are created lazily per tagger object and are not removed anywhere in this class.
 */
namespace LorbeLix.Instruments
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using LorbeLix.Foundation;
    using ElriVik.TimeTagger;
    using Microsoft.Extensions.Logging;
    using Exception = System.Exception;

    public static class TimeTaggerBaseExtensions
    {
        public static (double LowThreshold, double HighThreshold) getTriggerLevels(
            this TimeTaggerHardware tagger,
            int channelNumber)
        {
            var range = tagger.getTriggerLevelRange(channelNumber);
            // The range must hold exactly two values, low then high; e.g. [-2.5, 2.5] becomes
            // (-2.5, 2.5).
            Checker.MustBe(range.Length == 2, "range.Length == 2");
            return (range[0], range[1]);
        }

        public static void setInputDelaySafe(this TimeTaggerSource tagger, int channel, long delay)
        {
            try
            {
                tagger.setInputDelay(channel, delay);
                Context.Logger.LogTrace("setInputDelay({channel}, {delay})", channel, delay);
            }
            catch (Exception e)
            {
                // Failures are logged with channel and delay and then swallowed, so callers
                // continue as if the delay had been set.
                Context.Logger.LogError(e, "setInputDelay({channel}, {delay}) -> {Message}", channel, delay, e.Message);
            }
        }

        // Just some constants for handling the Time Tagger X input impedance simulation
#pragma warning disable SA1602 // Enumeration items should be documented
        private static readonly object _lock = new();

        /// <summary>
        /// Keyed by the tagger object itself, so each open tagger has its own simulated channel
        /// sets.
        /// </summary>
        private static readonly Dictionary<TimeTaggerSource, TimeTaggerBaseData> _timeTaggerBaseData = [];
#pragma warning restore SA1602 // Enumeration items should be documented

        private class TimeTaggerBaseData
        {
            public HashSet<int> fakeInputImpedanceHighChannels { get; } = [];

            public HashSet<int> channelsInUse { get; } = [];
        }

        public static bool getInputImpedanceHighUniversal(this TimeTaggerSource tagger, int channel)
        {
            if (tagger.isTtx(out var taggerHardware))
            {
                return taggerHardware.getInputImpedanceHigh(channel);
            }

            // Reads under _lock without creating an entry.
            lock (_lock)
            {
                return _timeTaggerBaseData.TryGetValue(tagger, out var data)
                    && data.fakeInputImpedanceHighChannels.Contains(channel);
            }
        }

        public static void setInputImpedanceHighUniversal(
            this TimeTaggerSource tagger,
            int channel,
            bool highImpedance)
        {
            if (tagger.isTtx(out var taggerHardware))
            {
                taggerHardware.setInputImpedanceHigh(channel, highImpedance);
            }
            else
            {
                lock (_lock)
                {
                    // GetTimeTaggerBaseData takes _lock again. Monitor locks are reentrant for the
                    // same thread, so the nested lock does not block.
                    var set = tagger.GetTimeTaggerBaseData().fakeInputImpedanceHighChannels;
                    if (highImpedance)
                    {
                        set.Add(channel);
                    }
                    else
                    {
                        set.Remove(channel);
                    }
                }
            }

            Context.Logger.LogTrace("setInputImpedanceHigh({Channel}, {HighImpedance})", channel, highImpedance);
        }

        public static void setRegistrationPatched(this TimeTaggerBase tagger, int channel, bool inUse)
        {
            lock (_lock)
            {
                tagger.GetTimeTaggerBaseData().channelsInUse.Update(channel, inUse);
            }
        }

        public static int getRegistrationsPatched(this TimeTaggerBase tagger, int channel)
        {
            lock (_lock)
            {
                // Reports a registration count of 1 or 0 from the tracked set rather than asking
                // the device.
                return tagger.GetTimeTaggerBaseData().channelsInUse.Contains(channel) ? 1 : 0;
            }
        }

        private static bool isTtx(
            this TimeTaggerSource tagger,
            [NotNullWhen(true)] out TimeTaggerHardware? taggerHardware)
        {
            taggerHardware = tagger as TimeTaggerHardware;
            // A source that is not hardware, or any other model, yields false. A null model
            // compares as an empty string.
            return (taggerHardware?.getModel() ?? string.Empty) == "Time Tagger X";
        }

        private static TimeTaggerBaseData GetTimeTaggerBaseData(this TimeTaggerSource tagger)
        {
            lock (_lock)
            {
                // Creates the entry on first access, so the setters always have a set to write to.
                if (!_timeTaggerBaseData.TryGetValue(tagger, out var data))
                {
                    _timeTaggerBaseData[tagger] = data = new TimeTaggerBaseData();
                }

                return data;
            }
        }
    }
}
