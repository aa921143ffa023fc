/*
 * Abstraction for putting text on the clipboard; TrySetText wraps it and logs FriendlyException
 * failures.
 */
namespace LorbeLix.Primitives.Clipboard;

public interface IClipboardService
{
    void SetText(string text);
}
