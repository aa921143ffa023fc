/*
 * Holds the list of channel source view models exposed as Scopes.
 */
using System.Collections.Generic;
using DynamicData;

namespace LorbeLix.Measurements.Base.ChannelScopes;

public class ChannelScopesPool
{
    public IList<ChannelSourceViewModel> Scopes { get; }
}
