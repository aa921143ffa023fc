/*
 * StreamWriter whose FormatProvider is the invariant culture, so numbers and dates written through
 * the inherited formatting overloads ignore the current culture. The FormattableString overloads
 * render interpolated strings with that provider before writing. Passed as a plain string, an
 * interpolated string would already be formatted with the current culture.
 */
using System;
using System.IO;
using System.Globalization;

namespace LorbeLix.Foundation
{
    public class InvariantStreamWriter : StreamWriter
    {
        public override IFormatProvider FormatProvider { get; } = CultureInfo.InvariantCulture;

        public InvariantStreamWriter(string path) : base(path)
        { }

        public InvariantStreamWriter(Stream stream) : base(stream)
        { }

        public void Write(FormattableString formattableString)
        {
            Write(formattableString.ToString(FormatProvider));
        }

        public void WriteLine(FormattableString formattableString)
        {
            WriteLine(formattableString.ToString(FormatProvider));
        }
    }
}
