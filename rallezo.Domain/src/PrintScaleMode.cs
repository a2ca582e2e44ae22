namespace rallezo.Domain.Entities
{
    /// <summary>
    /// Defines how much automatic scaling the print system is allowed to apply
    /// when preparing a job for the selected printer.
    /// </summary>
    public enum PrintScaleMode
    {
        /// <summary>
        /// Scale or fit content according to the selected printer page size.
        /// Intended for normal office printer behavior.
        /// </summary>
        FitToPage = 0,

        /// <summary>
        /// Prefer actual-size output whenever possible.
        /// Oversized pages may still be scaled if they do not fit.
        /// </summary>
        ActualSize = 1,

        /// <summary>
        /// <para>
        /// Never scale a page upward.
        /// </para>
        /// </summary>
        ShrinkOversizedPages = 2
    }
}
