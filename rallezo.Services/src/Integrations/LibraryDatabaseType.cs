/*
 * Library database choices; None is 0, the enum's default value.
 */
namespace rallezo.Services.Integrations
{
    public enum LibraryDatabaseType
    {
        None = 0,
        ArtsVision = 1,
        Daniels = 2,
        Zinfonia = 3,
    }
}
