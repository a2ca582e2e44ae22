/*
 * Gathers the export settings the user edits on this tab, checks the password pair as it is typed,
 * and hands the current files to the export service. The constructor sets up the rest: progress
 * reports feed ProgressBarValue, and two observables over UsePassword, Password and
 * ConfirmPassword are built. One enables ExportCommand only when there are files, a non-blank
 * folder and agreeing passwords; the other drives ShowPasswordMismatch. ExportAsync takes a list
 * of the files, builds ExportOptions from the properties at that moment, passes AskToReplaceAsync
 * as the callback for existing files, and then TellAsync summarises the result. Saved defaults
 * come from InitialiseAsync, whose task the constructor does not await, so they can be applied
 * after construction returns.
 */
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.Export;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using rallezo.Utilities;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Export;

/// <summary>
/// A view model subclass for the export tab.
/// </summary>
public class ExportViewModel : ContainsFilesTabViewModelBase, IContainsFiles
{
    // Field for exporting files.
    private readonly IExportService _exportService;

    /// <summary>
    /// Used to read the saved export defaults at each `InitialiseAsync`.
    /// </summary>
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// Backing field for the IfExists property.
    /// </summary>
    private ExportExistingFile _ifExists;

    /// <summary>
    /// Backing field for the export progress; set by the progress object.
    /// </summary>
    private double _progressBarValue;

    /// <summary>
    /// The output folder; written by the user or the folder picker.
    /// </summary>
    private string _exportFolder = string.Empty;

    ////////////// Security. //////////////

    /// <summary>
    /// Backing field for the UsePassword property; set by ApplyDefaults.
    /// If false, there is no password to open the file(s).
    /// </summary>
    private bool _usePassword;

    /// <summary>
    /// Backing field for the Password property.
    /// </summary>
    private string _password = string.Empty;

    /// <summary>
    /// Backing field for the ConfirmPassword property.
    /// </summary>
    private string _confirmPassword = string.Empty;

    /// <summary>
    /// Backing field for the ShowPasswordMismatch property; 
    /// set whenever a change to any of the three is detected.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _showPasswordMismatch;

    /// <summary>
    /// If false, exported PDFs have no restrictions (besides, potentially, password to open).
    /// Backing field for the Restrict property.
    /// </summary>
    private bool _restrict = false;

    /// <summary>
    /// Print permission for exported PDFs. 
    /// Backing field for the PermitPrint property.
    /// </summary>
    private bool _permitPrint = false;

    /// <summary>
    /// High-quality print permission for exported PDFs. 
    /// Backing field for the PermitHighQualityPrint property.
    /// </summary>
    private bool _permitHighQualityPrint = false;

    /// <summary>
    /// Fill-forms permission for exported PDFs. 
    /// Backing field for the PermitFillForms property.
    /// </summary>
    private bool _permitFillForms = false;

    /// <summary>
    /// Modify permission flag for exported PDFs. 
    /// Backing field for the PermitModify property.
    /// </summary>
    private bool _permitModify = false;

    /// <summary>
    /// Copy permission for exported PDFs. 
    /// Backing field for the PermitCopy property.
    /// </summary>
    private bool _permitCopy = false;

    /// <summary>
    /// Annotate permission for exported PDFs. 
    /// Backing field for the PermitAnnotate property.
    /// </summary>
    private bool _permitAnnotate = false;

    /// <summary>
    /// Assemble permission for exported PDFs. 
    /// Backing field for the PermitAssemble property.
    /// </summary>
    private bool _permitAssemble = false;

    /// <summary>
    /// Owner-permissions password. Required to modify the PDF.
    /// Backing field for the OwnerPassword property.
    /// </summary>
    private string _ownerPassword = string.Empty;

    /// <summary>
    /// Backing field for the OlderReaders property.
    /// </summary>
    private bool _olderReaders;

    /// <inheritdoc/>
    public Progress<ProgressReportModel> Progress { get; } = new Progress<ProgressReportModel>();

