/*
 * Answers password requests for protected PDFs from a worker thread. The dialog is run on the UI
 * thread while the calling thread blocks for the answer. A password marked for use with other
 * files is added to a locked list, and RememberedPasswords returns a copy of that list. Calls made
 * on the UI thread are refused and return null.
 */
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Pdf;
using rallezo.ViewModels.Dialogs;

namespace rallezo.Utilities;

/// <summary>
/// Asks for the password of a password protected PDF file, on the UI thread.
/// </summary>
/// <remarks>
/// The passwords the user gives to use for all the other password protected files are remembered.
/// </remarks>
public class PdfPasswordPrompt : IPdfPasswordPrompt
{
    private readonly TranslationSource _translationSource;
    private readonly ILogger<PdfPasswordPrompt> _logger;
    /// <summary>
    /// Shared between the UI thread, which adds to it, and the threads that read
    /// RememberedPasswords, so every access holds its lock.
    /// </summary>
    private readonly List<string> _remembered = [];

    public PdfPasswordPrompt(TranslationSource translationSource, ILogger<PdfPasswordPrompt> logger)
    {
        _translationSource = translationSource;
        _logger = logger;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> RememberedPasswords
    {
        get
        {
            lock (_remembered)
            {
                // Returns a copy taken under the lock, so callers can iterate it while new
                // passwords are added.
                return [.. _remembered];
            }
        }
    }

    /// <inheritdoc />
    public string? AskForPassword(string fileName, bool afterWrongPassword)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            // the asking has to be done on the UI thread while this thread waits for the answer, which can't
            // be done when this already is the UI thread.
            _logger.LogWarning("The password for {FileName} was asked for on the UI thread; not asked.", fileName);
            return null;
        }

        // Blocks the calling thread until the dialog closes and AskAsync returns.
        return Dispatcher.UIThread.InvokeAsync(() => AskAsync(fileName, afterWrongPassword)).GetAwaiter().GetResult();
    }

    private async Task<string?> AskAsync(string fileName, bool afterWrongPassword)
    {
        var model = new PdfPasswordDialogViewModel(
            _translationSource.GetStringWithLiteralArguments("PdfPasswordMessage", fileName), afterWrongPassword);
        var content = new ContentDialogParamsModel<PdfPasswordDialogViewModel>(_translationSource,
            _translationSource["PdfPasswordTitle"], model, true, false,
            FluentAvalonia.UI.Controls.FAContentDialogButton.Primary, _translationSource["Open"], null,
            _translationSource["Cancel"], false, DialogType.None);
        try
        {
            string? password = await Interactions.Interactions.ShowPdfPasswordDialog.Handle(content);
            // A cancelled or empty answer is never remembered.
            if (!string.IsNullOrEmpty(password) && model.UseForOtherFiles)
            {
                lock (_remembered)
                {
                    // Duplicates are skipped, so each password appears once, in the order it was
                    // first given.
                    if (!_remembered.Contains(password))
                    {
                        _remembered.Add(password);
                    }
                }
            }

            return password;
        }
        catch (Exception e)
        {
            // Any failure to show the dialog yields null, the same result as a cancel.
            _logger.LogWarning(e, "Could not ask for the password for {FileName}.", fileName);
            return null;
        }
    }
}
