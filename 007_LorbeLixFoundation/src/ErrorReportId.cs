/*
 * Wraps a report's Guid, where an empty Guid marks a failed send.
 */
using System;

namespace LorbeLix.Foundation;

public readonly record struct ErrorReportId(Guid Value)
{
    public bool IsSuccess => Value != Guid.Empty;
}
