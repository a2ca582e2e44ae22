using rallezo.Services.Editor.Models;
using rallezo.Services.TextAndNumbering.Models;

namespace rallezo.Context.History;

/// <summary>
/// Undo and redo over canvas snapshots; CanUndo and CanRedo drive command availability.
/// </summary>
public interface IHistoryContext : System.ComponentModel.INotifyPropertyChanged
{
    IObservable<bool> CanUndo { get; }
    IObservable<bool> CanRedo { get; }

    /// <summary>Named object properties changed: the canvas memento must be re-taken.</summary>
    IObservable<Unit> Edited { get; }
    /// <summary>An undo or redo swapped the canvas objects: everything showing them must redraw.</summary>
    IObservable<Unit> CanvasRestored { get; }
    /// <summary>A step moved files on disk: someone holding one under the old name must follow.</summary>
    IObservable<(string From, string To)> FilesMoved { get; }
    IObservable<bool> Restoring { get; }
    HistoryStep? NextUndo { get; }
    HistoryStep? NextRedo { get; }
    bool IsRestoring { get; }
    /// <summary>True while restoring or while a step is open.</summary>
    bool IsBusy { get; }
    Type? CurrentView { get; set; }
    Func<Type, Task>? ShowViewAsync { get; set; }

    void ClearHistory();
    void PushHistory();
    void PushHistory(HistoryDescription description);
    void AddToEveryStep(IReadOnlyCollection<CanvasObjectModel> models);
    void RemoveFromEveryStep(IReadOnlyCollection<Guid> ids);

    /// <summary>
    /// Opens a step that records every change until the scope is disposed; a nested call joins the
    /// open step.
    /// </summary>
    HistoryStepScope BeginStep(HistoryDescription description);
    Task WaitTillIdleAsync();
    /// <summary>Keeps the open step open until the returned handle is disposed.</summary>
    IDisposable HoldStep();
    /// <summary>Takes the state into every step until the returned handle is disposed.</summary>
    IDisposable Track(IHistoryState state);
    void StateChanging(IHistoryState state, string key, HistoryDescription description);
    Task TakeBackAsync(HistoryStepScope scope);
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
