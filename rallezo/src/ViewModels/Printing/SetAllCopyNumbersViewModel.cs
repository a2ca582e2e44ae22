/*
 * Edits the copy numbering of several ticked files at once. The editor loads from the first file,
 * or from empty settings when none are ticked. Nothing is written until ApplyCommand runs, and
 * then the same state goes to every ticked file.
 */
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.FileNaming.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Printing;

public sealed class SetAllCopyNumbersViewModel : CopyNumbersEditorViewModel
{
    public SetAllCopyNumbersViewModel(
        IReadOnlyList<FileModel> ticked,
        CopyNumbersTexts? texts = null) : base(texts)
    {
        Ticked = ticked;

        Loading(() =>
        {
            if (ticked.FirstOrDefault() is { } first)
            {
                LoadSettings(first.DeskNumberPrefix, first.CopyNumbering);
                LoadFileFields(first);
            }
            else
            {
                LoadSettings(null, null);
            }
        });

        ApplyCommand = ReactiveCommand.Create(() =>
        {
            // Every file receives the same editor state in list order; an empty list writes
            // nothing.
            foreach (var file in Ticked)
            {
                WriteTo(file);
            }
        });
    }

    public IReadOnlyList<FileModel> Ticked { get; }

    public override bool IsSetAll => true;

    public override bool HasFileFields => true;

    public override bool HasApply => true;
}
