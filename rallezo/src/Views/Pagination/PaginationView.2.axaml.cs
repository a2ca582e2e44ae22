/*
 * Wires this view to three dialog interactions: while the view is active, each interaction is
 * answered by showing a FluentAvalonia ContentDialog around a view bound to the view model carried
 * in the request. Button texts, title, enabled states, default button and sizing are all copied
 * from the request's parameters. After the dialog closes, a primary-button result yields a value
 * read from the view model and any other outcome yields null. Two dialogs also let the view model
 * toggle the primary button while they are open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using FluentAvalonia.UI.Controls;
using rallezo.Controls;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.ViewModels.Pagination;
using ReactiveUI;

namespace rallezo.Views.Pagination;

public partial class PaginationView : ReactiveUserControl<PaginationViewModel>
{
    public PaginationView()
    {
        InitializeComponent();

        /* register custom content dialogs interactions */
        this.WhenActivated(d => d(Interactions.Interactions.ShowChooseImagePageSizeDialog.RegisterHandler(DoShowChooseImagePageSizeContentDialogAsync)));
        // Each registration returns a disposable handed to WhenActivated, so the handler is
        // attached only while the view is active and is removed when it deactivates.
        this.WhenActivated(d => d(Interactions.Interactions.ShowMissingWorkDetailsDialog.RegisterHandler(DoShowMissingWorkDetailsContentDialogAsync)));
        this.WhenActivated(d => d(Interactions.Interactions.ShowChoosePdfPagesDialog.RegisterHandler(DoShowChoosePdfPagesContentDialogAsync)));
    }

    /// <summary>
    /// Answers the page-size request with the view model's PageSize if the primary button closed
    /// the dialog, or null otherwise.
    /// </summary>
    private async Task DoShowChooseImagePageSizeContentDialogAsync(IInteractionContext<ContentDialogParamsModel<ChooseImagePageSizeViewModel>, Domain.Entities.ImagePageSize?> interaction)
    {
        var viewModel = interaction.Input.Content;
        var view = new ChooseImagePageSizeView
        {
            DataContext = viewModel
        };
        // ShowAsync completes only when the dialog closes; its result tells which button or
        // dismissal ended it.
        var result = await new ContentDialog
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            SecondaryButtonText = interaction.Input.SecondaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = interaction.Input.Title,
            Content = view,
            IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
            IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
            DefaultButton = interaction.Input.DefaultButton,
            FullSizeDesired = interaction.Input.FullSizeDesired
        }.ShowAsync();

        // For example, a primary press returns the chosen PageSize, while Close, Secondary or a
        // dismissal each give null.
        Domain.Entities.ImagePageSize? selectedPresetTemplate =
            result == ContentDialogResult.Primary ? viewModel.PageSize : null;
        interaction.SetOutput(selectedPresetTemplate);
    }

    /// <summary>
    /// Answers the work-details request with the WorkModel built by the view model, or null when
    /// the dialog is not accepted.
    /// </summary>
    private async Task DoShowMissingWorkDetailsContentDialogAsync(
        IInteractionContext<ContentDialogParamsModel<MissingWorkDetailsViewModel>, Services.FileNaming.Models.WorkModel?> interaction)
    {
        MissingWorkDetailsViewModel viewModel = interaction.Input.Content;
        var view = new MissingWorkDetailsView
        {
            DataContext = viewModel
        };

        var contentDialog = new ContentDialog()
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            SecondaryButtonText = interaction.Input.SecondaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = interaction.Input.Title,
            Content = view,
            IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
            IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
            DefaultButton = interaction.Input.DefaultButton,
            FullSizeDesired = interaction.Input.FullSizeDesired
        };

        // Each value CanSave emits overrides the IsPrimaryButtonEnabled taken from the request, so
        // saving is possible only while the view model allows it.
        viewModel.CanSave.Subscribe(canSave => contentDialog.IsPrimaryButtonEnabled = canSave);

        // GetWork is awaited only after a primary close; on any other result it is never called
        // and the output is null.
        var result =
            await contentDialog.ShowAsync() ==
            ContentDialogResult.Primary ? await viewModel.GetWork() : null;

        interaction.SetOutput(result);
    }

    /// <summary>
    /// Answers the PDF-page request with the view model's selected page indices, or null when the
    /// dialog is not accepted.
    /// </summary>
    private async Task DoShowChoosePdfPagesContentDialogAsync(IInteractionContext<ContentDialogParamsModel<ChoosePdfPagesViewModel>, IEnumerable<int>?> interaction)
    {
        var viewModel = interaction.Input.Content;
        var view = new ChoosePdfPagesView
        {
            DataContext = viewModel
        };

        var contentDialog = new ContentDialog
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            SecondaryButtonText = interaction.Input.SecondaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = interaction.Input.Title,
            Content = view,
            IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
            IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
            DefaultButton = interaction.Input.DefaultButton,
            FullSizeDesired = interaction.Input.FullSizeDesired
        };

        // CanInsert drives the primary button the same way CanSave does for the work-details
        // dialog.
        viewModel.CanInsert.Subscribe(canInsert => contentDialog.IsPrimaryButtonEnabled = canInsert);

        // SelectedPageIndices is read after the dialog closes, so it reflects the selection the
        // user left in place.
        var result = await contentDialog.ShowAsync() == ContentDialogResult.Primary ? viewModel.SelectedPageIndices : null;
        interaction.SetOutput(result);
    }
}
