/*
 * Mirrors the combinations processor's channel-mask collection into row view models and lets the
 * user add masks, delete them and switch sum channels on or off. Each row gets DeleteChannelMask
 * as its delete callback. Deleting a mask or excluding sum channels first goes through the base
 * class's reference removal, which may ask for confirmation. The configuration changes only when
 * that removal succeeds.
 */
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Measurements;
using LorbeLix.Utilities;

namespace LorbeLix.MeasurementViews;

public sealed class CombinationsProcessorConfigurationViewModel : ProcessorConfigurationViewModel
{
    private readonly CombinationsProcessor.CombinationsConfiguration _configuration;
    private readonly CompositeDisposable _cleanup = new();

    public CombinationsProcessorConfigurationViewModel(CombinationsProcessor processor)
        : base(processor)
    {
        _configuration = (CombinationsProcessor.CombinationsConfiguration)Configuration;
        // Each mask added to or removed from ChannelMasks gets or loses a row view model, applied
        // on the UI thread. DisposeMany disposes rows as they leave. A change set with more than
        // 25 changes resets the bound collection instead of applying it item by item.
        _configuration.ChannelMasks.ToObservableChangeSet().Transform(mask => new ChannelMaskViewModel(mask, DeleteChannelMask)).ObserveOn(RxSchedulers.MainThreadScheduler).DisposeMany()
            .Bind(out var bind, 25).Subscribe().DisposeWith(_cleanup);
        ChannelMaskViewModels = bind;
        AddChannelMaskCommand = ReactiveCommand.Create(AddChannelMask).DisposeWith(_cleanup);
    }

    [SuppressMessage("ReSharper", "CollectionNeverUpdated.Global")]
    public ReadOnlyObservableCollection<ChannelMaskViewModel> ChannelMaskViewModels { get; }

    public ReactiveCommand<Unit, Unit> AddChannelMaskCommand { get; }

    public override void Dispose()
    {
        _cleanup.Dispose();
        foreach (var maskViewModel in ChannelMaskViewModels) maskViewModel.Dispose();
        base.Dispose();
    }

    private void AddChannelMask()
    {
        // A new mask starts with every channel of the single-channel group; adding it to
        // ChannelMasks is what creates its row.
        var mask = new ChannelMask(_configuration.SingleChannelGroup.Channels);
        _configuration.ChannelMasks.Add(mask);
    }

    /// <summary>
    /// Returns the resulting state rather than the request, so a declined exclusion reports true
    /// and the caller can put its toggle back.
    /// </summary>
    public bool SetSumChannelsIncluded(bool isIncluded)
    {
        if (isIncluded)
        {
            _configuration.IsSumChannelsIncluded = true;
            return true;
        }

        // Heads past the first ChannelMasks.Count are treated as the sum-channel heads; with 3
        // masks and 5 heads, heads 3 and 4 are the ones considered.
        var sumChannelProcessorHeads = _configuration.ProcessorHeads.Skip(_configuration.ChannelMasks.Count).ToList();
        var sumChannelHeads = sumChannelProcessorHeads.Select(GetGraphHead).ToList();
        var dependents = FindDependents(sumChannelHeads);
        // Confirmation text is built only when something depends on those heads; otherwise null is
        // passed.
        var deleteConfirmationText = dependents.Count == 0
            ? null
            : StoryTeller.GetDeleteConfirmationTextForSumHeads($"Are you sure you want to exclude sum channels of '{Processor.DisplayName}'?", sumChannelHeads, dependents);
        if (TryRemoveReferencesToHeads(sumChannelProcessorHeads, "Exclude sum channels", deleteConfirmationText))
            _configuration.IsSumChannelsIncluded = false;
        return _configuration.IsSumChannelsIncluded;
    }

    private void DeleteChannelMask(ChannelMask mask)
    {
        try
        {
            // If references to the mask are not removed, the mask and its row stay.
            if (!TryRemoveReferencesToHead(mask, "combination", false)) return;
            _configuration.ChannelMasks.Remove(mask);
        }
        catch (Exception ex)
        {
            Checker.ShouldNotBeHere(ex);
        }
    }
}
