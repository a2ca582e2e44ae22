/*
 * Freeform shape whose outline is a list of point sequences, written to and read from JSON by a
 * dedicated converter.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor.Models;

public class FreeformCanvasObjectModel : ShapeCanvasObjectModel
{
    [JsonConverter(typeof(FreeformGeometry.OutlineJsonConverter))]
    public IReadOnlyList<IReadOnlyList<LinePoint>> Outline { get; set; } = [];
}
