/*
 * Builds the text that describes a measurement class from string resources. GetDescription looks
 * up each resource under the class name plus a fixed suffix and falls back to a default text when
 * an entry is missing. The long description then goes through FormatDescription, which joins
 * wrapped lines into paragraphs. The finished values are stored in read-only properties.
 */
using LorbeLix.Foundation;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Resources;
using System;

namespace LorbeLix.Measurements.Base
{
   public class MeasurementDescription : NotifierPropertyChanged
   {
      internal MeasurementDescription(
         string description,
         string shortDescription,
         string apiClassName,
         string? docFile,
         string tags,
         string category)
      {
         Description = description;
         ShortDescription = shortDescription;
         ApiName = apiClassName;
         DocFile = docFile;
         // TrimEntries strips spaces around each tag, so "a, b" gives "a" and "b"; empty entries
         // are kept.
         Tags = tags.Split(',', System.StringSplitOptions.TrimEntries);
         Category = category;
      }

      public string Description { get; private init; }

      public string ShortDescription { get; private init; }

      public string ApiName { get; private init; }

      public string? DocFile { get; private init; }

      public string[] Tags { get; private init; }

      public string Category { get; private init; }

      internal static MeasurementDescription GetDescription(string measurementClassName)
      {
         // Each resource key is the class name plus a suffix, so for a class "X" the keys are
         // "XCategory", "XTags", "XDescription" and so on.
         ResourceManager ourResourceManager = new(typeof(Resources));

         string category = ourResourceManager.GetString(measurementClassName + "Category") ?? "NA";

         string tags = ourResourceManager.GetString(measurementClassName + "Tags") ?? "No tags defined!";

         string description = ourResourceManager.GetString(measurementClassName + "Description") ?? "This measurement has no description!";

         string shortDescription = ourResourceManager.GetString(measurementClassName + "ShortDescription") ?? "This measurement has no short description!";

         // With no ApiName resource, the class name itself is used as the API name.
         string apiName = ourResourceManager.GetString(measurementClassName + "ApiName") ?? measurementClassName;

         string? docFile = ourResourceManager.GetString(measurementClassName + "DocFile");
         // A missing DocFile entry goes to Checker.ShouldNotBeHere; if that call returns, the null
         // is stored as DocFile.
         if (docFile is null)
         {
            Checker.ShouldNotBeHere();
         }

         description = FormatDescription(description);

         return new(description, shortDescription, apiName, docFile, tags, category);
      }

      /// <summary>
      /// Joins lines wrapped in the resource into one line per paragraph, for example "One\r\n
      /// two\r\n\r\nThree" gives "One two\n\nThree".
      /// </summary>
      private static string FormatDescription(string description)
      {
         StringBuilder builder = new();
         // CRLF is turned into LF first, so '\n' is the only separator; Trim removes blank lines
         // at both ends.
         foreach (string line in description.Replace("\r\n", "\n").Trim().Split('\n').Select(line => line.Trim()))
         {
            // Handle new paragraphs
            if (line == "")
            {
               // Each blank line adds two newlines, so two blank lines in a row give four.
               builder.Append("\n\n");
               continue;
            }

            // Add whitespace at start of new line
            if (builder.Length != 0 && builder[builder.Length - 1] != '\n')
            {
               builder.Append(' ');
            }

            // Finally append the line!
            builder.Append(line);
         }

         return builder.ToString();
      }

      /// <summary>
      /// Puts underscores between groups of three digits in numbers of five or more digits that
      /// follow '=' and end in ',' or ')', for example "=12345," gives "=12_345," and "=1234567)"
      /// gives "=1_234_567)".
      /// </summary>
      private static string Pretty(string s)
      {
         return Regex.Replace(s, @"=\d\d\d\d\d+[,\)]", match =>
         {
            var res = new StringBuilder();
            for (int i = 0; i < match.Length; i++)
            {
               // The index must be past '=' and the first digit and before the last three digits.
               // (match.Length - i) % 3 == 1 is true right before each group of three digits,
               // counting back from the closing character.
               if (1 < i && i < match.Length - 3 && (match.Length - i) % 3 == 1)
               {
                  res.Append('_');
               }
               res.Append(match.Value[i]);
            }
            return res.ToString();
         });
      }
   }
}
