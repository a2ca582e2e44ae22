/*
 * Turns lists of missing files, exceptions, error results, failed detail saves and print problems
 * into translated dialog text, and shows it as error, warning, success or confirmation dialogs.
 * Every public method builds its text through the TranslationSource it is given and ends in Show,
 * which raises the ShowContentDialog interaction on the Avalonia UI thread. Multi-reason messages
 * go through ErrorsOccurred, which puts a translated header first and substitutes the
 * unknown-error text when there are no reasons. Failed detail saves are grouped by a cause worked
 * out in WhyNotSaved, and the order of the NotSaved members sets the order of those groups. The
 * class holds no state, so its methods can be called in any order from any thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Metadata;
using rallezo.Services.Results;

namespace rallezo.Interactions
{
    public static class Notifier
    {
        /// <summary>
        /// Every dialog goes through here. On the UI thread the interaction is handled directly;
        /// from any other thread InvokeAsync runs ShowOnUIThread on the UI thread and awaits the
        /// task it returns, so the caller still gets the user's result. The result is null when the
        /// handler returns no button result.
        /// </summary>
        private static async Task<FAContentDialogResult?> Show(
            ContentDialogParamsModel<string> parameters)
        {
            async Task<FAContentDialogResult?> ShowOnUIThread()
            {
                return
                    await Interactions.ShowContentDialog
                        .Handle(parameters);
            }
            if (Dispatcher.UIThread.CheckAccess())
            {
                return await Interactions.ShowContentDialog
                    .Handle(parameters);
            }
            return
                await Dispatcher.UIThread.InvokeAsync(ShowOnUIThread);
        }
        public static async Task<FAContentDialogResult?>
            NotifyNonExistantFiles(
            TranslationSource translationSource,
            List<FileModel> nonExistantFiles)
        {
            string title =
                translationSource["SomeFilesDoNotExist"];
            string message 
                = translationSource["FilesNoLongerExist"];
            // Each missing file adds a line break and its full name. With an empty list the dialog
            // shows only the translated header line.
            foreach (FileModel fileModel in nonExistantFiles)
            {
                message += 
                    "\r\n" + fileModel.FullFileName;
            }
            return await Show(
                ContentDialogParamsModel<string>.Error(
                    translationSource,
                    message,
                    title));  
        }      
        public static async Task<FAContentDialogResult?>
        NotifyGenericErrors(
            TranslationSource translationSource,
            List<Exception> exceptions)
        {
            // The Select runs lazily and is first evaluated inside ErrorsOccurred. An empty
            // exception list shows the header plus the unknown-error text.
            var message = ErrorsOccurred(
                translationSource,
                exceptions.Select(ex => Reason(translationSource, ex)));
            return
                await Show(ContentDialogParamsModel<string>.Error(
                    translationSource,
                    message));   
        }    
        public static string Reason(
            TranslationSource translationSource,
            Exception e)
        {
            // Service exceptions are translated through the TranslationSource, and locked-file
            // exceptions get the folder or file lock text. Any other exception shows its raw
            // Message, which is not translated.
            return e switch
            {
                ServiceException serviceException =>
                    translationSource.GetString(serviceException),
                LockedFileException locked =>
                    LockedText(translationSource, locked),
                _ => e.Message
            };  
        }
        public static async Task<FAContentDialogResult?>
            NotifyGenericErrors(
            TranslationSource translationSource,
            Exception e)
        {
            string reason =
                Reason(translationSource, e);
            return
                await Show(ContentDialogParamsModel<string>.Error(
                    translationSource,
                    reason));
        }
        public static async Task<FAContentDialogResult?>
            NotifyGenericErrors(
            TranslationSource translationSource,
            Exception e,
            string message)
        {
            string reason =
                Reason(translationSource, e);
            // Here message is a translation key, not finished text. The translated message goes
            // above the reason, joined with Environment.NewLine rather than the "\r\n" used by the
            // list-based dialogs.
            var messageTranslated =
                string.Join(
                    Environment.NewLine,
                    [translationSource.GetString(message), reason]);
            return
                await Show(ContentDialogParamsModel<string>.Error(
                    translationSource,
                    messageTranslated));
        }        
        public static async Task<FAContentDialogResult?>
            NotifyGenericErrors(
            TranslationSource translationSource,
            List<ServiceException> exceptions)
        {
            // GetString is used as a method group, so each ServiceException is translated in the
            // same way as in the single-exception overload.
            var reasons =
                exceptions.Select(translationSource.GetString);
            var message =
                ErrorsOccurred(translationSource, reasons);
            return
                await Show(ContentDialogParamsModel<string>.Error(
                    translationSource,
                    message));
        }

        public static async Task<FAContentDialogResult?>
            NotifyGenericErrors(
            TranslationSource translationSource,
            ServiceException ex)
        {   
            return
                await Show(ContentDialogParamsModel<string>.Error(
                    translationSource,
                    translationSource.GetString(ex)));
        }

        public static async Task<FAContentDialogResult?>
            NotifyPrintPageNotMade(
            TranslationSource translationSource,
            PrintPageNotMadeServiceException ex)
        {
            // The key in ErrorResult is filled in with ErrorParameters through
            // GetStringWithLiteralArguments rather than through the plain GetString used by the
            // other overloads.
            var errorResult = ex.ErrorResult;   
            return
                await Show(ContentDialogParamsModel<string>.Error(
                    translationSource,
                    translationSource.GetStringWithLiteralArguments(
                        errorResult.ErrorKey, errorResult.ErrorParameters)));
        }

        public static async Task<FAContentDialogResult?>
            NotifyGenericErrors(
            TranslationSource translationSource,
            ServiceException ex,
            string message)
        {
            string reason = translationSource.GetString(ex);
            return
                await Show(
                    ContentDialogParamsModel<string>.Error(
                        translationSource,
                        string.Join(
                            Environment.NewLine,
                            [translationSource.GetString(message), reason])));
        }
        /// <summary>
        /// A new ErrorResult is built on every read. It is the fallback text wherever a list of
        /// reasons turns out to be empty.
        /// </summary>
        private static ErrorResult UnknownError =>
            new ErrorResult("UnknownError");   

        /// <summary>
        /// Materialises the sequence once so that it is enumerated only a single time. For example,
        /// two results come back unchanged, while an empty sequence comes back as a one-item list
        /// holding UnknownError.
        /// </summary>
        public static IReadOnlyList<ErrorResult> ErrorsOrUnknown(
            IEnumerable<ErrorResult> errorResults)
        {
            var list = errorResults.ToList();
            return list.Count > 0 
                        ? list 
                        : [UnknownError];
        }
        /// <summary>
        /// Returns the translated "ErrorsOccurred" header followed by one line per reason, joined
        /// with "\r\n". For example, reasons A and B give three lines: header, A, B. With no
        /// reasons, the unknown-error text is used so that the header is never shown alone.
        /// </summary>
        private static string ErrorsOccurred(
            TranslationSource translationSource,
            IEnumerable<string> reasons)
        {
            var reasonsList = reasons.ToList();
            if (reasonsList.Count == 0)
            {
                reasonsList.Add(
                    translationSource.GetString(UnknownError));
            }
            return string
                .Join(
                    "\r\n",
                    [translationSource["ErrorsOccurred"], .. reasonsList]);
        }

        public static async Task<FAContentDialogResult?>
            NotifyGenericErrors(
            TranslationSource translationSource,
            IEnumerable<ErrorResult> errorResults)
        {
            var reasons =
                errorResults.Select(translationSource.GetString);
            var message =
                ErrorsOccurred(translationSource, reasons);
            return
                await Show(ContentDialogParamsModel<string>.Error(
                    translationSource,
                    message));
        }

        public static async Task<FAContentDialogResult?>
            NotifyGenericErrors(
            TranslationSource translationSource,
            ErrorResult errorResult)
        {   
            var message = translationSource.GetString(errorResult);
            return
                await Show(ContentDialogParamsModel<string>.Error(
                    translationSource,
                    message));
        }

        public static async Task<FAContentDialogResult?>
            NotifyGenericErrors(
            TranslationSource translationSource,
            ErrorResult errorResult,
            string message)
        {
            string reason = translationSource.GetString(errorResult);
            return
                await Show(
                    ContentDialogParamsModel<string>.Error(
                        translationSource,
                        string.Join(
                            Environment.NewLine,
                            [
                                translationSource.GetString(message),
                                reason
                                ])));
        }
        /// <summary>
        /// Unlike most methods here, message and title are passed to the dialog as they are and are
        /// not looked up as keys.
        /// </summary>
        public static Task<FAContentDialogResult?> NotifyError(
            TranslationSource translationSource,
            string message,
            string title)
        {
            return                
                Show(ContentDialogParamsModel<string>.Error(
                    translationSource,
                    message,
                    title));
        }
        
        /// <summary>
        /// Here message is a translation key, and messageParameters are passed to GetString with
        /// it. The dialog gets the fixed warning layout from ShowWarning.
        /// </summary>
        public static Task<FAContentDialogResult?> NotifyWarning(
            TranslationSource translationSource,
            string message,
            params string[] messageParameters)
        {
            return
                ShowWarning(
                    translationSource,
                    translationSource.GetString(message, messageParameters));
        }

        public static Task<FAContentDialogResult?>
            NotifyPrintJobsEndedWithProblem(
            TranslationSource translationSource,
            PrintJobEndedWithProblemServiceException ex)
        {
            // Starts with the translated ErrorResult text, then adds one "\r\n"-separated line for
            // each job named in the exception.
            var message = translationSource.GetString(ex.ErrorResult);
            foreach (string job in ex.Jobs)
            {
                message +=
                    "\r\n" + job;              
            }
            return
                ShowWarning(translationSource, message);
        }
        public static async Task
            NotifyDetailsNotSaved(
            TranslationSource translationSource,
            DetailsNotSavedOperation operation)
        {
            var files = operation.Files;
            // When there are no files, no dialog is shown and the task completes at once.
            if (files.Count == 0)
            {
                return;
            }
            await ShowWarning(
                translationSource,
                DetailsNotSavedText(translationSource, files));
        }

        public static string DetailsNotSavedText(
            TranslationSource translationSource,
            IReadOnlyList<DetailsNotSavedFile> files)
        {
            // Repeated entries for the same full path, ignoring case, are dropped. DistinctBy
            // keeps the first occurrence, so that entry's Reason decides the file's group.
            var list =
                files
                .DistinctBy(
                    f => f.FullFileName,
                    StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Collects the file names, ignoring case, that occur in more than one folder. For
            // example, C:\a\x.pdf and C:\b\x.pdf put x.pdf in this set.
            var clashing =
                list
                .GroupBy(f => Path.GetFileName(f.FullFileName),
                    StringComparer.OrdinalIgnoreCase)
                .Where(same => same.Count() > 1)
                .Select(same => same.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Shows only the file name unless that name clashes, in which case the full path is
            // shown so the two files can be told apart. In the example, both x.pdf entries show
            // their full paths, while a lone y.pdf shows as y.pdf.
            string DisplayName(DetailsNotSavedFile file)
            {
                return clashing.Contains(
                    Path.GetFileName(file.FullFileName))
                    ? file.FullFileName
                    : Path.GetFileName(file.FullFileName);
            }
            // Files are grouped by their NotSaved cause, and the groups are ordered by the enum's
            // declared order. Each group is a translated heading line followed by its files, each
            // indented four spaces. The whole block is then placed into the
            // "DetailsNotSavedIntoFiles" text.
            var bulletLines =
            string.Join(
                "\r\n",
                list.GroupBy(f => WhyNotSaved(f.Reason))
                    .OrderBy(why => why.Key)
                    .SelectMany(why => why
                        .Select(f => "    " + DisplayName(f))
                        .Prepend(translationSource[
                            why.Key switch
                            {
                                NotSaved.InUse => "DetailsNotSavedInUse",
                                NotSaved.Locked => "DetailsNotSavedLocked",
                                NotSaved.InUseOrNoPermission => 
                                    "DetailsNotSavedInUseOrNoPermission",
                                NotSaved.NoPermission => "DetailsNotSavedNoPermission",
                                NotSaved.Gone => "DetailsNotSavedGone",
                                _ => "DetailsNotSavedOther"
                            }])));
            return translationSource.GetStringWithLiteralArguments(
                "DetailsNotSavedIntoFiles", bulletLines);
        }

        public static string LockedText(
            TranslationSource translationSource,
            LockedFileException locked)
        {
            // For a locked folder, the message names the containing directory.
            // Path.GetDirectoryName returns null for a root path, and that case becomes an empty
            // argument. For a locked file, only the file name is shown.
            return
            locked.FolderLocked
                ? translationSource.GetStringWithLiteralArguments(
                    "FolderLockedInFinder",
                    Path.GetDirectoryName(locked.FullFileName) ?? "")
                : translationSource.GetStringWithLiteralArguments(
                    "FileLockedInFinder",
                    Path.GetFileName(locked.FullFileName));
        }
        /// <summary>
        /// The declared order is the order of the cause groups in the not-saved message, because
        /// they are sorted by this enum. Reordering the members reorders the dialog text.
        /// </summary>
        private enum NotSaved
        {
            InUse,
            Locked,
            InUseOrNoPermission,
            NoPermission,
            Gone,
            Other
        }
        /// <summary>
        /// The switch arms are tried from top to bottom. The IOException arm comes first, so a
        /// FileNotFoundException, DirectoryNotFoundException or DriveNotFoundException that
        /// FileProblems.IsHeld accepts counts as in use, not gone, since those types derive from
        /// IOException.
        /// </summary>
        private static NotSaved WhyNotSaved(Exception reason)
        {
            return reason switch
            {
                IOException io when FileProblems.IsHeld(io) =>
                    NotSaved.InUse,
                FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException =>
                    NotSaved.Gone,
                LockedFileException =>
                    NotSaved.Locked,
                ReadOnlyFileException =>
                    NotSaved.NoPermission,
                UnauthorizedAccessException =>
                    OperatingSystem.IsWindows()
                        ? NotSaved.InUseOrNoPermission
                        : NotSaved.NoPermission,
                _ => NotSaved.Other
            };
        }
        private static async Task<FAContentDialogResult?>
            ShowWarning(
            TranslationSource translationSource,
            string content)
        {
            // Every warning uses the translated "WarningTitle" as its title and
            // DialogType.Warning, with Close as the default button and "OK" as its label.
            return
            await Show(new ContentDialogParamsModel<string>(
                translationSource,
                    translationSource["WarningTitle"],
                    content,
                    false,
                    false,
                    FAContentDialogButton.Close,
                    null,
                    null,
                    translationSource["OK"],
                    false,
                    DialogType.Warning));
        }

        public static async Task<FAContentDialogResult?>
            NotifySuccess(
            TranslationSource translationSource,
            string message = "Success",
            params string[] messageParameters)
        {
            // With no arguments, the "Success" key is translated. Any message parameters are
            // passed to GetString with the key.
            return
                 await Show(
                     ContentDialogParamsModel<string>.Success(
                     translationSource,
                     translationSource.GetString(message, messageParameters)));
        }

        /// <summary>
        /// Because messageParameters comes after the optional title and titleParameters, a caller
        /// passing message parameters by position must also supply those two, or name the
        /// arguments.
        /// </summary>
        public static async Task<FAContentDialogResult?>
            NotifyConfirm(
            TranslationSource translationSource,
            string message = "Confirm",
            string? title = null,
            string[]? titleParameters = null,
            params string[] messageParameters)
        {
            return
                await Show(
                    ContentDialogParamsModel<string>.Confirm(
                        translationSource,
                        translationSource.GetString(message, messageParameters),
                        translationSource.GetString(
                            title ?? "",
                            titleParameters ?? Array.Empty<string>())));
        }
    }
}
