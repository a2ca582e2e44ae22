/*
 * Mirrors the request serializer for replies. A response is written as JSON of its runtime type,
 * and reading picks Error, RenderPage or DeskewPage from the ResponseType string. ResponseType and
 * Success are get-only, so they are written out but never read back, and each class supplies its
 * own values.
 */
using System;
using System.Text.Json;
using rallezo.Shared.Responses;

namespace rallezo.Shared.Serializer;

/// <summary>
/// Serializes and deserializes PDFResponse objects into/from JSON format.
/// </summary>
public static class PDFResponseSerializer
{
    /// <summary>
    /// Serializes a PDFResponse object into a JSON string.
    /// </summary>
    /// <param name="response">The response object to serialize.</param>
    /// <returns>A JSON string representation of the response.</returns>
    public static string Serialize(PDFResponse response)
    {
        // Serialise as the runtime type - see PDFRequestSerializer.Serialize.
        return JsonSerializer.Serialize(response, response.GetType());
    }

    /// <summary>
    /// Deserializes a JSON string back into a PDFResponse object.
    /// </summary>
    /// <param name="json">The JSON string to deserialize.</param>
    /// <returns>The deserialized PDFResponse object.</returns>
    /// <exception cref="NotSupportedException">If the ResponseType is unknown.</exception>
    /// <exception cref="InvalidOperationException">If the JSON is missing the ResponseType field or the response
    /// object could not be deserialized.</exception>
    public static PDFResponse Deserialize(string json)
    {
        // The document is parsed only to read the discriminator, and the concrete deserialisation
        // below starts again from the raw string, so the text is read twice.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ResponseType", out var respType))
        {
            throw new InvalidOperationException("Missing 'ResponseType' property in response.");
        }
        var responseType = respType.GetString() ?? throw new InvalidOperationException("Missing 'ResponseType' property in response.");
        switch (responseType)
        {
            case "Error":
                // FilePath and ErrorCode come back null when the JSON omits them, but a missing
                // ErrorMessage is required and makes this throw.
                var errorResponse = JsonSerializer.Deserialize<ErrorResponse>(json);
                return errorResponse ?? throw new InvalidOperationException("Could not deserialize the response object");
            case "RenderPage":
                // Byte arrays such as ImageData travel as base64 strings, which System.Text.Json
                // decodes here.
                var renderResponse = JsonSerializer.Deserialize<RenderPageResponse>(json);
                return renderResponse ?? throw new InvalidOperationException("Could not deserialize the response object");
            case "DeskewPage":
                var deskewPageResponse = JsonSerializer.Deserialize<DeskewPageResponse>(json);
                return deskewPageResponse ?? throw new InvalidOperationException("Could not deserialize the response object");
            default:
                throw new NotSupportedException($"Unknown response type: {responseType}");
        }
    }
}
