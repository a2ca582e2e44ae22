namespace rallezo.Domain.Entities;

/// <summary>
/// Used with one-based page numbers in IsVisibleOnPage; FirstPage is the default for canvas
/// objects.
/// </summary>
public enum PagesToAddTo
{
    FirstPage,
    LastPage,
    OddPages,
    EvenPages,
    AllPages,
    CurrentPage,
    // Added to no page by this rule, such as the desk and part numbers that printing places.
    None
}
