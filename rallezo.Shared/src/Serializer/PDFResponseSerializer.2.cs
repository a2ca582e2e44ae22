/*
 * Mirrors the request serializer for responses. Serialize writes the runtime type's properties,
 * including ResponseType and Success. Deserialize reads ResponseType to choose the Error,
 * RenderPage or DeskewPage class, and throws on missing, null or unknown values.
 */
using rallezo.Shared.Responses;
using System.Text.Json;

namespace rallezo.Shared.Serializer;

public static class PDFResponseSerializer
{
	public static string Serialize(PDFResponse response)
	{
		return JsonSerializer.Serialize(response, response.GetType());
	}

	public static PDFResponse Deserialize(string json)
	{
		using var doc = JsonDocument.Parse(json);

		if (!doc.RootElement.TryGetProperty("ResponseType", out var commandElement))
		{
			throw new InvalidOperationException("Missing 'ResponseType' property in response.");
		}

		// A JSON null ResponseType passes TryGetProperty but is rejected here.
		string command = commandElement.GetString()
			?? throw new InvalidOperationException("Missing 'ResponseType' property in response.");

		return command switch
		{
			"Error" => (PDFResponse)JsonSerializer.Deserialize<ErrorResponse>(json)!,
			"RenderPage" => JsonSerializer.Deserialize<RenderPageResponse>(json)!,
			"DeskewPage" => JsonSerializer.Deserialize<DeskewPageResponse>(json)!,
			_ => throw new NotSupportedException($"Unknown response type: {command}")
		} ?? throw new InvalidOperationException("Could not deserialize the response object");
	}
}
