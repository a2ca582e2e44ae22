/*
 * Chooses between selecting individual objects and selecting everything inside a region.
 */
namespace rallezo.Domain.Entities
{
    public enum SelectionMode
    {
        ObjectSelect,
        RegionSelect,
    }
}
