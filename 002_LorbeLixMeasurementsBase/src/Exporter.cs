/*
 * Writes measurement data as tab-separated text and builds default export file names. Every table
 * export writes one quoted header line first, then the data rows. The exports cover paired arrays,
 * column arrays, rectangular arrays, timestamp-labelled grids and groups of columns. Cells are
 * separated by a tab and each row ends with a line break.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

public static class Exporter
{
    private const string _seperator = "\t";

    /// <summary>
    /// Worked example: "Time Trace" with suffix "ch1" and repetition 3 becomes
    /// "Time_Trace_ch1_&lt;yyyy-MM-dd_HHmmss&gt;_run3.txt" before sanitizing, and a null extension
    /// leaves no trailing dot.
    /// </summary>
    public static string CreateDefaultExportFilename(string measurementName, DateTimeOffset timestamp,
        string? nameSuffix = null, int? repetitionCount = null, string? extension = "txt")
    {
        nameSuffix = nameSuffix == null ? string.Empty : "_" + nameSuffix;
        // The invariant culture keeps the digits and separators of the timestamp the same on every
        // machine.
        var timestampStr = timestamp.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
        var repetitionStr = repetitionCount.HasValue ? $"_run{repetitionCount}" : string.Empty;
        measurementName = measurementName.Replace(" ", "_");
        var filename = $"{measurementName}{nameSuffix}_{timestampStr}{repetitionStr}";
        if (extension != null)
            filename += "." + extension;
        // Sanitizing runs last, so it also covers the suffix and the extension.
        filename = PathEx.Sanitize(filename);
        return filename;
    }

    public static void ExportBackendData<T>(InvariantStreamWriter writer, long[] timeStamps, T[] data,
        string columnHeader0, string columnHeader1)
    {
        WriteColumnHeaders(writer, [columnHeader0, columnHeader1]);
        // The row count follows the longer array, and the shorter one is padded with empty cells,
        // so 3 timestamps and 5 values give 5 rows.
        int maxCount = Math.Max(timeStamps.Length, data.Length);
        for (int k = 0; k < maxCount; k++)
        {
            string timeStamp = k < timeStamps.Length ? timeStamps[k].ToString() : "";
            string dataEntry = k < data.Length ? Convert.ToString(data[k], CultureInfo.InvariantCulture).NotNull() : "";
            writer.WriteLine($"{timeStamp}{_seperator}{dataEntry}");
        }
    }

    public static void ExportBackendData<T>(InvariantStreamWriter writer, T[][] data, string[] columnHeaders)
    {
        var limit = data.Length;
        Checker.ShouldBe(limit == columnHeaders.Length, "columnCount == columnHeaders.Length");

        WriteColumnHeaders(writer, columnHeaders);
        // Max throws on an empty sequence, so data needs at least one column.
        var rowCount = data.Max(arr => arr.Length);
        for (var k = 0; k < rowCount; k++)
        {
            for (var i = 0; i < limit; i++)
            {
                // A column shorter than the longest one still gets its separator, which keeps
                // later cells under their headers.
                if (k < data[i].Length)
                    writer.Write(data[i][k]);

                // The last column ends the row instead of adding a trailing separator.
                if (i + 1 != limit)
                    writer.Write(_seperator);
                else
                    writer.WriteLine();
            }
        }
    }

    public static void ExportBackendData<T>(InvariantStreamWriter writer, T[,] data, string[]? columnHeaders = null)
    {
        if (columnHeaders != null)
        {
            Checker.ShouldBe(data.GetLength(1) == columnHeaders.Length, "dataColumnsCount == columnHeaders.Length");
            WriteColumnHeaders(writer, columnHeaders);
        }

        for (var row = 0; row < data.GetLength(0); row++)
        {
            for (var col = 0; col < data.GetLength(1); col++)
            {
                writer.Write(data[row, col]);

                if (col + 1 != data.GetLength(1))
                    writer.Write(_seperator);
            }

            writer.WriteLine();
        }
    }

    public static void ExportBackendData<T>(StreamWriter writer, long[] timeStampsX, long[] timeStampsY, T[,] data)
    {
        Checker.MustBe(data.GetLength(0) == timeStampsY.Length, "data.GetLength(0) == timeStampsY.Length");
        Checker.MustBe(data.GetLength(1) == timeStampsX.Length, "data.GetLength(1) == timeStampsX.Length");
        // The header line starts with a separator, so the top-left cell stays empty above the
        // column of Y timestamps.
        foreach (long x in timeStampsX)
        {
            writer.Write(_seperator);
            writer.Write(x);
        }

        writer.WriteLine();
        for (int y = 0; y < timeStampsY.Length; y++)
        {
            writer.Write(timeStampsY[y]);
            for (int x = 0; x < timeStampsX.Length; x++)
            {
                writer.Write(_seperator);
                writer.Write(data[y, x]);
            }

            writer.WriteLine();
        }
    }

    public static void ExportTable(InvariantStreamWriter writer, IList<string> headers,
        params ExportColumnGroup[] exportColumnGroups)
    {
        Checker.MustBe(exportColumnGroups.Length > 0, "exportColumnGroups.Length > 0");
        WriteColumnHeaders(writer, headers);

        // Every group must have the first group's length, and this is checked again for each row.
        int rowCount = exportColumnGroups[0].Length;
        for (int row = 0; row < rowCount; row++)
        {
            int columnCount = 0;
            bool isFirst = true;
            foreach (var group in exportColumnGroups)
            {
                Checker.MustBe(group.Length == exportColumnGroups[0].Length,
                    "group.Length == exportColumnGroups[0].Length");
                // The groups' columns are joined side by side, so groups of width 1 and 2 give
                // three columns, which must match the three headers.
                for (int i = 0; i < group.Width; i++)
                {
                    // The isFirst flag keeps a separator from coming before the first cell of a
                    // row.
                    if (isFirst)
                        isFirst = false;
                    else
                        writer.Write(_seperator);

                    writer.Write(group[row, i]);
                    columnCount++;
                }
            }

            writer.WriteLine();
            // This check runs only after the row is written.
            Checker.MustBe(headers.Count == columnCount, "headers.Count == columnCount");
        }
    }

    private static void WriteColumnHeaders(InvariantStreamWriter writer, IEnumerable<string> headers)
    {
        // Each header is wrapped in double quotes, for example "time" and "counts" joined by a
        // tab.
        string headerLine = string.Join(_seperator, headers.Select(x => "\"" + x + "\""));
        writer.WriteLine(headerLine);
    }
}
