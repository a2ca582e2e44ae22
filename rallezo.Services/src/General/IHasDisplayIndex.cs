namespace rallezo.Services.General
{
    /// <summary>
    /// Represents an items with a DisplayIndex.
    /// </summary>
    public interface IHasDisplayIndex
    {
        /// <summary>
        /// Provides a zero based index number for ordering the items into a visually display order ascending
        /// </summary>
        int DisplayIndex { get; set; }
    }
}
