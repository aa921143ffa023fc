/*
 * Customises SciChart's rubber-band zoom so that a drag can zoom only Y, only X, or both axes. A
 * static constructor uses reflection to find the base class's private Shape field holding the
 * rubber band. Mouse down records the press point and reads that shape. Each move classifies the
 * drag against DragTolerance: a mostly vertical drag is drawn here as a full-width band, and any
 * other drag is drawn by the base class. On release, the base class zooms through PerformZoom,
 * which uses the flags set by the last move to choose each axis's AutoRange and the points passed
 * on.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;
using LorbeLix.Foundation;
using LorbeLix.Widgets.Charting;

namespace LorbeLix.Widgets.Charting;

public class AreaZoomModifier : RubberBandXyZoomModifier
{
    /// <summary>
    /// (0,0) serves as the "no press in progress" marker; mouse up resets to it, and moves are
    /// ignored while it holds.
    /// </summary>
    private System.Windows.Point _clickPoint;
    private Rectangle? _zoomRectangle;
    public bool IsYAxisOnly { get; private set; } = true;

    /// <summary>
    /// The base class's rubber-band Shape field, resolved once by reflection because the base class
    /// does not expose it.
    /// </summary>
    private static readonly FieldInfo _zoomRectangleField;
    public static readonly DependencyProperty DragToleranceProperty =
        DependencyProperty.Register(nameof(DragTolerance), typeof(int), typeof(AreaZoomModifier), new PropertyMetadata(50));

    public int DragTolerance
    {
        get => (int)GetValue(DragToleranceProperty);
        set => SetValue(DragToleranceProperty, value);
    }

    static AreaZoomModifier()
    {
        // This is more than hacky, but there is currently (October 2022) no other way to use the
        // feature that the Rectangle is only shown on modifier-mouse-move and to get settable callbacks
        // on modifier-mouse-down and modifier-mouse-up.

        FieldInfo[] zoomRectangleFields = typeof(RubberBandXyZoomModifier).GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
            .Where(fi => fi.FieldType == typeof(Shape)).ToArray();
        // The lookup is unambiguous only if the base class has exactly one Shape-typed field.
        Checker.MustBe(zoomRectangleFields.Length == 1);
        _zoomRectangleField = zoomRectangleFields[0];
    }

    public override void OnModifierMouseDown(ModifierMouseArgs e)
    {
        _clickPoint = e.MousePoint;
        base.OnModifierMouseDown(e);
        // Read after the base handler runs, and cast to Rectangle although the field is typed
        // Shape.
        _zoomRectangle = GetZoomRectangle();
    }

    private Rectangle GetZoomRectangle() => (Rectangle)_zoomRectangleField.GetValue(this)!;

    public override void OnModifierMouseMove(ModifierMouseArgs e)
    {
        // Skips moves with no recorded press, no movement since the press, or no rectangle yet.
        if ((_clickPoint.X == 0 && _clickPoint.Y == 0) || _clickPoint == e.MousePoint || _zoomRectangle == null)
            return;

        var xDif = System.Math.Abs(_clickPoint.X - e.MousePoint.X);
        var yDif = System.Math.Abs(_clickPoint.Y - e.MousePoint.Y);

        // With DragTolerance 50: dx=10, dy=80 gives Y only; dx=120, dy=30 gives X only; dx=dy=20
        // gives X only because ties go to X; dx=dy=100 gives neither, so both axes zoom.
        IsYAxisOnly = xDif <= DragTolerance && xDif < yDif;
        IsXAxisOnly = yDif <= DragTolerance && xDif >= yDif;

        if (IsYAxisOnly && _clickPoint != e.MousePoint)
            DrawYOnlyBand(e);
        else
            base.OnModifierMouseMove(e);
    }

    /// <summary>
    /// Stretches the band across the whole surface width and spans the smaller to the larger of the
    /// two Y values, replacing the base class's drawing.
    /// </summary>
    private void DrawYOnlyBand(ModifierMouseArgs e)
    {
        Canvas.SetLeft(_zoomRectangle!, 0);
        Canvas.SetTop(_zoomRectangle!, _clickPoint.Y > e.MousePoint.Y ? e.MousePoint.Y : _clickPoint.Y);
        _zoomRectangle!.Width = ModifierSurface.ActualWidth;
        _zoomRectangle.Height = System.Math.Abs(_clickPoint.Y - e.MousePoint.Y);
    }

    public override void OnModifierMouseUp(ModifierMouseArgs e)
    {
        base.OnModifierMouseUp(e);
        _clickPoint = new System.Windows.Point(0, 0);
    }

    /// <summary>
    /// Each branch sets AutoRange on both axes before it delegates to the base zoom.
    /// </summary>
    public override void PerformZoom(System.Windows.Point startPoint, System.Windows.Point endPoint)
    {
        if (IsXAxisOnly)
        {
            ParentSurface.YAxis.AutoRange = AutoRange.Never;
            ParentSurface.XAxis.AutoRange = AutoRange.Always;
            base.PerformZoom(startPoint, endPoint);
        }
        else if (IsYAxisOnly)
        {
            ParentSurface.YAxis.AutoRange = AutoRange.Always;
            ParentSurface.XAxis.AutoRange = AutoRange.Never;
            // The X coordinates are replaced by fixed values, so only the drag's Y positions
            // decide the zoomed range.
            base.PerformZoom(new System.Windows.Point( 1.5, startPoint.Y ), new System.Windows.Point(ModifierSurface.ActualWidth, endPoint.Y));
        }
        else
        {
            ParentSurface.YAxis.AutoRange = AutoRange.Always;
            ParentSurface.XAxis.AutoRange = AutoRange.Always;
            base.PerformZoom(startPoint, endPoint);
        }
    }
}
