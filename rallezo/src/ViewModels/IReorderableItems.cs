/*
 * Reorders items by new indices; by default reordering is allowed and each item is its own key.
 */
namespace rallezo.ViewModels;
public interface IReorderableItems
{
    public bool CanReorderItems => true;
    object KeyOf(object item) => item;
    void ReorderItems(int[] newIndices);
}
