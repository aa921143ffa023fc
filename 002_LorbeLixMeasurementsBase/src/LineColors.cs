/*
 * Maps a plotted line to a colour index.
 */
namespace LorbeLix.Measurements.Base;

public static class LineColors
{
    public static int GetColorIndex(int lineIndex, int lineCount) => lineCount != 1 ? lineIndex + 1 : 0;
}
