/*
 * Contract for objects drawn on the editor canvas: their position and canvas size, selection,
 * visibility, z-order, the pages and files they apply to when saving, hit testing, and conversion
 * back to a model.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Editor.Models;
using System;
using System.ComponentModel;

namespace rallezo.ViewModels.Editor;

/// <summary>
/// Represents an object that can be added to a canvas.
/// </summary>
public interface ICanvasObject : INotifyPropertyChanged
{
    Guid Id { get; set; }
    double X { get; set; }
    double Y { get; set; }
    double CanvasWidth { get; set; }
    double CanvasHeight { get; set; }

    bool IsSelected { get; set; }
    /// <summary>
    /// Whether the canvas object is selectable. For Format Pages template, this will be
    /// set to false, as the user should not be able to select canvas objects.
    /// </summary>
    bool IsSelectable { get; set; }

    /// <summary>
    /// Whether the canvas object is visible. Set to false for, for example, edit objects
    /// for a future template cover.
    /// </summary>
    bool IsVisible { get; set; }
    
    /// <summary>
    /// The z-index of this object.
    /// </summary>
    int ZIndex { get; set; }
    
    /// <summary>
    /// Which pages this canvas object will be added to when saving the document.
    /// </summary>
    PagesToAddTo PagesToAddTo { get; set; }
    
    /// <summary>
    /// A string indicating the page numbers of pages to add the canvas object to. Applicable only if <see cref="PagesToAddTo"/>
    /// is set to <see cref="PagesToAddTo.PageRange"/>.
    /// </summary>
    string? SpecifiedPageRange { get; set; }
    
    /// <summary>
    /// Together with SpecifiedFullFileName, limits which file the object is saved to. An area
    /// cover, for example, uses CurrentFile with the current file's full name.
    /// </summary>
    FileScope FileScope { get; set; }
    string? SpecifiedFullFileName { get; set; }
    /// <summary>
    /// Set when an image is added with the page-template flag.
    /// </summary>
    bool IsInPageTemplate { get; set; }
    
    /// <summary>
    /// Both hit tests take a point in canvas coordinates and report whether it lies inside the
    /// object or inside its selection handle.
    /// </summary>
    bool IsClickInsideBounds(double x, double y);
    bool IsClickInsideSelectionHandle(double clickX, double clickY);
    /// <summary>
    /// Returns the serialisable model form. This is what a clipboard copy wraps, together with the
    /// canvas size.
    /// </summary>
    CanvasObjectModel ToModel();
}
