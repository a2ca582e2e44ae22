/*
 * Marks a fold-out page as none, left or right.
 */
namespace rallezo.Services.FileNaming.Models
{
    public enum FoldOutPageType
    {
        None,
        Left,
        Right,
    }
}
