/*
 * Writes text with the invariant culture. TextWriter's own formatting overloads use the overridden
 * FormatProvider, and the FormattableString overloads render interpolation holes with it too. As a
 * result, numbers and dates come out the same on every machine.
 */
using System;
using System.Globalization;
using System.IO;

namespace LorbeLix.Foundation;

/// <summary>
/// Provides a shim around StreamWriter so that FormattableString can be used for conversion (except
/// for some level of uncertainty as conversion via the provided formatter still captures prevalent
/// cultural settings at the time of conversion). This provides the closest algorithm for generating
/// an invariant culture's output from interpolated arbitrary string inputs (which must be implicitly
/// convertible via FormattableString) and also writes and respects invariant writing rules.
/// </summary>
public class InvariantStreamWriter : StreamWriter
{
    // Well, this is how you make a read-only automatic property...
    // Works for primitived because they're implicitly const or readonly depending on literal vs. variable.
    public override IFormatProvider FormatProvider { get; } = CultureInfo.InvariantCulture;

    /// <summary>
    /// Opens the file at path through StreamWriter, which replaces any existing content.
    /// </summary>
    public InvariantStreamWriter(string path)
        : base(path)
    {
    }

    /// <summary>
    /// Disposing the writer also disposes the stream, as StreamWriter does by default.
    /// </summary>
    public InvariantStreamWriter(Stream stream) // Stream is network-agnostic.
        : base(stream)
    {
    }

    /// <summary>
    /// Standard FormattableString bundle: Take $"{foo}" and  .ToString(FormatProvider).
    /// Common candidate for extension-izing, doesn't make sense to go all infrastructural with it though.
    /// </summary>
    /// <param name="formattableString"></param>
    public void Write(FormattableString formattableString)
    {
        // Formatting happens here, so $"{1.5}" writes "1.5" even where the current culture uses a
        // decimal comma.
        base.Write(formattableString.ToString(FormatProvider));
    }

    /// <summary>
    /// Standard FormattableString bundle: Take $"{foo}" and  .ToString(FormatProvider).
    /// Common candidate for extension-izing, doesn't make sense to go all infrastructural with it though.
    /// </summary>
    /// <param name="formattableString"></param>
    public void WriteLine(FormattableString formattableString)
    {
        // Uses the same rendering as Write, followed by the writer's line terminator.
        base.WriteLine(formattableString.ToString(FormatProvider));
    }
}
