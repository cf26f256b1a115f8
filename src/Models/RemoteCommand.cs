/*
 * Parses a remote command from JSON with snake_case property names; its payload goes through a
 * custom converter that accepts null, turns any array into an empty dictionary, and otherwise
 * requires a JSON object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriRix.Radio.Models;

public sealed record RemoteCommand(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("payload"), JsonConverter(typeof(CommandPayloadConverter))]
    Dictionary<string, JsonElement> Payload,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt = null);

public sealed class CommandPayloadConverter : JsonConverter<Dictionary<string, JsonElement>>
{
    public override Dictionary<string, JsonElement>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A JSON null leaves the payload null instead of empty.
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // Parsing the array consumes it entirely, so the reader ends on its closing bracket,
            // as a converter must before returning.
            using var _ = JsonDocument.ParseValue(ref reader);
            return new Dictionary<string, JsonElement>();
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("Komut payload alanı JSON nesnesi olmalıdır.");
        }

        // A null result falls back to an empty dictionary.
        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(ref reader, options)
            ?? new Dictionary<string, JsonElement>();
    }

    public override void Write(
        Utf8JsonWriter writer,
        Dictionary<string, JsonElement> value,
        JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value ?? new Dictionary<string, JsonElement>(), options);
    }
}
