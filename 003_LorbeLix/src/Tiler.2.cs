/*
 * Computes where tiles can be laid out inside a Syncfusion DockingManager: the screen rectangle
 * left free by docked and auto-hidden panes, the children that count as tiles, and a near-square
 * grid size for a tile count. The three methods share no state. GetTilingArea measures in device
 * pixels and converts back to device-independent units at the end.
 */
namespace LorbeLix;

using System.Linq;
using LorbeLix.Foundation;
using Syncfusion.Windows.Tools.Controls;

internal static class Tiler
{
    public static (double Left, double Right, double Top, double Bottom) GetTilingArea(DockingManager dockingManager)
    {
        var topLeft = dockingManager.PointToScreen(new System.Windows.Point(0, 0));
        var bottomRight = dockingManager.PointToScreen(new System.Windows.Point(dockingManager.ActualWidth, dockingManager.ActualHeight));

        double left = topLeft.X;
        double top = topLeft.Y;
        double right = bottomRight.X;
        double bottom = bottomRight.Y;

        // The docking manager must be connected to a presentation source, such as being shown in a
        // window, or FromVisual returns null and the next line throws.
        var source = System.Windows.PresentationSource.FromVisual(dockingManager);
        // These are device scale factors, such as 1.5 at 150 percent scaling. SystemParameters
        // sizes are device-independent, so they are multiplied by these to match the pixel edges
        // from PointToScreen.
        double dpiRatioX = source.CompositionTarget.TransformToDevice.M11;
        double dpiRatioY = source.CompositionTarget.TransformToDevice.M22;

        foreach (System.Windows.FrameworkElement child in dockingManager.Children.OfType<System.Windows.FrameworkElement>())
        {
            var state = DockingManager.GetState(child);
            // Each docked or auto-hidden pane pushes the edge on its side inward, past the pane's
            // inner edge plus a resize border. Math.Max and Math.Min keep the tightest bound when
            // several panes share a side.
            if (state is DockState.Dock or DockState.AutoHidden)
            {
                var dockSide = DockingManager.GetSideInDockedMode(child);
                if (dockSide == DockSide.Left)
                {
                    left = Math.Max(left, child.PointToScreen(new System.Windows.Point(child.ActualWidth, 0)).X + System.Windows.SystemParameters.ResizeFrameVerticalBorderWidth * dpiRatioX);
                }
                else if (dockSide == DockSide.Top)
                {
                    top = Math.Max(top, child.PointToScreen(new System.Windows.Point(0, child.ActualHeight)).Y + System.Windows.SystemParameters.ResizeFrameHorizontalBorderHeight * dpiRatioY);
                }
                else if (dockSide == DockSide.Right)
                {
                    right = Math.Min(right, child.PointToScreen(new System.Windows.Point(0, 0)).X - System.Windows.SystemParameters.ResizeFrameVerticalBorderWidth * dpiRatioX);
                }
                else if (dockSide == DockSide.Bottom)
                {
                    // The bottom edge also reserves a window caption height above the pane.
                    bottom = Math.Min(bottom, child.PointToScreen(new System.Windows.Point(0, 0)).Y - (System.Windows.SystemParameters.WindowCaptionHeight + System.Windows.SystemParameters.ResizeFrameHorizontalBorderHeight) * dpiRatioY);
                }
            }
        }

        // Converts back to device-independent units, so at 150 percent a left edge at 300 pixels
        // returns 200. The tuple order is left, right, top, bottom.
        return (left / dpiRatioX, right / dpiRatioX, top / dpiRatioY, bottom / dpiRatioY);
    }

    public static System.Collections.Generic.List<System.Windows.FrameworkElement> GetTiles(DockingManager dockingManager)
    {
        var tiles = new System.Collections.Generic.List<System.Windows.FrameworkElement>();
        foreach (System.Windows.FrameworkElement child in dockingManager.Children.OfType<System.Windows.FrameworkElement>())
        {
            var state = DockingManager.GetState(child);
            // Skips the three named items and anything in the Dock state. Every other state,
            // including auto-hidden, counts as a tile.
            if (child.Name != "HomeTab" && child.Name != "LogDockItem" && child.Name != "CreateMeasurementTab" && state != DockState.Dock)
            {
                tiles.Add(child);
            }
        }

        return tiles;
    }

    public static (int columns, int rows) GetTileRowAndColumnCounts(int s)
    {
        // Yields the ceiling of the square root, the smallest square side that holds s tiles; for
        // s = 5 this gives 2, which becomes 3 below.
        var columns = Convert.ToInt32(Math.Truncate(Math.Sqrt(s)));
        if (columns * columns < s)
        {
            columns++;
        }

        Checker.MustBe(columns * columns >= s);

        var rows = columns;
        // Drops columns while one fewer column still holds s tiles at the fixed row count. For s =
        // 5, 2 by 3 gives 6 >= 5, so columns becomes 2; 1 by 3 gives 3, so it stops at (2, 3). For
        // s = 7 the result stays (3, 3).
        for (; (columns - 1) * rows >= s; columns--)
        {
        }

        return (columns, rows);
    }
}
