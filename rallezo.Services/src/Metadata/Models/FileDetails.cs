namespace rallezo.Services.Metadata.Models;


/// <summary>
/// The whole of a single file's stored details as one value: its Work (which
/// piece it is), Part (which instruments/abbreviations it carries), and the
/// names of the fields that were taken from the file name.
/// </summary>
public sealed record FileDetails(FileWorkDetails Work, string PartInstruments, string PartAbbreviations, IReadOnlySet<string> FromFileName);
