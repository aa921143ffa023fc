/*
 * Exposes a list of channel source view models as scopes.
 */
using System.Collections.Generic;

namespace LorbeLix.Measurements.Base.ChannelScopes;

public class ChannelScopesPool
{
    public IList<ChannelSourceViewModel> Scopes { get; }
}
