/*
 * Applies a text instruction of the form Name=kind:value to the element it is attached to. Each
 * time the instruction changes, the change callback finds the element's public property with that
 * name by reflection. It then assigns either an application resource looked up by key or an image
 * built from a pack location.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;

using Checker = LorbeLix.Foundation.Checker;

namespace LorbeLix.Widgets;

public class ForwardPropertySetter : DependencyObject
{
    public static readonly DependencyProperty InstructionProperty =
        DependencyProperty.RegisterAttached(
            nameof(InstructionProperty) [..^8], // cut "Property" from the name
            typeof(string), typeof(object),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, PropertyChanged));

    public static string GetInstruction(DependencyObject target) => (string)target.GetValue(InstructionProperty);
    public static void SetInstruction(DependencyObject target, string value) => target.SetValue(InstructionProperty, value);

    private static void PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        var instruction = ((string)e.NewValue).Split(new[] { '=', ':' }, 3);
        var (propertyName, instructionType, value) = (instruction[0], instruction[1], instruction[2]);

        var property = o.GetType().GetProperty(propertyName);

        object convertedValue;
        switch (instructionType)
        {
            case "key":
                convertedValue = Application.Current.Resources[value];
                break;
            case "pack":
                // A pack instruction may only target a property of type ImageSource, because the
                // converter produces an ImageSource.
                Checker.MustBe(property.PropertyType == typeof(ImageSource));
                convertedValue = new ImageSourceConverter().ConvertFromString(instructionType + ":" + value);
                break;
            default:
                // Any kind other than key or pack is rejected.
                throw Checker.NewWrongPlaceException();
        }

        property.SetValue(o, convertedValue);
    }
}
