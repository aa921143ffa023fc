using System;

namespace TTExample;

/// <summary>
/// A readonly struct storing all descriptive information about an exemplary measurement.
/// </summary>
public readonly struct ExampleDescriptor {
    public Type ExampleType { get; }
    public string ExampleName { get; }
    public string ExampleSource { get; }

    public ExampleDescriptor( Type type, string name ) {
        ExampleType     = type;
        ExampleName     = name;
        // Derived from the type name, e.g. CorrelationExample gives "CorrelationExample.cs".
        ExampleSource   = ExampleType.Name + ".cs";
    }
}
