/*
 * Hosts the app's main view and handles the window-level work around it. While the view is active,
 * the constructor registers one handler for each ReactiveUI interaction. Each handler builds a
 * FAContentDialog or picker from the interaction's input and always hands back an output, which is
 * null when nothing came of it. Most of these handlers queue through _messageTurn, so only one is
 * on screen at a time. Whenever the title bar's host or right-hand buttons resize, the ensemble
 * name is refitted, presses on empty title-bar space become window drags or double-click actions,
 * and a tunnelling key handler routes undo and redo gestures to the current navigation's commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentAvalonia.Styling;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Windowing;
using NLog;
using rallezo.Controls;
using rallezo.Interactions;
using rallezo.Services;
using rallezo.Services.CrossPlatform;
using rallezo.ViewModels;
using rallezo.ViewModels.Dialogs;
using rallezo.Views.Dialogs;
using ReactiveUI;

namespace rallezo.Views;

/// <summary>
/// Main application window - hosts the Frame when within Avalonia app context.
/// </summary>
public partial class MainWindow : ReactiveAppWindow<MainWindowViewModel>
{
	/// <summary>
	/// Resolves ICrossPlatformService each time the title bar is double-clicked.
	/// </summary>
	private readonly IServiceProvider _serviceProvider;

	// Lets only one dialog or picker be shown at a time; further requests wait for their turn.
	private readonly SemaphoreSlim _messageTurn = new(1, 1);

	public MainWindow(IServiceProvider serviceProvider)
	{
		InitializeComponent();

		_serviceProvider = serviceProvider;

		// Each registration lasts only while the view is activated. Disposing it on deactivation
		// stops the window from answering that interaction.
		this.WhenActivated(d => d(Interactions.Interactions.ShowContentDialog.RegisterHandler(DoShowContentDialogAsync)));
		this.WhenActivated(d => d(Interactions.Interactions.ShowLoadingDialog.RegisterHandler(DoShowLoadingDialogAsync)));
		this.WhenActivated(d => d(Interactions.Interactions.ShowSendDiagnosticsDialog.RegisterHandler(DoShowSendDiagnosticsDialogAsync)));
		this.WhenActivated(d => d(Interactions.Interactions.ShowFilePicker.RegisterHandler(DoShowFilePickerAsync)));
		this.WhenActivated(d => d(Interactions.Interactions.ShowFolderPicker.RegisterHandler(DoShowFolderPickerAsync)));
		this.WhenActivated(d => d(Interactions.Interactions.ShowCheckoutProgressDialog.RegisterHandler(DoShowCheckoutProgressDialogAsync)));
		this.WhenActivated(d => d(Interactions.Interactions.ShowPdfPasswordDialog.RegisterHandler(DoShowPdfPasswordDialogAsync)));
		this.WhenActivated(d => d(Interactions.Interactions.ShowProtectedFileDialog.RegisterHandler(DoShowProtectedFileDialogAsync)));
		this.WhenActivated(d => d(Interactions.Interactions.ShowAboutDialog.RegisterHandler(DoShowAboutDialogAsync)));

		// Tunnel routing lets the window see a key before the focused control does, which is why
		// the handler itself has to leave text boxes alone.
		AddHandler(KeyDownEvent, OnUndoRedoKeyDown, RoutingStrategies.Tunnel);

		// On macOS the native traffic lights occupy the window's left top corner; on Windows/Linux
		// there is no native chrome, so WindowIcon is shown instead.
		HelpMenu.Margin = OperatingSystem.IsMacOS() ? new Thickness(0) : new Thickness(0, 0, 138, 0);
		WindowIcon.IsVisible = !OperatingSystem.IsMacOS();

		// The start cell reserves room for the native traffic-light buttons, which are wider on macOS 26+.
		var hostMarginMac = OperatingSystem.IsMacOSVersionAtLeast(26) ? 90 : 78;
		if (OperatingSystem.IsMacOS())
		{
			TitleBarStart.Width = hostMarginMac;
		}

		// Falls back to 40 when no view model has been set yet.
		double height = ViewModel?.TitleBarHeight ?? 40;

		if (OperatingSystem.IsMacOS())
		{
			this.ExtendClientAreaToDecorationsHint = true;
		}

		// On macOS, -1 keeps the platform's default title bar height; on other systems the client
		// area reserves exactly the custom bar's height.
		ExtendClientAreaTitleBarHeightHint = OperatingSystem.IsMacOS() ? -1 : height;
		TitleBar.ExtendsContentIntoTitleBar = true;

		TitleBar.Height = height;

		// Either size change alters the room left for the name, so both trigger a refit.
		TitleBarHost.SizeChanged += (_, _) => FitEnsembleName();
		RightButtonsPanel.SizeChanged += (_, _) => FitEnsembleName();

		if (Application.Current != null)
		{
			// Keeps the Mica or high-contrast background choice in step with theme changes made
			// after the window is built.
			Application.Current.ActualThemeVariantChanged += OnActualThemeVariantChanged;
		}
	}

	/// <summary>
	/// The widest the ensemble name may become in the title bar.
	/// </summary>
	public const double EnsembleNameWidest = 160;

	/// <summary>
	/// The narrowest the ensemble name may become in the title bar.
	/// </summary>
	public const double EnsembleNameNarrowest = 24;

	private void FitEnsembleName()
	{
		// Skips the refit while the name is hidden or before the host has been laid out, since a
		// zero width would clamp the name to its narrowest.
		if (!EnsembleMenu.IsVisible || TitleBarHost.Bounds.Width == 0)
		{
			return;
		}

		// The undo/redo panel takes up room, including its right margin, only while it is visible.
		var startCellWidth = TitleBarStart.Bounds.Width;
		var autosaveIndicatorWidth = UndoRedoPanel.IsVisible ? UndoRedoPanel.Bounds.Width + UndoRedoPanel.Margin.Right : 0;
		// RightButtonsPanel's width includes the name's own width, so subtracting it leaves only
		// what the other right-hand items take.
		var restWidth = RightButtonsPanel.Bounds.Width - EnsembleName.Bounds.Width;

		// The name gets whatever room is left in the title bar, clamped to its permitted range.
		var room = EnsembleNameRoom(TitleBarHost.Bounds.Width - startCellWidth - autosaveIndicatorWidth - restWidth);
		// Example: host 600, start cell 78, undo panel 80 plus an 8 margin, and a 300-wide right
		// panel holding a 120-wide name. Then 600-78-88-180 = 254, less 8 gives 246, which is
		// clamped to 160.
		if (ShouldRefit(EnsembleName.MaxWidth, room))
		{
			EnsembleName.MaxWidth = room;
		}
	}

	/// <summary>
	/// Whether the ensemble name's MaxWidth should be updated from <paramref name="current"/> to
	/// <paramref name="widest"/>: when it changes by at least 2px, or when the new value is one of
	/// the range limits.
	/// </summary>
	public static bool ShouldRefit(double current, double widest)
	{
		// Examples: current 100 with widest 101 gives false, because the change is under 2px and
		// 101 is no limit. Current 159 with widest 160 gives true, because 160 is the widest
		// limit. Equal values always give false.
		return widest != current
			&& (Math.Abs(widest - current) >= 2 || (widest == EnsembleNameWidest || widest == EnsembleNameNarrowest));
	}

	/// <summary>
	/// Turns the room left in the title bar into the ensemble name's width: less an 8px gap, clamped
	/// from <see cref="EnsembleNameNarrowest"/> to <see cref="EnsembleNameWidest"/> and floored to a
	/// whole point.
	/// </summary>
	public static double EnsembleNameRoom(double room)
	{
		// Examples: room 300 becomes 292 and is clamped to 160; room 20 becomes 12 and is raised
		// to 24; room 100.7 becomes 92.7 and is floored to 92.
		return Math.Floor(Math.Clamp(room - 8, EnsembleNameNarrowest, EnsembleNameWidest));
	}

	private async Task DoShowFilePickerAsync(IInteractionContext<FilePickerOpenOptions, IReadOnlyList<IStorageFile>> interaction)
	{
		// Starts as null, so a picker that throws still sets a null output in the finally block.
		IReadOnlyList<IStorageFile>? result = null;

		try
		{
			// Waits until any dialog or picker holding _messageTurn has closed.
			await _messageTurn.WaitAsync();
			result = await ShowFilePickerAsync(interaction.Input);
		}
		finally
		{
			// Releases the turn before setting the output, so the next waiting dialog can open
			// whatever the caller does with the result.
			_messageTurn.Release();
			interaction.SetOutput(result);
		}
	}

	/// <summary>
	/// The picker options come straight from the view model, and the platform storage provider's
	/// result is passed back unchanged.
	/// </summary>
	private Task<IReadOnlyList<IStorageFile>> ShowFilePickerAsync(FilePickerOpenOptions options) =>
		StorageProvider.OpenFilePickerAsync(options);

	private Task<IReadOnlyList<IStorageFolder>> ShowFolderPickerAsync(FolderPickerOpenOptions options) =>
		StorageProvider.OpenFolderPickerAsync(options);

	private async Task DoShowFolderPickerAsync(IInteractionContext<FolderPickerOpenOptions, IReadOnlyList<IStorageFolder>> interaction)
	{
		// Does not take _messageTurn, so the folder picker is not queued behind other dialogs.
		var result = await ShowFolderPickerAsync(interaction.Input);

		interaction.SetOutput(result);
	}

	private async Task DoShowContentDialogAsync(IInteractionContext<ContentDialogParamsModel<string>, FAContentDialogResult?> interaction)
	{
		// Flow direction follows the UI language, so right-to-left languages get a mirrored
		// dialog.
		var dialog = new FAContentDialog
		{
			Title = interaction.Input.Title,
			Content = interaction.Input.Content,
			PrimaryButtonText = interaction.Input.PrimaryButtonText,
			SecondaryButtonText = interaction.Input.SecondaryButtonText,
			CloseButtonText = interaction.Input.CloseButtonText,
			IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
			IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
			FlowDirection = App.IsLanguageRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
		};

		FAContentDialogResult? result = null;
		try
		{
			await _messageTurn.WaitAsync();
			// The result is the button that closed the dialog, or null if ShowAsync threw.
			result = await dialog.ShowAsync(this);
		}
		finally
		{
			_messageTurn.Release();
			interaction.SetOutput(result);
		}
	}

	/// <summary>
	/// Does not take _messageTurn. The button result is discarded, and the output is the password
	/// held by the view model passed as Content.
	/// </summary>
	private async Task DoShowPdfPasswordDialogAsync(IInteractionContext<ContentDialogParamsModel<PdfPasswordDialogViewModel>, string?> interaction)
	{
		FAContentDialog? dialog = null;
		string? result = null;

		try
		{
			dialog = new FAContentDialog
			{
				Title = interaction.Input.Title,
				Content = interaction.Input.Content,
				PrimaryButtonText = interaction.Input.PrimaryButtonText,
				SecondaryButtonText = interaction.Input.SecondaryButtonText,
				CloseButtonText = interaction.Input.CloseButtonText,
				IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
				IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
				FlowDirection = App.IsLanguageRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
			};
			_ = await dialog.ShowAsync(this);

			// Read only after ShowAsync completes, whichever button closed the dialog. If showing
			// fails, the output stays null.
			result = interaction.Input.Content.Password;
		}
		finally
		{
			interaction.SetOutput(result);
		}
	}

	/// <summary>
	/// Shown without waiting for _messageTurn, so it is not queued behind other dialogs.
	/// </summary>
	private async Task DoShowAboutDialogAsync(IInteractionContext<ContentDialogParamsModel<AboutDialogViewModel>, FAContentDialogResult?> interaction)
	{
		var dialog = new FAContentDialog
		{
			Title = interaction.Input.Title,
			Content = interaction.Input.Content,
			PrimaryButtonText = interaction.Input.PrimaryButtonText,
			SecondaryButtonText = interaction.Input.SecondaryButtonText,
			CloseButtonText = interaction.Input.CloseButtonText,
			IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
			IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
			FlowDirection = App.IsLanguageRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
		};

		FAContentDialogResult? result = null;
		try
		{
			result = await dialog.ShowAsync(this);
		}
		finally
		{
			interaction.SetOutput(result);
		}
	}

	/// <summary>
	/// Like the About dialog, this one is shown without taking _messageTurn.
	/// </summary>
	private async Task DoShowProtectedFileDialogAsync(IInteractionContext<ContentDialogParamsModel<ProtectedFileDialogViewModel>, FAContentDialogResult?> interaction)
	{
		var dialog = new FAContentDialog
		{
			Title = interaction.Input.Title,
			Content = interaction.Input.Content,
			PrimaryButtonText = interaction.Input.PrimaryButtonText,
			SecondaryButtonText = interaction.Input.SecondaryButtonText,
			CloseButtonText = interaction.Input.CloseButtonText,
			IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
			IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
			FlowDirection = App.IsLanguageRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
		};

		FAContentDialogResult? result = null;
		try
		{
			result = await dialog.ShowAsync(this);
		}
		finally
		{
			interaction.SetOutput(result);
		}
	}

	private async Task DoShowSendDiagnosticsDialogAsync(IInteractionContext<ContentDialogParamsModel<SendDiagnosticsDialogView>, FAContentDialogResult?> interaction)
	{
		// The view passed in the input already holds the view model the caller saves from.
		var dialogView = interaction.Input.Content;

		var dialog = new FAContentDialog
		{
			Title = interaction.Input.Title,
			Content = dialogView,
			PrimaryButtonText = interaction.Input.PrimaryButtonText,
			SecondaryButtonText = interaction.Input.SecondaryButtonText,
			CloseButtonText = interaction.Input.CloseButtonText,
			IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
			IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
			FlowDirection = App.IsLanguageRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
		};

		// Null when the content's DataContext is another type; the primary button then keeps its
		// initial state.
		var viewModel = dialogView.DataContext as SendDiagnosticsDialogViewModel;

		// The subscription is never disposed and lives as long as CanSave's source keeps it.
		viewModel?.CanSave.Subscribe(canSave =>
		{
			dialog.IsPrimaryButtonEnabled = canSave;
		});

		FAContentDialogResult? result = null;
		try
		{
			await _messageTurn.WaitAsync();
			result = await dialog.ShowAsync(this);
		}
		finally
		{
			_messageTurn.Release();
			interaction.SetOutput(result);
		}
	}

	private async Task DoShowLoadingDialogAsync(IInteractionContext<LoadingDialogParamsModel, FAContentDialogResult?> interaction)
	{
		var green = this.TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var green1) ? (SolidColorBrush)green1! : new SolidColorBrush(Colors.Black);
		var red = this.TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var red1) ? (SolidColorBrush)red1! : new SolidColorBrush(Colors.Black);
		var gray = this.TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var gray1) ? (SolidColorBrush)gray1! : new SolidColorBrush(Colors.Black);

		var titleVm = new ContentDialogTitleViewModel { Title = interaction.Input.LoadingTitle, Icon = "", IconColor = gray, ShowIcon = false };
		var titleView = new ContentDialogTitleView { DataContext = titleVm };

		var dialogViewVm = interaction.Input.Content;
		var dialogContentView = new LoadingDialogContentView { DataContext = dialogViewVm };

		// Only the close button is offered. The primary and secondary buttons are unlabelled
		// and disabled, so the result can only come from Close or from Hide.
		var dialog = new FAContentDialog
		{
			Title = titleView,
			Content = dialogContentView,
			PrimaryButtonText = null,
			SecondaryButtonText = null,
			CloseButtonText = interaction.Input.CloseButtonText,
			IsPrimaryButtonEnabled = false,
			IsSecondaryButtonEnabled = false,
			DefaultButton = FAContentDialogButton.Close,
			FullSizeDesired = false
		};


		// Not awaited, so the dialog is already on screen while RunAction runs. The task is
		// awaited later to get the final result.
		var operationTask = dialog.ShowAsync(this);

		// Any outcome other than Success falls through to the error branch below.
		var result = await dialogViewVm.RunAction();


		// For example, a Success result with AutoCloseOnSuccess true hides the dialog at once.
		// Success with the flag false leaves the dialog open with a green check header.
		if(result == LoadingResult.Success && interaction.Input.AutoCloseOnSuccess)
		{
			dialog.Hide();

			// Awaited after Hide so the output reports how the dialog actually closed.
			var resultDialog = await operationTask;

			interaction.SetOutput(resultDialog);

			return;
		}
		else if(result == LoadingResult.Success)
		{

			// The header changes on the same title view model the open dialog's title view
			// uses, so the dialog is not rebuilt. The user then closes it with the close
			// button.
			titleVm.Title = interaction.Input.SuccessTitle;
			titleVm.Icon = "mdi-check-circle";
			titleVm.IconColor = green;
			titleVm.ShowIcon = true;

		}
		else
		{
			titleVm.Title = interaction.Input.ErrorTitle;
			titleVm.Icon = "mdi-alert-circle";
			titleVm.IconColor = red;
			titleVm.ShowIcon = true;
		}

		// Waits for the user to close the result dialog. Its outcome becomes the interaction
		// output.
		var dialogResult = await operationTask;
		interaction.SetOutput(dialogResult);
	}

	private async Task DoShowCheckoutProgressDialogAsync(IInteractionContext<CheckoutProgressDialogParamsModel, FAContentDialogResult?> interaction)
	{
		var green = this.TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var green1) ? (SolidColorBrush)green1! : new SolidColorBrush(Colors.Black);
		var red = this.TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var red1) ? (SolidColorBrush)red1! : new SolidColorBrush(Colors.Black);
		var gray = this.TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var gray1) ? (SolidColorBrush)gray1! : new SolidColorBrush(Colors.Black);


		var modelOptions = interaction.Input;

		// The header has a title and no icon. The icon colour is set only to fill the
		// property.
		var titleVm = new ContentDialogTitleViewModel { Title = interaction.Input.Title, Icon = "", IconColor = gray, ShowIcon = false };
		var titleView = new ContentDialogTitleView { DataContext = titleVm };

		var dialogContentView = new CheckoutProgressDialogView { DataContext = modelOptions.DialogViewModel };

		// Cancel is the primary button and there is no close button, so Cancel is the only way
		// the user can dismiss the dialog.
		var dialog = new FAContentDialog
		{
			Title = titleView,
			Content = dialogContentView,
			PrimaryButtonText = modelOptions.TranslationSource["Cancel"],
			CloseButtonText = null,
			DefaultButton = FAContentDialogButton.Primary
		};

		// The continuation runs whether the task completes, faults or is cancelled. It may run
		// on a pool thread, so Hide is posted to the UI thread. If the task has already
		// finished, the Hide can run before the dialog is shown.
		modelOptions.OperationTask.ContinueWith(_ =>
		{
			Dispatcher.UIThread.Post(() => dialog.Hide());
		});

		var result = await dialog.ShowAsync(this);
		// Primary here means the user pressed Cancel while the operation was still running. That
		// cancels the shared token source, and the caller still receives Primary as the
		// result.
		if(result is FAContentDialogResult.Primary)
		{
			modelOptions.CancellationTokenSource.Cancel();
		}

		interaction.SetOutput(result);
	}

	protected override void OnOpened(EventArgs e)
	{
		base.OnOpened(e);

		// ??= attaches the buttons only once while the field is set. OnClosed clears the field, so
		// a later open attaches them again.
		_macWindowButtons ??= MacWindowButtons.Attach(this, ViewModel?.TitleBarHeight ?? 40);

		var actualThemeVariant = ActualThemeVariant;

		// Runs only when IsWindows11 is true and the theme is not high contrast;
		// OnActualThemeVariantChanged repeats this check whenever the theme changes.
		if (IsWindows11 && actualThemeVariant != FluentAvaloniaTheme.HighContrastTheme)
		{
			TryEnableMicaEffect();
		}
	}

	protected override void OnClosed(EventArgs e)
	{
		base.OnClosed(e);

		_macWindowButtons?.Dispose();
		_macWindowButtons = null;

		// Flushes and shuts down NLog's targets once the main window has closed.
		LogManager.Shutdown();
	}

	private MacWindowButtons? _macWindowButtons;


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
				// Clear local values, so we can use SystemControlHighContrastAltHighBrush dynamic resource
				ClearValue(BackgroundProperty);
				ClearValue(TransparencyBackgroundFallbackProperty);
			}
		}
	}

	private void TryEnableMicaEffect()
	{
	}

	private void TitleBarHost_PointerPressed(object? sender, PointerPressedEventArgs e)
	{
		// The pointer position is taken relative to the sender, or to the window when the sender
		// is not a visual.
		var draggableVisual = sender as Visual ?? this;

		if (!e.GetCurrentPoint(draggableVisual).Properties.IsLeftButtonPressed)
		{
			return;
		}

		// IsInteractive walks up from the source through its visual ancestors and treats any
		// hit-test-visible, focusable input element as interactive, so buttons and menus keep
		// their clicks. A null source counts as not interactive.
		if (IsInteractive(e.Source as Visual))
		{
			return;
		}

		// Marked handled so parent controls do not act on a press that becomes a drag or a
		// double-click.
		e.Handled = true;

		// The first press of a double-click has already started a drag. The second press arrives
		// with ClickCount 2 and runs the double-click action instead.
		if (e.ClickCount == 2)
		{
			OnTitleBarDoubleClicked();
			return;
		}

		if (e.ClickCount > 1)
		{
			// Triple-click and above are ignored.
			return;
		}

		BeginMoveDrag(e);
	}

	// A double-click on the title bar zooms or minimizes the window, as the platform's setting asks;
	// a full-screen window on macOS is left untouched.
	private void OnTitleBarDoubleClicked()
	{
		if (OperatingSystem.IsMacOS() && WindowState == WindowState.FullScreen)
		{
			return;
		}

		var crossPlatformService = _serviceProvider.GetService(typeof(ICrossPlatformService)) as ICrossPlatformService;
		// Zoom is the fallback when no ICrossPlatformService is registered.
		var action = crossPlatformService?.GetTitleBarDoubleClickAction() ?? TitleBarDoubleClickAction.Maximise;

		switch (action)
		{
			case TitleBarDoubleClickAction.Maximise:
				// Zoom toggles: a maximized window returns to normal, and any other state becomes
				// maximized. Action values other than these two cases do nothing.
				WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
				break;

			case TitleBarDoubleClickAction.Minimise:
				WindowState = WindowState.Minimized;
				break;
		}
	}

	private void OnUndoRedoKeyDown(object? sender, KeyEventArgs e)
	{
		// Acts only when no earlier handler has taken the key and the view model shows undo and
		// redo.
		if (!e.Handled && ViewModel is not null && ViewModel.ShowUndoRedo)
		{
			var platformHotkeyConfiguration = Application.Current!.PlatformSettings!.HotkeyConfiguration;
			var redoModifiers = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
			// Cmd+Shift+Z on macOS, or Ctrl+Shift+Z elsewhere, counts as redo even when the
			// platform's own redo gestures do not list it.
			var isRedoGesture = platformHotkeyConfiguration.Redo.Any(g => g.Matches(e)) ||
								(e.KeyModifiers == (redoModifiers | KeyModifiers.Shift) && e.Key == Key.Z);

			// Redo is tested first, so a key that matches both gesture sets runs redo.
			if (!isRedoGesture &&
				!platformHotkeyConfiguration.Undo.Any(g => g.Matches(e)))
			{
				return;
			}

			// A text box keeps its own undo stack, so its keystrokes are left to it.
			if (e.Source is TextBox || (e.Source as Visual)?.FindAncestorOfType<TextBox>() is not null)
			{
				return;
			}

			// Marked handled even when the command cannot run, so later handlers do not act on the
			// gesture.
			e.Handled = true;

			ICommand command = isRedoGesture
				? ViewModel.MainNavigation.UndoRedo.RedoCommand
				: ViewModel.MainNavigation.UndoRedo.UndoCommand;

			// Runs the command only when it reports that it can execute.
			if (command.CanExecute(null))
			{
				command.Execute(null);
			}
		}
	}

	/// <summary>
	/// Whether the pointer originated on a control that must keep receiving its clicks rather than
	/// dragging the window.
	/// </summary>
	private static bool IsInteractive(Visual? origin) => origin?
		.GetVisualAncestors()
		.Prepend(origin)
		.OfType<InputElement>()
		.Any(input => input.IsHitTestVisible && input.Focusable) == true;
}
