using rallezo.Services.TextAndNumbering.Models;

namespace rallezo.Context.History;

/// <summary>
/// Undo and redo over canvas snapshots; CanUndo and CanRedo drive command availability.
/// </summary>
public interface IHistoryContext
{
    IObservable<bool> CanUndo { get; }
    IObservable<bool> CanRedo { get; }

    void ClearHistory();
    void PushHistory();
    /// <summary>
    /// The callback lets the restore wait until the page has rendered before objects are applied.
    /// </summary>
    Task UndoAsync(double canvasWidth, double canvasHeight, IEnumerable<FontFamilyModel> fonts, Func<Task> waitForPageRenderedAsync);
    Task RedoAsync(double canvasWidth, double canvasHeight, IEnumerable<FontFamilyModel> fonts, Func<Task> waitForPageRenderedAsync);

    /// <summary>
    /// Begin and end should be paired so a drag or resize is recorded as a single history step.
    /// </summary>
    void BeginTransformSession();
    void EndTransformSession();
}
