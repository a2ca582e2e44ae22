/*
 * Groups tokens by authorship, work, part and numbering information.
 */
namespace rallezo.Services.FileNaming.Templates
{
    public enum FileNameTokenCategory
    {
        Authorship,
        WorkInfo,
        PartInfo,
        Numbering,
    }
}
