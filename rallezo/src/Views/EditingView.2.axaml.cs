/*
 * Routes clipboard and editing commands for the editing screen. The copy, cut and paste handlers
 * first check whether a focused TextBox should handle the action natively, then fall back to the
 * editor view model, which acts on either the selected canvas object or a selected rectangular
 * region. For a region copy or cut, the region is captured from the image host as a bitmap,
 * encoded into a byte array and passed to the view model with page and file details. Paste reads
 * JSON in a custom application format from in-process clipboard data. KeyDownHandler maps platform
 * hotkeys and extra modifier gestures onto these handlers and view model commands, ordered so save
 * works everywhere while undo, redo and clipboard keys yield to text fields.
 */
using Avalonia.Input;
using Avalonia.Input.Platform;
using rallezo.Behaviors;
using rallezo.Converters;
using ReactiveUI;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using rallezo.Domain.Entities;
using rallezo.Utilities;
using ReactiveUI.Avalonia;
using rallezo.Services;
using rallezo.ViewModels;
using rallezo.ViewModels.Editor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using Microsoft.Extensions.DependencyInjection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.VisualTree;
using Visual = Avalonia.Visual;
using SelectionMode = rallezo.Domain.Entities.SelectionMode;

namespace rallezo.Views;

public partial class EditingView : ReactiveUserControl<EditingViewModel>
{
    /// <summary>
    /// Also called directly by KeyDownHandler with the key event as e, so setting Handled here
    /// marks the key press as handled.
    /// </summary>
    private async void CopyButton_Click(object? sender, RoutedEventArgs e)
    {
        // If a TextBox (e.g. Notes panel) has keyboard focus, copy its text
        // natively instead of copying the selected canvas object.
        TopLevel? topLevel1 =
            TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
        // Without a main window or focus manager, the method returns and nothing is copied, not
        // even a canvas selection.
        if (topLevel1?.FocusManager is not { } focusManager1)
            return;
        // The property pattern matches only a TextBox with something copyable; an empty TextBox
        // falls through to the canvas paths.
        if (focusManager1.GetFocusedElement() is TextBox { CanCopy: true } tb)
        {
            tb.Copy();
            e.Handled = true;
            return;
        }

        // Canvas copying needs an open file, because the region path passes its page number and
        // file name.
        if (ViewModel == null || ViewModel.FilesContext.SelectedFile == null)
            return;

        EditorViewModel editor = ViewModel.EditorViewModel;

        // Copy Text: if a Text object is selected, copy its text content
        if (editor.SelectionMode == SelectionMode.Objects && editor.CanvasContext.SelectedCanvasObject != null)
        {
            await editor.CopyObjectAsync(ClipboardMethod.Copy);
            e.Handled = true;
            return;
        }

        // Copy Object: copy selected region or highlighted image
        if (editor.SelectionMode == SelectionMode.Region &&
            editor.SelectedRegionWidth > 0 && editor.SelectedRegionHeight > 0)
        {
            var imagesHost = EditorView.ImageObjectsHost;
            var region = new Avalonia.Rect(editor.SelectedRegionLeft, editor.SelectedRegionTop,
                editor.SelectedRegionWidth, editor.SelectedRegionHeight);
            // topLevel1 is non-null here because of the early return above; the bitmap and stream
            // are disposed when the block ends.
            using var bitmap = RegionCapture.CaptureRegion(topLevel1!, imagesHost, region, pageOutline: editor.RegionPageOutline);
            using var stream = new System.IO.MemoryStream();
            bitmap.Save(stream);
            // ToArray copies the whole encoded buffer regardless of the stream position left by
            // Save.
            await editor.CopyRegionAsync(stream.ToArray(), RegionCapture.CapturedArea(region),
                ViewModel.FilesContext.PageNumber, ViewModel.FilesContext.SelectedFile!.FullFileName, ClipboardMethod.Copy);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Follows the same focus-then-canvas order as CopyButton_Click.
    /// </summary>
    private async void CutButton_Click(object? sender, RoutedEventArgs e)
    {
        // If a TextBox (e.g. Notes panel) has keyboard focus, cut its text natively.
        TopLevel? topLevel2 =
            TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
        if (topLevel2?.FocusManager is not { } focusManager2)
            return;
        if (focusManager2.GetFocusedElement() is TextBox { CanCut: true } tb)
        {
            tb.Cut();
            e.Handled = true;
            return;
        }

        if (ViewModel == null || ViewModel.FilesContext.SelectedFile == null)
            return;

        EditorViewModel editor = ViewModel.EditorViewModel;

        // Cut Text / Object via canvas object
        if (editor.SelectionMode == SelectionMode.Objects && editor.CanvasContext.SelectedCanvasObject != null)
        {
            // Unlike a region cut, the object cut receives no page or file details.
            await editor.CutObjectAsync();
            e.Handled = true;
            return;
        }

        // Cut Object: delete the selected region and put it on the clipboard.
        if (editor.SelectionMode == SelectionMode.Region &&
            editor.SelectedRegionWidth > 0 && editor.SelectedRegionHeight > 0)
        {
            var imagesHost = EditorView.ImageObjectsHost;
            var region = new Avalonia.Rect(editor.SelectedRegionLeft, editor.SelectedRegionTop,
                editor.SelectedRegionWidth, editor.SelectedRegionHeight);
            using var bitmap = RegionCapture.CaptureRegion(topLevel2!, imagesHost, region, pageOutline: editor.RegionPageOutline);
            using var stream = new System.IO.MemoryStream();
            bitmap.Save(stream);
            // A region cut also passes the page count, which a region copy does not.
            await editor.CutRegionAsync(
                stream.ToArray(),
                RegionCapture.CapturedArea(region),
                ViewModel.FilesContext.PageNumber,
                ViewModel.FilesContext.SelectedFile!.NumPages,
                ViewModel.FilesContext.SelectedFile!.FullFileName);
            e.Handled = true;
        }
    }

    private async void PasteButton_Click(object? sender, RoutedEventArgs e)
    {
        // Unlike copy and cut, paste decides by the formats on the clipboard rather than checking
        // focus first.
        TopLevel? topLevel = TopLevel.GetTopLevel(
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
        if (topLevel?.Clipboard is not { } clipboard) return;

        IReadOnlyList<DataFormat> formats = await clipboard.GetDataFormatsAsync();
        // A new format object is created on each call; only a clipboard carrying this format
        // reaches the canvas paste path.
        var objectFormat = DataFormat.CreateStringApplicationFormat("x-rallezo-canvasobjects.json");

        // Text format present: paste natively into a focused TextBox; canvas objects
        // are not pasted in this case.
        if (formats.Contains(DataFormat.Text))
        {
            if (topLevel.FocusManager is not { } focusManager) return;
            if (focusManager.GetFocusedElement() is TextBox { CanPaste: true } tb)
            {
                tb.Paste();
                e.Handled = true;
            }
            return;
        }

        // Only custom format present: in-process copy (images, or rallezo-internal text).
        if (!formats.Contains(objectFormat)) return;

        // A null result ends the paste without marking the event handled.
        IAsyncDataTransfer? transfer = await clipboard.TryGetInProcessDataAsync();
        if (transfer == null) return;

        if (ViewModel == null || ViewModel.FilesContext.SelectedFile == null) return;

        // A value that is not a string skips the paste silently.
        if (await transfer.TryGetValueAsync(objectFormat) is string json)
        {
            await ViewModel.EditorViewModel.PasteObjectAsync(
                json,
                ViewModel.FilesContext.PageNumber,
                ViewModel.FilesContext.SelectedFile.NumPages,
                ViewModel.FilesContext.SelectedFile.FullFileName);
            e.Handled = true;
        }
    }

    /// <summary>
    /// In object selection mode this handler does nothing; only a positive-size region is deleted.
    /// </summary>
    private async void DeleteButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel == null || ViewModel.FilesContext.SelectedFile == null)
            return;

        EditorViewModel editor = ViewModel.EditorViewModel;

        // Delete the selected region (or the highlighted image within it) and close the gap.
        if (editor.SelectionMode == SelectionMode.Region &&
            editor.SelectedRegionWidth > 0 && editor.SelectedRegionHeight > 0)
        {
            await editor.DeleteRegionAsync(
                ViewModel.FilesContext.PageNumber,
                ViewModel.FilesContext.SelectedFile.NumPages,
                ViewModel.FilesContext.SelectedFile.FullFileName);
            e.Handled = true;
        }
    }

    private async void KeyDownHandler(object? sender, KeyEventArgs e)
    {
        // The ! operators assume an application with platform settings; hk is read before the null
        // checks below.
        PlatformHotkeyConfiguration? hk = Application.Current!.PlatformSettings!.HotkeyConfiguration;
        if (sender is null || ViewModel is not { } vm)
            return;

        // Local function that captures e, so each gesture list is tested against the current key
        // press.
        bool IsCommand(IEnumerable<KeyGesture> gestures) => gestures.Any(g => g.Matches(e));
        
        // The == comparisons below require this exact modifier set, so for example cmd+Shift+S
        // does not trigger save.
        var cmdMod = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

        // Don't let app shortcuts (copy/cut/paste/undo/redo) intercept when the user is
        // typing in a text editor. RoutedEventArgs.Source is the originating control.
        bool typingInTextField = (e.Source as TextBox) != null
            || ((e.Source as Visual)?.FindAncestorOfType<TextBox>()) != null;

        // Whether the key event originates inside the page editor subtree.
        bool isEditorViewSourceOrAncestor =
            (e.Source is Visual v) &&
            (ReferenceEquals(v, EditorView) || EditorView.IsVisualAncestorOf(v));

        // Save (Ctrl+S) — runs *before* the typing filter so it also works while a
        // TextBox has keyboard focus.
        if (e.KeyModifiers == cmdMod && e.Key == Key.S)
        {
            System.Windows.Input.ICommand? saveCommand = vm.SaveCommand;
            if (saveCommand != null && saveCommand.CanExecute(null))
                saveCommand.Execute(null);
            // Handled is set even when the command cannot execute, so the key press goes no
            // further.
            e.Handled = true;
            return;
        }

        // Ctrl+Shift shortcuts that add an object.
        if (e.KeyModifiers == (cmdMod | KeyModifiers.Shift))
        {
            // A null result means the key has no add-object mapping, so the event falls through to
            // later checks such as cmd+Shift+Z for redo.
            var addObjectCmd = AddObjectCommand(vm, e.Key);
            if (addObjectCmd != null)
            {
                if (addObjectCmd.CanExecute(false))
                {
                    addObjectCmd.Execute(false);
                    // Posted at Background priority so that it runs after the current input
                    // handling, returning keyboard focus to the page.
                    Dispatcher.UIThread.Post(new Action(this.EditorView.FocusPage), DispatcherPriority.Background); 
                }
                e.Handled = true;
                return;
            }
        }

        // Ctrl+Alt shortcuts that draw a freeform line.
        if (e.KeyModifiers == (cmdMod | KeyModifiers.Alt) && !typingInTextField)
        {
            var drawFreeformCommand = DrawFreeformLineCommand(vm, e.Key);
            if (drawFreeformCommand != null)
            {
                if (drawFreeformCommand.CanExecute(false))
                {
                    drawFreeformCommand.Execute(false);
                    Dispatcher.UIThread.Post(new Action(this.EditorView.FocusPage), DispatcherPriority.Background); 
                }
                e.Handled = true;
                return;
            }
        }

        // Redo accepts the platform gesture or cmd+Shift+Z, which reaches this point only if
        // AddObjectCommand returned null for Z.
        bool redoCmd = IsCommand(hk.Redo) || (e.KeyModifiers == (cmdMod | KeyModifiers.Shift) && e.Key == Key.Z);
        if (typingInTextField)
        {
            // Returning without setting Handled lets the TextBox process these keys natively.
            if (redoCmd || IsCommand(hk.Undo) || IsCommand(hk.Copy) || IsCommand(hk.Cut) || IsCommand(hk.Paste))
                return;
        }

        if (IsCommand(hk.Copy))
        {
            // These async handlers are not awaited, so KeyDownHandler returns before they finish;
            // their own focus checks still apply.
            CopyButton_Click(sender, e);
            return;
        }

        if (IsCommand(hk.Cut))
        {
            CutButton_Click(sender, e);
            return;
        }

        if (IsCommand(hk.Paste))
        {
            // Handled is set before the paste handler awaits the clipboard, while routing is
            // still synchronous.
            e.Handled = true;
            PasteButton_Click(sender, e);
            return;
        }

        if (redoCmd)
        {
            // Handled is set before the await so it takes effect during synchronous event routing.
            e.Handled = true;
            EditorViewModel oobe = vm.EditorViewModel;
            await oobe.RedoAsync();
            return;
        }

        if (IsCommand(hk.Undo))
        {
            e.Handled = true;

            EditorViewModel oobe = vm.EditorViewModel;
            await oobe.UndoAsync();
            return;
        }

        // Delete (Delete, Backspace) — deletes selected editing point/region/text
        bool deleteEditorCommand = (e.Key == Key.Delete || e.Key == Key.Back) && e.KeyModifiers == KeyModifiers.None
            && isEditorViewSourceOrAncestor
            && !typingInTextField
            && !vm.EditorViewModel.IsEditingRegionPoints;
        if (deleteEditorCommand)
            DeleteButton_Click(sender, e);
    }

    /// <summary>
    /// Hides the flyout when the translation view requests closing; the Unit argument is ignored.
    /// </summary>
    private void OnTranslationFlyoutCloseRequested(object? sender, System.Reactive.Unit _) => flyout.Hide();
}
