/*
 * Places a string handed over by the CopyCanvasObjectModel interaction on the clipboard under a
 * custom application format. The handler is registered only while the view is active and reaches
 * the clipboard through the desktop main window.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using ReactiveUI.Avalonia;
using rallezo.Controls;
using rallezo.ViewModels.Editor;
using ReactiveUI;
using Avalonia.Xaml.Interactivity;
using rallezo.Behaviors;
using rallezo.Interactions;

namespace rallezo.Views.Editor;

public partial class EditorView : ReactiveUserControl<EditorViewModel>
{
    public EditorView()
    {
        InitializeComponent();
        this.WhenActivated(d =>
        {
            // Passing the registration to d disposes it when the view deactivates, so the handler
            // is only registered while the view is active.
            d(Interactions.Interactions.CopyCanvasObjectModel.RegisterHandler(CopyCanvasObjectModelAsync));
        });
    }

    private async Task CopyCanvasObjectModelAsync(IInteractionContext<string, Unit> interaction)
    {
        // Output is set first, so the interaction still gets a result when a later check returns
        // early.
        interaction.SetOutput(Unit.Default);

        if (ViewModel is null)
        {
            return;
        }

        // The top level is looked up only through a classic desktop lifetime's main window.
        var topLevel = TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow)!;
        if (topLevel is null)
        {
            return;
        }

        var clipboard = topLevel.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        var format = DataFormat.CreateStringApplicationFormat("x-rallezo-canvasobjects.json");
        var data = new DataTransfer();

        // The interaction's input string becomes the item's content under the custom format.
        var fileItem = DataTransferItem.Create(format, interaction.Input);

        data.Add(fileItem);
        await clipboard!.SetDataAsync(data);
    }
}
