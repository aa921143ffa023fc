/*
 * Builds heatmap gradient stops from an embedded ".rgb" resource named after the palette type. It
 * falls back to a built-in blue-to-red palette when the resource cannot be found or read. Each
 * resource line is parsed into a colour whose components are fractions from 0 to 1, scaled to
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting.HeatmapPalette;

public static class PaletteBuilder
{
    public static IList<GradientStop> GenerateHeatmap(HeatmapPaletteType heatmapPalette)
    {
        var gradientStops = new List<GradientStop>();

        var rgbValues = GetRGBValues(heatmapPalette);
        // null means any failure during loading; an empty resource gives an empty list instead,
        // which yields zero stops.
        if (rgbValues != null)
        {
            for (int i = 0; i < rgbValues.Count; i++)
            {
                // Offsets are i / (Count - 1), so the stops span 0 to 1.0: four colours give 0,
                // 1/3, 2/3, 1.0.
                gradientStops.Add(new GradientStop(rgbValues[i], rgbValues.Count > 1 ? (double)i / (rgbValues.Count - 1) : 0.0));
            }
        }
        else
        {
            // Setup a sensible default palette suitable for normalized counts and 2D correlations
            gradientStops.Add(new GradientStop(Brushes.DarkBlue.Color, 0.0));
            // The stops are packed close at the low end, so small values already differ visibly in
            // colour.
            gradientStops.Add(new GradientStop(Brushes.CornflowerBlue.Color, 0.05));
            gradientStops.Add(new GradientStop(Brushes.DarkGreen.Color, 0.2));
            gradientStops.Add(new GradientStop(Brushes.Chartreuse.Color, 0.5));
            gradientStops.Add(new GradientStop(Brushes.Yellow.Color, 0.7));
            gradientStops.Add(new GradientStop(Brushes.Orange.Color, 0.75));
            gradientStops.Add(new GradientStop(Brushes.Red.Color, 1.0));
        }

        return gradientStops;
    }

    private static List<Color>? GetRGBValues(HeatmapPaletteType heatmapPalette)
    {
        var retList = new List<Color>();

        try
        {
            var fileName = $".{heatmapPalette}.rgb";
            var assembly = Assembly.GetExecutingAssembly();
            // Single throws when no resource name ends with the file name or more than one does;
            // the catch turns either case into null.
            string text = assembly.GetManifestResourceNames().Single(str => str.EndsWith(fileName));

            using var stream = assembly.GetManifestResourceStream(text);
            using var streamReader = new StreamReader(stream!);

            string? line;
            while ((line = streamReader.ReadLine()) != null)
            {
                // A line with fewer than three comma-separated fields makes the indexing throw,
                // which also ends in null.
                var spl = line.Split(',');
                if (GetByte(spl[0], out var red) && GetByte(spl[1], out var green) && GetByte(spl[2], out var blue))
                {
                    retList.Add(Color.FromRgb(red, green, blue));
                }
                else
                {
                    throw new Exception("Could not read RGB values from text: " + line);
                }
            }
        }
        catch
        {
            return null;
        }

        return retList;
    }

    /// <summary>
    /// Parses with the invariant culture. 0.5 gives 127, because 127.5 is truncated by the cast. A
    /// value above 1 throws, and an unparsable one reports false with a result of 0.
    /// </summary>
    private static bool GetByte(string s, out byte result)
    {
        var success = double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var resultDouble);
        if (resultDouble > 1)
        {
            throw new Exception($"RGB files contains invalid value: {resultDouble}");
        }
        result = success ? (byte)(resultDouble * 255): (byte)0;
        return success;
    }
}
