/*
 * Turns requests into JSON and back. The Command string picks the concrete type when reading.
 * Writing by runtime type includes each subclass's own fields. Deserialize reads Command from a
 * parsed document and then deserialises the whole text again as the matching class, so every new
 * request type needs a case here.
 */
using System;
using System.Text.Json;
using rallezo.Shared.Requests;

namespace rallezo.Shared.Serializer;

/// <summary>
/// Serializes and deserializes PDFRequest objects into/from JSON format.
/// </summary>
public static class PDFRequestSerializer
{
    /// <summary>
    /// Serializes a PDFRequest object into a JSON string.
    /// </summary>
    /// <param name="request">The request object to serialize.</param>
    /// <returns>A JSON string representation of the request.</returns>
    public static string Serialize(PDFRequest request)
    {
        // Serialise as the runtime type so the concrete request's own properties are written, not just the base type's.
        return JsonSerializer.Serialize(request, request.GetType());
    }

    /// <summary>
    /// Deserializes a JSON string back into a PDFRequest object.
    /// </summary>
    /// <param name="json">The JSON string to deserialize.</param>
    /// <returns>The deserialized PDFRequest object.</returns>
    /// <exception cref="NotSupportedException">If the Command is unknown.</exception>
    /// <exception cref="InvalidOperationException">If the JSON is missing the Command field or the request object
    /// could not be deserialized.</exception>
    public static PDFRequest Deserialize(string json)
    {
        // Malformed text makes Parse throw a JsonException, which reaches the caller like any
        // other failure.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("Command", out var command))
        {
            throw new InvalidOperationException("Missing 'Command' property in request.");
        }
        // GetString returns null for a JSON null and throws if Command holds a number or another
        // non-string value.
        var commandType = command.GetString() ?? throw new InvalidOperationException("Missing 'Command' property in request.");
        switch (commandType)
        {
            case "RenderPage":
                // Command is get-only, so its JSON value is not written back, and a JSON object
                // without the required FilePath makes this throw.
                var renderRequest = JsonSerializer.Deserialize<RenderPageRequest>(json);
                return renderRequest ?? throw new InvalidOperationException("Could not deserialize the request object");
            case "DeskewPage":
                var deskewPageRequest = JsonSerializer.Deserialize<DeskewPageRequest>(json);
                return deskewPageRequest ?? throw new InvalidOperationException("Could not deserialize the request object");
            default:
                throw new NotSupportedException($"Unknown command: {commandType}");
        }
    }
}
