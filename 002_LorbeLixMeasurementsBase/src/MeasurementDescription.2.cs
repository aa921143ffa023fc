/*
 * Builds the display metadata of a measurement class from resource strings whose keys are the
 * class name plus a fixed suffix, with a default text for every missing key. GetDescription does
 * the lookups, reflows the description into paragraphs and hands all six values to the internal
 * constructor, which splits the tags. Properties can only be set during construction, so an
 * instance does not change afterwards.
 */
using System;
using System.Linq;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

public class MeasurementDescription : NotifierPropertyChanged
{
    internal MeasurementDescription(string description, string shortDescription, string apiClassName, string docs,
        string tags, string category)
    {
        Description = description;
        ShortDescription = shortDescription;
        ApiName = apiClassName;
        Docs = docs;
        // Splits on commas and trims each tag but keeps empty entries, so "a, ,b" gives "a", ""
        // and "b"; the fallback text for missing tags becomes a single tag.
        Tags = tags.Split(',', StringSplitOptions.TrimEntries);
        Category = category;
    }

    public string Description { get; private init; }
    public string ShortDescription { get; private init; }
    public string ApiName { get; private init; }
    public string Docs { get; private init; }
    public string[] Tags { get; private init; }
    public string Category { get; private init; }


    /// <summary>
    /// Keys are the class name followed by Category, Tags, Description, ShortDescription, ApiName
    /// or Docs; a missing ApiName falls back to the class name itself.
    /// </summary>
    internal static MeasurementDescription GetDescription(string measurementClassName)
    {
        var resources = new ResourceManager(typeof(Resources));
        var category = resources.GetString(measurementClassName + "Category") ?? "NA";
        var tags = resources.GetString(measurementClassName + "Tags") ?? "No tags defined!";
        var description =
            resources.GetString(measurementClassName + "Description") ??
            "This measurement has no description!";
        var shortDescription = resources.GetString(measurementClassName + "ShortDescription") ??
                    "This measurement has no short description!";
        var apiName = resources.GetString(measurementClassName + "ApiName") ?? measurementClassName;
        var docs = resources.GetString(measurementClassName + "Docs") ??
                   "https://docs.example/TimeTagger/api/Measurements.html";

        description = FormatDescription(description);

        return new MeasurementDescription(description, shortDescription, apiName, docs, tags, category);
    }

    /// <summary>
    /// After normalising CRLF to LF and trimming, joins consecutive non-blank lines with one space
    /// and turns each blank line into a paragraph break: "a\n b\n\nc" becomes "a b\n\nc", and two
    /// blank lines in a row give four newlines.
    /// </summary>
    private static string FormatDescription(string description)
    {
        var strb = new StringBuilder();
        foreach (var line in description.Replace("\r\n", "\n").Trim().Split('\n').Select(line => line.Trim()))
            if (line == "")
            {
                strb.Append("\n\n");
            }
            else
            {
                if (strb.Length != 0 && strb[^1] != '\n') strb.Append(' ');
                strb.Append(line);
            }
            
        return strb.ToString();
    }

    /// <summary>
    /// Inserts underscores as thousands separators into numbers of five or more digits that follow
    /// '=' and end with ',' or ')': "=1000000," has length 9, so underscores go before indices 2
    /// and 5, giving "=1_000_000,".
    /// </summary>
    private static string Pretty(string s)
    {
        return Regex.Replace(s, @"=\d\d\d\d\d+[,\)]",
            match =>
            {
                var stb = new StringBuilder();
                for (var i = 0; i < match.Length; ++i)
                {
                    if (i > 1 && i < match.Length - 3 && (match.Length - i) % 3 == 1) stb.Append('_');
                    stb.Append(match.Value[i]);
                }

                return stb.ToString();
            });
    }
}