    #region Constructor and initialisation
    /// <summary>
    /// Constructor for the view model.
    /// In this method, the files context instance is obtained 
    /// through dependency injection, where we register all dependencies 
    /// to be used throughout the app.
    /// The logger is injected in the same way.
    /// Additionally, we inject a translation source which we'll use
    /// to be able to get phrases which depend on the current app 
    /// language (dutch, english, etc.).
    /// </summary>
    /// <param name="filesContext">The files context this view is bound with.</param>
    /// <param name="exportService">The export service used to export the files.</param>
    /// <param name="settingsService">The settings service used to read the export defaults.</param>
    /// <param name="logger">The logging service.</param>
    /// <param name="translationSource">The app language service to use in this view model.</param>
    /// <param name="protectedFileGate">The gate that refuses already-protected source files.</param>
    public ExportViewModel(
        IFilesContext filesContext,
        IExportService exportService,
        ISettingsService settingsService,
        ILogger<ExportViewModel> logger,
        TranslationSource translationSource,
        ProtectedFileGate protectedFileGate)
        : base(filesContext, logger, translationSource, protectedFileGate, "Export", "ExportToolTip")
    {
        _icon = "mdi-export";

        // Initialise the export and settings services.
        _exportService = exportService;
        // The settings service is kept because InitialiseAsync can run again later and reads the
        // export defaults from it each time.
        _settingsService = settingsService;

        // Progress<T> delivers each report to the synchronization context captured when the
        // Progress instance was created. This handler only copies the percentage into the bound
        // property.
        Progress.ProgressChanged += (_, report) =>
        {
            ProgressBarValue = report.ProgressPercentage;
        };

        // Initialise whether the passwords match and the flag for the error message.
        var passwordsAgree = this
            .WhenAnyValue(
                vm => vm.UsePassword,
                vm => vm.Password,
                vm => vm.ConfirmPassword)
            .Select(p => PasswordsAgree(p.Property1, p.Property2, p.Property3));
        // This differs from PasswordsAgree because it stays false until something is typed in the
        // confirmation box. That avoids an error before the user has confirmed. Example:
        // UsePassword true, Password "ab", ConfirmPassword "" gives no error, yet export stays
        // disabled. ConfirmPassword "a" shows the error. An empty Password with an empty
        // confirmation also shows no error but still blocks export.
        _showPasswordMismatch = this
            .WhenAnyValue(
                vm => vm.UsePassword,
                vm => vm.Password,
                vm => vm.ConfirmPassword)
            .Select(p => p.Property1 && p.Property3.Length > 0 && p.Property2 != p.Property3)
            .ToProperty(this, vm => vm.ShowPasswordMismatch, initialValue: false);

        // We determine whether we can proceed to export.
        // For this, there must be files,
        // the export folder must not be empty,
        // and the password settings must satisfy the agreement condition as shown above.
        var canExport = Observable.CombineLatest(
            FilesContext.HasFilesObservable,
            this.WhenAnyValue(vm => vm.ExportFolder),
            passwordsAgree,
            (hasFiles, folder, agree) => hasFiles && !string.IsNullOrWhiteSpace(folder) && agree
        );

        // Prepare all commands, e.g. once a button is pressed, we want to perform
        // a certain field of logic.
        ChooseFolderCommand = ReactiveCommand.CreateFromTask(ChooseFolderAsync);
        // ReactiveCommand also reports it cannot execute while an export is running, so a second
        // export cannot start until the first finishes. ChooseFolderCommand has no such condition.
        ExportCommand = ReactiveCommand.CreateFromTask(ExportAsync, canExport);

        // And finally, load the saved export defaults.
        InitialiseAsync();
    }
    #endregion

    #region View model properties/fields

    /// <summary>
    /// True if no password is used, or if the password is set and confirmed.
    /// </summary>
    /// <param name="usePassword">Whether the <c>Password</c> field is enabled for editing.</param>
    /// <param name="password">Password meant to open the document.</param>
    /// <param name="confirm">Confirmatory password meant to open the document; should be equal to <c>password</c>.</param>
    public static bool PasswordsAgree(
        bool usePassword, string password, string confirm)
            => !usePassword || (password.Length > 0 && password == confirm);

