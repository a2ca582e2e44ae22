/*
 * Undo and redo commands call the editor and are enabled only while the history's CanUndo or
 * CanRedo stream allows. Each tooltip is built from the next history step combined with the
 * current culture, so it updates when either changes.
 */
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using rallezo.Context.History;
using rallezo.Lang;
using rallezo.ViewModels.Editor;

namespace rallezo.ViewModels.Navigation;

public class UndoRedoViewModel : ViewModelBase
{
    private readonly TranslationSource _translationSource;

    private readonly ObservableAsPropertyHelper<string> _undoToolTip;
    private readonly ObservableAsPropertyHelper<string> _redoToolTip;

    public UndoRedoViewModel(
        IHistoryContext history,
        EditorViewModel editor,
        TranslationSource translationSource)
    {
        _translationSource = translationSource;

        // The history's CanUndo stream decides whether the command can run; RedoCommand below uses
        // CanRedo the same way.
        UndoCommand = ReactiveCommand.CreateFromTask(
            editor.UndoAsync,
            history.CanUndo);
        RedoCommand = ReactiveCommand.CreateFromTask(
            editor.RedoAsync,
            history.CanRedo);
        _undoToolTip = StepToolTip(history.WhenAnyValue(h => h.NextUndo), "Undo", "UndoStep", "Ctrl+Z")
            .ToProperty(this, vm => vm.UndoToolTip);
        _redoToolTip = StepToolTip(history.WhenAnyValue(h => h.NextRedo), "Redo", "RedoStep", "Ctrl+Y")
            .ToProperty(this, vm => vm.RedoToolTip);
    }

    public ReactiveCommand<Unit, Unit> UndoCommand { get; }
    public ReactiveCommand<Unit, Unit> RedoCommand { get; }

    // Re-evaluates when the upcoming step or the UI culture changes.
    public string UndoToolTip => _undoToolTip.Value;
    public string RedoToolTip => _redoToolTip.Value;

    /// <summary>
    /// When there is no next step, the example is the "Undo" text plus " (Ctrl+Z)". With a step,
    /// its description is rendered in the current culture and inserted into "UndoStep" as a literal
    /// argument, then the shortcut is appended. The culture value itself is unused; it only
    /// triggers re-evaluation.
    /// </summary>
    private IObservable<string> StepToolTip(
        IObservable<HistoryStep?> steps, string plainKey, string stepKey, string shortcut) =>
        steps.CombineLatest(
            _translationSource.WhenAnyValue(t => t.CurrentCulture),
            (step, _) => (step == null
                    ? _translationSource[plainKey]
                    : _translationSource.GetStringWithLiteralArguments(stepKey, step.Description.Text(_translationSource)))
                + " (" + shortcut + ")");
}
