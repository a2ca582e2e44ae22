/*
 * The main window's code-behind: while the window is active it answers five ReactiveUI
 * interactions by opening FluentAvalonia content dialogs or the platform file picker, keeps the
 * title bar layout in step with the window size and the routed page's title, and lets the user
 * drag the window by its title strip. The dialog handlers share a pattern: look up theme brushes
 * with a black fallback, build a ContentDialogTitleViewModel bound to a ContentDialogTitleView,
 * show the dialog and hand its result back through SetOutput. Only the plain content dialog is
 * guarded against overlap, through _isDisplayingContentDialog. Closing the window also shuts down
 * NLog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using FluentAvalonia.Styling;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using rallezo.Interactions;
using rallezo.ViewModels;
using rallezo.ViewModels.Dialogs;
using rallezo.Views.Dialogs;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace rallezo.Views;

public partial class MainWindow : Controls.ReactiveAppWindow<MainWindowViewModel>
{
  public MainWindow()
  {
    InitializeComponent();

    // Each handler registration is passed to WhenActivated's disposal callback, so it is removed
    // when the window deactivates and registered again on the next activation; while the window is
    // inactive these handlers do not answer the interactions.
    this.WhenActivated(d => d(rallezo.Interactions.Interactions.ShowContentDialog.RegisterHandler(DoShowContentDialogAsync)));
    this.WhenActivated(d => d(rallezo.Interactions.Interactions.ShowLoadingDialog.RegisterHandler(DoShowLoadingDialogAsync)));
    this.WhenActivated(d => d(rallezo.Interactions.Interactions.ShowSendDiagnosticsDialog.RegisterHandler(DoShowSendDiagnosticsDialogAsync)));
    this.WhenActivated(d => d(rallezo.Interactions.Interactions.ShowFilePicker.RegisterHandler(DoShowFilePickerAsync)));
    this.WhenActivated(d => d(rallezo.Interactions.Interactions.ShowCheckoutProgressDialog.RegisterHandler(DoShowCheckoutProgressDialogAsync)));
    // Resizing or maximising changes the effective viewport, which can move the button panel and
    // so the space left for both titles.
    this.EffectiveViewportChanged += Window_EffectiveViewportChanged;
    // Watching the whole chain down to the current page's Title means that a new view model, a new
    // router, navigation to another page or a retitled page all recompute the layout, since a
    // longer page title moves PageTitle's right edge.
    this.WhenAnyValue(x => x.ViewModel, x => x.ViewModel!.Router, x => x.ViewModel!.Router.CurrentViewModel, x => x.ViewModel!.Router.CurrentViewModel.Title).Subscribe(x =>
    {
      this.ApplicationTitle.IsVisible = this.ShowApplicationTitle();
      this.PageTitle.MaxWidth = this.GetPageTitleMaxWidth();
    });
  }

  private readonly IServiceProvider _serviceProvider;
  /// <summary>
  /// Set while DoShowContentDialogAsync has a dialog open; a second request arriving meanwhile gets
  /// ContentDialogResult.None at once instead of a stacked dialog.
  /// </summary>
  private bool _isDisplayingContentDialog = false;

  protected override void OnOpened(EventArgs e)
  {
    base.OnOpened(e);

    // Mica is tried only on Windows 11 and never under the high contrast theme.
    if (IsWindows11 && ActualThemeVariant != FluentAvaloniaTheme.HighContrastTheme)
    {
      TryEnableMicaEffect();
    }
  }

  protected override void OnClosed(EventArgs e)
  {
    base.OnClosed(e);

    // Finally, cleanup NLog if the app itself is shutting down
    // This could be app-wide shutdown, or due to the windows shutting down
    LogManager.Shutdown();
  }

  #region Title layout

  private void Window_EffectiveViewportChanged(object? sender, EffectiveViewportChangedEventArgs e)
  {
    ApplicationTitle.IsVisible = ShowApplicationTitle();
    PageTitle.MaxWidth = GetPageTitleMaxWidth();
  }

  private bool ShowApplicationTitle()
  {
    // The application title is hidden when it comes within 8 pixels of the right button panel;
    // e.g. panel left 600 and title right 595 gives 592 <= 595, so hidden. The != 0 test skips the
    // check while the title has no layout yet and its bounds are still zero.
    if (RightButtonsPanel.Bounds.Left - 8 <= ApplicationTitle.Bounds.Right && ApplicationTitle.Bounds.Right != 0)
    {
      return false;
    }

    // The same 8-pixel margin applies on the left: page title right 400 and application title left
    // 405 gives 408 >= 405, so hidden. A zero left edge again means no layout yet.
    if (PageTitle.Bounds.Right + 8 >= ApplicationTitle.Bounds.Left && ApplicationTitle.Bounds.Left != 0)
    {
      return false;
    }

    return true;
  }

  private double GetPageTitleMaxWidth()
  {
    // A zero left edge means the button panel has not been laid out, so no limit is applied yet.
    if (RightButtonsPanel.Bounds.Left == 0)
    {
      return double.MaxValue;
    }

    // Keeps 44 pixels clear before the button panel; e.g. a panel left edge of 700 gives a maximum
    // width of 656.
    return RightButtonsPanel.Bounds.Left - 44;
  }

  #endregion

  #region Theme

  private void OnActualThemeVariantChanged(object? sender, EventArgs e)
  {
    if (IsWindows11)
    {
      if (ActualThemeVariant != FluentAvaloniaTheme.HighContrastTheme)
      {
        TryEnableMicaEffect();
      }
      else
      {
        // Under high contrast both local values are cleared so that the theme's styles supply the
        // background again.
        this.ClearValue(BackgroundProperty);
        this.ClearValue(TransparencyBackgroundFallbackProperty);
      }
    }
  }

  private void TryEnableMicaEffect()
  {
  }

  #endregion

  #region Title bar drag

  /// <summary>
  /// Begins manual drag of the window when the user presses the left button
  /// anywhere on the title strip, provided the origin isn't an interactive
  /// control (menu, button, textbox, selector, etc.).
  /// </summary>
  private void TitleBarHost_PointerPressed(object? sender, PointerPressedEventArgs e)
  {
    // Only engage on the primary (left) button. PointerPressedEventArgs
    // carries all button state, so a right-click or scroll press won't
    // start a window move.
    if (sender is not Visual source || !e.GetCurrentPoint(source).Properties.IsLeftButtonPressed)
    {
      return;
    }

    // Double-click/tap on the title is conventionally maximise/restore, not
    // move.
    if (e.ClickCount > 1)
    {
      return;
    }

    // e.Source is the element actually hit, which may sit deeper than the sender, so the test
    // starts there rather than at the title strip.
    if (IsInteractive(e.Source as Visual))
    {
      return; // let menus/buttons handle their own input
    }

    // Marking the press handled before BeginMoveDrag keeps it from reaching other handlers along
    // the route; the move itself is then run by the system window manager.
    e.Handled = true;
    BeginMoveDrag(e);
  }

  /// <summary>
   /// Walks up the visual tree from the pointer's hit target and
   /// reports whether any element along the way is an InputElement that both
   /// IsHitTestVisible and Focusable. These are the controls that should keep
   /// their own Click (and their own hover/pressed visuals) rather than
   /// initiate a window move — buttons, menu items, etc.
   /// </summary>
   private static bool IsInteractive(Visual? origin)
  {
    if (origin is null)
    {
      return false;
    }

    // Prepend puts the hit element itself first, so a button hit directly counts as well as one
    // found among its ancestors.
    foreach (var ancestor in origin.GetVisualAncestors().Prepend(origin))
    {
      if (ancestor is InputElement input && input.IsHitTestVisible && input.Focusable)
      {
        return true;
      }
    }
    return false;
  }

  #endregion

  #region Interactions

  private async Task DoShowFilePickerAsync(
      IInteractionContext<FilePickerOpenOptions, IReadOnlyList<IStorageFile>?> interaction)
  {
    // Without a TopLevel there is no StorageProvider, so the caller receives null rather than a
    // list.
    if (TopLevel.GetTopLevel(this) is not { } topLevel)
    {
      interaction.SetOutput(null);
      return;
    }

    var files = await topLevel.StorageProvider.OpenFilePickerAsync(interaction.Input);
    interaction.SetOutput(files);
  }

  async private Task DoShowContentDialogAsync(IInteractionContext<ContentDialogParamsModel<string>, ContentDialogResult?> interaction)
  {
    // Only allow one dialog at a time
    if (_isDisplayingContentDialog)
    {
      interaction.SetOutput(ContentDialogResult.None);
      return;
    }

    // Signal that we are displaying it
    _isDisplayingContentDialog = true;

    // Unmatched types get an empty icon name; for None, ShowIcon below is also false, so no icon
    // is drawn.
    var icon = interaction.Input.DialogType switch
    {
      DialogType.Success => "mdi-check-circle",
      DialogType.Error => "mdi-alert-circle",
      DialogType.Warning => "mdi-alert",
      DialogType.Information => "mdi-information",
      _ => ""
    };

    // Each brush falls back to black when the theme has no resource with that key; a found
    // resource is cast, so it must be a SolidColorBrush.
    var successBrush = TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var success) ? (SolidColorBrush)success! : new SolidColorBrush(Colors.Black);
    var errorBrush = TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var error) ? (SolidColorBrush)error! : new SolidColorBrush(Colors.Black);
    var warningBrush = TryFindResource("SystemFillColorCautionBrush", ActualThemeVariant, out var warning) ? (SolidColorBrush)warning! : new SolidColorBrush(Colors.Black);
    var infoBrush = TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var info) ? (SolidColorBrush)info! : new SolidColorBrush(Colors.Black);

    var titleIconBrush = interaction.Input.DialogType switch
    {
      DialogType.Success => successBrush,
      DialogType.Error => errorBrush,
      DialogType.Warning => warningBrush,
      DialogType.Information => infoBrush,
      _ => new SolidColorBrush(Colors.Transparent)
    };

    // The title is a view with its own view model rather than a plain string, so an icon and its
    // colour can sit beside the text.
    var titleViewModel = new ContentDialogTitleViewModel
    {
      Title = interaction.Input.Title,
      Icon = icon,
      IconColor = titleIconBrush,
      ShowIcon = interaction.Input.DialogType != DialogType.None
    };

    var titleView = new ContentDialogTitleView
    {
      DataContext = titleViewModel
    };

    // Otherwise create a new one
    var cd = new ContentDialog
    {
      PrimaryButtonText = interaction.Input.PrimaryButtonText,
      SecondaryButtonText = interaction.Input.SecondaryButtonText,
      CloseButtonText = interaction.Input.CloseButtonText,
      Title = titleView,
      Content = interaction.Input.Content,
      IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
      IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
      DefaultButton = interaction.Input.DefaultButton,
      FullSizeDesired = interaction.Input.FullSizeDesired
    };

    // The flag is reset once the dialog closes or ShowAsync throws.
    ContentDialogResult result;
    try
    {
      // ShowAsync completes when the dialog closes, with the button that closed it.
      result = await cd.ShowAsync();
    }
    finally
    {
      // Reset flag
      _isDisplayingContentDialog = false;
    }

    interaction.SetOutput(result);
  }

  async private Task DoShowLoadingDialogAsync(
      IInteractionContext<LoadingDialogParamsModel, ContentDialogResult?> interaction)
  {
    var successBrush = TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var success) ? (SolidColorBrush)success! : new SolidColorBrush(Colors.Black);
    var errorBrush = TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var error) ? (SolidColorBrush)error! : new SolidColorBrush(Colors.Black);
    var neutralBrush = TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var neutral) ? (SolidColorBrush)neutral! : new SolidColorBrush(Colors.Black);

    var titleViewModel = new ContentDialogTitleViewModel
    {
      Title = interaction.Input.LoadingTitle,
      Icon = "",
      IconColor = (SolidColorBrush)neutralBrush,
      ShowIcon = false
    };

    var titleView = new ContentDialogTitleView { DataContext = titleViewModel };

    var contentViewModel = interaction.Input.Content;
    var contentView = new LoadingDialogContentView { DataContext = contentViewModel };

    var dialog = new ContentDialog
    {
      PrimaryButtonText = null,
      SecondaryButtonText = null,
      CloseButtonText = interaction.Input.CloseButtonText,
      Title = titleView,
      Content = contentView,
      IsPrimaryButtonEnabled = false,
      IsSecondaryButtonEnabled = false,
      DefaultButton = ContentDialogButton.Close,
      FullSizeDesired = false
    };

    // The dialog is shown without awaiting so that RunAction can run while it is open; showTask is
    // awaited only once the outcome is known.
    var showTask = dialog.ShowAsync();

    // The outcome picks the path: success with AutoCloseOnSuccess hides the dialog at once;
    // otherwise the title turns into a success or error title and the dialog stays until the user
    // presses Close, the only enabled button.
    var runResult = await contentViewModel.RunAction();

    if (runResult == LoadingResult.Success && interaction.Input.AutoCloseOnSuccess)
    {
      dialog.Hide();
      // After Hide the awaited result is the one the dialog reports for a programmatic hide, not a
      // button press.
      var hiddenResult = await showTask;
      interaction.SetOutput(hiddenResult);
      return;
    }

    if (runResult == LoadingResult.Success)
    {
      // The fields are changed on the same view model the open dialog's title view is bound to, so
      // no new dialog is built.
      titleViewModel.Title = interaction.Input.SuccessTitle;
      titleViewModel.Icon = "mdi-check-circle";
      titleViewModel.IconColor = (SolidColorBrush)successBrush;
      titleViewModel.ShowIcon = true;
    }
    else
    {
      titleViewModel.Title = interaction.Input.ErrorTitle;
      titleViewModel.Icon = "mdi-alert-circle";
      titleViewModel.IconColor = (SolidColorBrush)errorBrush;
      titleViewModel.ShowIcon = true;
    }

    var result = await showTask;

    interaction.SetOutput(result);
  }

  async private Task DoShowSendDiagnosticsDialogAsync(
          IInteractionContext<ContentDialogParamsModel<SendDiagnosticsDialogView>, ContentDialogResult?> interaction)
  {
    var icon = interaction.Input.DialogType switch
    {
      DialogType.Error => "mdi-alert-circle",
      DialogType.Warning => "mdi-alert",
      DialogType.Information => "mdi-information",
      DialogType.Success => "mdi-check-circle",
      _ => ""
    };

    var successBrush = TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var success) ? (SolidColorBrush)success! : new SolidColorBrush(Colors.Black);
    var errorBrush = TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var error) ? (SolidColorBrush)error! : new SolidColorBrush(Colors.Black);
    var warningBrush = TryFindResource("SystemFillColorCautionBrush", ActualThemeVariant, out var warning) ? (SolidColorBrush)warning! : new SolidColorBrush(Colors.Black);
    var infoBrush = TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var info) ? (SolidColorBrush)info! : new SolidColorBrush(Colors.Black);

    var titleIconBrush = interaction.Input.DialogType switch
    {
      DialogType.Error => errorBrush,
      DialogType.Warning => warningBrush,
      DialogType.Information => infoBrush,
      DialogType.Success => successBrush,
      _ => new SolidColorBrush(Colors.Transparent)
    };

    var titleViewModel = new ContentDialogTitleViewModel
    {
      Title = interaction.Input.Title,
      Icon = icon,
      IconColor = titleIconBrush,
      ShowIcon = interaction.Input.DialogType != DialogType.None
    };

    var titleView = new ContentDialogTitleView
    {
      DataContext = titleViewModel
    };

    // viewModel is null when the content's DataContext is not a SendDiagnosticsDialogViewModel;
    // the primary button then keeps the enabled state given in the input.
    var viewModel = interaction.Input.Content.DataContext as SendDiagnosticsDialogViewModel;

    var cd = new ContentDialog
    {
      PrimaryButtonText = interaction.Input.PrimaryButtonText,
      SecondaryButtonText = interaction.Input.SecondaryButtonText,
      CloseButtonText = interaction.Input.CloseButtonText,
      Title = titleView,
      Content = interaction.Input.Content,
      IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
      IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
      DefaultButton = interaction.Input.DefaultButton,
      FullSizeDesired = interaction.Input.FullSizeDesired
    };

    // While the dialog is open, CanSave drives whether the primary button can be pressed.
    viewModel?.CanSave.Subscribe(canSave =>
    {
      cd.IsPrimaryButtonEnabled = canSave;
    });

    var result = await cd.ShowAsync();

    interaction.SetOutput(result);
  }

  async private Task DoShowCheckoutProgressDialogAsync(
        IInteractionContext<CheckoutProgressDialogParamsModel, ContentDialogResult?> interaction)
  {
    var successBrush = TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var success) ? (SolidColorBrush)success! : new SolidColorBrush(Colors.Black);
    var errorBrush = TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var error) ? (SolidColorBrush)error! : new SolidColorBrush(Colors.Black);
    var neutralBrush = TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var neutral) ? (SolidColorBrush)neutral! : new SolidColorBrush(Colors.Black);

    var titleViewModel = new ContentDialogTitleViewModel
    {
      Title = interaction.Input.Title,
      Icon = "",
      IconColor = (SolidColorBrush)neutralBrush,
      ShowIcon = false
    };

    var titleView = new ContentDialogTitleView { DataContext = titleViewModel };

    // The dialog's content is bound to the caller's progress view model, so progress updates come
    // from that object and not from this handler.
    var contentView = new CheckoutProgressDialogView { DataContext = interaction.Input.DialogViewModel };

    // Cancel is the only button, so the dialog ends either by Cancel or by being hidden when the
    // operation ends.
    var dialog = new ContentDialog
    {
      PrimaryButtonText = interaction.Input.TranslationSource["Cancel"],
      CloseButtonText = null,
      Title = titleView,
      Content = contentView,
      DefaultButton = ContentDialogButton.Primary
    };

    // ContinueWith without options runs whether OperationTask succeeds, faults or is cancelled;
    // the continuation may run off the UI thread, so Hide is posted to the dispatcher.
    interaction.Input.OperationTask.ContinueWith(_ =>
    {
      Avalonia.Threading.Dispatcher.UIThread.Post(() =>
      {
        dialog.Hide();
      });
    });

    var result = await dialog.ShowAsync();

    // Primary button click triggers cancellation. An external dismiss
    // (programmatic Hide) leaves it untouched.
    if (result == ContentDialogResult.Primary)
    {
      interaction.Input.CancellationTokenSource.Cancel();
    }

    // A cancelled run still reports Primary here; what the cancellation did to the operation is
    // left to the caller through OperationTask.
    interaction.SetOutput(result);
  }

  #endregion
}
