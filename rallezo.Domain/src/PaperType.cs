/*
 * Lists the paper stocks a print job can select, with Custom for any other paper.
 */
namespace rallezo.Domain.Entities
{
    public enum PaperType
    {
        Plain,              // 普通紙
        Gloss,              // 光沢紙
        HeavyWeight,        // 厚手紙
        HeavyWeightGloss,   // 厚手光沢紙
        Custom
    }
}
