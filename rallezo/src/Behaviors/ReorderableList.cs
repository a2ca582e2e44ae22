/*
 * Attached switch that makes a ListBox reorderable: setting it to true creates one
 * ReorderableListDrag for that list, the first time only.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace rallezo.Behaviors;

/// <summary>
/// Reorders a <c>ListBox</c>'s entries by live drag.
/// </summary>
public static class ReorderableList
{
    public static readonly AttachedProperty<bool> IsReorderableProperty =
        AvaloniaProperty.RegisterAttached<ListBox, bool>("IsReorderable", typeof(ReorderableList));

    /// <summary>
    /// Weak table keyed by list, so the drag lives as long as its list without keeping it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ListBox, ReorderableListDrag> Drags = [];

    static ReorderableList()
    {
        IsReorderableProperty.Changed.AddClassHandler<ListBox>((list, e) =>
        {
            if (e.NewValue is true && !Drags.TryGetValue(list, out _))
            {
                Drags.Add(list, new ReorderableListDrag(list));
            }
        });
    }

    public static bool GetIsReorderable(ListBox list) => list.GetValue(IsReorderableProperty);

    public static void SetIsReorderable(ListBox list, bool value) => list.SetValue(IsReorderableProperty, value);
}
