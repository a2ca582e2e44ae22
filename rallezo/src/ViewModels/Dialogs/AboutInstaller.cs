/*
 * Names two installation sources, Microsoft Store and Velopack, for the about dialog.
 */
namespace rallezo.ViewModels.Dialogs;

public enum AboutInstaller
{
    MicrosoftStore,

    Velopack
}
