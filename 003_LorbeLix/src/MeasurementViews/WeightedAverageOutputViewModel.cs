/*
 * Wraps one weighted-average output for display in a row. It copies the configuration's
 * search-window linking and the output's search-window validity into properties on the main
 * thread, and it exposes commands that set the weight, change linking on the configuration, or
 * pass the output to a delete callback supplied by the owner. The parent view model sets
 * IsDeletable, HasPreviousOutput and IsSearchWindowStartEditable. All subscriptions and commands
 * share one CompositeDisposable, so Dispose must run when the row goes away.
 */
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using static LorbeLix.Measurements.WeightedAverageProcessor;
using ElriVik.TimeTagger;

namespace LorbeLix.MeasurementViews;

public sealed class WeightedAverageOutputViewModel : ReactiveObject, IDisposable
{
	private readonly CompositeDisposable _cleanup = new CompositeDisposable();

	public WeightedAverageOutput Output { get; }

	//Nullable
	public string ValidationError
	{
		get;
		private set
		{
			this.RaiseAndSetIfChanged(ref field, value);
			// HasValidationError is derived from ValidationError, so its change must be raised by
			// hand; it is raised even when the value did not change.
			this.RaisePropertyChanged("HasValidationError");
		}
	}

	public bool HasValidationError => ValidationError != null;

	public bool IsDeletable
	{
		get;
		set
		{
			this.RaiseAndSetIfChanged(ref field, value);
		}
	}

	public bool HasPreviousOutput
	{
		get;
		set
		{
			this.RaiseAndSetIfChanged(ref field, value);
		}
	}

	public bool IsSearchWindowStartEditable
	{
		get;
		set
		{
			this.RaiseAndSetIfChanged(ref field, value);
		} 
	} = true;

	public SearchWindowLinking SearchWindowLinking
	{
		get;
		private set
		{
			this.RaiseAndSetIfChanged(ref field, value);
		}
	}

	/// <summary>
	/// Static, so every row shares one list; the preset menu passes each Weight, which is -1, 0 or
	/// 1, to SetWeightCommand.
	/// </summary>
	public static IReadOnlyList<WeightPreset> WeightPresets { get; } = new WeightPreset[3]
	{
		new WeightPreset("Start", "On start", -1.0),
		new WeightPreset("Center", "In center", 0.0),
		new WeightPreset("Stop", "On stop", 1.0)
	};

	public ReactiveCommand<double, Unit> SetWeightCommand { get; }

	public ReactiveCommand<SearchWindowLinking, Unit> SetSearchWindowLinkingCommand { get; }

	public ReactiveCommand<Unit, Unit> DeleteCommand { get; }

	public WeightedAverageOutputViewModel(WeightedAverageOutput output, WeightedAverageConfiguration configuration, Action<WeightedAverageOutput> delete)
	{
		Output = output;
		Observable.ObserveOn(configuration.WhenAnyValue((WeightedAverageConfiguration c) => c.SearchWindowLinking), RxSchedulers.MainThreadScheduler).Subscribe(delegate(SearchWindowLinking linking)
		{
			SearchWindowLinking = linking;
		}).DisposeWith(_cleanup);
		Observable.ObserveOn(Output.WhenAnyValue((WeightedAverageOutput o) => o.IsSearchWindowValid), RxSchedulers.MainThreadScheduler).Subscribe(delegate(bool isValid)
		{
			// A null message means the window is valid, and HasValidationError then hides the
			// error text.
			ValidationError = (isValid ? null : "Δt end must be greater than Δt start.");
		}).DisposeWith(_cleanup);
		SetWeightCommand = ReactiveCommand.Create(delegate(double weight)
		{
			Output.Weight.Value = weight;
		}).DisposeWith(_cleanup);
		SetSearchWindowLinkingCommand = ReactiveCommand.Create<SearchWindowLinking>(configuration.SetSearchWindowLinking).DisposeWith(_cleanup);
		// The command can run only while IsDeletable is true, and the parent sets it false when
		// one output is left.
		DeleteCommand = ReactiveCommand.Create(delegate
		{
			delete(Output);
		}, this.WhenAnyValue((WeightedAverageOutputViewModel x) => x.IsDeletable)).DisposeWith(_cleanup);
	}

	public void Dispose()
	{
		_cleanup.Dispose();
	}
}
