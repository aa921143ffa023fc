/*
 * Computes the free screen rectangle for tiling windows inside a docking manager, chooses which of
 * its children take part in tiling, and sizes the row-and-column grid for them. GetTilingArea
 * starts from the manager's screen bounds and shrinks each edge past every docked or auto-hidden
 * child on that side, then converts to device-independent units. GetTiles and
 * GetTileRowAndColumnCounts are independent of it; a caller combines the area, the tile list and
 * the grid size to place windows.
 */
using LorbeLix.Foundation;
using System.Windows;
using System.Windows.Media;
using Syncfusion.Windows.Tools.Controls;

namespace LorbeLix;

/// <summary>
/// A helper class to compute the screen area for window-tile placement based on the knowledge of
/// the visual studio like docking UI elements.
/// </summary>
internal static class Tiler
{
  /// <summary>
  /// Gets the tiling area.
  /// </summary>
  /// <param name="dockingManager">
  /// The docking manager.
  /// </param>
  /// <returns>
  /// The area in which windows may be tiled.
  /// </returns>
  public static (double MinX, double MaxX, double MinY, double MaxY) GetTilingArea(DockingManager dockingManager)
  {
    // Bounding box of the tile area
    System.Windows.Point topLeft = dockingManager.PointToScreen(new System.Windows.Point(0, 0));
    // PointToScreen returns device pixels and throws if the manager is not connected to a
    // presentation source, so the manager must be shown in a window before this is called.
    System.Windows.Point bottomRight = dockingManager.PointToScreen(new System.Windows.Point(dockingManager.ActualWidth, dockingManager.ActualHeight));
    double minX = topLeft.X;
    double minY = topLeft.Y;
    double maxX = bottomRight.X;
    double maxY = bottomRight.Y;

    PresentationSource target = PresentationSource.FromVisual(dockingManager);
    // M11 and M22 of TransformToDevice are the horizontal and vertical scale factors from
    // device-independent units to pixels, e.g. 1.5 at 150% scaling.
    double dpiX = target.CompositionTarget.TransformToDevice.M11;
    double dpiY = target.CompositionTarget.TransformToDevice.M22;

    foreach (FrameworkElement element in dockingManager.Children.OfType<FrameworkElement>())
    {
      // Floating and document-state children never narrow the area; only docked and auto-hidden
      // ones are taken into account below.
      DockState dockState = DockingManager.GetState(element);

      // The element is docked or auto-hidden
      if (dockState == DockState.Dock || dockState == DockState.AutoHidden)
      {
        DockSide dockSide = DockingManager.GetSideInDockedMode(element);

        switch (dockSide)
        {
          case DockSide.Left:
            // Max keeps the tightest bound when several elements are docked on the same side: the
            // left edge moves to the right edge of the widest left-docked element plus a
            // resize-border gap.
            minX = Math.Max(
              minX,
              element.PointToScreen(new System.Windows.Point(element.ActualWidth, 0)).X +
                SystemParameters.ResizeFrameVerticalBorderWidth * dpiX
            );
            break;
          case DockSide.Top:
            minY = Math.Max(
              minY,
              element.PointToScreen(new System.Windows.Point(0, element.ActualHeight)).Y +
                SystemParameters.ResizeFrameHorizontalBorderHeight * dpiY
            );
            break;
          case DockSide.Right:
            maxX = Math.Min(
              maxX,
              element.PointToScreen(new System.Windows.Point(0, 0)).X -
                SystemParameters.ResizeFrameVerticalBorderWidth * dpiX
            );
            break;
          case DockSide.Bottom:
            // The bottom edge also subtracts a caption height, leaving more room above
            // bottom-docked elements than on the other sides.
            maxY = Math.Min(
              maxY,
              element.PointToScreen(new System.Windows.Point(0, 0)).Y -
                (SystemParameters.WindowCaptionHeight + SystemParameters.ResizeFrameHorizontalBorderHeight) * dpiY
            );
            break;
        }
      }
    }

    // Converts the pixel bounds to device-independent units; e.g. a pixel X of 300 at scale 1.5
    // becomes 200.
    return (minX / dpiX, maxX / dpiX, minY / dpiY, maxY / dpiY);
  }

  /// <summary>
  /// Gets all the elements that can be tiled.
  /// </summary>
  /// <param name="dockingManager">
  /// The docking manager.
  /// </param>
  /// <returns>
  /// All the elements that can be tiled.
  /// </returns>
  public static List<FrameworkElement> GetTiles(DockingManager dockingManager)
  {
    List<FrameworkElement> tiles = [];

    foreach (FrameworkElement element in dockingManager.Children.OfType<FrameworkElement>())
    {
      DockState dockState = DockingManager.GetState(element);

      // The three named elements are always excluded, as is any docked element; floating,
      // auto-hidden and document children are tiled.
      if (
        element.Name != "HomeTab" &&
        element.Name != "LogDockItem" &&
        element.Name != "CreateMeasurementTab" &&
        dockState != DockState.Dock
      )
      {
        tiles.Add(element);
      }
    }

    return tiles;
  }

  /// <summary>
  /// Returns the number of rows and columns of a tiling schema for<br/>
  /// a given number of tiles. The algorithm is building
  /// a quadratic schema until the maximum number of columns is reached.<br/>
  /// Then it starts decreasing the number of rows until least one row is assigned to naught.
  /// </summary>
  /// <param name="s">
  /// The number of tiles.
  /// </param>
  /// <returns>
  /// The number of rows and columns size of the tile-area.
  /// </returns>
  public static (int RowCount, int ColumnCount) GetTileRowAndColumnCounts(int s)
  {
    // Rounds the square root of s up to get the smallest square grid that holds s tiles; e.g. s =
    // 5 gives 3 × 3.
    int row = (int)Math.Truncate(Math.Sqrt(s));
    if (row * row < s)
      ++row;
    // States the invariant that the square grid covers every tile before rows are removed.
    Checker.MustBe(row * row >= s, "n * n >= s");

    int col = row;
    // Removes rows while the remaining rows still hold all tiles; for s = 5, 2 × 3 = 6 ≥ 5 drops
    // to 2 rows, then 1 × 3 = 3 < 5 stops, returning (2, 3). s = 0 gives (0, 0) and s = 1 gives
    // (1, 1).
    for (; row > 1 && (row - 1) * col >= s; --row)
    {
      // nop
    }

    return (RowCount: row, ColumnCount: col);
  }
}
