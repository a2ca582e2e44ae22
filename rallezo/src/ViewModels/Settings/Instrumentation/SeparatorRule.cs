/*
 * Names four separator rule kinds used by the instrumentation settings.
 */
namespace rallezo.ViewModels.Settings.Instrumentation;

public enum SeparatorRule
{
    Separator,
    Bracket,
    DoublingSymbol,
    Integrations,
}
