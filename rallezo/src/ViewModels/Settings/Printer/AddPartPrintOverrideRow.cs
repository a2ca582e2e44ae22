namespace rallezo.ViewModels.Settings.Printer;

/// <summary>The last row of an expanded section, for adding an override.</summary>
public sealed record AddPartPrintOverrideRow(SectionPrintViewModel Section);
