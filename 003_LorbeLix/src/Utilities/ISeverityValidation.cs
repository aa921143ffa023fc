/*
 * Internal contract for objects that report a ValidationSeverity value from the UI toolkit
 * controls.
 */
using LorbeLix.UiToolkit.Controls;

namespace LorbeLix.Utilities;

internal interface ISeverityValidation
{
    ValidationSeverity Severity { get; }
}
