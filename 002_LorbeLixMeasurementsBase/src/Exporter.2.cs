/*
 * Writes measurement data as tab-separated text and builds default export file names. Three
 * ExportBackendData overloads cover a time-stamp column paired with values, jagged columns of
 * uneven length, and a row-major 2D array. A fourth writes a value grid labelled by X and Y time
 * stamps. ExportTable instead reads ExportColumnGroup adapters row by row and uses their
 * preformatted cells. Every method except the time-stamp grid writes a quoted header row first
 * through WriteColumnHeaders. Size mismatches are reported through Checker calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Foundation;

#pragma warning disable CS9113

namespace LorbeLix.Measurements.Base;

public static class Exporter
{
    private const string _seperator = "\t";

    /// <summary>
    /// For example, measurementName "Dark Scan", nameSuffix "ref" and repetitionCount 3 give
    /// "Dark_Scan_ref_", then the timestamp, then "_run3.txt", and the whole result is passed to
    /// Sanitize.
    /// </summary>
    public static string CreateDefaultExportFilename(string measurementName, DateTimeOffset timestamp, string? nameSuffix = null, int? repetitionCount = null)
    {
        nameSuffix = nameSuffix is null
                         ? string.Empty
                         : $"_{nameSuffix}";

        var timestampString = timestamp.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
        var repeatString    = repetitionCount.HasValue
                                  ? $"_run{repetitionCount}"
                                  : string.Empty;

        // Only the measurement name has its spaces replaced; the suffix is used as given.
        measurementName = measurementName.Replace(" ", "_");

        return $"{measurementName}{nameSuffix}_{timestampString}{repeatString}.txt".Sanitize();
    }

    public static void ExportBackendData<T>(InvariantStreamWriter writer, long[] timeStamps, T[] data, string columnHeader0,
                                            string columnHeader1)
    {
        WriteColumnHeaders(writer, [columnHeader0, columnHeader1]);

        // Rows run to the longer of the two arrays, and the shorter side leaves an empty cell. For
        // example, 5 time stamps and 3 values give two final rows holding only a time stamp
        // followed by a tab.
        var maxCount = Math.Max(timeStamps.Length, data.Length);
        for (var k = 0; k < maxCount; k++)
        {
            var timeStampString = k < timeStamps.Length ? timeStamps[k].ToString() : "";
            var dataString      = k < data.Length ? data[k].ToString().NotNull() : "";
            writer.WriteLine($"{timeStampString}{_seperator}{dataString}");
        }
    }

    public static void ExportBackendData<T>(InvariantStreamWriter writer, T[][] data, string[] columnHeaders)
    {
        var columnCount = data.Length;
        Checker.ShouldBe(columnCount == columnHeaders.Length, "columnCount == columnHeaders.Length");
        WriteColumnHeaders(writer, columnHeaders);

        // Each inner array is one column, and the longest one sets the row count. An empty outer
        // array makes Max throw.
        var maxCount = data.Max(arr => arr.Length);
        for (var k = 0; k < maxCount; k++)
        {
            for (var j = 0; j < columnCount; j++)
            {
                // A shorter column leaves its cell empty but still writes the separator, which
                // keeps later columns aligned.
                if (k < data[j].Length)
                    writer.Write(data[j][k]);

                if (j + 1 != columnCount)
                    writer.Write(_seperator);
                else
                    writer.WriteLine();
            }
        }
    }

    public static void ExportBackendData<T>(InvariantStreamWriter writer, T[,] data, string[]? columnHeaders = null)
    {
        // Headers are optional here. When they are given, their count must match the second
        // dimension.
        if (columnHeaders is not null)
        {
            var dataColumnsCount = data.GetLength(1);
            Checker.ShouldBe(dataColumnsCount == columnHeaders.Length, "dataColumnsCount == columnHeaders.Length");
            WriteColumnHeaders(writer, columnHeaders);
        }

        var rowsCount    = data.GetLength(0);
        var columnsCount = data.GetLength(1);

        // The first index is the row. No separator follows the last value in a row.
        for (var i = 0; i < rowsCount; i++)
        {
            for (var j = 0; j < columnsCount; j++)
            {
                writer.Write(data[i, j]);
                if (j + 1 != columnsCount)
                    writer.Write(_seperator);
            }
            writer.WriteLine();
        }
    }

    /// <summary>
    /// This overload takes a plain StreamWriter and writes no quoted header. Its first line is an
    /// empty corner cell followed by each X time stamp, and every following line starts with its Y
    /// time stamp. For example, 2 Y and 3 X stamps give 3 lines of 4 cells each.
    /// </summary>
    public static void ExportBackendData<T>(StreamWriter writer, long[] timeStampsX, long[] timeStampsY, T[,] data)
    {
        Checker.MustBe(data.GetLength(0) == timeStampsY.Length, "data.GetLength(0) == timeStampsY.Length");
        Checker.MustBe(data.GetLength(1) == timeStampsX.Length, "data.GetLength(1) == timeStampsX.Length");

        foreach (var ts in timeStampsX)
        {
            writer.Write(_seperator);
            writer.Write(ts);
        }

        writer.WriteLine();

        for (var i = 0; i < timeStampsY.Length; i++)
        {
            writer.Write(timeStampsY[i]);

            for (var j = 0; j < timeStampsX.Length; j++)
            {
                writer.Write(_seperator);
                writer.Write(data[i, j]);
            }

            writer.WriteLine();
        }
    }

    public static void ExportTable(InvariantStreamWriter writer, IList<string> headers,
                                   params ExportColumnGroup[] exportColumnGroups)
    {
        Checker.MustBe(exportColumnGroups.Length > 0, "exportColumnGroups.Length > 0");

        WriteColumnHeaders(writer, headers);

        // The first group sets the row count, and every group is checked against it on each row.
        var rowCount = exportColumnGroups[0].Length;
        for (var i = 0; i < rowCount; i++)
        {
            var columnCount     = 0;
            // This flag tracks the first cell of the whole row rather than of each group, so
            // separators also go between groups.
            var firstValueGroup = true;
            foreach (var group in exportColumnGroups)
            {
                Checker.MustBe(group.Length == exportColumnGroups[0].Length, "group.Length == exportColumnGroups[0].Length");

                for (var j = 0; j < group.Width; j++)
                {
                    if (firstValueGroup)
                        firstValueGroup = false;
                    else
                        writer.Write(_seperator);
                    writer.Write(group[i, j]);
                    columnCount++;
                }
            }

            writer.WriteLine();
            // The column check runs after the row has been written, so a header count mismatch
            // only shows up once a full line has already been output.
            Checker.MustBe(headers.Count == columnCount, "headers.Count == columnCount");
        }
    }

    private static void WriteColumnHeaders(InvariantStreamWriter writer, IEnumerable<string> headers)
    {
        // Each header is wrapped in double quotes and the headers are joined with tabs.
        var headerLine = string.Join(_seperator, headers.Select(x => $"\"{x}\""));
        writer.WriteLine(headerLine);
    }
}
