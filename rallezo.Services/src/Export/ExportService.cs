/*
 * Exports the selected files, one at a time, to a folder and returns lists of the files exported,
 * skipped and failed. ExportAsync checks the folder first, then for each file uses ReplacesAsync
 * to decide whether an existing target is written over, and runs Export on the thread pool. Export
 * copies files that are not PDFs; for PDFs it opens them through Open, which removes any password
 * protection, applies Protect when asked, and saves through a temporary path. A failure in one
 * file is logged and recorded without stopping the rest, and progress is reported once at the
 * start and once after each file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Progress.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace rallezo.Services.Export;

/// <summary>
///     Writes the ticked files out to a folder - copying files that are not PDFs as they are and
///     saving PDFs after opening them, optionally protected with passwords and permissions.
///     Each file is written on a thread from the pool.
/// </summary>
public class ExportService : IExportService
{
    /// <summary>
    ///     Every permission granted - used when the export does not restrict permissions.
    /// </summary>
    private static readonly ExportPermissions AllPermitted = new(true, true, true, true, true, true, true);

    private readonly ILogger<ExportService> _logger;

    /// <summary>
    ///     Constructor with injections of each service.
    /// </summary>
    /// <param name="logger">The logging service.</param>
    public ExportService(ILogger<ExportService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    ///     Exports the ticked files, reporting once for each file dealt with.
    /// </summary>
    public async Task<ExportResult> ExportAsync(
        IReadOnlyList<IFile> files,
        ExportOptions options,
        Func<string, Task<bool>> replace,
        IProgress<ProgressReportModel> progress)
    {
        // The selection is taken once with ToList, so the report's total and the loop see the same
        // files; with nothing selected, one initial report is sent and three empty lists come
        // back.
        var ticked = files.Where(f => f.IsSelected).ToList();
        // This runs before any progress is reported, so a blank folder, or a folder equal to a
        // file's FilePath, reaches the caller as a ServiceException rather than as a failure
        // entry.
        CheckFolder(options.Folder, ticked);

        var report = ProgressReportModel.InitialiseReport(ticked.Count);
        report.CurrentStage = "Exporting...";
        progress.Report(report);

        var exported = new List<string>();
        var skipped = new List<string>();
        var failed = new List<ExportFailure>();

        foreach (var file in ticked)
        {
            // Targets are named only by FileNameExtension, so two selected files with the same
            // name share a target: the second finds it existing and follows IfExists.
            var target = Path.Combine(options.Folder, file.FileNameExtension);
            try
            {
                // The replace callback is asked only when the target already exists; if it throws,
                // the catch below records that file as failed.
                if (File.Exists(target) && !await ReplacesAsync(file, options.IfExists, replace))
                {
                    skipped.Add(file.FileNameExtension);
                }
                else
                {
                    // Each file is awaited before the next starts, so files are still written one
                    // after another, just off the caller's thread.
                    await Task.Run(() => Export(file, target, options));
                    exported.Add(file.FileNameExtension);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not export {FileName}.", file.FileNameExtension);
                failed.Add(new ExportFailure(file.FileNameExtension, ex));
            }

            // Exported, skipped and failed files all count, so ProgressIncrement ends equal to the
            // selected count; the same report object is changed and sent again each time.
            report.ProgressIncrement++;
            progress.Report(report);
        }

        return new ExportResult(exported, skipped, failed);
    }

    private static void CheckFolder(string? folder, IEnumerable<IFile> files)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new ServiceException("ExportFolderNeeded") { Level = ErrorLevel.Warning };
        }

        // Both sides are made full and lose trailing separators before a case-insensitive compare,
        // so a folder "C:\Parts\" matches a file whose FilePath is "c:\parts".
        var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (files.Any(f => string.Equals(
            Path.GetFullPath(f.FilePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            full, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ServiceException("ExportFolderIsAFilesFolder") { Level = ErrorLevel.Warning };
        }

        // Creates the folder and any missing parents; a folder that already exists is left as it
        // is.
        Directory.CreateDirectory(full);
    }

    /// <summary>
    ///     Decides whether a file already out there is written over - always, never, or as the user answers.
    /// </summary>
    private static async Task<bool> ReplacesAsync(IFile file, ExportExistingFile ifExists, Func<string, Task<bool>> replace) =>
        ifExists switch
        {
            ExportExistingFile.ExportExistingOverwrite => true,
            ExportExistingFile.ExportExistingSkip => false,
            _ => await replace(file.FileNameExtension),
        };

    private static void Export(IFile file, string target, ExportOptions options)
    {
        // Only PDFs can be protected; anything else is copied as it is.
        if (file is not PDFFileModel)
        {
            if (options.IsProtected)
            {
                // ExportAsync catches this, so a request for protection fails only the files that
                // are not PDFs and the others still export.
                throw new ServiceException("ExportOnlyPdfsProtected", file.FileNameExtension) { Level = ErrorLevel.Warning };
            }

            // The copy goes to a temporary path first and is then moved over the target by
            // ReplaceFile.
            var copy = FileAccessRetry.TempPathFor(target);
            FileAccessRetry.Execute(() => File.Copy(file.FullFileName, copy, true));
            FileAccessRetry.ReplaceFile(copy, target);
            return;
        }

        using var document = Open(file);
        if (options.IsProtected)
        {
            Protect(document, options);
        }

        PdfSharpVersion.RaiseToMinimum(document);

        var temporary = FileAccessRetry.TempPathFor(target);
        // Passing false leaves the stream open after the save, for WriteTempFile to deal with.
        FileAccessRetry.WriteTempFile(temporary, stream => document.Save(stream, false));
        FileAccessRetry.ReplaceFile(temporary, target);
    }

    /// <summary>
    ///     Opens the file for modification, removing its password protection first where it has one.
    /// </summary>
    private static PdfDocument Open(IFile file)
    {
        if (!file.IsProtected)
        {
            return FileAccessRetry.Execute(() => PdfReader.Open(file.FullFileName, PdfDocumentOpenMode.Modify));
        }

        // Protected files are opened with their stored password through PdfiumLight, written
        // unprotected into memory, and then handed to PDFsharp.
        var stream = new MemoryStream();
        using (var access = FileAccessRetry.OpenRead(file.FullFileName))
        using (var library = new PdfiumLight.PdfDocument(access, file.Password))
        {
            library.SaveUnprotected(stream);
        }

        // The stream is rewound because writing left its position at the end, where PdfReader
        // would find nothing to read.
        stream.Position = 0;
        return PdfReader.Open(stream, PdfDocumentOpenMode.Modify);
    }

    private static void Protect(PdfDocument document, ExportOptions options)
    {
        var security = document.SecuritySettings;
        // With Restrict off every permission is granted; with Restrict on and no Permissions
        // given, the first three constructor arguments are true and the other four are false.
        var permissions = !options.Restrict
            ? AllPermitted
            : options.Permissions ?? new ExportPermissions(true, true, true, false, false, false, false);

        // An empty user password means the file opens without one, while the owner password still
        // governs the permissions.
        security.UserPassword = options.OpenPassword ?? "";
        // With no owner password typed, 24 random bytes are Base64 encoded into a 32-character
        // password that is returned nowhere.
        security.OwnerPassword = string.IsNullOrEmpty(options.OwnerPassword) ? MadeUpPassword() : options.OwnerPassword;

        security.PermitPrint = permissions.Print;
        // High quality printing is granted only together with printing: Print false with
        // HighQualityPrint true gives false.
        security.PermitFullQualityPrint = permissions.Print && permissions.HighQualityPrint;
        security.PermitFormsFill = permissions.FillForms;
        security.PermitModifyDocument = permissions.Modify;
        security.PermitExtractContent = permissions.Copy;
        security.PermitAnnotations = permissions.Annotate;
        security.PermitAssembleDocument = permissions.Assemble;

        // AES-128 for older readers, AES-256 otherwise.
        if (options.OlderReaders)
        {
            document.SecurityHandler.SetEncryptionToV4UsingAES(true);
        }
        else
        {
            document.SecurityHandler.SetEncryptionToV5(true);
        }
    }

    /// <summary>
    ///     Makes up a random owner password, kept nowhere, when none is typed in.
    /// </summary>
    private static string MadeUpPassword() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
}
