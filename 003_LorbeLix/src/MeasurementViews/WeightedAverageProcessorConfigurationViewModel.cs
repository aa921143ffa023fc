/*
 * Builds the output rows from the configuration's output list and keeps each row's flags in step
 * with it. Each output is wrapped in a row view model and bound into Outputs on the main thread.
 * Any change to that list or to the linking mode recomputes the flags of every row. The add,
 * delete and preset commands pass their work to the configuration.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using static LorbeLix.Measurements.WeightedAverageProcessor;

namespace LorbeLix.MeasurementViews;

public sealed class WeightedAverageProcessorConfigurationViewModel : ProcessorConfigurationViewModel
{
	private readonly WeightedAverageConfiguration _configuration;

	public ReadOnlyObservableCollection<WeightedAverageOutputViewModel> Outputs { get; }

	public IReadOnlyList<PnrMethod> PnrMethods { get; } = Enum.GetValues<PnrMethod>();

	public ReactiveCommand<Unit, Unit> AddOutputCommand { get; }

	public ReactiveCommand<PnrMethod, Unit> ApplyPnrMethodPresetCommand { get; }

	public WeightedAverageProcessorConfigurationViewModel(WeightedAverageProcessor processor)
		: base(processor)
	{
		_configuration = processor.Configuration;
		// DisposeMany disposes a row once its output leaves the source list, which ends that row's
		// subscriptions.
		_configuration.Outputs.Connect().Transform((WeightedAverageOutput output) => new WeightedAverageOutputViewModel(output, _configuration, DeleteOutput))
			.ObserveOn(RxSchedulers.MainThreadScheduler)
			.DisposeMany()
			.Bind(out var readOnlyObservableCollection)
			.Subscribe()
			.DisposeWith(_disposables);
		Outputs = readOnlyObservableCollection;
		// A linking change carries no list change, so it is mapped to Unit and merged in to
		// trigger the same full recompute.
		IObservable<Unit> item = Observable.Select(_configuration.WhenAnyValue((WeightedAverageConfiguration c) => c.SearchWindowLinking).ObserveOn(RxSchedulers.MainThreadScheduler), (SearchWindowLinking _) => Unit.Default);
		Observable.Merge(Outputs.ToObservableChangeSet().Select((IChangeSet<WeightedAverageOutputViewModel> _) => Unit.Default), item).Subscribe(delegate
		{
			UpdateOutputs();
		}).DisposeWith(_disposables);
		AddOutputCommand = ReactiveCommand.Create(delegate
		{
			_configuration.AddOutput();
		}).DisposeWith(_disposables);
		ApplyPnrMethodPresetCommand = ReactiveCommand.Create<PnrMethod>(_configuration.ApplyPnrMethodPreset).DisposeWith(_disposables);
	}

	private void UpdateOutputs()
	{
		// A lone output is never deletable; with three outputs, all are deletable and only index 0
		// has no previous output.
		bool flag = Outputs.Count > 1;
		for (int i = 0; i < Outputs.Count; i++)
		{
			WeightedAverageOutputViewModel weightedAverageOutputViewModel = Outputs[i];
			weightedAverageOutputViewModel.IsDeletable = flag;
			weightedAverageOutputViewModel.HasPreviousOutput = i > 0;
			weightedAverageOutputViewModel.IsSearchWindowStartEditable = !_configuration.IsSearchWindowStartLinked(weightedAverageOutputViewModel.Output);
		}
	}

	private void DeleteOutput(WeightedAverageOutput output)
	{
		try
		{
			// The output is removed only after references to it are cleared; exceptions go to
			// Checker instead of propagating.
			if (TryRemoveReferencesToHead(output, "output"))
			{
				_configuration.RemoveOutput(output);
			}
		}
		catch (Exception checkerError)
		{
			Checker.ShouldNotBeHere(checkerError);
		}
	}
}
