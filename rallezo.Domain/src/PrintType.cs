namespace rallezo.Domain.Entities
{
    /// <summary>
    /// Values are implicit from 0, so add new kinds at the end to keep stored numbers valid.
    /// </summary>
    public enum PrintType
    {
        SingleSided,            // 片面印刷
        DoubleSidedLongEdge,    // 両面印刷（長辺綴じ）
        DoubleSidedShortEdge,   // 両面印刷（短辺綴じ）
        Booklet,                // ブックレット印刷
        TwoUp,                  // 2up 印刷
        Accordion               // 蛇腹印刷
    }
}
