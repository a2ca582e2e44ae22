/*
 * Code-behind for the pagination screen that turns keyboard shortcuts into view-model actions and
 * answers three view-model interactions with content dialogs. Shortcuts are caught on the whole
 * control before they reach the focused child, while the go-to-page box has its own Enter/Escape
 * handler. Page commands and jumps act on whichever page-hosting control is visible at that
 * moment, found by searching the visual tree for a control that has pages attached through
 * PageSelectionBehavior. Each dialog handler binds a new view to the interaction's view model,
 * copies the button settings, waits for the dialog, and gives a result only for the primary
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using ReactiveUI.Avalonia;
using rallezo.Behaviors;
using rallezo.Domain.Entities;
using rallezo.Interactions;
using rallezo.Services.FileNaming.Models;
using rallezo.ViewModels.Pagination;
using rallezo.Views.Dialogs;

namespace rallezo.Views.Pagination
{
    public partial class PaginationView : ReactiveUserControl<PaginationViewModel>
    {
        /// <summary>
        /// The three handlers are registered only while the view is active, and their registrations
        /// are disposed when it deactivates, so a hidden view does not answer the shared
        /// interactions.
        /// </summary>
        public PaginationView()
        {
            InitializeComponent();
            
            this.WhenActivated(d => d(Interactions.Interactions.ShowChooseImagePageSizeDialog.RegisterHandler(DoShowChooseImagePageSizeContentDialogAsync)));
            this.WhenActivated(d => d(Interactions.Interactions.ShowMissingWorkDetailsDialog.RegisterHandler(DoShowMissingWorkDetailsContentDialogAsync)));
            this.WhenActivated(d => d(Interactions.Interactions.ShowChoosePdfPagesDialog.RegisterHandler(DoShowChoosePdfPagesContentDialogAsync)));

            // Tunnel routing runs this handler before any focused descendant, such as the page
            // viewer or a text box, sees the key. Setting Handled stops the key from reaching that
            // child.
            AddHandler(
                KeyDownEvent,
                OnShortcutKeyDown,
                Avalonia.Interactivity.RoutingStrategies.Tunnel,
                false
            );

            // Enter in the box jumps to the typed page, Escape hands focus back to the viewer.
            // The handler is attached to the box itself, so it only sees keys typed there.
            GoToPageBox.KeyDown += OnGoToPageKeyDown;
        }
        
        private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
        {
            // Command is the modifier on macOS and Control elsewhere, the same split as the
            // OnPlatform duplicate hot key in the markup.
            var mod = OperatingSystem.IsMacOS()
                ? KeyModifiers.Meta
                : KeyModifiers.Control;

            var vm = ViewModel;
            // Shift is masked out, so the remaining modifiers must be exactly the platform
            // modifier. For example, Ctrl+Shift+N passes with shift true, while Ctrl+Alt+N and a
            // plain N return here.
            if (vm == null || (e.KeyModifiers & ~KeyModifiers.Shift) != mod)
                return;

            var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

            // Without Shift: 1 → thumbnails view, 2 → booklet view, G → go-to-page box.
            switch (e.Key)
            {
                // The when guard covers both keys of the or-pattern, so Ctrl+Shift+1 matches
                // neither display-mode case.
                case Key.D1 or Key.NumPad1 when !shift:
                {
                    vm.CurrentDisplayMode = PaginationDisplayMode.Single;
                    e.Handled = true;
                    return;
                }
                case Key.D2 or Key.NumPad2 when !shift:
                {
                    vm.CurrentDisplayMode = PaginationDisplayMode.Booklet;
                    e.Handled = true;
                    return;
                }
                case Key.G when !shift:
                    // When the box is disabled (it is bound to the files having items), the case
                    // breaks to the command lookup. G without Shift maps to null there, so the key
                    // stays unhandled.
                    if (GoToPageBox.IsEffectivelyEnabled)
                    {
                        // SelectAll makes the next typed number replace whatever was left in the
                        // box.
                        GoToPageBox.Focus(NavigationMethod.Tab);
                        GoToPageBox.SelectAll();
                        e.Handled = true;
                        return;
                    }
                    break;
            }


            // Otherwise, dispatch to a per-page action against the focused page.
            ICommand? cmd = e.Key switch
            {
                Key.OemOpenBrackets when !shift => vm.AddLeftFoldoutCommand,
                Key.OemCloseBrackets when !shift => vm.AddRightFoldoutCommand,
                Key.F when shift => vm.RemovePageFoldoutCommand,
                Key.N when shift => vm.InsertBlankPageForTurnCommand,
                Key.O when shift => vm.InsertPagesFromPdfCommand,
                Key.I when shift => vm.InsertPageFromImageCommand,
                _ => null
            };

            // Keys that match no command stay unhandled and keep travelling to other handlers.
            if (cmd == null)
                return;

            // The key is consumed as soon as it matches a command, even if no page is focused or
            // the command refuses to run.
            e.Handled = true;

            // Resolve the action against the focused page of the visible page viewer.
            if (PagesGrid() is { } grid)
            {
                // The focused page index is the command parameter. Only a non-negative index is
                // passed, and only after CanExecute accepts that same index.
                var idx = PageSelectionBehavior.FocusedPageIndex(grid);
                if (idx >= 0 && cmd.CanExecute(idx))
                    cmd.Execute(idx);
            }
        }

        /// <summary>
        /// On Enter, parses the number typed into <see cref="GoToPageBox"/> and moves the visible page viewer
        /// to that page. The box is cleared after a successful jump. Non-numeric or out-of-range input leaves
        /// the viewer untouched and just re-selects the text for a retry; pages are counted from 1 per the UI,
        /// but the viewer is 0-indexed. On Escape, keyboard focus goes back to the viewer.
        /// </summary>
        private void OnGoToPageKeyDown(object? sender, KeyEventArgs e)
        {
            // All other keys go through to the text box so digits can be typed.
            if (e.Key is not (Key.Enter or Key.Escape))
                return;

            // With no visible viewer, Enter and Escape are left unhandled as well.
            if (PagesGrid() is not { } grid)
                return;

            e.Handled = true;

            if (e.Key == Key.Escape)
            {
                grid.Focus(NavigationMethod.Tab);
                return;
            }

            // Example: " 12 " is trimmed to "12" and requested as index 11. Empty or non-numeric
            // text fails TryParse and is never sent to GoTo.
            if (int.TryParse(GoToPageBox.Text?.Trim(), out var page) &&
                PageSelectionBehavior.GoTo(grid, page - 1))
            {
                GoToPageBox.Text = "";
            }
            else
            {
                GoToPageBox.SelectAll();
            }
        }

        /// <summary>
        /// Locates the currently visible control hosting the pages in this view.
        /// </summary>
        private Control? PagesGrid() =>
            this.GetVisualDescendants().OfType<Control>()
                .FirstOrDefault(c => PageSelectionBehavior.GetPages(c) != null && c.IsEffectivelyVisible);
        
            /// <summary>
            /// Answers the image page-size interaction with the page size from the view model, or
            /// null when the dialog is not confirmed.
            /// </summary>
            private async Task DoShowChooseImagePageSizeContentDialogAsync(IInteractionContext<ContentDialogParamsModel<ChooseImagePageSizeViewModel>, ImagePageSize?> interaction)
        {
            var viewModel = interaction.Input.Content;

            var view = new ChooseImagePageSizeView
            {
                DataContext = viewModel
            };

            // Every button and layout setting is taken from the interaction input, so the caller
            // decides the labels and which buttons are enabled.
            var dialog = new FAContentDialog
            {
                PrimaryButtonText = interaction.Input.PrimaryButtonText,
                SecondaryButtonText = interaction.Input.SecondaryButtonText,
                CloseButtonText = interaction.Input.CloseButtonText,
                Title = DialogTitle.Create(interaction.Input.Title),
                Content = view,
                IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
                IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
                DefaultButton = interaction.Input.DefaultButton,
                FullSizeDesired = interaction.Input.FullSizeDesired
            };

            var result = await dialog.ShowAsync();

            // Secondary, Close and any other dismissal all produce null, so the caller cannot tell
            // them apart.
            var selectedPageSize = (result == FAContentDialogResult.Primary)
                ? viewModel.PageSize
                : (ImagePageSize?)null;

            interaction.SetOutput(selectedPageSize);
        }

        /// <summary>
        /// Answers the missing-work-details interaction with a WorkModel built by the view model,
        /// or null when the dialog is not confirmed.
        /// </summary>
        private async Task DoShowMissingWorkDetailsContentDialogAsync(IInteractionContext<ContentDialogParamsModel<MissingWorkDetailsViewModel>, WorkModel> interaction)
        {
            var viewModel = interaction.Input.Content;

            var view = new MissingWorkDetailsView
            {
                DataContext = viewModel
            };

            var dialog = new FAContentDialog
            {
                PrimaryButtonText = interaction.Input.PrimaryButtonText,
                SecondaryButtonText = interaction.Input.SecondaryButtonText,
                CloseButtonText = interaction.Input.CloseButtonText,
                Title = DialogTitle.Create(interaction.Input.Title),
                Content = view,
                IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
                IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
                DefaultButton = interaction.Input.DefaultButton,
                FullSizeDesired = interaction.Input.FullSizeDesired
            };

            // The primary button follows whether the entered details can be saved.
            viewModel.CanSave.Subscribe(canSave => dialog.IsPrimaryButtonEnabled = canSave);

            // The primary button's initial state comes from the input, and after that it is
            // overwritten by every CanSave value.
            var result = await dialog.ShowAsync();

            // GetWork is awaited only after the dialog has closed with the primary button, so a
            // cancelled dialog never builds a work.
            var selectedWorkModel = result == FAContentDialogResult.Primary
                ? await viewModel.GetWork()
                : null;

            interaction.SetOutput(selectedWorkModel);
        }
        
        /// <summary>
        /// Answers the PDF page-choice interaction with the page indices the user chose, or null
        /// when the dialog is not confirmed.
        /// </summary>
        private async Task DoShowChoosePdfPagesContentDialogAsync(IInteractionContext<ContentDialogParamsModel<ChoosePdfPagesViewModel>, IEnumerable<int>?> interaction)
        {
            var viewModel = interaction.Input.Content;

            var view = new ChoosePdfPagesView
            {
                DataContext = viewModel
            };

            var dialog = new FAContentDialog
            {
                PrimaryButtonText = interaction.Input.PrimaryButtonText,
                SecondaryButtonText = interaction.Input.SecondaryButtonText,
                CloseButtonText = interaction.Input.CloseButtonText,
                Title = DialogTitle.Create(interaction.Input.Title),
                Content = view,
                IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
                IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
                DefaultButton = interaction.Input.DefaultButton,
                FullSizeDesired = interaction.Input.FullSizeDesired
            };

            // The primary button follows whether the chosen pages can be inserted.
            viewModel.CanInsert.Subscribe(canInsert => dialog.IsPrimaryButtonEnabled = canInsert);

            var result = await dialog.ShowAsync();

            // The view model's SelectedPageIndices are passed on exactly as they are when the
            // dialog closes.
            var selectedPageIndices = result == FAContentDialogResult.Primary
                ? viewModel.SelectedPageIndices
                : null;

            // The output is always set, with null for every non-primary result, so the waiting
            // caller always gets an answer.
            interaction.SetOutput(selectedPageIndices);
        }
    }
}
