using System.Resources;

namespace TTExample.Properties;

/// <summary>
/// Access to Resources.resx, which holds the example sources keyed by type name.
/// </summary>
internal static class Resources {
    internal static ResourceManager ResourceManager { get; } = new( "TTExample.Properties.Resources", typeof( Resources ).Assembly );
}
