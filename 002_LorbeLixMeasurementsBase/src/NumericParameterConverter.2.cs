/*
 * A write-only converter: Read always throws NotSupportedException. Write reflects over the
 * runtime type's public properties and emits, as one JSON object, only those declared in a
 * namespace beginning "ElriVik.". Each value is serialized with its declared type and the same
 * options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public class NumericParameterConverter<T> : JsonConverter<NumericParameter<T>> where T : struct, IComparable
{
    public override NumericParameter<T> Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => throw new NotSupportedException();

    public override void Write(
        Utf8JsonWriter writer, NumericParameter<T> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        foreach (var prop in value.GetType().GetProperties())
        {
            // Properties declared in any other namespace, including inherited ones, are skipped.
            if (prop.DeclaringType.NotNull().Namespace.NotNull().StartsWith("ElriVik."))
            {
                writer.WritePropertyName(prop.Name);
                var propValue = prop.GetValue(value);
                // Passing the options lets nested values use the caller's registered converters.
                JsonSerializer.Serialize(writer, propValue, prop.PropertyType, options);
            }
        }

        writer.WriteEndObject();
    }
}
