/*
 * Adds channel helpers to Time Tagger objects: reading the trigger level range as a pair, setting
 * input delays with errors logged instead of thrown, and impedance and registration flags.
 * Impedance reaches the hardware only on a Time Tagger X. For other sources, and for registrations
 * on every source, the value lives in a static per-source record that GetTimeTaggerBaseData
 * creates on first use under a shared lock.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments;

public static class TimeTaggerBaseExtensions
{
    #region Trigger level extensions

    public static (double, double) getTriggerLevels(this TimeTaggerHardware tagger, int channelNumber)
    {
        var range = tagger.getTriggerLevelRange(channelNumber);
        // Exactly two values are required, and the first and second become the tuple's items in
        // that order.
        Checker.MustBe(range.Length == 2);
        return (range[0], range[1]);
    }

    #endregion

    #region Input delay extensions

    /// <summary>
    /// Failures are logged with the exception and swallowed, so the caller gets no sign that the
    /// delay was not applied.
    /// </summary>
    public static void setInputDelaySafe(this TimeTaggerSource tagger, int channel, long delay)
    {
        try
        {
            tagger.setInputDelay(channel, delay);
            Context.Logger.LogTrace("setInputDelay({channel}, {delay})", channel, delay);
        }
        catch (Exception e)
        {
            Context.Logger.LogError(e, "setInputDelay({channel}, {delay}) -> {Message}", channel, delay, e.Message);
        }
    }
    #endregion

    #region Input impedance extensions

    // Devices other than the Time Tagger X keep a simulated input impedance setting here.
    private static readonly Dictionary<TimeTaggerSource, TimeTaggerBaseData> _timeTaggerBaseData = [];
    private static readonly object _lock = new();

    private class TimeTaggerBaseData
    {
        public HashSet<int> fakeInputImpedanceHighChannels { get; } = [];
        public HashSet<int> channelsInUse { get; } = [];
    }

    public static bool getInputImpedanceHighUniversal(this TimeTaggerSource tagger, int channel)
    {
        if (!tagger.isTtx(out var taggerHardware))
        {
            // The value is read without creating an entry, so a source that never had a value set
            // reports false for every channel.
            lock (_lock)
            {
                return _timeTaggerBaseData.TryGetValue(tagger, out var x) && x.fakeInputImpedanceHighChannels.Contains(channel);
            }
        }
        return taggerHardware.getInputImpedanceHigh(channel);
    }

    public static void setInputImpedanceHighUniversal(this TimeTaggerSource tagger, int channel, bool highImpedance)
    {
        if (tagger.isTtx(out var taggerHardware))
        {
            taggerHardware.setInputImpedanceHigh(channel, highImpedance);
        }
        else
        {
            lock (_lock)
            {
                var fakeInputImpedanceHighChannels = GetTimeTaggerBaseData(tagger).fakeInputImpedanceHighChannels;
                if (highImpedance)
                {
                    fakeInputImpedanceHighChannels.Add(channel);
                }
                else
                {
                    fakeInputImpedanceHighChannels.Remove(channel);
                }
            }
        }
        Context.Logger.LogTrace("setInputImpedanceHigh({Channel}, {HighImpedance})", channel, highImpedance);
    }
    #endregion

    #region Channel registration extensions

    /// <summary>
    /// Registration is a yes/no flag per channel, and getRegistrationsPatched reports it as a count
    /// of 1 or 0.
    /// </summary>
    public static void setRegistrationPatched(this TimeTaggerBase tagger, int channel, bool inUse)
    {
        lock (_lock)
        {
            GetTimeTaggerBaseData(tagger).channelsInUse.Update(channel, inUse);
        }
    }

    public static int getRegistrationsPatched(this TimeTaggerBase tagger, int channel)
    {
        lock (_lock)
        {
            return GetTimeTaggerBaseData(tagger).channelsInUse.Contains(channel) ? 1 : 0;
        }
    }

    #endregion

    #region Helpers

    private static bool isTtx(this TimeTaggerSource tagger, [NotNullWhen(true)] out TimeTaggerHardware? taggerHardware)
    {
        // Any source that isn't TimeTaggerHardware gets an empty model, so it counts as not a Time
        // Tagger X, and taggerHardware is null.
        taggerHardware = tagger as TimeTaggerHardware;
        var model = taggerHardware?.getModel() ?? string.Empty;
        return model == "Time Tagger X";
    }

    private static TimeTaggerBaseData GetTimeTaggerBaseData(TimeTaggerSource tagger)
    {
        // The registration methods already hold this lock when they call here. C# lock is
        // re-entrant, so this nested acquisition on the same thread does not block.
        lock (_lock)
        {
            if (!_timeTaggerBaseData.TryGetValue(tagger, out var data))
            {
                data = new TimeTaggerBaseData();
                _timeTaggerBaseData[tagger] = data;
            }
            return data;
        }
    }

    #endregion
}
