/*
 * Keeps a per-tagger copy of the conditional-filter trigger and filtered channels and of the
 * server access mode. This lets single-channel changes be applied as one complete filter call. The
 * copy is seeded from the tagger's current filter on first use. Each update changes one set and,
 * only when Update reports a change, pushes both sets to the device or clears the filter. The
 * event-divider and server-start wrappers log failures instead of throwing.
 */
namespace LorbeLix.Instruments
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Extensions.Logging;
    using LorbeLix.Foundation;
    using ElriVik.TimeTagger;

    public static class TimeTaggerExtensions
    {
        // Just some constants for managing conditional filters that must be set at once
#pragma warning disable SA1602 // Enumeration items should be documented
        private class TimeTaggerData
        {
            public HashSet<int> conditionalFilterTrigger { get; }

            public HashSet<int> conditionalFilterFiltered { get; }

            public AccessMode accessMode { get; set; }

            public TimeTaggerData(TimeTaggerSource tagger)
            {
                // Seeds both sets from the tagger's current filter so the copy starts in step with
                // the device.
                this.conditionalFilterTrigger = new(tagger.getConditionalFilterTrigger());
                this.conditionalFilterFiltered = new(tagger.getConditionalFilterFiltered());
            }
        }

        private static readonly Dictionary<TimeTaggerSource, TimeTaggerData> _timeTaggerData = [];
#pragma warning restore SA1602 // Enumeration items should be documented

        public static void updateConditionalFilterTrigger(
            this TimeTaggerSource tagger,
            int channel,
            bool isTrigger)
        {
            var data = _timeTaggerData.GetOrInit(tagger);

            // When Update reports false, the device is not touched.
            if (!data.conditionalFilterTrigger.Update(channel, isTrigger))
            {
                return;
            }

            updateConditionalFilter(tagger, data);
        }

        public static void updateConditionalFilterFiltered(
            this TimeTaggerSource tagger,
            int channel,
            bool isFiltered)
        {
            var data = _timeTaggerData.GetOrInit(tagger);

            if (!data.conditionalFilterFiltered.Update(channel, isFiltered))
            {
                return;
            }

            updateConditionalFilter(tagger, data);
        }

        public static bool isConditionalFilterTriggerChannel(
            this TimeTaggerSource tagger,
            int channel)
        {
            return _timeTaggerData.GetOrInit(tagger).conditionalFilterTrigger.Contains(channel);
        }

        public static bool isConditionalFilterFilteredChannel(
            this TimeTaggerSource tagger,
            int channel)
        {
            return _timeTaggerData.GetOrInit(tagger).conditionalFilterFiltered.Contains(channel);
        }

        public static void setEventDividerSafe(this TimeTaggerSource tagger, int channel, uint divider)
        {
            try
            {
                if (divider == 0U)
                {
                    // Zero is raised to 1 before the call, so the logged value is the one actually
                    // sent.
                    divider = 1;
                }

                tagger.setEventDivider(channel, divider);
                Context.Logger.LogTrace("setEventDivider({channel}, {divider})", channel, divider);
            }
            catch (Exception e)
            {
                Context.Logger.LogError(e, "setEventDivider({channel}, {divider}) -> {exception}", channel, divider, e.Message);
            }
        }

        public static void startServerSafe(this ElriVik.TimeTagger.TimeTagger tagger, AccessMode accessMode, int[] channels, uint port)
        {
            // Stays '?' if the join throws, e.g. on null channels, so the error log still shows a
            // value.
            var channelsString = "?";

            try
            {
                channelsString = "[" + string.Join(", ", channels) + "]";
                // The access mode is stored before startServer runs, so it is recorded even if the
                // call throws. Channels {1, 2} are logged as '[1, 2]'.
                tagger.startServer(_timeTaggerData.GetOrInit(tagger).accessMode = accessMode, channels, port);
                Context.Logger.LogTrace("startServer({accessMode}, {channels}, {port})", accessMode, channelsString, port);
            }
            catch (Exception e)
            {
                Context.Logger.LogError(e, "startServer({accessMode}, {channels}, {port}) -> {exception}", accessMode, channelsString, port, e.Message);
            }
        }

        public static AccessMode? getServerMode(this ElriVik.TimeTagger.TimeTagger tagger)
        {
            // Returns the last mode passed to startServerSafe while a server runs, else null.
            // Before any such call it is the default AccessMode value.
            return tagger.isServerRunning() ? _timeTaggerData.GetOrInit(tagger).accessMode : null;
        }

        private static void updateConditionalFilter(TimeTaggerSource tagger, TimeTaggerData data)
        {
            // The filter is set only when both sets are non-empty. For example, triggers {1} with
            // no filtered channels clears it, and it is set again once a filtered channel is
            // added.
            if (data.conditionalFilterTrigger.Count != 0
                && data.conditionalFilterFiltered.Count != 0)
            {
                tagger.setConditionalFilter(data.conditionalFilterTrigger.ToArray(), data.conditionalFilterFiltered.ToArray());
            }
            else
            {
                tagger.clearConditionalFilter();
            }
        }

        private static TimeTaggerData GetOrInit(this Dictionary<TimeTaggerSource, TimeTaggerData> dict, TimeTaggerSource tagger)
        {
            // Creating the entry reads the tagger's current filter once.
            if (!dict.TryGetValue(tagger, out var data))
            {
                dict[tagger] = data = new TimeTaggerData(tagger);
            }

            return data;
        }
    }
}
