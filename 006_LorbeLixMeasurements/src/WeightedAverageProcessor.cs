/*
 * Turns an ordered list of outputs, each a search window with a weight, plus a start and a stop
 * channel into a backend WeightedAverage channel. The configuration keeps the outputs in a
 * SourceList. Every list change republishes them as ProcessorHeads, renumbers their names and
 * reports that acquisition is affected. An edit to a window edge is copied to the neighbouring
 * output according to the linking mode. Bulk rewrites run inside UpdateSearchWindows, so the
 * propagation handler ignores the edits they cause.
 */
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements;

public sealed class WeightedAverageProcessor
	: Processor<WeightedAverageProcessor.WeightedAverageConfiguration, WeightedAverage>
{
	/// <summary>
	/// Windows are written as half-open text joined by ", ", so two outputs give for example "[0,
	/// 100), [100, 200)", followed by the weights in the same order.
	/// </summary>
	protected override IEnumerable<object> GetCreateBackendChannelParameters()
	{
		var outputs = Configuration.Outputs.Items;
		return [
			Configuration.SingleChannelGroup.Channels.Items[0],
			Configuration.SingleChannelGroup.Channels.Items[1],
			string.Join(", ", outputs.Select(output => $"[{output.SearchWindowStart.Value}, {output.SearchWindowEnd.Value})")),
			string.Join(", ", GetWeights(outputs))];
	}
	/// <summary>
	/// The first channel of the group is the start channel and the second is the stop channel;
	/// ChannelOptions requires at least two distinct channels.
	/// </summary>
	protected override WeightedAverage CreateBackendChannel(MetaTimeTagger metaTimeTagger)
	{
		var startChannel = Configuration.SingleChannelGroup.Channels.Items[0].BackendChannelNumber;
		var stopChannel = Configuration.SingleChannelGroup.Channels.Items[1].BackendChannelNumber;
		var outputs = Configuration.Outputs.Items;
		return new WeightedAverage(
			metaTimeTagger.Device,
			startChannel,
			stopChannel,
			GetSearchWindows(outputs),
			GetWeights(outputs));
	}
	/// <summary>
	/// Maps a head index to the channel the backend created for it; an out-of-range index returns
	/// CHANNEL_UNUSED after Checker.ShouldNotBeHere.
	/// </summary>
	public override int GetActualChannelNumber(int headIndex)
	{
		var channels = BackendProcessor.NotNull("BackendProcessor").getChannels();
		if (headIndex < 0 || headIndex >= channels.Length)
		{
			Checker.ShouldNotBeHere();
			return TT.CHANNEL_UNUSED;
		}

		return channels[headIndex];
	}

	/// <summary>
	/// Builds one row per output, with column 0 as the start and column 1 as the end, in list
	/// order, so row i pairs with GetWeights()[i].
	/// </summary>
	internal static long[,] GetSearchWindows(IReadOnlyList<WeightedAverageOutput> outputs)
	{
		var searchWindows = new long[outputs.Count, 2];
		for (var index = 0; index < outputs.Count; index++)
		{
			searchWindows[index, 0] = outputs[index].SearchWindowStart.Value;
			searchWindows[index, 1] = outputs[index].SearchWindowEnd.Value;
		}
		return searchWindows;
	}

	internal static double[] GetWeights(IReadOnlyList<WeightedAverageOutput> outputs) =>
		outputs.Select(output => output.Weight.Value).ToArray();

	public class WeightedAverageConfiguration : MultiHeadedProcessorConfiguration
	{
		private readonly SourceList<WeightedAverageOutput> _outputs;
		private bool _isUpdatingSearchWindows;

		public WeightedAverageConfiguration()
		{
			_outputs = new SourceList<WeightedAverageOutput>();
			ChannelGroupsList =
			[
				new MeasurementChannelList
				{
					ChannelsList =
					[
						new MeasurementChannel(nameof(Resources.Processor_WA_StartChannel), true),
						new MeasurementChannel(nameof(Resources.Processor_WA_StopChannel), true)
					]
				}
			];
			// A new configuration starts with one default output.
			_outputs.Add(new WeightedAverageOutput());

			// Each change replaces ProcessorHeads with a fresh array, which also fires the
			// ProcessorHeads observer below.
			_ = _outputs.Connect()
				.Subscribe(_ =>
				{
					var outputs = _outputs.Items;
					ProcessorHeads = outputs.ToArray();
					AssignImplicitNames(outputs);
				})
				.DisposeWith(Cleanup);

			// Skip(1) drops the value emitted on subscription, so only later add or remove
			// operations count.
			var outputCountChanges = this.WhenAnyValue(c => c.ProcessorHeads)
				.Skip(1)
				.Select(_ => Unit.Default);

			// The per-output Skip(1) drops the initial emission of WhenAnyValue, so only real
			// edits of weight or edges signal here.
			_ = _outputs.Connect()
				.MergeMany(output => output.WhenAnyValue(
					o => o.Weight.Value,
					o => o.SearchWindowStart.Value,
					o => o.SearchWindowEnd.Value)
					.Skip(1)
					.Select(_ => Unit.Default))
				.Merge(outputCountChanges)
				.Subscribe(_ => TriggerAcquisitionAffected())
				.DisposeWith(Cleanup);

			// Emits the output whose start or end changed, so PropagateLinks knows which
			// neighbours to adjust.
			_ = _outputs.Connect()
				.MergeMany(output => output.WhenAnyValue(
						o => o.SearchWindowStart.Value,
						o => o.SearchWindowEnd.Value)
						.Skip(1)
						.Select(_ => output))
				.Subscribe(PropagateLinks)
				.DisposeWith(Cleanup);
		}

		[Browsable(false)]
		[JsonIgnore]
		public IObservableList<WeightedAverageOutput> Outputs => _outputs;

		[Browsable(false)]
		public IReadOnlyList<WeightedAverageOutput> OutputsList
		{
			get => _outputs.Items;
			// Replacing the list inside one Edit delivers a single change set to the Connect
			// subscribers.
			init => _outputs.Edit(list =>
			{
				list.Clear();
				list.AddRange(value);
			});
		}

		[Browsable(false)]
		[JsonInclude]
		[JsonConverter(typeof(JsonStringEnumConverter<SearchWindowLinking>))]
		public SearchWindowLinking SearchWindowLinking { get; private set; } = SearchWindowLinking.EndToStart;

		[JsonIgnore]
		public override ConfigurationChannelOptions ChannelOptions =>
			base.ChannelOptions with
			{
				MinChannelCount = 2,
				RequireDistinctChannels = true
			};

		[Browsable(false)]
		[JsonIgnore]
		public override string DisplayTypeName => "Weighted average";

		public override IEnumerable<MeasurementChannel> GetHeadInputChannels(IProcessorHead head) =>
			SingleChannelGroup.Channels.Items;

		/// <summary>
		/// Copies the last output's weight and width. With EndToStart and a last window of [100,
		/// 300), the new window is [300, 500). With StartToEnd and a last window of [80, 120), it
		/// is [40, 80). If the last start is 30, the new start is clamped to 0 and the window
		/// becomes [0, 30).
		/// </summary>
		public void AddOutput()
		{
			var output = new WeightedAverageOutput();
			if (_outputs.Count > 0)
			{
				var lastOutput = _outputs.Items.Last();
				output.Weight.Value = lastOutput.Weight.Value;
				var searchWindowWidth = GetSearchWindowWidth(lastOutput);
				switch (SearchWindowLinking)
				{
					case SearchWindowLinking.EndToStart:
						SetSearchWindow(output, lastOutput.SearchWindowEnd.Value, searchWindowWidth);
						break;
					case SearchWindowLinking.StartToEnd:
						var start = Math.Max(0, lastOutput.SearchWindowStart.Value - searchWindowWidth);
						SetSearchWindow(output, start, lastOutput.SearchWindowStart.Value - start);
						break;
				}
			}
			_outputs.Add(output);
			// Re-aligns all linked edges, because clamping may have left the new window off its
			// neighbour.
			ApplySearchWindowLinking();
		}

		public void RemoveOutput(WeightedAverageOutput output)
		{
			// Removing an output that is not in the list is treated as unreachable.
			if (!_outputs.Remove(output))
			{
				Checker.ShouldNotBeHere();
				return;
			}
			// Closes the gap left by the removed output.
			ApplySearchWindowLinking();
		}

		public void SetSearchWindowLinking(SearchWindowLinking linking)
		{
			if (linking == SearchWindowLinking)
				return;
			SearchWindowLinking = linking;
			ApplySearchWindowLinking();
		}

		/// <summary>
		/// With EndToStart, every output except the first has its start tied to the previous end.
		/// With StartToEnd, every output except the last has its start tied to the next output's
		/// end. An output not in the list gives false.
		/// </summary>
		public bool IsSearchWindowStartLinked(WeightedAverageOutput output)
		{
			var index = _outputs.Items.IndexOf(output);
			return index >= 0 && SearchWindowLinking switch
			{
				SearchWindowLinking.EndToStart => index > 0,
				SearchWindowLinking.StartToEnd => index < _outputs.Count - 1,
				_ => false
			};
		}

		/// <summary>
		/// Windows are listed in output order. In the StartToEnd presets each window ends where the
		/// next one begins, so the windows run downward in time.
		/// </summary>
		internal static PnrMethodPreset GetPnrMethodPreset(PnrMethod method) => method switch
		{
			PnrMethod.TimeOverThreshold => new PnrMethodPreset(
				0,
				SearchWindowLinking.EndToStart,
				[
					(200, 600),
					(600, 800),
					(800, 1000)
				]),
			PnrMethod.RisingEdgeSlope => new PnrMethodPreset(
				-4,
				SearchWindowLinking.StartToEnd,
				[
					(120, 200),
					(80, 120),
					(50, 80)
				]),
			PnrMethod.ArrivalTime => new PnrMethodPreset(
				-1,
				SearchWindowLinking.StartToEnd,
				[
					(170, 250),
					(120, 170),
					(90, 120)
				]),
			_ => throw Checker.NewWrongPlaceException()
		};

		internal sealed record PnrMethodPreset(
			double Weight,
			SearchWindowLinking Linking,
			IReadOnlyList<(long Start, long End)> SearchWindows);

		public override void Dispose()
		{
			base.Dispose();
			_outputs.Dispose();
		}

		public void ApplyPnrMethodPreset(PnrMethod method)
		{
			var preset = GetPnrMethodPreset(method);
			// Pads the list up to the preset's window count; outputs beyond that count are kept.
			while (_outputs.Count < preset.SearchWindows.Count)
				_outputs.Add(new WeightedAverageOutput());

			var outputs = _outputs.Items;
			var windows = preset.SearchWindows.ToList();
			var (lastWindowStart, lastWindowEnd) = windows.Last();
			var lastWindowWidth = lastWindowEnd - lastWindowStart;
			// Extends the windows for the extra outputs by repeating the last preset width in the
			// link direction. For RisingEdgeSlope with five outputs, the last preset window (50,
			// 80) of width 30 adds (20, 50) and then (-10, 20).
			while (windows.Count < outputs.Count)
			{
				var (fillerStart, fillerEnd) = windows.Last();
				windows.Add(preset.Linking == SearchWindowLinking.StartToEnd
					? (fillerStart - lastWindowWidth, fillerStart)
					: (fillerEnd, fillerEnd + lastWindowWidth));
			}
			// If any start is negative, all windows are shifted so the smallest start is 0; the
			// example above shifts by 10.
			var shift = Math.Max(0, -windows.Min(window => window.Start));

			// The flag keeps PropagateLinks from rewriting neighbours while the edges are assigned
			// one at a time.
			UpdateSearchWindows(() =>
			{
				SearchWindowLinking = preset.Linking;
				for (var index = 0; index < outputs.Count; index++)
				{
					outputs[index].Weight.Value = preset.Weight;
					outputs[index].SearchWindowStart.SetValueClamped(windows[index].Start + shift);
					outputs[index].SearchWindowEnd.SetValueClamped(windows[index].End + shift);
				}
			});
		}

		/// <summary>
		/// Only start edges move. EndToStart walks forward, setting each start to the previous end.
		/// StartToEnd sets each start to the next output's end.
		/// </summary>
		private void ApplySearchWindowLinking()
		{
			var outputs = _outputs.Items;
			UpdateSearchWindows(() =>
			{
				switch (SearchWindowLinking)
				{
					case SearchWindowLinking.EndToStart:
						for (var index = 1; index < outputs.Count; index++)
							outputs[index].SearchWindowStart.SetValueClamped(outputs[index - 1].SearchWindowEnd.Value);
						break;
					case SearchWindowLinking.StartToEnd:
						for (var index = 0; index < outputs.Count - 1; index++)
							outputs[index].SearchWindowStart.SetValueClamped(outputs[index + 1].SearchWindowEnd.Value);
						break;
				}
			});
		}

		/// <summary>
		/// Copies the edited output's edges to its neighbours. A neighbour whose value changes
		/// raises its own notification and re-enters this method for that neighbour.
		/// </summary>
		private void PropagateLinks(WeightedAverageOutput editedOutput)
		{
			if (_isUpdatingSearchWindows)
				return;

			var outputs = _outputs.Items;
			var index = outputs.IndexOf(editedOutput);
			if (index < 0)
				return;
			var previous = index > 0 ? outputs[index - 1] : null;
			var next = index < outputs.Count - 1 ? outputs[index + 1] : null;

			switch (SearchWindowLinking)
			{
				case SearchWindowLinking.EndToStart:
					previous?.SearchWindowEnd.SetValueClamped(editedOutput.SearchWindowStart.Value);
					next?.SearchWindowStart.SetValueClamped(editedOutput.SearchWindowEnd.Value);
					break;
				case SearchWindowLinking.StartToEnd:
					previous?.SearchWindowStart.SetValueClamped(editedOutput.SearchWindowEnd.Value);
					next?.SearchWindowEnd.SetValueClamped(editedOutput.SearchWindowStart.Value);
					break;
			}
		}

		/// <summary>
		/// The try/finally clears the flag even if update throws, so later user edits still
		/// propagate.
		/// </summary>
		private void UpdateSearchWindows(Action update)
		{
			_isUpdatingSearchWindows = true;
			try
			{
				update();
			}
			finally
			{
				_isUpdatingSearchWindows = false;
			}
		}

		/// <summary>
		/// The width is at least 1, so a zero or inverted window still gives AddOutput a non-empty
		/// next window.
		/// </summary>
		private static long GetSearchWindowWidth(WeightedAverageOutput output) =>
			Math.Max(1, output.SearchWindowEnd.Value - output.SearchWindowStart.Value);

		private static void SetSearchWindow(WeightedAverageOutput output, long start, long width)
		{
			output.SearchWindowStart.SetValueClamped(start);
			output.SearchWindowEnd.SetValueClamped(start + width);
		}

		/// <summary>
		/// Names follow the position in the list, so removing an output renumbers all outputs after
		/// it.
		/// </summary>
		private static void AssignImplicitNames(IReadOnlyList<WeightedAverageOutput> outputs)
		{
			for (var index = 0; index < outputs.Count; index++)
				outputs[index].ImplicitName = $"N{index + 1}";
		}
	}
}
