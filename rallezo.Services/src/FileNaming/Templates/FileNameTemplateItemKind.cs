/*
 * Classifies parsed template pieces as tokens, free text, or the open and close delimiters of
 * optional groups, which must pair up.
 */
namespace rallezo.Services.FileNaming.Templates
{
    /// <summary>What kind of element a piece of the file name template is.</summary>
    public enum FileNameTemplateItemKind
    {
        Token,      // a bare token, e.g. {work_name}
        Text,       // free text (app default, or the profile's user text)
        GroupStart, // optional-group open delimiter, optionally {arranger} or {orchestrator}
        GroupEnd,   // optional-group close delimiter
    }
}
