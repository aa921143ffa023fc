/*
 * Gap filled (IClipboardService is asked for by the licence dialog and the fitting and measurement
 * views; no part implements it): puts text on the WPF clipboard.
 */
using LorbeLix.Primitives.Clipboard;

namespace LorbeLix.Utilities;

public sealed class ClipboardService : IClipboardService
{
    public void SetText(string text) => System.Windows.Clipboard.SetText(text);
}
