namespace rallezo.Services.Export;

/// <summary>
/// The document permissions an export applies.
/// </summary>
/// <param name="Print">Whether the document may be printed.</param>
/// <param name="HighQualityPrint">Whether the document may be printed at high quality.</param>
/// <param name="FillForms">Whether form fields may be filled in.</param>
/// <param name="Modify">Whether the document may be modified.</param>
/// <param name="Copy">Whether text and graphics may be copied out of the document.</param>
/// <param name="Annotate">Whether annotations may be added or modified.</param>
/// <param name="Assemble">Whether pages may be inserted, rotated, or deleted.</param>
public sealed record ExportPermissions(
    bool Print = true,
    bool HighQualityPrint = true,
    bool FillForms = true,
    bool Modify = false,
    bool Copy = false,
    bool Annotate = false,
    bool Assemble = false);
