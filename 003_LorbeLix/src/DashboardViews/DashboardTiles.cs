/*
 * Defines the base for every dashboard tile: an identity key, an unpin command and five display
 * properties. The properties raise change notifications through RaiseAndSetIfChanged and only a
 * subclass can set them, so the view just binds and reads. A subclass works out its value by
 * adding subscriptions to Cleanup. Disposing the tile disposes Cleanup, which ends every one of
 * those subscriptions at once.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;

namespace LorbeLix.DashboardViews;

/// <summary>
/// The identity of a pinned tile. It is derived from what the tile describes rather than stored:
/// a fitted parameter is keyed by the group and parameter it fits.
/// </summary>
public abstract record DashboardTileKey;

/// <summary>
/// What is shown for a pinned result, and what unpinning it means. The base class owns everything
/// about how a tile is displayed; a subclass resolves the value to be displayed.
/// </summary>
public abstract class DashboardTileViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Anything a subclass registers for disposal is disposed together with the tile.
    /// </summary>
    protected readonly CompositeDisposable Cleanup = new();

    /// <summary>
    /// The text fields start empty rather than null, so bindings and grouping by Section always
    /// have a string even before a subclass assigns one.
    /// </summary>
    private string title = "";
    private string section = "";
    private string valueText = "";
    /// <summary>
    /// Both flags stay false until a subclass sets them, so a new tile shows no value and is not
    /// marked out of date.
    /// </summary>
    private bool hasValue;
    private bool isStale;

    /// <summary>Stable for as long as the tile describes the same thing.</summary>
    public abstract DashboardTileKey Key { get; }

    /// <summary>Removes the pin this tile is shown for.</summary>
    public abstract ReactiveCommand<Unit, Unit> Unpin { get; }

    /// <summary>The heading of the tile.</summary>
    public string Title { get => title; protected set => this.RaiseAndSetIfChanged(ref title, value); }
    /// <summary>The section the tile is grouped under.</summary>
    public string Section { get => section; protected set => this.RaiseAndSetIfChanged(ref section, value); }
    /// <summary>The value, already formatted for display.</summary>
    public string ValueText { get => valueText; protected set => this.RaiseAndSetIfChanged(ref valueText, value); }
    /// <summary>Whether there is a value to show at all.</summary>
    public bool HasValue { get => hasValue; protected set => this.RaiseAndSetIfChanged(ref hasValue, value); }
    /// <summary>Whether the shown value is out of date.</summary>
    public bool IsStale { get => isStale; protected set => this.RaiseAndSetIfChanged(ref isStale, value); }

    /// <inheritdoc />
    public void Dispose() => Cleanup.Dispose();
}
