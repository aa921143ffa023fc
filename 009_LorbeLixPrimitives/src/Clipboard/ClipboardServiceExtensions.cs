/*
 * Puts text on the clipboard; a FriendlyException is logged as a warning naming what was being
 * copied, instead of reaching the caller.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Primitives.Clipboard;

namespace LorbeLix.Primitives.Clipboard;

public static class ClipboardServiceExtensions
{
    public static void TrySetText(this IClipboardService clipboard, string text, string what)
    {
        try
        {
            // Only FriendlyException is caught below, so other exception types still propagate.
            clipboard.SetText(text);
        }
        catch (FriendlyException e)
        {
            Context.Logger.LogWarning(e,"Could not put the {What} on the clipboard", what);
        }
    }
}
