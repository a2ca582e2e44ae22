using rallezo.Services.Editor;

namespace rallezo.ViewModels.Editor.CanvasObjects;

/// <summary>
/// Canvas objects with directly editable point geometry.
/// </summary>
public interface IPointEditingCanvasObject : ICanvasObject
{
    /// <summary>
    /// Whether the object's points are being edited.
    /// </summary>
    bool IsEditingPoints { get; set; }

    /// <summary>
    /// Whether a point is currently selected.
    /// </summary>
    bool HasSelectedPoint { get; }

    /// <summary>
    /// Whether the box handles show instead of the point handles.
    /// </summary>
    bool ShowsBoxHandles { get; }

    /// <summary>
    /// Picks a point at the canvas click, or returns null.
    /// </summary>
    LinePoint? PickPointAt(double clickX, double clickY);

    /// <summary>
    /// Moves the selected point to an absolute position.
    /// </summary>
    void MoveSelectedPoint(double x, double y);

    /// <summary>
    /// Removes the selected point.
    /// </summary>
    bool RemoveSelectedPoint();

    /// <summary>
    /// Nudges the selected point by a delta.
    /// </summary>
    bool NudgeSelectedPoint(double dx, double dy);
}
