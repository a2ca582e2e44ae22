/*
 * Answers two view-model interactions with platform UI for the settings transfer page. While the
 * view is active, a save-package request gets back the file picked in the platform save picker, or
 * null. An import-preview request opens a content dialog whose primary button follows the
 * preview's CanImport value, and the button result is returned as the output.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.ViewModels.Settings.Transfer;
using rallezo.Views.Dialogs;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Transfer;

public partial class SettingsTransferView : ReactiveUserControl<SettingsTransferViewModel>
{
    public SettingsTransferView()
    {
        InitializeComponent();
        // The save handler is disposed with the activation scope, so it only answers while this
        // view is active.
        this.WhenActivated(disposables =>
        {
            disposables(Interactions.Interactions.ShowSaveSettingsPackageDialog
                .RegisterHandler(async interaction =>
                {
                    var topLevel = TopLevel.GetTopLevel(this);
                    // Without a top level or storage provider no picker can open, so the caller
                    // receives null, the same as a cancelled save.
                    if (topLevel?.StorageProvider == null)
                    {
                        interaction.SetOutput(null);
                        return;
                    }

                    var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = interaction.Input.Title,
                        SuggestedFileName = interaction.Input.SuggestedFileName,
                        FileTypeChoices = new[]
                        {
                            new FilePickerFileType(interaction.Input.FileTypeDisplayName)
                            {
                                // Only one file type is offered, so the picker suggests the
                                // oltksettings extension.
                                Patterns = new[] { "*.oltksettings" }
                            }
                        }
                    });

                    interaction.SetOutput(file);
                }));
        });

        Interactions.Interactions.ShowSettingsImportPreviewDialog.RegisterHandler(async interaction =>
        {
            var dialog = new FAContentDialog
            {
                Title = DialogTitle.Create(interaction.Input.Title),
                Content = interaction.Input.Content,
                PrimaryButtonText = interaction.Input.PrimaryButtonText,
                SecondaryButtonText = interaction.Input.SecondaryButtonText,
                CloseButtonText = interaction.Input.CloseButtonText,
                IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
                IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
                DefaultButton = interaction.Input.DefaultButton,
                FullSizeDesired = interaction.Input.FullSizeDesired
            };
            dialog.Classes.Add("settings-import-preview");

            // If the content's DataContext is not a SettingsImportPreviewViewModel, there is no
            // subscription and the primary button keeps the enabled state given in the input.
            var previewViewModel = interaction.Input.Content.DataContext as SettingsImportPreviewViewModel;
            // WhenAnyValue emits the current CanImport at once and then each change. The using
            // disposes the subscription once the dialog has closed.
            using var canImportSubscription = previewViewModel is null ? null : previewViewModel
                .WhenAnyValue(preview => preview.CanImport)
                .Subscribe(enabled => dialog.IsPrimaryButtonEnabled = enabled);

            var result = await dialog.ShowAsync();
            interaction.SetOutput(result);
        });
    }
}
