/*
 * Declares the contracts of the canvas layer. These are the editing context that owns canvas
 * objects, the selection and hidden-object ids; the applier that writes file and page content into
 * objects; and the service that builds page previews from global objects. Callers depend on these
 * interfaces rather than on the concrete classes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using rallezo.Context.History;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Context.Canvas;

public interface ICanvasContext : INotifyPropertyChanged
{
    /// <summary>
    /// Getter only: in CanvasContext the collection instance is never replaced, so callers change
    /// its contents in place.
    /// </summary>
    ObservableCollection<ICanvasObject> CanvasObjects { get; }
    ICanvasObject? SelectedCanvasObject { get; set; }
    bool CanDeleteCanvasObjects { get; set; }

    /// <summary>
    /// Ids of non deletable objects that were hidden by the user on particular files and
    /// pages. Deliberately outside <see cref="rallezo.Services.Project.Models.ProjectModel"/>:
    /// hiding is a temporary editor concern; the user must not be able to delete them and
    /// permanently lose the object.
    /// </summary>
    /// <remarks> Keyed by the file so that the hide state always applies to the right page,
    /// regardless of which file the user is currently looking at. <b>Reference</b> keyed: two
    /// <see cref="NumberedFileModel"/> can be value equal (same path, same entry), but only the
    /// file instance shown right now (<see cref="IFile.IsSelected"/>) has its ids applied, see
    /// <see cref="HiddenObjectIdsFor"/>.</remarks>
    ImmutableDictionary<IFile, IReadOnlySet<Guid>> RecoveredObjectIds { get; set; }

    /// <summary>
    /// Ids of the non deletable objects hidden on a particular file and page, or <c>null</c>
    /// if there are none hidden for this file. Only the ids recorded for the file instance
    /// that is currently shown (<see cref="IFile.IsSelected"/>) are ever applied - a
    /// value-equal second instance of the same file (appending it once or more) never inherits
    /// them, see <see cref="RecoveredObjectIds"/>.
    /// </summary>
    IReadOnlyCollection<Guid>? HiddenObjectIdsFor(IFile? file);

    /// <summary>
    /// In CanvasContext, adding also selects the added object, or the first of several.
    /// </summary>
    void AddCanvasObject(ICanvasObject canvasObject);
    void AddCanvasObjects(IEnumerable<ICanvasObject> canvasObject);
    /// <summary>
    /// Passing null clears the selection.
    /// </summary>
    void SelectCanvasObject(ICanvasObject? canvasObjectToSelect);
    void SelectCanvasObjectById(Guid? guid);
    /// <summary>
    /// Does nothing while deletion is turned off; removing the selected object also clears the
    /// selection.
    /// </summary>
    void DeleteCanvasObject(ICanvasObject canvasObject);
    void DeleteSelectedCanvasObject();
    /// <summary>
    /// Passing true clears all objects even while deletion is turned off.
    /// </summary>
    void DeleteCanvasObjects(bool deleteWhenNotPermitted = false);
    void DeleteCanvasObjects(List<ICanvasObject> canvasObjectsToDelete);

    CanvasContextMemento CreateMemento();
    /// <summary>
    /// Restoring needs the canvas size, fonts, page number and page count, because objects are
    /// rebuilt against them.
    /// </summary>
    void ApplyMemento(
        CanvasContextMemento memento,
        double canvasWidth,
        double canvasHeight,
        IEnumerable<FontFamilyModel> fonts,
        int pageNumber,
        int numPages);
}

public interface ICanvasContextApplier
{
    /// <summary>
    /// Applies file, page and foldout dependent content (page / sheet / part numbers and instruments,
    /// foldout work details, per page visibility limits) to the given canvas objects.
    /// </summary>
    Task ApplyAsync(IEnumerable<ICanvasObject> canvasObjects, CanvasRenderContext ctx);
}

public interface ICanvasThumbnailService
{
    /// <summary>
    /// Creates copies of the given global canvas objects, filtered & resolved for the given file and page.
    /// </summary>
    Task<IReadOnlyList<ICanvasObject>> GetPageCanvasObjectsAsync(
        IEnumerable<ICanvasObject> globalCanvasObjects, CanvasRenderContext ctx);
}
