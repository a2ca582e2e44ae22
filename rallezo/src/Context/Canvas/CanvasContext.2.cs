/*
 * Keeps the editor's list of canvas objects and the single selected object, and lets the history
 * code snapshot and rebuild them. Every add, select-by-id and delete path ends in
 * SelectCanvasObject, which resets the IsSelected and ZIndex flags on all objects before marking
 * one. Deletes are gated by CanDeleteCanvasObjects, except for the internal clear that
 * ApplyMemento uses. ApplyMemento rebuilds view models from the memento's models, replaces the
 * whole collection, and then restores selection by id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.Editor.Models;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.ViewModels.Editor;
using rallezo.Context.History;
using rallezo.Domain.Entities;
using ReactiveUI;
using DynamicData;

namespace rallezo.Context.Canvas
{
    public class CanvasContext : ReactiveObject, ICanvasContext
    {
        private readonly IServiceProvider _serviceProvider;

        private ICanvasObject? _selectedCanvasObject;
        private ObservableCollection<ICanvasObject> _canvasObjects = new();
        /// <summary>
        /// When false, every delete method returns without changing anything, except
        /// DeleteCanvasObjects called with deleteWhenNotPermitted set to true.
        /// </summary>
        public bool CanDeleteCanvasObjects { get; set; } = true;

        public CanvasContext(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public ObservableCollection<ICanvasObject> CanvasObjects
        {
            get => _canvasObjects;
        }

        public ICanvasObject? SelectedCanvasObject
        {
            get => _selectedCanvasObject;
            set => this.RaiseAndSetIfChanged(ref _selectedCanvasObject, value);
        }

        public void AddCanvasObject(ICanvasObject canvasObject)
        {
            this.CanvasObjects.Add(canvasObject);
            // A newly added object becomes the selection, so it is raised to ZIndex 1 and any
            // earlier selection is cleared.
            SelectCanvasObject(canvasObject);
        }

        public void AddCanvasObjects(IEnumerable<ICanvasObject> canvasObjects)
        {
            // The input is enumerated once into an array, so the instances added are the same ones
            // the selection is taken from, even for a lazy query.
            var canvasObjectsArr = canvasObjects.ToArray();

            this.CanvasObjects.AddRange(canvasObjectsArr);
            // Only the first added object is selected; an empty input yields null, which clears
            // the selection.
            SelectCanvasObject(canvasObjectsArr.FirstOrDefault());
        }

        public void SelectCanvasObjectById(Guid? canvasObjectIdToSelect)
        {
            // A null id or an id with no match gives null, which clears the selection.
            var canvasObjectToSelect = CanvasObjects.FirstOrDefault(co =>
                co.Id == canvasObjectIdToSelect);
            SelectCanvasObject(canvasObjectToSelect);
        }

        /// <summary>
        /// Every object is first reset to unselected and ZIndex 0; a non-selectable target clears
        /// SelectedCanvasObject, since nothing is marked selected.
        /// </summary>
        public void SelectCanvasObject(ICanvasObject? canvasObjectToSelect)
        {
            foreach (var co in CanvasObjects)
            {
                co.IsSelected = false;
                co.ZIndex = 0;
            }

            if (canvasObjectToSelect != null)
            {
                if (!canvasObjectToSelect.IsSelectable)
                {
                    SelectedCanvasObject = null;
                    return;
                }

                canvasObjectToSelect.IsSelected = true;
                canvasObjectToSelect.ZIndex = 1;
            }

            // With a null argument this clears the selection after every object has been reset.
            SelectedCanvasObject = canvasObjectToSelect;
        }

        public void DeleteCanvasObject(ICanvasObject canvasObject)
        {
            if (!CanDeleteCanvasObjects)
                return;
            
            this.CanvasObjects.Remove(canvasObject);

            // Selection is reset only when the removed object was the selected one; other
            // deletions leave it alone.
            if (canvasObject == SelectedCanvasObject)
            {
                SelectCanvasObject(null);
            }
        }

        public void DeleteSelectedCanvasObject()
        {
            if (SelectedCanvasObject != null)
            {
                this.DeleteCanvasObject(SelectedCanvasObject);
            }
        }

        public void DeleteCanvasObjects(bool deleteWhenNotPermitted = false)
        {
            if (!deleteWhenNotPermitted && !CanDeleteCanvasObjects)
                return;

            // Selection is cleared first so SelectedCanvasObject never points at an object that
            // has already been removed.
            SelectCanvasObject(null);
            this.CanvasObjects.RemoveAll(co => true);
        }

        public void DeleteCanvasObjects(List<ICanvasObject> canvasObjectsToDelete)
        {
            if (!CanDeleteCanvasObjects)
                return;
            
            // Selection is cleared only when the selected object is among those being removed; the
            // rest of the selection state is left as it is.
            if (this.SelectedCanvasObject != null && canvasObjectsToDelete.Contains(this.SelectedCanvasObject))
            {
                SelectCanvasObject(null);
            }
            
            this.CanvasObjects.RemoveMany(canvasObjectsToDelete);
        }

        public CanvasContextMemento CreateMemento()
        {
            return new CanvasContextMemento(this.CanvasObjects, this.SelectedCanvasObject);
        }

        public void ApplyMemento(
            CanvasContextMemento memento,
            double canvasWidth,
            double canvasHeight,
            IEnumerable<FontFamilyModel> fonts,
            int pageNumber,
            int numPages)
        {
            // The Select is lazy, so FromModel runs only when AddCanvasObjects enumerates it,
            // which is after the old objects are gone. The fonts argument is not passed on.
            var canvasObjects = memento.CanvasObjectModels.Select(com =>
                ViewModels.Editor.CanvasObject.FromModel(
                    com,
                    _serviceProvider,
                    canvasWidth,
                    canvasHeight,
                    pageNumber: pageNumber,
                    numPages: numPages,
                    isInPageTemplate: false));

            // Restoring history must replace the canvas even when deletion is locked, so the
            // permission check is bypassed here.
            this.DeleteCanvasObjects(deleteWhenNotPermitted: true);
            this.AddCanvasObjects(canvasObjects);
            // AddCanvasObjects has already selected the first object; this replaces that choice
            // with the saved one, or with none if the id is null or absent.
            this.SelectCanvasObjectById(memento.SelectedCanvasObjectId);
        }
    }
}
