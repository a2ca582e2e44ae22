/*
 * Converts requests to and from JSON, using the Command property as the type marker. Serialize
 * writes the runtime type's properties. Deserialize reads Command first to pick the concrete
 * class.
 */
using rallezo.Shared.Requests;
using System.Text.Json;

namespace rallezo.Shared.Serializer;

public static class PDFRequestSerializer
{
	/// <summary>
	/// Serializes a PDFRequest to a JSON string, including the type information for polymorphic deserialization.
	/// </summary>
	public static string Serialize(PDFRequest request)
	{
		// Passing the runtime type instead of PDFRequest makes subclass properties and Command
		// appear in the JSON.
		return JsonSerializer.Serialize(request, request.GetType());
	}

	public static PDFRequest Deserialize(string json)
	{
		using var doc = JsonDocument.Parse(json);

		if (!doc.RootElement.TryGetProperty("Command", out var commandElement))
		{
			throw new InvalidOperationException("Missing 'Command' property in request.");
		}

		string command = commandElement.GetString()
			?? throw new InvalidOperationException("Missing 'Command' property in request.");

		// The cast gives the switch a PDFRequest result type. Command is get-only, so the JSON
		// value is not written back.
		return command switch
		{
			"RenderPage" => (PDFRequest)JsonSerializer.Deserialize<RenderPageRequest>(json)!,
			"DeskewPage" => JsonSerializer.Deserialize<DeskewPageRequest>(json)!,
			_ => throw new NotSupportedException($"Unknown command: {command}")
		} ?? throw new InvalidOperationException("Could not deserialize the request object");
	}
}
