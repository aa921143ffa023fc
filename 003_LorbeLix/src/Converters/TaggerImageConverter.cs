/*
 * Draws device schematics as DrawingImages from image information records. Convert dispatches on
 * the record type. Each builder draws resource geometries into a DrawingGroup through a
 * DrawingContext opened with Append and closed before the group is assigned to the image. The
 * synchronized case converts its base record through the same dispatch and stacks copies of that
 * drawing. Channel outlines are highlighted according to licensing, and the TTUltra and TTX
 * builders mark high-resolution licenses with an alternate pen.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Main.LandingPage;

namespace LorbeLix.Converters;

public class TaggerImageConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Convert(value);
    }

    private static DrawingImage Convert(object? value)
    {
        // Null yields no image, and an unlisted record type throws ArgumentException.
        return value switch
        {
            null => null,
            TimeTaggerImageInformation.Synchronized s  => BuildSchematicForSynchronizedDevices(s.Count, s.BaseImage),
            TimeTaggerImageInformation.TT20 tt20       => BuildSchematicForTT20(tt20.LicensedChannels),
            TimeTaggerImageInformation.TTUltra ttUltra => BuildSchematicForTTUltra(ttUltra.LicensedStandardChannels, ttUltra.LicensedHighResChannels),
            TimeTaggerImageInformation.TTX ttX         => BuildSchematicForTTX(ttX.LicensedStandardChannels, ttX.LicensedHighResChannels),
            _ => throw new ArgumentException("Unknown TimeTaggerImageInformation type", nameof(value))
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new InvalidOperationException();
    }

    private static DrawingImage BuildSchematicForSynchronizedDevices(int numberOfDevices, TimeTaggerImageInformation baseImage)
    {
        // A null base record converts to null. Like a non-positive device count, it is reported
        // through Checker.ShouldNotBeHere and yields an empty image.
        var baseDrawing = Convert(baseImage)?.Drawing;

        if (numberOfDevices <= 0 ||
            baseDrawing == null)
        {
            Checker.ShouldNotBeHere();
            var nullResult = new DrawingImage();
            return nullResult;
        }

        var result = new DrawingImage();
        var drawing = new DrawingGroup();
        var drawingContext = drawing.Append();
        var bounds = baseDrawing.Bounds;
            
        // Copies are stacked diagonally 16 units apart. For example, three copies with bounds
        // (0,0,100,60) sit at offsets 0, 16 and 32, so the whole image spans 132 by 92.
        for (var i = 0; i < numberOfDevices; i++)
        {
            drawingContext.PushTransform(new TranslateTransform(16 * i, 16 * i));            
            var lastDrawing = (i == (numberOfDevices - 1));

            // Every copy but the last is clipped to exclude its own bounds shifted by 16,16, which
            // is exactly where the next copy lands. As a result, lines of an earlier copy do not
            // show through the copy stacked on it.
            if (!lastDrawing)
            {
                var outerRectGeometry = new RectangleGeometry(bounds);
                var dropShadowRect = bounds;
                dropShadowRect.X = bounds.X + 16;
                dropShadowRect.Y = bounds.Y + 16;
                var innerRectGeometry = new RectangleGeometry(dropShadowRect);
                var clippedGeometry = new CombinedGeometry(GeometryCombineMode.Exclude, outerRectGeometry, innerRectGeometry);
                drawingContext.PushClip(clippedGeometry);
            }
        
            drawingContext.DrawDrawing(baseDrawing);

            // Pops must mirror the pushes: the clip is popped only when one was pushed, and then
            // the transform. This way the next copy's offset starts from the original origin.
            if (!lastDrawing)
            {
                drawingContext.Pop();
            }

            drawingContext.Pop();
        }

        // Closing the context commits the recorded instructions into the group, and this must
        // happen before the group is handed to the image.
        drawingContext.Close();
        result.Drawing = drawing;
        return result;
    }

    private static DrawingImage BuildSchematicForTT20(ICollection<int> licensedChannels)
    {
        ResourceDictionary resources = Application.Current.Resources;
        var result                  = new DrawingImage();
        var drawing                 = new DrawingGroup();
        var drawingContext          = drawing.Append();
        var highlightPen            = resources["TT_HighlightPen"] as Pen;
        var noHighlightPen          = resources["TT_NoHighlightPen"] as Pen;
        var ledGreen                = resources["TT_LedGreenPen"] as Pen;

        // Channel inputs and pins are drawn first, so the curve, connector and border groups drawn
        // afterwards lie on top of them.
        foreach (var channelNumber in HardwareSpecification.TT20Channels)
        {
            var pen = licensedChannels.Contains(channelNumber) ? highlightPen : noHighlightPen;
            drawingContext.DrawGeometry(Brushes.Transparent, pen, resources[$"TT20Input{channelNumber}"] as EllipseGeometry);
            drawingContext.DrawGeometry(Brushes.Transparent, pen, resources[$"TT20Pin{channelNumber}"] as EllipseGeometry);
        }

        drawingContext.DrawDrawing(resources["TT20RmsCurveGroup"] as DrawingGroup);
        drawingContext.DrawDrawing(resources["TT20MiscConnectorsGroup"] as DrawingGroup);
        drawingContext.DrawDrawing(resources["TT20OuterBorderGroup"] as DrawingGroup);
        // Both LEDs are filled with the green pen's own brush. If that resource is missing or not
        // a Pen, both the pen and the fill are null.
        drawingContext.DrawGeometry(ledGreen?.Brush, ledGreen, resources["TT20PowerLed"] as EllipseGeometry);
        drawingContext.DrawGeometry(ledGreen?.Brush, ledGreen, resources["TT20StatusLed"] as EllipseGeometry);        
        drawingContext.Close();
        result.Drawing = drawing;
        return result;
    }

    private static DrawingImage BuildSchematicForTTUltra(ICollection<int> licensedStandardChannels, ICollection<int> licensedHighResChannels)
    {
        ResourceDictionary resources = Application.Current.Resources;
        var result                  = new DrawingImage();
        var drawing                 = new DrawingGroup();
        var drawingContext          = drawing.Append();
        var highlightPen            = resources["TT_HighlightPen"] as Pen;
        var alternateHighlightPen   = resources["TT_AltHighlightPen"] as Pen;
        var noHighlightPen          = resources["TT_NoHighlightPen"] as Pen;
        var ledGreen                = resources["TT_LedGreenPen"] as Pen;

        // Unlike in TT20, the static parts are drawn first and the channel rings are drawn on top.
        drawingContext.DrawDrawing(resources["TTURmsCurveGroup"] as DrawingGroup);
        drawingContext.DrawDrawing(resources["TTUMiscConnectorsGroup"] as DrawingGroup);
        drawingContext.DrawDrawing(resources["TTUOuterBorderGroup"] as DrawingGroup);
        drawingContext.DrawGeometry(ledGreen?.Brush, ledGreen, resources["TTUPowerLed"] as EllipseGeometry);
        drawingContext.DrawGeometry(ledGreen?.Brush, ledGreen, resources["TTUStatusLed"] as EllipseGeometry);
        
        // The clock LED and the two input LEDs are drawn lit in green regardless of licensing.
        drawingContext.DrawGeometry(ledGreen?.Brush, ledGreen, resources["TTUClkLed"] as EllipseGeometry);       
        drawingContext.DrawGeometry(ledGreen?.Brush, ledGreen, resources["TTUIn1Led"] as EllipseGeometry);
        drawingContext.DrawGeometry(ledGreen?.Brush, ledGreen, resources["TTUIn2Led"] as EllipseGeometry);


        foreach (var channelNumber in HardwareSpecification.TTUltraChannels)
        {
            // High-resolution licensing takes precedence, so a channel in both sets gets the
            // alternate highlight pen.
            var pen = licensedHighResChannels.Contains(channelNumber) ? alternateHighlightPen :
                licensedStandardChannels.Contains(channelNumber) ? highlightPen : noHighlightPen;

            drawingContext.DrawGeometry(Brushes.Transparent, pen, resources[$"TTUInput{channelNumber}"] as EllipseGeometry);
            drawingContext.DrawGeometry(Brushes.Transparent, pen, resources[$"TTUPin{channelNumber}"] as EllipseGeometry);
        }
        drawingContext.Close();
        result.Drawing = drawing;
        return result;
    }

    private static DrawingImage BuildSchematicForTTX(ICollection<int> licensedStandardChannels, ICollection<int> licensedHighResChannels)
    {
        ResourceDictionary resources = Application.Current.Resources;
        var result                  = new DrawingImage();
        var drawing                 = new DrawingGroup();
        var drawingContext          = drawing.Append();
        var highlightPen            = resources["TT_HighlightPen"] as Pen;
        var alternateHighlightPen   = resources["TT_AltHighlightPen"] as Pen;
        var noHighlightPen          = resources["TT_NoHighlightPen"] as Pen;
        var ledGreen                = resources["TT_LedGreenPen"] as Pen;
        var ledWhite                = resources["TT_LedWhitePen"] as Pen;

        // The whole body comes from one resource group, while channel rings and LEDs are computed
        // in code instead of looked up.
        drawingContext.DrawDrawing(resources["TTXGroup"] as DrawingGroup);

        foreach (var channelNumber in HardwareSpecification.TTXChannels)
        {
            var pen = licensedHighResChannels.Contains(channelNumber) ? alternateHighlightPen :
                licensedStandardChannels.Contains(channelNumber) ? highlightPen : noHighlightPen;

            const double side = 35;
            // Channels from the first backside index on get 15 extra units, which leaves a gap
            // between the two groups. For example, channel 2, if below that index, centers at 5 +
            // 11 * 2 = 27, while a backside channel 10 would center at 5 + 15 + 110 = 130.
            var extra      = (channelNumber < HardwareSpecification.TTXFirstBacksideChannelIndex) ? 0 : 15;
            var center     = new Point(5 + extra + 11 * channelNumber, side);
            
            drawingContext.DrawGeometry(Brushes.Transparent, pen, new EllipseGeometry(center, radiusX: 3, radiusY: 3));
            drawingContext.DrawGeometry(Brushes.Transparent, pen, new EllipseGeometry(center, radiusX: 1, radiusY: 1));
            
            // The LED above each ring, at y 27, is green for a channel licensed in either set and
            // white otherwise.
            var ledPen = licensedHighResChannels.Contains(channelNumber) ? ledGreen 
                : licensedStandardChannels.Contains(channelNumber) ? ledGreen : ledWhite;

            drawingContext.DrawGeometry(ledPen?.Brush, ledPen, new EllipseGeometry(new Point(center.X, 27), radiusX: 1, radiusY: 1));

        }
        drawingContext.Close();
        result.Drawing = drawing;
        return result;
    }
}
