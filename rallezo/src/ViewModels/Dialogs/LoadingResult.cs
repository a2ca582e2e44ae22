/*
 * Reports whether a loading dialog's work succeeded or ended with an error.
 */
namespace rallezo.ViewModels.Dialogs;

public enum LoadingResult
{
    Success,
    Error
}
