/*
 * Builds the physical time-tagger channels from the connected device, lists them with any
 * simulation channels in one observable channel list, and keeps each physical channel's countrate
 * text updated from the input monitor. Channel settings are saved to a JSON file in the workspace
 * directory and restored from it. Restoring matches stored channels to device channels by channel
 * number, and may ask the caller before it overwrites device settings that differ. Other code uses
 * the list to find the processor that owns a channel, to compare channel order, and to remove
 * references to a channel or head. Dispose ends the countrate subscription and disposes the list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json;
using DynamicData;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;
using LorbeLix.Measurements.Base.Channels;
using ReactiveUI;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements.Base
{
    /// <summary>
    /// Manages the available channels. Modules can request references to available channels.
    /// </summary>
    public class ChannelPool : IDisposable
    {
        private readonly IMetaTimeTagger _metaTimeTagger;
        private readonly SiDirectory _siDirectory;
        private readonly IDisposable _countrateSubscription;

        public SourcesPool SourcesPool { get; }

        public List<PhysicalChannel> PhysicalChannels { get; } = [];

        public ChannelList AvailableChannels { get; } = new();

        public ChannelPool(IMetaTimeTagger metaTimeTagger, SourcesPool sourcesPool, SiDirectory siDirectory)
        {
            _metaTimeTagger = metaTimeTagger;
            SourcesPool = sourcesPool;

            // A device must be set here, because the switch in PopulatePhysicalChannels throws for
            // a missing or unrecognized device type.
            Checker.MustBe(_metaTimeTagger.Device is not null);
            _siDirectory = siDirectory;

            // Physical channels are built first and then copied into AvailableChannels, so they
            // come first in that list, in device order; IsBefore depends on list order.
            PopulatePhysicalChannels();
            foreach (var channel in PhysicalChannels)
            {
                AvailableChannels.Add(channel);
            }

            // Countrate events are delivered on the main-thread scheduler. StartWith an empty
            // dictionary makes every channel show "--" at once, before the first monitor update
            // arrives.
            _countrateSubscription = Observable.FromEventPattern<InputMonitorEventArgs>(
                    h => _metaTimeTagger.InputMonitor.DataReady += h,
                    h => _metaTimeTagger.InputMonitor.DataReady -= h,
                    RxSchedulers.MainThreadScheduler)
                .Select(x => x.EventArgs.Countrates)
                .StartWith(new Dictionary<int, double>())
                .Subscribe(countrates =>
                {
                    foreach (var physicalChannel in PhysicalChannels)
                    {
                        physicalChannel.Countrate = GetCountrateAsString(physicalChannel.ChannelNumber, countrates);
                    }
                });
        }

        /// <summary>
        /// Returns the rate with a metric prefix and one decimal, or "--" when the channel has no
        /// entry or its value is NaN.
        /// </summary>
        private static string GetCountrateAsString(int channelNumber, Dictionary<int, double> countrates)
        {
            if (!countrates.TryGetValue(channelNumber, out double c)) return "--";
            return !double.IsNaN(c) ? c.ToMetricString("F1") : "--";
        }

        private void PopulatePhysicalChannels()
        {
            var ticker = _metaTimeTagger.SettingsPullTicker;

            // This local iterator builds channels according to the kind of device. Its sequence is
            // lazy, so nothing is created until the foreach below enumerates it.
            IEnumerable<PhysicalChannel> getEnumerable()
            {
                switch (_metaTimeTagger.Device)
                {
                    // For a local device, each rising-edge channel number fills both number
                    // arguments, and the id is "id-p-0" plus the number, so channel 3 gives
                    // "id-p-03".
                    case TimeTagger tt:
                        return tt.getChannelList(ElriVik.TimeTagger.ChannelEdge.Rising).Select(number =>
                            new PhysicalChannel(tt, "", number, number, SourcesPool[tt], $"id-p-0{number}", ticker));
                    case TimeTaggerNetwork nw:
                        IEnumerable<PhysicalChannel> getNetworkChannels(TimeTaggerServer srv)
                        {
                            // Each server channel is paired with the client number from
                            // getClientChannel. That client number becomes the second number
                            // argument and the id, padded to four digits, so client channel 12
                            // gives "id-p-0012".
                            return srv.getChannelList(ElriVik.TimeTagger.ChannelEdge.Rising).Select(number => (number, srv.getClientChannel(number))).Select(
                                number =>
                                    new PhysicalChannel(
                                        srv,
                                        "",
                                        number.number,
                                        number.Item2,
                                        SourcesPool[srv],
                                        $"id-p-{number.Item2:D4}", ticker
                                    ));
                        }

                        // The channels of all servers are joined in server order.
                        return nw.getServers().SelectMany(getNetworkChannels);
                    case TimeTaggerVirtual vt: // only for testing
                        // The virtual device always gets four channels, numbered 1 to 4.
                        return Enumerable.Range(1, 4).Select(number =>
                            new PhysicalChannel(vt, "", number, number, SourcesPool[vt], $"id-p-0{number}", ticker));
                    default:
                        throw new NotSupportedException(
                            $"Unsupported device type: {_metaTimeTagger.Device?.GetType()}");
                }
            }

            foreach (var channel in getEnumerable())
            {
                PhysicalChannels.Add(channel);
            }
        }

        /// <summary>
        /// Adds channels that belong to newly created simulation setups. They are not
        /// PhysicalChannel instances, so SerializeChannelPoolToJson leaves them out.
        /// </summary>
        public void AddSimulationChannels()
        {
            var ab = new AntibunchingSetup();
            AvailableChannels.Add(ab.Detector1Channel);
            AvailableChannels.Add(ab.Detector2Channel);

            var flm = new FluorescenceLifetimeSetup();
            AvailableChannels.Add(flm.LaserChannel);
            AvailableChannels.Add(flm.DetectorChannel);

            var dls = new DlsSetup();
            AvailableChannels.Add(dls.DlsChannel);
        }

        public string SerializeChannelPoolToJson()
        {
            // Only physical channels are written, but the channel converters are given the whole
            // AvailableChannels list.
            var allChannels = AvailableChannels.List.Items.Where(ch => ch is PhysicalChannel).ToArray();
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters =
                {
                    new NumericParameterConverter<int>(),
                    new NumericParameterConverter<double>(),
                    new ChannelConverter(AvailableChannels),
                    new ChannelRefConverter(AvailableChannels)
                }
            };
            return JsonSerializer.Serialize(allChannels, allChannels.GetType(), options);
        }

        public void SerializeChannelPool()
        {
            string serialized = SerializeChannelPoolToJson();
            // The workspace directory is created first so the write does not fail on a missing
            // folder; WriteAllText replaces any existing file.
            Directory.CreateDirectory(_siDirectory.WorkspaceDirectory);
            File.WriteAllText(_siDirectory.ChannelPoolFilePath, serialized);
        }


        /// <summary>
        /// Receives the channels whose stored device settings differ from their current ones.
        /// Returning true applies the stored settings; returning false keeps the current ones,
        /// though display names are still restored.
        /// </summary>
        public delegate bool ConfirmSettingsOverwriteCallback(
            IReadOnlyCollection<PhysicalChannel> conflictingChannels);

        public void DeserializePhysicalChannels(
            ForceImpedanceMode forceImpedance,
            ConfirmSettingsOverwriteCallback confirmSettingsOverwrite)
        {
            // If the inner restore throws, the lines below are skipped and the device is not
            // marked ready. A forced impedance is written back to the file at once, so the saved
            // state matches the device.
            DeserializePhysicalChannelsInner(forceImpedance, confirmSettingsOverwrite);
            if (forceImpedance != ForceImpedanceMode.None) SerializeChannelPool();
            _metaTimeTagger.ReadyToStartMeasurements = true;
        }

        private void DeserializePhysicalChannelsInner(
            ForceImpedanceMode forceImpedance,
            ConfirmSettingsOverwriteCallback confirmSettingsOverwrite)
        {
            IChannel[] deserializedChannels;
            // A missing file is treated as an empty pool: no stored channels, so each physical
            // channel only receives the forced impedance or low impedance.
            if (!File.Exists(_siDirectory.ChannelPoolFilePath))
            {
                deserializedChannels = [];
            }
            else
            {
                try
                {
                    // The file is read as the runtime type of the current item collection. Any
                    // read or parse failure is wrapped in one exception that keeps the original as
                    // its inner exception.
                    deserializedChannels = (IChannel[])JsonSerializer.Deserialize(
                        File.ReadAllText(_siDirectory.ChannelPoolFilePath),
                        AvailableChannels.List.Items.GetType(),
                        new JsonSerializerOptions
                        {
                            Converters = { new ChannelObjectConverter(), new ChannelRefConverter(AvailableChannels) }
                        }).NotNull();
                }
                catch (Exception ex)
                {
                    throw new Exception("Could not deserialize channel pool.", ex);
                }
            }

            // Stored channels are keyed by channel number; ToDictionary throws if the file holds
            // two physical channels with the same number.
            var deserializedPhysicalChannels = deserializedChannels.OfType<PhysicalChannel>()
                .ToDictionary(ch => ch.ChannelNumber);

            var otherChannels = AvailableChannels.List.Items.OfType<PhysicalChannel>().ToArray();
            bool shouldReadDeviceSettings = true;

            // Only channels that are both on the device and in the file are compared. If none
            // differ, the callback is not called and the stored settings are applied.
            var modifiedChannels = otherChannels.Where(ch =>
                    deserializedPhysicalChannels.TryGetValue(ch.ChannelNumber, out var deSerialized) &&
                    !ch.HasSameDeviceSettings(deSerialized))
                .ToList();
            if (modifiedChannels.Count > 0) shouldReadDeviceSettings = confirmSettingsOverwrite(modifiedChannels);

            // Impedance is never set on a remote device; a forced mode there is reported through
            // Checker and then reset to None.
            bool isRemoteDevice = _metaTimeTagger.Flavor is IDeviceFlavor.IRemote;
            if (isRemoteDevice && forceImpedance != ForceImpedanceMode.None)
            {
                Checker.ShouldNotBeHere("Setting impedance on startup for a remote device is not supported.");
                forceImpedance = ForceImpedanceMode.None;
            }

            foreach (var otherChannel in otherChannels)
            {
                // Remove both fetches the stored channel and takes it out of the dictionary, so
                // any entry left afterwards matched no device channel.
                if (deserializedPhysicalChannels.Remove(otherChannel.ChannelNumber, out var deserialized))
                {
                    otherChannel.DisplayName = deserialized.DisplayName;
                    if (shouldReadDeviceSettings)
                    {
                        otherChannel.DeadTimeN.Value = deserialized.DeadTimeN.Value;
                        otherChannel.DeadTimeP.Value = deserialized.DeadTimeP.Value;
                        otherChannel.DelayN.Value = deserialized.DelayN.Value;
                        otherChannel.DelayP.Value = deserialized.DelayP.Value;
                        otherChannel.EventDividerN = deserialized.EventDividerN;
                        otherChannel.EventDividerP = deserialized.EventDividerP;
                        otherChannel.TriggerLevel.Value = deserialized.TriggerLevel.Value;
                        otherChannel.IsTestChannel = deserialized.IsTestChannel;
                        otherChannel.IsFilteredP = deserialized.IsFilteredP;
                        otherChannel.IsFilteredN = deserialized.IsFilteredN;
                        otherChannel.IsTriggerP = deserialized.IsTriggerP;
                        otherChannel.IsTriggerN = deserialized.IsTriggerN;
                    }

                    // A forced mode overrides the stored impedance; with None, the stored value is
                    // kept.
                    if (!isRemoteDevice)
                        otherChannel.IsImpedanceHigh = GetIsImpedanceHigh(forceImpedance, deserialized.IsImpedanceHigh);
                }
                else if (!isRemoteDevice)
                {
                    // A device channel with no stored entry gets low impedance unless a mode is
                    // forced.
                    otherChannel.IsImpedanceHigh = GetIsImpedanceHigh(forceImpedance, false);
                }
            }

            // Entries left here describe channel numbers that this device does not have.
            Checker.ShouldBe(deserializedPhysicalChannels.Count == 0); // all channels should have been matched
        }

        /// <summary>
        /// High gives true and Low gives false whatever was stored; None returns defaultValue, so a
        /// stored high impedance stays high.
        /// </summary>
        private static bool GetIsImpedanceHigh(ForceImpedanceMode forceImpedance, bool defaultValue) =>
            forceImpedance switch
            {
                ForceImpedanceMode.High => true,
                ForceImpedanceMode.Low => false,
                ForceImpedanceMode.None => defaultValue,
                _ => throw new NotSupportedException($"Unsupported force impedance mode: {forceImpedance}")
            };

        /// <summary>
        /// Returns the first processor, in list order, whose configuration contains the channel, or
        /// null if none does.
        /// </summary>
        public IProcessor? FindProcessorForChannel(MeasurementChannel channel)
        {
            return AvailableChannels.List.Items.OfType<IProcessor>()
                .FirstOrDefault(prc => prc.Configuration.AllChannels.Items.Contains(channel));
        }

        /// <summary>
        /// Order is the position in AvailableChannels. If either channel is not in the list,
        /// Checker is told and true is returned.
        /// </summary>
        public bool IsBefore(IChannel aChannel, IChannel bChannel)
        {
            var aIndex = AvailableChannels.List.Items.IndexOf(aChannel);
            var bIndex = AvailableChannels.List.Items.IndexOf(bChannel);
            if (aIndex < 0 || bIndex < 0)
            {
                Checker.ShouldNotBeHere();
                return true;
            }

            // leave this line in, makes it easier to break on copy attempts between TTs
            return aIndex < bIndex;
        }

        /// <summary>
        /// Each processor's groups are copied to an array first, so changes made while removing
        /// references do not affect the loop.
        /// </summary>
        public void RemoveReferencesToChannel(IChannelSource channel)
        {
            foreach (var processor in AvailableChannels.List.Items.OfType<IProcessor>())
            {
                foreach (var group in processor.Configuration.ChannelGroups.Items.ToArray())
                {
                    group.RemoveReferencesToChannel(channel);
                }
            }
        }

        /// <summary>
        /// Uses the same walk as RemoveReferencesToChannel: every group of every processor drops
        /// its references to this head of the given processor.
        /// </summary>
        public void RemoveReferencesToHead(IProcessor processor, IProcessorHead head)
        {
            foreach (var prc in AvailableChannels.List.Items.OfType<IProcessor>())
            {
                foreach (var group in prc.Configuration.ChannelGroups.Items.ToArray())
                {
                    group.RemoveReferencesToHead(processor, head);
                }
            }
        }

        public void Dispose()
        {
            _countrateSubscription.Dispose();
            AvailableChannels.Dispose();
        }
    }
}
