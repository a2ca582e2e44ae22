/*
 * Shared contract for editor canvas objects. It covers screen position, canvas size, selection and
 * visibility flags, stacking order, and which pages and files the object targets. It also requires
 * hit tests for clicks and conversion to a CanvasObjectModel.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Editor.Models;

namespace rallezo.ViewModels.Editor;

public interface ICanvasObject
{
    Guid Id { get; set; }
    double X { get; set; }
    double Y { get; set; }
    double CanvasWidth { get; set; }
    double CanvasHeight { get; set; }
    bool IsSelected { get; set; }
    bool IsSelectable { get; set; }
    bool IsVisible { get; set; }
    int ZIndex { get; set; }
    PagesToAddTo PagesToAddTo { get; set; }
    string SpecifiedPageRange { get; set; }
    FileScope FileScope { get; set; }
    string SpecifiedFullFileName { get; set; }
    bool IsInPageTemplate { get; set; }
    bool IsClickInsideBounds(double x, double y);
    bool IsClickInsideSelectionHandle(double clickX, double clickY);
    CanvasObjectModel ToModel();
}
