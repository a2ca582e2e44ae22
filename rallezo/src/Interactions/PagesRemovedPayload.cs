/*
 * Pairs a file's full name with the page range to remove.
 */
namespace rallezo.Interactions;

public record PagesRemovedPayload(
    string FullFileName,
    string PageRangeToRemove);
