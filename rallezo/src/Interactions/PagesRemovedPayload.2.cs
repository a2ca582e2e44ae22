/*
 * Describes removing pages, given as a range string, from a named file.
 */
namespace rallezo.Interactions;

public record PagesRemovedPayload(string FullFileName, string PageRangeToRemove) 
{ 
}
