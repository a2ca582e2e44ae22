/*
 * An immutable snapshot of canvas objects, stored as models, together with the id of the selected
 * object. With and Without return new snapshots rather than altering this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using rallezo.Services.Editor.Models;
using rallezo.ViewModels.Editor;

namespace rallezo.Context.History;

public sealed class CanvasContextMemento
{
    public CanvasObjectModel[] CanvasObjectModels { get; }
    public Guid? SelectedCanvasObjectId { get; }

    public CanvasContextMemento(IEnumerable<ICanvasObject> canvasObjects, ICanvasObject? selectedCanvasObject)
    {
        CanvasObjectModels = canvasObjects.Select(co => co.ToModel()).ToArray();
        SelectedCanvasObjectId = selectedCanvasObject?.Id;
    }

    private CanvasContextMemento(CanvasObjectModel[] canvasObjectModels, Guid? selectedCanvasObjectId)
    {
        CanvasObjectModels = canvasObjectModels;
        SelectedCanvasObjectId = selectedCanvasObjectId;
    }

    /// <summary>
    /// Appends only models whose id is not already present, so existing entries win. For example,
    /// existing ids A and B plus incoming B and C gives A, B and C, with the original B kept.
    /// </summary>
    public CanvasContextMemento With(IEnumerable<CanvasObjectModel> models)
    {
        var ids = CanvasObjectModels.Select(m => m.Id).ToHashSet();
        var merged = new List<CanvasObjectModel>(CanvasObjectModels);
        merged.AddRange(models.Where(m => !ids.Contains(m.Id)));
        return new CanvasContextMemento(merged.ToArray(), SelectedCanvasObjectId);
    }

    /// <summary>
    /// The selected id is carried over even if that object is removed.
    /// </summary>
    public CanvasContextMemento Without(IReadOnlyCollection<Guid> ids)
    {
        return new CanvasContextMemento(
            CanvasObjectModels.Where(m => !ids.Contains(m.Id)).ToArray(),
            SelectedCanvasObjectId);
    }

    /// <summary>
    /// Compares the serialized JSON of both model arrays, so object order matters and the selected
    /// id is ignored.
    /// </summary>
    public bool HasSameObjects(CanvasContextMemento other)
    {
        return JsonSerializer.Serialize(CanvasObjectModels) == JsonSerializer.Serialize(other.CanvasObjectModels);
    }
}
