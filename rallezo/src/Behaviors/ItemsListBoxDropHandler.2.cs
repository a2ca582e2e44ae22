/*
 * Handles drag and drop on a file list box. Rows dragged inside the list can be moved, copied or
 * swapped, and PDF files or folders of PDFs dropped from outside are inserted. BeforeDragDrop
 * records the list box, the press position and the pressed row, and gives each realized row a
 * translate transform; Over then shifts rows as the pointer moves and works out a target index,
 * and AfterDragDrop clears that state. Enter, Over and Drop run the generic Validate<T> as a check
 * only, and Drop then runs it through Execute to change the target FileNamingViewModel's Files
 * collection.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.DragAndDrop;
using rallezo.Infrastructure.Sorting;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.ViewModels.FileNaming;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.Behaviors
{
    /// <summary>
    /// Keeps one drag's state in its fields between the pointer callbacks and the drag events, so
    /// one instance serves one drag at a time.
    /// </summary>
    public class ItemsListBoxDropHandler : IDropHandler, IDragHandler
    {
      
        /// <summary>
        /// Set by the in-list branch of Validate&lt;T&gt;. Moved only animates while it is true,
        /// and Released only selects the target row when it is true.
        /// </summary>
        bool _enableDrag = false;
        /// <summary>
        /// Pointer position at press, relative to the list box; Moved measures the vertical drag
        /// distance from it.
        /// </summary>
        Point? _start = null;
        /// <summary>
        /// Recomputed from the dragged container on each Moved call and reset to -1 by Released.
        /// </summary>
        int _draggedIndex;
        /// <summary>
        /// Row the dragged item would land on; -1 means the dragged row has not passed the middle
        /// of any other row.
        /// </summary>
        int _targetIndex;
        ListBox _listBox = null;
        ListBoxItem _draggedContainer = null;
        /// <summary>
        /// Pixel band on each side of the scroll viewer's top and bottom edges that triggers
        /// auto-scrolling.
        /// </summary>
        int _tolerance = 20;

    public void BeforeDragDrop(object? sender, Avalonia.Input.PointerEventArgs e, object? context)
    {
      if (sender is not Control control)
      {
        return;
      }

      // Captures the list box, the start point and the pressed row before anything else, so the
      // row is marked even when no StackPanel is found below.
      Started(control, e);

      var stackPanel = control is StackPanel ? (StackPanel)sender! : control.FindAncestorOfType<StackPanel>();

      if (stackPanel == null)
      {
        return;
      }

      // Closes the tooltip on the row's panel so it does not stay open while the row is dragged.
      ToolTip.SetIsOpen(stackPanel, false);
    }

    public void AfterDragDrop(object? sender, Avalonia.Input.PointerEventArgs e, object? context)
    {
      Released();
    }
    
        async Task<bool> Validate<T>(ListBox listBox, DragEventArgs e, object? sourceContext, object? targetContext, bool bExecute)
          where T : rallezo.ViewModels.FileNaming.FileViewModel
    {
      Exception? exception;
      IPdfInitialisationService pdfInitialisationService = App.GetService<IPdfInitialisationService>();
      TranslationSource translationSource = App.GetService<rallezo.Lang.TranslationSource>();

      // Stays -1 when the pointer is over no item, so dropped files are then inserted from
      // position 0.
      int index = -1;
      if (targetContext is not FileNamingViewModel)
      {
        return false;
      }
      else
      {
        if (listBox.GetVisualAt(e.GetPosition(listBox)) is not Control control)
        {
          return false;
        }
        else
        {
          var vmElement = control.DataContext as T;
          if (vmElement == null)
          {
            index = -1;
          }
          else
          {
            // Indices taken from FileViewModels are later applied to Files, so the two lists are
            // taken to line up position by position.
            index = ((FileNamingViewModel)targetContext).FileViewModels.IndexOf(vmElement);
          }
        }
      }

      // External drop: the whole drop is refused if any dropped file, or any top-level file inside
      // a dropped folder, lacks a .pdf extension (case-insensitive); subfolders are not searched.
      if (e.Data.Contains(DataFormats.Files))
      {
        // A null result from GetFiles is treated as an empty drop, which passes the check and
        // inserts nothing.
        IEnumerable<IStorageItem> storageElements = e.Data.GetFiles() ?? [];
        List<string> paths = storageElements.Select(f => f.Path.LocalPath).ToList();
        for (int i = 0; i < paths.Count; i++)
        {
          if (Directory.Exists(paths[i]))
          {
            List<string> files = Directory.GetFiles(paths[i], "*", SearchOption.TopDirectoryOnly).ToList();
            foreach (string file in files)
            {
              if (Path.GetExtension(file).ToLower() != ".pdf")
              {
                return false;
              }
            }
          }
          else
          {
            if (!(Path.GetExtension(paths[i]).ToLower() == ".pdf"))
            {
              return false;
            }
          }
        }

        if (bExecute)
        {
          // Paths are reordered with OrderByAlphaNumeric before insertion, so the list follows
          // that order rather than the order the platform delivered.
          paths = paths.OrderByAlphaNumeric(x => x).ToList();
          for (int i = 0; i < paths.Count; i++)
          {
            if (Directory.Exists(paths[i]))
            {
              List<string> files = Directory.GetFiles(paths[i], "*", SearchOption.TopDirectoryOnly).ToList();
              foreach (string file in files)
              {
                FileModel fileModel;
                if (Path.GetExtension(file).ToLower().Equals(".pdf"))
                {
                  fileModel = new PDFFileModel(file);
                }
                else
                {
                  fileModel = new FileModel(file);
                }

                try
                {
                  // Page loading runs on the thread pool; an exception from it surfaces at the
                  // await and is caught below.
                  await Task.Run(() =>
                  {
                    pdfInitialisationService.InitialisePages(fileModel);
                  });
                }
                catch (Exception ex)
                {
                  exception = ex;
                  await Notifier.NotifyGenericErrors(translationSource, exception, "Could not load " + fileModel.FullFileName);
                  // Returns at the first file that fails to load; files inserted before it stay in
                  // the list.
                  return false;
                }

                exception = null;
                // Each file goes right after the previous one. Example: dropping two files on row
                // 2 puts them at 3 and 4; dropping on empty space puts them at 0 and 1.
                InsertItem<FileModel>(((FileNamingViewModel)targetContext).Files, fileModel, index + 1);
                index++;
              }
            }
            else
            {
              FileModel fileModel;
              if (Path.GetExtension(paths[i]).ToLower().Equals(".pdf"))
              {
                fileModel = new PDFFileModel(paths[i]);
              }
              else
              {
                fileModel = new FileModel(paths[i]);
              }

              try
              {
                await Task.Run(() =>
                {
                  pdfInitialisationService.InitialisePages(fileModel);
                });
              }
              catch (Exception ex)
              {
                exception = ex;
                await Notifier.NotifyGenericErrors(translationSource, exception, "Could not load " + fileModel.FullFileName);
                return false;
              }

              exception = null;
              InsertItem<FileModel>(((FileNamingViewModel)targetContext).Files, fileModel, index + 1);
              index++;
            }
          }
        }

        return true;
      }

      // In-list drag: the dragged item must be a view model in the target's list, and the drag
      // must have begun with BeforeDragDrop so that a container was recorded.
      var eSourceContext = sourceContext as T;
      if (eSourceContext == null)
      {
        return false;
      }

      var sourceIndex = ((FileNamingViewModel)targetContext).FileViewModels.IndexOf(eSourceContext);
      if (sourceIndex < 0)
      {
        return false;
      }

      if (_draggedContainer == null)
      {
        return false;
      }

      // Set during the check pass as well, so Moved starts shifting rows once Enter or Over has
      // validated the drag.
      _enableDrag = true;

      // The chosen effect decides the action: Copy inserts a new entry after the target, Move
      // reorders, Link swaps. On the check pass each returns true without touching the list.
      if (e.DragEffects == DragDropEffects.Copy)
      {
        if (bExecute && _targetIndex >= 0)
        {
          int targetIndex = _targetIndex;
          // The new entry's path is the source path with "_copy" appended, and its pages are
          // loaded from that path.
          FileModel clone = new FileModel(eSourceContext.FileModel.FullFileName + "_copy");

          try
          {
            await Task.Run(() =>
            {
              pdfInitialisationService.InitialisePages(clone);
            });
          }
          catch (Exception ex)
          {
            exception = ex;
            await Notifier.NotifyGenericErrors(translationSource, exception, "Could not load " + clone.FullFileName);
            return false;
          }

          InsertItem<FileModel>(((FileNamingViewModel)targetContext).Files, clone, targetIndex + 1);
        }

        return true;
      }
      else
      {
        if (e.DragEffects == DragDropEffects.Move)
        {
          if (bExecute && _targetIndex >= 0)
          {
            MoveItem<FileModel>(((FileNamingViewModel)targetContext).Files, sourceIndex, _targetIndex);
          }
          else if (bExecute)
          {
            // With no row crossed the target becomes the item's own index, so the list keeps its
            // order and Released selects the dragged row.
            _targetIndex = sourceIndex;
            MoveItem<FileModel>(((FileNamingViewModel)targetContext).Files, sourceIndex, _targetIndex);
          }

          // It was a move and we are done.
          return true;
        }
        else if (e.DragEffects == DragDropEffects.Link)
        {
          // Perform swap
          if (bExecute && _targetIndex >= 0)
          {
            SwapItem<FileModel>(((FileNamingViewModel)targetContext).Files, sourceIndex, _targetIndex);
          }

          return true;
        }
      }

      return false;
    }

    protected void InsertItem<T>(IList<T> items, T item, int index)
    {
      items.Insert(index, item);
    }

    /// <summary>
    /// Check-only entry point. It needs a Control as event source and a ListBox as sender, and
    /// otherwise returns false.
    /// </summary>
    public async Task<bool> Validate(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
      if (e.Source is Control control)
      {
        // This can be a local or global list box!
        if (sender is ListBox listBox)
        {
          return await this.Validate<ViewModels.FileNaming.FileViewModel>(listBox, e, sourceContext, targetContext, false);
        }
      }

      return false;
    }

    /// <summary>
    /// Same conditions as Validate, but passes bExecute true so the collection is changed.
    /// </summary>
    public async Task<bool> Execute(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
      if (e.Source is Control control)
      {
        // This can be a local or global list box!
        if (sender is ListBox listBox)
        {
          return await this.Validate<ViewModels.FileNaming.FileViewModel>(listBox, e, sourceContext, targetContext, true);
        }
      }
      return false;
    }

    void Started(Control control, Avalonia.Input.PointerEventArgs e)
    {
      var listBox = control.FindAncestorOfType<ListBox>();
      if (listBox == null)
      {
        return;
      }
      _listBox = listBox;
      _start = e.GetPosition(listBox);

      // The container is captured only once per drag; later calls keep the first row until
      // Released clears it.
      if (_draggedContainer == null)
      {
        if (_start != null)
        {
          var item = listBox.GetVisualAt((Point)_start);
          // The "dragging" class marks the row for styling until Released removes it.
          _draggedContainer = item.FindAncestorOfType<ListBoxItem>();

          if (_draggedContainer != null)
          {
            _draggedContainer.Classes.Add("dragging");
          }

          AddTransforms(listBox);
        }
      }
    }

    /// <summary>
    /// Resets the drag state; after a drag that passed validation it also selects the row at the
    /// target index, which is -1 when nothing was crossed.
    /// </summary>
    void Released()
    {
      // Transforms are removed before the fields are cleared, because RemoveTransforms reads
      // _draggedContainer.
      RemoveTransforms(_listBox);

      if (_enableDrag && _listBox != null)
      {
        // Selects the row the item ended up on, which is -1 when the drag crossed no row.
        _listBox.SelectedIndex = _targetIndex;
      }

      if (_draggedContainer != null)
      {
        _draggedContainer.Classes.Remove("dragging");
      }

      _draggedIndex = -1;
      _targetIndex = -1;
      _enableDrag = false;
      _listBox = null;
      _draggedContainer = null;
    }

    void AddTransforms(ItemsControl? itemsControl)
    {
      if (itemsControl == null)
      {
        return;
      }
      // ContainerFromIndex returns null for rows without a realized container, so only realized
      // rows get a transform and take part in Moved.
      for (int index = 0; index < itemsControl.Items.Count; index++)
      {
        var container = itemsControl.ContainerFromIndex(index);
        if (container != null)
        {
          container.RenderTransform = new TranslateTransform();
        }
      }
    }

    void RemoveTransforms(ItemsControl? itemsControl)
    {
      if (itemsControl == null)
      {
        return;
      }

      for (int i = 0; i < itemsControl.Items.Count; i++)
      {
        var container = itemsControl.ContainerFromIndex(i);
        if (container != null)
        {
          container.RenderTransform = null;
        }
      }

      if (_draggedContainer != null)
      {
        _draggedContainer.RenderTransform = null;
      }
    }

    void Moved(object? sender, DragEventArgs e)
    {
      // Runs only after BeforeDragDrop set up the container and transforms and a validation pass
      // enabled the drag.
      if (_listBox?.Items != null && _draggedContainer?.RenderTransform != null && _enableDrag && _start != null)
      {
        var position = e.GetPosition(_listBox);
        var delta = position.Y - _start.Value.Y;
        ((TranslateTransform)_draggedContainer.RenderTransform).Y = delta;
        _draggedIndex = _listBox.IndexFromContainer(_draggedContainer);
        _targetIndex = -1;

        var bounds = _draggedContainer.Bounds;
        // Original top edge, shifted top edge and shifted bottom edge of the dragged row.
        var draggedUp = bounds.Y;
        var draggedDn = bounds.Y + delta;
        var draggedC = bounds.Y + delta + bounds.Height;

        for (int index = 0; index < _listBox.Items.Count; index++)
        {
          var container = _listBox.ContainerFromIndex(index);
          if (container?.RenderTransform != null)
          {
            if (container != _draggedContainer)
            {
              var bounds2 = container.Bounds;
              var containerU = bounds2.Y;
              var containerM = bounds2.Y + bounds2.Height / 2;
              var cindex = _listBox.IndexFromContainer(container);

              // A row below the dragged one slides up by one row height once the dragged bottom
              // edge reaches its middle. The target is the lowest such row. Example: rows 30 high
              // at 0, 30, 60 and 90, drag row 1 down by 40: the bottom edge is at 100, which
              // passes row 2's middle (75) but not row 3's (105), so the target is 2.
              if (containerU > draggedUp && draggedC >= containerM)
              {
                ((TranslateTransform)container.RenderTransform).Y = -bounds.Height;
                _targetIndex = _targetIndex == -1 ? cindex : cindex > _targetIndex ? cindex : _targetIndex;
              }
              else if (containerU < draggedUp && draggedDn <= containerM)
              {
                ((TranslateTransform)container.RenderTransform).Y = bounds.Height;
                // A row above the dragged one slides down once the dragged top edge rises to its
                // middle; the target is the highest such row.
                _targetIndex = _targetIndex == -1 ? cindex : cindex < _targetIndex ? cindex : _targetIndex;
              }
              else
              {
                ((TranslateTransform)container.RenderTransform).Y = 0;
              }
            }
          }
        }
      }
    }

    public async void Over(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
      // With bExecute false the check awaits nothing, so it completes synchronously and the
      // effects are set before the event returns.
      if (!await Validate(sender, e, sourceContext, targetContext, null))
      {
        e.DragEffects = DragDropEffects.None;
        e.Handled = true;
      }
      else
      {
        // Adds all three effects to whatever the event already carried; the one finally used
        // decides the branch in Validate<T>.
        e.DragEffects |= DragDropEffects.Move | DragDropEffects.Link | DragDropEffects.Copy;
        e.Handled = true;
      }

      // Row shifting and scrolling run on every Over, even when validation failed.
      Moved(sourceContext, e);

      AutoScroll(sender, e);
    }

    public void AutoScroll(object? sender, DragEventArgs e)
    {
      if (e.Source is Control control)
      {
        // This can be a local or global list box!
        if (sender is ListBox listBox)
        {
          var scrollViewer = listBox.FindLogicalAncestorOfType<ScrollViewer>();
          if (scrollViewer != null)
          {
            var pos = e.GetPosition(scrollViewer);
            // Example with a viewer 300 high: a pointer Y between -20 and 20 scrolls up a line,
            // and a Y between 280 and 320 scrolls down a line.
            if (pos.Y < _tolerance && pos.Y > -_tolerance)
            {
              scrollViewer.LineUp();
            }
            else if (pos.Y < scrollViewer.Bounds.Height + _tolerance && pos.Y > scrollViewer.Bounds.Height - _tolerance)
            {
              scrollViewer.LineDown();
            }
          }
        }
      }
    }

    /// <summary>
    /// Sets the allowed effects when the drag enters, without moving rows.
    /// </summary>
    public async void Enter(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
      if (!await Validate(sender, e, sourceContext, targetContext, null))
      {
        e.DragEffects = DragDropEffects.None;
        e.Handled = true;
      }
      else
      {
        e.DragEffects |= DragDropEffects.Move | DragDropEffects.Link | DragDropEffects.Copy;
        e.Handled = true;
      }
    }

    public async void Drop(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
      // The check pass completes before the drop event returns, so the effects reach the drag
      // source; Execute then changes the list.
      if (!await Validate(sender, e, sourceContext, targetContext, null))
      {
        e.DragEffects = DragDropEffects.None;
        e.Handled = true;
        return;
      }

      e.DragEffects |= DragDropEffects.Move | DragDropEffects.Link | DragDropEffects.Copy;
      e.Handled = true;
      // Execute runs the same logic again with bExecute true, so the file checks and index lookups
      // are repeated against the current pointer position.
      await Execute(sender, e, sourceContext, targetContext, null);
    }

    public void Leave(object? sender, RoutedEventArgs e)
    {
      // Leaving the list box does nothing beyond the empty Cancel; the state is cleared only in
      // AfterDragDrop.
      Cancel(sender, e);
    }

    public void Cancel(object? sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// The synchronous interface members always return false; Over, Enter and Drop call the public
    /// async overloads instead.
    /// </summary>
    bool IDropHandler.Validate(object sender, DragEventArgs e, object sourceContext, object targetContext, object state)
    {
      return false;
    }

    bool IDropHandler.Execute(object sender, DragEventArgs e, object sourceContext, object targetContext, object state)
    {
      return false;
    }

    protected void MoveItem<T>(IList<T> items, int sourceIndex, int targetIndex)
    {
      // Moving down removes first and then inserts at the target. Example: [A,B,C,D] from 0 to 2
      // gives [B,C,A,D].
      if (sourceIndex < targetIndex)
      {
        T item = items[sourceIndex];
        items.RemoveAt(sourceIndex);
        items.Insert(targetIndex, item);
      }
      else
      {
        var rightIndex = sourceIndex + 1;
        // Holds whenever sourceIndex is a valid index. Example: [A,B,C,D] from 3 to 1 removes D
        // and inserts it at 1, giving [A,D,B,C].
        if (items.Count + 1 > rightIndex)
        {
          T item = items[sourceIndex];
          items.RemoveAt(rightIndex - 1);
          items.Insert(targetIndex, item);
        }
      }
    }

    protected void SwapItem<T>(IList<T> items, int sourceIndex, int targetIndex)
    {
      // Both items are read before either slot is written; equal indices leave the list unchanged.
      var source = items[sourceIndex];
      var target = items[targetIndex];
      items[targetIndex] = source;
      items[sourceIndex] = target;
    }
  }
}
