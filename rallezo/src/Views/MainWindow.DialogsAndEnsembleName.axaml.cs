/*
 * Connects three view-model interactions to this window's dialog handlers and refits the ensemble
 * name whenever its area or the name itself is resized. Each Register method passes its
 * registration to the caller's callback, so the caller decides when to detach the handler.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using NLog;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Interactions;
using rallezo.ViewModels;
using rallezo.ViewModels.Dialogs;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using Size = System.Drawing.Size;

namespace rallezo.Views;

public partial class MainWindow : ReactiveAppWindow<MainWindowViewModel>
{
    private void RegisterPdfPasswordDialogHandler(
        Action<IDisposable> disposables)
    {
        // Disposing the handle that RegisterHandler returns unregisters the handler, so dropping
        // this handle would leave the handler attached for good.
        disposables.Invoke(Interactions.Interactions.ShowPdfPasswordDialog.RegisterHandler(
                DoShowPdfPasswordDialogAsync));
    }
    
    private void RegisterProtectedFileDialogHandler(
        Action<IDisposable> disposables)
    {
        disposables.Invoke(Interactions.Interactions.ShowProtectedFileDialog.RegisterHandler(
                DoShowProtectedFileDialogAsync));
    }
    
    private void RegisterAboutDialogHandler(
        Action<IDisposable> disposables)
    {
        disposables.Invoke(Interactions.Interactions.ShowAboutDialog.RegisterHandler(
                DoShowAboutDialogAsync));
    }
    
    /// <summary>
    /// Both size events lead to the same refit, because the available space and the name's own size
    /// can each change without the other.
    /// </summary>
    private void OnEnsembleNameContainerSizeChanged(
        object? sender,
        SizeChangedEventArgs e)
    {
        FitEnsembleName();
    }
    
    private void OnEnsembleNameSizeChanged(
        object? sender,
        SizeChangedEventArgs e)
    {
        FitEnsembleName();
    }
}
