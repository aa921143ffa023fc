/*
 * Shows a file dialog in up to two attempts. It first removes the long-path prefix '\\?\' from the
 * start folder, which the dialog may not accept. If showing throws, it passes the error, wrapped
 * in a FriendlyException, to Checker.ShouldNotBeHere and retries from the desktop folder.
 */
using Microsoft.Win32;
using LorbeLix.Foundation;
using System;

namespace LorbeLix.Primitives;

public static class FileDialogExtensions {
    private const string _rawPrefix = @"\\?\";

    public static bool? SafeShowDialog(this FileDialog dialog) {
        if (dialog.InitialDirectory.StartsWith(_rawPrefix)) {
            dialog.InitialDirectory = dialog.InitialDirectory[_rawPrefix.Length..];
        }
        for (int i = 0; i < 2; ++i) {
            try {
                return dialog.ShowDialog();
            } catch (Exception ex) {
                Checker.ShouldNotBeHere(
                    new FriendlyException(
                        $"ShowDialog NOK {i}: InitialDirectoty='{dialog.InitialDirectory}'.",
                        ex
                    )
                );
            }
            // Reached only after an exception; a normal result returns from inside the try. After
            // the second failure the method returns false.
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }
        return false;
    }
}
