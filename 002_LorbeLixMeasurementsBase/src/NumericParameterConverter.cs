/*
 * Writes a NumericParameter as a JSON object of its properties, passing each property through the
 * same options. Reading is not supported and always throws.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public class NumericParameterConverter<T> : JsonConverter<NumericParameter<T>> where T : struct, IComparable
{
    public override NumericParameter<T> Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    public override void Write(Utf8JsonWriter writer,
        NumericParameter<T> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        var properties = value.GetType().GetProperties();
        foreach (var property in properties)
        {
            // Only properties declared in types whose namespace starts with "LorbeLix." are
            // written, so members inherited from other libraries are left out.
            if (!property.DeclaringType.Namespace.StartsWith("LorbeLix."))
            {
                continue;
            }

            writer.WritePropertyName(property.Name);
            var localValue = property.GetValue(value);
            // Serializing by the declared property type with the same options lets the registered
            // converters handle nested values.
            JsonSerializer.Serialize(writer, localValue, property.PropertyType, options);
        }

        writer.WriteEndObject();
    }
}
