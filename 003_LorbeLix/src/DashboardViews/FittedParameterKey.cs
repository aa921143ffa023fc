using System;

namespace LorbeLix.DashboardViews;

/// <summary>
/// The key of a pin: which group a parameter of a fit is pinned from. The key outlives the fit
/// that produces the values — a re-fit replaces the values of the same tile, and only unpinning
/// the group or the parameter removes it.
/// </summary>
public sealed record FittedParameterKey(Guid GroupId, string ParameterId) : DashboardTileKey;
