using System;
using System.Windows;
using LorbeLix.Foundation;

namespace LorbeLix.Main;

/// <summary>
/// Position and size are in WPF units (1/96 inch), not physical pixels.
/// </summary>
public record WindowPersistence(WindowState State, double Left, double Top, double Width, double Height)
{
    /// <summary>
    /// Default is a maximized 1280x800 window at the origin.
    /// </summary>
    public WindowPersistence()
        : this(WindowState.Maximized, 0, 0, 1280, 800)
    {
    }

    /// <summary>
    /// Clamps the saved bounds onto the working area of the screen they overlap, shrinking first
    /// and then shifting.
    /// </summary>
    public WindowPersistence MovedIntoScreenWorkingArea()
    {
        try
        {
            var (screenLeft, screenTop, screenWidth, screenHeight) = this.GetScreenWorkingArea();

            // Size is clamped to 0..screen size first so the position clamp below has a
            // non-negative range; e.g. width 2000 on a 1920 screen becomes 1920.
            var width = Math.Min(Math.Max(0, Width), screenWidth);
            var height = Math.Min(Math.Max(0, Height), screenHeight);
            // Keeps the window's right edge inside the screen, and the left edge is applied last
            // so it wins; e.g. screen 0..1920, width 800, Left 1500 becomes 1120.
            var left = Math.Max(screenLeft, Math.Min(Left, screenLeft + screenWidth - width));
            var top = Math.Max(screenTop, Math.Min(Top, screenTop + screenHeight - height));

            return this with {Left = left, Top = top, Width = width, Height = height};
        }
        catch (Exception exception)
        {
            // If the screen lookup throws, the size is kept and the window is only moved to the
            // origin.
            Checker.ShouldNotBeHere(exception);
            return this with {Left = 0, Top = 0};
        }
    }

    private (double left, double top, double width, double height) GetScreenWorkingArea()
    {
        // Get the ratio between physical screen pixels and WPF units (96 dpi)
        var (dpiX, dpiY) = PlatformMethods.GetSystemDpi();
        var pixelRatioX = dpiX / 96.0;
        var pixelRatioY = dpiY / 96.0;

        // Get the rectangle that the window takes up in the screen using the physical screen pixels
        var rectangle = System.Windows.Forms.Screen
            .FromRectangle(new(
                (int)(Left * pixelRatioX),
                (int)(Top * pixelRatioY),
                (int)(Width * pixelRatioX),
                (int)(Height * pixelRatioY)))
            .WorkingArea;

        // Return the working area of the screen translated to in WPF units
        return (rectangle.Left / pixelRatioX, rectangle.Top / pixelRatioY, rectangle.Width / pixelRatioX,
            rectangle.Height / pixelRatioY);
    }
}
