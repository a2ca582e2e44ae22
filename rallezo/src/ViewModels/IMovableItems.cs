/*
 * Lets a list move one item from one integer position to another.
 */
namespace rallezo.ViewModels;

public interface IMovableItems
{
    public void MoveItem(int from, int to);
}
