/*
 * Repeatedly measures count rates on a time tagger's inputs and publishes them through DataReady
 * as a map from input number to rate. Run fixes the list of inputs from the device type, then
 * loops about once per second until cancelled. In any server access mode other than Listen it
 * drops the Countrate measurement and raises DataReady with an empty map; otherwise it calls
 * GetMonitorCountrates. That method monitors the inputs that already have registrations, or all
 * inputs if none do, and keeps one Countrate object across calls, rebuilding it only when that set
 * of inputs changes. Run must fill the input list first: before that, GetMonitorCountrates finds
 * no inputs, keeps a null Countrate and returns an empty map.
 */
using LorbeLix.Foundation;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments
{
    public class InputMonitorEventArgs(Dictionary<int, double> countrates) : EventArgs
    {
        /// <summary>
        /// Empty when monitoring is suspended by the access mode.
        /// </summary>
        public Dictionary<int, double> Countrates { get; } = countrates;
    }

    public class InputMonitor
    {
        private readonly TimeSpan _stepTimeSpan = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Used as the duration passed to startFor and, doubled, as the wait limit in
        /// waitUntilFinished.
        /// </summary>
        private const long _measurementTime = 1000000000000L;
        public event EventHandler<InputMonitorEventArgs>? DataReady;
        private readonly IMetaTimeTagger _metaTimeTagger;
        private int[] _inputNumbers = [];
        private int[] _monitorInputNumbers = [];
        private Countrate? _monitorCountrate = default;

        internal InputMonitor(IMetaTimeTagger metaTimeTagger)
        {
            _metaTimeTagger = metaTimeTagger;
        }

        internal async Task Run(CancellationToken cancellationToken)
        {
            if (_metaTimeTagger.Device is TimeTaggerHardware tth)
            {
                _inputNumbers = tth.getChannelList(ChannelEdge.Rising);
            }
            else if (_metaTimeTagger.Device is TimeTaggerVirtual)
            {
                // Virtual devices get a fixed list of inputs 1 to 4.
                _inputNumbers = [1, 2, 3, 4]; // for now
            }
            else
            {
                // Any other device type, or no device at all, ends Run before the loop starts.
                throw Checker.NewWrongPlaceException();
            }
            for (; ; )
            {
                // Taken before the work so the delay below subtracts the time the measurement
                // took.
                DateTime now = DateTime.Now;
                cancellationToken.ThrowIfCancellationRequested();
                // A null access mode fails the pattern and so takes the measuring branch, the same
                // as Listen.
                if (_metaTimeTagger.ServerAccessMode is AccessMode accessMode && accessMode != AccessMode.Listen)
                {
                    _monitorCountrate?.abort();
                    _monitorCountrate?.Dispose();
                    _monitorCountrate = null;
                    // Clearing the list makes the next measuring pass see a changed input set and
                    // build a new Countrate.
                    _monitorInputNumbers = [];
                    DataReady?.Invoke(this, new InputMonitorEventArgs([]));
                }
                else
                {
                    // An empty result raises no event at all.
                    if (GetMonitorCountrates() is Dictionary<int, double> monitors and { Count: > 0 })
                    {
                        DataReady?.Invoke(this, new InputMonitorEventArgs(monitors));
                    }
                }
                TimeSpan delay = _stepTimeSpan - (DateTime.Now - now);
                // When the work took 300 ms the wait is 700 ms; work of a second or more gives no
                // wait, and the upper bound skips the wait if a clock change makes the elapsed
                // time negative.
                if (TimeSpan.Zero < delay && delay <= _stepTimeSpan)
                {
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public Dictionary<int, double> GetMonitorCountrates()
        {
            if (!_metaTimeTagger.ReadyToStartMeasurements)
            {
                return [];
            }
            if (_metaTimeTagger.Device is null)
            {
                Checker.ShouldNotBeHere();
                return [];
            }
            HashSet<int> monitorInputNumbers = [];
            foreach (var channel in _inputNumbers)
            {
                // An input counts as in use when the sum of registrations on its number and on its
                // negated number is above zero.
                if (_metaTimeTagger.Device.getRegistrationsPatched(channel) + this._metaTimeTagger.Device.getRegistrationsPatched(-channel) > 0)
                {
                    monitorInputNumbers.Add(channel);
                }
            }
            if (monitorInputNumbers.Count == 0)
            {
                // If we had definitely no count rates on the application side, we'll fall back onto measuring count rates of all
                // inputs.
                HashSet<int> result = [];
                foreach (var channel in _inputNumbers)
                {
                    result.Add(channel);
                }
                monitorInputNumbers = result;
            }
            if (!monitorInputNumbers.SetEquals(_monitorInputNumbers))
            {
                _monitorCountrate?.abort();
                _monitorCountrate?.Dispose();
                // Sorted ascending so that position k in the Countrate data belongs to
                // _monitorInputNumbers[k].
                _monitorInputNumbers = [.. monitorInputNumbers.Order()];
                try
                {
                    _monitorCountrate = new(_metaTimeTagger.Device, _monitorInputNumbers);
                }
                catch (Exception)
                {
                    // Cleared so the next call sees a difference and tries again; the exception
                    // itself reaches Run, which does not catch it.
                    _monitorInputNumbers = [];
                    throw;
                }
            }
            if (_monitorCountrate is null)
            {
                Checker.ShouldNotBeHere();
                return [];
            }
            _monitorCountrate.startFor(_measurementTime, true);
            Checker.ShouldBe(_monitorCountrate.waitUntilFinished(_measurementTime * 2), "finished");
            double[] countrates = _monitorCountrate.getData();
            // With inputs [2, 5] and data [10.0, 3.5] this yields {2: 10.0, 5: 3.5}.
            return Enumerable.Range(0, _monitorInputNumbers.Length).ToDictionary(k => _monitorInputNumbers[k], k => countrates[k]);
        }
    }
}
