/*
 * Closes this dialog when its view model's save or cancel command emits, and lets callers close it
 * through ICloseable.
 */
using System;
using System.Reactive;
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using rallezo.Interfaces;
using rallezo.ViewModels;
using ReactiveUI;

namespace rallezo.Views;

#pragma warning disable CS1591
public partial class DialogWindow : ReactiveWindow<DialogWindowViewModel>, ICloseable
{
    public DialogWindow()
    {
        InitializeComponent();

        // Each emitted value becomes the dialog result; passing the subscription to d ends it on
        // deactivation.
        this.WhenActivated(d => d(ViewModel!.SaveCommand.Subscribe(Close)));
        this.WhenActivated(d => d(ViewModel!.CancelCommand.Subscribe(Close)));
    }

    void ICloseable.Close()
    {
        Close();
    }
}
#pragma warning restore CS1591
