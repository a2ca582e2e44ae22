namespace rallezo.Domain.Entities
{
    /// <summary>
    /// DriverReported is 0 and so the default, while ApplicationEstimated must be set explicitly.
    /// </summary>
    public enum PrintableAreaMode
    {
        /// <summary>
        /// Printable area is reported by the printer driver.
        /// </summary>
        DriverReported,

        /// <summary>
        /// Application estimates printable area from paper size + PrintType.
        /// Used for virtual printers (e.g. PDF).
        /// </summary>
        ApplicationEstimated
    }
}
