/*
 * Shows FluentAvalonia content dialogs for ReactiveUI interactions. Each handler reads a
 * ContentDialogParamsModel input and builds an FAContentDialog from its texts, title, content and
 * button settings. It then awaits ShowAsync and returns the pressed button, or a value derived
 * from it, through SetOutput. The password and diagnostics dialogs also take primary-button
 * enablement from an observable on their view model, so that button follows the model's validation
 * while the dialog is open.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Windowing;
using rallezo.Controls;
using rallezo.Converters;
using rallezo.Interactions;
using rallezo.ViewModels;
using rallezo.ViewModels.Dialogs;
using rallezo.Views.Dialogs;
using ReactiveUI;

namespace rallezo.Views;

public partial class MainWindow : ReactiveAppWindow<MainWindowViewModel>
{ 
    /// <summary>
    /// The content view gets the download view model as DataContext, and the button result is
    /// passed back unchanged.
    /// </summary>
    private async Task OnDownloadDialogInteraction(IInteractionContext<ContentDialogParamsModel<DownloadDialogViewModel>, FAContentDialogResult?> interaction) 
    { 
        var dialog = new FAContentDialog
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = DialogTitle.Create(interaction.Input.Title),
            Content = new DownloadDialogView { DataContext = interaction.Input.Content },
            IsPrimaryButtonEnabled = false,
            DefaultButton = interaction.Input.DefaultButton
        };
        
        // ShowAsync completes only when the dialog closes, so SetOutput runs once with the button
        // that closed it.
        var result = await dialog.ShowAsync();
        
        interaction.SetOutput(result);
    }
    
    /// <summary>
    /// Completes with the entered password when Primary is pressed, and with null for any other way
    /// of closing.
    /// </summary>
    private async Task OnPdfPasswordDialogInteraction(IInteractionContext<ContentDialogParamsModel<PdfPasswordDialogViewModel>, string?> interaction) 
    { 
        var input = interaction.Input.Content;
        
        var dialog = new FAContentDialog
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = DialogTitle.Create(interaction.Input.Title),
            Content = new PdfPasswordDialogView { DataContext = input },
            IsPrimaryButtonEnabled = false,
            DefaultButton = FAContentDialogButton.Primary
        };

        // CanOpen switches the primary button on and off while the dialog is open. The using
        // declaration disposes the subscription when the method returns, which is after ShowAsync
        // has completed.
        using var beforeClosed = input
            .CanOpen
            .Subscribe(canSave => dialog.IsPrimaryButtonEnabled = canSave);
        
        var result = await dialog.ShowAsync();

        interaction.SetOutput(result == FAContentDialogResult.Primary 
            ? input.Password
            : null);
    }

    private async Task OnProtectedFileInteraction(IInteractionContext<ContentDialogParamsModel<ProtectedFileDialogViewModel>, FAContentDialogResult?> interaction) 
    { 
        // Primary is always enabled here, while the secondary button follows the flag in the
        // input.
        var dialog = new FAContentDialog
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            SecondaryButtonText = interaction.Input.SecondaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = DialogTitle.Create(interaction.Input.Title),
            Content = new ProtectedFileDialogView { DataContext = interaction.Input.Content },
            IsPrimaryButtonEnabled = true,
            IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
            DefaultButton = interaction.Input.DefaultButton
        };
        
        var result = await dialog.ShowAsync();
        
        interaction.SetOutput(result);
    }

    private async Task OnContentDialogInteraction(IInteractionContext<ContentDialogParamsModel<object>, FAContentDialogResult?> interaction)
    {
        // PlainText and any other value not listed get an empty icon name. The brush switch below
        // gives them a transparent brush, and ShowIcon hides the icon for PlainText.
        var icon = interaction.Input.DialogType switch
        {
            DialogType.Error => "mdi-alert-circle",
            DialogType.Warning => "mdi-alert",
            DialogType.Information => "mdi-information",
            DialogType.Success => "mdi-check-circle",
            _ => ""
        };

        // Each brush is looked up for the current theme variant and falls back to black when the
        // resource is missing. A resource that is found must be a SolidColorBrush, or the cast
        // throws.
        var successIconBrush = this.TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var successIconColor) ? (SolidColorBrush)successIconColor! : new SolidColorBrush(Colors.Black);
        var errorIconBrush = this.TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var errorIconColor) ? (SolidColorBrush)errorIconColor! : new SolidColorBrush(Colors.Black);
        var warningIconBrush = this.TryFindResource("SystemFillColorCautionBrush", ActualThemeVariant, out var warningIconColor) ? (SolidColorBrush)warningIconColor! : new SolidColorBrush(Colors.Black);
        var informationIconBrush = this.TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var infoIconColor) ? (SolidColorBrush)infoIconColor! : new SolidColorBrush(Colors.Black);

        var tmpIconColor = interaction.Input.DialogType switch
        {
            DialogType.Error => errorIconBrush,
            DialogType.Warning => warningIconBrush,
            DialogType.Information => informationIconBrush,
            DialogType.Success => successIconBrush,
            _ => new SolidColorBrush(Colors.Transparent)
        };

        var titleViewModel = new ContentDialogTitleViewModel
        {
            Title = interaction.Input.Title,
            Icon = icon,
            IconColor = tmpIconColor,
            ShowIcon = interaction.Input.DialogType != DialogType.PlainText
        };

        var titleControl = new ContentDialogTitleView
        {
            DataContext = titleViewModel
        };

        // The diagnostics view model is taken from the input content's DataContext when the content
        // is a StyledElement bound to a SendDiagnosticsDialogViewModel. Otherwise it stays null.
        var diagnosticsViewModel = (interaction.Input.Content as StyledElement)?.DataContext as SendDiagnosticsDialogViewModel;

        var dialog = new FAContentDialog
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            SecondaryButtonText = interaction.Input.SecondaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = titleControl,
            Content = interaction.Input.Content,
            IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
            IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
            DefaultButton = interaction.Input.DefaultButton,
            FullSizeDesired = interaction.Input.FullSizeDesired
        };

        // Only the diagnostics case ties the primary button to the model. Every other dialog keeps
        // the IsPrimaryButtonEnabled value from the input.
        if (diagnosticsViewModel is not null)
        {
            diagnosticsViewModel
                .CanSave
                .Subscribe((canSave) =>
                {
                    // Each emitted CanSave value overrides the initial enablement taken from the
                    // input.
                    dialog.IsPrimaryButtonEnabled = canSave;
                });
        }

        var result = await dialog.ShowAsync();
        
        interaction.SetOutput(result);
    }
}
