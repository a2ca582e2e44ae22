// Stands in for the library catalogues' holdings: a few orchestral works with their authorship and parts, which every
// catalogue searches by composer and title and answers in its own shape.
namespace LibraryCatalogues;

/// <summary>A line of a work's parts: how many players, and what they double on.</summary>
public sealed record Part(string Name, int Count, string? Detail = null, bool Strings = false);

/// <summary>
/// A work as the catalogues hold it. <paramref name="Editor"/> is who arranged (arr.) or orchestrated (orch.) it;
/// <paramref name="Formula"/> is its instrumentation in Daniels' shorthand.
/// </summary>
public sealed record Work(int Id, string ComposerFirstName, string ComposerLastName, string Title, Editor? Editor,
    string Publisher, string Formula, Part[] Parts)
{
    public string Composer => $"{ComposerLastName}, {ComposerFirstName}";

    public string ComposerFullName => $"{ComposerFirstName} {ComposerLastName}";
}

/// <summary>Who arranged or orchestrated a work: <paramref name="Role"/> is "arr." or "orch.".</summary>
public sealed record Editor(string Role, string FirstName, string LastName)
{
    public string FullName => $"{FirstName} {LastName}";
}

public static class Catalogue
{
    public static readonly Work[] Works =
    [
        new(101, "Johannes", "Brahms", "Serenade No. 1 in D major, Op. 11", null, "Breitkopf",
            "2 2 2 2 — 4 2 0 0 — tmp — str",
            [new("Flute", 2), new("Oboe", 2), new("Clarinet", 2), new("Bassoon", 2), new("Horn", 4), new("Trumpet", 2),
             new("Timpani", 1), new("Violin", 2, Strings: true), new("Viola", 1, Strings: true),
             new("Cello", 1, Strings: true), new("Bass", 1, Strings: true)]),
        new(102, "Johannes", "Brahms", "Symphony No. 4 in E minor, Op. 98", null, "Breitkopf",
            "2 2 2 3 — 4 2 3 0 — tmp+1 — str",
            [new("Flute", 2, "2=picc"), new("Oboe", 2), new("Clarinet", 2), new("Bassoon", 3, "3=cbsn"), new("Horn", 4),
             new("Trumpet", 2), new("Trombone", 3), new("Timpani", 1), new("Triangle", 1),
             new("Violin", 2, Strings: true), new("Viola", 1, Strings: true), new("Cello", 1, Strings: true),
             new("Bass", 1, Strings: true)]),
        new(103, "Modest", "Mussorgsky", "Pictures at an Exhibition", new("orch.", "Maurice", "Ravel"), "Boosey",
            "3 3 3 3 — 4 3 3 1 — tmp+3 — 2hp — cel — str",
            [new("Flute", 3), new("Oboe", 3), new("Clarinet", 3), new("Bassoon", 3), new("Horn", 4), new("Trumpet", 3),
             new("Trombone", 3), new("Tuba", 1), new("Timpani", 1), new("Percussion", 3), new("Harp", 2),
             new("Celesta", 1), new("Violin", 2, Strings: true), new("Viola", 1, Strings: true),
             new("Cello", 1, Strings: true), new("Bass", 1, Strings: true)]),
    ];

    /// <summary>
    /// The works whose composer and title hold the words asked for, whatever their case: a blank field matches every
    /// work, and each word of a field must be found.
    /// </summary>
    public static IEnumerable<Work> Search(string? composer, string? title) =>
        Works.Where(w => Holds(w.ComposerFullName, composer) && Holds(w.Title, title));

    public static Work? Find(int id) => Works.FirstOrDefault(w => w.Id == id);

    private static bool Holds(string text, string? asked) =>
        (asked ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
}