    /// <inheritdoc/>
    public override async Task InitialiseAsync()
    {
        // The defaults are read and applied in one step. Every call overwrites the restored flags,
        // including any the user has changed since the last call.
        ApplyDefaults(await ExportDefaults.ReadAsync(_settingsService));
    }

    /// <summary>
    /// Applies saved export defaults to this view's already-defined properties.
    /// </summary>
    public void ApplyDefaults(ExportDefaults defaults)
    {
        // Only the flag is restored. Password, ConfirmPassword, OwnerPassword, ExportFolder,
        // IfExists and OlderReaders keep their current values, so a default of true with empty
        // password fields leaves export disabled until a password is typed and confirmed.
        UsePassword = defaults.PasswordToOpen;

        Restrict = defaults.Restrict;
        // The permission flags are restored even when Restrict is false. Options always sends
        // them, and the Restrict flag tells the service whether they apply.
        PermitPrint = defaults.Permissions.Print;
        PermitHighQualityPrint = defaults.Permissions.HighQualityPrint;
        PermitFillForms = defaults.Permissions.FillForms;
        PermitModify = defaults.Permissions.Modify;
        PermitCopy = defaults.Permissions.Copy;
        PermitAnnotate = defaults.Permissions.Annotate;
        PermitAssemble = defaults.Permissions.Assemble;


    }

    /// <summary>
    /// Gets the output settings. Output logic is written in different files.
    /// </summary>
    public ExportOptions Options() {
        
        // This is evaluated when the export runs, so it captures the values at that moment. The
        // open password becomes null unless UsePassword is set. The owner password is null unless
        // Restrict is on and it is non-empty. Example: Restrict false with OwnerPassword "x" sends
        // null, and Restrict true with an empty OwnerPassword also sends null.
        return new ExportOptions(
            ExportFolder,
            IfExists,
            UsePassword ? Password : null,
            Restrict,
            new ExportPermissions(
                PermitPrint, PermitHighQualityPrint, PermitFillForms,
                PermitModify, PermitCopy, PermitAnnotate, PermitAssemble
            ),
            Restrict && OwnerPassword.Length > 0 ? OwnerPassword : null,
            OlderReaders
        );
    }

    #endregion

    #region Folder commands


    /// <summary>
    /// Destination folder for the exported PDF.
    /// </summary>
    public string ExportFolder
    {
        get => _exportFolder;
        // RaiseAndSetIfChanged notifies only when the value differs. Each change re-evaluates
        // canExport, and a value made only of whitespace disables export just as an empty one
        // does.
        set => this.RaiseAndSetIfChanged(ref _exportFolder, value);
    }

    /// <summary>
    /// What the service should do when the output file already exists.
    /// </summary>
    public ExportExistingFile IfExists
    {
        get => _ifExists;
        // Nothing in ApplyDefaults sets this, so it keeps the enum's default value until the user
        // picks another.
        set => this.RaiseAndSetIfChanged(ref _ifExists, value);
    }

    /// <summary>
    /// User-forced side effect for choosing the output folder
    /// Asks the user to choose a folder once, and saves that path as `ExportFolder`.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ChooseFolderCommand { get; }

    /// <summary>
    /// Runs the picker and assigns its result.
    /// </summary>
    private async Task ChooseFolderAsync()
    {
        // Open the folder picker window and ask to choose just one folder.
        var folders = await rallezo.Interactions.Interactions.ShowFolderPicker.Handle(new()
        {
            Title = _translationSource["ChooseExportFolder"],
            AllowMultiple = false,
        });

        // If a folder with a local path was chosen, set the export folder to that path.
        if (folders?.FirstOrDefault()?.TryGetLocalPath() is { } folder)
            ExportFolder = folder;
    }
    #endregion
    #region Security commands

