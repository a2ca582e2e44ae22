/*
 * Kinds of dialog, including None and a Loading state.
 */
namespace rallezo.Interactions;

public enum DialogType
{
    None,
    Success,
    Error,
    Warning,
    Information,
    Loading
}
