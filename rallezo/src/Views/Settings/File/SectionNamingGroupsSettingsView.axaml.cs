/*
 * Shows the edit-group and assign-groups dialogs for the view model. While the view is active, it
 * handles two shared interactions. For each request it builds a content dialog from the request's
 * parameters. It keeps the primary button enabled only while the dialog's model reports that it
 * can save. It then answers with the model's result or with null.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.Services.FileNaming.Models;
using rallezo.ViewModels.Settings.File;
using rallezo.Views.Dialogs;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.File;

public partial class SectionNamingGroupsSettingsView : ReactiveUserControl<SectionNamingGroupsSettingsViewModel>
{
    public SectionNamingGroupsSettingsView()
    {
        InitializeComponent();

        this.WhenActivated(dispose =>
        {
            // Both registrations are disposed on deactivation, so the shared interactions stop
            // calling into this view once it is inactive.
            dispose(Interactions.Interactions.ShowEditSectionNamingGroupDialog.RegisterHandler(ShowEditGroupAsync));
            dispose(Interactions.Interactions.ShowAssignSectionNamingGroupsDialog.RegisterHandler(ShowAssignmentsAsync));
        });
    }

    /// <summary>
    /// Both dialogs are built here. Every button, default-button and sizing option is copied from
    /// the request, and the title is passed through DialogTitle.Create.
    /// </summary>
    private static FAContentDialog CreateDialog<T>(ContentDialogParamsModel<T> input, object content)
        where T : class
    {
        return new FAContentDialog
        {
            Title = DialogTitle.Create(input.Title),
            Content = content,
            PrimaryButtonText = input.PrimaryButtonText,
            SecondaryButtonText = input.SecondaryButtonText,
            CloseButtonText = input.CloseButtonText,
            IsPrimaryButtonEnabled = input.IsPrimaryButtonEnabled,
            IsSecondaryButtonEnabled = input.IsSecondaryButtonEnabled,
            DefaultButton = input.DefaultButton,
            FullSizeDesired = input.FullSizeDesired
        };
    }

    private async Task ShowEditGroupAsync(IInteractionContext<ContentDialogParamsModel<EditSectionNamingGroupDialogViewModel>,
        SectionNamingGroupData?> interaction)
    {
        var model = interaction.Input.Content;
        var dialogContent = new EditSectionNamingGroupDialogView { DataContext = model };
        var dialog = CreateDialog(interaction.Input, dialogContent);
        // The button takes its first state from IsValid, so it is correct before CanSave delivers
        // any value.
        dialog.IsPrimaryButtonEnabled = model.IsValid;

        // ObserveOn delivers each CanSave value on the main thread, where the dialog's property is
        // set.
        var subscription = model.CanSave.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(valid =>
        {
            dialog.IsPrimaryButtonEnabled = valid;
        });

        try
        {
            var result = await dialog.ShowAsync();
            // IsValid is checked again after the dialog closes. A result is produced only for the
            // primary button with a valid model. Any other button, or an invalid model, answers
            // null.
            interaction.SetOutput(result == FAContentDialogResult.Primary && model.IsValid ? model.GetResult() : null);
        }
        finally
        {
            // The subscription ends whether ShowAsync returns or throws, so later CanSave values
            // no longer reach the closed dialog.
            subscription?.Dispose();
        }
    }

    private async Task ShowAssignmentsAsync(IInteractionContext<ContentDialogParamsModel<AssignSectionNamingGroupsDialogViewModel>,
        System.Collections.Generic.IReadOnlyDictionary<Guid, Guid>?> interaction)
    {
        var model = interaction.Input.Content;
        var dialogContent = new AssignSectionNamingGroupsDialogView { DataContext = model };
        var dialog = CreateDialog(interaction.Input, dialogContent);
        dialog.IsPrimaryButtonEnabled = model.IsValid;

        var subscription = model.CanSave.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(valid =>
        {
            dialog.IsPrimaryButtonEnabled = valid;
        });

        try
        {
            var result = await dialog.ShowAsync();
            // This follows the same rule as the edit dialog. The answer is the model's
            // Guid-to-Guid map, or null when nothing is confirmed.
            interaction.SetOutput(result == FAContentDialogResult.Primary && model.IsValid ? model.GetResult() : null);
        }
        finally
        {
            subscription?.Dispose();
        }
    }
}
