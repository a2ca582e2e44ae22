/*
 * Holds the editable list of canvas objects for the page being edited and tracks the single
 * selected object. It also stores per-file hidden object ids in an immutable, reference-keyed
 * dictionary, and replacing that dictionary raises change notifications. Adding objects selects
 * them. Selecting one clears IsSelected and resets ZIndex on every other object and raises the
 * selected one to ZIndex 1. Deletion obeys CanDeleteCanvasObjects, except for the clear-all call
 * used when a memento is applied. CreateMemento snapshots objects and selection, and ApplyMemento
 * rebuilds objects from the stored models, replaces the list and restores the selection by id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using rallezo.Context.History;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;

namespace rallezo.Context.Canvas;

public class CanvasContext : ReactiveObject, ICanvasContext
{
    private readonly IServiceProvider _serviceProvider;

    ///<summary> Tells whether the canvas can currently remove canvas objects. </summary>
    public bool CanDeleteCanvasObjects { get; set; } = true;

    private ObservableCollection<ICanvasObject> _canvasObjects = new();

    private ICanvasObject? _selectedCanvasObject;

    /// <summary>
    /// Keyed by reference, so two value-equal file instances keep separate entries. The dictionary
    /// is replaced as a whole, never mutated, so older snapshots held elsewhere keep their
    /// contents.
    /// </summary>
    private ImmutableDictionary<IFile, IReadOnlySet<Guid>> _recoveredObjectIds
        = ImmutableDictionary.Create<IFile, IReadOnlySet<Guid>>(ReferenceEqualityComparer.Instance);

    public CanvasContext(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public ObservableCollection<ICanvasObject> CanvasObjects => _canvasObjects;

    public ICanvasObject? SelectedCanvasObject
    {
        get => _selectedCanvasObject;
        set => this.RaiseAndSetIfChanged(ref _selectedCanvasObject, value);
    }

    /// <inheritdoc cref="ICanvasContext.RecoveredObjectIds"/>
    public ImmutableDictionary<IFile, IReadOnlySet<Guid>> RecoveredObjectIds
    {
        get => _recoveredObjectIds;
        set => this.RaiseAndSetIfChanged(ref _recoveredObjectIds, value);
    }

    /// <inheritdoc cref="ICanvasContext.HiddenObjectIdsFor"/>
    public IReadOnlyCollection<Guid>? HiddenObjectIdsFor(IFile? file)
        => file?.IsSelected == true
        && RecoveredObjectIds.TryGetValue(file, out IReadOnlySet<Guid>? ids)
        && ids.Count > 0
            ? ids
            : null;

    public void AddCanvasObject(ICanvasObject canvasObject)
    {
        CanvasObjects.Add(canvasObject);
        SelectCanvasObject(canvasObject);
    }

    public void AddCanvasObjects(IEnumerable<ICanvasObject> canvasObjects)
    {
        // Materialised once, because ApplyMemento passes a lazy Select that would build new
        // objects on every pass. The objects added must be the same instances as the one selected.
        var all = canvasObjects.ToArray();

        CanvasObjects.AddRange(all);
        // Empty input selects null, which clears any existing selection.
        SelectCanvasObject(all.FirstOrDefault());
    }

    public void SelectCanvasObjectById(Guid? canvasObjectIdToSelect)
    {
        // A null id, or an id not in the list, finds nothing and clears the selection.
        ICanvasObject? canvasObject = CanvasObjects.FirstOrDefault(co => co.Id == canvasObjectIdToSelect);

        SelectCanvasObject(canvasObject);
    }

    public void SelectCanvasObject(ICanvasObject? canvasObjectToSelect)
    {
        // Null or non-selectable targets count as not selectable, so the loop below deselects
        // every object.
        bool selectable = canvasObjectToSelect?.IsSelectable == true;

        foreach (ICanvasObject canvasObject in CanvasObjects)
        {
            if (selectable && canvasObject == canvasObjectToSelect)
            {
                continue;
            }

            canvasObject.IsSelected = false;
            canvasObject.ZIndex = 0;
        }
        if (canvasObjectToSelect is not null && !selectable)
        {
            // Non-selectable objects (overlay elements, e.g. sample previews): keep accessible,
            // but never selected or on top
            canvasObjectToSelect.IsSelected = false;
            canvasObjectToSelect.ZIndex = 0;
            SelectedCanvasObject = null;
            return;
        }
        if (canvasObjectToSelect is not null)
        {
            canvasObjectToSelect.IsSelected = true;
            canvasObjectToSelect.ZIndex = 1;
        }

        // Only reached for null or selectable targets.
        SelectedCanvasObject = canvasObjectToSelect;
    }

    public void DeleteCanvasObject(ICanvasObject canvasObject)
    {
        if (!CanDeleteCanvasObjects)
        {
            return;
        }
        CanvasObjects.Remove(canvasObject);
        // Clearing the selection after removal keeps SelectedCanvasObject from pointing at an
        // object no longer in the list.
        if (canvasObject == SelectedCanvasObject)
        {
            SelectCanvasObject(null);
        }
    }

    public void DeleteSelectedCanvasObject()
    {
        if (SelectedCanvasObject is not null)
        {
            DeleteCanvasObject(SelectedCanvasObject);
        }
    }

    public void DeleteCanvasObjects(bool deleteWhenNotPermitted = false)
    {
        // deleteWhenNotPermitted lets ApplyMemento clear the list even while deletion is turned
        // off.
        if (!deleteWhenNotPermitted && !CanDeleteCanvasObjects)
        {
            return;
        }

        // Selection is cleared first, so every object is reset and SelectedCanvasObject is null
        // before the list empties.
        SelectCanvasObject(null);

        CanvasObjects.RemoveAll(_ => true); //Removes all elements
    }

    public void DeleteCanvasObjects(List<ICanvasObject> canvasObjectsToDelete)
    {
        if (!CanDeleteCanvasObjects)
        {
            return;
        }
        // The selection is cleared only when the selected object is among those removed; the
        // remaining objects keep their state.
        if (SelectedCanvasObject != null && canvasObjectsToDelete.Contains(SelectedCanvasObject))
        {
            SelectCanvasObject(null);
        }

        CanvasObjects.RemoveMany(canvasObjectsToDelete);
    }

    public CanvasContextMemento CreateMemento()
    {
        return new CanvasContextMemento(CanvasObjects, SelectedCanvasObject);
    }

    public void ApplyMemento(CanvasContextMemento memento, double canvasWidth, double canvasHeight,
        IEnumerable<FontFamilyModel> fonts, int pageNumber, int numPages)
    {
        // Lazy: these objects are built only when AddCanvasObjects enumerates them, after the old
        // list is cleared. No template flag, file name or page range is passed on.
        var canvasObjects = memento.CanvasObjectModels.Select(com =>
            CanvasObject.FromModel(com, _serviceProvider, canvasWidth, canvasHeight,
                pageNumber, numPages, false, null, null));

        // The order matters: clear the old objects, add the new ones (selecting the first), then
        // restore the saved selection by id. If that id is not found, the selection is cleared.
        DeleteCanvasObjects(true);
        AddCanvasObjects(canvasObjects);
        SelectCanvasObjectById(memento.SelectedCanvasObjectId);
    }
}
