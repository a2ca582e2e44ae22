/*
 * Fills a file model's page list. For a PDF it opens the document, records whether it is
 * protected, and appends one page model per page with that page's size. It then applies fold-out
 * marks stored as JSON in the document metadata. Other files initialise their own pages. Opening
 * first tries the prompt's remembered passwords when the model has no password yet. Otherwise it
 * opens with the model's password and, on each password error, asks the prompt for a new one,
 * writing every answer back into the model so that later opens reuse it.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using rallezo.Services.FileNaming.Models;
using PdfiumLight;

namespace rallezo.Services.Pdf;

public class PdfInitialisationService : IPdfInitialisationService {
    /// <summary>
    /// This counts passwords asked from the prompt, not opens: with the model's own password first,
    /// up to four opens are tried before giving up.
    /// </summary>
    private const int PasswordTries = 3;

    private readonly IPdfPasswordPrompt _passwordPrompt;
    private readonly ILogger<PdfInitialisationService> _logger;

    /// <summary>
    /// Both dependencies are optional; a missing one falls back to a shared instance, so the
    /// service can be built with neither.
    /// </summary>
    public PdfInitialisationService(IPdfPasswordPrompt? passwordPrompt = null, ILogger<PdfInitialisationService>? logger = null) {
        _passwordPrompt = passwordPrompt ?? NoPdfPasswordPrompt.Instance;
        _logger = logger ?? NullLogger<PdfInitialisationService>.Instance;
    }

    public void InitialisePages(IFile fileModel) {
        // The extension is lowered before comparing, so ".PDF" and ".Pdf" take the PDF path too.
        if(fileModel.FileExtension.ToLower().Equals(".pdf")) {
            using(PdfDocument document = Open(fileModel)) {
                fileModel.IsProtected = document.IsProtected;
                int count = document.PageCount();
                // Pages are appended in document order, so page i of the document becomes the i-th
                // page model added here.
                for(int i = 0; i < count; i++) {
                    var pageSize = document.GetPageSize(i);
                    PageModel page = new PageModel { Width = pageSize.Width, Height = pageSize.Height };
                    fileModel.PageModels.Add(page);
                }
                // This runs only after every page has been added, because each fold-out's index is
                // checked against PageModels.Count.
                ReadFoldOuts(document, fileModel);
            }
        } else {
            fileModel.InitialisePages();
        }
    }

    /// <summary>
    /// Reads the fold-outs saved in the metadata of the freshly opened PDF and marks the pages that hold one.
    /// </summary>
    private void ReadFoldOuts(PdfDocument document, IFile fileModel) {
        // A missing key is the ordinary case: a file that wasn't saved with the application has no fold-outs, and reads back as null.
        string? metaText = document.GetMetaText("rallezo:foldouts");
        if(string.IsNullOrEmpty(metaText))
            return;

        FoldOutPageModel?[]? foldOutPages;
        try {
            // The JSON text "null" deserializes to a null array rather than throwing; the loop
            // below treats that as no fold-outs.
            foldOutPages = JsonSerializer.Deserialize<FoldOutPageModel[]>(metaText);
        } catch(JsonException jsonException) {
            // A metadata value written by this application, but the JSON in it isn't readable: the file opens without its fold-outs.
            _logger.LogWarning(jsonException, "The foldouts saved in {FileName} couldn't be read: it's opened without them.", fileModel.FileNameExtension);
            return;
        }

        foreach(FoldOutPageModel? foldOut in foldOutPages ?? []) {
            // A record with a page type the application doesn't know (a file saved by a newer version of it), or without one at all
            // (a null element of an array), just isn't loaded.
            if(foldOut is null || !Enum.IsDefined(foldOut.PageType)) {
                _logger.LogWarning("A foldout saved in {FileName} couldn't be read: it's left out.", fileModel.FileNameExtension);
                continue;
            }

            // A record that points at a page this document doesn't have isn't loaded either.
            if(foldOut.PageIndex < 0 || foldOut.PageIndex >= fileModel.PageModels.Count) {
                // The index is logged one-based: a stored PageIndex of 0 is reported as page 1.
                _logger.LogWarning("A foldout saved in {FileName} is of page {PageNumber}, which it hasn't: it's left out.", fileModel.FileNameExtension, foldOut.PageIndex + 1);
                continue;
            }

            // If two records name the same page, the later one wins, since each simply overwrites
            // the page's type.
            fileModel.PageModels[foldOut.PageIndex].FoldOutPageType = foldOut.PageType;
        }
    }

    private PdfDocument Open(IFile fileModel) {
        PdfDocument? document = null;
        // Remembered passwords are tried only when the model holds no password yet. The pattern
        // assigns document as a side effect and is true only when a document came back. For
        // example, with Password null and a remembered password that fits, opened is true and the
        // prompt loop is skipped.
        bool opened = fileModel.Password is null && OpenWithRememberedPassword(fileModel) is { } rememberedDocument && (document = rememberedDocument) is not null;

        if(!opened)
            for(int attempts = 0; ;) {
                try {
                    document = new PdfDocument(fileModel.FullFileName, fileModel.Password);
                    break;
                } catch(PdfException pdfException) when (pdfException.Error == PdfError.PasswordProtected) {
                    // attempts reaches 3 only after three prompted passwords have failed, so the
                    // fourth password error ends the loop with the warning.
                    if(attempts == PasswordTries)
                        throw new ServiceException(pdfException, "PdfNeedsPassword", fileModel.FileNameExtension) { Level = ErrorLevel.Warning };

                    // The second argument tells the prompt whether the failure just seen came with
                    // a password, meaning the last one given was wrong.
                    string? password = _passwordPrompt.AskForPassword(fileModel.FileNameExtension, fileModel.Password is not null);
                    // A null or empty answer counts as giving up, and ends with the same warning
                    // as running out of tries.
                    if(string.IsNullOrEmpty(password))
                        throw new ServiceException(pdfException, "PdfNeedsPassword", fileModel.FileNameExtension) { Level = ErrorLevel.Warning };

                    fileModel.Password = password;
                    attempts++;
                }
            }

        // document is non-null here: the loop is left only by the break after a successful open,
        // or by a throw.
        return document!;
    }

    /// <summary>
    /// Opens an encrypted PDF with the password the host remembered for it this session, when one of them fits.
    /// </summary>
    /// <returns>The document, or <see langword="null"/> when no remembered password fits - or when there are none to try.</returns>
    private PdfDocument? OpenWithRememberedPassword(IFile fileModel) {
        IReadOnlyList<string> rememberedPasswords = _passwordPrompt.RememberedPasswords;

        // No remembered passwords: nothing to try.
        if(rememberedPasswords.Count == 0)
            return null;

        try {
            // An unencrypted PDF opens without a password at all.
            return new PdfDocument(fileModel.FullFileName, null);
        } catch(PdfException exceptionEmpty) when (exceptionEmpty.Error == PdfError.PasswordProtected) {
            // An encrypted PDF: try each remembered password in turn, until one opens it.
            foreach(string rememberedPassword in rememberedPasswords) {
                try {
                    PdfDocument document = new PdfDocument(fileModel.FullFileName, rememberedPassword);
                    // The fitting password is written to the model, so rendering, which reopens
                    // the file by path, can use it.
                    fileModel.Password = rememberedPassword;
                    return document;
                } catch(PdfException exception) when (exception.Error == PdfError.PasswordProtected) {}
            }
        }

        // This is also reached when no remembered password fits. The caller then runs its prompt
        // loop, whose first open with the still-null password fails and leads to a prompt.
        return null;
    }
}