    /// <summary>
    /// Whether the exported PDF(s) get a password to open.
    /// </summary>
    public bool UsePassword
    {
        get => _usePassword;
        // A change here re-evaluates both password observables. Turning it off makes
        // PasswordsAgree true whatever has been typed, and Options then sends null, while the
        // typed text stays in place.
        set => this.RaiseAndSetIfChanged(ref _usePassword, value);
    }

    /// <summary>
    /// A password to open the exported PDF(s); only used if `UsePassword`.
    /// </summary>
    public string Password
    {
        get => _password;
        // Every keystroke re-evaluates PasswordsAgree and ShowPasswordMismatch through
        // WhenAnyValue.
        set => this.RaiseAndSetIfChanged(ref _password, value);
    }

    /// <summary>
    /// What you put in the confirmation password field; should equal `Password`.
    /// </summary>
    public string ConfirmPassword
    {
        get => _confirmPassword;
        // Compared with Password by ordinal string equality, so case and trailing spaces count.
        set => this.RaiseAndSetIfChanged(ref _confirmPassword, value);
    }

    /// <summary>
    /// Shows an error message if a confirmation is entered that differs from the password.
    /// Set by a multi-way set observer.
    /// </summary>
    public bool ShowPasswordMismatch => _showPasswordMismatch.Value;

    /// <summary>
    /// If false, the "Permit" flags and the owner password are not applied.
    /// </summary>
    public bool Restrict
    {
        get => _restrict;
        // When false, Options still sends the permission set but drops the owner password.
        set => this.RaiseAndSetIfChanged(ref _restrict, value);
    }

    /// <summary>
    /// Print allowance for exported PDF's.
    /// </summary>
    public bool PermitPrint
    {
        get => _permitPrint;
        // Like the other Permit flags, this is only passed through Options and is not checked
        // against the others here.
        set => this.RaiseAndSetIfChanged(ref _permitPrint, value);
    }

    /// <summary>
    /// High-quality print allowance for exported PDF's.
    /// </summary>
    public bool PermitHighQualityPrint
    {
        get => _permitHighQualityPrint;
        set => this.RaiseAndSetIfChanged(ref _permitHighQualityPrint, value);
    }

    /// <summary>
    /// Allowance to fill fillable forms for exported PDF's.
    /// </summary>
    public bool PermitFillForms
    {
        get => _permitFillForms;
        set => this.RaiseAndSetIfChanged(ref _permitFillForms, value);
    }

    /// <summary>
    /// Modify allowance for exported PDF's.
    /// </summary>
    public bool PermitModify
    {
        get => _permitModify;
        set => this.RaiseAndSetIfChanged(ref _permitModify, value);
    }

    /// <summary>
    /// Copy allowance for exported PDF's.
    /// </summary>
    public bool PermitCopy
    {
        get => _permitCopy;
        set => this.RaiseAndSetIfChanged(ref _permitCopy, value);
    }

    /// <summary>
    /// Annotate allowance for exported PDF's.
    /// </summary>
    public bool PermitAnnotate
    {
        get => _permitAnnotate;
        set => this.RaiseAndSetIfChanged(ref _permitAnnotate, value);
    }

    /// <summary>
    /// Assemble allowance for exported PDF's.
    /// </summary>
    public bool PermitAssemble
    {
        get => _permitAssemble;
        set => this.RaiseAndSetIfChanged(ref _permitAssemble, value);
    }

    /// <summary>
    /// A password required to modify restrictions of the PDF(s).
    /// Backing field for OwnerPassword is above.
    /// </summary>
    public string OwnerPassword
    {
        get => _ownerPassword;
        set => this.RaiseAndSetIfChanged(ref _ownerPassword, value);
    }

    /// <summary>
    /// PDF (sub)type to use.
    /// Backing field for OlderReaders is above.
    /// </summary>
    public bool OlderReaders
    {
        get => _olderReaders;
        // Passed unchanged as the last argument of ExportOptions. Nothing in the saved defaults
        // sets it.
        set => this.RaiseAndSetIfChanged(ref _olderReaders, value);
    }
    #endregion
    #region Export commands
    
