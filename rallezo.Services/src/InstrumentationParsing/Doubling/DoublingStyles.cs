using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Doubling;

/// <summary>The doubling notations a customer can print.</summary>
public static class DoublingStyles
{
    /// <summary>Builds the style for a kind.</summary>
    public static IDoublingStyle Create(DoublingStyleKind kind, string? overdubAbbreviation = null,
        PartDesignationWords? designations = null) => kind switch
    {
        DoublingStyleKind.DanielsSlash => new DanielsSlashDoublingStyle(overdubAbbreviation, designations),
        DoublingStyleKind.RomanAssignment => new RomanAssignmentDoublingStyle(),
        DoublingStyleKind.PlainList => new PlainListDoublingStyle(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}
