/*
 * Connects two shared interactions to this view's UI: a save-file picker for settings packages and
 * a dialog that previews a settings import. The save handler is registered on each activation and
 * removed through the activation's disposables, while the preview handler is registered once in
 * the constructor. Each handler builds its dialog from the interaction input and hands the user's
 * choice back through SetOutput.
 */
using System;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using ReactiveUI;
using System.Reactive.Disposables.Fluent;
using rallezo.ViewModels.Settings.Transfer;
using Avalonia.Controls;
using rallezo.Lang;

namespace rallezo.Views.Settings.Transfer;

public partial class SettingsTransferView : ReactiveUserControl<SettingsTransferViewModel>
{
    public SettingsTransferView()
    {
        InitializeComponent();

        this.WhenActivated((disposables) =>
        {
            Interactions.Interactions.ShowSaveSettingsPackageDialog
                .RegisterHandler(async (interaction =>
                {
                    var topLevel = TopLevel.GetTopLevel(this);
                    // Without a top level or storage provider no picker can open, so the handler
                    // still answers, with null, rather than leaving the caller waiting.
                    if (topLevel?.StorageProvider is null)
                    {
                        interaction.SetOutput(null);
                        return;
                    }

                    var provider = topLevel.StorageProvider;
                    var dialogResult = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = interaction.Input.Title,
                        SuggestedFileName = interaction.Input.SuggestedFileName,
                        FileTypeChoices = new[]
                        {
                            new FilePickerFileType(interaction.Input.FileTypeDisplayName)
                            {
                                // The save dialog offers only this one file pattern as its type
                                // choice.
                                Patterns = new[]
                                {
                                    "*.oltksettings"
                                }
                            }
                        }
                    });
                    // The picked file, or null when the user cancels, is handed back to the
                    // caller.
                    interaction.SetOutput(dialogResult);
                }))
                .DisposeWith(disposables);
        });

        Interactions.Interactions.ShowSettingsImportPreviewDialog.RegisterHandler(async (interaction) =>
        {
            var value = interaction.Input;
            var dialog = new ContentDialog
            {
                Title = value.Title,
                Content = value.Content,
                PrimaryButtonText = value.PrimaryButtonText,
                SecondaryButtonText = value.SecondaryButtonText,
                CloseButtonText = value.CloseButtonText,
                IsPrimaryButtonEnabled = value.IsPrimaryButtonEnabled,
                IsSecondaryButtonEnabled = value.IsSecondaryButtonEnabled,
                DefaultButton = value.DefaultButton,
                FullSizeDesired = value.FullSizeDesired
            };
            // This style class lets styles target the preview dialog apart from other content
            // dialogs.
            dialog.Classes.Add("settings-import-preview");

            var result = await dialog.ShowAsync();
            // The caller receives which button closed the dialog.
            interaction.SetOutput(result);
        });
    }
}
