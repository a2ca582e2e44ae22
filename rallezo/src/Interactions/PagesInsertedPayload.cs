/*
 * Describes inserting a number of pages into a named file at a given index.
 */
namespace rallezo.Interactions;

public record PagesInsertedPayload(string FullFileName, int InsertionIndex, int NumPagesToInsert) 
{ 
}
