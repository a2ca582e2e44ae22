/*
 * Template errors: unknown tokens or conditions, and unbalanced group delimiters.
 */
namespace rallezo.Services.FileNaming.Templates
{
    public enum FileNameTemplateProblem
    {
        UnknownToken,
        UnknownCondition,
        UnclosedGroup,
        StrayGroupEnd,
    }
}
