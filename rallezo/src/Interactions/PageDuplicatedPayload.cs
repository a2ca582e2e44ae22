/*
 * Record with value equality holding a file name, a page index to duplicate, the current page
 * number and the page count.
 */
namespace rallezo.Interactions;

public record PageDuplicatedPayload(string FullFileName, int PageToDuplicateIndex, int CurrentPageNumber, int NumPages);
