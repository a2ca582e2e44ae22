/*
 * Code-behind for a ReactiveUI dialog window that loads its markup and can be closed through
 * ICloseable, which forwards to the window's own Close.
 */
using System;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Logging;
using rallezo.Interfaces;
using ICloseable = rallezo.Interfaces.ICloseable;
using rallezo.ViewModels;
using ReactiveUI.Avalonia;
using ReactiveUI;
using FluentAvalonia.UI.Windowing;

namespace rallezo.Views;

public partial class DialogWindow : ReactiveWindow<DialogWindowViewModel>, ICloseable
{
  public DialogWindow()
  {
    InitializeComponent();

    this.WhenActivated((Action<IDisposable> d) => {});

    this.WhenActivated((Action<IDisposable> disposable) =>
    {
      disposable(ViewModel!.SaveCommand.Subscribe(Close));
      disposable(ViewModel!.CancelCommand.Subscribe(Close));
    });
  }

  /// <summary>
  /// Explicit, so callers holding only an ICloseable can close the dialog.
  /// </summary>
  void ICloseable.Close()
  {
    this.Close();
  }
}
