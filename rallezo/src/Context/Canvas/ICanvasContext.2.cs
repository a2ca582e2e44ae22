/*
 * Defines the canvas object store: an observable collection with one selected object, a
 * delete-permission flag, and operations to add, select and delete objects singly or in bulk.
 * CreateMemento and ApplyMemento snapshot and restore the canvas state. Restoring needs the canvas
 * size, the available fonts, and the current page number and page count.
 */
using System.Collections.ObjectModel;
using rallezo.ViewModels.Editor;
using rallezo.Context.History;
using rallezo.Services.TextAndNumbering.Models;

namespace rallezo.Context.Canvas;

public interface ICanvasContext
{
    ObservableCollection<ICanvasObject> CanvasObjects { get; }
    ICanvasObject? SelectedCanvasObject { get; set; }
    bool CanDeleteCanvasObjects { get; set; }

    void AddCanvasObject(ICanvasObject canvasObject);
    void AddCanvasObjects(IEnumerable<ICanvasObject> canvasObjects);
    void SelectCanvasObjectById(Guid? canvasObjectIdToSelect);
    void SelectCanvasObject(ICanvasObject canvasObjectToSelect);
    void DeleteCanvasObject(ICanvasObject canvasObject);
    void DeleteSelectedCanvasObject();
    void DeleteCanvasObjects(bool deleteWhenNotPermitted = false);
    void DeleteCanvasObjects(List<ICanvasObject> canvasObjectsToDelete);

    CanvasContextMemento CreateMemento();
    void ApplyMemento(
        CanvasContextMemento memento,
        double canvasWidth,
        double canvasHeight,
        IEnumerable<FontFamilyModel> fonts,
        int pageNumber,
        int numPages);
}
