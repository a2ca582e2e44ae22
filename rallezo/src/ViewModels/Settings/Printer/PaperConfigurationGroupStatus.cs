/*
 * Gives a paper configuration group's validation state: none, valid or invalid.
 */
namespace rallezo.ViewModels.Settings.Printer;

/// <summary>
/// Validation status of a paper configuration group.
/// </summary>
public enum PaperConfigurationGroupStatus
{
    None,
    Valid,
    Invalid
}
