/*
 * Holds the state of the PDF password prompt: the fixed reason message, whether it follows a wrong
 * attempt, the typed password and the remember choice. CanOpen derives from the password so the
 * open button follows the typing.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;

namespace rallezo.ViewModels.Dialogs;

public class PdfPasswordDialogViewModel : ViewModelBase
{
    private string _password = string.Empty;
    /// <summary>
    /// Remembering the password for other files is pre-selected.
    /// </summary>
    private bool _useForOtherFiles = true;

    public PdfPasswordDialogViewModel(string message, bool afterWrongPassword)
    {
        Message = message;
        AfterWrongPassword = afterWrongPassword;
        // WhenAnyValue emits the current value on subscription, so CanOpen begins false because
        // the password starts empty, and turns true on the first typed character.
        CanOpen = this.WhenAnyValue(x => x.Password).Select(p => !string.IsNullOrEmpty(p));
    }

    /// <summary>
    /// The localised reason: why the document cannot be opened, or that the last password didn't work.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Whether <see cref="Message"/> reports a wrong password — i.e. this prompt follows a failed attempt.
    /// </summary>
    public bool AfterWrongPassword { get; }

    /// <summary>
    /// The password as typed. Starts empty.
    /// </summary>
    public string Password
    {
        get => _password;
        set => this.RaiseAndSetIfChanged(ref _password, value);
    }

    /// <summary>
    /// Whether the password should be remembered, so documents that are protected too
    /// can be opened with it without asking.
    /// </summary>
    public bool UseForOtherFiles
    {
        get => _useForOtherFiles;
        set => this.RaiseAndSetIfChanged(ref _useForOtherFiles, value);
    }

    public IObservable<bool> CanOpen { get; }
}
