/*
 * Lets the Loaded event reach the host only after a matching Initialized event. Initialized
 * registers the instance, and the class handler removes it on Loaded; later Loaded events are
 * marked handled.
 */
using System.Windows;
using ReactiveUI;

namespace LorbeLix.Utilities;

internal class PatchedViewModelViewHost : ViewModelViewHost
{
    private static readonly HashSet<object> _hosts = [];

    public PatchedViewModelViewHost()
    {
        Initialized += (_, _) => _hosts.Add(this);
    }

    static PatchedViewModelViewHost()
    {
        EventManager.RegisterClassHandler(typeof(PatchedViewModelViewHost),
            LoadedEvent, new RoutedEventHandler((s, e) =>
            {
                if (!_hosts.Remove(s))
                {
                    e.Handled = true;
                }
            }));
    }

}
