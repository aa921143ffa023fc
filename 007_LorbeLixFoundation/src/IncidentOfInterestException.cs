using System;

namespace LorbeLix.Foundation;

/// <summary>
/// Wraps an exception of any type that represents the circumstances under which the app found itself
/// in a situation of questionable safety, i.e. to the point where it would be considered
/// worthwhile to inform the user.
///
/// Let's do our best to never throw an exception while catching an exception, or otherwise this type is useless.
/// </summary>
public class IncidentOfInterestException(string message, Exception innerException)
    : Exception(message, innerException) { }
