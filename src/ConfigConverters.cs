using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenreNo.Agent;

/// <summary>An opt-in switch: only JSON true turns it on; false, null or any other value reads
/// as off.</summary>
public sealed class OptInBoolJsonConverter : JsonConverter<bool>
{
    public override bool HandleNull => true;

    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var on = reader.TokenType == JsonTokenType.True;
        reader.Skip();
        return on;
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}

/// <summary>A flag kept only when set: JSON true reads as true, anything else as null.</summary>
public sealed class OptionalTrueJsonConverter : JsonConverter<bool?>
{
    public override bool HandleNull => true;

    public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var on = reader.TokenType == JsonTokenType.True;
        reader.Skip();
        return on ? true : null;
    }

    public override void Write(Utf8JsonWriter writer, bool? value, JsonSerializerOptions options)
    {
        if (value == true) writer.WriteBooleanValue(true);
        else writer.WriteNullValue();
    }
}

/// <summary>The clock's 12-hour setting: "true", "false" or "auto" (follow the phone). JSON
/// booleans are taken as their text; anything else reads as "false".</summary>
public sealed class Hour12JsonConverter : JsonConverter<string>
{
    public override bool HandleNull => true;

    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.TokenType switch
        {
            JsonTokenType.True => "true",
            JsonTokenType.String => reader.GetString()?.Trim().ToLowerInvariant(),
            _ => null,
        };
        reader.Skip();
        return value is "true" or "auto" ? value : "false";
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}

/// <summary>The weather unit: "celsius" or "fahrenheit"; any other value reads as "celsius".</summary>
public sealed class WeatherUnitJsonConverter : JsonConverter<string>
{
    public override bool HandleNull => true;

    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.TokenType == JsonTokenType.String ? reader.GetString()?.Trim().ToLowerInvariant() : null;
        reader.Skip();
        return value == "fahrenheit" ? "fahrenheit" : "celsius";
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}

/// <summary>The forecast model's id, passed to the weather service as it is: lower-case letters,
/// digits and underscores. Anything else reads as "" (the service's own choice).</summary>
public sealed class WeatherModelJsonConverter : JsonConverter<string>
{
    public override bool HandleNull => true;

    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.TokenType == JsonTokenType.String ? reader.GetString()?.Trim() ?? "" : "";
        reader.Skip();
        return value.Length <= 64 && value.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_') ? value : "";
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}

/// <summary>A settings section that reads as its defaults when the file holds anything but an
/// object there (null, or a bare switch from an older file).</summary>
public class SectionJsonConverter<T> : JsonConverter<T> where T : class, new()
{
    public override bool HandleNull => true;

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            reader.Skip();
            return new T();
        }
        // The options' converters apply to the members; this converter sits on the property only.
        return JsonSerializer.Deserialize<T>(ref reader, options) ?? new T();
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, options);
}

public sealed class BatteriesSectionJsonConverter : SectionJsonConverter<BatteriesConfig>;

public sealed class LlamaSwapSectionJsonConverter : SectionJsonConverter<LlamaSwapConfig>;
