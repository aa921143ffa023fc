using System;
using System.IO;
using System.Text;

namespace TTExample;

/// <summary>
/// A TextWriter that hands all text written to it to a progress handler, so that Console output
/// reaches the console box of the window.
/// </summary>
public class GuiConsoleOut : TextWriter {
    private readonly IProgress<string> progress;

    public GuiConsoleOut( IProgress<string> progress ) {
        this.progress = progress;
    }

    public override Encoding Encoding => Encoding.UTF8;

    public override void Write( char value ) {
        progress.Report( value.ToString() );
    }

    public override void Write( string? value ) {
        if( value != null ) {
            progress.Report( value );
        }
    }
}
