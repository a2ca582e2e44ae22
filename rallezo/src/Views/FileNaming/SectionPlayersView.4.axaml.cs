/*
 * Puts keyboard focus back on a sensible field in the players section after an edit or chip
 * change. Each method records what it needs now, then focuses through a zero-delay dispatcher
 * timer, so the focus call runs after the current event finishes. RestoreKeyboardFocus and
 * RestoreChipFocus both check candidates with IsUsable before focusing.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.ViewModels.FileNaming;

namespace rallezo.Views.FileNaming;

public partial class SectionPlayersView
{
  public SectionPlayersView()
  {
    AvaloniaXamlLoader.Load(this);
  }

  // Keep keyboard focus on the field the user activated. One frame later, and only if focus
  // has left this section, the field is focused again. If it can no longer take focus, the
  // editor's field at the same tab position (or the nearest usable one before it) gets it.
  private void RestoreKeyboardFocus(InputElement acted, NavigationMethod method, Border? editor, int index)
  {
    DispatcherTimer.RunOnce(() =>
    {
      // Focus already inside this view is left as it is rather than overridden.
      if (IsKeyboardFocusWithin) return;
      if (IsUsable(acted))
      {
        acted.Focus(method);
      }
      else if (editor is not null && editor.IsEffectivelyVisible && index >= 0)
      {
        var order = Focusables(editor);
        // Example: with index 2 in five fields, fields 2–4 are tried first, then 1 and 0, nearest
        // first.
        var target = order.Skip(index).FirstOrDefault(IsUsable)
                  ?? order.Take(index).LastOrDefault(IsUsable);
        target?.Focus(method);
      }
    }, TimeSpan.Zero);
  }

  private void OnEditorOpened(object? sender, RoutedEventArgs e)
  {
    // Opening lands on the editor's first usable field, skipping its close button.
    var editor = this.GetVisualDescendants().OfType<Grid>()
      .Select(g => g.GetVisualChildren().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("instrumentEditor")))
      .FirstOrDefault(b => b is not null);

    // Visibility is checked only in the deferred call, since the editor found now may be hidden by
    // then.
    DispatcherTimer.RunOnce(() =>
    {
      if (editor is not null && editor.IsEffectivelyVisible)
      {
        // Tab as the method gives the field the keyboard-focus look.
        editor.GetVisualDescendants().OfType<InputElement>()
          .FirstOrDefault(c => c.Focusable
                               && c.IsEffectivelyVisible
                               && c.IsEffectivelyEnabled
                               && (c is not Button button || !button.Classes.Contains("editorClose")))
          ?.Focus(NavigationMethod.Tab);
      }
    }, TimeSpan.Zero);
  }

  // Chip focus restore: one frame later, focus the chip at the same position in the row
  // (or the last one if the row got shorter).
  private void RestoreChipFocus(Grid row, int at) =>
    DispatcherTimer.RunOnce(() =>
    {
      // A missing or empty chip list stops here, which also keeps Count - 1 from going negative.
      if (Chips(row) is not { Count: > 0 } chips)
      {
        return;
      }
      // Example: with at 5 and three chips left, index 2, the last chip, is focused.
      var chip = chips[Math.Min(at, chips.Count - 1)];
      if (IsUsable(chip))
        chip.Focus(NavigationMethod.Tab);
    }, TimeSpan.Zero);
}
