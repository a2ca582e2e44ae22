/*
 * Stands in front of writes to protected PDFs. It reads the saved default for protected files and,
 * unless that default is to remove protection, shows one dialog per protected file telling how
 * many others remain. Afterwards it removes the protection from every protected file on worker
 * threads. A cancel in any dialog ends the run before any file is changed. The settings-and-dialog
 * constructor binds the real read and dialog to the delegates that the second constructor takes
 * directly, so the counting and stopping logic can run without UI.
 */
using System.Reactive.Linq;

using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Settings;
using rallezo.ViewModels.Dialogs;

namespace rallezo.Utilities;

/// <summary>
/// Gives the user a chance to keep a protected file's protection before a change is made to it - or removes it without asking when
/// the user has already made that choice.
/// </summary>
/// <remarks>
/// Injectable so the part that has to be careful not to drift - how many remain and what the choice is written as - can be
/// tested without opening a dialog.
/// </remarks>
public class ProtectedFileGate
{
    public ProtectedFileGate(IPdfDocumentService documents, ISettingsService settings, TranslationSource translationSource)
        : this(documents, () => ReadDefaultAsync(settings), (file, others) => AskAsync(translationSource, file, others))
    {
    }

    public ProtectedFileGate(IPdfDocumentService documents, Func<Task<ProtectedPdfDefault>> readDefault, Func<IFile, int, Task<(bool, bool)>> ask)
    {
        _documents = documents;
        _readDefault = readDefault;
        _ask = ask;
    }

    private readonly IPdfDocumentService _documents;

    private readonly Func<Task<ProtectedPdfDefault>> _readDefault;
    /// <summary>
    /// The tuple is (removeProtection, stopAsking). The int passed in is how many protected files
    /// come after the one being asked about.
    /// </summary>
    private readonly Func<IFile, int, Task<(bool, bool)>> _ask;

    /// <summary>
    /// Goes through <paramref name="files"/> (each one once, protected ones only) and asks for each - or not, when that
    /// choice has been made for the rest - and then removes the protection of all of them. True when the writing may
    /// go on, False when the user cancelled it.
    /// </summary>
    public async Task<bool> PrepareToChangeAsync(IEnumerable<IFile> files)
    {
        // Distinct, which relies on IFile's equality, means a file passed twice is asked about and
        // unprotected only once.
        List<IFile> protectedFiles = [.. files.Where(f => f.IsProtected).Distinct()];

        // With nothing protected, neither the setting is read nor a dialog is shown.
        if (protectedFiles.Count == 0)
            return true;

        // When the user has chosen to always remove the protection, nobody is asked.
        if (await _readDefault() != ProtectedPdfDefault.RemoveProtection)
        {
            for (var index = 0; index < protectedFiles.Count; index++)
            {
                // With three protected files the first dialog is told 2 and the last is told 0,
                // which hides its checkbox.
                var (removeProtection, stopAsking) = await _ask(protectedFiles[index], protectedFiles.Count - index - 1);

                // A cancel returns before the removal loop, so even files already confirmed keep
                // their protection.
                if (!removeProtection)
                    return false;

                // Ticking the box ends the asking only. The loop below still removes protection
                // from every file in the list, including the ones never asked about.
                if (stopAsking)
                    break;
            }
        }

        // Each removal is awaited before the next starts, so files are unprotected one at a time,
        // in list order.
        foreach (var file in protectedFiles)
            // Off the UI thread: removing the protection writes the file.
            await Task.Run(() => _documents.RemoveProtection(file));

        return true;
    }

    private static async Task<ProtectedPdfDefault> ReadDefaultAsync(ISettingsService settings)
    {
        // A missing setting counts as Ask.
        if (!await settings.HasSettingAsync("GeneralSettings.ProtectedPdfs"))
            return ProtectedPdfDefault.Ask;

        var value = await settings.ReadSettingAsync<ProtectedPdfDefault>("GeneralSettings.ProtectedPdfs");

        // A stored value that is not a defined member of the enum also falls back to Ask.
        return Enum.IsDefined(value) ? value : ProtectedPdfDefault.Ask;
    }

    private static async Task<(bool removeProtection, bool stopAsking)> AskAsync(TranslationSource translationSource, IFile file, int others)
    {
        var message = translationSource.GetStringWithLiteralArguments("ProtectedFileReadOnly", file.FileNameExtension);

        // Without a following file there is no checkbox. Exactly one remaining file gets the
        // singular text, and more get the plural text.
        var checkBoxText = others == 0
            ? null
            : translationSource.GetStringWithLiteralArguments(others == 1 ? "DoSameForOtherProtectedFile" : "DoSameForOtherProtectedFiles", others.ToString());

        var dialogViewModel = new ProtectedFileDialogViewModel(message, checkBoxText);

        var parameters = new ContentDialogParamsModel<ProtectedFileDialogViewModel>(
            translationSource,
            translationSource["ProtectedFileTitle"],
            dialogViewModel,
            true,
            false,
            FluentAvalonia.UI.Controls.FAContentDialogButton.Close,
            translationSource["RemoveProtection"],
            null,
            translationSource["Cancel"],
            false,
            DialogType.Warning);

        var result = await Interactions.Interactions.ShowProtectedFileDialog.Handle(parameters);

        // Only the primary button, labelled RemoveProtection, counts as consent. Cancel, or any
        // other way of closing the dialog, yields false.
        var removeProtection = result == FluentAvalonia.UI.Controls.FAContentDialogResult.Primary;

        // stopAsking is true only together with consent, so a ticked box on a cancelled dialog has
        // no effect.
        return (removeProtection, removeProtection && dialogViewModel.ApplyToOthers);
    }
}
