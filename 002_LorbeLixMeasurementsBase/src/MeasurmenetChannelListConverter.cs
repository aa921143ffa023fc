/*
 * Converts a MeasurementChannelList to and from JSON. Reading expects an object with the channel
 * array first and then a sorted flag. Writing hands the work to the serializer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Converts the measurement channel list to and from JSON.
/// </summary>
public class MeasurmenetChannelListConverter : JsonConverter<MeasurementChannelList>
{
	public override MeasurementChannelList Read(
		ref Utf8JsonReader reader, 
		Type typeToConvert,
		JsonSerializerOptions options)
	{
		Checker.MustBe(reader.TokenType == JsonTokenType.StartObject);
		// The reads go by position only and never compare property names, so the two values must
		// appear in exactly this order.
		reader.Read();
		var list = JsonSerializer.Deserialize<List<MeasurementChannel>>(ref reader, options);
		reader.Read();
		var sorted = JsonSerializer.Deserialize<bool>(ref reader, options);
		reader.Read();
		Checker.MustBe(reader.TokenType == JsonTokenType.EndObject);
		return new MeasurementChannelList(list, sorted);
	}

	public override void Write(
		Utf8JsonWriter writer,
		MeasurementChannelList value,
		JsonSerializerOptions options)
	{
		// For the exact base type, this converter is removed from a copy of the options, so
		// serializing does not call back into Write; derived types are serialized with the
		// original options.
		if (value.GetType() == typeof(MeasurementChannelList))
		{
			var inner = new JsonSerializerOptions(options);
			inner.Converters.Remove(this);
			JsonSerializer.Serialize(writer, value, value.GetType(), inner);
			return;
		}
		JsonSerializer.Serialize(writer, value, value.GetType(), options);
	}
}
