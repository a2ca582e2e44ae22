/*
 * Holds the question and the optional apply-to-others choice for a dialog asking whether to trust
 * a protected file. Whether that choice is offered depends only on the caller passing a label.
 */
namespace rallezo.ViewModels.Dialogs;

public class ProtectedFileDialogViewModel : ViewModelBase
{
    public ProtectedFileDialogViewModel(string message, string? applyToOthers)
    {
        Message = message;
        // A null label leaves the checkbox text empty so bindings never see null.
        ApplyToOthersText = applyToOthers ?? string.Empty;
        // Only null hides the checkbox: an empty string still makes it visible, just with an empty
        // label.
        CanApplyToOthers = applyToOthers != null;
    }

    /// <summary>
    /// The localised question: what is being trusted, and how much that reaches beyond it.
    /// A full sentence — nothing is stitched together downstream, so word order is each translation's own.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// The localised label for the apply-to-others checkbox.
    /// </summary>
    public string ApplyToOthersText { get; }

    /// <summary>
    /// False when the caller has no basis for extending the answer to other files — the checkbox is
    /// then hidden, and <see cref="ApplyToOthers"/> keeps its default (which is then never used).
    /// </summary>
    public bool CanApplyToOthers { get; }

    /// <summary>
    /// Whether the decision should extend to the other protected files being handled — a whole batch,
    /// or several files dropped together. Pre-checked, since having to decide once is the whole point.
    /// </summary>
    public bool ApplyToOthers { get; set; } = true;
}
