/*
 * Answers the view model's CopyText interaction by putting its input text on the clipboard of the
 * control's top-level window, and keeps the handler registered only while the view is active.
 */
using System;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using rallezo.Lang;
using rallezo.ViewModels.Dialogs;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using Cursor = Avalonia.Input.Cursor;

namespace rallezo.Views.Dialogs;

public partial class AboutDialogView : ReactiveUserControl<AboutDialogViewModel>
{
    public AboutDialogView()
    {
        InitializeComponent();
        
        // The registration is disposed on deactivation, so activating the view again never stacks
        // duplicate handlers.
        this.WhenActivated((MultipleDisposable disposables) =>
        {
            var cv  = ViewModel;
            if (cv is null) return;

            cv.CopyText.RegisterHandler(async interaction =>
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(interaction.Input);
                }

                // Output is set even when no clipboard was found, so the caller's interaction
                // still completes.
                interaction.SetOutput(Unit.Default);
            }).DisposeWith(disposables);
        });
    }
}
