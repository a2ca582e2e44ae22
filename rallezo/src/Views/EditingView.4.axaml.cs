/*
 * Routes clipboard, undo/redo and delete actions on the editing screen either to a focused TextBox
 * or to the editor view model. A tunnelling KeyDown handler on the main window's top level checks
 * keys against the platform hotkey configuration and calls the same click handlers the toolbar
 * buttons use. Copy and cut act on the selected canvas object in Object mode. In Region mode they
 * render the selected rectangle of the editor's image host to a bitmap, save it to bytes and pass
 * those to the view model with the current page and file. Paste gives text to a focused TextBox,
 * or reads canvas-object JSON held in-process on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ReactiveUI.Avalonia;
using rallezo.Domain.Entities;
using rallezo.Utilities;
using rallezo.ViewModels;
using rallezo.ViewModels.Editor;
using ReactiveUI;
using SelectionMode = rallezo.Domain.Entities.SelectionMode;

namespace rallezo.Views;

public partial class EditingView : ReactiveUserControl<EditingViewModel>
{
    public EditingView()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
        });

        // Handle keyboard operations globally - fewer issues with focus not
        // existing in the expected control
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
        && TopLevel.GetTopLevel(desktop.MainWindow) is TopLevel topLevel)
        {
            // Tunnel routing runs this handler on the way down, before the focused control's own
            // KeyDown handlers, so shortcuts work wherever focus happens to be inside the window.
            topLevel.AddHandler(InputElement.KeyDownEvent, EditingView_KeyDown, RoutingStrategies.Tunnel);
        }
    }

    /// <summary>
    /// Only TextBox and NumericUpDown senders clear the flag, so focus moving to any other control
    /// leaves the toolbar's delete behaviour as it was.
    /// </summary>
    private void ListBoxField_GotFocus(object? sender, GotFocusEventArgs e)
    {
        // When a textbox or numeric updown gets focus, don't allow the toolbar
        // buttons to operate in their normal way - these special controls still 
        // need to, highlighted text in textbox and copying slider value
        if (this.ViewModel != null)
        {
            if (sender is TextBox || sender is NumericUpDown)
            {
                this.ViewModel.CanDeleteSelectedFile = false;
            }
        }
    }

    /// <summary>
    /// Mirrors ListBoxField_GotFocus: only TextBox and NumericUpDown senders restore the flag.
    /// </summary>
    private void ListBoxField_LostFocus(object? sender, RoutedEventArgs e)
    {
        // When a textbox or numeric updown loses focus, allow the toolbar buttons
        // to operate in their normal way
        if (this.ViewModel != null)
        {
            if (sender is TextBox || sender is NumericUpDown)
            {
                this.ViewModel.CanDeleteSelectedFile = true;
            }
        }

        // Handle case where a numeric up-down's value is set back to null
        // after the text box is cleared - restore it to a default 0
        NumericUpDown? numericUpDown = sender as NumericUpDown;
        if (numericUpDown != null)
        {
            // For example, clearing the text of a NumericUpDown leaves Value null, and leaving the
            // field then sets it to 0.
            if (numericUpDown.Value == null)
            {
                numericUpDown.Value = 0;
            }
        }
    }

    private async void EditingView_KeyDown(object? sender, KeyEventArgs e)
    {
        // True when any gesture in the list matches this key event; an empty list never matches.
        bool IsMatch(List<KeyGesture> gestures) => gestures.Any(gesture => gesture.Matches(e));

        if (sender is not null && ViewModel is EditingViewModel viewModel)
        {
            // The null-forgiving operators assume the application and its platform settings exist
            // whenever a key reaches this handler.
            var hotKeys = Application.Current!.PlatformSettings!.HotkeyConfiguration;

            // The checks form one chain, so only the first matching shortcut runs for a key press.
            if (IsMatch(hotKeys.Copy))
            {
                CopyButton_Click(sender, e);
            }
            else if (IsMatch(hotKeys.Cut))
            {
                CutButton_Click(sender, e);
            }
            else if (IsMatch(hotKeys.Paste))
            {
                PasteButton_Click(sender, e);
            }
            else if (IsMatch(hotKeys.Undo))
            {
                await viewModel.EditorViewModel!.UndoAsync();
                e.Handled = true;
            }
            else if (IsMatch(hotKeys.Redo))
            {
                await viewModel.EditorViewModel!.RedoAsync();
                e.Handled = true;
            }
            else if ((e.Key == Key.Delete || e.Key == Key.Back) && e.Source is not TextBox)
            {
                DeleteButton_Click(sender, e);
            }
        }
    }

    /// <summary>
    /// Shared by the toolbar button and the Copy shortcut. It returns without handling the event
    /// outside a classic desktop lifetime or when no focus manager is available.
    /// </summary>
    public async void CopyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktopLifeTime) return;
        if (TopLevel.GetTopLevel(desktopLifeTime.MainWindow) is not TopLevel topLevel) return;
        if (topLevel.FocusManager is not IFocusManager focusManager) return;

        // A focused TextBox that can copy takes priority over the editor selection.
        if (focusManager.GetFocusedElement() is TextBox focusedTb && focusedTb!.CanCopy)
        {
            focusedTb.Copy();
            e.Handled = true;
        }
        else if (ViewModel is not null && ViewModel!.FilesContext.SelectedFile is not null)
        {
            var editorViewModel = ViewModel!.EditorViewModel!;

            // In Object mode a selected canvas object is copied with ClipboardMethod.Copy.
            if (editorViewModel!.SelectionMode == SelectionMode.Object && editorViewModel.CanvasContext.SelectedCanvasObject is not null)
            {
                await editorViewModel.CopyObjectAsync(ClipboardMethod.Copy);
                e.Handled = true;
            }
            else if (editorViewModel!.SelectionMode == SelectionMode.Region && editorViewModel.SelectedRegionWidth > 0 && editorViewModel.SelectedRegionHeight > 0)
            {
                var editorControl = EditorView.ImageObjectsHost!;
                // For example, Left 10, Top 20, Width 100 and Height 50 give a rectangle spanning
                // x 10 to 110 and y 20 to 70.
                var presetRect = new Rect(editorViewModel.SelectedRegionLeft, editorViewModel.SelectedRegionTop,
                    editorViewModel.SelectedRegionWidth, editorViewModel.SelectedRegionHeight);

                // Handle capture
                var bitmap = RegionCapture.CaptureRegion(topLevel, editorControl, presetRect);
                // The stream is disposed when the method ends; ToArray copies the saved bitmap
                // into the array passed to the view model.
                using var stream = new MemoryStream();
                bitmap.Save(stream);
                byte[] imageArray = stream.ToArray();

                // Intended action
                await editorViewModel!.CopyRegionAsync(imageArray, ViewModel!.FilesContext.PageNumber, ViewModel!.FilesContext.SelectedFile!.FullFileName, ClipboardMethod.Copy);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Follows the same steps as CopyButton_Click. Object cuts take no clipboard method, and region
    /// cuts also receive the file's page count.
    /// </summary>
    public async void CutButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktopLifeTime) return;
        if (TopLevel.GetTopLevel(desktopLifeTime.MainWindow) is not TopLevel topLevel) return;
        if (topLevel.FocusManager is not IFocusManager focusManager) return;

        if (focusManager.GetFocusedElement() is TextBox focusedTb && focusedTb!.CanCut)
        {
            focusedTb.Cut();
            e.Handled = true;
        }
        else if (ViewModel is not null && ViewModel!.FilesContext.SelectedFile is not null)
        {
            var editorViewModel = ViewModel!.EditorViewModel!;

            if (editorViewModel!.SelectionMode == SelectionMode.Object && editorViewModel.CanvasContext.SelectedCanvasObject is not null)
            {
                await editorViewModel.CutObjectAsync();
                e.Handled = true;
            }
            else if (editorViewModel!.SelectionMode == SelectionMode.Region && editorViewModel.SelectedRegionWidth > 0 && editorViewModel.SelectedRegionHeight > 0)
            {
                var editorControl = EditorView.ImageObjectsHost!;
                var presetRect = new Rect(editorViewModel.SelectedRegionLeft, editorViewModel.SelectedRegionTop,
                    editorViewModel.SelectedRegionWidth, editorViewModel.SelectedRegionHeight);

                // Handle capture
                var bitmap = RegionCapture.CaptureRegion(topLevel, editorControl, presetRect);
                using var stream = new MemoryStream();
                bitmap.Save(stream);
                byte[] imageArray = stream.ToArray();

                // Intended action
                await editorViewModel!.CutRegionAsync(imageArray, ViewModel!.FilesContext.PageNumber, ViewModel!.FilesContext.SelectedFile!.NumPages, ViewModel!.FilesContext.SelectedFile.FullFileName);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Paste checks text first. When the clipboard offers text, the canvas-object branch is not
    /// reached, even if that format is also present.
    /// </summary>
    public async void PasteButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktopLifeTime) return;
        if (TopLevel.GetTopLevel(desktopLifeTime.MainWindow) is not TopLevel topLevel) return;
        if (topLevel.Clipboard is not IClipboard clipboard) return;

        var formats = await clipboard.GetDataFormatsAsync();
        // Names the application-specific format under which canvas objects are placed on the
        // clipboard as JSON.
        const string kCustomFormat = "x-rallezo-canvasobjects.json";
        var rallezoCustomFormat = DataFormat.CreateStringApplicationFormat(kCustomFormat);

        if (formats.Contains(DataFormat.Text))
        {
            // Without a focus manager the handler returns before any paste takes place.
            if (topLevel.FocusManager is not IFocusManager focusManager) return;
            // A paste key reaches the focused TextBox itself, which pastes the text on its own.
            if (e is not KeyEventArgs && focusManager.GetFocusedElement() is TextBox focusedTb && focusedTb!.CanPaste)
            {
                focusedTb.Paste();
                e.Handled = true;
            }
        }
        else if (formats.Contains(rallezoCustomFormat))
        {
            // Canvas-object data is read from the in-process clipboard contents; when there are
            // none, the paste stops.
            var dataTransfer = await clipboard.TryGetInProcessDataAsync();
            if (dataTransfer is null) return;

            if (ViewModel is not null && ViewModel!.FilesContext.SelectedFile is not null)
            {
                var content = await dataTransfer.TryGetValueAsync(rallezoCustomFormat);
                // Any value that is not a string ends the paste without handling the event.
                if (content is not string data) return;

                // The JSON is pasted onto the current page of the selected file, with the page
                // count and file name passed along.
                await ViewModel!.EditorViewModel!.PasteObjectAsync(data, ViewModel.FilesContext.PageNumber, ViewModel.FilesContext.SelectedFile.NumPages, ViewModel.FilesContext.SelectedFile.FullFileName);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Only region deletion is handled here. Object mode, or a region with zero width or height,
    /// leaves the event unhandled.
    /// </summary>
    public async void DeleteButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null && ViewModel!.FilesContext.SelectedFile is not null)
        {
            var editorViewModel = ViewModel!.EditorViewModel!;

            if (editorViewModel!.SelectionMode == SelectionMode.Region && editorViewModel.SelectedRegionWidth > 0 && editorViewModel.SelectedRegionHeight > 0)
            {
                // The view model receives the current page, the page count and the file name of
                // the selected file.
                await editorViewModel!.DeleteRegionAsync(ViewModel!.FilesContext.PageNumber, ViewModel!.FilesContext.SelectedFile!.NumPages, ViewModel!.FilesContext.SelectedFile.FullFileName);
                e.Handled = true;
            }
        }
    }
}
