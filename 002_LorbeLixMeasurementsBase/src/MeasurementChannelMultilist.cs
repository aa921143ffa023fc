using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using DynamicData;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// A list of independent channel sublists. The algorithm supporting this class
/// maintains <see cref="MeasurementChannelList.List"/> as soon as changes occur.
/// </summary>
public class MeasurementChannelMultilist : MeasurementChannelList
{
	/// <summary>
	/// Holds the groups; the flat channel list inherited from the base is kept in step with their
	/// channels through the handlers wired in the constructor.
	/// </summary>
	private readonly SourceList<MeasurementChannelSublist> _sublists = new();

	/// <summary>
	/// The independent groups (sublists) of channels in the multilist.
	/// </summary>
	public IList<MeasurementChannelSublist> Sublists => _sublists.Items.ToList();

	public IObservable<IChangeSet<MeasurementChannelSublist>> SublistsConnect()
	{
		return _sublists.Connect();
	}

	/// <summary>
	/// How many sublists the multilist has.
	/// </summary>
	[JsonIgnore]
	public int SublistCount => _sublists.Count;

	/// <summary>
	/// Handlers are attached when a sublist is added and detached on removal so a removed sublist
	/// no longer edits the flat list.
	/// </summary>
	public MeasurementChannelMultilist()
	{
		_sublists.Connect().OnItemAdded(sublist =>
		{
			sublist.ChannelAdded += OnSublistChannelAdded;
			sublist.ChannelRemoved += OnSublistChannelRemoved;
		}).OnItemRemoved(sublist =>
		{
			sublist.ChannelAdded -= OnSublistChannelAdded;
			sublist.ChannelRemoved -= OnSublistChannelRemoved;
		}, true).Subscribe();
		// Group names depend on channel and edge, so any change to either, or to the channel
		// count, recomputes all names.
		Connect().WhenAnyPropertyChanged(nameof(MeasurementChannel.Channel),
			nameof(MeasurementChannel.ChannelEdge)).Subscribe(_ => AssignUniqueChannelGroupNames());
		Connect().CountChanged().Subscribe(_ => AssignUniqueChannelGroupNames());
	}

	private void OnSublistChannelAdded(object sender, MeasurementChannelEventArgs e)
	{
		AddChannelInternal(e.Channel);
	}

	private void OnSublistChannelRemoved(object sender, MeasurementChannelEventArgs e)
	{
		RemoveChannelInternal(e.Channel);
	}

	/// <summary>
	/// It is required to use this method to add a new sublist instead of directly adding
	/// a <see cref="MeasurementChannelSublist"/> via <see cref="Sublists"/>.
	/// </summary>
	public MeasurementChannelSublist AddSublist()
	{
		MeasurementChannelSublist sublist = new MeasurementChannelSublist();
		_sublists.Add(sublist);
		NotifyPropertyChanged(nameof(SublistCount));
		return sublist;
	}

	/// <summary>
	/// It is required to use this method to remove an existing sublist instead of directly removing
	/// a <see cref="MeasurementChannelSublist"/> via <see cref="Sublists"/>.
	/// </summary>
	public void RemoveSublist(MeasurementChannelSublist sublist)
	{
		// Its channels leave the flat list before the sublist is dropped, because once detached
		// its removal events no longer reach this list.
		foreach (var ch in sublist.List)
		{
			RemoveChannelInternal(ch);
		}

		// Names are recomputed afterwards so the remaining groups can lose disambiguation they no
		// longer need.
		Checker.ShouldBe(_sublists.Remove(sublist), "ok");
		Checker.ShouldBe(!_sublists.Items.Contains(sublist));
		NotifyPropertyChanged(nameof(SublistCount));
		AssignUniqueChannelGroupNames();
	}

	/// <summary>
	/// A channel must belong to one sublist only; adding it twice would trip this check.
	/// </summary>
	private void AddChannelInternal(MeasurementChannel channel)
	{
		Checker.ShouldBe(!_list.Items.Contains(channel));
		_list.Add(channel);
	}

	private void RemoveChannelInternal(MeasurementChannel channel)
	{
		Checker.ShouldBe(_list.Remove(channel), "ok");
		Checker.ShouldBe(!_list.Items.Contains(channel));
	}

	// Managed automatically, hard to explain
	public override void AddChannel(MeasurementChannel channel)
	{
		throw Checker.NewWrongPlaceException();
	}

	// Managed automatically, hard to explain
	public override void RemoveChannel(MeasurementChannel channel)
	{
		throw Checker.NewWrongPlaceException();
	}

	public override void RemoveReferencesToChannel(IChannelSource channel)
	{
		// Sublists returns a copy, so a sublist may change while this loop runs.
		foreach (MeasurementChannelSublist sublist in Sublists)
		{
			sublist.RemoveReferencesToChannel(channel);
		}
	}

	public override void RemoveReferencesToHead(IProcessor processor, int headIndex)
	{
		foreach (MeasurementChannelSublist sublist in Sublists)
		{
			sublist.RemoveReferencesToHead(processor, headIndex);
		}
	}

	public void AssignUniqueChannelGroupNames()
	{
		// Builds each name from the channels, such as "+1, -1", then lets Namer keep names
		// distinct across groups.
		Namer.AssignUniqueNames(Sublists, 
			(sublist) => GetImplicitGroupName(sublist.List),
			(sublist, name) => sublist.ImplicitName = name);
	}

	private static string GetImplicitGroupName(IEnumerable<MeasurementChannel> channels)
	{
		return string.Join(", ", channels.Select(ch => ch.GetAbbreviatedChannelName()));
	}
}