    /// <summary>
    /// Export command for the output.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ExportCommand { get; }

    /// <summary>
    /// Progress of the running export.
    /// </summary>
    public double ProgressBarValue
    {
        get => _progressBarValue;
        // This holds the last percentage reported through Progress. The shown code does not reset
        // it between exports.
        set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
    }

    /// <summary>
    /// Runs one export and reports every exported / skipped / failed file.
    /// </summary>
    private async Task ExportAsync()
    {
        // This function is merely a design measure, as this command
        // can only be enabled should there be any files. 
        if (!await CheckHasSelectedFiles()) return;

        // Exportions
        var files = FilesContext.Files.Cast<IFile>().ToList();
        // Cast throws if any entry is not an IFile. ToList gives the service a fixed list, so
        // later changes to FilesContext.Files do not affect this run. The service gets
        // AskToReplaceAsync to decide about each existing file and Progress to report along the
        // way.
        var result = await ExecuteFunctionWithErrorHandling(
            () => _exportService.ExportAsync(files, Options(), AskToReplaceAsync, Progress) 
        );
        // Only a non-null result is summarised; a null result from the error-handling wrapper
        // shows nothing further here.
        if (result != null)
            await TellAsync(result);
    }

    /// <summary>
    /// Asks the user if we are allowed to replace this existing file.
    /// </summary>
    private async Task<bool> AskToReplaceAsync(string fileName)
        => await Notifier.NotifyConfirm(_translationSource,
            _translationSource.GetStringWithLiteralArguments(
                "ExportReplaceExisting", fileName),
            _translationSource["ExportFileAlreadyThere"]
        ) == FAContentDialogResult.Primary;

    /// <summary>
    /// Tells the user how the export went (i.e. summarises the <c>ExportResult</c>);
    /// success path uses <c>Notifier.NotifySuccess</c>;
    /// failures, if any, use <c>Notifier.NotifyWarning</c>.
    /// </summary>
    private async Task TellAsync(ExportResult result)
    {
        // The total is the sum of the three lists. Example: 3 exported, 1 skipped and 1 failed
        // fill the ExportDone text with "3", then "5", then the folder as it reads now.
        var summary = new System.Text.StringBuilder(
            _translationSource.GetStringWithLiteralArguments("ExportDone",
                result.Exported.Count.ToString(),
                (result.Exported.Count + result.Skipped.Count + result.Failed.Count).ToString(),
                ExportFolder
            )
        );

        // The skipped section is added only when there is something to list, so a clean run gives
        // just the one summary line.
        if (result.Skipped.Count > 0)
        {
            // The first AppendLine ends the summary line and the second leaves one blank line
            // before the section heading.
            summary.AppendLine().AppendLine().AppendLine(_translationSource["ExportSkippedFiles"]);
            // Each skipped name goes on its own line under the heading.
            foreach (var skippedFileName in result.Skipped) 
                summary.AppendLine(skippedFileName);
        }

        // Failures get their own section after any skipped files, separated in the same way.
        if (result.Failed.Count > 0)
        {
            // Alert that not all files passed.
            summary.AppendLine().AppendLine().AppendLine(_translationSource["ExportFailedFiles"]);
            foreach (var f in result.Failed)
            {
                // A ServiceException is turned into translated text through the translation
                // source. Any other exception shows its own Message as it is.
                string reason = f.Error is ServiceException se 
                    ? _translationSource.GetString(se) 
                    : f.Error.Message;

                // Each failure goes on one line, with the file name, a colon, then the reason.
                summary.AppendLine($"{f.FileName}: {reason}");
            }
        }

        // TrimEnd removes the newline left by the last AppendLine so the dialog does not end with
        // an empty line.
        var message = summary.ToString().TrimEnd();
        // Any failure turns the whole summary into a warning. Skipped files alone still count as
        // success.
        if (result.Failed.Count > 0)
            await Notifier.NotifyWarning(_translationSource, message);
        else
            await Notifier.NotifySuccess(_translationSource, message);
    }


    #endregion
}
