namespace rallezo.ViewModels.Settings.Printer;

/// <summary>
/// Status of a group of paper settings; None is the default before it has been checked.
/// </summary>
public enum PaperConfigurationGroupStatus
{
    // default
    None,
    // configuration satisfied
    Valid,
    // configuration unsatisfied
    Invalid
}
