/*
 * Turns validation output, either an IValidationText or a collection of WPF ValidationError, into
 * one newline-joined string. When there are no errors, it returns the converter parameter instead.
 */
using ReactiveUI.Validation.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace LorbeLix.Converters;

public class ValidationTextConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Any other value type throws, so bind this converter only to validation output.
        var error = value switch
        {
            IValidationText validationText => validationText,
            ICollection<ValidationError> validationCollection => validationCollection.Select(e => e.ErrorContent.ToString()),
            _ => throw Foundation.Checker.NewWrongPlaceException()
        };

        var errors = error.ToList();
        if (errors.Count > 0)
        {
            value = string.Join(Environment.NewLine, errors);
        }
        else
        {
            // With no errors, the parameter is returned as given, which may be null.
            value = parameter;
        }
        return value;
    }

    public static ValidationTextConverter Instance { get; } = new ValidationTextConverter();
}
