/*
 * The two values match the {arranger} and {orchestrator} group openings.
 */
namespace rallezo.Services.FileNaming.Templates
{
    /// <summary>Which condition an optional group's conditional opening decides on.</summary>
    public enum FileNameCondition
    {
        Arranger,
        Orchestrator,
    }
}
