/*
 * Saves an Instrumentation as JSON, leaving out null properties, and loads it back. Loading
 * returns null instead of throwing when the text is blank or malformed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace rallezo.Services.InstrumentationParsing.Model;

public static class InstrumentationJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize(Instrumentation instrumentation) =>
        JsonSerializer.Serialize(instrumentation, Options);

    public static Instrumentation? Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // The literal JSON null also yields null here.
            return JsonSerializer.Deserialize<Instrumentation>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
