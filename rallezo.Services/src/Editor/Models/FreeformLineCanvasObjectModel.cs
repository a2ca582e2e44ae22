/*
 * Freeform line shape: a single point path, written by its own JSON converter, plus a line style
 * and an arrow head at each end.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor.Models;

public class FreeformLineCanvasObjectModel : ShapeCanvasObjectModel
{
    public LineStyle LineStyle { get; set; }
    public ArrowHead StartArrowHead { get; set; }
    public ArrowHead EndArrowHead { get; set; }

    [JsonConverter(typeof(FreeformLineGeometry.PathJsonConverter))]
    public IReadOnlyList<LinePoint> Path { get; set; } = [];
}
