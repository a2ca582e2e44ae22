/*
 * Code-behind for a cropping view that switches between a side-by-side and a single-card layout
 * depending on the content grid's width. It also turns off the view model's delete permission
 * while a text or numeric field in the list has focus. Layout is recomputed on every
 * effective-viewport change. In the narrow layout one flag picks the visible card, and the switch
 * button flips that same flag, so resizing and clicking stay in agreement.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using rallezo.ViewModels;
using ReactiveUI.Avalonia;
using ReactiveUI;

namespace rallezo.Views;

public partial class CroppingView : ReactiveUserControl<CroppingViewModel>
{
    /// <summary>
    /// Kept across resizes so the narrow layout keeps showing the last chosen card; it starts
    /// false, so the files card shows first.
    /// </summary>
    private bool _showPreview;
    
    public CroppingView()
    {
        this.InitializeComponent();

        this.WhenActivated(disposables =>
        {
        });

        ContentGrid.EffectiveViewportChanged += ContentGrid_EffectiveViewportChanged;
    }

    private void ContentGrid_EffectiveViewportChanged(object? sender, Avalonia.Layout.EffectiveViewportChangedEventArgs e)
    {
        // Above 600 units, for example at 800 wide, both cards get their own column with the
        // splitter between them, and the switch buttons are hidden.
        if (this.ContentGrid.Bounds.Width > 600)
        {
            this.FilesCard.IsVisible = true;
            Grid.SetColumnSpan(FilesCard, 1);
            GridSplitter.IsVisible = true;
            this.PreviewCard.IsVisible = true;
            Grid.SetColumn(PreviewCard, 2);
            Grid.SetColumnSpan(PreviewCard, 1);
            FilesCardSwitchContent.IsVisible = false;
            PreviewCardSwitchContent.IsVisible = false;
        }
        else
        {
            // Narrow case: both cards span all three columns from column 0, so exactly one is made
            // visible.
            Grid.SetColumnSpan(FilesCard, 3);
            GridSplitter.IsVisible = false;
            Grid.SetColumn(PreviewCard, 0);
            Grid.SetColumnSpan(PreviewCard, 3);
            if (_showPreview)
            {
                this.FilesCard.IsVisible = false;
                this.PreviewCard.IsVisible = true;
            }
            else
            {
                this.FilesCard.IsVisible = true;
                this.PreviewCard.IsVisible = false;
            }
            FilesCardSwitchContent.IsVisible = true;
            PreviewCardSwitchContent.IsVisible = true;
        }
    }

    private void SwitchContent_OnClick(object? sender, RoutedEventArgs e)
    {
        // The same flag is read on later narrow resizes, so the chosen card survives a resize.
        _showPreview = !_showPreview;
        
        if (_showPreview)
        {
            FilesCard.IsVisible = false;
            PreviewCard.IsVisible = true;
        }
        else
        {
            FilesCard.IsVisible = true;
            PreviewCard.IsVisible = false;
        }
    }

    private void OnChecked(object? sender, RoutedEventArgs e)
    {
        // Marking the event handled stops it from bubbling further up the tree.
        e.Handled = true;
    }


    private void ListBoxField_GotFocus(object? sender, GotFocusEventArgs e)
    {
        if (ViewModel is not null)
        {
            if (sender is TextBox or NumericUpDown)
            {
                // Stays false until the field loses focus and the lost-focus handler sets it back
                // to true.
                ViewModel.CanDeleteSelectedFile = false;
            }
        }
    }

    private void ListBoxField_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            if (sender is TextBox or NumericUpDown)
            {
                ViewModel.CanDeleteSelectedFile = true;
            }
        }

        if (sender is NumericUpDown numericUpDown)
        {
            if (!numericUpDown.Value.HasValue)
            {
                // A cleared numeric field gets 0 when it loses focus, so it never keeps an empty
                // value.
                numericUpDown.Value = 0;
            }
        }
    }
}
