namespace rallezo.Services.InstrumentsAndSections;

/// <summary>
/// How close an entry of the Instrumentation editor is to the section being edited; entries are
/// offered in this order.
/// </summary>
public enum InstrumentChoiceStage
{
    /// <summary>The section's own part.</summary>
    SectionPart,
    /// <summary>An instrument of the section.</summary>
    ThisSection,
    /// <summary>An instrument of another section of the ensemble.</summary>
    ThisEnsemble,
    /// <summary>Any other instrument.</summary>
    Elsewhere
}
