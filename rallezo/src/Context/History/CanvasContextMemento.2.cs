/*
 * Snapshot of canvas state for history. When the snapshot is built, each canvas object is
 * converted to a model and the results are collected into an array. Only the selected object's Id
 * is kept, or null when nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
}
