/*
 * Caches each source's conditional filter and server access mode. Edits update the cached trigger
 * and filtered sets and push them to the device at once. Reads first resync the cache from the
 * device, at most once per throttling interval. An edit counter, bumped under the per-source lock,
 * lets a resync that read the device during an edit drop its stale result. getServerMode returns
 * the stored mode only while the server runs.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments;

public static class TimeTaggerExtensions
{
    /// <summary>
    /// GetOrInit creates entries on first use, and the concurrent dictionary lets several threads
    /// look up or add sources at once.
    /// </summary>
    private static readonly ConcurrentDictionary<TimeTaggerSource, TimeTaggerData> _timeTaggerData = [];

    /// <summary>
    /// Set to half of MetaTimeTagger.SettingsPullInterval; a resync is skipped if the last one was
    /// more recent than this.
    /// </summary>
    private static readonly TimeSpan _syncThrottlingInterval = MetaTimeTagger.SettingsPullInterval / 2;

    private class TimeTaggerData(TimeTaggerSource tagger)
    {
        /// <summary>
        /// The constructor reads the device's current trigger and filtered channels, so a new entry
        /// starts in step with the device.
        /// </summary>
        public HashSet<int> conditionalFilterTrigger { get; } = new(tagger.getConditionalFilterTrigger());
        public HashSet<int> conditionalFilterFiltered { get; } = new(tagger.getConditionalFilterFiltered());
        /// <summary>
        /// This starts at creation time, so a resync right after that initial read is throttled.
        /// </summary>
        public DateTimeOffset LastConditionalFilterRefresh { get; set; } = RxSchedulers.TaskpoolScheduler.Now;
        public Lock ConditionalFilterLock { get; } = new();
        public long ConditionalFilterEditVersion { get; set; }
        public AccessMode accessMode { get; set; }
    }

    #region Conditional filter extensions

    public static void updateConditionalFilterTrigger(this TimeTaggerSource tagger, int channel, bool isTrigger)
    {
        var r = GetOrInit(_timeTaggerData, tagger);
        using var _ = r.ConditionalFilterLock.EnterScope();
        // A false result from Update ends the call without bumping the version or writing to the
        // device.
        if (!r.conditionalFilterTrigger.Update(channel, isTrigger))
        {
            return;
        }
        // The bump happens under the lock, so a resync whose device read began before this edit
        // sees a changed version and discards what it read.
        r.ConditionalFilterEditVersion++;
        updateConditionalFilter(tagger, r);
    }

    public static void updateConditionalFilterFiltered(this TimeTaggerSource tagger, int channel, bool isFiltered)
    {
        var r = GetOrInit(_timeTaggerData, tagger);
        using var _ = r.ConditionalFilterLock.EnterScope();
        if (!r.conditionalFilterFiltered.Update(channel, isFiltered))
        {
            return;
        }
        r.ConditionalFilterEditVersion++;
        updateConditionalFilter(tagger, r);
    }

    public static bool isConditionalFilterTriggerChannel(this TimeTaggerSource tagger, int channel)
    {
        var r = GetOrInit(_timeTaggerData, tagger);
        syncConditionalFilterData(tagger, r);
        using var _ = r.ConditionalFilterLock.EnterScope();
        return r.conditionalFilterTrigger.Contains(channel);
    }

    public static bool isConditionalFilterFilteredChannel(this TimeTaggerSource tagger, int channel)
    {
        var r = GetOrInit(_timeTaggerData, tagger);
        syncConditionalFilterData(tagger, r);
        using var _ = r.ConditionalFilterLock.EnterScope();
        return r.conditionalFilterFiltered.Contains(channel);
    }

    /// <summary>
    /// Update the TimeTagger's state based on the current conditional filter trigger and filtered configuration.
    /// </summary>
    /// <param name="tagger">The <see cref="TimeTaggerSource"/> for which to make the update.</param>
    /// <param name="data">The <see cref="TimeTaggerData"/> that contains most-recent information about the tagger.</param>
    private static void updateConditionalFilter(TimeTaggerSource tagger, TimeTaggerData data)
    {
        // The device filter is set only when both sets are non-empty. For example, trigger {1}
        // with filtered {} clears the filter on the device, while the cache still keeps channel 1.
        if (data.conditionalFilterTrigger.Count == 0 || data.conditionalFilterFiltered.Count == 0)
        {
            tagger.clearConditionalFilter();
        }
        else
        {
            tagger.setConditionalFilter([.. data.conditionalFilterTrigger], [.. data.conditionalFilterFiltered]);
        }
    }

    private static void syncConditionalFilterData(TimeTaggerSource tagger, TimeTaggerData data)
    {
        // this is to avoid racing issues if we are not the only client to change conditional filter.

        // grab most-recent data
        long ConditionalFilterEditVersion;
        {
            using var _ = data.ConditionalFilterLock.EnterScope();
            var now = RxSchedulers.TaskpoolScheduler.Now;
            // Example: with an interval of 1 s, a read 0.4 s after the last refresh returns the
            // cached value without asking the device.
            if (now - data.LastConditionalFilterRefresh < _syncThrottlingInterval)
            {
                // sync at most every X seconds
                return;
            }
            data.LastConditionalFilterRefresh = now;
            ConditionalFilterEditVersion = data.ConditionalFilterEditVersion;
        }

        // this might take a while and doesn't need the lock.
        var newTrigger = new HashSet<int>(tagger.getConditionalFilterTrigger());
        var newFiltered = new HashSet<int>(tagger.getConditionalFilterFiltered());
        
        // update state.
        using var __ = data.ConditionalFilterLock.EnterScope();
        if (data.ConditionalFilterEditVersion != ConditionalFilterEditVersion)
        {
            // data has been modified in the meantime, never mind the old results.
            return;
        }

        // fast path, no update.
        if (data.conditionalFilterTrigger.SetEquals(newTrigger) && data.conditionalFilterFiltered.SetEquals(newFiltered))
        {
            return;
        }

        // break down our active configuration into a comparable state.
        var isActive = data.conditionalFilterTrigger.Count != 0 && data.conditionalFilterFiltered.Count != 0;
        // Both sides are reduced to active or inactive. If both are inactive, the cache is left as
        // is: a cached trigger {2} with filtered {} against a device reporting {} and {} keeps
        // channel 2 as a trigger.
        var shouldBeActive = newTrigger.Count != 0 && newFiltered.Count != 0;

        // no update necessary if we are in the same 'state' already
        if (!shouldBeActive && !isActive)
        {
            return;
        }

        // update configuration
        data.conditionalFilterTrigger.Clear();
        data.conditionalFilterTrigger.UnionWith(newTrigger);
        data.conditionalFilterFiltered.Clear();
        data.conditionalFilterFiltered.UnionWith(newFiltered);
    }

    #endregion

    #region Event divider extensions

    public static void setEventDividerSafe(this TimeTaggerSource tagger, int channel, uint divider)
    {
        try
        {
            // A zero divider is sent, and logged, as 1. Any exception from the device is logged
            // and swallowed.
            if (divider == 0)
            {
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
    #endregion

    #region TimeTaggerServer extensions

    public static void startServerSafe(this ElriVik.TimeTagger.TimeTagger tagger, AccessMode accessMode, int[] channels, uint port)
    {
        var channelsString = "?";
        try
        {
            channelsString = "[" + string.Join(", ", channels) + "]";
            // The mode is stored before startServer runs, so it stays recorded even if starting
            // the server throws.
            tagger.startServer(GetOrInit(_timeTaggerData, tagger).accessMode = accessMode, channels, port);
            Context.Logger.LogTrace("startServer({accessMode}, {channels}, {port})", accessMode, channelsString, port);
        }
        catch (Exception e)
        {
            Context.Logger.LogError(e, "startServer({accessMode}, {channels}, {port}) -> {exception}", accessMode, channelsString, port, e.Message);
        }
    }

    public static AccessMode? getServerMode(this ElriVik.TimeTagger.TimeTagger tagger)
    {
        if (!tagger.isServerRunning())
        {
            return null;
        }
        // A source whose server was not started through startServerSafe reports the default
        // AccessMode value.
        return GetOrInit(_timeTaggerData, tagger).accessMode;
    }
    #endregion

    /// <summary>
    /// GetOrAdd may run the factory more than once under contention, reading the device filter each
    /// time, but only one entry is kept.
    /// </summary>
    private static TimeTaggerData GetOrInit(this ConcurrentDictionary<TimeTaggerSource, TimeTaggerData> dict, TimeTaggerSource tagger) => dict.GetOrAdd(tagger, (t) => new(t));
}
